// Stand-in for QuestPDF (which no registry here serves), written from PdfExportService's calls.
namespace QuestPDF.Infrastructure;

/// <summary>An ARGB colour.</summary>
public readonly record struct Color(byte A, byte R, byte G, byte B)
{
    /// <summary>Parses "#RRGGBB" or "#AARRGGBB" (also the short forms "#RGB"/"#ARGB"); throws on anything else.</summary>
    public static Color FromHex(string hex)
    {
        var h = (hex ?? "").Trim().TrimStart('#');
        if (h.Length is 3 or 4) h = string.Concat(h.Select(c => new string(c, 2)));
        if (h.Length == 6) h = "FF" + h;
        if (h.Length != 8 || !h.All(Uri.IsHexDigit))
            throw new ArgumentException($"'{hex}' is not a hex colour.", nameof(hex));
        uint v = Convert.ToUInt32(h, 16);
        return new((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }
}
