using Avalonia.Controls;
using Avalonia.VisualTree;
using Microsoft.Web.WebView2.Core;
using SukiUI.Toasts;
using ZenraTix.Models.ChatSet;
using ZenraTix.Models.ChatViewUtil;
using ZenraTix.TransControls.Chat;
using ZenraTix.ViewModels;

namespace ZenraTix.Tests.Translation;

/// <summary>A chat tab opened as the program opens it: a logged-in account adds an app to its first group
/// (as AddGroupChatViewModel saves it) and the group view builds the tab, whose browser navigates.</summary>
internal sealed record ChatTab(Window Window, ChatView View, ChatViewModel ViewModel, CoreWebView2 Browser, string ChatId)
{
    private static Window? s_lastWindow;

    public static async Task<ChatTab> OpenAsync(string chatType = "whatsapp", Action<CoreWebView2>? page = null)
    {
        s_lastWindow?.Close();
        var (name, password, _) = TestServer.NewMainAccount();
        await TestServer.LoginAsync(name, password);
        var helper = new ChatSetHelper();
        var group = helper.getChatsetGroupList().items[0];
        var accountId = ServerAccountId(name);
        Assert.True(helper.saveChatSetInfo(new ChatSetAddObj
        {
            GroupId = long.Parse(group.chatsetgroup_id), ChatType = chatType, Platform = accountId, IsOpenTrans = true,
            SelfLang = "1011", SelfColor = "#FF0000", TargetLang = "1021", TargetColor = "#0000FF",
        }).result);
        var chatId = helper.getGroupChatsetList(long.Parse(group.chatsetgroup_id)).Single().chatset_id;

        var groupView = new ChatGroupView(new LeftMenuItem { GroupId = group.chatsetgroup_id, ItemName = group.chatsetgroup_title },
            new SukiToastManager(), false);
        var window = new Window { Width = 1200, Height = 800, Content = groupView };
        window.Show();
        window.Activate();
        s_lastWindow = window;
        var browser = await TestUi.StartBrowserAsync(window, page);
        await TestUi.Until(() => browser.Source.StartsWith("https://", StringComparison.Ordinal));
        await browser.WhenNavigatedAsync();
        var view = window.GetVisualDescendants().OfType<ChatView>().Single();
        var vm = (ChatViewModel)view.DataContext!;
        await TestUi.Until(() => vm.getPlatform() != "" && vm.getAccountId() != "" && vm.getSelfLang() != "");
        return new ChatTab(window, view, vm, browser, chatId);
    }

    /// <summary>The texts the client handed to the page to send (PreparedReplyScriptContract.Start).</summary>
    public List<string> SentToPage() => Browser.ExecutedScripts
        .Select(s => System.Text.RegularExpressions.Regex.Match(s, "const text = (\"[^\n]*\");"))
        .Where(m => m.Success && m.Value.Length > 0)
        .Select(m => System.Text.Json.JsonSerializer.Deserialize<string>(m.Groups[1].Value)!)
        .ToList();

    public static string ServerAccountId(string userName) => TestServer.Store.FindUser(userName)!.Account!.AccountId;

    /// <summary>The page calls QuaretiaObject.method(args) as chrome.webview.hostObjects does.</summary>
    public async Task<T?> CallAsync<T>(string method, params object?[] args) =>
        (T?)await Browser.CallHostObjectAsync("QuaretiaObject", method, args);
}
