/*
 * Picks a Border background brush from two bound flags, connected and selected, for an Avalonia
 * multi-binding. A new brush is built on each call, and converting back is not supported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace PRILEDEX.Desktop.Converters;

/// <summary>
/// 根据连接和选中状态计算Border背景颜色的转换器
/// </summary>
public class ConnectedBackgroundMultiConverter : IMultiValueConverter
{
    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo? culture)
    {
        if (values == null || values.Count < 2)
        {
            return new SolidColorBrush(Color.Parse("#F8F8F8"));
        }
        
        // Anything that is not a boxed bool counts as false, including null or an unset binding
        // value. A half-ready binding therefore falls back to the idle colour.
        var isConnected = values[0] as bool? ?? false;
        var isSelected = values[1] as bool? ?? false;
        
        // Connected is checked first, so it wins over selected; the idle colour matches the
        // too-few-values case.
        if (isConnected)
        {
            return new SolidColorBrush(Color.Parse("#E8F5E9")); // light green
        }
        else if (isSelected)
        {
            return new SolidColorBrush(Color.Parse("#E3F2FD")); // BlueLightBrush
        }
        else
        {
            return new SolidColorBrush(Color.Parse("#F8F8F8"));
        }
    }
    
    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo? culture)
    {
        throw new NotSupportedException();
    }
}
