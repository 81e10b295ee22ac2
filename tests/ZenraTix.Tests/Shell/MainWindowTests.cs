using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using SukiUI.Controls;
using ZenraTix.Models;
using ZenraTix.Models.ChatSet;
using ZenraTix.TransControls.Account;
using ZenraTix.TransControls.Browser;
using ZenraTix.TransControls.Chat;
using ZenraTix.TransControls.Close;
using ZenraTix.TransControls.MainView;
using ZenraTix.TransControls.Message;
using ZenraTix.TransControls.Welcome;
using ZenraTix.ViewModels;

namespace ZenraTix.Tests.Shell;

/// <summary>The main window's jobs: menus, tabs and their pages, re-login, exit.</summary>
public class MainWindowTests
{
    [AvaloniaFact]
    public async Task MainWindowShowsTheGroupMenuAndTheWelcomePage()
    {
        var (name, password, user) = TestServer.NewMainAccount();
        var main = await ShellUi.OpenMainWindow(name, password);
        try
        {
            var groups = new ChatSetHelper().getChatsetGroupList().items;
            var items = main.FindControl<SukiSideMenu>("QuaretiaLeftMenu")!.Items.OfType<SukiSideMenuItem>().ToList();
            Assert.Equal("主页", items[0].Header);
            Assert.Equal(groups.Select(g => g.chatsetgroup_id.ToString()), items.Skip(1).Select(i => i.Tag as string));
            Assert.All(items.Skip(1), i => Assert.IsType<ChatGroupView>(i.PageContent));

            var welcome = Tab(main, "WELCOME");
            Assert.IsType<WelcomeView>(welcome.Content);
            await AssertPage((Control)welcome.Content!, $"memclient/welcome.php?line=GA&uid={user.Id}&token=", "欢迎使用 ZenraTix，" + name);
        }
        finally { ShellUi.CloseMainWindow(main); }
    }

    [AvaloniaFact]
    public async Task ShopAndOrdersOpenTheirPagesInTabs()
    {
        var (name, password, user) = TestServer.NewMainAccount();
        var main = await ShellUi.OpenMainWindow(name, password);
        try
        {
            var vm = (MainWindowViewModel)main.DataContext!;
            await vm.MemberShopEventCommand.ExecuteAsync(null);
            await vm.MemberOrderEventCommand.ExecuteAsync(null);

            await AssertPage((Control)Tab(main, "ACCOUNTSHOPINFO").Content!, $"memclient/pricinglist.php?line=GA&uid={user.Id}&token=", "商城暂无可购买的套餐");
            await AssertPage((Control)Tab(main, "ACCOUNTORDERINFO").Content!, $"memclient/orderlist.php?line=GA&uid={user.Id}&token=", "暂无订单");
            Assert.Equal("ACCOUNTORDERINFO", ((TabItem)main.FindControl<MainTabView>("MainTab")!.MainTab.SelectedItem!).Name);
        }
        finally { ShellUi.CloseMainWindow(main); }
    }

    [AvaloniaFact]
    public async Task SubAccountDoesNotSeeSubAccountsShopOrOrders()
    {
        var (name, password, _) = TestServer.NewMainAccount();
        await TestServer.LoginAsync(name, password);
        var sub = await Accounts.AccountJobTests.AddSubAccount("s" + name[1..10]);

        foreach (var (user, pwd, hidden) in new[] { (name, password, false), (sub, "abc123", true) })
        {
            var main = await ShellUi.OpenMainWindow(user, pwd);
            try
            {
                var memberMenu = MemberMenu(main);
                var visible = memberMenu.Where(m => m.IsVisible).Select(m => (string)m.Header!).ToList();
                var expected = new List<string> { "修改密码", "重新登录", "退出系统" };
                if (!hidden) expected.InsertRange(0, ["子账号管理", "会员商城", "我的订单"]);
                Assert.Equal(expected, visible);
            }
            finally { ShellUi.CloseMainWindow(main); }
        }
    }

    [AvaloniaFact]
    public async Task ReLoginAsksThenReturnsToANewLoginWindow()
    {
        var (name, password, _) = TestServer.NewMainAccount();
        var main = await ShellUi.OpenMainWindow(name, password);
        var vm = (MainWindowViewModel)main.DataContext!;
        var mark = ShellUi.Mark();

        var relogin = vm.ReLoginEventCommand.ExecuteAsync(null);
        var box = Assert.Single(ShellUi.OpenedSince<TrMessageBoxWindow>(mark));
        Click(box, "取消");
        await relogin;
        Assert.True(main.IsVisible);

        relogin = vm.ReLoginEventCommand.ExecuteAsync(null);
        Click(ShellUi.OpenedSince<TrMessageBoxWindow>(mark).Single(), "确定");
        await relogin;

        Assert.Single(ShellUi.OpenedSince<LoginWindow>(mark));
        Assert.False(main.IsVisible);
    }

    [AvaloniaFact]
    public async Task ClosingAsksAndExitNowCleansUpSingBoxAndCloses()
    {
        var (name, password, _) = TestServer.NewMainAccount();
        var main = await ShellUi.OpenMainWindow(name, password);
        var mark = ShellUi.Mark();

        main.Close();
        var dialog = Assert.Single(ShellUi.OpenedSince<CloseDialogWindow>(mark));
        Assert.True(main.IsVisible);
        ((CloseDialogViewModel)dialog.DataContext!).ExecuteCancelCommand.Execute(null);
        Assert.False(dialog.IsVisible);
        Assert.True(main.IsVisible);

        var singBoxConfig = Path.Combine(QiUtil.getAppRootPath(), "SingBox", "Config", "config_test.json");
        Directory.CreateDirectory(Path.GetDirectoryName(singBoxConfig)!);
        File.WriteAllText(singBoxConfig, "{}");
        main.Close();
        dialog = ShellUi.OpenedSince<CloseDialogWindow>(mark).Single();
        ((CloseDialogViewModel)dialog.DataContext!).ExecuteOkCommand.Execute(null);

        Assert.False(main.IsVisible);
        Assert.False(dialog.IsVisible);
        Assert.False(File.Exists(singBoxConfig));
    }

    [AvaloniaFact]
    public async Task HelpLinksOpenThroughTheSystemOpener()
    {
        var bin = Directory.CreateTempSubdirectory("zenratix-opener-").FullName;
        var log = Path.Combine(bin, "opened.txt");
        var opener = Path.Combine(bin, "xdg-open");
        File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" >> '{log}'\n");
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        var (name, password, _) = TestServer.NewMainAccount();
        var main = await ShellUi.OpenMainWindow(name, password);
        try
        {
            var footer = (StackPanel)main.FindControl<SukiSideMenu>("QuaretiaLeftMenu")!.FooterContent!;
            var help = footer.Children.OfType<Button>().ToList();
            Assert.Equal(["https://www.vendor.example/", "https://www.vendor.example/html/faq/", "https://vendor.example/html/contactus/"],
                help.Select(b => (string)b.CommandParameter!));
            help[1].Command!.Execute(help[1].CommandParameter);
            await TestUi.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("https://www.vendor.example/html/faq/"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            ShellUi.CloseMainWindow(main);
        }
    }

    internal static TabItem Tab(MainWindow main, string name) =>
        main.FindControl<MainTabView>("MainTab")!.MainTab.Items.OfType<TabItem>().Single(t => t.Name == name);

    /// <summary>The page the view's browser was given, and that the server stand-in serves it.</summary>
    private static async Task AssertPage(Control view, string expectedUrl, string expectedText)
    {
        var host = view.GetLogicalDescendants().OfType<Webview2Host>().Single();
        var url = (string)typeof(Webview2Host).GetField("_url", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(host)!;
        Assert.StartsWith(TestServer.Url + expectedUrl, url);
        using var http = new HttpClient();
        Assert.Contains(expectedText, await http.GetStringAsync(url));
    }

    /// <summary>The items of the title bar's 会员 menu, with the menu opened.</summary>
    private static List<MenuItem> MemberMenu(MainWindow main)
    {
        var button = main.GetVisualDescendants().OfType<Button>()
            .Single(b => b.Flyout is Flyout { Content: StackPanel panel } && panel.Children.OfType<MenuItem>().Any(m => (string?)m.Header == "修改密码"));
        button.Flyout!.ShowAt(button);
        return ((StackPanel)((Flyout)button.Flyout).Content!).Children.OfType<MenuItem>().ToList();
    }

    private static void Click(Window window, string text) =>
        window.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == text)
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
}
