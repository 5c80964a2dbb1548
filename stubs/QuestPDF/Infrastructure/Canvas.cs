// Stand-in for QuestPDF (which no registry here serves), written from PdfExportService's calls.
using System.Text;
using QuestPDF.Helpers;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts;
using UglyToad.PdfPig.Fonts.Encodings;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Graphics.Operations;
using UglyToad.PdfPig.Graphics.Operations.ClippingPaths;
using UglyToad.PdfPig.Graphics.Operations.General;
using UglyToad.PdfPig.Graphics.Operations.PathConstruction;
using UglyToad.PdfPig.Graphics.Operations.PathPainting;
using UglyToad.PdfPig.Graphics.Operations.SpecialGraphicsState;
using UglyToad.PdfPig.Writer;

namespace QuestPDF.Infrastructure;

/// <summary>
/// Draws on PdfPig pages with the standard 14 fonts. Takes top-left coordinates in points and
/// turns them into PDF's bottom-left ones.
/// </summary>
internal sealed class Canvas(PdfDocumentBuilder doc)
{
    private readonly Dictionary<Standard14Font, PdfDocumentBuilder.AddedFont> _fonts = new();
    private readonly Dictionary<(Standard14Font, char), float?> _widths = new();
    private PdfPageBuilder _page = null!;
    private float _pageHeight;

    /// <summary>The current page's default text style.</summary>
    public TextStyle Default { get; set; } = new();

    public void NewPage(float w, float h) { _page = doc.AddPage(w, h); _pageHeight = h; }

    private List<IGraphicsStateOperation> Ops => _page.CurrentStream.Operations;

    // The standard fonts have no alpha; a translucent colour is mixed with white paper.
    private static (byte, byte, byte) Rgb(Color c)
    {
        byte Mix(byte v) => (byte)((v * c.A + 255 * (255 - c.A)) / 255);
        return (Mix(c.R), Mix(c.G), Mix(c.B));
    }

    private void Rect(float x, float y, float w, float h) => Ops.Add(new AppendRectangle(x, _pageHeight - y - h, w, h));

    public void Fill(float x, float y, float w, float h, Color c)
    {
        if (c.A == 0 || w <= 0 || h <= 0) return;
        var (r, g, b) = Rgb(c);
        _page.SetTextAndFillColor(r, g, b);
        Rect(x, y, w, h);
        Ops.Add(FillPathNonZeroWinding.Value);
    }

    /// <summary>Strokes a frame whose outer edge is the box.</summary>
    public void Frame(float x, float y, float w, float h, float lw, Color c)
    {
        if (c.A == 0 || lw <= 0) return;
        var (r, g, b) = Rgb(c);
        _page.SetStrokeColor(r, g, b);
        Ops.Add(new SetLineWidth(lw));
        Rect(x + lw / 2, y + lw / 2, Math.Max(0, w - lw), Math.Max(0, h - lw));
        Ops.Add(StrokePath.Value);
    }

    public void Save() => Ops.Add(Push.Value);
    public void Restore() => Ops.Add(Pop.Value);

    public void Clip(float x, float y, float w, float h)
    {
        Rect(x, y, Math.Max(0, w), Math.Max(0, h));
        Ops.Add(ModifyClippingByNonZeroWindingIntersect.Value);
        Ops.Add(EndPath.Value);
    }

    /// <summary>Mirrors what follows left-to-right within the band x..x+w.</summary>
    public void MirrorX(float x, float w) =>
        Ops.Add(new ModifyCurrentTransformationMatrix(new double[] { -1, 0, 0, 1, 2 * x + w, 0 }));

    /// <summary>Draws PNG or JPEG bytes into the box; bytes PdfPig can't read draw nothing.</summary>
    public void Image(byte[] bytes, bool png, float x, float y, float w, float h)
    {
        if (w <= 0 || h <= 0) return;
        var box = new PdfRectangle(x, _pageHeight - y - h, x + w, _pageHeight - y);
        try { if (png) _page.AddPng(bytes, box); else _page.AddJpeg(bytes, box); }
        catch (Exception) { /* not a readable image: leave the box empty */ }
    }

    public (Standard14Font Font, float Size, Color Colour) Resolve(TextStyle s)
    {
        var m = s.Over(Default);
        var fam = (m.Family ?? "").ToLowerInvariant();
        bool bold = m.Bold == true;
        var font = fam.Contains("courier") || fam.Contains("consolas") || fam.Contains("mono")
                ? (bold ? Standard14Font.CourierBold : Standard14Font.Courier)
            : fam.Contains("times") || fam.Contains("georgia") || (fam.Contains("serif") && !fam.Contains("sans"))
                ? (bold ? Standard14Font.TimesBold : Standard14Font.TimesRoman)
            : bold ? Standard14Font.HelveticaBold : Standard14Font.Helvetica;
        return (font, m.Size ?? 12f, m.Colour ?? Colors.Black);
    }

    private PdfDocumentBuilder.AddedFont Font(Standard14Font f) =>
        _fonts.TryGetValue(f, out var a) ? a : _fonts[f] = doc.AddStandard14Font(f);

    /// <summary>Advance width of a character at 1pt, or null when the font can't show it.</summary>
    private float? CharWidth(Standard14Font f, char ch)
    {
        if (_widths.TryGetValue((f, ch), out var w)) return w;
        // The fonts are written with StandardEncoding, and PdfPig writes a glyph that encoding
        // lacks (e.g. 'é') as a wrong code, so such characters count as missing.
        if (!StandardEncoding.Instance.ContainsName(GlyphList.AdobeGlyphList.UnicodeCodePointToName(ch)))
            return _widths[(f, ch)] = null;
        try
        {
            var letters = _page.MeasureText(ch.ToString(), 1, new PdfPoint(0, 0), Font(f));
            w = letters.Count > 0 ? (float)letters[^1].EndBaseLine.X : 0f;
        }
        catch (Exception) { w = null; }
        return _widths[(f, ch)] = w;
    }

    /// <summary>
    /// Replaces what the font can't show: control characters by a space, accented letters by
    /// their base letter where the font has that, anything else by '?'.
    /// </summary>
    public string Clean(Standard14Font f, string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            if (char.IsControl(ch)) { sb.Append(' '); continue; }
            if (CharWidth(f, ch) != null) { sb.Append(ch); continue; }
            var baseCh = ch.ToString().Normalize(NormalizationForm.FormD)[0];
            sb.Append(baseCh != ch && CharWidth(f, baseCh) != null ? baseCh : '?');
        }
        return sb.ToString();
    }

    /// <summary>Width in points of already cleaned text.</summary>
    public float Width(Standard14Font f, float size, string s) => s.Sum(ch => CharWidth(f, ch) ?? 0f) * size;

    public void Text(string s, Standard14Font f, float size, Color c, float x, float baseline)
    {
        if (string.IsNullOrWhiteSpace(s) || c.A == 0) return;
        var (r, g, b) = Rgb(c);
        _page.SetTextAndFillColor(r, g, b);
        _page.AddText(s, size, new PdfPoint(x, _pageHeight - baseline), Font(f));
    }
}
