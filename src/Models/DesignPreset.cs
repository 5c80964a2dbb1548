using System.Text.Json;

namespace BingoApp.Models;

/// <summary>
/// Druck-Design der Lose. "Standard" ist der Name der Standardvorlage.
/// </summary>
public class DesignPreset
{
    public string Name { get; set; } = "Standard";

    public string Title { get; set; } = "BINGO";
    public string Subtitle { get; set; } = "";
    public string FooterText { get; set; } = "";
    public string FontFamily { get; set; } = "Segoe UI";

    public string HeaderBackground { get; set; } = "#1B2A4A";
    public string HeaderText { get; set; } = "#FFFFFF";
    public string CardBackground { get; set; } = "#FFFFFF";
    public string CellBackground { get; set; } = "#F4F6FB";
    public string CellBorder { get; set; } = "#1B2A4A";
    public string NumberText { get; set; } = "#11203B";
    public string AccentColor { get; set; } = "#E0B100";
    public string SubtitleColor { get; set; } = "#FFFFFF";
    public string TicketNumberColor { get; set; } = "#11203B";
    public string SeriesColor { get; set; } = "#777777";
    public string FooterColor { get; set; } = "#777777";
    public string LotCodeColor { get; set; } = "#E0B100";
    public string EmptyCellBackground { get; set; } = "#FFFFFF";
    public string CutLineColor { get; set; } = "#B0B0B0";

    public double NumberFontSize { get; set; } = 22;
    public double TitleFontSize { get; set; } = 20;
    public double SubtitleFontSize { get; set; } = 12;
    public double InfoFontSize { get; set; } = 11;
    public double FooterFontSize { get; set; } = 10;
    public double CornerRadius { get; set; } = 8;

    public bool ShowTicketNumber { get; set; } = true;
    public bool ShowLotCode { get; set; } = true;
    public bool ShowSeriesName { get; set; } = true;

    public int ColumnsPerPage { get; set; } = 2;
    public int RowsPerPage { get; set; } = 4;
    public double TicketSpacing { get; set; } = 10;
    public bool ShowCutLines { get; set; } = true;
    public bool ConnectedSheet { get; set; }
    public double CardHeightScale { get; set; } = 1.0;
    public double CardWidthScale { get; set; } = 1.0;
    public double CardAspect { get; set; } = 1.3;

    public bool ShowImage { get; set; }
    public string? ImagePath { get; set; }
    /// <summary>"header" oder "footer".</summary>
    public string ImagePosition { get; set; } = "header";
    public double ImageHeight { get; set; } = 40;

    public bool FreeLayout { get; set; }
    public List<DesignElement> Elements { get; set; } = new();

    /// <summary>Tiefe Kopie, auch der Elemente.</summary>
    public DesignPreset Clone() => JsonSerializer.Deserialize<DesignPreset>(JsonSerializer.Serialize(this))!;
}
