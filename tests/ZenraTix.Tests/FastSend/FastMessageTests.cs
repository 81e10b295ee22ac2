using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using DocumentFormat.OpenXml.Packaging;
using Sheet = DocumentFormat.OpenXml.Spreadsheet.Sheet;
using Row = DocumentFormat.OpenXml.Spreadsheet.Row;
using Cell = DocumentFormat.OpenXml.Spreadsheet.Cell;
using Quaretia.Shared.QuickReplies;
using SukiUI.Dialogs;
using SukiUI.Toasts;
using ZenraTix.Models;
using ZenraTix.Models.Data.Context;
using ZenraTix.Models.Data.Entity;
using ZenraTix.Models.FastMessage;
using ZenraTix.Models.QuickReplies;
using ZenraTix.TransControls.FastSend;

namespace ZenraTix.Tests.FastSend;

public class FastMessageTests
{
    private readonly SukiDialogManager _dialogs = new();
    private readonly SukiToastManager _toasts = new();

    private async Task<(FastSendListView View, FastSendListViewModel List)> OpenListAsync()
    {
        var (name, pwd, _) = TestServer.NewMainAccount();
        await TestServer.LoginAsync(name, pwd);
        var view = new FastSendListView(_dialogs, _toasts);
        new Window { Content = view }.Show();
        return (view, (FastSendListViewModel)view.DataContext!);
    }

    private FastSendEditViewModel OpenedForm() =>
        (FastSendEditViewModel)((Control)((SukiDialog)_dialogs.ActiveDialog!).Content!).DataContext!;

    private object? LastToast() => ((SukiToast)_toasts.Toasts[^1]).Content;

    private FastSendEditViewModel Add(FastSendListViewModel list, string title, string shortcut, string text)
    {
        list.AddEventCommand.Execute(null);
        var form = OpenedForm();
        (form.MsgTitle, form.ReplyShortcut, form.MsgTxt) = (title, shortcut, text);
        form.SubmitEventCommand.Execute(null);
        return form;
    }

    private static string[] Names(FastSendListViewModel list) => list.FastSendList!.Select(item => item.message_name).ToArray();

    [AvaloniaFact]
    public async Task AddEditSearchAndDeleteFastMessages()
    {
        var (view, list) = await OpenListAsync();

        var form = Add(list, "", "hi", "Hello, nice to meet you");
        Assert.Equal("标题不能为空", LastToast());
        Assert.Same(form, OpenedForm());
        form.MsgTitle = "问候语";
        form.SubmitEventCommand.Execute(null);
        Assert.Null(_dialogs.ActiveDialog);
        Add(list, "报价单", "price", "Price list attached");
        Add(list, "Thanks", "ty", "Thank you for your order");
        Assert.Equal(["Thanks", "报价单", "问候语"], Names(list));
        Assert.Equal("WHY", list.FastSendList!.Single(item => item.message_name == "问候语").pinyin_first_letter);

        var price = list.FastSendList!.Single(item => item.message_name == "报价单");
        list.UpdateInfoEvent(price.message_id);
        form = OpenedForm();
        Assert.Equal(("price", "Price list attached"), (form.ReplyShortcut, form.MsgTxt));
        (form.MsgTxt, form.IsPublicReply, form.ShareCode) = ("Our price list is attached", true, "P001");
        form.SubmitEventCommand.Execute(null);
        price = Assert.Single(list.FastSendList!, item => item.message_name == "报价单");
        Assert.Equal(("是", "P001"), (price.show_channel, price.company_code));
        Assert.Equal(3, list.FastSendList!.Count);

        list.SearchKey = "thank";
        list.SearchEventCommand.Execute(null);
        var thanks = Assert.Single(list.FastSendList!);

        view.FindControl<DataGrid>("SendListGrid")!.SelectedItem = thanks;
        var deleting = list.DelEventCommand.ExecuteAsync(null);
        var confirm = (SukiDialog)_dialogs.ActiveDialog!;
        Assert.Equal("确定要删除选中的信息吗。", confirm.Content);
        confirm.ActionButtons.OfType<Button>().First().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await deleting;
        list.SearchKey = "";
        list.SearchEventCommand.Execute(null);
        Assert.Equal(["报价单", "问候语"], Names(list));
    }

    [AvaloniaFact]
    public async Task EditingAMessageKeepsItsKeywordsAndPriority()
    {
        var (_, list) = await OpenListAsync();
        Assert.True(new FastMessageHelper().saveFastInfo(new FastMessageInfo
        {
            message_uid = QuickReplyLibrary.UserId, message_title = "报价单", message_code = "BJD", message_text = "Price", message_language = "en",
            message_keywords = "price, 报价", message_priority = 2,
        }));
        list.RefreshEventCommand.Execute(null);
        list.UpdateInfoEvent(Assert.Single(list.FastSendList!).message_id);
        var form = OpenedForm();
        form.MsgTxt = "Our price list";
        form.SubmitEventCommand.Execute(null);
        var saved = Assert.Single(QuickReplyLibrary.Open().List(QuickReplyLibrary.UserId));
        Assert.Equal(("Our price list", "price, 报价", 2), (saved.Text, saved.Keywords, saved.Priority));
    }

    [AvaloniaFact]
    public async Task PagesHoldThirtyMessages()
    {
        var (view, list) = await OpenListAsync();
        var helper = new FastMessageHelper();
        for (var i = 1; i <= 31; i++)
            Assert.True(helper.saveFastInfo(new FastMessageInfo
            {
                message_uid = QuickReplyLibrary.UserId, message_title = $"话术{i:00}", message_code = $"HS{i:00}", message_text = "text",
            }));
        list.RefreshEventCommand.Execute(null);
        Assert.Equal((30, "第 1 页 / 共 2 页 "), (list.FastSendList!.Count, list.CurrPageInfo));
        Assert.Same(list.FastSendList, view.FindControl<DataGrid>("SendListGrid")!.ItemsSource);

        list.NextEventCommand.Execute(null);
        Assert.Equal(["话术31"], Names(list));
        Assert.Equal("第 2 页 / 共 2 页 ", list.CurrPageInfo);
        list.NextEventCommand.Execute(null);
        Assert.Equal("已到最后页", LastToast());
        list.PrevEventCommand.Execute(null);
        Assert.Equal("话术01", list.FastSendList![0].message_name);
    }

    [AvaloniaFact]
    public async Task ExportedWorkbookOpensAndImportsBack()
    {
        var (_, list) = await OpenListAsync();
        Add(list, "问候语", "hi", "Hello");
        list.AddEventCommand.Execute(null);
        var form = OpenedForm();
        (form.MsgTitle, form.MsgTxt, form.IsPublicReply, form.ShareCode) = ("报价单", "Price list", true, "P001");
        form.SubmitEventCommand.Execute(null);

        // 导出/导入按钮的处理过程：本人话术库 → 模板格式工作簿 → 预览 → 合并导入
        var uid = QuickReplyLibrary.UserId;
        var path = Path.Combine(TestApp.DataRoot, "fast-" + uid + ".xlsx");
        QuickReplyWorkbook.ExportTemplateFormat(path, QuickReplyLibrary.Open().List(uid), false);

        using (var document = SpreadsheetDocument.Open(path, false))
        {
            var book = document.WorkbookPart!;
            var sheet = book.Workbook.Sheets!.Elements<Sheet>().First();
            Assert.Equal("快捷话术", sheet.Name?.Value);
            var rows = ((WorksheetPart)book.GetPartById(sheet.Id!)).Worksheet.Descendants<Row>()
                .Select(row => row.Elements<Cell>().Select(cell => cell.InnerText).ToArray()).ToList();
            Assert.Equal(["名称", "斜杠快捷码", "公司通用编码", "语言", "语言代码", "内容", "启用"], rows[0]);
            Assert.Equal(["报价单", "", "P001", "简体中文", "zh", "Price list", "是"], rows[1]);
            Assert.Equal(["问候语", "hi", "", "简体中文", "zh", "Hello", "是"], rows[2]);
            Assert.Equal("END", rows[3][0]);
        }

        var preview = QuickReplyWorkbook.PreviewTemplateFormat(path, title => QiUtil.getPinyinFirst(title, 10));
        Assert.Empty(preview.Errors);
        var counts = QuickReplyLibrary.Open().Import(uid, preview.Replies, preview.Rules, true);
        Assert.Equal((1, 1), counts);
        list.reload();
        Assert.Equal(["报价单", "问候语", "问候语"], Names(list));
        Assert.All(list.FastSendList!.Where(item => item.message_name == "问候语"), item => Assert.Equal("WHY", item.pinyin_first_letter));
    }

    [AvaloniaFact]
    public async Task CompanyMessagesAreMaintainedByTheMainAccountOnly()
    {
        var (name, pwd, main) = TestServer.NewMainAccount();
        var child = "c" + Guid.NewGuid().ToString("N")[..10];
        TestServer.Store.Write(d => d.Users.Add(new ZenraTix.Server.UserRecord
        {
            Id = main.Id + "01", Name = child, ParentId = main.Id,
            PasswordHash = ZenraTix.Server.ServerStore.HashPassword("abc123"), RegTime = DateTimeOffset.Now,
        }));
        await TestServer.LoginAsync(child, "abc123");
        var view = new FastSendListView(_dialogs, _toasts);
        new Window { Content = view }.Show();
        var list = (FastSendListViewModel)view.DataContext!;

        list.AddEventCommand.Execute(null);
        var form = OpenedForm();
        Assert.False(form.CanMaintainCompany);
        (form.MsgTitle, form.MsgTxt, form.IsPublicReply, form.ShareCode) = ("报价单", "Price list", true, "P001");
        form.SubmitEventCommand.Execute(null);
        Assert.Equal("公司话术由主账号维护；如需自定义，请新建个人话术。", LastToast());
        Assert.False(new FastMessageHelper().saveFastInfo(new FastMessageInfo
        {
            message_uid = QuickReplyLibrary.UserId, message_scope = "company", message_share_code = "P001",
            message_title = "报价单", message_text = "Price list",
        }));

        form.IsPublicReply = false;
        form.SubmitEventCommand.Execute(null);
        Assert.Equal(["报价单"], Names(list));
        Assert.Equal("否", list.FastSendList![0].show_channel);
    }

    [AvaloniaFact]
    public async Task SameTitleOrShareCodeIsRefusedButAnotherLanguageIsNot()
    {
        var (_, list) = await OpenListAsync();
        list.AddEventCommand.Execute(null);
        var form = OpenedForm();
        (form.MsgTitle, form.MsgTxt, form.IsPublicReply, form.ShareCode) = ("问候语", "你好", true, "G1");
        form.SubmitEventCommand.Execute(null);

        Add(list, "问候语", "", "您好");
        Assert.Equal("保存失败,标题或编码已存在,请重新输入。", LastToast());
        (form = OpenedForm()).ReplyLanguage = "en";
        form.SubmitEventCommand.Execute(null);
        Assert.Null(_dialogs.ActiveDialog);

        list.AddEventCommand.Execute(null);
        form = OpenedForm();
        (form.MsgTitle, form.MsgTxt, form.IsPublicReply, form.ShareCode) = ("欢迎", "欢迎光临", true, "G1");
        form.SubmitEventCommand.Execute(null);
        Assert.Equal("保存失败,标题或编码已存在,请重新输入。", LastToast());
        Assert.Equal(2, list.FastSendList!.Count);
    }

    [AvaloniaFact]
    public async Task LegacyMessagesShowAndDisabledOnesStayOutOfTheChat()
    {
        var (name, pwd, user) = TestServer.NewMainAccount();
        using (var context = new FastMessageContext())
        {
            context.tbl_message.Add(new FastMessageEntity
            {
                message_id = long.Parse(user.Id) * 1000, message_uid = user.Id,
                message_code = "JBHS", message_title = "旧版话术", message_text = "legacy text",
            });
            context.SaveChanges();
        }
        await TestServer.LoginAsync(name, pwd);
        var helper = new FastMessageHelper();
        Assert.True(helper.saveFastInfo(new FastMessageInfo
        {
            message_uid = user.Id, message_code = "TY", message_title = "停用", message_text = "off", message_enabled = false,
        }));

        var all = helper.getGridInfo(new FastMessageGridRequest { message_uid = user.Id });
        Assert.Equal(["停用", "旧版话术"], all.items.Select(item => item.message_name).OrderBy(x => x));
        var chat = helper.getGridInfo(new FastMessageGridRequest { message_uid = user.Id, include_disabled = false });
        Assert.Equal(["旧版话术"], chat.items.Select(item => item.message_name));
        Assert.Equal(["旧版话术"], helper.getOutItems().Select(item => item.Title));
    }
}
