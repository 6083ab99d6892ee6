/*
 * Builds QuestPDF tables for the cycle financial report: a two-column label/value summary and a
 * six-column per-fuel liters breakdown with a totals row. Each fills a container supplied by the
 * caller. Data rows alternate white and AltRowColor starting with white, while header and total
 * rows use HeaderRowColor.
 */
using FuelStation.Application.Features.Reports;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace FuelStation.Infrastructure.Reports;

public static partial class PdfReportService
{
    // ── Shared 2-column summary table ─────────────────────────────────────
    private static void BuildTwoColTable(IContainer container,
                                          (string Label, string Value)[] rows,
                                          bool highlightLast = false)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(c => { c.RelativeColumn(3); c.RelativeColumn(2); });

            for (int idx = 0; idx < rows.Length; idx++)
            {
                var (label, value) = rows[idx];
                // Only the final row can be highlighted, and only when highlightLast is set; with
                // three rows, idx 2 gets the header background, bold text and an accent-coloured
                // value.
                bool hi = highlightLast && idx == rows.Length - 1;
                Color bg = hi ? HeaderRowColor : (idx % 2 == 0 ? Colors.White : AltRowColor);

                // Declared inside the loop so each row's cell style captures that row's own bg.
                IContainer Cell(IContainer e) => e.Background(bg).BorderBottom(1)
                    .BorderColor(Colors.Grey.Lighten2).Padding(7);

                // The value cell is added before the label, so it fills the wider first column
                // (weight 3 of 5) and the label takes the second.
                table.Cell().Element(Cell)
                    .Text(value).FontColor(hi ? AccentColor : Colors.Black).BoldIf(hi).FontSize(FontNormal);

                table.Cell().Element(Cell)
                    .Text(label).BoldIf(hi).FontSize(FontNormal);
            }
        });
    }

    // ── 6-column fuel-liters breakdown table ──────────────────────────────
    private static void BuildFuelLitersTable(IContainer container, CycleFinancialReportDto data)
    {
        // Right-to-left content puts the fuel-name column on the right edge, matching the Arabic
        // headers.
        container.ContentFromRightToLeft().Table(table =>
        {
            table.ColumnsDefinition(c =>
            {
                c.RelativeColumn(2);   // نوع الوقود
                c.RelativeColumn(1.4f); // مشتراة
                c.RelativeColumn(1.4f); // نقص تسليم
                c.RelativeColumn(1.4f); // موزَّعة
                c.RelativeColumn(1.4f); // مجانية
                c.RelativeColumn(1.4f); // مباعة
            });

            // Header
            table.Header(h =>
            {
                // QuestPDF repeats header cells on every page the table spans.
                h.Cell().Element(HeaderCell).Text("نوع الوقود").Bold();
                h.Cell().Element(HeaderCell).Text("مشتراة").Bold();
                h.Cell().Element(HeaderCell).Text("نقص تسليم").Bold();
                h.Cell().Element(HeaderCell).Text("موزَّعة").Bold();
                h.Cell().Element(HeaderCell).Text("مجانية").Bold();
                h.Cell().Element(HeaderCell).Text("مباعة").Bold();
            });

            // Data rows
            for (int i = 0; i < data.FuelBreakdown.Count; i++)
            {
                var f  = data.FuelBreakdown[i];
                Color bg = i % 2 == 0 ? Colors.White : AltRowColor;

                IContainer DataCell(IContainer e) => e.Background(bg).BorderBottom(1)
                    .BorderColor(Colors.Grey.Lighten2).Padding(6).AlignCenter();

                table.Cell().Element(DataCell).Text(f.FuelTypeName);
                // N0 rounds to whole liters with the current culture's group separators, e.g.
                // 12345.6 prints as 12,346 under an English-style culture.
                table.Cell().Element(DataCell).Text($"{f.PurchasedQty:N0}");
                table.Cell().Element(DataCell).Text($"{f.ShortageQty:N0}");
                table.Cell().Element(DataCell).Text($"{f.Distributed:N0}");
                table.Cell().Element(DataCell).Text($"{f.Free:N0}");
                table.Cell().Element(DataCell).Text($"{f.Sold:N0}");
            }

            // Totals row
            table.Cell().Element(TotalCell).Text("الإجمالي").Bold().FontColor(AccentColor);
            table.Cell().Element(TotalCell).Text($"{data.TotalPurchasedLiters:N0}").Bold();
            table.Cell().Element(TotalCell).Text($"{data.TotalShortageLiters:N0}").Bold();
            table.Cell().Element(TotalCell).Text($"{data.TotalDistributedLiters:N0}").Bold();
            // The free-liters total is derived as distributed minus sold rather than read from a
            // field, e.g. 1,000 distributed and 850 sold gives 150.
            table.Cell().Element(TotalCell).Text($"{data.TotalDistributedLiters - data.TotalSoldLiters:N0}").Bold();
            table.Cell().Element(TotalCell).Text($"{data.TotalSoldLiters:N0}").Bold();
        });

        // Header and total cells share a background; totals swap the grey bottom border for an
        // accent-coloured top border to set them off from the data rows.
        static IContainer HeaderCell(IContainer e) => e.Background(HeaderRowColor).BorderBottom(1)
            .BorderColor(Colors.Grey.Lighten2).Padding(6).AlignCenter();

        static IContainer TotalCell(IContainer e) => e.Background(HeaderRowColor).BorderTop(1)
            .BorderColor(AccentColor).Padding(6).AlignCenter();
    }
}
