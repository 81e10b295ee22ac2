/*
 * Links a radio button's checked state to one shared value. The button is checked when the bound
 * value equals the parameter's ChatValue, and checking it writes that ChatValue back.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using ZenraTix.TransControls.Chat;

namespace ZenraTix.TransControls.Util;

internal class TagToIsCheckedConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (parameter is ChatRadioItemInfo chRadio)
        {
            return Equals(value, chRadio.ChatValue);
        }
        return false;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool b && b && parameter is ChatRadioItemInfo chRadio)
        {
            return chRadio.ChatValue;
        }

        // Unchecking returns DoNothing, so the button losing the selection does not overwrite the
        // value just written by the newly checked one.
        return BindingOperations.DoNothing;
    }
}
