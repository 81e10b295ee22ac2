/*
 * Turns a bound bool into an integer: true gives 5 and false gives 1, and converting back is not
 * supported.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Globalization;

namespace ZenraTix.TransControls.Chat
{
    internal class ProxyApplyRowConverter : IValueConverter
    {

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is bool)
            {
                bool selected = (bool)value;
                return selected?5:1;
            }
            // A null or non-bool value, such as an unset binding, gets the same 5 as true rather
            // than 1.
            return 5;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
