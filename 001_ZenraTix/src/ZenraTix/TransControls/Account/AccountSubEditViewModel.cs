/*
 * Backs a dialog that creates or edits a sub-account of the logged-in owner. The constructor
 * records the owner's uid. When given an id, it enters edit mode, seeds the balance-reminder flag
 * from a local JSON cache and starts loading the member's details through MemberApi. SubmitEvent
 * refuses to save until those details have loaded and while the active user still matches the
 * recorded owner. It then validates the form, sends the save request, updates the cache, asks the
 * parent account view to reload and closes the dialog. Both async paths stop quietly if the active
 * user changes while a request is awaited.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Threading.Tasks;
using ZenraTix.Models;
using ZenraTix.Models.Api;
using ZenraTix.Models.Api.Member;
using ZenraTix.Models.Data;
using ZenraTix.ViewModels;
using Quaretia.Shared.Notifications;
using SukiUI.Controls;
using SukiUI.Dialogs;
using SukiUI.Toasts;
using Avalonia.Controls.Notifications;

namespace ZenraTix.TransControls.Account;

public partial class AccountSubEditViewModel : ViewModelBase
{
    /// <summary>
    /// 会员ID
    /// </summary>
    [ObservableProperty]
    private string _userId = string.Empty;

    /// <summary>
    /// 会员账号
    /// </summary>
    [ObservableProperty]
    private string _userName = string.Empty;

    /// <summary>
    /// 会员密码
    /// </summary>
    [ObservableProperty]
    private string _userPassword = string.Empty;

    [ObservableProperty]
    private string _passwordWatermark = "请输入密码";

    /// <summary>
    /// 会员真实姓名
    /// </summary>
    [ObservableProperty]
    private string _userRealName = string.Empty;

    /// <summary>
    /// The three sex flags act as a single choice. setInfo clears all three and then sets one;
    /// SubmitEvent sends male as 1, female as 0 and anything else as -1.
    /// </summary>
    [ObservableProperty]
    private bool _isUserSexUndisclosed = true;
    [ObservableProperty]
    private bool _isUserSexMale = false;
    [ObservableProperty]
    private bool _isUserSexFemale = false;

    /// <summary>
    /// 每日限制字数
    /// </summary>
    [ObservableProperty]
    private bool _userIsLimit = false;

    /// <summary>
    /// Sent as a real limit only when UserIsLimit is set, and in that case SubmitEvent rejects zero
    /// or negative values.
    /// </summary>
    [ObservableProperty]
    private decimal _userLimitNum = 0;

    /// <summary>
    /// 子账号备注
    /// </summary>
    [ObservableProperty]
    private string _userRemark = string.Empty;


    /// <summary>
    /// Saved as status 1 when true and 2 when false; on load, only the string "1" gives true.
    /// </summary>
    [ObservableProperty]
    private bool _userStatus = true;

    [ObservableProperty]
    private bool _receiveBalanceReminder = false;

    [ObservableProperty]
    private bool _isSubmitIn = false;


    private AccountSubEditView _currView;
    private ISukiDialog _suDialog;
    private ISukiToastManager _suToastManager;
    private AccountInfoView _parentView;

    /// <summary>
    /// Set only when the constructor receives a non-empty id.
    /// </summary>
    private bool _isEdit = false;


    private MemberApi? _memberApi;
    private Curruser? _currUser;
    /// <summary>
    /// Active user's uid captured at construction. It is compared with the current active user
    /// before saving and after every await, so a login switch while the dialog is open stops the
    /// load or the post-save steps.
    /// </summary>
    private readonly string _ownerUserId;
    /// <summary>
    /// True from the start when creating (empty id). When editing, it becomes true only after
    /// setInfo applies a matching response, and SubmitEvent is blocked until then.
    /// </summary>
    private bool _detailsLoaded;


    public AccountSubEditViewModel(AccountSubEditView currView, ISukiDialog dialog, ISukiToastManager suToastManager, AccountInfoView parentView, string id = "")
    {
        _currView = currView;
        _suDialog = dialog;
        _suToastManager = suToastManager;
        _parentView = parentView;
        _ownerUserId = getCurrUser().getActiveCurrUser()?.curruser_uid ?? string.Empty;
        // An empty id means create mode, which has no details to wait for.
        _detailsLoaded = string.IsNullOrEmpty(id);
        if (!string.IsNullOrEmpty(id))
        {
            UserId = id;
            _isEdit = true;
            _passwordWatermark = "如需修改密码，请输入";
            // The cache is keyed by a scope built from the web API URL and the owner uid, which is
            // passed twice. Reading it before the server replies lets the checkbox show the last
            // known value, and "== true" turns a missing entry (null) into false.
            var balanceReminderCache = new BalanceReminderCache(System.IO.Path.Combine(QiUtil.getAppRootPath(), "balance-reminder-settings.json"));
            var balanceReminderScope = BalanceReminderCache.Scope(new CurrLine().getWebApiUrl(), _ownerUserId, _ownerUserId);
            ReceiveBalanceReminder = balanceReminderCache.GetRecipient(balanceReminderScope, id) == true;
            // Not awaited, so the constructor returns while the request is still in flight.
            setInfo(id);
        }
    }

    private MemberApi getMemberApi()
    {
        // Created on first use and reused for later calls; getCurrUser below works the same way.
        return _memberApi ??= new MemberApi();
    }

    private Curruser getCurrUser()
    {
        return _currUser ??= new Curruser();
    }

    /// <summary>
    /// Loads one sub-member's details into the form properties. With an empty id, it only resets
    /// the sex choice to undisclosed.
    /// </summary>
    private async Task setInfo(string id)
    {

        if (string.IsNullOrEmpty(id))
        {
            IsUserSexUndisclosed = true;
            IsUserSexMale = false;
            IsUserSexFemale = false;
            return;
        }

        var request = new GetSubMemberInfoClientRequest();
        request.user_id = UserId;
        // The null-forgiving operator assumes an active user exists at this point.
        request.user_parentid = getCurrUser().getActiveCurrUser()!.curruser_uid;

        var response = await getMemberApi().getSubMemberInfo(request);
        if (response.type == "success" && response.code == 0)
        {
            // The response is applied only when it describes the id that was asked for.
            if (response.result.user_id == id)
            {
                // If the active user changed during the await, nothing is applied and
                // _detailsLoaded stays false, so saving remains blocked.
                if (getCurrUser().getActiveCurrUser()?.curruser_uid != _ownerUserId)
                {
                    return;
                }
                UserName = response.result.user_name;
                // The password is never loaded, so a blank field on edit means the existing
                // password is kept.
                UserPassword = string.Empty;
                UserRealName = response.result.user_realname;
                IsUserSexUndisclosed = false;
                IsUserSexMale = false;
                IsUserSexFemale = false;
                // For example, "0" selects female, "1" selects male, and "2" or any other number
                // selects undisclosed.
                var sex = int.Parse(response.result.user_sex);
                switch (sex)
                {
                    case 0: IsUserSexFemale = true; break;
                    case 1: IsUserSexMale = true; break;
                    default: IsUserSexUndisclosed = true; break;
                }

                if (response.result.user_islimit == 1)
                {
                    UserIsLimit = true;
                    // user_limitchars is converted to decimal through its string form.
                    UserLimitNum = decimal.Parse(response.result.user_limitchars.ToString());
                }
                else
                {
                    UserIsLimit = false;
                    UserLimitNum = 0;
                }

                if (response.result.user_status == "1")
                {
                    UserStatus = true;
                }
                else
                {
                    UserStatus = false;
                }
                UserRemark = response.result.user_remark;
                // The server's value replaces the cached value shown by the constructor. It is
                // then written back to the cache together with the server's version number.
                ReceiveBalanceReminder = response.result.receive_balance_reminder;
                var balanceReminderCache = new BalanceReminderCache(System.IO.Path.Combine(QiUtil.getAppRootPath(), "balance-reminder-settings.json"));
                var balanceReminderScope = BalanceReminderCache.Scope(new CurrLine().getWebApiUrl(), _ownerUserId, _ownerUserId);
                balanceReminderCache.UpdateRecipient(balanceReminderScope, id, ReceiveBalanceReminder, response.result.balance_reminder_version);
                _detailsLoaded = true;
            }
        }
    }

    [RelayCommand]
    private async Task SubmitEvent()
    {
        // Blocks saving while edit details are still loading, when no owner uid was captured, or
        // when a different user is now active.
        if (!_detailsLoaded || string.IsNullOrEmpty(_ownerUserId) || getCurrUser().getActiveCurrUser()?.curruser_uid != _ownerUserId)
        {
            _suToastManager.CreateToast()
                .OfType(NotificationType.Error)
                .WithTitle("提示")
                .WithContent("账号信息尚未加载或登录已变化，请重新打开后重试。")
                .Dismiss()
                .After(TimeSpan.FromSeconds(3), true)
                .Queue();
            return;
        }
        // Values are trimmed before validation and before they are sent, so surrounding spaces
        // never reach the server.
        var username = UserName.Trim();
        var userpwd = UserPassword.Trim();
        var userRealName = UserRealName.Trim();
        int userSex = -1;
        if (IsUserSexMale)
        {
            userSex = 1;
        }
        else if (IsUserSexFemale)
        {
            userSex = 0;
        }

        var userStatus = 2;
        if (UserStatus)
        {
            userStatus = 1;
        }

        var userremark = UserRemark.Trim();



        // flag and msg collect every validation failure, not just the first. For example, a new
        // account with a bad username and no password shows "用户名格式不正确;密码不能为空;" in one toast.
        var flag = true;


        var msg = string.Empty;

        int userIsLimit = 0;
        decimal limitNum = 0;

        if (UserIsLimit)
        {
            userIsLimit = 1;
            limitNum = UserLimitNum;
            if (limitNum <= 0)
            {
                msg += "每日限制字符数必须大于0;";
                flag = false;
            }
        }



        if (!QiUtil.validUserName(username))
        {
            msg += "用户名格式不正确;";
            flag = false;
        }

        // An empty UserId means create, and only then is a password required.
        if (string.IsNullOrEmpty(UserId))
        {
            //新建需要密码
            if (string.IsNullOrEmpty(userpwd))
            {
                msg += "密码不能为空;";
                flag = false;
            }
        }

        // The password format is checked only when a password was typed, so editing with a blank
        // password skips this check.
        if (userpwd.Length > 0)
        {
            if (!QiUtil.validPassword(userpwd))
            {
                msg += "密码格式不正确;";
                flag = false;
            }
        }


        if (flag)
        {
            var request = new SaveSubMemberInfoClientRequest();
            request.user_id = UserId;
            request.user_name = username;
            request.user_password = userpwd;
            request.user_realname = userRealName;
            request.user_sex = userSex;
            request.user_status = userStatus;
            request.user_remark = userremark;

            request.user_islimit = userIsLimit;
            request.user_limitchars = limitNum;
            request.receive_balance_reminder = ReceiveBalanceReminder;


            // The parent id and name come from the active user at send time. The guard above has
            // already matched that user against _ownerUserId.
            request.user_parentid = getCurrUser().getActiveCurrUser()!.curruser_uid;
            request.user_parentname = getCurrUser().getActiveCurrUser()!.curruser_uname;


            var response = await getMemberApi().saveSubUserInfo(request);
            if (response.result)
            {
                // The active user changed during the save, so the cache, the parent reload, the
                // toast and the dialog close are all skipped.
                if (getCurrUser().getActiveCurrUser()?.curruser_uid != _ownerUserId)
                {
                    return;
                }
                // The cache is updated only when the server returns an id, the reminder flag and a
                // version. This gives a newly created account its cache entry under the new id.
                if (!string.IsNullOrEmpty(response.user_id))
                {
                    if (response.receive_balance_reminder is not null &&
                        response.balance_reminder_version is not null)
                    {
                        var balanceReminderCache = new BalanceReminderCache(System.IO.Path.Combine(QiUtil.getAppRootPath(), "balance-reminder-settings.json"));
                        var balanceReminderScope = BalanceReminderCache.Scope(new CurrLine().getWebApiUrl(), _ownerUserId, _ownerUserId);
                        balanceReminderCache.UpdateRecipient(
                            balanceReminderScope,
                            response.user_id,
                            response.receive_balance_reminder.Value,
                            response.balance_reminder_version.Value);
                    }
                }

                // Asks the parent list to reload, but only if its DataContext is an
                // AccountInfoViewModel.
                if (_parentView.DataContext is AccountInfoViewModel vm)
                {
                    vm.delayReload();
                }

                _suToastManager.CreateToast()
                    .OfType(NotificationType.Information)
                    .WithTitle("提示")
                    .WithContent("保存成功。")
                    .Dismiss().After(TimeSpan.FromSeconds(3), true)
                    .Dismiss().ByClicking()
                    .Queue();

                // The dialog closes only on a successful save. On a failed save or failed
                // validation it stays open with the entered values kept, so the user can correct
                // them.
                _suDialog.Dismiss();
            }
            else
            {
                // Shows the server's own message as the error text.
                _suToastManager.CreateToast()
                    .OfType(NotificationType.Error)
                    .WithTitle("提示")
                    .WithContent(response.message)
                    .Dismiss().After(TimeSpan.FromSeconds(3), true)
                    .Dismiss().ByClicking()
                    .Queue();

            }
        }
        else
        {
            _suToastManager.CreateToast()
                .OfType(NotificationType.Error)
                .WithTitle("提示")
                .WithContent(msg)
                .Dismiss().After(TimeSpan.FromSeconds(3), true)
                .Dismiss().ByClicking()
                .Queue();
        }





    }



    [RelayCommand]
    private void CancelEvent()
    {
        // Closes the dialog without sending anything; the parent view is not reloaded.
        _suDialog.Dismiss();
    }

}
