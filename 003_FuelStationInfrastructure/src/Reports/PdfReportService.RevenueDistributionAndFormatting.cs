/*
 * Renders two right-to-left QuestPDF tables for a cycle financial report. The first is a per-fuel
 * revenue and profit table that ends with a totals row. The second is a partner distribution
 * table. Small helpers format money and turn a cycle type into an Arabic label. Both tables use
 * the same HeaderCell and DataCell styles and alternate row backgrounds by row index.
 */
using FuelStation.Application.Features.Reports;
using FuelStation.Domain.Enums;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace FuelStation.Infrastructure.Reports;

public static partial class PdfReportService
{
    // ── Fuel Revenue & Profit Table ──────────────────────────────
    private static void BuildFuelRevenueTable(
        IContainer container,
        CycleFinancialReportDto data)
    {
        // ContentFromRightToLeft places the first defined column at the right edge, so the fuel
        // name reads first in Arabic order.
        container.ContentFromRightToLeft().Table(table =>
        {
            table.ColumnsDefinition(c =>
            {
                // The seven relative widths sum to 10.9, so the fuel name column gets 1.8/10.9,
                // about 16.5%, of the width. The header, each data row and the totals row must
                // each add exactly seven cells, or later cells shift into the wrong columns.
                c.RelativeColumn(1.8f); // نوع الوقود
                c.RelativeColumn(1.3f); // سعر الشراء
                c.RelativeColumn(1.3f); // سعر البيع
                c.RelativeColumn(1.4f); // الكمية
                c.RelativeColumn(1.7f); // مجموع الشراء
                c.RelativeColumn(1.7f); // الإيراد
                c.RelativeColumn(1.7f); // صافي الربح
            });
            table.Header(h =>
            {
                h.Cell().Element(HeaderCell).Text("نوع الوقود").Bold();
                h.Cell().Element(HeaderCell).Text("سعر الشراء").Bold();
                h.Cell().Element(HeaderCell).Text("سعر البيع").Bold();
                h.Cell().Element(HeaderCell).Text("الكمية المباعة").Bold();
                h.Cell().Element(HeaderCell).Text("مجموع الشراء").Bold();
                h.Cell().Element(HeaderCell).Text("الإيراد").Bold();
                h.Cell().Element(HeaderCell).Text("صافي الربح").Bold();
            });

            for (var i = 0; i < data.FuelBreakdown.Count; i++)
            {
                var r    = data.FuelBreakdown[i];
                // Even indexes get white and odd indexes get AltRowColor, so the first data row is
                // always white.
                var bg   = i % 2 == 0 ? Colors.White : AltRowColor;

                table.Cell().Background(bg).Element(DataCell).Text(r.FuelTypeName);
                // N0 rounds to a whole number with group separators in the current culture, so
                // 1250.6 prints as 1,251.
                table.Cell().Background(bg).Element(DataCell).Text($"{r.PurchaseUnitCost:N0}");
                table.Cell().Background(bg).Element(DataCell).Text($"{r.SellPrice:N0}");
                table.Cell().Background(bg).Element(DataCell).Text($"{r.Sold:N0}");
                table.Cell().Background(bg).Element(DataCell).Text(FormatMoney(r.TotalPurchaseCost, data.Station.Currency));
                table.Cell().Background(bg).Element(DataCell)
                    .Text(FormatMoney(r.Revenue, data.Station.Currency))
                    .Bold();
                // A negative net profit shows in red; zero or positive shows in green.
                table.Cell().Background(bg).Element(DataCell)
                    .Text(FormatMoney(r.NetProfit, data.Station.Currency))
                    .Bold()
                    .FontColor(r.NetProfit < 0 ? RedColor : GreenColor);
            }

            // Totals row
            var totalPurchase = data.FuelBreakdown.Sum(r => r.TotalPurchaseCost);
            // Purchase and profit totals are summed from the rows here. Quantity and revenue
            // totals are taken from the report's TotalSoldLiters and FuelRevenue fields instead.
            // With an empty breakdown, both sums are 0 and the profit total shows green.
            var totalProfit   = data.FuelBreakdown.Sum(r => r.NetProfit);
            table.Cell().Element(TotalCell).Text("الإجمالي").Bold().FontColor(AccentColor);
            // Per-unit prices are not summed, so dashes keep the row at seven cells.
            table.Cell().Element(TotalCell).Text("—");
            table.Cell().Element(TotalCell).Text("—");
            table.Cell().Element(TotalCell).Text($"{data.TotalSoldLiters:N0}").Bold();
            table.Cell().Element(TotalCell).Text(FormatMoney(totalPurchase, data.Station.Currency)).Bold();
            table.Cell().Element(TotalCell).Text(FormatMoney(data.FuelRevenue, data.Station.Currency)).Bold().FontColor(AccentColor);
            table.Cell().Element(TotalCell).Text(FormatMoney(totalProfit, data.Station.Currency)).Bold().FontColor(totalProfit < 0 ? RedColor : GreenColor);
        });
    }

    // ── Partner Distribution Table ────────────────────────────────
    private static void BuildPartnerDistTable(
        IContainer container,
        List<PartnerDistRow> rows,
        string currency)
    {
        container.ContentFromRightToLeft().Table(table =>
        {
            table.ColumnsDefinition(c =>
            {
                // The widths split 4:2:3, so the partner name takes 4/9 of the table width.
                c.RelativeColumn(4f);
                c.RelativeColumn(2f);
                c.RelativeColumn(3f);
            });
            table.Header(h =>
            {
                h.Cell().Element(HeaderCell).Text("اسم الشريك").Bold();
                h.Cell().Element(HeaderCell).Text("النسبة %").Bold();
                h.Cell().Element(HeaderCell).Text("المبلغ").Bold();
            });
            for (var i = 0; i < rows.Count; i++)
            {
                var r  = rows[i];
                var bg = i % 2 == 0 ? Colors.White : AltRowColor;
                table.Cell().Background(bg).Element(DataCell).Text(r.PartnerName);
                // One decimal place, so 33.333 prints as 33.3%.
                table.Cell().Background(bg).Element(DataCell).Text($"{r.Percent:N1}%");
                table.Cell().Background(bg).Element(DataCell)
                    .Text(FormatMoney(r.Amount, currency)).Bold().FontColor(AccentColor);
            }
        });
    }

    /// <summary>
    /// Drops minor units by rounding to a whole number and appends a space and the currency text,
    /// so 1234567.89 becomes 1,234,568 followed by the currency.
    /// </summary>
    private static string FormatMoney(decimal amount, string currency)
        => $"{amount:N0} {currency}";

    /// <summary>
    /// Any value not listed falls back to its enum name, so the report never prints an empty label.
    /// </summary>
    private static string TranslateCycleType(CycleType t) => t switch
    {
        CycleType.Monthly    => "شهرية",
        CycleType.Quarterly  => "ربع سنوية",
        CycleType.SemiAnnual => "نصف سنوية",
        CycleType.Annual     => "سنوية",
        _                    => t.ToString()
    };
}
