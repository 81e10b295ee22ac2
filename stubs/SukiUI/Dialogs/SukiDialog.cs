// Stand-in for SukiUI's dialog, written from ZenraTix's callers: a card with a title, the
// content (a text, a view or a view model) and a row of action buttons.
using Avalonia;
using Avalonia.Controls;

namespace SukiUI.Dialogs;

public class SukiDialog : ContentControl, ISukiDialog
{
    public static readonly StyledProperty<object?> TitleProperty =
        AvaloniaProperty.Register<SukiDialog, object?>(nameof(Title));

    public static readonly DirectProperty<SukiDialog, Avalonia.Controls.Controls> ActionButtonsProperty =
        AvaloniaProperty.RegisterDirect<SukiDialog, Avalonia.Controls.Controls>(nameof(ActionButtons), d => d.ActionButtons);

    public SukiDialog(ISukiDialogManager manager)
    {
        Manager = manager;
    }

    public ISukiDialogManager Manager { get; }

    public object? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public Avalonia.Controls.Controls ActionButtons { get; } = new();

    public bool CanDismissWithBackgroundClick { get; set; }

    public void Dismiss() => Manager.TryDismissDialog(this);
}
