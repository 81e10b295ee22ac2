using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SukiUI.Controls;
using ZenraTix.Models.Api.Member;
using ZenraTix.Models.ChatSet;
using ZenraTix.Models.ChatViewUtil;
using ZenraTix.TransControls.Chat;
using ZenraTix.ViewModels;

namespace ZenraTix.Tests.Leads;

/// <summary>The program as a signed-in user has it open: the main window, chat tabs added to the first group,
/// and the page's side of a tab's host object (QuaretiaObject), called as the page script calls it.</summary>
internal static class AppKit
{
    private static readonly List<Window> Opened = [];

    static AppKit() => Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => Opened.Add(window));

    /// <summary>Windows opened since the test run started that are still open, of the given type.</summary>
    public static List<T> OpenWindows<T>() where T : Window => Opened.OfType<T>().Where(w => w.IsVisible).ToList();

    public static async Task Pump(int ms)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < end)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    /// <summary>The main window as the login window opens it, once its chat groups are built.</summary>
    public static async Task<MainWindow> OpenMainWindowAsync()
    {
        var window = new MainWindow();
        window.Show();
        await TestUi.Until(() => Groups(window).Any());
        return window;
    }

    /// <summary>A sub-account (password abc123) of main account <paramref name="mainId"/>, added through the client's MemberApi.</summary>
    public static async Task<string> NewChildAsync(string mainId)
    {
        var name = "c" + Guid.NewGuid().ToString("N")[..9];
        Assert.True((await new MemberApi().saveSubUserInfo(new SaveSubMemberInfoClientRequest
        {
            user_parentid = mainId, user_name = name, user_password = "abc123", user_status = 1,
        })).result);
        return name;
    }

    public static void Close(MainWindow window)
    {
        window.ConfirmExit();
        window.Close();
        Dispatcher.UIThread.RunJobs();
    }

    public static MainWindowViewModel ViewModel(MainWindow window) => (MainWindowViewModel)window.DataContext!;

    private static IEnumerable<SukiSideMenuItem> Groups(MainWindow window) =>
        window.FindControl<SukiSideMenu>("QuaretiaLeftMenu")!.GetLogicalChildren().OfType<SukiSideMenuItem>()
            .Where(item => item.PageContent is ChatGroupView);

    /// <summary>Adds an app of <paramref name="chatType"/> to the first group (as 添加应用 does), opens the group and
    /// gives the tab's view model and the host object its page talks to.</summary>
    public static async Task<(ChatViewModel Chat, ChatCallbackFunc Page)> AddChatTabAsync(MainWindow window, string chatType)
    {
        var item = Groups(window).First();
        var group = (ChatGroupViewModel)((ChatGroupView)item.PageContent!).DataContext!;
        var saved = new ChatSetHelper().saveChatSetInfo(new ChatSetAddObj
        {
            GroupId = long.Parse(group.GroupId), ChatType = chatType, IsOpenTrans = true, SelfLang = "1011", TargetLang = "1021",
        });
        Assert.True(saved.result, saved.message);
        ViewModel(window).ReBuildGroupPanel(group.GroupId);
        window.FindControl<SukiSideMenu>("QuaretiaLeftMenu")!.SelectedItem = item;
        var view = await TestUi.Until(() => group.GetAllChatTabs().LastOrDefault(tab => tab.chatType == chatType).viewRef);
        var chat = (ChatViewModel)view!.DataContext!;
        group.ActivateChatTab(chat.ChatId);
        await Pump(300);
        return (chat, new ChatCallbackFunc(chat.ChatId, chat));
    }

    public static T Find<T>(Control root, string name) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().First(control => control.Name == name);

    /// <summary>The named control once the (asynchronously built) view has it.</summary>
    public static Task<T> FindAsync<T>(Control root, string name) where T : Control =>
        TestUi.Until(() => root.GetLogicalDescendants().OfType<T>().FirstOrDefault(control => control.Name == name));

    public static Button Button(Control root, string text) =>
        root.GetLogicalDescendants().OfType<Button>().First(button => button.Content as string == text);

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
}
