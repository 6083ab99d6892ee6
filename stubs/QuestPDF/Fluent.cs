// Stands in for QuestPDF (not the real library): written from the calls in
// 003_FuelStationInfrastructure/src/Reports/PdfReportService*.cs, with only the members they use.
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Layout;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer, IDocument
{
    private readonly List<PageDescriptor> _pages = new();
    private Document() { }

    public static IDocument Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    void IDocumentContainer.Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        _pages.Add(page);
    }

    byte[] IDocument.GeneratePdf()
    {
        if (Settings.License is null)
            throw new InvalidOperationException("Set QuestPDF.Settings.License before generating a document.");
        return Renderer.Render(_pages);
    }
}

public sealed class PageDescriptor
{
    internal PageSize PageSize { get; private set; } = PageSizes.A4;
    internal float MarginPoints { get; private set; }
    internal TextStyle Style { get; private set; } = TextStyle.Default;
    internal Box HeaderBox { get; } = new();
    internal Box ContentBox { get; } = new();
    internal Box FooterBox { get; } = new();
    internal PageDescriptor() { }

    public void Size(PageSize size) => PageSize = size;
    /// <summary>
    /// Only centimetres are accepted here, at 72/2.54 points each (2 cm gives about 56.7); the real
    /// QuestPDF Margin also takes other units and defaults to points when none is given.
    /// </summary>
    public void Margin(float value, Unit unit) => MarginPoints = unit switch
    {
        Unit.Centimetre => value * 72f / 2.54f,
        _ => throw new ArgumentOutOfRangeException(nameof(unit)),
    };
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(Style);
    public IContainer Header() => HeaderBox;
    public IContainer Content() => ContentBox;
    public IContainer Footer() => FooterBox;
}

public sealed class ColumnDescriptor
{
    internal ColumnNode Node { get; } = new();
    internal ColumnDescriptor() { }

    public void Spacing(float value) => Node.Spacing = value;
    public IContainer Item() => Node.Add();
}

public sealed class RowDescriptor
{
    internal RowNode Node { get; } = new();
    internal RowDescriptor() { }

    public IContainer RelativeItem(float size = 1) => Node.Add(size, constant: false);
    /// <summary>
    /// Takes points only; the real QuestPDF ConstantItem also accepts a unit.
    /// </summary>
    public IContainer ConstantItem(float size) => Node.Add(size, constant: true);
}

public sealed class TableDescriptor
{
    private readonly TableNode _table;
    private readonly List<Box> _cells;
    internal TableDescriptor(TableNode table, List<Box> cells) { _table = table; _cells = cells; }

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new(_table.Columns));
    public void Header(Action<TableDescriptor> handler) => handler(new(_table, _table.Header));
    public IContainer Cell()
    {
        var cell = new Box();
        _cells.Add(cell);
        return cell;
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly List<float> _columns;
    internal TableColumnsDefinitionDescriptor(List<float> columns) => _columns = columns;

    /// <summary>
    /// The size must be given here; the real QuestPDF RelativeColumn defaults it to 1.
    /// </summary>
    public void RelativeColumn(float size) => _columns.Add(size);
}

public sealed class TextDescriptor
{
    private readonly TextNode _text;
    internal TextDescriptor(TextNode text) => _text = text;

    public TextSpanDescriptor Span(string? text) => Add(new Span { Text = text ?? "" });
    public TextSpanDescriptor CurrentPageNumber() => Add(new Span { Page = c => c.Page.ToString() });
    public TextSpanDescriptor TotalPages() => Add(new Span { Page = c => c.Total.ToString() });

    private TextSpanDescriptor Add(Span span)
    {
        _text.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }
}

public sealed class TextSpanDescriptor
{
    private readonly Span _span;
    internal TextSpanDescriptor(Span span) => _span = span;

    public TextSpanDescriptor FontSize(float size) { _span.Size = size; return this; }
    public TextSpanDescriptor Bold() { _span.Bold = true; return this; }
    public TextSpanDescriptor FontColor(Color color) { _span.Color = color; return this; }
}

/// <summary>Each decoration wraps what follows it: Background(x).Padding(4) pads inside the background.</summary>
public static class ContainerExtensions
{
    private static Box Box(IContainer container) => (Box)container;

    private static IContainer Wrap(IContainer container, Action<Box> set)
    {
        var inner = new Box();
        set(inner);
        Box(container).SetChild(inner);
        return inner;
    }

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);
    public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler) => handler(container);

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var column = new ColumnDescriptor();
        handler(column);
        Box(container).SetChild(column.Node);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var row = new RowDescriptor();
        handler(row);
        Box(container).SetChild(row.Node);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var table = new TableNode();
        handler(new TableDescriptor(table, table.Cells));
        Box(container).SetChild(table);
    }

    public static TextSpanDescriptor Text(this IContainer container, string? text)
    {
        var node = new TextNode();
        Box(container).SetChild(node);
        return new TextDescriptor(node).Span(text);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
    {
        var node = new TextNode();
        handler(new TextDescriptor(node));
        Box(container).SetChild(node);
    }

    public static IContainer Background(this IContainer container, Color color) => Wrap(container, b => b.Background = color);
    public static IContainer Padding(this IContainer container, float value) => Wrap(container, b => b.PadLeft = b.PadTop = b.PadRight = b.PadBottom = value);
    public static IContainer PaddingBottom(this IContainer container, float value) => Wrap(container, b => b.PadBottom = value);
    public static IContainer Border(this IContainer container, float value) => Wrap(container, b => b.BorderLeft = b.BorderTop = b.BorderRight = b.BorderBottom = value);
    public static IContainer BorderTop(this IContainer container, float value) => Wrap(container, b => b.BorderTop = value);
    public static IContainer BorderBottom(this IContainer container, float value) => Wrap(container, b => b.BorderBottom = value);

    /// <summary>Colours the border set just before it on the same container.</summary>
    public static IContainer BorderColor(this IContainer container, Color color)
    {
        Box(container).BorderColor = color;
        return container;
    }

    public static IContainer Height(this IContainer container, float value) => Wrap(container, b => b.FixedHeight = value);
    public static IContainer AlignRight(this IContainer container) => Wrap(container, b => b.Horizontal = HAlign.Right);
    public static IContainer AlignLeft(this IContainer container) => Wrap(container, b => b.Horizontal = HAlign.Left);
    public static IContainer AlignCenter(this IContainer container) => Wrap(container, b => b.Horizontal = HAlign.Center);
    public static IContainer AlignMiddle(this IContainer container) => Wrap(container, b => b.MiddleVertically = true);
    public static IContainer ContentFromRightToLeft(this IContainer container) => Wrap(container, b => b.RightToLeft = true);
}
