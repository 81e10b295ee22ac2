/*
 * Shows the member order list web page inside this control. If the MemberOrderPanel dock panel is
 * found, the constructor builds a URL from the client web base, memclient/orderlist.php, the
 * current line, and the active user's uid and token. It then adds a BaseWebView for that URL.
 * Curruser and CurrLine are created on first use and cached in fields.
 */
using Avalonia.Controls;
using ZenraTix.Models;
using ZenraTix.TransControls.Browser;
using ZenraTix.Models.Data;

namespace ZenraTix.TransControls.Account;

public partial class MemberOrderView : UserControl
{
    private Curruser? _currUser;
    private CurrLine? _currLine;

    public MemberOrderView()
    {
        InitializeComponent();

        var memberOrderPanel = this.FindControl<Avalonia.Controls.DockPanel>("MemberOrderPanel");
        // Without the named panel, no page is loaded.
        if (memberOrderPanel != null)
        {
            string token = getCurrUser().getActiveCurrUser().curruser_token!;
            string uid = getCurrUser().getActiveCurrUser().curruser_uid!;
            BaseWebView webView = new BaseWebView(QiUtil.getClientWebUrl() + "memclient/orderlist.php?line=" + getCurrLine().getLine() + "&uid=" + uid + "&token=" + token);
            memberOrderPanel.Children.Add(webView);
        }
    }

    private Curruser getCurrUser()
    {
        if (_currUser == null)
        {
            _currUser = new Curruser();
        }
        return _currUser;
    }

    private CurrLine getCurrLine()
    {
        if (_currLine == null)
        {
            _currLine = new CurrLine();
        }
        return _currLine;
    }
}
