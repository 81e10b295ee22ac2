/*
 * Hosts a view model that is handed this window, and ends the whole process once the window
 * closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using ZenraTix.ViewModels;

namespace ZenraTix;

public partial class ForgetWindow : SukiUI.Controls.SukiWindow
{
    public ForgetWindow()
    {
        InitializeComponent();
        DataContext = new ForgetWindowViewModel(this);
        Closed += OnClosed;
    }
    private void OnClosed(object sender, EventArgs e)
    {
        Close(); // 手动关闭窗口
        // Exit code 0 ends the process even if other windows remain open.
        Environment.Exit(0);
    }



}
