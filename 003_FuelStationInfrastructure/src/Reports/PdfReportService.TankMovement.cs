/*
 * Renders a tank-movement report as PDF bytes from a TankMovementReportDto using QuestPDF and the
 * shared header, footer, cell and color helpers of PdfReportService. The A4 page carries the
 * station name and title, a summary card of four liter totals, a table with one line per movement,
 * and a closing totals table. Both summaries read data.Summary rather than adding up the rows.
 */
using FuelStation.Application.Features.Reports;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace FuelStation.Infrastructure.Reports;

public static partial class PdfReportService
{
    
    // تقرير حركة الخزانات
    
    public static byte[] GenerateTankMovementReport(TankMovementReportDto data)
    {
        // Document.Create only describes the layout; the trailing GeneratePdf call lays it out and
        // returns the finished file as a byte array.
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(1.5f, Unit.Centimetre);
                // Setting right-to-left on the default style makes every text block in the page
                // follow Arabic reading order unless overridden.
                page.DefaultTextStyle(t => t.FontFamily(ArabicFont).FontSize(FontSmall).DirectionFromRightToLeft());

                page.Header().Element(h => BuildPageHeader(h,
                    data.Station.Name, "تقرير حركة الخزانات"));

                page.Content().Column(col =>
                {
                    col.Spacing(12);

                    col.Item().Element(x => BuildInfoCard(x, new[]
                    {
                        ("إجمالي الوارد",   $"{data.Summary.TotalIncoming:N0} لتر"),
                        ("إجمالي المبيعات", $"{data.Summary.TotalSales:N0} لتر"),
                        ("إجمالي المجاني",  $"{data.Summary.TotalFree:N0} لتر"),
                        ("المتبقي في الخزان", $"{data.Summary.Remaining:N0} لتر"),
                    }));

                    // With right-to-left content the first defined column is drawn at the right
                    // edge, so the movement column sits rightmost.
                    col.Item().ContentFromRightToLeft().Table(table =>
                    {
                        // Widths are relative, summing to 10.5: the notes column gets 3/10.5,
                        // about 29% of the width, and the movement column 1.5/10.5, about 14%.
                        table.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(1.5f); // الحركة
                            c.RelativeColumn(2f);   // التاريخ
                            c.RelativeColumn(2f);   // نوع الوقود
                            c.RelativeColumn(2f);   // اللترات
                            c.RelativeColumn(3f);   // ملاحظات
                        });

                        table.Header(h =>
                        {
                            h.Cell().Element(CompactHeaderCell).Text("الحركة").Bold();
                            h.Cell().Element(CompactHeaderCell).Text("التاريخ").Bold();
                            h.Cell().Element(CompactHeaderCell).Text("نوع الوقود").Bold();
                            h.Cell().Element(CompactHeaderCell).Text("اللترات").Bold();
                            h.Cell().Element(CompactHeaderCell).Text("ملاحظات").Bold();
                        });

                        // Cells fill the table left to right in definition order, so each row must
                        // add exactly five cells to stay aligned; an empty Rows list leaves only
                        // the header.
                        for (int i = 0; i < data.Rows.Count; i++)
                        {
                            var row = data.Rows[i];
                            // Index 0 is white, index 1 uses AltRowColor, and so on alternately.
                            Color bg = i % 2 == 0 ? Colors.White : AltRowColor;

                            // Any movement type other than the three listed falls back to black
                            // text.
                            string typeColor = row.MovementType switch
                            {
                                TankMovementType.Purchase => GreenColor,
                                TankMovementType.Sale => RedColor,
                                TankMovementType.Free => AccentColor,
                                _ => Colors.Black
                            };

                            table.Cell().Element(c => DataCell(c, bg)).Text(row.MovementLabel).Bold().FontColor(typeColor);
                            // In a .NET custom format the slash is the current culture's date
                            // separator, not always a literal slash.
                            table.Cell().Element(c => DataCell(c, bg)).Text(row.Date.ToString("yyyy/MM/dd"));
                            table.Cell().Element(c => DataCell(c, bg)).Text(row.FuelTypeName);
                            // N0 rounds to whole liters and adds group separators.
                            table.Cell().Element(c => DataCell(c, bg)).Text($"{row.Liters:N0}").Bold();
                            table.Cell().Element(c => DataCell(c, bg)).Text(row.Notes);
                        }
                    });

                    // The same four totals as the top card are repeated here, with highlightLast
                    // passed so the remaining-in-tank line can be set apart.
                    col.Item().Element(x => BuildTwoColTable(x, new[]
                    {
                        ("إجمالي الوارد",     $"{data.Summary.TotalIncoming:N0} لتر"),
                        ("إجمالي المبيعات",   $"{data.Summary.TotalSales:N0} لتر"),
                        ("إجمالي المجاني",    $"{data.Summary.TotalFree:N0} لتر"),
                        ("المتبقي في الخزان", $"{data.Summary.Remaining:N0} لتر"),
                    }, highlightLast: true));
                });

                page.Footer().Element(BuildPageFooter);
            });
        }).GeneratePdf();
    }
    
}
