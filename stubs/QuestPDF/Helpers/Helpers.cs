// Stand-in for QuestPDF (which no registry here serves), written from PdfExportService's calls.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

/// <summary>Page size in points (1/72 inch).</summary>
public sealed record PageSize(float Width, float Height);

public static class PageSizes
{
    public static PageSize A4 { get; } = new(595.28f, 841.89f);
}

public static class Colors
{
    public static readonly Color Black = new(255, 0, 0, 0);
    public static readonly Color White = new(255, 255, 255, 255);

    public static class Grey
    {
        public static readonly Color Medium = new(255, 158, 158, 158);
    }
}
