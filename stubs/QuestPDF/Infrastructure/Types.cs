// Stand-in for QuestPDF (which no registry here serves), written from PdfExportService's calls.
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure;

public enum LicenseType { Community, Professional, Enterprise }

/// <summary>A place in the element tree that takes exactly one child.</summary>
public interface IContainer { }

public interface IDocumentContainer
{
    void Page(Action<PageDescriptor> handler);
}

/// <summary>Written into the PDF's document information dictionary.</summary>
public class DocumentMetadata
{
    public string? Title { get; set; }
    public string? Author { get; set; }
    public string? Subject { get; set; }
    public string? Creator { get; set; }
}

/// <summary>Text style; unset values fall back to the page default, then to 12pt black Helvetica.</summary>
public sealed record TextStyle
{
    internal float? Size { get; init; }
    internal Color? Colour { get; init; }
    internal string? Family { get; init; }
    internal bool? Bold { get; init; }

    public TextStyle FontFamily(string family) => this with { Family = family };

    internal TextStyle Over(TextStyle b) => new()
    {
        Size = Size ?? b.Size, Colour = Colour ?? b.Colour, Family = Family ?? b.Family, Bold = Bold ?? b.Bold
    };
}
