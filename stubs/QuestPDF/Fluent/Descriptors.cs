// Stand-in for QuestPDF (which no registry here serves), written from PdfExportService's calls.
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class ColumnDescriptor
{
    internal readonly ColumnNode Node = new();
    public void Spacing(float value) => Node.Spacing = value;
    public IContainer Item() { var s = new Slot(); Node.Items.Add(s); return s; }
}

public sealed class RowDescriptor
{
    internal readonly RowNode Node = new();
    public void Spacing(float value) => Node.Spacing = value;
    public IContainer RelativeItem(float size = 1) => Add(size, true);
    public IContainer ConstantItem(float size) => Add(size, false);
    private Slot Add(float size, bool relative) { var s = new Slot(); Node.Items.Add((s, size, relative)); return s; }
}

public sealed class TableDescriptor
{
    internal readonly TableNode Node = new();
    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new(Node));
    public IContainer Cell() { var s = new Slot(); Node.Cells.Add(s); return s; }
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly TableNode _node;
    internal TableColumnsDefinitionDescriptor(TableNode node) => _node = node;
    public void RelativeColumn(float size = 1) => _node.Columns.Add(size);
}

public sealed class LayersDescriptor
{
    internal readonly LayersNode Node = new();
    public IContainer PrimaryLayer() => Add(true);
    public IContainer Layer() => Add(false);
    /// <summary>
    /// This stub accepts any number of primary layers: the first one sizes the box, and with none
    /// it measures 0×0, whereas QuestPDF throws unless there is exactly one.
    /// </summary>
    private Slot Add(bool primary) { var s = new Slot(); Node.Layers.Add((s, primary)); return s; }
}

public sealed class TextDescriptor
{
    internal readonly TextNode Node = new();
    public TextSpanDescriptor Span(string? text)
    {
        var span = new Span { Text = text ?? "" };
        Node.Spans.Add(span);
        return new(span);
    }
}

public sealed class TextSpanDescriptor
{
    private readonly Span _span;
    internal TextSpanDescriptor(Span span) => _span = span;
    private TextSpanDescriptor With(Func<TextStyle, TextStyle> f) { _span.Style = f(_span.Style); return this; }
    public TextSpanDescriptor FontSize(float value) => With(s => s with { Size = value });
    public TextSpanDescriptor FontColor(Color value) => With(s => s with { Colour = value });
    public TextSpanDescriptor FontFamily(string value) => With(s => s with { Family = value });
    public TextSpanDescriptor Bold() => With(s => s with { Bold = true });
    // The standard fonts have no semi-bold face; bold stands in for it.
    public TextSpanDescriptor SemiBold() => Bold();
}

public sealed class ImageDescriptor
{
    private readonly ImageNode _node;
    internal ImageDescriptor(ImageNode node) => _node = node;
    public ImageDescriptor FitArea() { _node.FitArea = true; return this; }
}
