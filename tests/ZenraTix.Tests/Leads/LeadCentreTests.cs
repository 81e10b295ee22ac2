using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Quaretia.Shared.Leads;
using ZenraTix.Models.Lead;
using ZenraTix.TransControls.Leads;
using ZenraTix.TransControls.MainView;
using ZenraTix.TransControls.Message;

namespace ZenraTix.Tests.Leads;

/// <summary>The lead centre (进粉计数) as a user works it from the main window.</summary>
public class LeadCentreTests
{
    internal const string SelfAccount = "wa:jid:8613800000000@c.us";

    /// <summary>What the page's LeadCapture.js reports for one incoming message of a contact it has loaded.</summary>
    internal static string Observation(string contactId, string text, string messageId)
    {
        var now = DateTimeOffset.UtcNow;
        return JsonSerializer.Serialize(new
        {
            platformAccountKey = SelfAccount, contactId, displayName = "Customer", messageId, text, direction = "incoming",
            chatPolicyVersion = 1, historyBoundaryUtc = now.AddSeconds(-5), historyMessageCount = 1, historyHasOutgoing = false,
            historyReliable = true, historyEvidenceUtc = now, messageTimeUtc = now, capturedUtc = now,
        });
    }

    internal static string Plan(string contactId) =>
        JsonSerializer.Serialize(new { platformAccountKey = SelfAccount, contactId });

    /// <summary>A signed-in main account whose team counts leads, with one campaign for keyword "promo" the main account joins.</summary>
    internal static async Task<(string Name, string Password, ZenraTix.Server.UserRecord User)> CountingTeamAsync()
    {
        var account = TestServer.NewMainAccount();
        await TestServer.LoginAsync(account.Name, account.Password);
        LeadCounterService.Current.Start();
        await LeadCounterService.Current.RefreshAsync();
        Assert.True(await LeadCounterService.Current.SaveSettingsAsync(new LeadSettings { Enabled = true }));
        Assert.True(await LeadCounterService.Current.SaveActivityAsync(new LeadActivity
        {
            Name = "Spring", StartUtc = DateTime.UtcNow.AddDays(-1), EndUtc = DateTime.UtcNow.AddDays(5), ExcludeMainAccount = false,
            Rules = [new LeadActivityRule { RuleId = "r1", Keyword = "promo" }],
        }));
        return account;
    }

    private static TabControl Tabs(MainWindow window) => window.FindControl<MainTabView>("MainTab")!.MainTab;

    private static Task<LeadWorkspaceView> Workspace(MainWindow window) =>
        TestUi.Until(() => Tabs(window).Items.OfType<TabItem>().FirstOrDefault(tab => tab.Name == "LEADCOUNTER")?.Content as LeadWorkspaceView);

    [AvaloniaFact]
    public async Task MainAccountEnablesCountingOnTheSettingsPageWithAMaskingPreview()
    {
        var account = TestServer.NewMainAccount();
        await TestServer.LoginAsync(account.Name, account.Password);
        var window = await AppKit.OpenMainWindowAsync();

        await AppKit.ViewModel(window).LeadSettingsCommand.ExecuteAsync(null);
        var workspace = await Workspace(window);
        var enabled = await AppKit.FindAsync<ToggleSwitch>(workspace, "LeadEnabledSwitch");
        AppKit.Find<NumericUpDown>(workspace, "LeadWaPrefix").Value = 2;
        Assert.Equal("手机号：+6281234564821 → +62*******4821", AppKit.Find<TextBlock>(workspace, "LeadWaPhonePreview").Text);
        enabled.IsChecked = true;
        AppKit.Click(AppKit.Button(workspace, "保存进粉设置"));

        var saved = await TestUi.Until(() => AppKit.OpenWindows<TrMessageBoxWindow>().FirstOrDefault());
        saved.Close();
        var settings = TestServer.Store.Read(d => d.LeadTeams[account.User.Id].Settings);
        Assert.True(settings.Enabled);
        Assert.Equal(2, settings.PhonePrefixVisible);
        Assert.True(LeadCounterService.Current.CanUse);
        AppKit.Close(window);
    }

    [AvaloniaFact]
    public async Task PageEventsOfTwoNewContactsShowInOverviewAndDetails()
    {
        await CountingTeamAsync();
        var window = await AppKit.OpenMainWindowAsync();
        var (_, page) = await AppKit.AddChatTabAsync(window, "whatsapp");

        Assert.Contains("\"enabled\":true", await page.getLeadCapturePlan(Plan("wa:jid:6281234560001@c.us")));
        Assert.True(await page.reportCustomerLeadCapture(Observation("wa:jid:6281234560001@c.us", "promo please", "m1")));
        Assert.True(await page.reportCustomerLeadCapture(Observation("wa:jid:6281234560002@c.us", "hi, promo?", "m2")));
        await LeadCounterService.Current.SynchronizeAndReviewAsync();

        await AppKit.ViewModel(window).LeadOverviewCommand.ExecuteAsync(null);
        var workspace = await Workspace(window);
        var newFans = await AppKit.FindAsync<Border>(workspace, "LeadAnalysisNewCard");
        await TestUi.Until(() => newFans.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "2 人"));
        workspace.SelectPage(LeadPage.Details);
        var grid = await AppKit.FindAsync<DataGrid>(workspace, "LeadDetailGrid");
        await TestUi.Until(() => grid.ItemsSource?.Cast<object>().Count() == 2);
        AppKit.Close(window);
    }

    [AvaloniaFact]
    public async Task DetailsFilterByKeywordAndHideARecord()
    {
        var account = await CountingTeamAsync();
        var service = LeadCounterService.Current;
        await service.ReportLeadCaptureAsync(1, "WA", Observation("wa:jid:6281234560011@c.us", "promo", "m1"));
        await service.ReportLeadCaptureAsync(1, "WA", Observation("wa:jid:6281234560012@c.us", "promo", "m2"));
        await service.SynchronizeAndReviewAsync();
        var window = await AppKit.OpenMainWindowAsync();
        await AppKit.ViewModel(window).LeadDetailsCommand.ExecuteAsync(null);
        var workspace = await Workspace(window);
        var grid = await AppKit.FindAsync<DataGrid>(workspace, "LeadDetailGrid");
        await TestUi.Until(() => grid.ItemsSource?.Cast<object>().Count() == 2);

        AppKit.Find<TextBox>(workspace, "LeadDetailKeyword").Text = "0011";
        AppKit.Click(AppKit.Find<Button>(workspace, "LeadDetailSearch"));
        await TestUi.Until(() => grid.ItemsSource?.Cast<object>().Count() == 1);

        var hidden = (await service.QueryDetailsAsync(new LeadQuery { Keyword = "0011" })).Items.Single();
        Assert.True(await service.DeleteLeadsAsync([hidden.OrderId]));
        var after = await service.QueryDetailsAsync(new LeadQuery());
        Assert.Equal(["+628******0012"], after.Items.Select(x => x.Event.MaskedPhone));
        // 隐藏只影响团队明细，已计入的新粉仍保留
        Assert.Equal(2, (await service.QueryAnalysisAsync(new LeadAnalysisRequest())).NewContacts);
        AppKit.Close(window);
    }

    [AvaloniaFact]
    public async Task DetailsFilterByMemberChosenInThePicker()
    {
        var main = await CountingTeamAsync();
        var child = await AppKit.NewChildAsync(main.User.Id);
        await LeadCounterService.Current.ReportLeadCaptureAsync(1, "WA", Observation("wa:jid:6281234560021@c.us", "promo", "m1"));
        await LeadCounterService.Current.SynchronizeAndReviewAsync();
        await TestServer.LoginAsync(child, "abc123");
        LeadCounterService.Current.Start();
        await LeadCounterService.Current.RefreshAsync();
        await LeadCounterService.Current.ReportLeadCaptureAsync(1, "WA", Observation("wa:jid:6281234560022@c.us", "promo", "m2"));
        await LeadCounterService.Current.SynchronizeAndReviewAsync();
        await TestServer.LoginAsync(main.Name, main.Password);
        var window = await AppKit.OpenMainWindowAsync();
        await AppKit.ViewModel(window).LeadDetailsCommand.ExecuteAsync(null);
        var workspace = await Workspace(window);
        var grid = await AppKit.FindAsync<DataGrid>(workspace, "LeadDetailGrid");
        await TestUi.Until(() => grid.ItemsSource?.Cast<object>().Count() == 2);

        AppKit.Click(AppKit.Find<Button>(workspace, "LeadDetailMemberPicker"));
        var picker = await TestUi.Until(() => AppKit.OpenWindows<LeadFilterPickerDialog>().FirstOrDefault(w => w.Title == "选择团队成员"));
        AppKit.Find<TextBox>(picker, "LeadFilterSearch").Text = child;
        var rows = picker.GetLogicalDescendants().OfType<CheckBox>().Where(c => c.Name == "LeadFilterChoice").ToList();
        (await TestUi.Until(() => rows.Where(c => c.Parent is Border { IsVisible: true }).ToList() is [var only] ? only : null)).IsChecked = true;
        AppKit.Click(AppKit.Find<Button>(picker, "LeadFilterConfirm"));
        await TestUi.Until(() => AppKit.Find<TextBlock>(workspace, "LeadDetailMemberSummary").Text == "已选：" + child);
        AppKit.Click(AppKit.Find<Button>(workspace, "LeadDetailSearch"));

        await TestUi.Until(() => grid.ItemsSource?.Cast<object>().Count() == 1);
        Assert.Equal("+628******0022", (await LeadCounterService.Current.QueryDetailsAsync(new LeadQuery
        {
            UserIds = [TestServer.Store.FindUser(child)!.Id],
        })).Items.Single().Event.MaskedPhone);
        AppKit.Close(window);
    }

    [AvaloniaFact]
    public async Task CampaignIsAddedEditedAndDeleted()
    {
        var account = TestServer.NewMainAccount();
        await TestServer.LoginAsync(account.Name, account.Password);
        var window = await AppKit.OpenMainWindowAsync();
        await AppKit.ViewModel(window).LeadActivitiesCommand.ExecuteAsync(null);
        var workspace = await Workspace(window);

        AppKit.Click(await TestUi.Until(() => workspace.GetLogicalDescendants().OfType<Button>().FirstOrDefault(b => b.Content as string == "新建")));
        var editor = await TestUi.Until(() => AppKit.OpenWindows<LeadActivityEditorDialog>().FirstOrDefault());
        AppKit.Find<TextBox>(editor, "LeadActivityName").Text = "Spring";
        AppKit.Find<TextBox>(editor, "LeadActivityKeywords").Text = "promo\nspring";
        AppKit.Click(AppKit.Find<Button>(editor, "LeadActivitySave"));
        await TestUi.Until(() => !editor.IsVisible);
        var list = await TestUi.Until(() => workspace.GetLogicalDescendants().OfType<DataGrid>().FirstOrDefault(g => g.ItemsSource?.Cast<object>().Count() == 1));

        list.SelectedIndex = 0;
        AppKit.Click(AppKit.Button(workspace, "修改"));
        editor = await TestUi.Until(() => AppKit.OpenWindows<LeadActivityEditorDialog>().FirstOrDefault(w => w != editor));
        AppKit.Find<TextBox>(editor, "LeadActivityName").Text = "Summer";
        AppKit.Find<CheckBox>(editor, "LeadActivityExcludeMain").IsChecked = false;
        AppKit.Click(AppKit.Find<Button>(editor, "LeadActivitySave"));
        await TestUi.Until(() => !editor.IsVisible);

        var saved = TestServer.Store.Read(d => d.LeadTeams[account.User.Id].Activities.Single());
        Assert.Equal(("Summer", 2L, false), (saved.Name, saved.Version, saved.ExcludeMainAccount ?? true));
        Assert.Equal(["promo", "spring"], saved.Rules.Select(r => r.Keyword));

        list = await TestUi.Until(() => workspace.GetLogicalDescendants().OfType<DataGrid>().FirstOrDefault(g => g.ItemsSource?.Cast<object>().Count() == 1));
        list.SelectedIndex = 0;
        AppKit.Click(AppKit.Button(workspace, "删除"));
        var confirm = await TestUi.Until(() => AppKit.OpenWindows<TrMessageBoxWindow>().FirstOrDefault());
        AppKit.Click(AppKit.Button(confirm, "确定"));
        await TestUi.Until(() => TestServer.Store.Read(d => d.LeadTeams[account.User.Id].Activities.Count == 0));
        AppKit.Close(window);
    }

    [AvaloniaFact]
    public async Task ChildWithoutPermissionSeesWhyTheLeadMenuIsOff()
    {
        var main = TestServer.NewMainAccount();
        await TestServer.LoginAsync(main.Name, main.Password);
        var child = await AppKit.NewChildAsync(main.User.Id);
        await TestServer.LoginAsync(child, "abc123");
        var window = await AppKit.OpenMainWindowAsync();
        var vm = AppKit.ViewModel(window);
        await LeadCounterService.Current.RefreshAsync();

        Assert.False(vm.LeadMenuEnabled);
        Assert.Equal("主账号未启用进粉计数，或团队配置尚未确认", vm.LeadFeatureHint);
        await vm.LeadOverviewCommand.ExecuteAsync(null);
        Assert.DoesNotContain(Tabs(window).Items.OfType<TabItem>(), tab => tab.Name == "LEADCOUNTER");
        AppKit.Close(window);
    }
}
