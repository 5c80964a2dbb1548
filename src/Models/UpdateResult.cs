namespace BingoApp.Models;

/// <summary>Antwort des Update-Servers.</summary>
public class UpdateResult
{
    public bool UpdateAvailable { get; set; }
    public string? Version { get; set; }
    public string? DownloadUrl { get; set; }
    public long? FileSize { get; set; }
    public string? Checksum { get; set; }
    public string? Changelog { get; set; }
    public bool IsCritical { get; set; }
}
