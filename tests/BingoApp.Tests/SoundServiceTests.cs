/*
 * Checks that SoundService.Init writes the draw, win and round sounds as WAV files in a sounds
 * folder under the given root, reading each file's RIFF header back byte by byte.
 */
using BingoApp.Services;
using Xunit;

namespace BingoApp.Tests;

public class SoundServiceTests
{
    [Fact]
    public void Init_WritesThreeValidWavFiles()
    {
        var root = Path.Combine(Path.GetTempPath(), "bingo-sound-" + Guid.NewGuid().ToString("N"));
        SoundService.Init(root);

        foreach (var name in new[] { "draw.wav", "win.wav", "round.wav" })
        {
            var bytes = File.ReadAllBytes(Path.Combine(root, "sounds", name));
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
            Assert.Equal("WAVE", System.Text.Encoding.ASCII.GetString(bytes, 8, 4));
            // Bytes 4, 24 and 40 hold the RIFF chunk size, the sample rate and the data size; with
            // a 44-byte header, the data size is the file length minus 44.
            Assert.Equal(bytes.Length - 8, BitConverter.ToInt32(bytes, 4));
            Assert.Equal(44_100, BitConverter.ToInt32(bytes, 24));
            Assert.Equal(bytes.Length - 44, BitConverter.ToInt32(bytes, 40));
            Assert.True(bytes.Length > 1000);
        }
    }
}
