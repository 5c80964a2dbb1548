namespace BingoApp.Models;

/// <summary>
/// Mitgelieferte Designs. Ihre Namen beginnen mit "★ " und sind damit von eigenen Vorlagen zu unterscheiden.
/// </summary>
public static class BuiltInDesigns
{
    private const string Prefix = "★ ";

    public static List<DesignPreset> All => new()
    {
        new DesignPreset
        {
            Name = Prefix + "Classic",
            Title = "BINGO",
            HeaderBackground = "#8B0000",
            CellBorder = "#8B0000",
            AccentColor = "#8B0000",
            LotCodeColor = "#8B0000"
        },
        new DesignPreset
        {
            Name = Prefix + "Minimal",
            Title = "BINGO",
            HeaderBackground = "#FFFFFF",
            HeaderText = "#000000",
            SubtitleColor = "#000000",
            CellBackground = "#FFFFFF",
            CellBorder = "#000000",
            NumberText = "#000000",
            AccentColor = "#000000",
            LotCodeColor = "#000000",
            CornerRadius = 0
        }
    };

    public static bool IsBuiltIn(string? name) => name != null && name.StartsWith(Prefix, StringComparison.Ordinal);
}
