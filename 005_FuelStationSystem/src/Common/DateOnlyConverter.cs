using System.Globalization;
using System.Windows.Data;

namespace FuelStationSystem.Common;

/// <summary>Lets a DatePicker (DateTime) edit a view model's DateOnly or DateOnly?.</summary>
public sealed class DateOnlyConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is DateOnly d ? d.ToDateTime(TimeOnly.MinValue) : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is DateTime dt ? DateOnly.FromDateTime(dt) : null;
}
