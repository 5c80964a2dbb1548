// Stand-in for QuestPDF (which no registry here serves), written from PdfExportService's calls.
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>Each call puts a node into the container and returns the node's own slot.</summary>
public static class ContainerExtensions
{
    private static T Put<T>(IContainer container, T node) where T : Node
    {
        ((Slot)container).Child = node;
        return node;
    }

    public static void Element(this IContainer c, Action<IContainer> handler) => handler(Put(c, new Slot()));

    public static IContainer Padding(this IContainer c, float v) => Put(c, new PaddingNode(v, v, v, v));
    public static IContainer PaddingHorizontal(this IContainer c, float v) => Put(c, new PaddingNode(v, 0, v, 0));
    public static IContainer PaddingTop(this IContainer c, float v) => Put(c, new PaddingNode(0, v, 0, 0));
    public static IContainer PaddingBottom(this IContainer c, float v) => Put(c, new PaddingNode(0, 0, 0, v));
    public static IContainer PaddingLeft(this IContainer c, float v) => Put(c, new PaddingNode(v, 0, 0, 0));

    public static IContainer Border(this IContainer c, float width) => Put(c, new BorderNode(width));

    /// <summary>Colours the border this is chained to; anywhere else it does nothing.</summary>
    public static IContainer BorderColor(this IContainer c, Color colour)
    {
        if (c is BorderNode b) b.Colour = colour;
        return c;
    }

    public static IContainer Background(this IContainer c, Color colour) => Put(c, new BackgroundNode(colour));

    public static IContainer Width(this IContainer c, float v) => Put(c, new SizeNode(v, v, 0, float.PositiveInfinity));
    public static IContainer Height(this IContainer c, float v) => Put(c, new SizeNode(0, float.PositiveInfinity, v, v));
    public static IContainer MinHeight(this IContainer c, float v) => Put(c, new SizeNode(0, float.PositiveInfinity, v, float.PositiveInfinity));

    public static IContainer AlignLeft(this IContainer c) => Put(c, new AlignNode(0f, null));
    public static IContainer AlignCenter(this IContainer c) => Put(c, new AlignNode(0.5f, null));
    public static IContainer AlignRight(this IContainer c) => Put(c, new AlignNode(1f, null));
    public static IContainer AlignMiddle(this IContainer c) => Put(c, new AlignNode(null, 0.5f));

    public static IContainer FlipHorizontal(this IContainer c) => Put(c, new FlipNode());

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
    {
        var d = new ColumnDescriptor();
        handler(d);
        Put(c, d.Node);
    }

    public static void Row(this IContainer c, Action<RowDescriptor> handler)
    {
        var d = new RowDescriptor();
        handler(d);
        Put(c, d.Node);
    }

    public static void Table(this IContainer c, Action<TableDescriptor> handler)
    {
        var d = new TableDescriptor();
        handler(d);
        Put(c, d.Node);
    }

    public static void Layers(this IContainer c, Action<LayersDescriptor> handler)
    {
        var d = new LayersDescriptor();
        handler(d);
        Put(c, d.Node);
    }

    public static void Text(this IContainer c, Action<TextDescriptor> handler)
    {
        var d = new TextDescriptor();
        handler(d);
        Put(c, d.Node);
    }

    public static TextSpanDescriptor Text(this IContainer c, string? text)
    {
        var d = new TextDescriptor();
        Put(c, d.Node);
        return d.Span(text);
    }

    /// <summary>
    /// Bytes that are neither PNG nor JPEG take no space and draw nothing in this stub, while
    /// QuestPDF also decodes other formats such as WebP.
    /// </summary>
    public static ImageDescriptor Image(this IContainer c, byte[] bytes) => new(Put(c, new ImageNode(bytes)));
}
