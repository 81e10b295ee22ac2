// Stand-in for SukiUI's NumericUpDownExtensions, written from ZenraTix's callers: Unit shows
// a unit text (such as "%") inside the box, right of the number.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace SukiUI.Theme;

public static class NumericUpDownExtensions
{
    public static readonly AttachedProperty<string?> UnitProperty =
        AvaloniaProperty.RegisterAttached<NumericUpDown, string?>("Unit", typeof(NumericUpDownExtensions));

    static NumericUpDownExtensions()
    {
        UnitProperty.Changed.AddClassHandler<NumericUpDown>((box, _) =>
        {
            var unit = GetUnit(box);
            box.InnerRightContent = string.IsNullOrEmpty(unit)
                ? null
                : new TextBlock { Text = unit, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 8, 0), Opacity = 0.7 };
        });
    }

    public static string? GetUnit(NumericUpDown box) => box.GetValue(UnitProperty);

    public static void SetUnit(NumericUpDown box, string? value) => box.SetValue(UnitProperty, value);
}
