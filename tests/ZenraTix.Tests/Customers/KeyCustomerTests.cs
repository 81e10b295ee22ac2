using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using DocumentFormat.OpenXml.Packaging;
using SukiUI.Dialogs;
using ZenraTix.Models.ChatViewUtil;
using ZenraTix.Models.Comment;
using ZenraTix.Tests.Leads;
using ZenraTix.TransControls.Chat;
using ZenraTix.TransControls.Customer;
using ZenraTix.TransControls.MainView;
using ZenraTix.TransControls.Notifications;

namespace ZenraTix.Tests.Customers;

/// <summary>Key customers (客户标注) marked from a chat tab, managed in the customer list, and their follow-up reminders.</summary>
public class KeyCustomerTests
{
    /// <summary>The page's 客户备注 button on a Telegram chat: the client opens the annotation window, the user fills it in and saves.</summary>
    internal static async Task MarkAsync(MainWindow window, ChatCallbackFunc page, string userCode, string nickName, string remark, int status)
    {
        var known = AppKit.OpenWindows<CommentEditWindow>();
        await page.setTelegramCommentInfo(userCode, nickName);
        var editor = await TestUi.Until(() => AppKit.OpenWindows<CommentEditWindow>().Except(known).FirstOrDefault());
        var vm = (CommentEditViewModel)editor.DataContext!;
        vm.CommentName = remark;
        vm.CommentPhone = "+86 138 0000 " + userCode[^4..];
        vm.CommentStatus = status.ToString();
        await vm.SaveInfoEventCommand.ExecuteAsync(null);
        var saved = (SukiDialog)vm.DialogManager.ActiveDialog!;
        Assert.Equal("保存成功!", saved.Content);
        AppKit.Click((Button)saved.ActionButtons[0]);
        await TestUi.Until(() => !editor.IsVisible);
    }

    /// <summary>A signed-in main account with a Telegram tab on which Alice (深度跟进) and Bob (潜在客户) are marked.</summary>
    private static async Task<(MainWindow Window, ChatViewModel Chat, ChatCallbackFunc Page, string UserId)> TwoKeyCustomersAsync()
    {
        var account = TestServer.NewMainAccount();
        await TestServer.LoginAsync(account.Name, account.Password);
        var window = await AppKit.OpenMainWindowAsync();
        var (chat, page) = await AppKit.AddChatTabAsync(window, "telegram_k");
        await MarkAsync(window, page, "tg:user:5550001", "Alice", "Alice VIP", 2);
        await MarkAsync(window, page, "tg:user:5550002", "Bob", "Bob new", 0);
        return (window, chat, page, account.User.Id);
    }

    private static async Task<(CustomerListView View, CustomerListViewModel Vm)> OpenCustomerListAsync(MainWindow window)
    {
        await AppKit.ViewModel(window).OpenCustomListCommand.ExecuteAsync(null);
        var view = await TestUi.Until(() => window.FindControl<MainTabView>("MainTab")!.MainTab.Items.OfType<TabItem>()
            .FirstOrDefault(tab => tab.Name == "CUSTOMERLIST")?.Content as CustomerListView);
        return (view, (CustomerListViewModel)view.DataContext!);
    }

    private static string Event(string contactId, string direction, string messageId, int secondsAgo) => JsonSerializer.Serialize(new
    {
        contactId, displayName = "x", messageId, direction, messageTimeUtc = DateTimeOffset.UtcNow.AddSeconds(-secondsAgo),
    });

    [AvaloniaFact]
    public async Task KeyCustomersMarkedInAChatTabAreInTheCustomerList()
    {
        var (window, _, _, _) = await TwoKeyCustomersAsync();

        var (_, list) = await OpenCustomerListAsync(window);

        Assert.Equal([("Alice VIP", "深度跟进"), ("Bob new", "潜在客户")],
            list.CustomerList.Select(c => (c.comment_name, c.comment_status)).OrderBy(c => c.comment_name));
        AppKit.Close(window);
    }

    [AvaloniaFact]
    public async Task SearchEditAndDeleteInTheCustomerList()
    {
        var (window, _, _, _) = await TwoKeyCustomersAsync();
        var (view, list) = await OpenCustomerListAsync(window);
        var dialogs = AppKit.ViewModel(window).DialogManager;

        list.SearchKey = "alice";
        list.SearchEventCommand.Execute(null);
        var alice = Assert.Single(list.CustomerList);

        AppKit.Find<DataGrid>(view, "CustomerListGrid").SelectedItem = alice;
        list.UpdateEventCommand.Execute(null);
        var edit = (CustomerEditViewModel)((CustomerEditView)((SukiDialog)dialogs.ActiveDialog!).Content!).DataContext!;
        edit.CommentName = "Alice Gold";
        edit.SaveInfoEventCommand.Execute(null);
        Assert.Equal("Alice Gold", Assert.Single(list.CustomerList).comment_name);

        list.ResetSearchEventCommand.Execute(null);
        Assert.Equal(2, list.CustomerList.Count);
        AppKit.Find<DataGrid>(view, "CustomerListGrid").SelectedItem = list.CustomerList.First(c => c.comment_name == "Bob new");
        var deleting = list.DelEventCommand.ExecuteAsync(null);
        var confirm = (SukiDialog)dialogs.ActiveDialog!;
        AppKit.Click(confirm.ActionButtons.OfType<Button>().First(b => b.Content as string == "确定"));
        await deleting;
        Assert.Equal(["Alice Gold"], list.CustomerList.Select(c => c.comment_name));
        AppKit.Close(window);
    }

    [AvaloniaFact]
    public async Task ExportWritesEveryCustomerToExcel()
    {
        var (window, _, _, userId) = await TwoKeyCustomersAsync();
        var file = Path.Combine(TestApp.DataRoot, Guid.NewGuid().ToString("N") + ".xlsx");

        // 客户列表“导出”所用的导出条件（另存为对话框选定文件之后）
        new CommentHelper().exportExcel(new CommentExportInfo { uId = userId, isAll = true, searchKey = string.Empty, statusItems = [], endTime = DateTime.MaxValue }, file);

        using var document = SpreadsheetDocument.Open(file, false);
        var text = string.Join("|", document.WorkbookPart!.WorksheetParts.Single().Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Cell>()
            .Select(cell => cell.InnerText));
        Assert.Contains("Alice VIP", text);
        Assert.Contains("Bob new", text);
        Assert.Contains("深度跟进", text);
        AppKit.Close(window);
    }

    [AvaloniaFact]
    public async Task UnansweredKeyCustomerBringsUpTheReminder()
    {
        var (window, _, page, _) = await TwoKeyCustomersAsync();
        var (_, list) = await OpenCustomerListAsync(window);
        list.ReminderTimeoutSeconds = 1;
        list.ReminderEnabled = true;

        Assert.True(await page.reportCustomerFollowUpEvent(Event("tg:user:5550001", "incoming", "m1", 2)));

        var reminder = await TestUi.Until(() => AppKit.OpenWindows<CustomerFollowUpReminderWindow>().FirstOrDefault());
        var rows = AppKit.Find<StackPanel>(reminder, "ReminderCustomers").Children.OfType<TextBlock>().Select(t => t.Text);
        Assert.Equal(["1.Telegram(WebK)_001：Alice VIP（深度跟进）"], rows);
        reminder.Close();
        AppKit.Close(window);
    }

    [AvaloniaFact]
    public async Task AnsweredOrUnselectedCustomersBringNoReminder()
    {
        var (window, _, page, _) = await TwoKeyCustomersAsync();
        var (_, list) = await OpenCustomerListAsync(window);
        list.ReminderTimeoutSeconds = 1;
        list.ReminderEnabled = true;

        // Alice 已及时回复；Bob 的跟进阶段（潜在客户）不在提醒范围内；群消息不提醒
        await page.reportCustomerFollowUpEvent(Event("tg:user:5550001", "incoming", "m1", 3));
        await page.reportCustomerFollowUpEvent(Event("tg:user:5550001", "outgoing", "m2", 2));
        await page.reportCustomerFollowUpEvent(Event("tg:user:5550002", "incoming", "m3", 3));
        await page.reportCustomerFollowUpEvent(JsonSerializer.Serialize(new
        {
            contactId = "tg:user:5550001", messageId = "m4", direction = "incoming", isGroup = true, messageTimeUtc = DateTimeOffset.UtcNow.AddSeconds(-3),
        }));
        await AppKit.Pump(2500);

        Assert.Empty(AppKit.OpenWindows<CustomerFollowUpReminderWindow>());
        AppKit.Close(window);
    }
}
