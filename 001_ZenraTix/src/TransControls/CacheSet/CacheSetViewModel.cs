/*
 * Backs a cache-settings window. The constructor loads the stored member settings record and
 * copies its two cache-day counts into bindable properties. The OK command writes those counts
 * back and saves the record through a new MemberSet. Two generated commands clear the chat log and
 * the translation cache through TransHelper. Every action reports progress and outcome in the
 * window's InfoMsgBar, so the view must contain an InfoBar with that name.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SukiUI.Controls;
using ZenraTix.Models.Data;
using ZenraTix.Models.Data.Entity;
using ZenraTix.Models.Trans;
using ZenraTix.ViewModels;

namespace ZenraTix.TransControls.CacheSet;

internal partial class CacheSetViewModel : ViewModelBase
{
    /// <summary>
    /// Record loaded once in the constructor and reused on save, so fields not edited here are
    /// written back with their loaded values.
    /// </summary>
    private MemberSetEntity _setinfo;
    private int _cacheDays;

    public int CacheDays
    {
        get => _cacheDays;
        set => SetAndRaise(ref _cacheDays, value);
    }

    private int _trCacheDays;

    public int TrCacheDays
    {
        get => _trCacheDays;
        set => SetAndRaise(ref _trCacheDays, value);
    }
    /// <summary>
    /// Owning window, used to look up the InfoBar and to close on cancel.
    /// </summary>
    private CacheSetWindow _currWindow;

    public RelayCommand OkCommand { get; }
    public RelayCommand CancelCommand { get; }

    public CacheSetViewModel(CacheSetWindow currWin)
    {
        _currWindow = currWin;
        OkCommand = new RelayCommand(ExecuteOkCommand, CanExecuteOkCommand);
        CancelCommand = new RelayCommand(ExecuteCancelCommand, CanExecuteCancelCommand);

        MemberSet setManager = new MemberSet();
        _setinfo = setManager.getMembersetInfo();

        this.CacheDays = _setinfo.memberset_cachedays;
        this.TrCacheDays = _setinfo.memberset_trcachedays;
    }

    private void ExecuteOkCommand()
    {
        InfoBar Info = _currWindow.FindControl<InfoBar>("InfoMsgBar")!;
        Info.IsOpen = true;
        Info.Message = "保存中...";
        Info.Severity = NotificationType.Information;

        // Zero or negative input is stored as 0: for example, -3 saves 0 and 7 saves 7.
        int cacheDays = 0;
        if (this.CacheDays > 0)
            cacheDays = this.CacheDays;
        _setinfo.memberset_cachedays = cacheDays;

        int trCacheDays = 0;
        if (this.TrCacheDays > 0)
            trCacheDays = this.TrCacheDays;
        _setinfo.memberset_trcachedays = trCacheDays;

        // Each save writes the proxy as off, with empty type, host, port, user name and password,
        // whatever values were loaded.
        _setinfo.memberset_isproxy = 0;
        _setinfo.memberset_proxytype = string.Empty;
        _setinfo.memberset_proxyhost = string.Empty;
        _setinfo.memberset_proxyport = string.Empty;
        _setinfo.memberset_proxyusername = string.Empty;
        _setinfo.memberset_proxypassword = string.Empty; 

        MemberSet setManager = new MemberSet();

        // The bar's text and severity follow the boolean that saveMemberSet returns.
        if (setManager.saveMemberSet(_setinfo))
        {
            Info.Message = "保存成功";
            Info.Severity = NotificationType.Success;
        }
        else
        {
            Info.Message = "保存失败";
            Info.Severity = NotificationType.Warning;
        }
    }

    private bool CanExecuteOkCommand()
    {
        return true;
    }

    private void ExecuteCancelCommand()
    {
        _currWindow.Close();
    }

    private bool CanExecuteCancelCommand()
    {
        return true;
    }

    /// <summary>
    /// The toolkit generates a ClearTrCacheCommand property from this method for the view to bind.
    /// </summary>
    [RelayCommand]
    private void ClearTrCache()
    {
        InfoBar Info = _currWindow.FindControl<InfoBar>("InfoMsgBar")!;
        Info.IsOpen = true;
        Info.Message = "正在清理...";
        Info.Severity = NotificationType.Information;

        TransHelper transHlp=new TransHelper();
        transHlp.clearChatLog(true);

        // This success message is set as soon as clearChatLog returns; its outcome is not checked.
        Info.Message = "聊天历史记录已清空。";
        Info.Severity = NotificationType.Success;
    }

    [RelayCommand]
    private void ClearCache()
    {
        InfoBar Info = _currWindow.FindControl<InfoBar>("InfoMsgBar")!;
        Info.IsOpen = true;
        Info.Message = "正在清理...";
        Info.Severity = NotificationType.Information;

        TransHelper transHlp=new TransHelper();
        transHlp.clearChatCache(true);

        Info.Message = "翻译缓存已清空。";
        Info.Severity = NotificationType.Success;
    }
}
