/*
 * Tests the update service in two ways. A theory checks that version strings are compared by
 * number. A download test serves random bytes from a local HTTP listener and checks three cases: a
 * matching SHA-256 checksum keeps the file, a wrong checksum throws, and a missing checksum
 * throws. In both failing cases no zip may remain at the path built from the version.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using BingoApp.Models;
using BingoApp.Services;
using Xunit;

namespace BingoApp.Tests;

public class UpdateServiceTests
{
    /// <summary>
    /// "1.0.9" is older than "1.0.40" because 9 &lt; 40 as numbers, though a plain string
    /// comparison would rank it higher; the "v1.1" case shows a leading "v" is accepted.
    /// </summary>
    [Theory]
    [InlineData("1.0.41", "1.0.40", true)]
    [InlineData("v1.1", "1.0.40", true)]
    [InlineData("1.0.40", "1.0.40", false)]
    [InlineData("1.0.9", "1.0.40", false)]
    public void IsNewer_ComparesVersionsByNumber(string candidate, string current, bool expected)
        => Assert.Equal(expected, UpdateService.IsNewer(candidate, current));

    [Fact]
    public async Task Download_KeepsAMatchingFile_AndRefusesOneWithAWrongOrNoChecksum()
    {
        // Random bytes give a payload whose hash no earlier file can match.
        var payload = RandomNumberGenerator.GetBytes(200_000);
        using var listener = Serve(payload, out var url);
        var service = new UpdateService();
        var progress = new List<double>();

        var update = new UpdateResult
        {
            Version = "9.9.1", DownloadUrl = url,
            Checksum = "sha256:" + Convert.ToHexString(SHA256.HashData(payload))
        };
        var path = await service.DownloadAsync(update, new Progress<double>(progress.Add));
        Assert.Equal(payload, File.ReadAllBytes(path));

        update.Version = "9.9.2";
        // Each case uses a new version number because the temp zip path is built from the version.
        update.Checksum = new string('0', 64);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.DownloadAsync(update, null));
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "CyroMexUpdate", "CyroMex-9.9.2.zip")));

        update.Version = "9.9.3";
        update.Checksum = null;
        var noChecksumZip = Path.Combine(Path.GetTempPath(), "CyroMexUpdate", "CyroMex-9.9.3.zip");
        // Removes any zip left by an earlier run, so the assertion below reflects only this
        // download; File.Delete does not throw when the file is absent.
        File.Delete(noChecksumZip);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.DownloadAsync(update, null));
        Assert.False(File.Exists(noChecksumZip));
    }

    /// <summary>Serves the bytes on 127.0.0.1 to every request until disposed.</summary>
    private static HttpListener Serve(byte[] body, out string url)
    {
        // Binding to port 0 lets the OS choose a free port, which is read and then released so
        // HttpListener can claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        url = $"http://127.0.0.1:{port}/update.zip";
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The background loop answers every request with the same body; when the listener is
        // disposed, GetContextAsync throws and the catch ends the loop.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                try
                {
                    var ctx = await listener.GetContextAsync();
                    ctx.Response.ContentLength64 = body.Length;
                    await ctx.Response.OutputStream.WriteAsync(body);
                    ctx.Response.Close();
                }
                catch { return; }
            }
        });
        return listener;
    }
}
