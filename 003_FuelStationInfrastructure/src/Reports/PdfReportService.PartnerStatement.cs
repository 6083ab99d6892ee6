/*
 * Renders a partner's account statement as an A4 PDF and returns its bytes, using QuestPDF with
 * right-to-left Arabic text. The page gets a header with the station name and a title, an optional
 * contact card, and a ledger table with one row per entry. A boxed final balance and a footer
 * close the page. Fonts, colors and cell builders come from the class's shared styling members.
 */
using FuelStation.Application.Features.Reports;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace FuelStation.Infrastructure.Reports;

/// <summary>
/// توليد ملف PDF لكشف حساب الشريك.
/// يدعم اللغة العربية RTL مع ترويسة المحطة وجدول دفتر الأستاذ.
/// </summary>
public static partial class PdfReportService
{
    /// <summary>
    /// Every page is built from this one template, so a long ledger flows onto more pages that
    /// share the same header and footer.
    /// </summary>
    public static byte[] GeneratePartnerStatement(PartnerStatementDto data)
    {
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(1.5f, Unit.Centimetre);
                page.DefaultTextStyle(t => t
                    .FontFamily(ArabicFont)
                    .FontSize(FontNormal)
                    .DirectionFromRightToLeft());

                // The date range is added to the title only when both dates are set. If only one
                // of them is present, the title shows just the partner name.
                var title = data.FromDate.HasValue && data.ToDate.HasValue
                    ? $"كشف حساب الشريك: {data.PartnerName} — من {data.FromDate:yyyy/MM/dd} إلى {data.ToDate:yyyy/MM/dd}"
                    : $"كشف حساب الشريك: {data.PartnerName}";

                page.Header().Element(header => BuildPageHeader(header, data.Station.Name, title));

                page.Content().Column(col =>
                {
                    col.Spacing(12);
                    // ── معلومات الشريك + المحطة ──────────────
                    if (!string.IsNullOrWhiteSpace(data.PartnerContact))
                    {
                        col.Item().Element(x => BuildInfoCard(x, new[]
                        {
                            ("الشريك",   data.PartnerName),
                            ("التواصل",  data.PartnerContact),
                            ("العملة",   data.Station.Currency),
                        }));
                    }

                    col.Item().Element(x => BuildSectionTitle(x, "📒 دفتر الأستاذ"));

                    // ── جدول الحركات ──────────────────────────
                    col.Item().ContentFromRightToLeft().Table(table =>
                    {
                        table.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(2);    // التاريخ
                            c.RelativeColumn(5);    // البيان
                            c.RelativeColumn(2.5f); // مدين
                            c.RelativeColumn(2.5f); // دائن
                            c.RelativeColumn(2.5f); // الرصيد
                        });

                        // QuestPDF repeats a table header on every page, so each continuation page
                        // shows the column labels again.
                        table.Header(h =>
                        {
                            h.Cell().Element(HeaderCell).Text("التاريخ")        .FontSize(FontSmall).Bold();
                            h.Cell().Element(HeaderCell).Text("البيان")         .FontSize(FontSmall).Bold();
                            h.Cell().Element(HeaderCell).Text("مدين (سحب)")     .FontSize(FontSmall).Bold();
                            h.Cell().Element(HeaderCell).Text("دائن (إضافة)")   .FontSize(FontSmall).Bold();
                            h.Cell().Element(HeaderCell).Text("الرصيد")         .FontSize(FontSmall).Bold();
                        });

                        // The counter advances for every entry, highlighted ones included. After
                        // an opening row at index 0, the next plain row has index 1 and gets
                        // AltRowColor.
                        var rowIdx = 0;
                        foreach (var e in data.Entries)
                        {
                            var isOpening   = e.RowType == LedgerRowType.OpeningBalance;
                            var isInvoice   = e.RowType == LedgerRowType.SalesInvoice;
                            var isSettlement= e.RowType == LedgerRowType.Settlement;

                            // The checks run in this priority order: opening balance, then
                            // settlement, then invoice. Only rows that match none of them get the
                            // white and alternate-color stripes.
                            var bg = isOpening    ? PrimaryColor
                                   : isSettlement ? "#fde68a"
                                   : isInvoice    ? "#eff6ff"
                                   : rowIdx % 2 == 0 ? Colors.White : AltRowColor;

                            // Zero or negative amounts show as a dash. N0 rounds to whole numbers
                            // with group separators in the current culture, so 1234.6 prints as
                            // 1,235.
                            var debit  = e.Debit  > 0 ? $"{e.Debit:N0}"  : "—";
                            var credit = e.Credit > 0 ? $"{e.Credit:N0}" : "—";

                            // Each entry adds exactly five cells in the column-definition order.
                            // Adding or dropping a cell would shift every later row.
                            table.Cell().Element(c => LedgerCell(c, bg))
                                .Text(e.Date.ToString("yyyy/MM/dd")).FontSize(FontSmall).FontColor(isOpening ? Colors.White : Colors.Black);

                            table.Cell().Element(c => LedgerCell(c, bg))
                                .Text(e.Description).FontSize(FontSmall)
                                .BoldIf(isOpening || isInvoice || isSettlement)
                                .FontColor(isOpening ? Colors.White : Colors.Black);

                            // On the opening row all text is white to contrast with PrimaryColor.
                            // On other rows, nonzero debits are red and nonzero credits are green.
                            table.Cell().Element(c => LedgerCell(c, bg))
                                .Text(debit).FontSize(FontSmall)
                                .FontColor(isOpening ? Colors.White : e.Debit > 0 ? RedColor : Colors.Black);

                            table.Cell().Element(c => LedgerCell(c, bg))
                                .Text(credit).FontSize(FontSmall)
                                .FontColor(isOpening ? Colors.White : e.Credit > 0 ? GreenColor : Colors.Black);

                            // The balance comes as given in each entry and is not recomputed here.
                            // It is shown in the accent color when zero or positive and in red
                            // when negative.
                            table.Cell().Element(c => LedgerCell(c, bg))
                                .Text($"{e.Balance:N0}").FontSize(FontSmall).Bold()
                                .FontColor(isOpening ? Colors.White : e.Balance >= 0 ? AccentColor : RedColor);

                            rowIdx++;
                        }
                    });

                    // ── الرصيد النهائي ────────────────────────
                    col.Item().AlignRight()
                        .Border(1).BorderColor(AccentColor)
                        .Background(HeaderRowColor)
                        .Padding(10)
                        .Text($"الرصيد النهائي للشريك: {data.FinalBalance:N0} {data.Station.Currency}")
                        .FontSize(FontLarge).Bold()
                        .FontColor(data.FinalBalance < 0 ? RedColor : PrimaryColor);
                });

                page.Footer().Element(BuildPageFooter);
            });
        }).GeneratePdf();
    }
}
