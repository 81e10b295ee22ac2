/*
 * Builds a welcome page URL from the current line and the active user's uid and token, and embeds
 * it as a web view in the WelComePanel.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using ZenraTix.Models;
using ZenraTix.Models.Data;
using ZenraTix.TransControls.Browser;

namespace ZenraTix.TransControls.Welcome;

public partial class WelcomeView : UserControl
{
    private Curruser _currUser;

    public WelcomeView()
    {
        InitializeComponent();

        var welComePanel = this.FindControl<DockPanel>("WelComePanel");
        // If the panel is missing, no page is loaded.
        if (welComePanel != null)
        {
            var token = getCurrUser().getActiveCurrUser().curruser_token;
            var uid = getCurrUser().getActiveCurrUser().curruser_uid;
            var welUrl = QiUtil.getClientWebUrl() + "memclient/welcome.php?line=" + getCurrLine().getLine()
                         + "&uid="
                         + uid + "&token=" + token;
            var welPage = new BaseWebView(welUrl);
            welComePanel.Children.Add(welPage);
        }
    }


    private Curruser getCurrUser()
    {
        // Created on first use and reused afterwards, so both calls in the constructor read the
        // same instance.
        return _currUser ??= new Curruser();
    }

    private CurrLine _currLine;

    private CurrLine getCurrLine()
    {
        return _currLine ??= new CurrLine();
    }
}
