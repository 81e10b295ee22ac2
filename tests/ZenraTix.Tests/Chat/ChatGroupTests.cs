using Avalonia.Headless.XUnit;
using ZenraTix.Models.ChatSet;
using ZenraTix.TransControls.Chat;
using static ZenraTix.Tests.Chat.ChatGroupKit;

namespace ZenraTix.Tests.Chat;

/// <summary>The chat-group jobs, driven through the main window's group menu as a user does.</summary>
public class ChatGroupTests
{
    /// <summary>添加应用 with the window's defaults (only the app picked), as a user adds it.</summary>
    private static async Task AddAppAsync(MainWindow main, string chatType, int count = 1)
    {
        ClickGroupMenu(main, 1, "添加应用");
        var window = await OwnedWindowAsync<AddGroupChatWindow>(main);
        var vm = (AddGroupChatViewModel)window.DataContext!;
        await Until(() => vm.Languages.Count > 0);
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
}
