namespace BingoApp.Models;

/// <summary>Produkt, für das der Lizenzserver einen Schlüssel bestätigt.</summary>
public class LicenseProduct
{
    public string? Slug { get; set; }
}
