using System.Reflection;
using Avalonia.Headless.XUnit;
using Quaretia.Shared.Authentication;
using Quaretia.Shared.Notifications;
using ZenraTix.Models;
using ZenraTix.Models.Api.Member;
using ZenraTix.Models.Data;
using ZenraTix.Models.Notifications;
using ZenraTix.Tests.Shell;
using ZenraTix.TransControls.Notifications;
using ZenraTix.ViewModels;

namespace ZenraTix.Tests.Accounts;

/// <summary>The rules the account jobs rest on: formats, session checks and refresh, who sees a balance warning.</summary>
public class AccountRuleTests
{
    [Fact]
    public void UserNamePasswordAndEmailFormats()
    {
        Assert.True(QiUtil.validUserName("abcd"));
        Assert.True(QiUtil.validUserName("a_23456789012345"));
        Assert.False(QiUtil.validUserName("abc"));
        Assert.False(QiUtil.validUserName("a_234567890123456"));
        Assert.False(QiUtil.validUserName("1abcd"));
        Assert.False(QiUtil.validUserName("ab-cd"));

        Assert.True(QiUtil.validPassword("abc123"));
        Assert.True(QiUtil.validPassword("abc12!@#"));
        Assert.False(QiUtil.validPassword("ab123"));
        Assert.False(QiUtil.validPassword("abcdef"));
        Assert.False(QiUtil.validPassword("123456"));
        Assert.False(QiUtil.validPassword("a1" + new string('x', 23)));

        Assert.True(QiUtil.isEmail("a.b@example.com"));
        Assert.False(QiUtil.isEmail("a.b@example"));
    }

    [AvaloniaFact]
    public async Task TokenCheckTellsValidRejectedAndUnreachableApart()
    {
        var (name, password, _) = TestServer.NewMainAccount();
        var token = (await TestServer.LoginAsync(name, password)).token;

        var valid = await new MemberApi().checkToken(token);
        Assert.Equal(TokenCheckState.Valid, valid.State);
        Assert.InRange(valid.RemainingMinutes, 1400, 1440);
        Assert.Equal(TokenCheckState.Rejected, (await new MemberApi().checkToken("not-a-token")).State);

        var outcome = await TokenValidationPolicy.CheckAsync(ct => new MemberApi().checkToken("not-a-token", cancellationToken: ct), () => false, default);
        Assert.False(outcome.ShouldSignOut);

        var api = Environment.GetEnvironmentVariable("ZENRATIX_API_URL");
        Environment.SetEnvironmentVariable("ZENRATIX_API_URL", "http://127.0.0.1:9/");
        try
        {
            outcome = await TokenValidationPolicy.CheckAsync(ct => new MemberApi().checkToken(token, cancellationToken: ct), () => true, default);
            Assert.Equal((TokenCheckState.Unavailable, false), (outcome.Result.State, outcome.ShouldSignOut));
        }
        finally { Environment.SetEnvironmentVariable("ZENRATIX_API_URL", api); }
    }

    [AvaloniaFact]
    public async Task FiveHourCheckRefreshesTheTokenOnlyWhen720MinutesOrLessRemain()
    {
        var (main, vm, token) = await OpenMainWindow();
        try
        {
            SetTokenExpiry(token, TimeSpan.FromMinutes(722));
            await RunTimer(vm, "onTokenRefreshTimerElapsed");
            Assert.Equal(token, new Curruser().getActiveCurrUser()!.curruser_token);

            SetTokenExpiry(token, TimeSpan.FromMinutes(720));
            await RunTimer(vm, "onTokenRefreshTimerElapsed");
            var refreshed = new Curruser().getActiveCurrUser()!.curruser_token;
            Assert.NotEqual(token, refreshed);
            Assert.Equal(TokenCheckState.Valid, (await new MemberApi().checkToken(refreshed)).State);
            Assert.Equal(TokenCheckState.Rejected, (await new MemberApi().checkToken(token)).State);
        }
        finally { ShellUi.CloseMainWindow(main); }
    }

    [AvaloniaFact]
    public async Task RejectedTokenSendsTheUserBackToLogin()
    {
        var (main, vm, token) = await OpenMainWindow();
        TestServer.Store.Write(d => { d.Tokens.RemoveAll(t => t.Token == token); });
        var mark = ShellUi.Mark();

        await RunTimer(vm, "onSessionCheckTimerElapsed");

        await TestUi.Until(() => ShellUi.OpenedSince<LoginWindow>(mark).Count == 1);
        Assert.False(main.IsVisible);
    }

    [AvaloniaFact]
    public async Task WhoSeesABalanceWarning()
    {
        var (name, password, mainUser) = TestServer.NewMainAccount();
        await TestServer.LoginAsync(name, password);
        var quiet = await AccountJobTests.AddSubAccount("q" + name[1..10]);
        var told = await AccountJobTests.AddSubAccount("t" + name[1..10], receiveBalanceReminder: true);

        async Task<bool> Eligible(string user, int? level, string cycle = "c1")
        {
            TestServer.Store.SetBalanceReminder(mainUser.Id, level, cycle, "e1", 5000);
            await TestServer.LoginAsync(user, user == name ? password : "abc123");
            return BalanceReminderCache.IsEligible((await new MemberApi().getBalanceReminderState())!);
        }

        Assert.True(await Eligible(name, 1));
        Assert.False(await Eligible(name, null));
        Assert.False(await Eligible(name, 2, cycle: ""));
        Assert.False(await Eligible(told, 1));
        Assert.True(await Eligible(told, 2));
        Assert.False(await Eligible(quiet, 4));
    }

    [AvaloniaFact]
    public async Task BalanceWarningWindowShowsOncePerLevel()
    {
        var (name, password, user) = TestServer.NewMainAccount();
        await TestServer.LoginAsync(name, password);
        TestServer.Store.SetBalanceReminder(user.Id, 1, "cycle-" + name, "e1", 5000);
        var mark = ShellUi.Mark();
        try
        {
            BalanceReminderClientService.Current.Start();
            await TestUi.Until(() => ShellUi.OpenedSince<BalanceReminderWindow>(mark).Count == 1);
            ShellUi.OpenedSince<BalanceReminderWindow>(mark)[0].Close();

            BalanceReminderClientService.Current.Stop();
            BalanceReminderClientService.Current.Start();
            await Task.Delay(1500);
            Assert.Empty(ShellUi.OpenedSince<BalanceReminderWindow>(mark));
        }
        finally { BalanceReminderClientService.Current.Stop(); }
    }

    private static async Task<(MainWindow, MainWindowViewModel, string)> OpenMainWindow()
    {
        var (name, password, _) = TestServer.NewMainAccount();
        var main = await ShellUi.OpenMainWindow(name, password);
        return (main, (MainWindowViewModel)main.DataContext!, new Curruser().getActiveCurrUser()!.curruser_token);
    }

    private static void SetTokenExpiry(string token, TimeSpan remaining) =>
        TestServer.Store.Write(d => { d.Tokens.Single(t => t.Token == token).ExpiresAt = DateTimeOffset.Now + remaining; });

    /// <summary>Runs what the main window's timer runs when it fires.</summary>
    private static Task RunTimer(MainWindowViewModel vm, string handler) =>
        (Task)typeof(MainWindowViewModel).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(vm, null)!;
}
