/*
 * Loads the signed-in member's profile and a paged list of their sub-accounts, and provides
 * commands to page through the list, refresh it, add, edit or delete a sub-account, and close the
 * tab. The session source and both loaders are injected delegates; the public constructor binds
 * them to the active Curruser and fresh MemberApi instances. loadData is the only path that fills
 * the bound properties. Each call takes a new generation number and, after every await, checks
 * that number and the session's user id and token, so a stale or cross-user response is dropped.
 * The owner user id is fixed on the first session seen, and delete schedules two delayed reloads
 * through delayReload.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SukiUI.Controls;
using SukiUI.Dialogs;
using SukiUI.Toasts;
using ZenraTix.Models;
using ZenraTix.Models.Api;
using ZenraTix.Models.Api.Member;
using ZenraTix.Models.Data;
using ZenraTix.Utilities;
using ZenraTix.ViewModels;

namespace ZenraTix.TransControls.Account;

internal partial class AccountInfoViewModel : ViewModelBase
{
    /// <summary>
    /// Set from subResp.totalitems on each successful sub-account load.
    /// </summary>
    [ObservableProperty] private int _totalItems;
    /// <summary>
    /// Sent as req.searchstatus; nothing in this class assigns it, so it stays 0 unless set from
    /// outside.
    /// </summary>
    [ObservableProperty] private int _searchStatus;
    [ObservableProperty] private int _countItems;

    /// <summary>
    /// Created on first use by getMemberApi and used only by DelEvent; loads go through the
    /// injected delegates instead.
    /// </summary>
    private MemberApi _memberApi;
    private Curruser _currUser;
    private readonly AccountInfoView _currView;
    private ISukiDialogManager _dialogManager;
    private ISukiToastManager _toastManager;
    /// <summary>
    /// Returns the current session, or null when no usable user is logged in; it is read again
    /// after each await to detect logout or a token change.
    /// </summary>
    private readonly Func<AccountInfoSession> _sessionProvider;
    private readonly Func<string, Task<MemberClientInfoResponse>> _loadMemberInfo;
    private readonly Func<SubListMemberClientRequest, Task<SubMemberListClientResponse>> _loadSubAccounts;
    /// <summary>
    /// Incremented by each loadData call that passes the owner check; IsCurrentSession compares
    /// against it so only the newest load may write results.
    /// </summary>
    private int _loadGeneration;
    /// <summary>
    /// Incremented by each delayReload so that an older pending DelayReloadAsync stops at its next
    /// check.
    /// </summary>
    private int _reloadGeneration;

    /// <summary>
    /// Each loader call builds a new MemberApi, so the two delegates share no client state.
    /// </summary>
    public AccountInfoViewModel(AccountInfoView currView, ISukiDialogManager dialogManager, ISukiToastManager toastManager)
        : this(currView, dialogManager, toastManager, GetCurrentSession, userId => new MemberApi().getMemberInfo(userId),
            request => new MemberApi().getSubMemberAccountList(request))
    {

    }

    /// <summary>
    /// The loaders are delegates so that another caller inside the assembly can supply them. The
    /// first load starts before this constructor returns.
    /// </summary>
    internal AccountInfoViewModel(
        AccountInfoView currView,
        ISukiDialogManager dialogManager,
        ISukiToastManager toastManager,
        Func<AccountInfoSession> sessionProvider,
        Func<string, Task<MemberClientInfoResponse>> loadMemberInfo,
        Func<SubListMemberClientRequest, Task<SubMemberListClientResponse>> loadSubAccounts)
    {
        this._currView = currView;
        _dialogManager = dialogManager;
        this._toastManager = toastManager;
        _sessionProvider = sessionProvider;
        _loadMemberInfo = loadMemberInfo;
        _loadSubAccounts = loadSubAccounts;
        // Pins the owner to the user active at construction; if no session exists yet, the owner
        // stays empty and loadData pins it later.
        _ownerUserId = _sessionProvider()?.UserId ?? string.Empty;
        // loadData runs synchronously up to its first await; any later exception is stored in
        // InitialLoadTask instead of being thrown here.
        InitialLoadTask = loadData();
    }

    /// <summary>
    /// Lets a caller await the first load and observe whether it failed.
    /// </summary>
    internal Task InitialLoadTask { get; }

    /// <summary>
    /// Returns null unless an active user has a non-blank uid and token; loadData and delayReload
    /// then do nothing.
    /// </summary>
    private static AccountInfoSession GetCurrentSession()
    {
        var user = new Curruser().getActiveCurrUser();
        return user != null
            && !string.IsNullOrWhiteSpace(user.curruser_uid)
            && !string.IsNullOrWhiteSpace(user.curruser_token)
            ? new AccountInfoSession(user.curruser_uid, user.curruser_token, user.curruser_ischild)
            : null;
    }

    /// <summary>
    /// Example: load A takes generation 1 and load B takes 2 before A's response arrives. A then
    /// sees 1 != 2 and discards its data, so B's results stand.
    /// </summary>
    private bool IsCurrentSession(AccountInfoSession expected, int generation)
    {
        if (generation != Volatile.Read(ref _loadGeneration)
            || !string.Equals(_ownerUserId, expected.UserId, StringComparison.Ordinal))
        {
            return false;
        }

        // Re-reads the session because the user may have logged out or switched, or the token may
        // have changed, during the await.
        var actual = _sessionProvider();
        return actual != null
            && string.Equals(actual.UserId, expected.UserId, StringComparison.Ordinal)
            && string.Equals(actual.Token, expected.Token, StringComparison.Ordinal);
    }


    private MemberApi getMemberApi()
    {
        if (_memberApi == null)
        {
            _memberApi = new MemberApi();
        }
        return _memberApi;
    }

    private Curruser getCurrUser()
    {
        if (_currUser == null)
        {
            _currUser = new Curruser();
        }
        return _currUser;
    }

    [ObservableProperty]
    private string _accountName = string.Empty;

    [ObservableProperty]
    private string _accountMobile = string.Empty;

    [ObservableProperty]
    private string _accountEmail = string.Empty;

    [ObservableProperty]
    private int _validType = 201;

    [ObservableProperty]
    private string _validTypeTxt = string.Empty;

    [ObservableProperty]
    private string _accountLevel = string.Empty;

    [ObservableProperty]
    private decimal _accountDiscount;

    [ObservableProperty]
    private string _accountRealname = string.Empty;

    [ObservableProperty]
    private string _accountScores = string.Empty;

    [ObservableProperty]
    private string _accountBeans = string.Empty;

    [ObservableProperty]
    private string _accountRegDay = string.Empty;

    [ObservableProperty]
    private bool _isChild;

    [ObservableProperty]
    private ObservableCollection<SubMemberListClientItem> _subAccountList = new ObservableCollection<SubMemberListClientItem>();

    [ObservableProperty]
    private string _searchKey = string.Empty;

    [ObservableProperty]
    private int _pageSize = 30;

    [ObservableProperty]
    private int _currPage = 1;

    [ObservableProperty]
    private int _totalPage = 1;

    /// <summary>
    /// Placeholder page text shown until the first successful sub-account load replaces it.
    /// </summary>
    [ObservableProperty]
    private string _currPageInfo = "第 0 页 / 共 0 页 ";

    /// <summary>
    /// Once set, this id is the only user whose data loadData and delayReload will accept.
    /// </summary>
    private string _ownerUserId = string.Empty;

    /// <summary>
    /// 加载数据
    /// </summary>
    private async Task loadData()
    {
        var session = _sessionProvider();
        if (session == null)
        {
            return;
        }
        // The first session seen claims ownership; a later session for a different user returns
        // without touching any property.
        if (string.IsNullOrEmpty(_ownerUserId))
        {
            _ownerUserId = session.UserId;
        }
        else if (!string.Equals(_ownerUserId, session.UserId, StringComparison.Ordinal))
        {
            return;
        }
        // Taken after the owner check, so calls that return early do not invalidate a load already
        // in flight.
        var generation = Interlocked.Increment(ref _loadGeneration);
        var userId = session.UserId;
        var infoResp = await _loadMemberInfo(userId);
        //不在加载相关数据
        if (!IsCurrentSession(session, generation))
        {
            return;
        }
        if (infoResp == null)
        {
            return;
        }
        if (infoResp.success)
        {
            // Rejects a profile whose user_id differs from the id that was requested.
            if (infoResp.userinfo == null
                || !string.Equals(infoResp.userinfo.user_id, userId, StringComparison.Ordinal))
            {
                return;
            }
            AccountName = infoResp.userinfo.user_name;
            // Code 101 fills only the mobile field; 201 and any other code fill only the email
            // field. The field that is not filled keeps its earlier value.
            switch (infoResp.userinfo.user_validtype)
            {
                case 101:
                    AccountMobile = infoResp.userinfo.user_mobile;
                    break;
                case 201:
                default:
                    AccountEmail = infoResp.userinfo.user_email;
                    break;
            }
            ValidTypeTxt = infoResp.userinfo.user_validtypeText;
            AccountLevel = infoResp.userinfo.user_level;
            // Decimal.Parse throws if user_discount is null or not a number, which ends this load
            // with an exception before the sub-account list is requested.
            AccountDiscount = Decimal.Parse(infoResp.userinfo.user_discount);
            AccountRealname = infoResp.userinfo.user_realname;
            AccountScores = infoResp.userinfo.user_scores;
            AccountBeans = infoResp.userinfo.user_beans;
            AccountRegDay = infoResp.userinfo.user_regday;
            // Taken from the session captured at the start, not from the server response.
            IsChild = session.IsChild;

            //加载子账号相关信息
            var req = new SubListMemberClientRequest();
            req.pagesize = PageSize;
            req.user_parentid = userId;
            req.pageno = CurrPage;
            req.searchkey = SearchKey;
            req.searchstatus = SearchStatus;
            var subResp = await _loadSubAccounts(req);
            // Second staleness check, because the sub-account request is another await during
            // which a newer load or a session change may have happened.
            if (!IsCurrentSession(session, generation))
            {
                return;
            }
            // On any of these failures the previous list, page count and page text stay as they
            // were, and only a warning toast is shown.
            if (subResp == null || subResp.code != 0 || subResp.type != "success" || subResp.items == null)
            {
                _toastManager.CreateToast()
                    .OfType(NotificationType.Warning)
                    .WithTitle("提示")
                    .WithContent("子账号列表同步失败，请稍后刷新重试。")
                    .Dismiss().After(TimeSpan.FromSeconds(3))
                    .Queue();
                return;
            }

            var list = subResp.items;
            // The cache file sits in the app root; its scope is keyed by the web API URL and the
            // user id, which is passed for both user arguments.
            var balanceReminderCache = new Quaretia.Shared.Notifications.BalanceReminderCache(
                System.IO.Path.Combine(QiUtil.getAppRootPath(), "balance-reminder-settings.json"));
            var cacheScope = Quaretia.Shared.Notifications.BalanceReminderCache.Scope(new CurrLine().getWebApiUrl(), userId, userId);
            foreach (var item in list)
            {
                // Each server flag and version is first fed to the cache, then the cached value is
                // read back. A null or false result gets the "not receiving" label.
                balanceReminderCache.UpdateRecipient(cacheScope, item.user_id,
                    item.receive_balance_reminder, item.balance_reminder_version);
                var receive = balanceReminderCache.GetRecipient(cacheScope, item.user_id);
                item.receive_balance_reminder_text = receive == true ? "接收" : "不接收";
            }

            // Assigning a new collection raises the property change once, instead of one change
            // per item.
            SubAccountList = new ObservableCollection<SubMemberListClientItem>(list);
            TotalPage = subResp.totalpage;
            TotalItems = subResp.totalitems;
            // Example: CurrPage 2 and TotalPage 5 give "第 2 页 / 共 5 页 ".
            CurrPageInfo = string.Concat("第 ", CurrPage, " 页 / 共 ", TotalPage, " 页 ");
        }
        else
        {
            // The profile call reported failure, so the server's message is shown and no
            // sub-accounts are requested.
            _toastManager.CreateToast().OfType(Avalonia.Controls.Notifications.NotificationType.Warning)
                .WithTitle("提示")
                .WithContent(infoResp.message)
                .Dismiss().ByClicking().Dismiss().After(TimeSpan.FromSeconds(3))
                .Queue();
        }
        return;
    }

    public async Task reloadAsync()
    {
        await loadData();
    }

    /// <summary>
    /// Ignored when there is no session or it belongs to a user other than the owner.
    /// </summary>
    public void delayReload()
    {
        var session = _sessionProvider();
        if (session == null || !string.Equals(session.UserId, _ownerUserId, StringComparison.Ordinal))
        {
            return;
        }
        var generation = Interlocked.Increment(ref _reloadGeneration);
        // The task is not awaited; DelayReloadAsync catches and logs its own exceptions.
        _ = DelayReloadAsync(session, generation);
    }

    private async Task DelayReloadAsync(AccountInfoSession session, int reloadGeneration)
    {
        try
        {
            // Timeline: wait 1.2 s, reload, wait 3 s, reload again. Before each reload it checks
            // that no newer delayReload has started and that the user id and token still match the
            // captured session.
            await Task.Delay(1200);
            if (reloadGeneration != Volatile.Read(ref _reloadGeneration)
                || _sessionProvider() is not { } first
                || first.UserId != session.UserId
                || first.Token != session.Token)
            {
                return;
            }
            await loadData();
            await Task.Delay(3000);
            if (reloadGeneration != Volatile.Read(ref _reloadGeneration)
                || _sessionProvider() is not { } second
                || second.UserId != session.UserId
                || second.Token != session.Token)
            {
                return;
            }
            await loadData();
        }
        catch (Exception ex)
        {
            QiLog.error(ex, "子账号列表延迟刷新失败");
        }
    }

    /// <summary>
    /// Expects the view's parent to be a tab item inside a TabControl and removes that tab item. A
    /// different tree shape throws, which the catch turns into a log entry and a warning.
    /// </summary>
    [RelayCommand]
    private void CloseEvent()
    {
        try
        {
            //关闭当前
            var tab = (TabControl)this._currView.Parent.Parent;
            tab?.Items.Remove(this._currView.Parent);
        }
        catch (Exception e)
        {
            QiLog.error(e, "退出失败");
            _toastManager.CreateToast()
                        .OfType(Avalonia.Controls.Notifications.NotificationType.Warning)
                        .WithTitle("提示")
                        .WithContent("退出失败.")
                        .Dismiss().ByClicking().Dismiss().After(TimeSpan.FromSeconds(3))
                        .Queue();
        }
    }

    /// <summary>
    /// The success toast is shown once loadData completes, including when loadData returned early
    /// without loading.
    /// </summary>
    [RelayCommand]
    private async Task RefreshEvent()
    {
        await loadData();
        _toastManager.CreateToast().OfType(NotificationType.Success)
            .WithTitle("提示")
            .WithContent("重新加载完成")
            .Dismiss().ByClicking().Dismiss().After(TimeSpan.FromSeconds(3))
            .Queue();
    }

    /// <summary>
    /// Example: CurrPage 3 moves to 2 and reloads; CurrPage 1 would give 0, so the page stays and a
    /// warning is shown.
    /// </summary>
    [RelayCommand]
    private async Task PrevEvent()
    {
        int cur = this.CurrPage;
        cur -= 1;
        if (cur >= 1)
        {
            this.CurrPage = cur;
            await loadData();
        }
        else
        {
            _toastManager.CreateToast().OfType(Avalonia.Controls.Notifications.NotificationType.Warning)
                .WithTitle("提示")
                .WithContent("已到第一页")
                .Dismiss().ByClicking().Dismiss().After(TimeSpan.FromSeconds(3))
                .Queue();
        }
    }

    /// <summary>
    /// Bounded by TotalPage from the last successful response; with the initial TotalPage of 1, no
    /// next page is allowed until a load reports more.
    /// </summary>
    [RelayCommand]
    private async Task NextEvent()
    {
        int cur = this.CurrPage;
        cur += 1;
        if (cur <= this.TotalPage)
        {
            this.CurrPage = cur;
            await loadData();
        }
        else
        {
            _toastManager.CreateToast().OfType(Avalonia.Controls.Notifications.NotificationType.Warning)
                .WithTitle("提示")
                .WithContent("已到最后页")
                .Dismiss().ByClicking().Dismiss().After(TimeSpan.FromSeconds(3))
                .Queue();
        }
    }

    /// <summary>
    /// Only displays the current page number; it does not load anything.
    /// </summary>
    [RelayCommand]
    private void PageChange()
    {
        _toastManager.CreateToast().OfType(Avalonia.Controls.Notifications.NotificationType.Warning)
            .WithTitle("提示")
            .WithContent("当前页：" + this.CurrPage)
            .Dismiss().ByClicking().Dismiss().After(TimeSpan.FromSeconds(3))
            .Queue();
    }

    /// <summary>
    /// A non-empty id opens the sub-account edit dialog for that id; an empty or null id shows a
    /// warning.
    /// </summary>
    public void UpdateInfoEvent(string id)
    {
        if (!String.IsNullOrEmpty(id))
        {
            _dialogManager.CreateDialog()
                .WithViewModel(dialog => new AccountSubEditView(dialog, _toastManager, this._currView, id))
                .TryShow();
        }
        else
        {
            _toastManager.CreateToast().OfType(Avalonia.Controls.Notifications.NotificationType.Warning)
                .WithTitle("提示")
                .WithContent("未选中任何信息")
                .Dismiss().ByClicking().Dismiss().After(TimeSpan.FromSeconds(3))
                .Queue();
        }
    }

    /// <summary>
    /// An empty id tells the edit dialog to create a new sub-account.
    /// </summary>
    [RelayCommand]
    private void AddEvent()
    {
        _dialogManager.CreateDialog()
            .WithViewModel(dialog => new AccountSubEditView(dialog, _toastManager, this._currView, ""))
            .TryShow();
    }

    /// <summary>
    /// Same reload as RefreshEvent, but shows a different success message.
    /// </summary>
    [RelayCommand]
    private async Task LoadEvent()
    {
        await reloadAsync();
        _toastManager.CreateToast().OfType(Avalonia.Controls.Notifications.NotificationType.Success)
            .WithTitle("提示")
            .WithContent("重新导入完成")
            .Dismiss().ByClicking().Dismiss().After(TimeSpan.FromSeconds(3))
            .Queue();
    }

    /// <summary>
    /// Finds the grid by name in the view and casts its selected row to SubMemberListClientItem;
    /// returns an empty string when no row is selected.
    /// </summary>
    private string GetSelectItemId()
    {
        string id = string.Empty;
        var grid = this._currView.FindControl<DataGrid>("SubAccountListGrid");
        var item = grid.SelectedItem;
        if (item != null)
        {
            id = ((SubMemberListClientItem)item).user_id;
        }
        return id;
    }

    [RelayCommand]
    private void UpdateEvent()
    {
        var selectId = GetSelectItemId();
        if (!String.IsNullOrEmpty(selectId))
        {
            _dialogManager.CreateDialog()
                .WithViewModel(dialog => new AccountSubEditView(dialog, _toastManager, this._currView, selectId))
                .TryShow();
        }
        else
        {
            _toastManager.CreateToast().OfType(Avalonia.Controls.Notifications.NotificationType.Warning)
                .WithTitle("提示")
                .WithContent("未选中任何信息")
                .Dismiss().ByClicking().Dismiss().After(TimeSpan.FromSeconds(3))
                .Queue();
        }
    }

    /// <summary>
    /// Deletes the single selected sub-account after confirmation. On success it calls delayReload
    /// instead of reloading at once.
    /// </summary>
    [RelayCommand]
    private async Task DelEvent()
    {
        var selectId = GetSelectItemId();
        if (!String.IsNullOrEmpty(selectId))
        {
            var result = await SukiDialogExtensions.ShowConfirmAsync(_dialogManager, "提示", "确定要删除选中的信息吗。", "确定", "取消");
            if (!result)
            {
                return;
            }
            var ids = new System.Collections.Generic.List<string>();
            ids.Add(selectId);

            // The parent id comes from the active Curruser directly rather than through
            // _sessionProvider.
            var suid = getCurrUser().getActiveCurrUser().curruser_uid;
            var req = new DelSubMemberInfoClientRequest();
            req.userids = ids;
            req.user_parentid = suid;
            var apiResult = await getMemberApi().delSubUserInfo(req);
            if (apiResult.result)
            {
                _toastManager.CreateToast().OfType(Avalonia.Controls.Notifications.NotificationType.Success)
                    .WithTitle("提示")
                    .WithContent("删除成功")
                    .Dismiss().ByClicking().Dismiss().After(TimeSpan.FromSeconds(3))
                    .Queue();
                //重新加载
                delayReload();
            }
            else
            {
                _toastManager.CreateToast().OfType(Avalonia.Controls.Notifications.NotificationType.Warning)
                    .WithTitle("提示")
                    .WithContent(apiResult.message)
                    .Dismiss().ByClicking().Dismiss().After(TimeSpan.FromSeconds(3))
                    .Queue();
            }

        }
        else
        {
            _toastManager.CreateToast().OfType(Avalonia.Controls.Notifications.NotificationType.Warning)
                .WithTitle("提示")
                .WithContent("未选中任何信息")
                .Dismiss().ByClicking().Dismiss().After(TimeSpan.FromSeconds(3))
                .Queue();
        }
    }



}
