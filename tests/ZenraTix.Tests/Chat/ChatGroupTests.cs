using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using ZenraTix.Models;
using ZenraTix.Models.ChatSet;
using ZenraTix.TransControls.Chat;
using ZenraTix.TransControls.Message;
using static ZenraTix.Tests.Chat.ChatGroupKit;
using static ZenraTix.Tests.TestUi;

namespace ZenraTix.Tests.Chat;

/// <summary>The chat-group jobs, driven through the main window's group menu as a user does.</summary>
public class ChatGroupTests
{
    /// <summary>添加应用 with the window's defaults (only the app picked), as a user adds it.</summary>
    internal static async Task AddAppAsync(MainWindow main, string chatType, int count = 1)
    {
        ClickGroupMenu(main, 1, "添加应用");
        var window = await OwnedWindowAsync<AddGroupChatWindow>(main);
        var vm = (AddGroupChatViewModel)window.DataContext!;
        await Until(() => vm.Languages.Count > 0);
        // the language boxes show the window's defaults (中文(简体) → 英语)
        Assert.Equal(["中文(简体)", "英语"], window.GetLogicalDescendants().OfType<ComboBox>()
            .Select(combo => (combo.SelectedItem as ComboOption)?.Text).Where(text => text is "中文(简体)" or "英语"));
        vm.SelectAppCommand.Execute(chatType);
        vm.Count = count;
        vm.SubmitEventCommand.Execute(null);
        Assert.Equal("添加成功!", DialogText(vm.DialogManager));
        ConfirmDialog(vm.DialogManager);
    }

    [AvaloniaFact]
    public async Task AddedWhatsAppTelegramAndWebPageAppearAsTabsThatNavigate()
    {
        var main = await NewUserMainAsync();
        await AddAppAsync(main, "whatsapp");
        await AddAppAsync(main, "telegram_k");
        ClickGroupMenu(main, 1, "添加网址");
        var web = await OwnedWindowAsync<AddGroupWebWindow>(main);
        var webVm = (AddGroupWebViewModel)web.DataContext!;
        webVm.ChatName = "Shop";
        webVm.ChatUrl = "https://shop.example/";
        webVm.SubmitEventCommand.Execute(null);
        ConfirmDialog(webVm.DialogManager);

        var group = GroupVm(main, 1);
        Assert.Equal(["whatsapp", "telegram_k", ""], group.GetAllChatTabs().Select(tab => tab.chatType));
        var whatsApp = group.GetAllChatTabs()[0];
        Assert.Equal("https://web.whatsapp.com/", (await BrowserAsync(whatsApp.viewRef!)).Source);
        // the chat's languages are the window's defaults (中文(简体) → 英语)
        var saved = new ChatSetHelper().getChatSetInfo(whatsApp.tabId).info;
        Assert.Equal(("1011", "1021"), (saved.chatset_selflang, saved.chatset_targetlang));

        group.ActivateChatTab(group.GetAllChatTabs()[1].tabId);
        var telegram = await BrowserAsync(group.GetAllChatTabs()[1].viewRef!);
        Assert.Equal("https://web.telegram.org/k/", telegram.Source);
        Assert.True(telegram.TryGetHostObject("QuaretiaObject", out _));
        group.ActivateChatTab(group.GetAllChatTabs()[2].tabId);
        var shop = await BrowserAsync(TabView(group, "Shop"));
        Assert.Equal("https://shop.example/", shop.Source);
        Assert.False(shop.TryGetHostObject("QuaretiaObject", out _));
        Close(main);
    }

    [AvaloniaFact]
    public async Task GroupAndTabAreRenamedFromTheirMenus()
    {
        var main = await NewUserMainAsync();
        await AddAppAsync(main, "whatsapp");

        ClickGroupMenu(main, 1, "分组设置");
        var setGroup = (SetGroupInfoViewModel)(await OwnedWindowAsync<SetGroupInfoWindow>(main)).DataContext!;
        setGroup.GroupTitle = "Sales";
        setGroup.SubmitEventCommand.Execute(null);
        Assert.Equal("分组修改完成。", DialogText(setGroup.DialogManager));
        Assert.Equal("Sales", Group(main, 1).Header);
        Assert.Equal("Sales", new ChatSetHelper().getChatsetGroupList().items[0].chatsetgroup_title);

        var group = GroupVm(main, 1);
        var header = ((ItemsControl)group.ChatTabsContent).Items.OfType<Button>().Single();
        Click(header.ContextMenu!.Items.OfType<MenuItem>().Single(item => (string?)item.Header == "修改名称"));
        var input = await OwnedWindowAsync<TrInputBoxWindow>(main);
        ((TrInputBoxViewModel)input.DataContext!).ChatTitle = "WA-Main";
        Click(input.GetLogicalDescendants().OfType<Button>().Single(button => (string?)button.Content == "确定"));
        await Until(() => group.GetAllChatTabs()[0].title == "WA-Main");
        var chat = (ChatViewModel)group.GetAllChatTabs()[0].viewRef!.DataContext!;
        await Until(() => chat.ChatTitle == "WA-Main");

        // an empty name keeps the old one
        Click(header.ContextMenu!.Items.OfType<MenuItem>().Single(item => (string?)item.Header == "修改名称"));
        input = await OwnedWindowAsync<TrInputBoxWindow>(main);
        ((TrInputBoxViewModel)input.DataContext!).ChatTitle = "  ";
        Click(input.GetLogicalDescendants().OfType<Button>().Single(button => (string?)button.Content == "确定"));
        await Until(() => !input.IsVisible);
        Assert.Equal("WA-Main", new ChatSetHelper().getChatSetTitle(long.Parse(chat.ChatId)));
        Close(main);
    }

    [AvaloniaFact]
    public async Task RemoveAppFromGroupMenuRemovesTheCurrentTabOnceConfirmed()
    {
        var main = await NewUserMainAsync();
        await AddAppAsync(main, "whatsapp");
        await AddAppAsync(main, "telegram_k");
        var group = GroupVm(main, 1);
        var (telegramId, _, _, _) = group.GetAllChatTabs()[1];
        group.ActivateChatTab(telegramId);

        ClickGroupMenu(main, 1, "移除应用");
        ((RemoveGroupChatViewModel)(await OwnedWindowAsync<RemoveGroupChatWindow>(main)).DataContext!).CancelEventCommand.Execute(null);
        await Until(() => !main.OwnedWindows.OfType<RemoveGroupChatWindow>().Any(window => window.IsVisible));
        Assert.Equal(2, group.GetAllChatTabs().Count);

        ClickGroupMenu(main, 1, "移除应用");
        ((RemoveGroupChatViewModel)(await OwnedWindowAsync<RemoveGroupChatWindow>(main)).DataContext!).SubmitEventCommand.Execute(null);
        await Until(() => group.GetAllChatTabs().Count == 1);
        Assert.Equal("whatsapp", group.GetAllChatTabs()[0].chatType);
        Assert.False(new ChatSetHelper().getChatSetInfo(telegramId).success);
        Assert.Same(group.GetAllChatTabs()[0].viewRef!.Parent, group.SelectedContent);
        Close(main);
    }

    [AvaloniaFact]
    public async Task AddingPastTheGroupLimitIsRefusedWithItsMessage()
    {
        var main = await NewUserMainAsync();
        await AddAppAsync(main, "whatsapp", QiGlobal.MAX_CHAT_NUM);

        ClickGroupMenu(main, 1, "添加应用");
        var vm = (AddGroupChatViewModel)(await OwnedWindowAsync<AddGroupChatWindow>(main)).DataContext!;
        await Until(() => vm.Languages.Count > 0);
        vm.SelectAppCommand.Execute("telegram_k");
        vm.SubmitEventCommand.Execute(null);
        Assert.Equal("添加失败,超过每组最大数量，每组最多添加" + QiGlobal.MAX_CHAT_NUM + "个应用", DialogText(vm.DialogManager));
        Assert.Equal(QiGlobal.MAX_CHAT_NUM, new ChatSetHelper().getGroupChatsetNums(long.Parse(GroupVm(main, 1).GroupId)));
        Close(main);
    }

    [AvaloniaFact]
    public async Task AfterRestartAndLoginTheGroupAndItsTabsComeBack()
    {
        var (name, password, _) = TestServer.NewMainAccount();
        var main = await LoginAndOpenMainAsync(name, password);
        await AddAppAsync(main, "whatsapp");
        await AddAppAsync(main, "telegram_k");
        Close(main);

        // another account on this computer has its own groups
        main = await NewUserMainAsync();
        Assert.Empty(GroupVm(main, 1).GetAllChatTabs());
        Close(main);

        main = await LoginAndOpenMainAsync(name, password);
        var group = GroupVm(main, 1);
        await Until(() => group.GetAllChatTabs().Count == 2);
        Assert.Equal(["whatsapp", "telegram_k"], group.GetAllChatTabs().Select(tab => tab.chatType));
        Assert.Equal("https://web.whatsapp.com/", (await BrowserAsync(group.GetAllChatTabs()[0].viewRef!)).Source);
        Close(main);
    }

    [AvaloniaFact]
    public async Task UnreadCountFromThePageShowsOnTheTabAndTheGroupIcon()
    {
        var main = await NewUserMainAsync();
        await AddAppAsync(main, "whatsapp");
        var group = GroupVm(main, 1);
        var browser = await BrowserAsync(group.GetAllChatTabs()[0].viewRef!);
        var badge = (Border)((StackPanel)((ItemsControl)group.ChatTabsContent).Items.OfType<Button>().Single().Content!).Children[1];
        var icon = (Material.Icons.Avalonia.MaterialIcon)Group(main, 1).Icon!;

        await browser.CallHostObjectAsync("QuaretiaObject", "setTabTipsText", "120");
        await Until(() => badge.IsVisible);
        Assert.Equal("99+", ((TextBlock)badge.Child!).Text);
        Assert.Equal(Avalonia.Media.Color.FromRgb(255, 77, 77), ((Avalonia.Media.SolidColorBrush)icon.Foreground!).Color);

        await browser.CallHostObjectAsync("QuaretiaObject", "setTabTipsText", "0");
        await Until(() => !badge.IsVisible);
        Assert.Equal(Avalonia.Media.Color.FromRgb(80, 132, 193), ((Avalonia.Media.SolidColorBrush)icon.Foreground!).Color);
        Close(main);
    }
}
