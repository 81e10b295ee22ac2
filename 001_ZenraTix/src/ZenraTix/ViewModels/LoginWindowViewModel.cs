/*
 * Runs the login window. The constructor fills in the saved username, and also the password when
 * remembering was on, then clears the chat cache and log on a background task. The Login command
 * blocks a second run through IsLoggingIn, checks the trimmed input and calls the member login
 * API. On success it stores the active user and the remember settings, starts the platform-list
 * and script refreshes in the background, and opens the main window. State changes and dialogs go
 * through Dispatcher.UIThread, and the button state is reset in finally unless the main window
 * opened.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using SukiUI.Dialogs;
using ZenraTix.Models;
using ZenraTix.Models.Api.Member;
using ZenraTix.Models.Data;
using ZenraTix.Models.Trans;

namespace ZenraTix.ViewModels;

partial class LoginWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Backs IsLoggingIn and is the re-entry guard that Login checks first.
    /// </summary>
    public bool _isLoggingIn = false;
    public bool _isRemember = false;
    public Avalonia.Controls.Window _currWindow;
    public string LoginFormTitle { get; } = QiGlobal.APP_NAME + " - 登录";
    public bool IsLoggingIn
    {
        get => _isLoggingIn;
        set => SetAndRaise(ref _isLoggingIn, value);
    }
    private string _loggingTxt = "登 录";
    public string LoggingTxt
    {
        get => _loggingTxt;
        set => SetAndRaise(ref _loggingTxt, value);
    }

    public bool IsRemember
    {
        get => _isRemember;
        set => SetAndRaise(ref _isRemember, value);
    }

    /// <summary>
    /// 把用户名放在里面
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// 密码放在里面
    /// </summary>
    public string Password { get; set; } = string.Empty;
    public string _lineDefValue = string.Empty;
    /// <summary>
    /// 获取弹窗管理类
    /// </summary>
    public ISukiDialogManager DialogManager { get; } = new SukiDialogManager();
    private CurrLine _currLine = new CurrLine();
    /// <summary>
    /// The username is restored whenever saved info exists, but the password and IsRemember only
    /// when its isremind flag is set. Cache clearing is started without being awaited, so the
    /// constructor returns at once.
    /// </summary>
    public LoginWindowViewModel(Avalonia.Controls.Window currWindow)
    {
        _currWindow = currWindow;
        Curruser currUser = new Curruser();
        RemindLoginInfo? remindInfo = currUser.getRemindInfo();
        if (remindInfo != null)
        {
            Username = remindInfo.username;
            if (remindInfo.isremind)
            {
                Password = remindInfo.password;
                IsRemember = true;
            }
        }
        _ = Task.Run(() =>
        {
            initInfo();
        });
    }

    private void initInfo()
    {
        // Both clear calls share one try, so if the first throws, the second is skipped; the error
        // is only logged.
        try
        {
            TransHelper transHelper = new TransHelper();
            transHelper.clearChatCache(false);
            transHelper.clearChatLog(false);
        }
        catch (Exception e)
        {
            QiLog.error(e, "[Login] initInfo failed");
        }
    }

    private CurrLine getCurrLine()
    {
        // Creates a fresh CurrLine if the field has been set to null, so callers never get null.
        if (_currLine == null)
        {
            _currLine = new CurrLine();
        }
        return _currLine;
    }

    /// <summary>
    /// 登录
    /// </summary>
    [RelayCommand]
    async Task Login()
    {
        // A second click while a login is still running returns at once.
        if (IsLoggingIn)
        {
            return;
        }

        // The finally block reads this flag; it stays false on every early return and on any
        // exception.
        bool isMainWindowOpened = false;
        QiLog.warn("[Login] login command start");
        await SetLoginStateAsync(true, "系统初始化...");
        try
        {
            // The trimmed values are the ones that get validated, sent to the API and saved.
            string username = Username.Trim();
            string password = Password.Trim();
            bool isRemind = IsRemember;
            // The name passes if it is either a valid username or an email; the password must pass
            // validPassword either way.
            if (((!QiUtil.validUserName(username) && !QiUtil.isEmail(username)) || !QiUtil.validPassword(password)))
            {
                await ShowLoginMessageAsync("用户名(也可输入Email)或密码格式不正确!");
                return;
            }

            await SetLoginStateAsync(true, "登录中...");
            QiLog.warn("[Login] login request start, username=" + username);
            MemberApi memberApi = new MemberApi();
            AuthResponse res = await memberApi.login(username, password);
            QiLog.warn($"[Login] login request returned, username={username}, success={res.success}");
            if (!res.success)
            {
                // Falls back to a generic message when the server message is empty or whitespace.
                string message = string.IsNullOrWhiteSpace(res.message) ? "登录失败,请重试!" : res.message;
                QiLog.warn("[Login] login failed, username=" + username + ", message=" + message);
                await ShowLoginMessageAsync(message);
                return;
            }

            // A success flag alone is not enough: missing data or a blank token counts as failure
            // before any user state is stored.
            if (res.data == null || string.IsNullOrWhiteSpace(res.data.token))
            {
                QiLog.warn("[Login] login response missing token, username=" + username);
                await ShowLoginMessageAsync("登录失败,请重试!");
                return;
            }

            await SetLoginStateAsync(true, "初始化...");
            Curruser currUser = new Curruser();
            currUser.setActiveCurrUser(res.data);
            // isRemind was read before the request, so changing the checkbox during the request
            // does not change what is saved.
            currUser.setRemindInfo(isRemind, username, password);
            PlatformHelper.BeginLanguageSession();
            PlatformHelper platformHelper = new PlatformHelper();
            // The platform-list reset is not awaited; if it fails, the failure is only logged and
            // does not stop the main window from opening.
            _ = Task.Run(async () =>
            {
                try
                {
                    await platformHelper.resetPlatformList(false);
                }
                catch (Exception e)
                {
                    QiLog.error(e, "[Login] resetPlatformList failed");
                }
            });
            RefreshScriptsInBackground();
            // This is the only place isMainWindowOpened can become true.
            isMainWindowOpened = await ShowMainWindowAfterLoginAsync();
        }
        catch (Exception e)
        {
            QiLog.error(e, "[Login] login flow failed");
            // Any exception from the API call or from the later steps ends here with a
            // network-related message.
            await ShowLoginMessageAsync("登录失败，请检查网络后重试。");
        }
        finally
        {
            // After a successful switch the login window is hidden, so its busy state is left as
            // it is.
            if (!isMainWindowOpened)
            {
                await ResetLoginStateAsync();
            }
        }
    }

    /// <summary>
    /// 同时设置两个状态，避免反复切界面线程。
    /// </summary>
    private async Task SetLoginStateAsync(bool isLoggingIn, string loggingTxt)
    {
        // Both properties are set in one dispatched callback.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            IsLoggingIn = isLoggingIn;
            LoggingTxt = loggingTxt;
        });
    }

    /// <summary>
    /// 登录失败或异常后，允许用户重新点击登录按钮。
    /// </summary>
    private async Task ResetLoginStateAsync()
    {
        await SetLoginStateAsync(false, "登 录");
        QiLog.warn("[Login] login state reset");
    }

    /// <summary>
    /// 在登录按钮异步任务中弹提示时，必须切回 Avalonia UI 线程。
    /// </summary>
    private async Task ShowLoginMessageAsync(string message)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            ShowLoginMessage(message);
        });
    }

    /// <summary>
    /// 弹窗提示当前登录状态或错误原因。
    /// </summary>
    private void ShowLoginMessage(string message)
    {
        // Must run on the UI thread; async callers go through ShowLoginMessageAsync. The dialog
        // can also be dismissed by clicking the background.
        DialogManager.CreateDialog()
            .WithTitle("提示")
            .WithContent(message)
            .WithActionButton("关闭 ", _ =>
            {
            }, true, "Flat")
            .Dismiss().ByClickingBackground()
            .TryShow();
    }

    private void RefreshScriptsInBackground()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                // Waits 5000 ms before loading scripts, so the load starts well after the main
                // window opens; errors are only logged.
                await Task.Delay(5000);
                await ScriptHelper.loadScriptAsync(false);
            }
            catch (Exception e)
            {
                QiLog.error(e, "[Login] refresh scripts failed");
            }
        });
    }

    private async Task<bool> ShowMainWindowAfterLoginAsync()
    {
        // InvokeAsync passes back the bool that ShowMainWindowAfterLogin returns.
        return await Dispatcher.UIThread.InvokeAsync(ShowMainWindowAfterLogin);
    }

    private bool ShowMainWindowAfterLogin()
    {
        try
        {
            // The login window is hidden only after the main window has been shown. If building or
            // showing it throws, the login window stays visible and false is returned, so Login
            // resets the button.
            QiLog.warn("[Login] create MainWindow start");
            MainWindow win = new MainWindow();
            QiLog.warn("[Login] create MainWindow done");
            win.Show();
            QiLog.warn("[Login] MainWindow show called");
            _currWindow.Hide();
            QiLog.warn("[Login] LoginWindow hidden");
            return true;
        }
        catch (Exception e)
        {
            QiLog.error(e, "登录成功后打开主界面失败");
            // This is called directly rather than through the async wrapper because this method
            // already runs on the UI thread.
            ShowLoginMessage("打开主界面失败，请查看日志。");
            return false;
        }
    }
    [RelayCommand]
    void Forget()
    {
        // Shows the forgot-password window and hides this one; IsLoggingIn is set and cleared
        // within the same call.
        IsLoggingIn = true;
        new ForgetWindow().Show();
        _currWindow.Hide();
        IsLoggingIn = false;
    }

    [RelayCommand]
    void Regist()
    {
        // Same steps as Forget, but opens the registration window.
        IsLoggingIn = true;
        new RegisterWindow().Show();
        _currWindow.Hide();
        IsLoggingIn = false;
    }
}
