/*
 * Registration window that gives its view model a reference to itself and ends the whole process
 * once closed.
 */
using System;
using Avalonia.Controls;
using ZenraTix.ViewModels;

namespace ZenraTix;

public partial class RegisterWindow : SukiUI.Controls.SukiWindow
{
    public RegisterWindow()
    {
        InitializeComponent();

        DataContext = new RegisterWindowViewModel(this);
        // 窗口关闭事件，用于结束应用程序
        this.Closed += OnClosed;
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        this.Close();
        // Exit code 0 ends the process even if other windows remain open.
        Environment.Exit(0);
    }
}
