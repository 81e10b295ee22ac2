/*
 * Binding converter for a bool. Convert passes a bool through and maps anything else to false;
 * ConvertBack does the same and also stores the bool in GlobalState.IsChatRightOpen, so a change
 * made in the view updates that shared flag.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace ZenraTix.Models
{
    class IsChatRightOpenConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool)
            {
                return value;
            }
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool)
            {
                bool bvalue = (bool)value;
                GlobalState.IsChatRightOpen = bvalue;
                return bvalue;
            }
            return false;
        }
    }
}
