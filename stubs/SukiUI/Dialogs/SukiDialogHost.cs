// Stand-in for SukiUI's SukiDialogHost, written from ZenraTix's callers: placed in
// SukiWindow.Hosts with Manager bound to a view model's ISukiDialogManager, it dims the window
// and shows the manager's active dialog in the middle.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;

namespace SukiUI.Dialogs;

public class SukiDialogHost : ContentControl
{
    public static readonly StyledProperty<ISukiDialogManager?> ManagerProperty =
        AvaloniaProperty.Register<SukiDialogHost, ISukiDialogManager?>(nameof(Manager));

    public ISukiDialogManager? Manager
    {
        get => GetValue(ManagerProperty);
        set => SetValue(ManagerProperty, value);
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        if (e.NameScope.Find<Control>("PART_Backdrop") is { } backdrop)
            backdrop.PointerPressed += OnBackdropPressed;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property != ManagerProperty)
            return;
        if (change.OldValue is ISukiDialogManager oldManager)
            oldManager.ActiveDialogChanged -= OnActiveDialogChanged;
        if (change.NewValue is ISukiDialogManager newManager)
            newManager.ActiveDialogChanged += OnActiveDialogChanged;
        Content = Manager?.ActiveDialog;
    }

    private void OnActiveDialogChanged(object? sender, System.EventArgs e)
    {
        if (ReferenceEquals(sender, Manager))
            Content = Manager?.ActiveDialog;
    }

    private void OnBackdropPressed(object? sender, PointerPressedEventArgs e)
    {
        if (Content is ISukiDialog { CanDismissWithBackgroundClick: true } dialog)
        {
            e.Handled = true;
            dialog.Dismiss();
        }
    }
}
