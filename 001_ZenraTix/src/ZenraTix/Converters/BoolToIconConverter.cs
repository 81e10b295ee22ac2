/*
 * Maps a bool binding value to one of two Material icon kinds. The holder class keeps ready-made
 * pairs for animation, window lock, visibility and checkbox toggles, and in each pair the first
 * icon is the one shown for true.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;
using Material.Icons;

namespace ZenraTix.Converters
{

    public static class BoolToIconConverters
    {
        public static readonly BoolToIconConverter Animation =
            new BoolToIconConverter(MaterialIconKind.MotionPlay, MaterialIconKind.MotionPauseOutline);

        public static readonly BoolToIconConverter WindowLock =
            new BoolToIconConverter(MaterialIconKind.Lock, MaterialIconKind.LockOpenVariant);

        /// <summary>
        /// True gives EyeOff here, so a true value shows the hidden icon.
        /// </summary>
        public static readonly BoolToIconConverter Visibility =
            new BoolToIconConverter(MaterialIconKind.EyeOff, MaterialIconKind.Eye);

        public static readonly BoolToIconConverter Simple =
            new BoolToIconConverter(MaterialIconKind.CheckboxMarkedOutline, MaterialIconKind.CheckboxBlank);

    }
    public class BoolToIconConverter : IValueConverter
    {
        MaterialIconKind TrueIcon;
        MaterialIconKind FalseIcon;
        public BoolToIconConverter(MaterialIconKind trueIcon, MaterialIconKind falseIcon)
        {
            TrueIcon = trueIcon;
            FalseIcon = falseIcon;
        }

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Null or any non-bool value yields null, so the bound icon stays empty instead of the
            // binding throwing.
            if (value is not bool isTrue)
                return null;
            return isTrue ? TrueIcon : FalseIcon;
        }
        /// <summary>
        /// The converter works one way only, so binding back throws.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();

    }
}
