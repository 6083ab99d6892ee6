/*
 * Renders one accounting cycle's partner shares and money movements as an A4 right-to-left Arabic
 * PDF and returns the file as a byte array. The DTO supplies every value: station name and
 * currency for the header and amounts, dates and cycle type for an info card, and one row per
 * partner for a seven-column table. The table ends with a totals row, and a warning box follows it
 * when the percentages do not add up to 100. The class-level helpers and colour constants
 * (BuildPageHeader, BuildInfoCard, FormatMoney, BuildPageFooter) do the shared formatting, and
 * three local functions at the end style the cells.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Application.Features.Reports;
using FuelStation.Domain.Enums;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace FuelStation.Infrastructure.Reports;

/// <summary>
/// خدمة تخطيط وإنشاء تقارير PDF — تتلقى DTO جاهزاً من الـ Application.
/// تحتوي على كل منطق التخطيط والرسم الخاص بـ QuestPDF حصراً هنا.
/// </summary>
public static partial class PdfReportService
{
    /// <summary>
    /// تقرير نسب وأرباح جميع الشركاء في دورة محاسبية محددة.
    /// «كيف كان الوضع خلال هذه الدورة تحديداً» بحسب متطلبات المحاسب.
    /// </summary>
    public static byte[] GeneratePartnersCycleReport(PartnersCycleReportDto data)
    {
        // Document.Create only records the layout, and the trailing GeneratePdf renders it in
        // memory into the returned bytes.
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(1.5f, Unit.Centimetre);
                // This style applies to all text on the page, so every cell inherits the Arabic
                // font and right-to-left direction. Cells only override size, weight and colour.
                page.DefaultTextStyle(t => t
                    .FontFamily(ArabicFont)
                    .FontSize(FontNormal)
                    .DirectionFromRightToLeft());

                // QuestPDF repeats the page header on every page when the table overflows onto
                // more pages.
                page.Header().Element(h => BuildPageHeader(h,
                    data.Station.Name, "نسب وأرباح جميع الشركاء"));

                page.Content().Column(col =>
                {
                    col.Spacing(12);

                    // The partner count is Rows.Count, so it always matches the number of data
                    // rows drawn below.
                    col.Item().Element(x => BuildInfoCard(x, new[]
                    {
                        ("الدورة",       $"{data.StartDate:yyyy/MM/dd} — {data.EndDate:yyyy/MM/dd}"),
                        ("نوع الدورة",   TranslateCycleType(data.CycleType)),
                        ("عدد الشركاء",  $"{data.Rows.Count}"),
                        ("العملة",       data.Station.Currency),
                    }));

                    col.Item().ContentFromRightToLeft().Table(table =>
                    {
                        // Widths are proportional. They sum to 11.3, so the partner column gets
                        // 2.1/11.3, about 18.6% of the width. The header, each data row and the
                        // totals row must each add exactly seven cells in this order, or later
                        // cells shift into the wrong columns.
                        table.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(2.1f);   // الشريك
                            c.RelativeColumn(1.0f);   // النسبة
                            c.RelativeColumn(1.7f);   // الربح
                            c.RelativeColumn(1.5f);   // إيداعات
                            c.RelativeColumn(1.5f);   // سحوبات
                            c.RelativeColumn(1.7f);   // الرصيد السابق
                            c.RelativeColumn(1.8f);   // الرصيد النهائي
                        });

                        // Table headers also repeat at the top of each page the table spans.
                        table.Header(h =>
                        {
                            h.Cell().Element(HeaderCell).Text("الشريك").FontSize(FontSmall).Bold();
                            h.Cell().Element(HeaderCell).Text("النسبة %").FontSize(FontSmall).Bold();
                            h.Cell().Element(HeaderCell).Text("ربح الدورة").FontSize(FontSmall).Bold();
                            h.Cell().Element(HeaderCell).Text("الإيداعات").FontSize(FontSmall).Bold();
                            h.Cell().Element(HeaderCell).Text("السحوبات").FontSize(FontSmall).Bold();
                            h.Cell().Element(HeaderCell).Text("الرصيد السابق").FontSize(FontSmall).Bold();
                            h.Cell().Element(HeaderCell).Text("الرصيد النهائي").FontSize(FontSmall).Bold();
                        });

                        // Row shading alternates by index: row 0 is white, row 1 uses AltRowColor,
                        // and so on. With an empty Rows list, only the header and totals row
                        // appear.
                        for (var i = 0; i < data.Rows.Count; i++)
                        {
                            var p   = data.Rows[i];
                            Color bg = i % 2 == 0 ? Colors.White : AltRowColor;

                            table.Cell().Element(c => DataCell(c, bg)).Text(p.PartnerName).FontSize(FontSmall);
                            // N1 rounds to one decimal, so 33.333 prints as 33.3%. The separator
                            // follows the current culture.
                            table.Cell().Element(c => DataCell(c, bg)).Text($"{p.Percent:N1}%").FontSize(FontSmall);
                            // Only positive amounts are printed, in green. Zero or negative values
                            // show a black dash instead. Deposits follow the same rule, and
                            // withdrawals do too but in red.
                            table.Cell().Element(c => DataCell(c, bg))
                                .Text(p.CycleProfit > 0 ? FormatMoney(p.CycleProfit, data.Station.Currency) : "—")
                                .FontSize(FontSmall)
                                .FontColor(p.CycleProfit > 0 ? GreenColor : Colors.Black);
                            table.Cell().Element(c => DataCell(c, bg))
                                .Text(p.Deposits > 0 ? FormatMoney(p.Deposits, data.Station.Currency) : "—")
                                .FontSize(FontSmall)
                                .FontColor(p.Deposits > 0 ? GreenColor : Colors.Black);
                            table.Cell().Element(c => DataCell(c, bg))
                                .Text(p.Withdrawals > 0 ? FormatMoney(p.Withdrawals, data.Station.Currency) : "—")
                                .FontSize(FontSmall)
                                .FontColor(p.Withdrawals > 0 ? RedColor : Colors.Black);
                            // Balances are always printed, even at zero, and only a negative value
                            // turns red.
                            table.Cell().Element(c => DataCell(c, bg))
                                .Text(FormatMoney(p.PreviousBalance, data.Station.Currency))
                                .FontSize(FontSmall)
                                .FontColor(p.PreviousBalance < 0 ? RedColor : Colors.Black);
                            table.Cell().Element(c => DataCell(c, bg))
                                .Text(FormatMoney(p.FinalBalance, data.Station.Currency))
                                .FontSize(FontSmall).Bold()
                                .FontColor(p.FinalBalance < 0 ? RedColor : AccentColor);
                        }

                        // The totals come from the DTO's own Total fields and are not summed from
                        // the rows here. The caller must keep them consistent with Rows.
                        table.Cell().Element(TotalCell).Text("الإجمالي").FontSize(FontSmall).Bold().FontColor(PrimaryColor);
                        table.Cell().Element(TotalCell).Text($"{data.TotalPercent:N1}%").FontSize(FontSmall).Bold();
                        table.Cell().Element(TotalCell).Text(FormatMoney(data.TotalCycleProfit, data.Station.Currency)).FontSize(FontSmall).Bold();
                        table.Cell().Element(TotalCell).Text(FormatMoney(data.TotalDeposits, data.Station.Currency)).FontSize(FontSmall).Bold();
                        table.Cell().Element(TotalCell).Text(FormatMoney(data.TotalWithdrawals, data.Station.Currency)).FontSize(FontSmall).Bold();
                        table.Cell().Element(TotalCell).Text(FormatMoney(data.TotalPreviousBalance, data.Station.Currency)).FontSize(FontSmall).Bold();
                        table.Cell().Element(TotalCell).Text(FormatMoney(data.TotalFinalBalance, data.Station.Currency)).FontSize(FontSmall).Bold()
                            .FontColor(data.TotalFinalBalance < 0 ? RedColor : AccentColor);
                    });

                    // ملاحظة إذا كان مجموع النسب ≠ 100%
                    if (Math.Abs(data.TotalPercent - 100m) > 0.05m)
                    {
                        // This box appears only when TotalPercent differs from 100 by more than
                        // 0.05. For example, 99.96 shows nothing, while 99.9 triggers it. Because
                        // N1 rounds, a total of 100.06 is shown as 100.1%.
                        col.Item().Background("#fef9c3").Border(1).BorderColor("#eab308")
                            .Padding(10)
                            .Text($"⚠ ملاحظة: مجموع نسب الشركاء لهذه الدورة {data.TotalPercent:N1}% وليس 100% — راجع نسب الشركاء.")
                            .FontSize(FontSmall).FontColor("#854d0e");
                    }
                });

                // The footer also comes from a shared builder, so every report page carries the
                // same footer.
                page.Footer().Element(BuildPageFooter);
            });
        }).GeneratePdf();

        // These static local functions capture nothing and serve as Element callbacks. DataCell
        // takes the row colour as a parameter, so each row's lambda passes its own shade. Header
        // and total cells share a background but differ in padding (6 versus 8).
        static IContainer HeaderCell(IContainer c) =>
            c.Background(HeaderRowColor).Padding(6).AlignRight();
        static IContainer DataCell(IContainer c, Color bg) =>
            c.Background(bg).Padding(8).AlignRight();
        static IContainer TotalCell(IContainer c) =>
            c.Background(HeaderRowColor).Padding(8).AlignRight();
    }
}
