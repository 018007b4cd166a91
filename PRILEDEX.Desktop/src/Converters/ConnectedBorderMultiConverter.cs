using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PRILEDEX.Desktop.Converters;

/// <summary>
/// 根据连接状态返回border颜色的MultiValueConverter
/// 已连接：绿色，连接中：蓝色，未连接：灰色
/// </summary>
public class ConnectedBorderMultiConverter : IMultiValueConverter
{
    /// <summary>
    /// Expects values[0] as connected and values[1] as connecting; fewer than two values give the
    /// idle grey.
    /// </summary>
    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo? culture)
    {
        if (values == null || values.Count < 2)
        {
            return new SolidColorBrush(Color.Parse("#E0E0E0")); // default grey
        }
        
        // values[0] = isConnected, values[1] = isConnecting
        bool isConnected = false;
        bool isConnecting = false;
        // Non-bool values, including unset bindings, count as false.
        if (values[0] is bool connected) isConnected = connected;
        if (values[1] is bool connecting) isConnecting = connecting;
        
        // Connected takes precedence, so both flags true shows green, not blue.
        if (isConnected)
        {
            return new SolidColorBrush(Color.Parse("#4CAF50")); // green
        }
        else if (isConnecting)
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
