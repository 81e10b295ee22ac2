using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using SukiUI.Dialogs;
using SukiUI.Toasts;
using ZenraTix.Models.Api.Member;
using ZenraTix.Models.Data;
using ZenraTix.Tests.Shell;
using ZenraTix.TransControls.Account;
using ZenraTix.ViewModels;

namespace ZenraTix.Tests.Accounts;

/// <summary>The account jobs as a user does them, through the windows' view models against the server stand-in.</summary>
public class AccountJobTests
{
    private static string NewName() => "n" + Guid.NewGuid().ToString("N")[..9];

    [AvaloniaFact]
    public async Task NewUserRegistersWithTheEmailedCode()
    {
        _ = TestServer.Url;
        var name = NewName();
        var window = new RegisterWindow();
        window.Show();
        var vm = (RegisterWindowViewModel)window.DataContext!;
        vm.UserName = name; vm.Password = vm.ConfirmPassword = "abc123"; vm.Email = name + "@example.com";

        await vm.SendVerifyCodeCommand.ExecuteAsync(null);
        Assert.Equal("验证码已发送，请登录电子邮箱查收。", ShellUi.Text(vm.DialogManager.ActiveDialog));
        ShellUi.Click(vm.DialogManager.ActiveDialog, "关闭");

        vm.VerifyCode = "000000";
        await vm.RegisterCommand.ExecuteAsync(null);
        Assert.Equal("注册失败；验证码不正确或已过期!", ShellUi.Text(vm.DialogManager.ActiveDialog));
        ShellUi.Click(vm.DialogManager.ActiveDialog, "关闭");
        Assert.Null(TestServer.Store.FindUser(name));

        vm.VerifyCode = TestServer.Store.LatestCode(name + "@example.com")!;
        var mark = ShellUi.Mark();
        await vm.RegisterCommand.ExecuteAsync(null);
        ShellUi.Click(vm.DialogManager.ActiveDialog, "确定");

        Assert.NotNull(TestServer.Store.FindUser(name));
        Assert.Single(ShellUi.OpenedSince<LoginWindow>(mark));
        Assert.False(window.IsVisible);
    }

    [AvaloniaFact]
    public async Task WrongPasswordShowsTheServersMessageAndTheRightOneOpensTheMainWindow()
    {
        var (name, password, user) = TestServer.NewMainAccount();
        var login = new LoginWindow();
        login.Show();
        var vm = (LoginWindowViewModel)login.DataContext!;
        vm.Username = name; vm.Password = "wrong123";
        var mark = ShellUi.Mark();

        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Equal("用户名或密码错误!", ShellUi.Text(vm.DialogManager.ActiveDialog));
        Assert.Empty(ShellUi.OpenedSince<MainWindow>(mark));
        ShellUi.Click(vm.DialogManager.ActiveDialog, "关闭");

        vm.Password = password;
        await vm.LoginCommand.ExecuteAsync(null);

        var main = Assert.Single(ShellUi.OpenedSince<MainWindow>(mark));
        Assert.False(login.IsVisible);
        Assert.Equal(user.Id, new Curruser().getActiveCurrUser()!.curruser_uid);
        ShellUi.CloseMainWindow(main);
    }

    [AvaloniaFact]
    public async Task ForgottenPasswordIsResetWithTheEmailedCodeAndTheNewOneLogsIn()
    {
        var (name, password, _) = TestServer.NewMainAccount();
        var forget = new ForgetWindow();
        forget.Show();
        var vm = (ForgetWindowViewModel)forget.DataContext!;
        vm.Username = name; vm.EmailAddress = name + "@example.com";

        await vm.SendCodeCommand.ExecuteAsync(null);
        ShellUi.Click(vm.DialogManager.ActiveDialog, "关闭");
        vm.VerifyCode = TestServer.Store.LatestCode(name + "@example.com")!;
        var mark = ShellUi.Mark();
        await vm.SubmitCommand.ExecuteAsync(null);
        ShellUi.Click(vm.DialogManager.ActiveDialog, "确定");

        var setPassword = Assert.Single(ShellUi.OpenedSince<SetPasswordWindow>(mark));
        var setVm = (SetPasswordWindowViewModel)setPassword.DataContext!;
        setVm.Password = setVm.ConfirmPassword = "new456";
        await setVm.SetPasswordCommand.ExecuteAsync(null);
        Assert.Equal("密码设置成功，请使用新密码登录。", ShellUi.Text(setVm.DialogManager.ActiveDialog));
        ShellUi.Click(setVm.DialogManager.ActiveDialog, "确定");

        Assert.Single(ShellUi.OpenedSince<LoginWindow>(mark));
        Assert.False((await new MemberApi().login(name, password)).success);
        Assert.True((await new MemberApi().login(name, "new456")).success);
    }

    [AvaloniaFact]
    public async Task ChangePasswordNeedsTheOldOneAndThenTheNewOneLogsIn()
    {
        var (name, password, _) = TestServer.NewMainAccount();
        await TestServer.LoginAsync(name, password);
        var window = new ChangePasswordWindow();
        window.Show();
        var vm = (ChangePasswordViewModel)window.DataContext!;
        vm.OldPassword = "nothis1"; vm.NewPassword = vm.RePassword = "chg789";

        await vm.SubmitEventCommand.ExecuteAsync(null);
        Assert.Equal("原密码不正确!", ShellUi.Text(vm.DialogManager.ActiveDialog));
        ShellUi.Click(vm.DialogManager.ActiveDialog, "确定");

        vm.OldPassword = password;
        await vm.SubmitEventCommand.ExecuteAsync(null);
        Assert.Equal("修改完成。", ShellUi.Text(vm.DialogManager.ActiveDialog));
        ShellUi.Click(vm.DialogManager.ActiveDialog, "确定");

        Assert.False(window.IsVisible);
        Assert.True((await new MemberApi().login(name, "chg789")).success);
    }

    [AvaloniaFact]
    public async Task MainAccountAddsAndEditsSubAccounts()
    {
        var (name, password, main) = TestServer.NewMainAccount();
        await TestServer.LoginAsync(name, password);
        var (view, vm, dialogs) = await OpenSubAccountView();
        var sub = NewName();

        vm.AddEventCommand.Execute(null);
        var add = SubEditor(dialogs);
        add.UserName = sub; add.UserPassword = "abc123"; add.UserRealName = "张三"; add.IsUserSexUndisclosed = false; add.IsUserSexMale = true;
        add.UserIsLimit = true; add.UserLimitNum = 5; add.UserRemark = "客服一组";
        await add.SubmitEventCommand.ExecuteAsync(null);
        Assert.Null(dialogs.ActiveDialog);
        await TestUi.Until(() => vm.SubAccountList.Any(i => i.user_name == sub));
        var row = vm.SubAccountList.Single(i => i.user_name == sub);
        Assert.Equal(("张三", "男", "限制", "5"), (row.user_realname, row.user_sex, row.user_islimit, row.user_limitchars));

        view.FindControl<DataGrid>("SubAccountListGrid")!.SelectedItem = row;
        vm.UpdateEventCommand.Execute(null);
        var edit = SubEditor(dialogs);
        await TestUi.Until(() => edit.UserName == sub);
        Assert.Equal(("张三", true, 5m, ""), (edit.UserRealName, edit.IsUserSexMale, edit.UserLimitNum, edit.UserPassword));
        edit.UserRealName = "李四"; edit.UserIsLimit = false;
        await edit.SubmitEventCommand.ExecuteAsync(null);
        await TestUi.Until(() => vm.SubAccountList.Any(i => i.user_name == sub && i.user_realname == "李四"));

        var saved = TestServer.Store.FindUser(sub)!;
        Assert.Equal((main.Id, "李四", false, "客服一组"), (saved.ParentId, saved.RealName, saved.IsLimit, saved.Remark));
        Assert.True((await new MemberApi().login(sub, "abc123")).success);
    }

    [AvaloniaFact]
    public async Task DeletingASubAccountAsksFirst()
    {
        var (name, password, _) = TestServer.NewMainAccount();
        await TestServer.LoginAsync(name, password);
        var sub = await AddSubAccount(NewName());
        var (view, vm, dialogs) = await OpenSubAccountView();
        view.FindControl<DataGrid>("SubAccountListGrid")!.SelectedItem = vm.SubAccountList.Single();

        var cancelled = vm.DelEventCommand.ExecuteAsync(null);
        Assert.Equal("确定要删除选中的信息吗。", ShellUi.Text(dialogs.ActiveDialog));
        ShellUi.Click(dialogs.ActiveDialog, "取消");
        await cancelled;
        Assert.NotNull(TestServer.Store.FindUser(sub));

        var confirmed = vm.DelEventCommand.ExecuteAsync(null);
        ShellUi.Click(dialogs.ActiveDialog, "确定");
        await confirmed;
        Assert.Null(TestServer.Store.FindUser(sub));
        await TestUi.Until(() => vm.SubAccountList.Count == 0);
    }

    [AvaloniaFact]
    public async Task SubAccountListPagesAndSearches()
    {
        var (name, password, _) = TestServer.NewMainAccount();
        await TestServer.LoginAsync(name, password);
        foreach (var sub in new[] { "alpha01", "alpha02", "beta01" })
            await AddSubAccount(sub + name[1..6]);
        var (_, vm, _) = await OpenSubAccountView();
        Assert.Equal(3, vm.SubAccountList.Count);

        vm.PageSize = 2;
        await vm.RefreshEventCommand.ExecuteAsync(null);
        Assert.Equal(("第 1 页 / 共 2 页 ", 2), (vm.CurrPageInfo, vm.SubAccountList.Count));
        await vm.NextEventCommand.ExecuteAsync(null);
        Assert.Equal(("第 2 页 / 共 2 页 ", 1), (vm.CurrPageInfo, vm.SubAccountList.Count));
        await vm.PrevEventCommand.ExecuteAsync(null);

        vm.SearchKey = "beta";
        await vm.RefreshEventCommand.ExecuteAsync(null);
        Assert.StartsWith("beta01", Assert.Single(vm.SubAccountList).user_name);
    }

    private static async Task<(AccountInfoView, AccountInfoViewModel, ISukiDialogManager)> OpenSubAccountView()
    {
        var dialogs = new SukiDialogManager();
        var view = new AccountInfoView(dialogs, new SukiToastManager());
        new Window { Content = view }.Show();
        var vm = (AccountInfoViewModel)view.DataContext!;
        await vm.InitialLoadTask;
        return (view, vm, dialogs);
    }

    private static AccountSubEditViewModel SubEditor(ISukiDialogManager dialogs) =>
        (AccountSubEditViewModel)Assert.IsType<AccountSubEditView>(Assert.IsType<SukiDialog>(dialogs.ActiveDialog).Content).DataContext!;

    /// <summary>Adds a sub-account of the active (main) user through the client's MemberApi.</summary>
    internal static async Task<string> AddSubAccount(string sub, bool receiveBalanceReminder = false)
    {
        var me = new Curruser().getActiveCurrUser()!;
        var saved = await new MemberApi().saveSubUserInfo(new SaveSubMemberInfoClientRequest
        {
            user_id = "", user_name = sub, user_password = "abc123", user_sex = -1, user_status = 1,
            user_parentid = me.curruser_uid, user_parentname = me.curruser_uname, receive_balance_reminder = receiveBalanceReminder,
        });
        Assert.True(saved.result, saved.message);
        return sub;
    }
}
