// Stands in for QuestPDF (not the real library): written from the calls in
// 003_FuelStationInfrastructure/src/Reports/PdfReportService*.cs, with only the members they use.
using QuestPDF.Fluent;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>Documents are refused until a licence type is set, as the callers expect.</summary>
        public static Infrastructure.LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }

    public enum Unit { Centimetre }

    /// <summary>A "#rrggbb" colour; made from a string, never turned back into one.</summary>
    public readonly struct Color
    {
        internal string Hex { get; }
        private Color(string hex) => Hex = hex;
        public static implicit operator Color(string hex) => new(hex);
    }

    /// <summary>A slot in the layout that holds one child (Layout.Box).</summary>
    public interface IContainer { }

    public interface IDocumentContainer
    {
        void Page(Action<PageDescriptor> handler);
    }

    public interface IDocument
    {
        byte[] GeneratePdf();
    }

    public sealed class TextStyle
    {
        internal static readonly TextStyle Default = new();
        internal string? Family { get; private set; }
        internal float? Size { get; private set; }
        internal bool Rtl { get; private set; }

        private TextStyle() { }

        private TextStyle With(Action<TextStyle> set)
        {
            var copy = (TextStyle)MemberwiseClone();
            set(copy);
            return copy;
        }

        public TextStyle FontFamily(string family) => With(t => t.Family = family);
        public TextStyle FontSize(float size) => With(t => t.Size = size);
        public TextStyle DirectionFromRightToLeft() => With(t => t.Rtl = true);
    }
}
