/*
 * Renders a station's closed-cycle financial report as an A4 PDF in memory with QuestPDF, with
 * Arabic text laid out right to left. The public method takes a CycleFinancialReportDto and builds
 * one page definition: a header with the station name and the report title, a column of sections,
 * and a footer. The sections are cycle info, liters, revenue, costs, profit and, when present,
 * partner distributions. Each section is drawn by private builder helpers of this partial class,
 * and every money value passes through FormatMoney with the station's currency.
 */
using FuelStation.Application.Features.Reports;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace FuelStation.Infrastructure.Reports;

public static partial class PdfReportService
{
    // ── Font & colors ──────────────────────────────────────────────────────────
    private const string ArabicFont  = "Arial";
    /// <summary>
    /// Font sizes are in points. Normal is the page-wide default set below, and the other sizes are
    /// for smaller notes, larger text and titles.
    /// </summary>
    private const float  FontNormal  = 11f;
    private const float  FontSmall   = 9f;
    private const float  FontLarge   = 14f;
    private const float  FontTitle   = 18f;

    private static readonly string PrimaryColor   = "#1e3a5f";
    private static readonly string AccentColor    = "#2563eb";
    private static readonly string HeaderRowColor = "#dbeafe";
    private static readonly string AltRowColor    = "#f8fafc";
    private static readonly string BorderColor    = "#cbd5e1";
    private static readonly string GreenColor     = "#16a34a";
    private static readonly string RedColor       = "#dc2626";

    /// <summary>
    /// The static constructor runs before the first use of any member, so the license is always set
    /// before any document is generated.
    /// </summary>
    static PdfReportService()
    {
        // QuestPDF requires a license type to be set before it generates a document.
        QuestPDF.Settings.License = LicenseType.Community;
    }

    /// <summary>
    /// Returns the finished PDF as a byte array, with nothing written to disk. It reads
    /// data.Station and data.PartnerDistributions directly, so both must be non-null.
    /// </summary>
    public static byte[] GenerateCycleFinancialReport(CycleFinancialReportDto data)
    {
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                // The same 1.5 cm margin applies on all four sides.
                page.Margin(1.5f, Unit.Centimetre);
                // Text inside the header, content and footer inherits this style unless a builder
                // overrides it. The right-to-left direction makes Arabic labels and mixed numbers
                // flow correctly.
                page.DefaultTextStyle(t => t
                    .FontFamily(ArabicFont)
                    .FontSize(FontNormal)
                    .DirectionFromRightToLeft());

                page.Header().Element(header => BuildPageHeader(header,
                    data.Station.Name, "التقرير المالي للدورة"));

                page.Content().Column(col =>
                {
                    // Adds 12 points of vertical space between the column items, so section titles
                    // and their tables are separated without explicit padding.
                    col.Spacing(12);

                    // ── Cycle info ─────────────────────────────────────────
                    col.Item().Element(x => BuildInfoCard(x, new[]
                    {
                        ("الفترة",         $"{data.StartDate:yyyy/MM/dd} — {data.EndDate:yyyy/MM/dd}"),
                        ("نوع الدورة",     TranslateCycleType(data.CycleType)),
                        ("تاريخ الإغلاق",  data.ClosedAt.ToString("yyyy/MM/dd HH:mm")),
                        ("العملة",         data.Station.Currency),
                    }));

                    // ── Fuel Liters ────────────────────────────────────────
                    col.Item().Element(x => BuildSectionTitle(x, "🔢 إحصاءات اللترات"));
                    col.Item().Element(x => BuildFuelLitersTable(x, data));

                    // ── Revenue & Prices ───────────────────────────────────
                    col.Item().Element(x => BuildSectionTitle(x, "💰 الإيرادات والأسعار"));
                    col.Item().Element(x => BuildFuelRevenueTable(x, data));
                    // With highlightLast set to true, the final pair is marked as the total row,
                    // here the total revenue under the extra income.
                    col.Item().Element(x => BuildTwoColTable(x, new[]
                    {
                        ("الدخل الإضافي",     FormatMoney(data.ExtraIncome,    data.Station.Currency)),
                        ("إجمالي الإيرادات",  FormatMoney(data.TotalRevenue,   data.Station.Currency)),
                    }, highlightLast: true));

                    // ── Costs ──────────────────────────────────────────────
                    col.Item().Element(x => BuildSectionTitle(x, "📉 التكاليف"));
                    // The shortage row is indented with leading spaces to show it as part of fuel
                    // purchases. The last row, total costs, gets the highlight.
                    col.Item().Element(x => BuildTwoColTable(x, new[]
                    {
                        ("المصاريف",             FormatMoney(data.Expenses,          data.Station.Currency)),
                        ("الرواتب",              FormatMoney(data.Salaries,          data.Station.Currency)),
                        ("السُلف",               FormatMoney(data.Advances,          data.Station.Currency)),
                        ("مشتريات الوقود",       FormatMoney(data.FuelPurchasesCost, data.Station.Currency)),
                        ("   منها: نقص تسليم",   FormatMoney(data.FuelShortageCost,  data.Station.Currency)),
                        ("إجمالي التكاليف",      FormatMoney(data.TotalCosts,        data.Station.Currency)),
                    }, highlightLast: true));

                    // ── Profit ─────────────────────────────────────────────
                    col.Item().Element(x => BuildSectionTitle(x, "📊 الربح"));
                    // Rows run from the carry-forward in, through net profit and the carry-forward
                    // out, to the distributable profit, which is the highlighted last row.
                    col.Item().Element(x => BuildTwoColTable(x, new[]
                    {
                        ("الترحيل من الدورة السابقة",  FormatMoney(data.CarryForwardIn,        data.Station.Currency)),
                        // يوضّحان للمستخدم مصدر صافي الربح قبل عرضه مباشرة: إجمالي الإيرادات
                        // ناقص إجمالي التكاليف (زائد/ناقص ترحيل الدورة السابقة أعلاه) = صافي الربح.
                        ("إجمالي الإيرادات",            FormatMoney(data.TotalRevenue,           data.Station.Currency)),
                        ("إجمالي التكاليف",             FormatMoney(data.TotalCosts,             data.Station.Currency)),
                        ("صافي الربح",                  FormatMoney(data.NetProfit,              data.Station.Currency)),
                        ("الترحيل للدورة التالية",      FormatMoney(data.CarryForwardOut,        data.Station.Currency)),
                        ("الربح القابل للتوزيع",        FormatMoney(data.DistributableProfit,    data.Station.Currency)),
                    }, highlightLast: true));

                    // ── Partner Distributions ──────────────────────────────
                    if (data.PartnerDistributions.Count > 0)
                    {
                        // Both the title and the table are added only when at least one partner
                        // distribution exists, so a cycle with no partners gets no empty section.
                        col.Item().Element(x => BuildSectionTitle(x, "🤝 توزيع الأرباح على الشركاء"));
                        col.Item().Element(x => BuildPartnerDistTable(x,
                            data.PartnerDistributions, data.Station.Currency));
                    }
                });

                // Passed as a method group, so BuildPageFooter receives the footer container
                // directly.
                page.Footer().Element(BuildPageFooter);
            });
        }).GeneratePdf();
    }
}
