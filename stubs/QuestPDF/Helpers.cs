// Stands in for QuestPDF (not the real library): written from the calls in
// 003_FuelStationInfrastructure/src/Reports/PdfReportService*.cs, with only the members they use.
namespace QuestPDF.Helpers;

/// <summary>A page size in points (1/72 inch).</summary>
public sealed class PageSize
{
    internal float Width { get; }
    internal float Height { get; }
    internal PageSize(float width, float height) { Width = width; Height = height; }

    public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
}

public static class PageSizes
{
    public static PageSize A4 => new(595.28f, 841.89f);
}

public static class Colors
{
    public const string White = "#FFFFFF";
    public const string Black = "#000000";

    public static class Grey
    {
        public const string Lighten1 = "#BDBDBD";
        public const string Lighten2 = "#E0E0E0";
    }
}
