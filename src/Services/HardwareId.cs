/*
 * Builds a machine identifier from the Windows MachineGuid, the machine name and the OS platform
 * joined with "|". The result is hashed with SHA-256 and cut to 32 lowercase hex characters. It is
 * computed once and cached for the life of the process.
 */
using System.Security.Cryptography;
using System.Text;

namespace BingoApp.Services;

/// <summary>
/// Holt eine stabile Hardware-ID für die Lizenz (1 Lizenz = 1 PC).
/// Nutzt den Windows MachineGuid aus der Registry + Hostname (Fallback: Benutzer@Hostname).
/// </summary>
public static class HardwareId
{
    private static string? _cached;

    public static string Get()
    {
        if (_cached != null) return _cached;

        var raw = new StringBuilder();
        raw.Append(GetMachineGuid());
        raw.Append('|');
        raw.Append(Environment.MachineName);
        raw.Append('|');
        raw.Append(Environment.OSVersion.Platform);

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw.ToString()));
        // ToHexString gives 64 uppercase characters for the 32-byte hash. Keeping the first 32
        // gives the first 16 bytes in lowercase.
        _cached = Convert.ToHexString(hash)[..32].ToLowerInvariant();
        return _cached;
    }

    private static string GetMachineGuid()
    {
        try
        {
            // Any exception, such as missing registry access or a non-Windows system, is swallowed
            // and falls through to the user@machine fallback.
            using var key = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var guid = key?.GetValue("MachineGuid")?.ToString();
            if (!string.IsNullOrWhiteSpace(guid)) return guid;
        }
        catch { }

        return Environment.UserName + "@" + Environment.MachineName;
    }
}
