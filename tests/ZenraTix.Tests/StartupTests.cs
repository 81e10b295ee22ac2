using Avalonia.Headless.XUnit;
using SukiUI.Dialogs;
using ZenraTix.Models.Data;
using ZenraTix.ViewModels;

namespace ZenraTix.Tests;

public class StartupTests
{
    [AvaloniaFact]
    public void LoginWindowOpensWithItsViewModel()
    {
        var window = new LoginWindow();
        window.Show();

        var vm = Assert.IsType<LoginWindowViewModel>(window.DataContext);
        Assert.Equal("ZenraTix - 登录", vm.LoginFormTitle);
        Assert.Equal("ZenraTix - 登录", window.Title);
    }

    [AvaloniaFact]
    public async Task WrongUserNameFormatShowsTheFormatMessage()
    {
        var vm = new LoginWindowViewModel(new LoginWindow()) { Username = "ab", Password = "abc123" };

        await vm.LoginCommand.ExecuteAsync(null);

        var dialog = Assert.IsType<SukiDialog>(vm.DialogManager.ActiveDialog);
        Assert.Equal("用户名(也可输入Email)或密码格式不正确!", dialog.Content);
        Assert.False(vm.IsLoggingIn);
    }

    [AvaloniaFact]
    public void RememberedLoginComesBackAfterRestart()
    {
        new Curruser().setRemindInfo(true, "alice01", "abc123");
        var remembered = new LoginWindowViewModel(new LoginWindow());
        Assert.Equal(("alice01", "abc123", true), (remembered.Username, remembered.Password, remembered.IsRemember));
        Assert.DoesNotContain("abc123", File.ReadAllText(Path.Combine(ZenraTix.Models.QiUtil.getAppRootPath(), "remind.json")));

        new Curruser().setRemindInfo(false, "alice01", "abc123");
        var forgotten = new LoginWindowViewModel(new LoginWindow());
        Assert.Equal(("alice01", "", false), (forgotten.Username, forgotten.Password, forgotten.IsRemember));
    }
}
