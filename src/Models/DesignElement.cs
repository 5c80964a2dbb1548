namespace BingoApp.Models;

/// <summary>
/// Ein frei platziertes Element des Los-Designs. X, Y und W sind Anteile der Kartenbreite bzw. -höhe.
/// </summary>
public class DesignElement
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DesignElementType Type { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; } = 0.5;
    public double FontSize { get; set; } = 14;
    public bool Bold { get; set; }
    public string Align { get; set; } = "left";
    public string Color { get; set; } = "#000000";
    public string Text { get; set; } = "";
    public string? ImagePath { get; set; }
    public bool Mirror { get; set; }
    public double Rotation { get; set; }
}
