using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using ZenraTix.Models;

namespace ZenraTix.TransControls.Browser;

/// <summary>
/// 普通网页（欢迎页、会员商城、订单列表）的浏览器视图，内含 Webview2Host
/// </summary>
public class BaseWebView : UserControl, IDisposable
{
    private readonly Webview2Host _webview;
    private readonly TextBox _addressTextBox;
    private bool _disposed;

    /// <summary>
    /// 页面标题变化
    /// </summary>
    public event EventHandler<string>? TitleChanged;

    public BaseWebView(string url)
    {
        // 测试版显示地址栏和调试按钮
        var isTest = QiUtil.getAppIsTest();
        _addressTextBox = new TextBox
        {
            Height = 40,
            Margin = new Thickness(5),
            VerticalAlignment = VerticalAlignment.Center
        };
        _addressTextBox.KeyDown += OnAddressTextBoxKeyDown;

        var devToolsButton = new Button
        {
            Content = "打开调试",
            Height = 32,
            FontSize = 12,
            Margin = new Thickness(5),
            VerticalAlignment = VerticalAlignment.Center
        };
        devToolsButton.Click += (_, _) => _webview?.OpenDevTools();
        Grid.SetColumn(devToolsButton, 1);

        var addressBar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,100"),
            IsVisible = isTest
        };
        addressBar.Children.Add(_addressTextBox);
        addressBar.Children.Add(devToolsButton);
        DockPanel.SetDock(addressBar, Dock.Top);

        _webview = new Webview2Host(url, this);
        var panel = new DockPanel();
        panel.Children.Add(addressBar);
        panel.Children.Add(_webview);
        Content = panel;
    }

    private void OnAddressTextBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && !string.IsNullOrWhiteSpace(_addressTextBox.Text))
        {
            _webview.Navigate(_addressTextBox.Text);
        }
    }

    public void setAddressTextboxUrl(string url)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => setAddressTextboxUrl(url));
            return;
        }
        _addressTextBox.Text = url;
    }

    public void RaiseTitleChanged(string title)
    {
        TitleChanged?.Invoke(this, title);
    }

    public void SetNativeVisibility(bool isVisible)
    {
        _webview.SetNativeVisibility(isVisible);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _webview.Dispose();
    }
}
