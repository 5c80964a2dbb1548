/*
 * Checks an update server for a newer version, downloads the release ZIP with progress and
 * verifies its SHA-256 checksum, then hands the file swap to a PowerShell script that runs after
 * the app exits. CheckAsync's UpdateResult feeds DownloadAsync, whose returned ZIP path feeds
 * ApplyUpdateAndRestart. CheckAsync swallows all errors and returns null, DownloadAsync throws,
 * and ApplyUpdateAndRestart reports failure as false.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using BingoApp.Models;

namespace BingoApp.Services;

public class UpdateService
{
    private const string BaseUrl = "https://updates.example/index.php";
    private const int CacheHours = 3;

    /// <summary>
    /// Shared by all update checks, with an 8-second timeout and a user agent carrying the current
    /// version.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"bingo-app/{VersionInfo.Current}");
        return client;
    }

    /// <summary>Prüft beim Server, ob eine neuere Version vorliegt. Gefahrlos bei Fehlern.</summary>
    public async Task<UpdateResult?> CheckAsync(string? domain = null)
    {
        try
        {
            // Product, current version and channel are URL-escaped; the domain parameter is added
            // only for a non-blank value.
            var query = $"{BaseUrl}?product={Uri.EscapeDataString(VersionInfo.Product)}&current={Uri.EscapeDataString(VersionInfo.Current)}&channel={Uri.EscapeDataString(VersionInfo.Channel)}";
            if (!string.IsNullOrWhiteSpace(domain))
                query += $"&domain={Uri.EscapeDataString(domain)}";
            using var resp = await Http.GetAsync(query);
            var json = await resp.Content.ReadAsStringAsync();
            var result = JsonSerializer.Deserialize<UpdateResult>(json, JsonOpts);
            // The HTTP status is not inspected; a result is returned only if the body flags an
            // update, names a version, and that version is numerically newer, so a server offering
            // the same version yields null.
            if (result != null && result.UpdateAvailable && !string.IsNullOrWhiteSpace(result.Version)
                && IsNewer(result.Version, VersionInfo.Current))
                return result;
        }
        catch
        {
        }
        // Null covers both no update and any failure such as a timeout, network error or malformed
        // JSON.
        return null;
    }

    /// <summary>
    /// Compares the first three numeric parts. Parse keeps only digits and dots, so "v2.1" becomes
    /// [2, 1, 0] and beats "2.0.9" at the second part; "1.10.0" beats "1.9.0" because parts compare
    /// as numbers, a fourth part is ignored, a part failing int.TryParse counts as 0, and equal
    /// versions return false.
    /// </summary>
    public static bool IsNewer(string candidate, string current)
    {
        int[] Parse(string v)
        {
            var clean = new string(v.Where(c => char.IsDigit(c) || c == '.').ToArray());
            var parts = clean.Split('.', StringSplitOptions.RemoveEmptyEntries);
            var nums = new int[3];
            for (int i = 0; i < 3 && i < parts.Length; i++)
                int.TryParse(parts[i], out nums[i]);
            return nums;
        }
        var c = Parse(candidate);
        var p = Parse(current);
        for (int i = 0; i < 3; i++)
        {
            if (c[i] > p[i]) return true;
            if (c[i] < p[i]) return false;
        }
        return false;
    }

    /// <summary>Lädt die ZIP-Datei mit Fortschritt (0..1) herunter und verifiziert den SHA-256-Hash.
    /// Schützt vor versehentlich korrupten und absichtlich manipulierten Downloads.</summary>
    public async Task<string> DownloadAsync(UpdateResult update, IProgress<double>? progress, CancellationToken ct = default)
    {
        // Both a download URL and a checksum are required; without either, nothing is fetched and
        // InvalidOperationException is thrown.
        if (string.IsNullOrWhiteSpace(update.DownloadUrl))
            throw new InvalidOperationException("Kein Download-Link vorhanden.");
        // Ohne SHA-256-Prüfsumme lässt sich der Download nicht verifizieren, also wird er nicht geladen.
        if (string.IsNullOrWhiteSpace(update.Checksum))
            throw new InvalidOperationException("Keine Checksum vorhanden.");

        var tempDir = Path.Combine(Path.GetTempPath(), "CyroMexUpdate");
        Directory.CreateDirectory(tempDir);
        var zipPath = Path.Combine(tempDir, $"CyroMex-{update.Version}.zip");

        // Uses its own client with a 10-minute timeout instead of the shared 8-second one,
        // disposed when the method ends.
        using var dlClient = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        dlClient.DefaultRequestHeaders.UserAgent.ParseAdd($"bingo-app/{VersionInfo.Current}");
        // ResponseHeadersRead lets the body stream to disk in 81920-byte chunks; a non-success
        // status throws before any file is created.
        using var resp = await dlClient.GetAsync(update.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();

        // Size comes from Content-Length, else the update's FileSize if positive, else stays
        // unknown.
        var total = resp.Content.Headers.ContentLength ?? (update.FileSize > 0 ? update.FileSize : null);
        await using (var src = await resp.Content.ReadAsStreamAsync(ct))
        await using (var dst = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
        {
            var buffer = new byte[81920];
            long readTotal = 0;
            int read;
            while ((read = await src.ReadAsync(buffer, ct)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                readTotal += read;
                // Fraction capped at 1.0: 40,000,000 of 50,000,000 bytes reports 0.8, and a body
                // longer than announced still reports 1.0.
                if (total.HasValue && total.Value > 0)
                    progress?.Report(Math.Min(1.0, (double)readTotal / total.Value));
            }
            // With an unknown size the only progress report is a single 1.0 after the last chunk.
            if (!total.HasValue || total.Value == 0)
                progress?.Report(1.0);
        }

        // SHA-256-Integritätsprüfung
        if (!string.IsNullOrWhiteSpace(update.Checksum))
        {
            // Removes a sha256: prefix in any casing, trims and lowercases, so "SHA256:AB12…" and
            // "ab12…" compare the same against the lowercase hex from ComputeSha256.
            var expected = update.Checksum!.Replace("sha256:", "", StringComparison.OrdinalIgnoreCase).Trim().ToLowerInvariant();
            var actual = ComputeSha256(zipPath);
            if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
            {
                // A mismatching file is deleted, with delete errors ignored, and the method throws
                // instead of returning its path.
                try { File.Delete(zipPath); } catch { }
                throw new InvalidOperationException("Checksum stimmt nicht (Download beschädigt oder manipuliert).");
            }
        }

        return zipPath;
    }

    private static string ComputeSha256(string path)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        using var stream = File.OpenRead(path);
        var hash = sha.ComputeHash(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Doubles single quotes so a path stays inside a PowerShell single-quoted string;
    /// C:\Game's\App becomes C:\Game''s\App.
    /// </summary>
    private static string PsQuote(string value) => value.Replace("'", "''");

    /// <summary>Entpackt die heruntergeladene ZIP und startet ein PowerShell-Skript, das auf das
    /// Beenden der App wartet, die neuen Dateien kopiert und die App neu startet.
    /// Gibt true zurück, wenn der Tausch-Prozess gestartet wurde (App sollte sich danach beenden).</summary>
    public bool ApplyUpdateAndRestart(string zipPath)
    {
        try
        {
            var dir = Path.GetDirectoryName(zipPath)!;
            // Extraction goes into an extracted folder beside the ZIP, cleared first because
            // ExtractToDirectory fails when a file it would write already exists.
            var extractDir = Path.Combine(dir, "extracted");
            if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
            ZipFile.ExtractToDirectory(zipPath, extractDir);

            var exePath = Environment.ProcessPath ?? System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName;
            var targetDir = Path.GetDirectoryName(exePath)!;
            var exeName = Path.GetFileName(exePath);
            // The process id is written into the script, which polls for it every 400 ms and
            // copies only after this process has exited.
            var pid = Environment.ProcessId;

            var scriptPath = Path.Combine(Path.GetTempPath(), "CyroMex_update.ps1");
            // Doubled braces are literal PowerShell braces in this interpolated string. The script
            // shows a status window, waits for the exit plus 600 ms, copies the extracted files
            // over the install folder, still restarts after a copy error shown for 4 seconds, then
            // deletes the whole temp folder.
            var script = $@"
Add-Type -AssemblyName System.Windows.Forms
Add-Type -AssemblyName System.Drawing

$form = New-Object System.Windows.Forms.Form
$form.Text = 'CyroMex - Update'
$form.Size = New-Object System.Drawing.Size(420,170)
$form.StartPosition = 'CenterScreen'
$form.FormBorderStyle = 'FixedDialog'
$form.MaximizeBox = $false
$form.MinimizeBox = $false
$form.BackColor = [System.Drawing.Color]::FromArgb(20,28,46)
$form.TopMost = $true

$title = New-Object System.Windows.Forms.Label
$title.Text = 'CyroMex wird aktualisiert'
$title.ForeColor = [System.Drawing.Color]::FromArgb(224,177,0)
$title.Font = New-Object System.Drawing.Font('Segoe UI',13,[System.Drawing.FontStyle]::Bold)
$title.Location = New-Object System.Drawing.Point(20,18)
$title.Size = New-Object System.Drawing.Size(380,28)
$form.Controls.Add($title)

$status = New-Object System.Windows.Forms.Label
$status.Text = 'Warte, bis die App geschlossen ist...'
$status.ForeColor = [System.Drawing.Color]::White
$status.Font = New-Object System.Drawing.Font('Segoe UI',9)
$status.Location = New-Object System.Drawing.Point(20,52)
$status.Size = New-Object System.Drawing.Size(380,24)
$form.Controls.Add($status)

$bar = New-Object System.Windows.Forms.ProgressBar
$bar.Style = 'Marquee'
$bar.MarqueeAnimationSpeed = 30
$bar.Location = New-Object System.Drawing.Point(20,84)
$bar.Size = New-Object System.Drawing.Size(370,22)
$form.Controls.Add($bar)

$form.Show()
$form.Refresh()
[System.Windows.Forms.Application]::DoEvents()

# 1) Warten bis die laufende App beendet ist
try {{
    $p = Get-Process -Id {pid} -ErrorAction SilentlyContinue
    while ($p -ne $null -and -not $p.HasExited) {{
        Start-Sleep -Milliseconds 400
        [System.Windows.Forms.Application]::DoEvents()
        $p = Get-Process -Id {pid} -ErrorAction SilentlyContinue
    }}
}} catch {{}}
Start-Sleep -Milliseconds 600
[System.Windows.Forms.Application]::DoEvents()

# 2) Dateien kopieren
$status.Text = 'Dateien werden kopiert...'
$form.Refresh(); [System.Windows.Forms.Application]::DoEvents()
try {{
    Copy-Item -Path (Join-Path '{PsQuote(extractDir)}' '*') -Destination '{PsQuote(targetDir)}' -Recurse -Force -ErrorAction Stop
}} catch {{
    $status.Text = 'Fehler beim Kopieren: ' + $_.Exception.Message
    $form.Refresh(); Start-Sleep -Seconds 4
}}

# 3) Neu starten
$status.Text = 'Starte CyroMex neu...'
$bar.Style = 'Continuous'; $bar.Value = 100
$form.Refresh(); [System.Windows.Forms.Application]::DoEvents()
Start-Sleep -Milliseconds 700
Start-Process -FilePath (Join-Path '{PsQuote(targetDir)}' '{PsQuote(exeName)}')

# Aufraeumen
try {{ Remove-Item -Path '{PsQuote(dir)}' -Recurse -Force -ErrorAction SilentlyContinue }} catch {{}}
$form.Close()
";
            File.WriteAllText(scriptPath, script, new System.Text.UTF8Encoding(false));

            // Runs the script hidden, without the user profile and with the execution policy
            // bypassed for this run.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{scriptPath}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            System.Diagnostics.Process.Start(psi);
            return true;
        }
        catch
        {
            // Any failure before launch, such as an unreadable ZIP, returns false and starts no
            // script.
            return false;
        }
    }
}
