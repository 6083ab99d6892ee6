// Stands in for QuestPDF (not the real library): a plain flow layout for the calls in
// 003_FuelStationInfrastructure/src/Reports/PdfReportService*.cs, drawn and written by PDFsharp
// with the DejaVu Sans font of Debian's fonts-dejavu-core standing in for any requested family.
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Layout;

/// <summary>What measuring and drawing need: the graphics, the page's text style, direction and page numbers.</summary>
internal sealed class Ctx
{
    public required XGraphics G { get; init; }
    public required TextStyle Style { get; init; }
    public bool Rtl { get; init; }
    public int Page { get; init; }
    public int Total { get; init; }

    public Ctx RightToLeft() => Rtl ? this : new Ctx { G = G, Style = Style, Rtl = true, Page = Page, Total = Total };
}

/// <summary>A slice of content that is never split across pages.</summary>
internal sealed record Piece(float Height, Action<Ctx, float, float> Draw);

internal abstract class Node
{
    /// <summary>The width the node wants when it need not fill <paramref name="width"/>.</summary>
    public virtual float Natural(Ctx c, float width) => width;
    public abstract float Measure(Ctx c, float width);
    public abstract void Draw(Ctx c, float x, float y, float width, float height);

    public virtual IEnumerable<Piece> Pieces(Ctx c, float width)
    {
        var height = Measure(c, width);
        yield return new Piece(height, (dc, x, y) => Draw(dc, x, y, width, height));
    }

    protected static void Fill(Ctx c, Color color, double x, double y, double w, double h)
    {
        if (w > 0 && h > 0) c.G.DrawRectangle(new XSolidBrush(ToX(color)), x, y, w, h);
    }

    protected static XColor ToX(Color color)
    {
        var hex = color.Hex.TrimStart('#');
        var value = Convert.ToUInt32(hex, 16);
        return XColor.FromArgb(unchecked((int)(hex.Length <= 6 ? 0xFF000000 | value : value)));
    }
}

internal enum HAlign { None, Left, Center, Right }

internal sealed class Box : Node, IContainer
{
    public Node? Child { get; private set; }
    public Color? Background;
    public Color BorderColor = Colors.Black;
    public float BorderLeft, BorderTop, BorderRight, BorderBottom, PadLeft, PadTop, PadRight, PadBottom;
    public float? FixedHeight;
    public HAlign Horizontal;
    public bool MiddleVertically, RightToLeft;

    public void SetChild(Node child)
    {
        if (Child is not null) throw new InvalidOperationException("A container holds one child.");
        Child = child;
    }

    private float Across => BorderLeft + BorderRight + PadLeft + PadRight;
    private float Down => BorderTop + BorderBottom + PadTop + PadBottom;
    private Ctx Inner(Ctx c) => RightToLeft ? c.RightToLeft() : c;
    private float ChildWidth(Ctx c, float inner) =>
        Horizontal == HAlign.None ? inner : Math.Min(Child!.Natural(c, inner), inner);

    public override float Natural(Ctx c, float width) => (Child?.Natural(Inner(c), width - Across) ?? 0) + Across;

    public override float Measure(Ctx c, float width) => FixedHeight
        ?? (Child is null ? 0 : Child.Measure(Inner(c), ChildWidth(Inner(c), width - Across))) + Down;

    public override void Draw(Ctx c, float x, float y, float width, float height)
    {
        if (Background is { } bg) Fill(c, bg, x, y, width, height);
        if (BorderTop > 0) Fill(c, BorderColor, x, y, width, BorderTop);
        if (BorderBottom > 0) Fill(c, BorderColor, x, y + height - BorderBottom, width, BorderBottom);
        if (BorderLeft > 0) Fill(c, BorderColor, x, y, BorderLeft, height);
        if (BorderRight > 0) Fill(c, BorderColor, x + width - BorderRight, y, BorderRight, height);
        if (Child is null) return;

        var ic = Inner(c);
        float ix = x + BorderLeft + PadLeft, iy = y + BorderTop + PadTop, iw = width - Across, ih = height - Down;
        var cw = ChildWidth(ic, iw);
        var ch = MiddleVertically ? Math.Min(Child.Measure(ic, cw), ih) : ih;
        var cx = Horizontal switch { HAlign.Right => ix + iw - cw, HAlign.Center => ix + (iw - cw) / 2, _ => ix };
        Child.Draw(ic, cx, MiddleVertically ? iy + (ih - ch) / 2 : iy, cw, ch);
    }

    /// <summary>Only a bare or padded box lets its content break across pages.</summary>
    public override IEnumerable<Piece> Pieces(Ctx c, float width)
    {
        // Apart from the rule in the summary, a box with a background or border keeps all its
        // content on one page in this stub. QuestPDF instead lets decorated content run on to the
        // next page.
        if (Child is null || Background is not null || FixedHeight is not null || Horizontal != HAlign.None
            || MiddleVertically || BorderLeft + BorderTop + BorderRight + BorderBottom > 0)
            return base.Pieces(c, width);

        var pieces = Child.Pieces(Inner(c), width - Across).ToList();
        return pieces.Select((p, i) =>
        {
            float top = i == 0 ? PadTop : 0, bottom = i == pieces.Count - 1 ? PadBottom : 0;
            return new Piece(p.Height + top + bottom, (dc, x, y) => p.Draw(Inner(dc), x + PadLeft, y + top));
        });
    }
}

/// <summary>Items stacked top to bottom with a gap between them.</summary>
internal sealed class ColumnNode : Node
{
    public float Spacing;
    private readonly List<Box> _items = new();

    public Box Add()
    {
        var item = new Box();
        _items.Add(item);
        return item;
    }

    public override float Natural(Ctx c, float width) => _items.Count == 0 ? 0 : _items.Max(i => i.Natural(c, width));
    public override float Measure(Ctx c, float width) =>
        _items.Sum(i => i.Measure(c, width)) + Spacing * Math.Max(0, _items.Count - 1);

    public override void Draw(Ctx c, float x, float y, float width, float height)
    {
        foreach (var item in _items)
        {
            var h = item.Measure(c, width);
            item.Draw(c, x, y, width, h);
            y += h + Spacing;
        }
    }

    public override IEnumerable<Piece> Pieces(Ctx c, float width)
    {
        for (var n = 0; n < _items.Count; n++)
        {
            var gap = n == 0 ? 0 : Spacing;
            foreach (var p in _items[n].Pieces(c, width))
            {
                var top = gap;
                gap = 0;
                yield return top == 0 ? p : new Piece(p.Height + top, (dc, x, y) => p.Draw(dc, x, y + top));
            }
        }
    }
}

/// <summary>Cells side by side, first cell on the right when the content runs right to left.</summary>
internal abstract class CellsNode : Node
{
    protected static float RowHeight(Ctx c, IReadOnlyList<Box> cells, float[] widths) =>
        cells.Select((b, i) => b.Measure(c, widths[i])).DefaultIfEmpty(0).Max();

    protected static void DrawRow(Ctx c, IReadOnlyList<Box> cells, float[] widths, float x, float y, float width, float height)
    {
        var cx = c.Rtl ? x + width : x;
        for (var i = 0; i < cells.Count; i++)
        {
            if (c.Rtl) cx -= widths[i];
            cells[i].Draw(c, cx, y, widths[i], height);
            if (!c.Rtl) cx += widths[i];
        }
    }
}

internal sealed class RowNode : CellsNode
{
    private readonly List<(Box Box, float Size, bool Constant)> _items = new();

    public Box Add(float size, bool constant)
    {
        var item = new Box();
        _items.Add((item, size, constant));
        return item;
    }

    private float[] Widths(float width)
    {
        var rest = Math.Max(0, width - _items.Where(i => i.Constant).Sum(i => i.Size));
        var weights = _items.Where(i => !i.Constant).Sum(i => i.Size);
        return _items.Select(i => i.Constant ? i.Size : weights > 0 ? rest * i.Size / weights : 0).ToArray();
    }

    private List<Box> Boxes => _items.Select(i => i.Box).ToList();
    public override float Measure(Ctx c, float width) => RowHeight(c, Boxes, Widths(width));
    public override void Draw(Ctx c, float x, float y, float width, float height) =>
        DrawRow(c, Boxes, Widths(width), x, y, width, height);
}

/// <summary>Cells fill rows of as many cells as there are columns, header rows first; pages break between rows.</summary>
internal sealed class TableNode : CellsNode
{
    public List<float> Columns { get; } = new();
    public List<Box> Header { get; } = new();
    public List<Box> Cells { get; } = new();

    /// <summary>
    /// Header rows are yielded once, before the first body row, so a table that breaks onto a new
    /// page does not show them again. QuestPDF repeats a table's header on every page.
    /// </summary>
    private IEnumerable<Box[]> Rows => Header.Chunk(Math.Max(1, Columns.Count)).Concat(Cells.Chunk(Math.Max(1, Columns.Count)));

    private float[] Widths(float width)
    {
        var sum = Columns.Sum();
        return Columns.Count == 0 ? new[] { width } : Columns.Select(s => sum > 0 ? width * s / sum : 0).ToArray();
    }

    public override float Measure(Ctx c, float width) => Rows.Sum(r => RowHeight(c, r, Widths(width)));

    public override void Draw(Ctx c, float x, float y, float width, float height)
    {
        foreach (var p in Pieces(c, width)) { p.Draw(c, x, y); y += p.Height; }
    }

    public override IEnumerable<Piece> Pieces(Ctx c, float width)
    {
        var widths = Widths(width);
        foreach (var row in Rows)
        {
            var h = RowHeight(c, row, widths);
            yield return new Piece(h, (dc, x, y) => DrawRow(dc, row, widths, x, y, width, h));
        }
    }
}

internal sealed class Span
{
    public string Text = "";
    public Func<Ctx, string>? Page;
    public float? Size;
    public bool Bold;
    public Color? Color;
}

/// <summary>Spans broken into words and spaces and wrapped; right-to-left text places them from the right.</summary>
internal sealed class TextNode : Node
{
    private static readonly Regex Words = new(@"\S+|\s+", RegexOptions.Compiled);
    public List<Span> Spans { get; } = new();

    private sealed record Run(string Text, XFont Font, Color Color, float Width);
    private sealed record Line(List<Run> Runs, float Width, float Height);

    private List<Line> Lines(Ctx c, float? maxWidth)
    {
        var lines = new List<Line>();
        var runs = new List<Run>();
        float width = 0, height = (float)Fonts.Get(c.Style.Family, c.Style.Size ?? 12, false).GetHeight();
        foreach (var span in Spans)
        {
            var font = Fonts.Get(c.Style.Family, span.Size ?? c.Style.Size ?? 12, span.Bold);
            foreach (Match word in Words.Matches(span.Page?.Invoke(c) ?? span.Text))
            {
                var space = string.IsNullOrWhiteSpace(word.Value);
                if (space && runs.Count == 0 && lines.Count > 0) continue;
                var w = (float)c.G.MeasureString(word.Value, font).Width;
                if (!space && maxWidth is { } max && runs.Count > 0 && width + w > max + 0.01f)
                {
                    for (; string.IsNullOrWhiteSpace(runs[^1].Text); runs.RemoveAt(runs.Count - 1)) width -= runs[^1].Width;
                    lines.Add(new Line(runs, width, height));
                    (runs, width, height) = (new List<Run>(), 0, 0);
                }
                runs.Add(new Run(word.Value, font, span.Color ?? Colors.Black, w));
                width += w;
                height = Math.Max(height, (float)font.GetHeight());
            }
        }
        lines.Add(new Line(runs, width, height));
        return lines;
    }

    public override float Natural(Ctx c, float width) => Math.Min(width, Lines(c, null).Max(l => l.Width) + 0.02f);
    /// <summary>
    /// TextNode keeps the base Pieces, so a whole paragraph is one unbreakable piece that moves to
    /// the next page as a block. QuestPDF breaks a paragraph between lines at the end of a page.
    /// </summary>
    public override float Measure(Ctx c, float width) => Lines(c, width).Sum(l => l.Height);

    public override void Draw(Ctx c, float x, float y, float width, float height)
    {
        foreach (var line in Lines(c, width))
        {
            var cx = c.Style.Rtl ? x + width : x;
            foreach (var run in line.Runs)
            {
                if (c.Style.Rtl) cx -= run.Width;
                c.G.DrawString(run.Text, run.Font, new XSolidBrush(ToX(run.Color)), cx, y, XStringFormats.TopLeft);
                if (!c.Style.Rtl) cx += run.Width;
            }
            y += line.Height;
        }
    }
}

/// <summary>DejaVu Sans (regular or bold) from Debian's fonts-dejavu-core, whatever family is asked for.</summary>
internal static class Fonts
{
    private const string Folder = "/usr/share/fonts/truetype/dejavu";
    private static readonly Dictionary<(string, float, bool), XFont> Cache = new();

    static Fonts() => GlobalFontSettings.FontResolver = new Resolver();

    public static XFont Get(string? family, float size, bool bold)
    {
        lock (Cache)
        {
            var key = (family ?? "DejaVu Sans", size, bold);
            if (!Cache.TryGetValue(key, out var font))
                Cache[key] = font = new XFont(key.Item1, size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
            return font;
        }
    }

    private sealed class Resolver : IFontResolver
    {
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) =>
            new(bold ? "DejaVuSans-Bold" : "DejaVuSans");

        public byte[] GetFont(string faceName)
        {
            var path = Path.Combine(Folder, faceName + ".ttf");
            if (!File.Exists(path)) throw new FileNotFoundException("Install Debian's fonts-dejavu-core for PDF reports.", path);
            return File.ReadAllBytes(path);
        }
    }
}

/// <summary>Lays each page's content out below its header, breaks pages, then draws every page with PDFsharp.</summary>
internal static class Renderer
{
    public static byte[] Render(IReadOnlyList<PageDescriptor> pages)
    {
        var measure = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
        var laid = new List<(PageDescriptor Page, float Width, float Header, float Footer, List<(Piece Piece, float Y)> Items)>();
        foreach (var page in pages)
        {
            var c = new Ctx { G = measure, Style = page.Style, Rtl = page.Style.Rtl };
            var width = page.PageSize.Width - 2 * page.MarginPoints;
            var header = page.HeaderBox.Measure(c, width);
            var footer = page.FooterBox.Measure(c, width);
            var room = page.PageSize.Height - 2 * page.MarginPoints - header - footer;
            var items = new List<(Piece, float)>();
            float used = 0;
            foreach (var piece in page.ContentBox.Pieces(c, width))
            {
                // A piece taller than the room still goes alone onto a fresh page, because used is
                // 0 there, and it runs past the footer. QuestPDF throws a layout exception for
                // content that can never fit.
                if (used > 0 && used + piece.Height > room + 0.01f)
                {
                    laid.Add((page, width, header, footer, items));
                    (items, used) = (new List<(Piece, float)>(), 0);
                }
                items.Add((piece, used));
                used += piece.Height;
            }
            laid.Add((page, width, header, footer, items));
        }

        using var document = new PdfDocument();
        for (var i = 0; i < laid.Count; i++)
        {
            var (page, width, header, footer, items) = laid[i];
            var pdfPage = document.AddPage();
            pdfPage.Width = XUnit.FromPoint(page.PageSize.Width);
            pdfPage.Height = XUnit.FromPoint(page.PageSize.Height);
            using var g = XGraphics.FromPdfPage(pdfPage);
            var c = new Ctx { G = g, Style = page.Style, Rtl = page.Style.Rtl, Page = i + 1, Total = laid.Count };
            var m = page.MarginPoints;
            page.HeaderBox.Draw(c, m, m, width, header);
            foreach (var (piece, y) in items) piece.Draw(c, m, m + header + y);
            page.FooterBox.Draw(c, m, page.PageSize.Height - m - footer, width, footer);
        }
        using var stream = new MemoryStream();
        document.Save(stream);
        return stream.ToArray();
    }
}
