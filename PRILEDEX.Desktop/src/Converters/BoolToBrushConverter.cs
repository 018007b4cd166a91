using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace PRILEDEX.Desktop.Converters;

/// <summary>
/// Gives one brush for true and another for anything else; the single-value converters below
/// differ only in their colours.
/// </summary>
public abstract class BoolToBrushConverter : IValueConverter
{
    private readonly string _trueColor;
    private readonly string _falseColor;

    protected BoolToBrushConverter(string trueColor, string falseColor)
    {
        _trueColor = trueColor;
        _falseColor = falseColor;
    }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Non-bool values, including unset bindings, count as false.
        return new SolidColorBrush(Color.Parse(value is true ? _trueColor : _falseColor));
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
