using System.Windows;
using System.Windows.Media;
using BingoApp.Models;

namespace BingoApp.Services;

/// <summary>
/// Applique un theme UI en injectant les couleurs dans les
/// SolidColorBrush de App.xaml (Resources referencees par binding DynamicResource).
///
/// Les brushes statiques dans Resources sont partages mais nous les mutons a
/// chaud : changer Theme met a jour Gold, BgDeep, etc., ce qui donne un effet
/// instantane sur toutes les Borders/Textes/Buttons qui utilisent DynamicResource.
/// </summary>
public static class ThemeService
{
    public static AppTheme Active { get; private set; } = AppThemes.All[0];

    public static void Apply(AppTheme t)
    {
        // Active must be set before the brushes below, because AccentInkColor reads Active and not
        // t. It is set even when no Application exists.
        Active = t;
        var res = Application.Current?.Resources;
        if (res == null) return;

        // Unfrozen brushes are recoloured in place, so every holder of that brush updates,
        // StaticResource users included. A frozen brush is replaced, and only DynamicResource
        // users pick that up.
        SetBrush(res, "BgDeep", t.BgDeep);
        SetBrush(res, "BgPanel", t.BgPanel);
        SetBrush(res, "BgPanel2", t.BgPanel2);
        SetBrush(res, "Gold", t.Accent);
        SetBrush(res, "GoldSoft", t.AccentSoft);
        SetBrush(res, "TextBrush", t.Text);
        SetBrush(res, "TextMuted", t.TextMuted);
        SetBrush(res, "DrawnBrush", t.Drawn);
        SetBrush(res, "CurrentBrush", t.Current);
        SetBrush(res, "SuccessBrush", t.Success);
        SetBrush(res, "DangerBrush", t.Danger);

        // ===================== AccentInk dynamique =====================
        // AccentInk = couleur de texte posee SUR un fond accent. On choisit
        // sombre ou clair selon la luminance de l'accent : ainsi +/X Tirage
        // (bouton dore) reste lisible quel que soit le theme, meme si on
        // change l'accent par defaut (Bordeaux, Charbon...).
        SetBrushColor(res, "AccentInk", AccentInkColor());

        // ===================== RADIAL GLOW + DRAW SWIRL =====================
        // Couleurs pures pour generer les gradients a la volee dans les VMs.
        res["AccentGlowColor"] = ParseColor(t.Accent);
        res["AccentInkColor"] = AccentInkColor();

        // Fond de fenetre dynamique : 3 stops + diagonale 0,0 -> 1,1
        SetGradient(res, "WindowBg",
            new[] {
                (ParseColor(t.WindowGrad1), 0.0),
                (ParseColor(t.WindowGrad2), 0.5),
                (ParseColor(t.WindowGrad3), 1.0),
            },
            new Point(0, 0), new Point(1, 1));

        // ===================== Gold : solid ou gradient =====================
        if (t.AccentIsGradient)
        {
            SetGradient(res, "GoldGradient",
                new[] { (ParseColor(t.AccentSoft), 0.0), (ParseColor(t.Accent), 1.0) },
                new Point(0, 0), new Point(0, 1));
        }
        else
        {
            // Two equal stops look solid but keep the brush as a two-stop gradient, so switching
            // modes still recolours the same brush in place.
            SetGradient(res, "GoldGradient",
                new[] { (ParseColor(t.Accent), 0.0), (ParseColor(t.Accent), 1.0) },
                new Point(0, 0), new Point(0, 1));
        }
    }

    // ===================== HELPERS =====================

    private static Color ParseColor(string hex)
    {
        // ColorConverter.ConvertFromString returns 'object' : il faut caster.
        try { return (Color)ColorConverter.ConvertFromString(hex); }
        catch { return Colors.Magenta; }
    }

    /// <summary>Couleur d'accent elle-meme, sous forme de couleur (utile
    /// pour des effets de glow qui doivent prendre la couleur du theme).</summary>
    public static Color AccentColor() => ParseColor(Active.Accent);

    /// <summary>Brush d'accent solide (pour TextBlock "colored accent").</summary>
    public static Brush AccentBrush() => new SolidColorBrush(ParseColor(Active.Accent));

    // ===================== HELPER : contraste accent -> encre =====================
    // Couleur de texte posee SUR un fond accent. On calcule la luminance
    // (coefficients ITU-R BT.601) : si elle est elevee (Or, Beige,
    // Pastel) on prend du sombre, sinon on prend du blanc. Ainsi +/X
    // Tirage reste lisible quel que soit le theme actif.
    public static Color AccentInkColor()
    {
        var c = ParseColor(Active.Accent);
        // Weights follow BT.601. Pure red gives 0.299, so the ink is white; yellow FFFF00 gives
        // (76.2+149.7)/255 ≈ 0.886, so the ink is navy. The Magenta fallback gives about 0.41, so
        // the ink is white.
        var lum = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
        return lum > 0.55
            ? Color.FromRgb(0x11, 0x20, 0x3B)  // encre sombre navy
            : Colors.White;                    // encre claire
    }

    public static Brush AccentInkBrush() => new SolidColorBrush(AccentInkColor());

    /// <summary>
    /// Reuse changes only the colours: the old stops keep their offsets and the brush keeps its
    /// start and end points. A different stop count builds a new brush, which only DynamicResource
    /// users see.
    /// </summary>
    private static void SetGradient(ResourceDictionary res, string key,
        (Color, double)[] stops, Point start, Point end)
    {
        // On reutilise si c'est deja un LinearGradientBrush modifiable, sinon on remplace
        if (res[key] is LinearGradientBrush existing && !existing.IsFrozen
            && existing.GradientStops.Count == stops.Length)
        {
            for (int i = 0; i < stops.Length; i++)
                existing.GradientStops[i].Color = stops[i].Item1;
            return;
        }
        var grad = new LinearGradientBrush
        {
            StartPoint = start,
            EndPoint = end,
        };
        foreach (var (color, offset) in stops)
            grad.GradientStops.Add(new GradientStop(color, offset));
        res[key] = grad;
    }

    private static void SetBrushColor(ResourceDictionary res, string key, Color color)
    {
        if (res[key] is SolidColorBrush existing && !existing.IsFrozen)
        {
            existing.Color = color;
            return;
        }
        res[key] = new SolidColorBrush(color);
    }

    private static void SetBrush(ResourceDictionary res, string key, string hex)
    {
        if (res[key] is SolidColorBrush existing)
        {
            if (existing.IsFrozen)
                res[key] = new SolidColorBrush(ParseColor(hex));
            else
                existing.Color = ParseColor(hex);
        }
        else
        {
            res[key] = new SolidColorBrush(ParseColor(hex));
        }
    }
}
