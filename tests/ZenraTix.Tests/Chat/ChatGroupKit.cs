using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.Web.WebView2.Core;
using SukiUI.Controls;
using SukiUI.Dialogs;
using ZenraTix.Models.Trans;
using ZenraTix.TransControls.Chat;
using ZenraTix.ViewModels;
using static ZenraTix.Tests.TestUi;

namespace ZenraTix.Tests.Chat;

/// <summary>The main window as a user reaches it (log in, open), and the clicks a user makes on it.</summary>
internal static class ChatGroupKit
{
    /// <summary>Logs in as LoginWindowViewModel does (active user, language session, translation interfaces) and opens the main window.</summary>
    public static async Task<MainWindow> LoginAndOpenMainAsync(string name, string password)
    {
        await TestServer.LoginAsync(name, password);
        PlatformHelper.BeginLanguageSession();
        await new PlatformHelper().resetPlatformList(false);
        var main = new MainWindow();
        main.Show();
        await Until(() => Group(main, 1).PageContent is ChatGroupView);
        return main;
    }

    public static async Task<MainWindow> NewUserMainAsync()
    {
        var (name, password, _) = TestServer.NewMainAccount();
        return await LoginAndOpenMainAsync(name, password);
    }

    public static void Close(MainWindow main)
    {
        main.ConfirmExit();
        main.Close();
    }

    /// <summary>The left-menu entry of chat group number inx (1-based).</summary>
    public static SukiSideMenuItem Group(MainWindow main, int inx) =>
        main.FindControl<SukiSideMenu>("QuaretiaLeftMenu")!.Items.OfType<SukiSideMenuItem>()
            .Where(item => item.Tag is string).ElementAt(inx - 1);

    public static ChatGroupViewModel GroupVm(MainWindow main, int inx) =>
        (ChatGroupViewModel)((ChatGroupView)Group(main, inx).PageContent!).DataContext!;

    /// <summary>Right-click menu entry of a group, clicked.</summary>
    public static void ClickGroupMenu(MainWindow main, int inx, string header) =>
        Click(Group(main, inx).ContextMenu!.Items.OfType<MenuItem>().Single(item => (string?)item.Header == header));

    public static void Click(MenuItem item) => item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static async Task<T> OwnedWindowAsync<T>(Window owner) where T : Window
    {
        await Until(() => owner.OwnedWindows.OfType<T>().Any(window => window.IsVisible));
        return owner.OwnedWindows.OfType<T>().Last(window => window.IsVisible);
    }

    public static string DialogText(ISukiDialogManager manager) => (string)((SukiDialog)manager.ActiveDialog!).Content!;

    /// <summary>Clicks the dialog's first action button ("确定").</summary>
    public static void ConfirmDialog(ISukiDialogManager manager) => Click((Button)((SukiDialog)manager.ActiveDialog!).ActionButtons[0]);

    public static ChatView TabView(ChatGroupViewModel group, string title) =>
        group.GetAllChatTabs().Single(tab => tab.title == title).viewRef!;

    /// <summary>The tab's browser, started (see <see cref="TestUi.StartBrowserAsync"/>) and done with its first navigation.</summary>
    public static async Task<CoreWebView2> BrowserAsync(ChatView view)
    {
        var browser = await StartBrowserAsync(view);
        await Until(() => browser.Navigations.Count > 0);
        await browser.WhenNavigatedAsync();
        return browser;
    }
}
