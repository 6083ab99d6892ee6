/*
 * Renders a fuel consumption report as a landscape A4 PDF with QuestPDF and returns the document
 * as a byte array. GenerateFuelConsumptionReport defines one page whose header, content and footer
 * are filled by the helper builders below it. The content stacks an info card with the date range
 * and currency, then one block per cycle holding a fuel-type table and that cycle's revenue line,
 * then a totals table. The header and footer are drawn on every page as the content flows onto
 * further pages.
 */
using FuelStation.Application.Features.Reports;
using FuelStation.Shared;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace FuelStation.Infrastructure.Reports;

public static partial class PdfReportService
{
    /// <summary>
    /// The whole document is built in memory and returned as PDF bytes. If Cycles is empty, the
    /// content is only the info card and the grand totals.
    /// </summary>
    public static byte[] GenerateFuelConsumptionReport(FuelConsumptionReportDto data)
    {
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                // Landscape orientation gives the six-column fuel table more horizontal room.
                page.Size(PageSizes.A4.Landscape());
                page.Margin(1.5f, Unit.Centimetre);
                // Every text on the page inherits this style unless a call overrides it.
                // Right-to-left direction makes Arabic runs lay out correctly, but it does not
                // reorder rows or table columns.
                page.DefaultTextStyle(t => t
                    .FontFamily(ArabicFont)
                    .FontSize(FontSmall)
                    .DirectionFromRightToLeft());

                // QuestPDF repeats the header element on each page, so the station name and title
                // appear on every page.
                page.Header().Element(header =>
                    BuildPageHeader(header, data.Station.Name, "تقرير استهلاك الوقود"));

                page.Content().Column(col =>
                {
                    // ── معلومات التقرير ───────────────────────────────
                    col.Spacing(10);
                    // Both dates use the fixed yyyy/MM/dd pattern, so they print the same way
                    // whatever the current culture.
                    col.Item().Element(x => BuildInfoCard(x, new[]
                    {
                        ("من",      data.FromDate.ToString("yyyy/MM/dd")),
                        ("إلى",     data.ToDate.ToString("yyyy/MM/dd")),
                        ("العملة",  data.Station.Currency),
                    }));

                    // ── بيانات الدورات ────────────────────────────────
                    foreach (var cycle in data.Cycles)
                    {
                        // Each cycle is a single column item, so the 10-point column spacing
                        // separates one cycle block from the next.
                        col.Item().Element(x =>
                        {
                            x.Column(inner =>
                            {
                                inner.Item()
                                    .Background(PrimaryColor)
                                    .Padding(6)
                                    .AlignRight()
                                    .Text($"الدورة: {cycle.StartDate:yyyy/MM/dd} — {cycle.EndDate:yyyy/MM/dd}")
                                    .FontColor(Colors.White).Bold().FontSize(FontSmall);

                                // ContentFromRightToLeft: انظر التعليق في التقرير المالي للدورة.
                                inner.Item().ContentFromRightToLeft().Table(table =>
                                {
                                    // The relative widths sum to 11.4. The name column gets about
                                    // 17.5% of the width, each litres or price column about 15.8%,
                                    // and revenue about 19.3%. Under ContentFromRightToLeft the
                                    // first column is the rightmost one.
                                    table.ColumnsDefinition(c =>
                                    {
                                        c.RelativeColumn(2f);
                                        c.RelativeColumn(1.8f);
                                        c.RelativeColumn(1.8f);
                                        c.RelativeColumn(1.8f);
                                        c.RelativeColumn(1.8f);
                                        c.RelativeColumn(2.2f);
                                    });

                                    // HeaderCell is static and captures nothing, so all six header
                                    // cells share the same background, padding and right
                                    // alignment.
                                    static IContainer HeaderCell(IContainer c) => c
                                        .Background(HeaderRowColor).Padding(5).AlignRight();

                                    // The header cells must follow the same order as the column
                                    // definitions. QuestPDF repeats a table header when the table
                                    // breaks across pages.
                                    table.Header(h =>
                                    {
                                        h.Cell().Element(HeaderCell).Text("نوع الوقود").Bold();
                                        h.Cell().Element(HeaderCell).Text("الموزَّع (لتر)").Bold();
                                        h.Cell().Element(HeaderCell).Text("المجاني (لتر)").Bold();
                                        h.Cell().Element(HeaderCell).Text("المباع (لتر)").Bold();
                                        h.Cell().Element(HeaderCell).Text("سعر البيع").Bold();
                                        h.Cell().Element(HeaderCell).Text("الإيراد").Bold();
                                    });

                                    // Stripes come from the row index, so index 0 is white, index
                                    // 1 uses AltRowColor, and so on. The pattern restarts with
                                    // white for each cycle.
                                    for (int i = 0; i < cycle.FuelTypes.Count; i++)
                                    {
                                        var ft = cycle.FuelTypes[i];
                                        Color bg = i % 2 == 0 ? Colors.White : AltRowColor;
                                        // DataCell is a local function that captures bg, so it is
                                        // redefined on every iteration and each row's six cells
                                        // share that iteration's colour.
                                        IContainer DataCell(IContainer c) => c.Background(bg).Padding(4).AlignRight();

                                        // Cells fill the table row by row in call order, six per
                                        // row to match the six columns. Adding a column needs both
                                        // a definition and a cell here, or every later cell shifts
                                        // into the wrong column.
                                        table.Cell().Element(DataCell).Text(ft.FuelTypeName);
                                        // N2 prints two decimals with group separators, following
                                        // the current culture.
                                        table.Cell().Element(DataCell).Text($"{ft.Distributed:N2}");
                                        table.Cell().Element(DataCell).Text($"{ft.Free:N2}");
                                        table.Cell().Element(DataCell).Text($"{ft.Sold:N2}");
                                        table.Cell().Element(DataCell).Text($"{ft.SellPrice:N2}");
                                        // Only revenue is passed through FormatMoney with the
                                        // station currency; the other numeric cells are plain N2
                                        // values.
                                        table.Cell().Element(DataCell).Text(FormatMoney(ft.Revenue, data.Station.Currency)).Bold();
                                    }
                                });

                                // The cycle total is printed from the DTO's CycleTotalRevenue
                                // value; it is not summed from the rows above.
                                inner.Item()
                                    .AlignRight().Padding(4)
                                    .Text($"إيراد الدورة: {FormatMoney(cycle.CycleTotalRevenue, data.Station.Currency)}")
                                    .Bold().FontColor(AccentColor);
                            });
                        });
                    }

                    // ── إجمالي التقرير ────────────────────────────────
                    col.Item().Element(x => BuildTwoColTable(x, new[]
                    {
                        ("إجمالي اللترات الموزَّعة",  $"{data.GrandTotalDistributed:N2} لتر"),
                        ("إجمالي اللترات المباعة",    $"{data.GrandTotalSold:N2} لتر"),
                        ("إجمالي الإيرادات",           FormatMoney(data.GrandTotalRevenue, data.Station.Currency)),
                    }, highlightLast: true));
                });

                // Like the header, the footer is drawn on every page.
                page.Footer().Element(BuildPageFooter);
            });
        }).GeneratePdf();
    }

    // ═══════════════════════════════════════════════════════════════════
    //  مكوّنات مشتركة
    // ═══════════════════════════════════════════════════════════════════

    private static void BuildPageHeader(IContainer container, string stationName, string reportTitle)
    {
        // Stacks a coloured band, then a 2-point accent rule, then an 8-point empty spacer that
        // keeps the page content off the rule. Inside the band, the title and station name sit on
        // the right and a fixed 60-point cell holds the icon.
        container.Column(col =>
        {
            col.Item()
                .Background(PrimaryColor)
                .Padding(12)
                .Row(row =>
                {
                    row.RelativeItem().AlignRight().Column(c =>
                    {
                        c.Item().Text(reportTitle).FontColor(Colors.White).Bold().FontSize(FontTitle);
                        c.Item().Text(stationName).FontColor("#93c5fd").FontSize(FontNormal);
                    });
                    row.ConstantItem(60).AlignCenter().AlignMiddle()
                        .Text("⛽").FontSize(32);
                });

            col.Item().Height(2).Background(AccentColor);
            col.Item().Height(8);
        });
    }

    private static void BuildPageFooter(IContainer container)
    {
        // A 1-point border line separates the footer from the content. Below it, a padded row
        // shows the print time and the page counter.
        container.Column(col =>
        {
            col.Item().Height(1).Background(BorderColor);
            col.Item().Padding(6).Row(row =>
            {
                // DateTime.Now is read when this text is built, in local time. The same timestamp
                // is used for every page of one document.
                row.RelativeItem().AlignRight()
                    .Text($"تاريخ الطباعة: {DateTime.Now:yyyy/MM/dd HH:mm}")
                    .FontSize(8).FontColor("#94a3b8");
                // أرقام الصفحات LTR بطبيعتها؛ نثبتها إلى اليسار ليظهر الناتج "صفحة X من Y".
                row.ConstantItem(80).AlignLeft().Text(x =>
                {
                    // CurrentPageNumber and TotalPages are placeholders that QuestPDF fills in
                    // during layout, so each page shows its own number out of the final total.
                    x.Span("صفحة ").FontSize(8).FontColor("#94a3b8");
                    x.CurrentPageNumber().FontSize(8).FontColor("#94a3b8");
                    x.Span(" من ").FontSize(8).FontColor("#94a3b8");
                    x.TotalPages().FontSize(8).FontColor("#94a3b8");
                });
            });
        });
    }

    private static void BuildSectionTitle(IContainer container, string title)
    {
        // Draws a right-aligned title with a 2-point accent underline. It takes the same
        // container-plus-text form as the other builders.
        container
            .BorderBottom(2)
            .BorderColor(AccentColor)
            .PaddingBottom(4)
            .AlignRight()
            .Text(title)
            .FontSize(FontLarge).Bold().FontColor(PrimaryColor);
    }

    /// <summary>
    /// Each tuple becomes one row of the card. The value is added before the label, so in a
    /// left-to-right row the 160-point label column sits at the right edge, where Arabic reading
    /// starts. The value takes whatever width is left.
    /// </summary>
    private static void BuildInfoCard(IContainer container, (string label, string value)[] rows)
    {
        container
            .Border(1).BorderColor(BorderColor)
            .Background(AltRowColor)
            .Padding(12)
            .Column(col =>
            {
                foreach (var (label, value) in rows)
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().AlignRight().Text(value).FontSize(FontNormal);
                        row.ConstantItem(160).AlignRight()
                            .Text(label).FontSize(FontNormal).Bold().FontColor(PrimaryColor);
                    });
                }
            });
    }
}
