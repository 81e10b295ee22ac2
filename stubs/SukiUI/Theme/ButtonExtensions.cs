// Stand-in for SukiUI's ButtonExtensions, written from ZenraTix's callers: ShowProgress="True"
// lays a running progress bar over the button and stops it taking clicks.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;

namespace SukiUI.Theme;

public static class ButtonExtensions
{
    public static readonly AttachedProperty<bool> ShowProgressProperty =
        AvaloniaProperty.RegisterAttached<Button, bool>("ShowProgress", typeof(ButtonExtensions));

    static ButtonExtensions()
    {
        ShowProgressProperty.Changed.AddClassHandler<Button>((button, _) => Update(button));
    }

    public static bool GetShowProgress(Button button) => button.GetValue(ShowProgressProperty);

    public static void SetShowProgress(Button button, bool value) => button.SetValue(ShowProgressProperty, value);

    private static void Update(Button button)
    {
        var show = GetShowProgress(button);
        button.IsHitTestVisible = !show;
        AdornerLayer.SetAdorner(button, show
            ? new ProgressBar
            {
                IsIndeterminate = true,
                MinHeight = 0,
                Height = 3,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(6, 0, 6, 2),
                IsHitTestVisible = false,
            }
            : null);
    }
}
