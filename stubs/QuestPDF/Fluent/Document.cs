// Stand-in for QuestPDF (which no registry here serves), written from PdfExportService's calls.
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using UglyToad.PdfPig.Writer;

namespace QuestPDF.Fluent;

/// <summary>A document of pages, written to PDF through PdfPig's document builder.</summary>
public sealed class Document
{
    private readonly List<PageDescriptor> _pages = new();
    private DocumentMetadata _metadata = new();

    private Document() { }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var doc = new Document();
        handler(new Pages(doc._pages));
        return doc;
    }

    public Document WithMetadata(DocumentMetadata metadata)
    {
        _metadata = metadata;
        return this;
    }

    public void GeneratePdf(string filePath)
    {
        using var builder = new PdfDocumentBuilder();
        builder.DocumentInformation.Title = _metadata.Title;
        builder.DocumentInformation.Author = _metadata.Author;
        builder.DocumentInformation.Subject = _metadata.Subject;
        builder.DocumentInformation.Creator = _metadata.Creator;
        var canvas = new Canvas(builder);
        foreach (var page in _pages) page.Render(canvas);
        File.WriteAllBytes(filePath, builder.Build());
    }

    private sealed class Pages(List<PageDescriptor> pages) : IDocumentContainer
    {
        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            pages.Add(page);
        }
    }
}

/// <summary>
/// One page: the footer sits at the bottom of the margin box, the content fills the rest. Items
/// of a content column that don't fit go on to new pages with the same settings; what still
/// doesn't fit on a page of its own is clipped.
/// </summary>
public sealed class PageDescriptor
{
    private PageSize _size = PageSizes.A4;
    private float _margin;
    private TextStyle _style = new();
    private readonly Slot _content = new(), _footer = new();

    public void Size(PageSize size) => _size = size;
    public void Margin(float value) => _margin = value;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => _style = handler(_style);
    public IContainer Content() => _content;
    public IContainer Footer() => _footer;

    internal void Render(Canvas c)
    {
        var column = _content.Child as ColumnNode;
        int next = 0;
        do
        {
            c.NewPage(_size.Width, _size.Height);
            c.Default = _style;
            float x = _margin, top = _margin, w = _size.Width - 2 * _margin, bottom = _size.Height - _margin;
            float fh = Math.Min(_footer.Measure(c, w, bottom - top).H, bottom - top);
            Clipped(c, x, bottom - fh, w, fh, () => _footer.Draw(c, x, bottom - fh, w, fh));
            Clipped(c, x, top, w, bottom - fh - top, () =>
            {
                if (column != null) next = column.DrawFrom(c, next, x, top, w, bottom - fh - top);
                else _content.Draw(c, x, top, w, bottom - fh - top);
            });
        }
        while (column != null && next < column.Items.Count);
    }

    private static void Clipped(Canvas c, float x, float y, float w, float h, Action draw)
    {
        c.Save();
        c.Clip(x, y, w, h);
        draw();
        c.Restore();
    }
}
