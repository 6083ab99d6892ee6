/*
 * Builds an A4, right-to-left PDF report for one station and returns its bytes. It uses the shared
 * PdfReportService helpers for the header, info card, header cells, money formatting, summary
 * table and footer. The page content is a vertical column with three parts: an info card with the
 * date range and counts, a five-column table with one row per entry in data.Rows, and a closing
 * totals table. Totals are read from the DTO as given and are not recomputed from the rows.
 */
using FuelStation.Application.Features.Reports;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace FuelStation.Infrastructure.Reports;

/// <summary>
/// خدمة توليد تقارير PDF.
/// </summary>
public static partial class PdfReportService
{
        /// <summary>تقرير اللترات المجانية المسجلة من بوابة العملاء.</summary>
    public static byte[] GenerateFreeLitersReport(FreeLitersReportDto data)
    {
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(1.5f, Unit.Centimetre);
                // Setting right-to-left here makes it the default for all text on the page, while
                // the table also sets ContentFromRightToLeft so that its first column is placed at
                // the right edge.
                page.DefaultTextStyle(t => t.FontFamily(ArabicFont).FontSize(FontNormal).DirectionFromRightToLeft());

                page.Header().Element(h => BuildPageHeader(h,
                    data.Station.Name, "تقرير اللترات المجانية"));

                page.Content().Column(col =>
                {
                    col.Spacing(12);

                    // The record count comes from Rows.Count. With no rows the card shows 0 and
                    // the table below renders only its header.
                    col.Item().Element(x => BuildInfoCard(x, new[]
                    {
                        ("من",                data.FromDate.ToString("yyyy/MM/dd")),
                        ("إلى",               data.ToDate.ToString("yyyy/MM/dd")),
                        ("إجمالي اللترات",     $"{data.TotalLiters:N0} لتر"),
                        ("عدد السجلات",        $"{data.Rows.Count}"),
                    }));

                    col.Item().ContentFromRightToLeft().Table(table =>
                    {
                        // The widths are relative and sum to 10.6, so the reason column gets
                        // 3/10.6, about 28% of the width, and the liters column gets about 15%.
                        table.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(2.0f);
                            c.RelativeColumn(2.0f);
                            c.RelativeColumn(1.6f);
                            c.RelativeColumn(2.0f);
                            c.RelativeColumn(3.0f);
                        });

                        table.Header(h =>
                        {
                            h.Cell().Element(CompactHeaderCell).Text("الدورة").Bold().FontSize(FontSmall);
                            h.Cell().Element(CompactHeaderCell).Text("نوع الوقود").Bold().FontSize(FontSmall);
                            h.Cell().Element(CompactHeaderCell).Text("اللترات").Bold().FontSize(FontSmall);
                            h.Cell().Element(CompactHeaderCell).Text("مبلغ مقطوع").Bold().FontSize(FontSmall);
                            h.Cell().Element(CompactHeaderCell).Text("السبب").Bold().FontSize(FontSmall);
                        });

                        // The table fills cells in sequence, so each pass must add exactly five
                        // cells in the same order as the header, or later rows shift columns.
                        for (int i = 0; i < data.Rows.Count; i++)
                        {
                            var r = data.Rows[i];
                            // Even indexes get white, so the first row is white and the second
                            // uses AltRowColor.
                            var bg = i % 2 == 0 ? Colors.White : AltRowColor;

                            // A null end date means the cycle has no end yet, and it is labelled
                            // as ongoing.
                            var periodLabel = r.CycleEndDate is null
                                ? $"{r.CycleStartDate:yyyy/MM/dd} — مستمرة"
                                : $"{r.CycleStartDate:yyyy/MM/dd} — {r.CycleEndDate.Value:yyyy/MM/dd}";

                            table.Cell().Element(x => x.Background(bg)).Text(periodLabel).FontSize(FontSmall);
                            table.Cell().Element(x => x.Background(bg)).Text(r.FuelTypeName).FontSize(FontSmall);
                            table.Cell().Element(x => x.Background(bg))
                                 .Text($"{r.Liters:N0}").Bold().FontColor(AccentColor).FontSize(FontSmall);
                            // Any LumpValue that is zero or negative prints a dash instead of an
                            // amount.
                            table.Cell().Element(x => x.Background(bg))
                                 .Text(r.LumpValue > 0
                                     ? FormatMoney(r.LumpValue, data.Station.Currency)
                                     : "—").FontSize(FontSmall);
                            table.Cell().Element(x => x.Background(bg))
                                 .Text(string.IsNullOrWhiteSpace(r.Reason) ? "—" : r.Reason).FontSize(FontSmall);
                        }
                    });

                    col.Item().Element(x => BuildTwoColTable(x, new[]
                    {
                        ("إجمالي اللترات المجانية",  $"{data.TotalLiters:N0} لتر"),
                        ("إجمالي المبلغ المقطوع",     FormatMoney(data.TotalLumpValue, data.Station.Currency)),
                    }, highlightLast: true));
                });

                // The footer helper is passed as a method group and is applied to each generated
                // page.
                page.Footer().Element(BuildPageFooter);
            });
        }).GeneratePdf();
    }
}
