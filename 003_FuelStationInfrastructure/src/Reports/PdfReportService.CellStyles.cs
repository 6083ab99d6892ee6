using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Enums;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace FuelStation.Infrastructure.Reports;

public static partial class PdfReportService
{
 /// <summary>
 /// Shared header-cell style that paints the header row colour, pads 4 points and right-aligns
 /// content, which suits numeric columns.
 /// </summary>
 internal static IContainer RightHeaderCell4(IContainer c) => c.Background(HeaderRowColor).Padding(4).AlignRight();
 internal static IContainer RightHeaderCell6(IContainer c) => c.Background(HeaderRowColor).Padding(6).AlignRight();
 internal static IContainer RightHeaderCell5(IContainer c) => c.Background(HeaderRowColor).Padding(5).AlignRight();
 /// <summary>
 /// Cell styles the reports call by name: CompactHeaderCell and HeaderCell head a table, DataCell
 /// holds data (its row colour comes before it or as bg), TotalCell holds totals, LedgerCell holds
 /// a ledger cell on the row colour.
 /// </summary>
 private static IContainer CompactHeaderCell(IContainer c) => RightHeaderCell4(c);
 private static IContainer HeaderCell(IContainer c) => c.Background(HeaderRowColor).BorderBottom(1)
     .BorderColor(Colors.Grey.Lighten2).Padding(6).AlignCenter();
 private static IContainer DataCell(IContainer c) => c.BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(6).AlignCenter();
 private static IContainer DataCell(IContainer c, Color bg) => DataCell(c.Background(bg));
 private static IContainer TotalCell(IContainer c) => c.Background(HeaderRowColor).BorderTop(1)
     .BorderColor(AccentColor).Padding(6).AlignCenter();
 private static IContainer LedgerCell(IContainer c, Color bg) => c.Background(bg).Padding(4).AlignRight();
}

internal static class QuestPdfExtensions
{
 /// <summary>
 /// Applies bold only when apply is true and otherwise returns the same descriptor, so fluent
 /// chains stay unbroken.
 /// </summary>
 internal static TextSpanDescriptor BoldIf(this TextSpanDescriptor t, bool apply = true)
  => apply ? t.Bold() : t;
}
