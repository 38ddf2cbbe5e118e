using System.Globalization;
using Avalonia.Data.Converters;

namespace aichat.Converters;

/// <summary>
/// Multiplies a number by the fraction given as ConverterParameter, e.g. a bubble's MaxWidth as 0.8
/// of the viewport.
/// </summary>
public class FractionConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var fraction = System.Convert.ToDouble(parameter ?? 1.0, CultureInfo.InvariantCulture);
        return value is double d ? d * fraction : double.PositiveInfinity;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
