// Stand-in for QuestPDF (which no registry here serves), written from PdfExportService's calls.
using System.Buffers.Binary;
using System.Text.RegularExpressions;
using QuestPDF.Helpers;
using UglyToad.PdfPig.Fonts.Standard14Fonts;

namespace QuestPDF.Infrastructure;

internal readonly record struct Size(float W, float H);

/// <summary>
/// A node of the element tree. Measure gives the size a node wants within the space offered
/// (height may be infinite); Draw paints it into the box its parent gives it.
/// </summary>
internal abstract class Node
{
    public abstract Size Measure(Canvas c, float w, float h);
    public abstract void Draw(Canvas c, float x, float y, float w, float h);
}

/// <summary>A container: holds one child (a later child replaces an earlier one); empty it is 0×0.</summary>
internal class Slot : Node, IContainer
{
    public Node? Child;
    public override Size Measure(Canvas c, float w, float h) => Child?.Measure(c, w, h) ?? new(0, 0);
    public override void Draw(Canvas c, float x, float y, float w, float h) => Child?.Draw(c, x, y, w, h);
}

internal sealed class PaddingNode(float l, float t, float r, float b) : Slot
{
    public override Size Measure(Canvas c, float w, float h)
    {
        var s = base.Measure(c, Math.Max(0, w - l - r), Math.Max(0, h - t - b));
        return new(s.W + l + r, s.H + t + b);
    }
    public override void Draw(Canvas c, float x, float y, float w, float h) =>
        base.Draw(c, x + l, y + t, Math.Max(0, w - l - r), Math.Max(0, h - t - b));
}

/// <summary>A frame drawn over the child, inside the box; takes no space.</summary>
internal sealed class BorderNode(float width) : Slot
{
    public Color Colour = Colors.Black;
    public override void Draw(Canvas c, float x, float y, float w, float h)
    {
        base.Draw(c, x, y, w, h);
        c.Frame(x, y, w, h, width, Colour);
    }
}

internal sealed class BackgroundNode(Color colour) : Slot
{
    public override void Draw(Canvas c, float x, float y, float w, float h)
    {
        c.Fill(x, y, w, h, colour);
        base.Draw(c, x, y, w, h);
    }
}

/// <summary>Width, Height and MinHeight: clamps the box (a fixed size may overflow the space offered).</summary>
internal sealed class SizeNode(float minW, float maxW, float minH, float maxH) : Slot
{
    public override Size Measure(Canvas c, float w, float h)
    {
        var s = base.Measure(c, Math.Clamp(w, minW, maxW), Math.Clamp(h, minH, maxH));
        return new(Math.Clamp(s.W, minW, maxW), Math.Clamp(s.H, minH, maxH));
    }
    public override void Draw(Canvas c, float x, float y, float w, float h) =>
        base.Draw(c, x, y, Math.Clamp(w, minW, maxW), Math.Clamp(h, minH, maxH));
}

/// <summary>Gives the child its own size on the aligned axis (0 = left/top, 0.5 = centre, 1 = right/bottom).</summary>
internal sealed class AlignNode(float? hx, float? vy) : Slot
{
    public override void Draw(Canvas c, float x, float y, float w, float h)
    {
        var s = base.Measure(c, w, h);
        float cw = hx.HasValue ? Math.Min(s.W, w) : w, ch = vy.HasValue ? Math.Min(s.H, h) : h;
        base.Draw(c, x + (w - cw) * (hx ?? 0), y + (h - ch) * (vy ?? 0), cw, ch);
    }
}

internal sealed class FlipNode : Slot
{
    public override void Draw(Canvas c, float x, float y, float w, float h)
    {
        c.Save();
        c.MirrorX(x, w);
        base.Draw(c, x, y, w, h);
        c.Restore();
    }
}

/// <summary>Items stacked top to bottom at full width, each as tall as it measures.</summary>
internal sealed class ColumnNode : Node
{
    public readonly List<Slot> Items = new();
    public float Spacing;

    public override Size Measure(Canvas c, float w, float h)
    {
        float used = 0, maxW = 0;
        for (int i = 0; i < Items.Count; i++)
        {
            var s = Items[i].Measure(c, w, Math.Max(0, h - used));
            maxW = Math.Max(maxW, s.W);
            used += s.H + (i < Items.Count - 1 ? Spacing : 0);
        }
        return new(maxW, used);
    }

    public override void Draw(Canvas c, float x, float y, float w, float h) => DrawFrom(c, 0, x, y, w, h);

    /// <summary>
    /// Draws the items from <paramref name="first"/> on while they fit in the box (the first one
    /// always) and returns the index of the first item left for the next page.
    /// </summary>
    public int DrawFrom(Canvas c, int first, float x, float y, float w, float h)
    {
        float cy = y;
        int i = first;
        for (; i < Items.Count; i++)
        {
            float ih = Items[i].Measure(c, w, Math.Max(0, y + h - cy)).H;
            if (i > first && cy + ih > y + h + 0.01f) break;
            Items[i].Draw(c, x, cy, w, ih);
            cy += ih + Spacing;
        }
        return i;
    }
}

/// <summary>Items side by side: constant ones at their width, relative ones share the rest by weight.</summary>
internal sealed class RowNode : Node
{
    public readonly List<(Slot Item, float Size, bool Relative)> Items = new();
    public float Spacing;

    private float[] Widths(float w)
    {
        float fixedW = Items.Where(i => !i.Relative).Sum(i => i.Size) + Spacing * Math.Max(0, Items.Count - 1);
        float weights = Items.Where(i => i.Relative).Sum(i => i.Size);
        float free = Math.Max(0, w - fixedW);
        return Items.Select(i => i.Relative ? (weights > 0 ? free * i.Size / weights : 0) : i.Size).ToArray();
    }

    public override Size Measure(Canvas c, float w, float h)
    {
        var ws = Widths(w);
        float rh = Items.Select((i, k) => i.Item.Measure(c, ws[k], h).H).DefaultIfEmpty(0).Max();
        bool anyRel = Items.Any(i => i.Relative);
        return new(anyRel ? w : ws.Sum() + Spacing * Math.Max(0, Items.Count - 1), rh);
    }

    public override void Draw(Canvas c, float x, float y, float w, float h)
    {
        var ws = Widths(w);
        float cx = x;
        for (int k = 0; k < Items.Count; k++)
        {
            Items[k].Item.Draw(c, cx, y, ws[k], h);
            cx += ws[k] + Spacing;
        }
    }
}

/// <summary>Cells fill rows left to right; columns share the width by weight, a row is as tall as its tallest cell.</summary>
internal sealed class TableNode : Node
{
    public readonly List<float> Columns = new();
    public readonly List<Slot> Cells = new();

    private IEnumerable<(Slot Cell, float X, float W)[]> Rows(float w)
    {
        float sum = Columns.Sum();
        if (Columns.Count == 0 || sum <= 0) yield break;
        var xs = new float[Columns.Count];
        for (int j = 1; j < xs.Length; j++) xs[j] = xs[j - 1] + w * Columns[j - 1] / sum;
        foreach (var row in Cells.Chunk(Columns.Count))
            yield return row.Select((cell, j) => (cell, xs[j], w * Columns[j] / sum)).ToArray();
    }

    private static float Height(Canvas c, (Slot Cell, float X, float W)[] row) =>
        row.Max(r => r.Cell.Measure(c, r.W, float.PositiveInfinity).H);

    public override Size Measure(Canvas c, float w, float h) => new(w, Rows(w).Sum(r => Height(c, r)));

    public override void Draw(Canvas c, float x, float y, float w, float h)
    {
        float cy = y;
        foreach (var row in Rows(w))
        {
            float rh = Height(c, row);
            foreach (var (cell, cx, cw) in row) cell.Draw(c, x + cx, cy, cw, rh);
            cy += rh;
        }
    }
}

/// <summary>All layers share one box, drawn in order; only the primary layer counts for the size.</summary>
internal sealed class LayersNode : Node
{
    public readonly List<(Slot Layer, bool Primary)> Layers = new();

    public override Size Measure(Canvas c, float w, float h) =>
        Layers.FirstOrDefault(l => l.Primary).Layer?.Measure(c, w, h) ?? new(0, 0);

    public override void Draw(Canvas c, float x, float y, float w, float h)
    {
        foreach (var (layer, _) in Layers) layer.Draw(c, x, y, w, h);
    }
}

internal sealed class Span
{
    public string Text = "";
    public TextStyle Style = new();
}

/// <summary>Spans laid out in lines, wrapped at spaces; a word longer than the line is broken where the line ends.</summary>
internal sealed partial class TextNode : Node
{
    public readonly List<Span> Spans = new();

    private sealed record Piece(string Text, Standard14Font Font, float Size, Color Colour, float Width);
    private sealed class Line { public List<Piece> Pieces = new(); public float W, Trimmed, H, Ascent; }

    [GeneratedRegex(@"\S+\s*|\s+")]
    private static partial Regex Tokens();

    private List<Line> Lines(Canvas c, float w)
    {
        var lines = new List<Line>();
        var cur = new Line();
        foreach (var span in Spans)
        {
            var (font, size, colour) = c.Resolve(span.Style);
            foreach (Match m in Tokens().Matches(c.Clean(font, span.Text)))
            foreach (var token in Broken(c, font, size, m.Value, w))
            {
                float full = c.Width(font, size, token), trimmed = c.Width(font, size, token.TrimEnd());
                if (cur.Pieces.Count > 0 && cur.W + trimmed > w + 0.01f) { lines.Add(cur); cur = new Line(); }
                if (cur.Pieces.Count == 0 && trimmed == 0 && lines.Count > 0) continue; // no spaces at a wrapped line's start
                cur.Pieces.Add(new(token, font, size, colour, full));
                cur.Trimmed = cur.W + trimmed;
                cur.W += full;
                cur.H = Math.Max(cur.H, size * 1.2f);
                cur.Ascent = Math.Max(cur.Ascent, size * 0.93f);
            }
        }
        if (cur.Pieces.Count > 0) lines.Add(cur);
        return lines;
    }

    /// <summary>Splits a word wider than the line into parts that fit it, one character at the least.</summary>
    private static IEnumerable<string> Broken(Canvas c, Standard14Font font, float size, string token, float w)
    {
        while (token.TrimEnd().Length > 1 && c.Width(font, size, token.TrimEnd()) > w + 0.01f)
        {
            int n = 1;
            while (c.Width(font, size, token[..(n + 1)]) <= w + 0.01f) n++;
            yield return token[..n];
            token = token[n..];
        }
        yield return token;
    }

    public override Size Measure(Canvas c, float w, float h)
    {
        var lines = Lines(c, w);
        return new(lines.Select(l => l.Trimmed).DefaultIfEmpty(0).Max(), lines.Sum(l => l.H));
    }

    public override void Draw(Canvas c, float x, float y, float w, float h)
    {
        float cy = y;
        foreach (var line in Lines(c, w))
        {
            float cx = x;
            foreach (var p in line.Pieces)
            {
                c.Text(p.Text, p.Font, p.Size, p.Colour, cx, cy + line.Ascent);
                cx += p.Width;
            }
            cy += line.H;
        }
    }
}

/// <summary>A PNG or JPEG, scaled to the width offered, or with FitArea to fit within width and height.</summary>
internal sealed class ImageNode : Node
{
    private readonly byte[] _bytes;
    private readonly bool _png;
    private readonly int _iw, _ih;
    public bool FitArea;

    public ImageNode(byte[] bytes)
    {
        _bytes = bytes;
        _png = bytes.Length > 24 && bytes[0] == 0x89 && bytes[1] == 'P' && bytes[2] == 'N' && bytes[3] == 'G';
        if (_png)
        {
            _iw = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16));
            _ih = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20));
        }
        else if (bytes.Length > 4 && bytes[0] == 0xFF && bytes[1] == 0xD8)
        {
            // Walk the JPEG segments up to the frame header (SOF0..SOF15 except DHT, JPG, DAC).
            for (int i = 2; i + 9 < bytes.Length && bytes[i] == 0xFF;)
            {
                byte marker = bytes[i + 1];
                if (marker >= 0xC0 && marker <= 0xCF && marker is not (0xC4 or 0xC8 or 0xCC))
                {
                    _ih = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(i + 5));
                    _iw = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(i + 7));
                    break;
                }
                i += 2 + BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(i + 2));
            }
        }
    }

    public override Size Measure(Canvas c, float w, float h)
    {
        if (_iw <= 0 || _ih <= 0) return new(0, 0);
        float scale = FitArea ? Math.Min(w / _iw, h / _ih) : w / _iw;
        return new(_iw * scale, _ih * scale);
    }

    public override void Draw(Canvas c, float x, float y, float w, float h)
    {
        var s = Measure(c, w, h);
        if (s.W > 0) c.Image(_bytes, _png, x, y, s.W, s.H);
    }
}
