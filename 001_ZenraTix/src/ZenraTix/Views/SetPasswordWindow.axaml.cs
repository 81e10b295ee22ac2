/*
 * A window that binds a SetPasswordWindowViewModel built from the user id and timestamp, and quits
 * the whole application once closed.
 */
using SukiUI.Controls;
using ZenraTix.ViewModels;

namespace ZenraTix;

public partial class SetPasswordWindow : SukiWindow
{
    /// <summary>
    /// Sets no DataContext and hooks no Closed handler, so closing this instance does not end the
    /// process.
    /// </summary>
    public SetPasswordWindow() => InitializeComponent();

    public SetPasswordWindow(string userId, string timestamp)
    {
        InitializeComponent();
        DataContext = new SetPasswordWindowViewModel(this, userId, timestamp);
        Closed += OnClosed;
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        Close();
        Environment.Exit(0); // 直接退出整个程序
    }
}
