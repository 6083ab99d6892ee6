/*
 * Builds a pump readings report as landscape A4 PDF pages and returns the file's bytes. Each page
 * repeats a header with the station name and report title, and a shared footer; the content column
 * stacks a summary card, a seven-column table with one row per entry in data.Rows, and a closing
 * totals table. The header, info card, two-column table, header cell and footer helpers live in
 * other parts of this partial class. The distributed total is shown twice, in the card and in the
 * final table.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using FuelStation.Application.Features.Reports;

namespace FuelStation.Infrastructure.Reports
{
    public static partial class PdfReportService
    {
        // ══════════════════════════════════════════════════════════════════════
        //  PumpReadingsReport  (قراءات المضخات)
        // ══════════════════════════════════════════════════════════════════════
        public static byte[] GeneratePumpReadingsReport(PumpReadingsReportDto data)
        {
            // Document.Create only describes the layout; nothing is measured or drawn until
            // GeneratePdf at the end produces the byte array.
            return Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(1.5f, Unit.Centimetre);
                    // Setting the Arabic font and right-to-left direction as the page default
                    // makes every text element inherit them unless it overrides them.
                    page.DefaultTextStyle(t => t.FontFamily(ArabicFont).FontSize(FontSmall).DirectionFromRightToLeft());

                    page.Header().Element(h => BuildPageHeader(h,
                        data.Station.Name, "تقرير قراءات المضخات"));

                    page.Content().Column(col =>
                    {
                        col.Spacing(12);

                        // With an empty Rows list the card shows a count of 0 and the table below
                        // holds only its header.
                        col.Item().Element(x => BuildInfoCard(x, new[]
                        {
                            ("إجمالي المبيعات", $"{data.TotalDistributed:N0} لتر"),
                            ("عدد قراءات",      $"{data.Rows.Count}"),
                        }));

                        // ContentFromRightToLeft places the first defined column at the right
                        // edge, so pump code is the rightmost column.
                        col.Item().ContentFromRightToLeft().Table(table =>
                        {
                            // Relative widths sum to 16, so a width-2 column takes 2/16 of the
                            // table width and a 2.5 column takes 2.5/16.
                            table.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(2);   // كود المضخة
                                c.RelativeColumn(2);   // نوع الوقود
                                c.RelativeColumn(2.5f);// القراءة الافتتاحية
                                c.RelativeColumn(2.5f);// تاريخ الافتتاح
                                c.RelativeColumn(2.5f);// القراءة الختامية
                                c.RelativeColumn(2.5f);// تاريخ الختام
                                c.RelativeColumn(2);   // المبيعات
                            });

                            table.Header(h =>
                            {
                                // The seven header cells match the seven column definitions and
                                // the seven data cells per row; changing one without the others
                                // shifts cells into the wrong columns or rows.
                                h.Cell().Element(CompactHeaderCell).Text("كود المضخة").Bold();
                                h.Cell().Element(CompactHeaderCell).Text("نوع الوقود").Bold();
                                h.Cell().Element(CompactHeaderCell).Text("العداد الافتتاحي").Bold();
                                h.Cell().Element(CompactHeaderCell).Text("تاريخ الافتتاح").Bold();
                                h.Cell().Element(CompactHeaderCell).Text("العداد الختامي").Bold();
                                h.Cell().Element(CompactHeaderCell).Text("تاريخ الختام").Bold();
                                h.Cell().Element(CompactHeaderCell).Text("المبيعات (لتر)").Bold();
                            });

                            // The index drives striping: row 0 is white, row 1 uses AltRowColor,
                            // and row 2 is white again.
                            for (int i = 0; i < data.Rows.Count; i++)
                            {
                                var row = data.Rows[i];
                                var bg = i % 2 == 0 ? Colors.White : AltRowColor;

                                // The local function captures this iteration's bg, so all seven
                                // cells of a row share one background.
                                IContainer DataCell(IContainer c) =>
                                    c.Background(bg).Border(0.5f).BorderColor(Colors.Grey.Lighten1).Padding(4);

                                table.Cell().Element(DataCell)
                                    .Text(row.PumpCode);
                                table.Cell().Element(DataCell)
                                    .Text(row.FuelTypeName);
                                // N0 rounds to a whole number with group separators from the
                                // current culture, for example 12345.6 becomes 12,346 under an
                                // English culture.
                                table.Cell().Element(DataCell)
                                    .Text($"{row.Opening:N0}");
                                table.Cell().Element(DataCell)
                                    .Text(row.OpeningDate.ToString("yyyy/MM/dd"));
                                table.Cell().Element(DataCell)
                                    .Text($"{row.Closing:N0}");
                                table.Cell().Element(DataCell)
                                    .Text(row.ClosingDate.HasValue ? row.ClosingDate.Value.ToString("yyyy/MM/dd") : "—");
                                table.Cell().Element(DataCell)
                                    .Text($"{row.Distributed:N0}").Bold().FontColor(AccentColor);
                            }
                        });

                        // highlightLast marks the final pair, which here is the only row, the
                        // total.
                        col.Item().Element(x => BuildTwoColTable(x, new[]
                        {
                            ("إجمالي المبيعات", $"{data.TotalDistributed:N0} لتر"),
                        }, highlightLast: true));
                    });

                    page.Footer().Element(BuildPageFooter);
                });
            }).GeneratePdf();
        }
    }
}
