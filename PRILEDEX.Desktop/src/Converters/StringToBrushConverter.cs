/*
 * Turns a bound colour string into a solid brush, and falls back to one fixed colour for empty,
 * non-string or unparseable input.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace PRILEDEX.Desktop.Converters;

/// <summary>
/// 将字符串颜色值转换为 SolidColorBrush 的转换器
/// </summary>
public class StringToBrushConverter : IValueConverter
{
    /// <summary>
    /// A static instance lets markup reference one shared converter.
    /// </summary>
    public static readonly StringToBrushConverter Instance = new StringToBrushConverter();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string colorString && !string.IsNullOrEmpty(colorString))
        {
            try
            {
                // Color.Parse throws on text it cannot read, and the catch turns that into the
                // fallback colour rather than a binding error.
                return new SolidColorBrush(Color.Parse(colorString));
            }
            catch
            {
                return new SolidColorBrush(Color.Parse("#0078D4")); // fallback
            }
        }
        return new SolidColorBrush(Color.Parse("#0078D4")); // default
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
