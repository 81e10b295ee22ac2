/*
 * Turns a XAML fragment string from a binding into a live Grid. It wraps the fragment with
 * XamlData.InsertIntoGridControl and parses the result at runtime. Null, non-string or blank input
 * gives null, and so does any parse failure.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;

namespace ZenraTix.Converters
{
    public sealed class StringToControlConverter : IValueConverter
    {
        public static readonly StringToControlConverter Instance = new();

        public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var xmlString = value as string;
            if (xmlString == null) return null;

            if (string.IsNullOrWhiteSpace(xmlString))
            {
                return null;
            }

            string s = ZenraTix.Utilities.XamlData.InsertIntoGridControl(xmlString);

            try
            {
                // Every exception from the runtime loader is caught, so malformed markup leaves
                // the binding null instead of crashing the view.
                var control = AvaloniaRuntimeXamlLoader.Parse<Grid>(s);
                return control;
            }
            catch
            {
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }


}
