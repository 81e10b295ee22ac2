// Stand-in for SukiUI's SukiWindow, written from ZenraTix's callers: a Window that draws its
// own title bar (logo, title, the caller's right-hand controls, pin/full-screen/minimize/
// maximize/close) and lays its Hosts (dialog and toast hosts) over the content.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.VisualTree;

namespace SukiUI.Controls;

public class SukiWindow : Window
{
    public static readonly StyledProperty<object?> LogoContentProperty =
        AvaloniaProperty.Register<SukiWindow, object?>(nameof(LogoContent));

    public static readonly DirectProperty<SukiWindow, Avalonia.Controls.Controls> HostsProperty =
        AvaloniaProperty.RegisterDirect<SukiWindow, Avalonia.Controls.Controls>(nameof(Hosts), w => w.Hosts);

    public static readonly DirectProperty<SukiWindow, Avalonia.Controls.Controls> RightWindowTitleBarControlsProperty =
        AvaloniaProperty.RegisterDirect<SukiWindow, Avalonia.Controls.Controls>(
            nameof(RightWindowTitleBarControls), w => w.RightWindowTitleBarControls);

    public static readonly StyledProperty<bool> CanMoveProperty =
        AvaloniaProperty.Register<SukiWindow, bool>(nameof(CanMove), true);

    public static readonly StyledProperty<bool> CanPinProperty =
        AvaloniaProperty.Register<SukiWindow, bool>(nameof(CanPin));

    public static readonly StyledProperty<bool> CanFullScreenProperty =
        AvaloniaProperty.Register<SukiWindow, bool>(nameof(CanFullScreen));

    public static readonly StyledProperty<bool> IsMenuVisibleProperty =
        AvaloniaProperty.Register<SukiWindow, bool>(nameof(IsMenuVisible));

    public static readonly StyledProperty<bool> IsTitleBarVisibleProperty =
        AvaloniaProperty.Register<SukiWindow, bool>(nameof(IsTitleBarVisible), true);

    public static readonly StyledProperty<bool> ShowBottomBorderProperty =
        AvaloniaProperty.Register<SukiWindow, bool>(nameof(ShowBottomBorder));

    public static readonly StyledProperty<bool> ShowTitlebarBackgroundProperty =
        AvaloniaProperty.Register<SukiWindow, bool>(nameof(ShowTitlebarBackground), true);

    public static readonly StyledProperty<bool> ShowIconProperty =
        AvaloniaProperty.Register<SukiWindow, bool>(nameof(ShowIcon), true);

    public static readonly StyledProperty<bool> ShowMinimizeButtonProperty =
        AvaloniaProperty.Register<SukiWindow, bool>(nameof(ShowMinimizeButton), true);

    public static readonly StyledProperty<bool> ShowMaximizeButtonProperty =
        AvaloniaProperty.Register<SukiWindow, bool>(nameof(ShowMaximizeButton), true);

    static SukiWindow()
    {
        // The window draws its own title bar; the system keeps only the (resizable) border.
        WindowDecorationsProperty.OverrideDefaultValue<SukiWindow>(WindowDecorations.BorderOnly);
    }

    // Windows derived from SukiWindow (LoginWindow, MainWindow...) take SukiWindow's template.
    protected override System.Type StyleKeyOverride => typeof(SukiWindow);

    /// <summary>Shown at the left of the title bar.</summary>
    public object? LogoContent
    {
        get => GetValue(LogoContentProperty);
        set => SetValue(LogoContentProperty, value);
    }

    /// <summary>Controls laid over the window content, such as SukiDialogHost and SukiToastHost.</summary>
    public Avalonia.Controls.Controls Hosts { get; } = new();

    /// <summary>Controls shown in the title bar, left of the window buttons.</summary>
    public Avalonia.Controls.Controls RightWindowTitleBarControls { get; } = new();

    /// <summary>Whether dragging the title bar moves the window.</summary>
    public bool CanMove
    {
        get => GetValue(CanMoveProperty);
        set => SetValue(CanMoveProperty, value);
    }

    /// <summary>Shows a title-bar button that keeps the window on top.</summary>
    public bool CanPin
    {
        get => GetValue(CanPinProperty);
        set => SetValue(CanPinProperty, value);
    }

    /// <summary>Shows a title-bar button that switches full screen.</summary>
    public bool CanFullScreen
    {
        get => GetValue(CanFullScreenProperty);
        set => SetValue(CanFullScreenProperty, value);
    }

    /// <summary>The stand-in has no title-bar menu; the callers only ever turn it off.</summary>
    public bool IsMenuVisible
    {
        get => GetValue(IsMenuVisibleProperty);
        set => SetValue(IsMenuVisibleProperty, value);
    }

    public bool IsTitleBarVisible
    {
        get => GetValue(IsTitleBarVisibleProperty);
        set => SetValue(IsTitleBarVisibleProperty, value);
    }

    /// <summary>Draws a line under the title bar.</summary>
    public bool ShowBottomBorder
    {
        get => GetValue(ShowBottomBorderProperty);
        set => SetValue(ShowBottomBorderProperty, value);
    }

    public bool ShowTitlebarBackground
    {
        get => GetValue(ShowTitlebarBackgroundProperty);
        set => SetValue(ShowTitlebarBackgroundProperty, value);
    }

    /// <summary>Shows LogoContent in the title bar.</summary>
    public bool ShowIcon
    {
        get => GetValue(ShowIconProperty);
        set => SetValue(ShowIconProperty, value);
    }

    public bool ShowMinimizeButton
    {
        get => GetValue(ShowMinimizeButtonProperty);
        set => SetValue(ShowMinimizeButtonProperty, value);
    }

    public bool ShowMaximizeButton
    {
        get => GetValue(ShowMaximizeButtonProperty);
        set => SetValue(ShowMaximizeButtonProperty, value);
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        if (e.NameScope.Find<Control>("PART_TitleBar") is { } titleBar)
        {
            titleBar.PointerPressed += OnTitleBarPointerPressed;
            titleBar.DoubleTapped += (_, args) =>
            {
                if ((args.Source as Visual)?.FindAncestorOfType<Button>(includeSelf: true) is null)
                    ToggleMaximized();
            };
        }
        OnClick(e, "PART_PinButton", () => Topmost = !Topmost);
        OnClick(e, "PART_FullScreenButton", () =>
            WindowState = WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen);
        OnClick(e, "PART_MinimizeButton", () => WindowState = WindowState.Minimized);
        OnClick(e, "PART_MaximizeButton", ToggleMaximized);
        OnClick(e, "PART_CloseButton", Close);
    }

    private static void OnClick(TemplateAppliedEventArgs e, string name, System.Action action)
    {
        if (e.NameScope.Find<Button>(name) is { } button)
            button.Click += (_, args) => { args.Handled = true; action(); };
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (CanMove && e.ClickCount == 1 && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            && WindowState != WindowState.FullScreen)
            BeginMoveDrag(e);
    }

    private void ToggleMaximized()
    {
        if (!CanMaximize || !CanResize)
            return;
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }
}
