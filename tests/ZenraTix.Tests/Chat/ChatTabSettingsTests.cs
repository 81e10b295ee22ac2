using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Microsoft.Web.WebView2.Core;
using ZenraTix.Models;
using ZenraTix.Models.ChatSet;
using ZenraTix.Models.Data;
using ZenraTix.Models.SingBox;
using ZenraTix.TransControls.Chat;
using ZenraTix.TransControls.Message;
using static ZenraTix.Tests.Chat.ChatGroupKit;
using static ZenraTix.Tests.TestUi;

namespace ZenraTix.Tests.Chat;

/// <summary>A tab's settings pane (switches, default languages and colours, interface refresh, per-app proxy).</summary>
public class ChatTabSettingsTests
{
    private static async Task<(MainWindow Main, ChatView View, ChatViewModel Vm, CoreWebView2 Browser)> WhatsAppTabAsync()
    {
        var main = await NewUserMainAsync();
        await ChatGroupTests.AddAppAsync(main, "whatsapp");
        var view = GroupVm(main, 1).GetAllChatTabs()[0].viewRef!;
        var browser = await BrowserAsync(view);
        var vm = (ChatViewModel)view.DataContext!;
        await Until(() => vm.getAccountId() != "" && vm.PlatformItems.Count > 0);
        return (main, view, vm, browser);
    }

    /// <summary>Shows the message box the command opens, closes it, and returns its text.</summary>
    private static async Task<string> CloseMessageBoxAsync(MainWindow main)
    {
        var box = await OwnedWindowAsync<TrMessageBoxWindow>(main);
        var text = ((TrMessageBoxViewModel)box.DataContext!).BoxMessage;
        box.Close();
        return text;
    }

    [AvaloniaFact]
    public async Task TabSwitchesAreSavedAndThePageReadsThemBack()
    {
        var (main, _, vm, browser) = await WhatsAppTabAsync();
        // each switch as its ToggleSwitch sets it and runs its command
        vm.IsTransOpen = false;
        vm.TransOpenChangeEventCommand.Execute(null);
        vm.IsGroupTransOpen = true;
        vm.GroupOpenChangeEventCommand.Execute(true);
        vm.IsCommentOpen = true;
        vm.CommentOpenChangeEventCommand.Execute(true);
        vm.TranslateArchived = true;
        vm.ArchiveTranslationChangeEventCommand.Execute(null);
        vm.NotifyArchived = true;
        vm.ArchiveNotificationChangeEventCommand.Execute(null);

        var saved = new ChatSetHelper().getChatSetInfo(vm.ChatId).info;
        Assert.Equal((false, true, true, true, true), (saved.chatset_isopen, saved.chatset_isgrouptrans, saved.chatset_iscomment,
            saved.chatset_archive_trans, saved.chatset_archive_notify));
        Assert.Equal(("翻译:关", "群组翻译：开"), (vm.BottomTransInfo, vm.BottomGroupInfo));
        Assert.Contains(browser.ExecutedScripts, script => script.Contains("resetQuaretiaStatus"));
        Assert.Equal(false, await browser.CallHostObjectAsync("QuaretiaObject", "getIsTransOpen"));
        Assert.Equal(true, await browser.CallHostObjectAsync("QuaretiaObject", "getGroupTransStatus"));
        Assert.Equal(true, await browser.CallHostObjectAsync("QuaretiaObject", "getCommentIsOpen"));
        var policy = Newtonsoft.Json.Linq.JObject.Parse((string)(await browser.CallHostObjectAsync("QuaretiaObject", "getArchivePolicy"))!);
        Assert.Equal((true, true), ((bool)policy["translateWhenRead"]!, (bool)policy["notifyWhenRead"]!));
        Close(main);
    }

    [AvaloniaFact]
    public async Task DefaultLanguagesAndColoursAreSetInTheirWindowAndReachThePage()
    {
        var (main, _, vm, browser) = await WhatsAppTabAsync();
        vm.SetChatPubLangEventCommand.Execute(null);
        var pub = (ChatsetPubViewModel)(await OwnedWindowAsync<ChatsetPubWindow>(main)).DataContext!;
        await Until(() => pub.ChatLangOptions.Count > 0);
        Assert.Equal(ZenraTix.Server.ZenraTixServer.Languages.Count - 1, pub.ChatLangOptions.Count);

        // a language the translation interface does not offer is refused
        pub.SelectedTargetLang = "1999";
        pub.SubmitEventCommand.Execute(null);
        Assert.Equal("当前翻译接口不支持所选语言，请重新选择。", DialogText(pub.DialogManager));
        ConfirmDialog(pub.DialogManager);

        pub.ChatTitle = "WA-Sales";
        pub.SelectedTargetLang = "1024";
        pub.TargetColorVal = Color.Parse("#FF00AA00");
        pub.SubmitEventCommand.Execute(null);
        Assert.Equal("默认聊天语言设置成功!。", DialogText(pub.DialogManager));
        ConfirmDialog(pub.DialogManager);
        await Until(() => vm.TransLangInfo == "中文(简体)-日语" && vm.getTargetLang() == "1024");
        Assert.Equal("rgba(0, 170, 0, 1.00)", await browser.CallHostObjectAsync("QuaretiaObject", "getReceiveTransColor"));
        Assert.Equal("WA-Sales", GroupVm(main, 1).GetAllChatTabs()[0].title);
        Close(main);
    }

    [AvaloniaFact]
    public async Task RefreshTakesTheInterfaceListFromTheServer()
    {
        var (main, _, vm, _) = await WhatsAppTabAsync();
        TestServer.Store.Write(d => d.Users.Single(u => u.Id == new Curruser().getActiveCurrUser()!.curruser_uid).Account!.Platform = "专业翻译");

        var refresh = vm.RefreshPlatEventCommand.ExecuteAsync(null);
        Assert.Equal("翻译接口刷新成功。", await CloseMessageBoxAsync(main));
        await refresh;
        Assert.Equal("专业翻译", Assert.Single(vm.PlatformItems).Text);
        Close(main);
    }

    [AvaloniaFact]
    public async Task ProxyIsSavedAndItsFailedStartStillLoadsThePage()
    {
        var (main, view, vm, browser) = await WhatsAppTabAsync();
        vm.IsProxy = true;
        vm.ProxyType = "socks5";
        vm.ProxyHost = "127.0.0.1";
        vm.ProxyPort = "70000";
        var commit = vm.CommitProxySettingsAsync();
        Assert.Equal("代理端口号必须是 1-65535 之间的数字。", await CloseMessageBoxAsync(main));
        await commit;
        Assert.False(new ChatSetHelper().getChatSetInfo(vm.ChatId).info.chatset_isproxy);

        vm.ProxyPort = "1080";
        await vm.CommitProxySettingsAsync();
        var saved = new ChatSetHelper().getChatSetInfo(vm.ChatId).info;
        Assert.Equal((true, "socks5", "127.0.0.1", "1080"), (saved.chatset_isproxy, saved.chatset_proxytype, saved.chatset_proxyhost, saved.chatset_proxyport));

        // the browser restarts with the proxy: sing-box gets its config, is not installed here, and the page loads anyway
        var reloaded = await BrowserAsync(view);
        Assert.NotSame(browser, reloaded);
        Assert.Equal("https://web.whatsapp.com/", reloaded.Source);
        var config = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(SingBoxService.GetConfigFilePath(vm.ChatId)));
        var outbound = config["outbounds"]![0]!;
        Assert.Equal(("socks", "127.0.0.1", 1080), ((string)outbound["type"]!, (string)outbound["server"]!, (int)outbound["server_port"]!));
        Assert.Equal("独立代理：关", vm.BottomProxyInfo);
        Close(main);
    }
}
