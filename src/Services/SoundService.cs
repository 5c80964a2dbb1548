/*
 * Synthesizes three short game sounds (draw, round change, win) as 16-bit mono PCM WAV files in a
 * sounds folder under the given root, then plays them through preloaded SoundPlayer instances.
 * Init must run before any Play method has an effect. Each Create method fills a float sample
 * buffer and BuildWav wraps it in a RIFF header.
 */
using System;
using System.IO;
using System.Media;

namespace BingoApp.Services;

// Erzeugt die drei Spiel-Töne (Ziehung, Rundenwechsel, Bingo) als WAV-Dateien im
// AppData-Ordner und spielt sie asynchron ab. Synthetisch generiert, damit keine
// Audio-Assets mitgeliefert werden müssen.
public static class SoundService
{
    private const int SampleRate = 44_100;
    private const short BitsPerSample = 16;
    /// <summary>
    /// Set by Init. Until Init succeeds the three players stay null and every Play call does
    /// nothing.
    /// </summary>
    private static string _soundDir = "";
    private static SoundPlayer? _drawPlayer;
    private static SoundPlayer? _winPlayer;
    private static SoundPlayer? _roundPlayer;
    public static bool Enabled { get; set; } = true;
    /// <summary>
    /// Serializes Play calls that come from different threads.
    /// </summary>
    private static readonly object _lock = new();

    /// <summary>
    /// A file is written only when it is missing, so changes to the synthesis reach a machine only
    /// after its old WAV files are deleted.
    /// </summary>
    public static void Init(string appDataRoot)
    {
        _soundDir = Path.Combine(appDataRoot, "sounds");
        Directory.CreateDirectory(_soundDir);
        var drawPath = Path.Combine(_soundDir, "draw.wav");
        var winPath = Path.Combine(_soundDir, "win.wav");
        var roundPath = Path.Combine(_soundDir, "round.wav");
        try
        {
            if (!File.Exists(drawPath)) File.WriteAllBytes(drawPath, CreateDrawWav());
            if (!File.Exists(winPath)) File.WriteAllBytes(winPath, CreateWinWav());
            if (!File.Exists(roundPath)) File.WriteAllBytes(roundPath, CreateRoundWav());
            _drawPlayer = new SoundPlayer(drawPath);
            _winPlayer = new SoundPlayer(winPath);
            _roundPlayer = new SoundPlayer(roundPath);
            // Preloads the files so the first Play does not have to read from disk. If any step
            // throws, the players created so far stay set and the rest stay null.
            _drawPlayer.LoadAsync();
            _winPlayer.LoadAsync();
            _roundPlayer.LoadAsync();
        }
        catch
        {
            // Audio-System nicht verfügbar — kein Grund, die App abstürzen zu lassen.
        }
    }

    public static void PlayDraw() => Play(_drawPlayer);
    public static void PlayWin() => Play(_winPlayer);
    public static void PlayRoundChange() => Play(_roundPlayer);

    /// <summary>
    /// Returns without playing when sound is disabled or the player was never created, and drops
    /// any playback error.
    /// </summary>
    private static void Play(SoundPlayer? p)
    {
        if (!Enabled || p == null) return;
        try { lock (_lock) { p.Play(); } }
        catch { }
    }

    /// <summary>
    /// Writes a 44-byte header and then the samples. For the 3528-sample draw sound dataLen is
    /// 7056, so the RIFF size field holds 7092.
    /// </summary>
    private static byte[] BuildWav(float[] samples)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        int dataLen = samples.Length * 2;
        bw.Write(new[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' });
        bw.Write(36 + dataLen);
        bw.Write(new[] { (byte)'W', (byte)'A', (byte)'V', (byte)'E' });
        bw.Write(new[] { (byte)'f', (byte)'m', (byte)'t', (byte)' ' });
        bw.Write(16);
        bw.Write((short)1);
        bw.Write((short)1);
        bw.Write(SampleRate);
        // Byte rate is 44100 × 2 bytes per mono 16-bit sample, which is 88200.
        bw.Write(SampleRate * 2);
        // Block align is 2 bytes, one 16-bit sample per frame.
        bw.Write((short)2);
        bw.Write(BitsPerSample);
        bw.Write(new[] { (byte)'d', (byte)'a', (byte)'t', (byte)'a' });
        bw.Write(dataLen);
        foreach (var s in samples)
        {
            // Clamping first keeps a sample above 1.0 from overflowing the short. 1.0 maps to
            // 32767 and -1.0 maps to -32767.
            short v = (short)(Math.Clamp(s, -1f, 1f) * 32_767);
            bw.Write(v);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Sine at the given frequency in hertz, evaluated at time t in seconds.
    /// </summary>
    private static float Sine(double t, double hz) => (float)Math.Sin(2 * Math.PI * hz * t);

    // Ziehung: kurzes, knackiges Klacken mit hellem Klingen.
    private static byte[] CreateDrawWav()
    {
        // 0.08 s at 44100 Hz gives 3528 samples.
        int n = (int)(SampleRate * 0.08);
        var s = new float[n];
        // The fixed seed makes the click noise come out the same on every generation.
        var rnd = new Random(1);
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)SampleRate;
            // exp(-60t) drops to about 0.8% by the end at 0.08 s. The click's exp(-200t) dies out
            // within the first few milliseconds.
            double env = Math.Exp(-t * 60);
            double tone = Sine(t, 1200) * 0.7 + Sine(t, 2400) * 0.2;
            double click = (rnd.NextDouble() * 2 - 1) * Math.Exp(-t * 200) * 0.3;
            s[i] = (float)((tone + click) * env * 0.5);
        }
        return BuildWav(s);
    }

    // Neue Runde / Start: kurzer aufsteigender Zweiklang.
    private static byte[] CreateRoundWav()
    {
        double dur = 0.6;
        int n = (int)(SampleRate * dur);
        var s = new float[n];
        double[] hz = { 659.25, 880 }; // E5 bis A5
        // The second note enters at sample 6615 (0.15 × 44100). Both notes run to the end of the
        // 26460-sample buffer and are added together.
        double[] starts = { 0.0, 0.15 };
        for (int h = 0; h < hz.Length; h++)
        {
            int begin = (int)(starts[h] * SampleRate);
            for (int i = begin; i < n; i++)
            {
                double t = (i - begin) / (double)SampleRate;
                // The linear attack reaches full level after 0.04 s, then exp(-4.5t) decays it.
                double env = Math.Min(1, t * 25) * Math.Exp(-t * 4.5);
                double val = Sine(t, hz[h]) * 0.6 + Sine(t, hz[h] * 2) * 0.1;
                s[i] += (float)(val * env * 0.35);
            }
        }
        return BuildWav(s);
    }
    // „Fanfare“ Bingo: aufsteigender Akkord-Arpeggio (C-Dur: C, E, G, C) mit
    // weichem Decay und Oberton — klingt nach Feier, nicht nach Alarm.
    private static byte[] CreateWinWav()
    {
        double dur = 0.4;
        double arpNoteDur = 0.5;
        double totalRingDur = 1.4;
        // 1.4 s gives 61740 samples. The arpeggio and the held chord are mixed into this one
        // buffer.
        int n = (int)(SampleRate * totalRingDur);
        var s = new float[n];
        double[] freqs = { 523.25, 659.25, 783.99, 1046.50 }; // C5, E5, G5, C6
        double[] delays = { 0.0, 0.1, 0.2, 0.3 };
        for (int i = 0; i < freqs.Length; i++)
        {
            int delayStart = (int)(delays[i] * SampleRate);
            // Each arpeggio note lasts 0.5 s from its delay, so the last note spans samples 13230
            // to 35280. Min keeps the end inside the buffer.
            int delayEnd = (int)(Math.Min(n, (delays[i] + arpNoteDur) * SampleRate));
            for (int j = delayStart; j < delayEnd; j++)
            {
                double t = (j - delayStart) / (double)SampleRate;
                double env = Math.Min(1.0, t * 30.0) * Math.Exp(-t * 3.0); // schneller Attack, milder Decay
                // Adding the delay to t starts each note at the phase it would have had at time
                // zero.
                double tone = Sine(t + delays[i], freqs[i]) * 0.5 + Sine(t + delays[i], freqs[i] * 2) * 0.15; // Oberton

                s[j] += (float)(tone * env * 0.35);
            }
        }
        // Akkord bis zum Ende halten
        int cStart = (int)(dur * SampleRate);
        // The held chord starts at 0.4 s (sample 17640), after the last note has entered, and
        // overlaps the arpeggio tails.
        for (int j = cStart; j < n; j++)
        {
            double t = (j - cStart) / (double)SampleRate;
            double decay = (n - j) / (double)SampleRate;
            // The t × 15 ramp fades the chord in over about 0.067 s, and decay × 4 fades it out
            // over the final 0.25 s.
            double env = Math.Min(1.0, t * 15.0) * Math.Min(1.0, decay * 4.0); // weicheres Abklingen am Ende
            double tone = (Sine(t, freqs[0]) + Sine(t, freqs[1]) + Sine(t, freqs[2]) + Sine(t, freqs[3])) / 4.0; // Akkord-Impuls
            s[j] += (float)(tone * env * 0.4);
        }
        // Tanh soft-limits the summed layers and the 0.85 factor caps the peak there, so the clamp
        // in BuildWav never has to cut a sample.
        for (int j = 0; j < n; j++) s[j] = (float)(Math.Tanh(s[j] * 1.3) * 0.85); // weniger sättigen
        return BuildWav(s);
    }
}
