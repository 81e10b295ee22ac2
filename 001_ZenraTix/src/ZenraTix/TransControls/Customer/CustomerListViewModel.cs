/*
 * Backs a paged customer list grid whose rows come from CommentHelper search results, plus a panel
 * of follow-up reminder settings. loadData copies the paging and search state into the shared
 * _searchInfo, runs the query and writes the page counters and rows back; reload also rebinds the
 * DataGrid that it finds by name in _currView. The commands for searching, paging, editing,
 * deleting and exporting act on the grid's selected row and report through toasts and dialogs.
 * InitializeReminderSettings fills the reminder properties while a loading flag holds back the
 * save that each property setter and each option's selection change would otherwise trigger.
 */
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SukiUI.Controls;
using SukiUI.Dialogs;
using SukiUI.Toasts;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Quaretia.Shared.Comments;
using ZenraTix.Models;
using ZenraTix.Models.Comment;
using ZenraTix.Models.Data;
using ZenraTix.Models.Notifications;
using ZenraTix.Utilities;
using ZenraTix.ViewModels;

namespace ZenraTix.TransControls.Customer
{
    public partial class CustomerListViewModel : ViewModelBase
    {
        /// <summary>
        /// Created on first use by getCommentHelper; search, delete and export all go through this
        /// one instance.
        /// </summary>
        private CommentHelper? _commentHelper;
        private Curruser? _currUser;
        /// <summary>
        /// One search request is reused, and loadData overwrites only its page size, page and key
        /// before each query, so fields not set there keep their earlier values.
        /// </summary>
        private CommentSearchInfo _searchInfo;

        [ObservableProperty]
        private string _searchKey;
        /// <summary>
        /// The current page is taken back from the result rather than kept as requested, so the
        /// page the helper reports wins. For example, CurrPage 2 and TotalPage 7 produce the label
        /// " 第 2 页 / 共 7 页 ".
        /// </summary>
        private void loadData()
        {
            _searchInfo.pageSize= PageSize;
            _searchInfo.currPage= CurrPage;
            _searchInfo.searchKey= SearchKey;

            var result= getCommentHelper().getSearchResult(_searchInfo);
            CurrPage= result.currPage;
            TotalPage= result.countPage;
            CountItems= result.count;
            CurrPageInfo=" 第 "+CurrPage +" 页 / 共 "+TotalPage+" 页 ";

            // A new collection replaces the old one on each load, so bindings see a single
            // CustomerList change rather than per-item updates.
            CustomerList = new ObservableCollection<CommentSearchItem>(result.items);
        }

        [ObservableProperty]
        private int _pageSize;

        /// <summary>
        /// A change of CurrPage re-evaluates both navigation flags, while TotalPage below affects
        /// only CanNextPage.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanPreviousPage))]
        [NotifyPropertyChangedFor(nameof(CanNextPage))]
        private int _currPage;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanNextPage))]
        private int _totalPage;

        [ObservableProperty]
        private int _countItems;

        /// <summary>
        /// With CurrPage 1 and TotalPage 1, both flags are false.
        /// </summary>
        public bool CanPreviousPage => CurrPage > 1;
        public bool CanNextPage => CurrPage < TotalPage;

        [ObservableProperty]
        private string _currPageInfo;

        private CustomerListView _currView;

        private ISukiDialogManager _dialogManager;
        private ISukiToastManager _toastManager;

        [RelayCommand]
        private void SearchEvent()
        {
            // A new search restarts at page 1 so an old page number is not applied to a new result
            // set.
            CurrPage = 1;
            reload();
        }
        [RelayCommand]
        private void ResetSearchEvent()
        {
            // Clearing the key and reusing SearchEvent reloads page 1 with no filter.
            SearchKey=string.Empty;
            SearchEvent();
        }

        [ObservableProperty]
        private ObservableCollection<CommentSearchItem> _customerList;

        /// <summary>
        /// Unlike loadData alone, this also pushes the new rows into the named grid, and does
        /// nothing to the grid when the name is not found.
        /// </summary>
        public void reload()
        {
            loadData();

            var grid=_currView.FindControl<DataGrid>("CustomerListGrid");
            if (grid != null)
            {
                // Resetting to null before assigning makes the grid rebind even when the reference
                // would be unchanged.
                grid.ItemsSource = null;
                grid.ItemsSource = CustomerList;
            }
        }

        private CommentHelper getCommentHelper()
        {
            _commentHelper ??= new CommentHelper();
            return _commentHelper;
        }
        private Curruser getCurrUser()
        {
            _currUser ??= new Curruser();
            return _currUser;
        }

        /// <summary>
        /// Returns 0 when no row is selected; callers treat only an id above 0 as a selection. The
        /// row's comment_id is held as a string and parsed here.
        /// </summary>
        private long GetSelectItemId()
        {
            var dataGrid=_currView.FindControl<DataGrid>("CustomerListGrid");
            long id = 0;
            var item=dataGrid.SelectedItem;
            if(item != null)
            {
                id=long.Parse(((CommentSearchItem)item).comment_id);
            }
            return id;
        }

        [RelayCommand]
        private void CloseEvent()
        {
            try
            {
                // Expects the view to sit inside a container whose parent is the TabControl; if
                // the cast throws, the catch logs the error and shows a warning toast.
                TabControl tabControl = (TabControl)this._currView.Parent.Parent;
                if (tabControl != null)
                {
                    // Removing the view's parent container from the tab control closes its tab.
                    tabControl.Items.Remove(this._currView.Parent);
                }
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "退出失败");
                _toastManager.CreateToast().OfType(NotificationType.Warning).Dismiss().After(TimeSpan.FromSeconds(3)).Dismiss().ByClicking().WithTitle("提示").WithContent("退出失败.").Queue();
            }
        }
        [RelayCommand]
        private void RefreshEvent()
        {
            // Calls only loadData, whereas LoadEvent calls reload, which also rebinds the grid.
            loadData();
            _toastManager.CreateToast().OfType(NotificationType.Success).Dismiss().After(TimeSpan.FromSeconds(3)).Dismiss().ByClicking().WithTitle("提示").WithContent("重新加载完成").Queue();
        }

        [RelayCommand]
        private void UpdateEvent()
        {
            var id = GetSelectItemId();
            if (id > 0)
            {
                // The edit dialog receives the toast manager, the view and the selected row's id.
                _dialogManager.CreateDialog()
               .WithViewModel(dialog => new CustomerEditView(dialog, _toastManager,_currView, id))
               .TryShow();
            }
            else
            {
                _toastManager.CreateToast().OfType(NotificationType.Warning).Dismiss().After(TimeSpan.FromSeconds(3)).Dismiss().ByClicking().WithTitle("提示").WithContent("未选中任何信息").Queue();
            }
            
        }
        [RelayCommand]
        private void LoadEvent()
        {
            reload();
            _toastManager.CreateToast().OfType(NotificationType.Success).Dismiss().After(TimeSpan.FromSeconds(3)).Dismiss().ByClicking().WithTitle("提示").WithContent("重新导入完成").Queue();
        }
        [RelayCommand]
        private async Task DelEvent()
        {
            var id = GetSelectItemId();
            if (id > 0)
            {
                // Declining the confirmation returns without deleting anything.
                if(! await _dialogManager.ShowConfirmAsync("提示","确定要删除选中的信息吗。"))
                {
                    return;
                }

                List<long> ids = new List<long>();
                ids.Add(id);
                var uId=getCurrUser().getActiveCurrUser().curruser_uid;
                // delComments takes a list, here holding one id; on success reload refreshes the
                // current page.
                if ( getCommentHelper().delComments(ids))
                {
                    reload();
                    _toastManager.CreateToast().OfType(NotificationType.Success).Dismiss().After(TimeSpan.FromSeconds(3)).Dismiss().ByClicking().WithTitle("提示").WithContent("删除成功").Queue();
                }
                else
                {
                    _toastManager.CreateToast().OfType(NotificationType.Warning).Dismiss().After(TimeSpan.FromSeconds(3)).Dismiss().ByClicking().WithTitle("提示").WithContent("删除失改，请重试").Queue();
                }
            }
            else
            {
                _toastManager.CreateToast().OfType(NotificationType.Warning).Dismiss().After(TimeSpan.FromSeconds(3)).Dismiss().ByClicking().WithTitle("提示").WithContent("未选中任何信息").Queue();
            }
        }

        [RelayCommand]
        private void PrevEvent()
        {
            // From page 1 the new page is 0, which fails the check and shows a warning instead.
            int newPage = CurrPage - 1;
            if (newPage >= 1)
            {
                CurrPage = newPage;
                reload();
            }
            else
            {
                _toastManager.CreateToast().OfType(NotificationType.Warning).Dismiss().After(TimeSpan.FromSeconds(3)).Dismiss().ByClicking().WithTitle("提示").WithContent($"已到第一页").Queue();
            }
        }

        [RelayCommand]
        private void NextEvent()
        {
            // With CurrPage 3 and TotalPage 3 the new page is 4, above the total, so only a
            // warning is shown.
            int newPage = CurrPage + 1;
            if (newPage <= this.TotalPage)
            {
                CurrPage = newPage;
                reload();
            }
            else
            {
                _toastManager.CreateToast().OfType(NotificationType.Warning).Dismiss().After(TimeSpan.FromSeconds(3)).Dismiss().ByClicking().WithTitle("提示").WithContent("已到最后页").Queue();
            }
        }

        [RelayCommand]
        private void PageChange()
        {
            // Reads the backing field directly, which holds the same value as CurrPage.
            _toastManager.CreateToast().OfType(NotificationType.Warning).Dismiss().After(TimeSpan.FromSeconds(3)).Dismiss().ByClicking().WithTitle("提示").WithContent("当前页：" + _currPage.ToString()).Queue();
        }

        /// <summary>
        /// Same dialog flow as UpdateEvent, but the id comes from the caller instead of the grid
        /// selection and is held to the same id &gt; 0 rule.
        /// </summary>
        public void UpdateInfoEvent(long id)
        {
            if (id > 0)
            {
                _dialogManager.CreateDialog()
               .WithViewModel(dialog => new CustomerEditView(dialog, _toastManager, _currView, id))
               .TryShow();
            }
            else
            {
                _toastManager.CreateToast().OfType(NotificationType.Warning).Dismiss().After(TimeSpan.FromSeconds(3)).Dismiss().ByClicking().WithTitle("提示").WithContent("未选中任何信息").Queue();
            }

        }

        [RelayCommand]
        private async Task ExportEvent()
        {
            // The export ignores the on-screen search: isAll is true, the key and status list are
            // empty and the end time is DateTime.MaxValue.
            var exportInfo= new CommentExportInfo();
            exportInfo.uId = getCurrUser().getActiveCurrUser().curruser_uid;
            exportInfo.isAll=true;
            exportInfo.searchKey = string.Empty;
            exportInfo.statusItems = [];
            exportInfo.endTime = DateTime.MaxValue;

           var options= new FilePickerSaveOptions
            {
                Title = "另存为...",
                SuggestedFileName = "客户信息.xlsx",
                DefaultExtension = ".xlsx",
            };
            // The save picker needs the window's StorageProvider, found by walking up the visual
            // tree from the view.
            var topLevel = _currView.FindAncestorOfType<SukiWindow>();
            var result = await topLevel.StorageProvider.SaveFilePickerAsync(options);
            if (result is not null)
            {
                // The chosen file's local path is where the helper writes the workbook; a
                // cancelled picker yields null and nothing is exported.
                var outputFile = result.TryGetLocalPath();
                getCommentHelper().exportExcel(exportInfo, outputFile);
            }
        }

        /// <summary>
        /// Holds one option per entry in CustomerFollowUpStatuses.All, and each option saves the
        /// settings when its selection changes.
        /// </summary>
        public ObservableCollection<CustomerFollowUpReminderOption> ReminderStatusOptions { get; } = [];

        /// <summary>
        /// True while InitializeReminderSettings assigns properties, so the setters' automatic
        /// saves are skipped during loading.
        /// </summary>
        private bool _loadingReminderSettings;
        /// <summary>
        /// Taken from the loaded settings and written back unchanged on every save.
        /// </summary>
        private string? _reminderUserId;
        private bool _reminderEnabled;
        private decimal? _reminderTimeoutSeconds;
        private string? _reminderSaveMessage;

        /// <summary>
        /// The setter saves only when the value actually changes, which is when SetProperty returns
        /// true.
        /// </summary>
        public bool ReminderEnabled
        {
            get => _reminderEnabled;
            set
            {
                if (SetProperty(ref _reminderEnabled, value))
                {
                    SaveReminderSettings();
                }
            }
        }

        public decimal? ReminderTimeoutSeconds
        {
            get => _reminderTimeoutSeconds;
            set
            {
                if (SetProperty(ref _reminderTimeoutSeconds, value))
                {
                    SaveReminderSettings();
                }
            }
        }

        public string? ReminderSaveMessage
        {
            get => _reminderSaveMessage;
            private set => SetProperty(ref _reminderSaveMessage, value);
        }

        /// <summary>
        /// The flag is cleared in finally, so later edits save again even after a failed load.
        /// Clearing the options first means a repeated call rebuilds the list rather than appending
        /// to it.
        /// </summary>
        private void InitializeReminderSettings()
        {
            _loadingReminderSettings = true;
            try
            {
                var settings = CustomerFollowUpReminderService.Current.GetSettings();
                _reminderUserId = settings.UserId;
                ReminderEnabled = settings.Enabled;
                ReminderTimeoutSeconds = settings.TimeoutSeconds;
                ReminderStatusOptions.Clear();
                foreach (var status in CustomerFollowUpStatuses.All)
                {
                    var option = new CustomerFollowUpReminderOption(
                        status.Value,
                        status.Text,
                        settings.StatusValues.Contains(status.Value));
                    // The handler is attached after the option is built with its initial
                    // selection, so setting that initial state does not trigger a save.
                    option.SelectionChanged += SaveReminderSettings;
                    ReminderStatusOptions.Add(option);
                }
            }
            catch (Exception ex)
            {
                ReminderSaveMessage = "提醒设置加载失败，请重新打开此页面。";
                QiLog.error(ex, "重点客户提醒设置加载失败");
            }
            finally
            {
                _loadingReminderSettings = false;
            }
        }

        private void SaveReminderSettings()
        {
            // Skips saving while loading is in progress, as it would otherwise write back partly
            // assigned settings.
            if (_loadingReminderSettings)
            {
                return;
            }

            // Rejects a missing value, one below 1, one above int.MaxValue, or a fraction. For
            // example, 2.5 truncates to 2, which differs from 2.5, so the message is shown, while
            // 30 passes.
            if (ReminderTimeoutSeconds is not { } timeout
                || timeout < 1
                || timeout > int.MaxValue
                || decimal.Truncate(timeout) != timeout)
            {
                ReminderSaveMessage = "响应超时请输入 1 至 86400 的整数秒。";
                return;
            }

            try
            {
                // The bounds checked above guarantee that the cast to int fits.
                CustomerFollowUpReminderService.Current.UpdateSettings(new CustomerFollowUpReminderSettings
                {
                    UserId = _reminderUserId,
                    Enabled = ReminderEnabled,
                    TimeoutSeconds = (int)timeout,
                    StatusValues = [.. ReminderStatusOptions.Where(option => option.IsSelected).Select(option => option.Value)]
                });
                // An empty message clears any earlier error after a successful save.
                ReminderSaveMessage = string.Empty;
            }
            catch (Exception ex)
            {
                ReminderSaveMessage = "提醒设置保存失败，请重试。";
                QiLog.error(ex, "重点客户提醒设置保存失败");
            }
        }
    }
}
