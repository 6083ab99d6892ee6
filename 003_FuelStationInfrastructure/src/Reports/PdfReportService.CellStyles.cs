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
 /// <summary>
 /// The 6A to 6E variants are currently identical, so changing one leaves the others as they were.
 /// </summary>
 internal static IContainer RightHeaderCell6A(IContainer c) => c.Background(HeaderRowColor).Padding(6).AlignRight();
 internal static IContainer RightHeaderCell6B(IContainer c) => c.Background(HeaderRowColor).Padding(6).AlignRight();
 internal static IContainer RightHeaderCell6C(IContainer c) => c.Background(HeaderRowColor).Padding(6).AlignRight();
 internal static IContainer RightHeaderCell6D(IContainer c) => c.Background(HeaderRowColor).Padding(6).AlignRight();
 internal static IContainer RightHeaderCell6E(IContainer c) => c.Background(HeaderRowColor).Padding(6).AlignRight();
 internal static IContainer RightHeaderCell5(IContainer c) => c.Background(HeaderRowColor).Padding(5).AlignRight();
 /// <summary>
 /// Cell styles the reports call by name: HH and HCell head a table, DC holds data (its row colour
 /// comes before it or as bg), TC holds totals, C holds a ledger cell on the row colour.
 /// </summary>
 private static IContainer HH(IContainer c) => RightHeaderCell4(c);
 private static IContainer HCell(IContainer c) => c.Background(HeaderRowColor).BorderBottom(1)
     .BorderColor(Colors.Grey.Lighten2).Padding(6).AlignCenter();
 private static IContainer DC(IContainer c) => c.BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(6).AlignCenter();
 private static IContainer DC(IContainer c, Color bg) => DC(c.Background(bg));
 private static IContainer TC(IContainer c) => c.Background(HeaderRowColor).BorderTop(1)
     .BorderColor(AccentColor).Padding(6).AlignCenter();
 private static IContainer C(IContainer c, Color bg) => c.Background(bg).Padding(4).AlignRight();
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
