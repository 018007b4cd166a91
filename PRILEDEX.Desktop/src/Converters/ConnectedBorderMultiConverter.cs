using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PRILEDEX.Desktop.Converters;

/// <summary>
/// 根据连接和选中状态返回border颜色的MultiValueConverter
/// 已连接：绿色，已选中：蓝色，其他：灰色
/// </summary>
public class ConnectedBorderMultiConverter : IMultiValueConverter
{
    /// <summary>
    /// Expects values[0] as connected and values[1] as selected; fewer than two values give the
    /// idle grey.
    /// </summary>
    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo? culture)
    {
        if (values == null || values.Count < 2)
        {
            return new SolidColorBrush(Color.Parse("#E0E0E0")); // default grey
        }
        
        // values[0] = isConnected, values[1] = isSelected
        bool isConnected = false;
        bool isSelected = false;
        // Non-bool values, including unset bindings, count as false.
        if (values[0] is bool connected) isConnected = connected;
        if (values[1] is bool selected) isSelected = selected;
        
        // Connected takes precedence, so both flags true shows green, not blue.
        if (isConnected)
        {
            return new SolidColorBrush(Color.Parse("#4CAF50")); // green
        }
        else if (isSelected)
        {
            return new SolidColorBrush(Color.Parse("#2196F3")); // blue
        }
        else
        {
            return new SolidColorBrush(Color.Parse("#E0E0E0")); // grey
        }
    }

    /// <summary>
    /// One-way only; binding this in two-way mode throws.
    /// </summary>
    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo? culture)
    {
        throw new NotSupportedException();
    }
}
