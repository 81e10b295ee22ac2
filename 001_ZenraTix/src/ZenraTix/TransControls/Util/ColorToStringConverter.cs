/*
 * Two-way binding converter between an Avalonia Color and its text form. Any non-Color input shows
 * as opaque white, and text that cannot be parsed gives UnsetValue.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace ZenraTix.TransControls.Util;

internal class ColorToStringConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is Color c)
            return c.ToString();
        return "#FFFFFFFF";
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string s)
        {
            try
            {
                // Parse errors are caught so that bad input does not throw into the binding.
                return Color.Parse(s);
            }
            catch
            {
                return AvaloniaProperty.UnsetValue;
            }
        }

        return AvaloniaProperty.UnsetValue;
    }
}
