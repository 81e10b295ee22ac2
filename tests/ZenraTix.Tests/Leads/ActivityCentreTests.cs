using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Quaretia.Shared.Data;
using ZenraTix.TransControls.Activity;
using ZenraTix.TransControls.MainView;
using ZenraTix.ViewModels;

namespace ZenraTix.Tests.Leads;

/// <summary>The activity centre (活动中心): activities with quick replies that chat tabs offer for incoming messages.</summary>
public class ActivityCentreTests
{
    private static async Task<ActivityCenterView> OpenActivityCentreAsync(MainWindow window)
    {
        await AppKit.ViewModel(window).ActivityCenterCommand.ExecuteAsync(null);
        return await TestUi.Until(() => window.FindControl<MainTabView>("MainTab")!.MainTab.Items.OfType<TabItem>()
            .FirstOrDefault(tab => tab.Name == "ACTIVITYCENTER")?.Content as ActivityCenterView);
    }

    [AvaloniaFact]
    public async Task ActivityReplyIsOfferedInAChatsReplyBox()
    {
        var account = TestServer.NewMainAccount();
        await TestServer.LoginAsync(account.Name, account.Password);
        var window = await AppKit.OpenMainWindowAsync();
        var centre = await OpenActivityCentreAsync(window);

        AppKit.Find<TextBox>(centre, "ActivityName").Text = "Spring sale";
        AppKit.Find<DatePicker>(centre, "StartDate").SelectedDate = DateTimeOffset.Now.AddDays(-1);
        AppKit.Click(AppKit.Button(centre, "保存活动"));
        var grid = AppKit.Find<DataGrid>(centre, "ActivityGrid");
        grid.SelectedItem = Assert.Single(((ActivityCenterViewModel)centre.DataContext!).Activities);
        AppKit.Find<TextBox>(centre, "ReplyTitle").Text = "Price";
        AppKit.Find<TextBox>(centre, "ReplyKeywords").Text = "price, cost";
        AppKit.Find<TextBox>(centre, "ReplyText").Text = "It is 10 USD.";
        AppKit.Click(AppKit.Button(centre, "添加回复"));

        var (chat, page) = await AppKit.AddChatTabAsync(window, "whatsapp");
        // 群聊不推荐活动回复
        await page.setPageId("120363000000000001@g.us");
        await AppKit.Pump(300);
        await page.getTransMessage("What does it cost?", 0);
        await AppKit.Pump(300);
        Assert.False(chat.HasActivityReplySuggestions);
        await page.setPageId("8613800000000@c.us");
        await AppKit.Pump(300);
        await page.getTransMessage("What does it cost?", 0);
        await TestUi.Until(() => chat.HasActivityReplySuggestions);
        Assert.Equal("It is 10 USD.", Assert.Single(chat.ActivityReplySuggestions).reply_text);
        AppKit.Close(window);
    }

    [AvaloniaFact]
    public async Task CancelledActivityOffersNothingAndIsListedOnlyWithCancelled()
    {
        var account = TestServer.NewMainAccount();
        await TestServer.LoginAsync(account.Name, account.Password);
        var window = await AppKit.OpenMainWindowAsync();
        var vm = (ActivityCenterViewModel)(await OpenActivityCentreAsync(window)).DataContext!;
        Assert.True(new ActivityCenterViewModel().SaveActivity("Old", DateTime.Now.AddDays(-9), DateTime.Now.AddDays(-2)));
        Assert.True(vm.SaveActivity("Done", DateTime.Now.AddDays(-1), DateTime.Now.AddDays(3)));
        vm.SaveQuickReply(new ActivityQuickReplyInfo { reply_title = "Price", reply_keywords = "price", reply_text = "10 USD" });
        Assert.True(vm.CancelSelectedActivity());

        vm.Reload(includeCancelled: false);
        Assert.Equal([("Old", ActivityStatus.Finished)], vm.Activities.Select(a => (a.activity_name, a.activity_status)));
        var (chat, page) = await AppKit.AddChatTabAsync(window, "whatsapp");
        await page.getTransMessage("price?", 0);
        await AppKit.Pump(300);
        Assert.False(chat.HasActivityReplySuggestions);
        AppKit.Close(window);
    }

    [AvaloniaFact]
    public async Task ChildAccountSeesActivitiesButCannotEditThem()
    {
        var main = TestServer.NewMainAccount();
        await TestServer.LoginAsync(main.Name, main.Password);
        var child = await AppKit.NewChildAsync(main.User.Id);
        Assert.True(new ActivityCenterViewModel().SaveActivity("Team sale", DateTime.Now, DateTime.Now.AddDays(1)));

        await TestServer.LoginAsync(child, "abc123");
        var vm = new ActivityCenterViewModel();
        vm.Reload();

        Assert.Equal(["Team sale"], vm.Activities.Select(a => a.activity_name));
        Assert.False(vm.CanManage);
        Assert.False(vm.SaveActivity("Mine", DateTime.Now, DateTime.Now.AddDays(1)));
    }
}
