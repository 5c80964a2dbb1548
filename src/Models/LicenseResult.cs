namespace BingoApp.Models;

/// <summary>Antwort des Lizenzservers, auch so im Cache gespeichert.</summary>
public class LicenseResult
{
    public bool Valid { get; set; }
    public string? Reason { get; set; }
    public DateTime? CachedUtc { get; set; }
    public bool FromCache { get; set; }
    public bool ServerUnreachable { get; set; }
    public LicenseProduct? Product { get; set; }
}
