/*
 * Builds an A4 PDF report of one station's fuel purchases from a FuelPurchasesReportDto and
 * returns it as bytes. A single page template sets right-to-left Arabic text, a shared header and
 * footer, and a content column. The column stacks summary cards, a table with one row per
 * purchase, a totals block and a per-fuel-type table with its own total row. Helpers such as
 * BuildPageHeader, BuildInfoCard and FormatMoney, and the colour and font constants, belong to the
 * partial PdfReportService class and are reused here. Every money value is formatted with the
 * station's currency.
 */
using FuelStation.Application.Features.Reports;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace FuelStation.Infrastructure.Reports;

public static partial class PdfReportService
{
    /// <summary>
    /// Reads the DTO only and keeps no state between calls; the PDF is rendered in memory by
    /// GeneratePdf at the end of the chain.
    /// </summary>
    public static byte[] GenerateFuelPurchasesReport(FuelPurchasesReportDto data)
    {
        return Document.Create(container =>
        {
            // Only one page template is declared; QuestPDF flows the content onto as many pages as
            // the tables need, repeating header and footer on each.
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(1.5f, Unit.Centimetre);
                // Every text element inherits this font, size and right-to-left direction unless
                // it overrides them, as the table cells do with FontSmall.
                page.DefaultTextStyle(t => t.FontFamily(ArabicFont).FontSize(FontNormal).DirectionFromRightToLeft());

                // ── Header ───────────────────────────────────────────
                page.Header().Element(header => BuildPageHeader(header,
                    data.Station.Name, "تقرير مشتريات الوقود"));

                // ── Content ──────────────────────────────────────────
                page.Content().Column(col =>
                {
                    // This gap of 12 points goes between each stacked item: cards, detail table,
                    // summary, section title and fuel-type table.
                    col.Spacing(12);

                    // Info cards
                    col.Item().Element(x => BuildInfoCard(x, new[]
                    {
                        ("إجمالي الكميات",     $"{data.TotalQty:N0} لتر"),
                        ("إجمالي التكلفة",      FormatMoney(data.TotalCost, data.Station.Currency)),
                        ("عدد العمليات",        $"{data.Purchases.Count}"),
                        ("إجمالي نقص التسليم",  $"{data.TotalShortageQty:N0} لتر"),
                    }));

                    // ── Detail table ──────────────────────────────────
                    col.Item().Table(table =>
                    {
                        // Seven relative widths share the table width in proportion; the 2f fuel
                        // type and total columns get the most room.
                        table.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(1.8f); // التاريخ
                            c.RelativeColumn(2f);   // نوع الوقود
                            c.RelativeColumn(1.6f); // الكمية المفوترة
                            c.RelativeColumn(1.6f); // المستلمة
                            c.RelativeColumn(1.4f); // الفرق
                            c.RelativeColumn(1.6f); // السعر
                            c.RelativeColumn(2f);   // الإجمالي
                        });

                        // The header row repeats at the top of each page the table spans. Its
                        // seven cells must match the seven columns.
                        table.Header(h =>
                        {
                            h.Cell().Element(HeaderCell).Text("التاريخ").Bold().FontSize(FontSmall);
                            h.Cell().Element(HeaderCell).Text("نوع الوقود").Bold().FontSize(FontSmall);
                            h.Cell().Element(HeaderCell).Text("الكمية المفوترة").Bold().FontSize(FontSmall);
                            h.Cell().Element(HeaderCell).Text("المستلمة فعلياً").Bold().FontSize(FontSmall);
                            h.Cell().Element(HeaderCell).Text("النقص").Bold().FontSize(FontSmall);
                            h.Cell().Element(HeaderCell).Text("تكلفة الليتر").Bold().FontSize(FontSmall);
                            h.Cell().Element(HeaderCell).Text("الإجمالي").Bold().FontSize(FontSmall);
                        });

                        // Each iteration adds exactly seven cells. Cells fill the grid in order,
                        // so a missing or extra cell would shift every following row.
                        for (int i = 0; i < data.Purchases.Count; i++)
                        {
                            var p  = data.Purchases[i];
                            // Rows alternate by index: rows 0, 1 and 2 get white, AltRowColor and
                            // white.
                            var bg = i % 2 == 0 ? Colors.White : AltRowColor;

                            // A local function rather than a static one, because it captures this
                            // iteration's bg; the header helper needs no row state and is static.
                            IContainer DataCell(IContainer c) => c.Background(bg).Padding(4).AlignCenter();

                            table.Cell().Element(DataCell).Text(p.Date.ToString("yyyy/MM/dd")).FontSize(FontSmall);
                            table.Cell().Element(DataCell).Text(p.FuelTypeName).FontSize(FontSmall);
                            // N0 rounds to whole litres with the current culture's group
                            // separator; for example 12345.6 becomes "12,346".
                            table.Cell().Element(DataCell).Text($"{p.Qty:N0}").FontSize(FontSmall);
                            table.Cell().Element(DataCell).Text($"{p.ReceivedQty:N0}").FontSize(FontSmall);
                            // A zero shortage shows a dash. A non-zero one shows its number, red
                            // only when positive, so a negative value such as -20 prints "-20" in
                            // black.
                            table.Cell().Element(DataCell).Text(p.ShortageQty != 0 ? $"{p.ShortageQty:N0}" : "—")
                                .FontSize(FontSmall).FontColor(p.ShortageQty > 0 ? RedColor : Colors.Black);
                            // Unit cost keeps three decimals, unlike the whole-number quantities;
                            // 1.2345 prints as "1.235".
                            table.Cell().Element(DataCell).Text($"{p.UnitCost:N3}").FontSize(FontSmall);
                            table.Cell().Element(DataCell)
                                .Text(FormatMoney(p.TotalCost, data.Station.Currency))
                                .FontSize(FontSmall).Bold().FontColor(AccentColor);
                        }

                        // A static local function that gives header cells the alternate-row shade;
                        // each table lambda declares its own copy.
                        static IContainer HeaderCell(IContainer c) => c.Background(AltRowColor).Padding(4).AlignCenter();
                    });

                    // ── Summary ───────────────────────────────────────
                    col.Item().Element(x => BuildTwoColTable(x, new[]
                    {
                        ("إجمالي الكميات المشتراة",       $"{data.TotalQty:N0} لتر"),
                        ("إجمالي تكلفة المشتريات",        FormatMoney(data.TotalCost, data.Station.Currency)),
                        ("إجمالي نقص التسليم (لتر)",      $"{data.TotalShortageQty:N0} لتر"),
                        ("القيمة المالية لنقص التسليم",   FormatMoney(data.TotalShortageCost, data.Station.Currency)),
                    }, highlightLast: true));

                    // ── By Fuel Type ──────────────────────────────────
                    col.Item().Element(x => BuildSectionTitle(x, "📊 الإجمالي حسب نوع الوقود"));
                    // A four-column table summarising data.ByFuelType, followed by a total row
                    // built from the same cell pattern.
                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(2.4f); // نوع الوقود
                            c.RelativeColumn(2f);   // الكمية المفوترة
                            c.RelativeColumn(2f);   // المستلمة
                            c.RelativeColumn(2.6f); // الإجمالي
                        });

                        table.Header(h =>
                        {
                            h.Cell().Element(HeaderCell).Text("نوع الوقود").Bold().FontSize(FontSmall);
                            h.Cell().Element(HeaderCell).Text("الكمية المفوترة").Bold().FontSize(FontSmall);
                            h.Cell().Element(HeaderCell).Text("المستلمة فعلياً").Bold().FontSize(FontSmall);
                            h.Cell().Element(HeaderCell).Text("إجمالي المبلغ").Bold().FontSize(FontSmall);
                        });

                        // Each fuel-type row adds four cells, matching the four column
                        // definitions.
                        for (int i = 0; i < data.ByFuelType.Count; i++)
                        {
                            var f  = data.ByFuelType[i];
                            var bg = i % 2 == 0 ? Colors.White : AltRowColor;

                            IContainer DataCell(IContainer c) => c.Background(bg).Padding(4).AlignCenter();

                            table.Cell().Element(DataCell).Text(f.FuelTypeName).FontSize(FontSmall);
                            table.Cell().Element(DataCell).Text($"{f.TotalQty:N0} لتر").FontSize(FontSmall);
                            table.Cell().Element(DataCell).Text($"{f.TotalReceivedQty:N0} لتر").FontSize(FontSmall);
                            table.Cell().Element(DataCell)
                                .Text(FormatMoney(f.TotalCost, data.Station.Currency))
                                .FontSize(FontSmall).Bold().FontColor(AccentColor);
                        }

                        // Total row
                        table.Cell().Element(TotalCell).Text("الإجمالي").Bold().FontSize(FontSmall).FontColor(PrimaryColor);
                        // The quantity and cost totals come from the report-level fields, not from
                        // summing the rows above.
                        table.Cell().Element(TotalCell).Text($"{data.TotalQty:N0} لتر").Bold().FontSize(FontSmall);
                        // Received quantity has no report-level field, so it is summed here from
                        // the per-type rows; an empty ByFuelType gives 0.
                        table.Cell().Element(TotalCell).Text($"{data.ByFuelType.Sum(r => r.TotalReceivedQty):N0} لتر").Bold().FontSize(FontSmall);
                        table.Cell().Element(TotalCell)
                            .Text(FormatMoney(data.TotalCost, data.Station.Currency))
                            .Bold().FontSize(FontSmall).FontColor(PrimaryColor);

                        static IContainer HeaderCell(IContainer c) => c.Background(AltRowColor).Padding(4).AlignCenter();

                        // Total cells have no background; a 1.5-point top border in PrimaryColor
                        // separates them from the last data row.
                        static IContainer TotalCell(IContainer c) => c.BorderTop(1.5f).BorderColor(PrimaryColor).Padding(4).AlignCenter();
                    });
                });

                // The footer helper is passed as a method group and receives the footer container
                // directly.
                page.Footer().Element(BuildPageFooter);
            });
        }).GeneratePdf();
    }
}
