/*
 * Defines the color palette type and a built-in catalogue of eight named palettes, each a set of
 * hex color strings plus a flag for whether the accent is drawn as a gradient. AppThemes.All
 * builds the catalogue afresh on every read, and ById picks one entry by its Id, falling back to
 * the first palette when nothing matches. Only the light and monochrome entries turn the accent
 * gradient off; all others keep it on.
 */
namespace BingoApp.Models;

/// <summary>
/// A color theme available in the app.
/// </summary>
public class AppTheme
{
    /// <summary>
    /// Lookup key for AppThemes.ById; the match is an exact, case-sensitive comparison, so "Ocean"
    /// would not find the "ocean" entry.
    /// </summary>
    public string Id { get; set; } = "";
    /// <summary>
    /// Display label only; ById never reads it.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// These defaults repeat the navy_gold entry color for color, so a theme built with new
    /// AppTheme() looks like Navy &amp; Gold but still has an empty Id and Name.
    /// </summary>
    public string BgDeep { get; set; } = "#0C1424";
    public string BgPanel { get; set; } = "#142039";
    public string BgPanel2 { get; set; } = "#1B2A4A";
    public string WindowGrad1 { get; set; } = "#0C1424";
    public string WindowGrad2 { get; set; } = "#101B30";
    public string WindowGrad3 { get; set; } = "#0A101E";
    public string Accent { get; set; } = "#E0B100";
    public string AccentSoft { get; set; } = "#F4D04A";
    public string Text { get; set; } = "#EAF0FB";
    public string TextMuted { get; set; } = "#8FA0C0";
    public string Drawn { get; set; } = "#2E6FE6";
    public string Current { get; set; } = "#FFD400";
    public string Success { get; set; } = "#27C28B";
    public string Danger { get; set; } = "#E0556B";

    /// <summary>True when the accent is drawn as a gradient.</summary>
    public bool AccentIsGradient { get; set; } = true;
}

/// <summary>
/// Static catalogue of the built-in palettes; it keeps no state between calls.
/// </summary>
public static class AppThemes
{
    /// <summary>
    /// Expression-bodied property: every read allocates a new list of new AppTheme objects, so
    /// changing a returned theme never alters the catalogue and two reads never share instances.
    /// </summary>
    public static List<AppTheme> All => new()
    {
        new AppTheme
        {
            // Entry order matters: this first palette is what ById returns for an unknown id.
            Id = "navy_gold", Name = "Navy & Gold",
            BgDeep = "#0C1424", BgPanel = "#142039", BgPanel2 = "#1B2A4A",
            WindowGrad1 = "#0C1424", WindowGrad2 = "#101B30", WindowGrad3 = "#0A101E",
            Accent = "#E0B100", AccentSoft = "#F4D04A", Text = "#EAF0FB", TextMuted = "#8FA0C0",
            Drawn = "#2E6FE6", Current = "#FFD400", Success = "#27C28B", Danger = "#E0556B", AccentIsGradient = true
        },
        new AppTheme
        {
            Id = "midnight_purple", Name = "Midnight Purple",
            BgDeep = "#140A24", BgPanel = "#1E1138", BgPanel2 = "#2A1A4E",
            WindowGrad1 = "#140A24", WindowGrad2 = "#1A0F30", WindowGrad3 = "#100720",
            Accent = "#B061FF", AccentSoft = "#D29CFF", Text = "#F0EAFB", TextMuted = "#A593C8",
            Drawn = "#7C4DFF", Current = "#E0A6FF", Success = "#3DD68C", Danger = "#FF5C8A", AccentIsGradient = true
        },
        new AppTheme
        {
            Id = "emerald", Name = "Emerald Table",
            BgDeep = "#081A12", BgPanel = "#0E2A1D", BgPanel2 = "#143A29",
            WindowGrad1 = "#081A12", WindowGrad2 = "#0B2417", WindowGrad3 = "#06120C",
            Accent = "#D4AF37", AccentSoft = "#F0D770", Text = "#E9F5EE", TextMuted = "#8FB8A2",
            Drawn = "#2BB673", Current = "#FFD400", Success = "#3DD68C", Danger = "#E0556B", AccentIsGradient = true
        },
        new AppTheme
        {
            Id = "crimson", Name = "Crimson Velvet",
            BgDeep = "#1A0810", BgPanel = "#2A0E18", BgPanel2 = "#3C1422",
            WindowGrad1 = "#1A0810", WindowGrad2 = "#240B15", WindowGrad3 = "#12060B",
            Accent = "#E0B100", AccentSoft = "#F4D04A", Text = "#F8EAEF", TextMuted = "#C29AA6",
            Drawn = "#C0392B", Current = "#FFD400", Success = "#3DD68C", Danger = "#FF6B6B", AccentIsGradient = true
        },
        new AppTheme
        {
            Id = "ocean", Name = "Deep Ocean",
            BgDeep = "#06161E", BgPanel = "#0B2530", BgPanel2 = "#103442",
            WindowGrad1 = "#06161E", WindowGrad2 = "#091F29", WindowGrad3 = "#041018",
            Accent = "#00C2D1", AccentSoft = "#5BE8F2", Text = "#E6F6F9", TextMuted = "#85AEB8",
            Drawn = "#2E9BE6", Current = "#FFD400", Success = "#27C28B", Danger = "#E0556B", AccentIsGradient = true
        },
        new AppTheme
        {
            Id = "light", Name = "Light",
            BgDeep = "#EEF1F7", BgPanel = "#FFFFFF", BgPanel2 = "#E7ECF4",
            WindowGrad1 = "#F4F6FB", WindowGrad2 = "#EAEEF6", WindowGrad3 = "#FFFFFF",
            Accent = "#C79200", AccentSoft = "#E0B100", Text = "#1A2336", TextMuted = "#6B7892",
            Drawn = "#2E6FE6", Current = "#F2B500", Success = "#1FA873", Danger = "#D6455A", AccentIsGradient = false
        },
        new AppTheme
        {
            Id = "mono", Name = "Monochrome",
            BgDeep = "#0E0E10", BgPanel = "#161618", BgPanel2 = "#202024",
            WindowGrad1 = "#0E0E10", WindowGrad2 = "#161618", WindowGrad3 = "#08080A",
            Accent = "#E8E8EA", AccentSoft = "#FFFFFF", Text = "#F2F2F4", TextMuted = "#9A9AA2",
            Drawn = "#5A5A66", Current = "#FFFFFF", Success = "#3DD68C", Danger = "#E0556B", AccentIsGradient = false
        },
        new AppTheme
        {
            Id = "capybara", Name = "Capybara 🐹",
            BgDeep = "#241813", BgPanel = "#32241B", BgPanel2 = "#412F22",
            WindowGrad1 = "#2A1C14", WindowGrad2 = "#382518", WindowGrad3 = "#1E130D",
            Accent = "#C8894B", AccentSoft = "#E8B27A", Text = "#F5E9DA", TextMuted = "#C2A88C",
            Drawn = "#8A5A3B", Current = "#F0A84B", Success = "#8FB35A", Danger = "#D9694E", AccentIsGradient = true
        },
    };

    /// <summary>
    /// Reads All once for the search and, when no Id matches, again for the fallback;
    /// ById("unknown") and ById("") both return a fresh Navy &amp; Gold theme, and a null id lands
    /// there too since no entry has a null Id.
    /// </summary>
    public static AppTheme ById(string id) => All.FirstOrDefault(t => t.Id == id) ?? All[0];
}
