/*
 * Backs a paged grid of quick-send messages for the active user, with commands for search, paging,
 * add, edit, delete, refresh, Excel import and workbook export. Data is refreshed through reload,
 * which calls loadData to query one page from FastMessageHelper and then rebinds the view's
 * SendListGrid by hand. Page state lives in _currPage and _totalPage: the paging commands move
 * _currPage, and loadData clamps it and publishes CurrPage, TotalPage and CurrPageInfo. Add and
 * edit open FastSendEditView dialogs, and other outcomes are reported with toasts that close after
 * three seconds or on click.
 */
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using CommunityToolkit.Mvvm.Input;
using SukiUI.Dialogs;
using SukiUI.Toasts;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using ZenraTix.Models;
using ZenraTix.Models.Data;
using ZenraTix.Models.FastMessage;
using ZenraTix.Utilities;
using ZenraTix.ViewModels;

namespace ZenraTix.TransControls.FastSend
{
    /// <summary>
    /// 快捷发送列表 ViewModel
    /// </summary>
    partial class FastSendListViewModel : ViewModelBase
    {
        /// <summary>快捷消息列表数据</summary>
        public ObservableCollection<FastMessageItemInfo>? FastSendList { get; set; }

        /// <summary>
        /// Created on first use by getFastMessageHelper and getCurrUser, so neither is built until
        /// loadData or a command first needs it.
        /// </summary>
        private FastMessageHelper _fastMessageHelper;
        private Curruser _currUser;

        /// <summary>每页显示数量</summary>
        public int PageSize { get => _pageSize; }

        /// <summary>搜索关键字</summary>
        public string SearchKey { get => _searchKey; set => SetAndRaise(ref _searchKey, value); }
        /// <summary>总页数</summary>
        public int TotalPage { get => _totalPage; set => SetAndRaise(ref _totalPage, value); }
        /// <summary>当前页索引</summary>
        public int CurrPage { get => _currPage; set => SetAndRaise(ref _currPage, value); }
        /// <summary>当前页信息</summary>
        public string CurrPageInfo { get => _currPageInfo; set => SetAndRaise(ref _currPageInfo, value); }
        
        private string _searchKey = string.Empty;
        /// <summary>
        /// Fixed page size; PageSize only exposes it, so every request asks for 30 rows.
        /// </summary>
        private int _pageSize = 30;
        private int _currPage = 1;
        private int _totalPage = 1;
        private string _currPageInfo = "第 0 页 / 共 0 页 ";        
        private int _countItems = 0;
        private FastSendListView? _currView;
        private SukiUI.Dialogs.ISukiDialogManager? _dialogManager;
        private SukiUI.Toasts.ISukiToastManager? _toastManager;

        /// <summary>
        /// 构造函数，初始化数据加载
        /// </summary>
        public FastSendListViewModel(FastSendListView currView, SukiUI.Dialogs.ISukiDialogManager dialogManager, SukiUI.Toasts.ISukiToastManager toastManager)
        {
            _currView = currView;
            _dialogManager = dialogManager;
            _toastManager = toastManager;
            
            // The first page is queried from inside the constructor, so the list already holds
            // data when the view first binds to it.
            loadData();
        }

        /// <summary>
        /// 加载快捷消息列表数据
        /// </summary>
        private void loadData()
        {
            // The query is scoped to the active user's uid and carries the search key, page size
            // and the page index as it stands before clamping.
            FastMessageGridRequest req = new FastMessageGridRequest();
            req.message_uid = getCurrUser().getActiveCurrUser().curruser_uid;
            req.searchkey = SearchKey;
            req.pagesize = _pageSize;
            req.pageno = _currPage;
            req.sort_by_share_code = true;
            FastMessageGridInfo rt = getFastMessageHelper().getGridInfo(req);
            // Keeps the page inside 1..totalpage, and at least 1 when the result has no pages. For
            // example, page 5 with totalpage 3 becomes 3, and page 2 with totalpage 0 becomes 1.
            CurrPage = Math.Clamp(_currPage, 1, Math.Max(1, rt.totalpage));
            // FastSendList is a plain property that raises no change notification, so replacing it
            // here does not update the grid; reload rebinds the grid afterwards.
            FastSendList = new ObservableCollection<FastMessageItemInfo>(rt.items);
            TotalPage = rt.totalpage;
            // Built after TotalPage is set so it shows the new total; an empty result reads page 1
            // of 0.
            CurrPageInfo = "第 " + _currPage + " 页 / 共 " + _totalPage + " 页 ";
        }

        [RelayCommand]
        private void SearchEvent()
        {
            // Moves _currPage to 1 before reload so a new search key is paged from its first page.
            CurrPage = 1;//搜索从第一页开始
            reload();
        }

        /// <summary>
        /// The standard refresh path used by search, paging, refresh, import and delete. If the
        /// view has no control named SendListGrid, only the data is reloaded.
        /// </summary>
        public void reload() {
            loadData();
            var dataGrid = _currView.FindControl<DataGrid>("SendListGrid");
            if (dataGrid != null)
            {
                // Clearing ItemsSource first and then assigning the newly created collection
                // forces the grid to rebind to it.
                dataGrid.ItemsSource = null;
                dataGrid.ItemsSource = FastSendList;
            }
        }

        private FastMessageHelper getFastMessageHelper()
        {
            if (_fastMessageHelper == null)
            {
                _fastMessageHelper = new FastMessageHelper();
            }
            return _fastMessageHelper;
        }

        /// <summary>
        /// 获取当前登录用户对象
        /// </summary>
        private Curruser getCurrUser()
        {
            if (_currUser == null)
            {
                _currUser = new Curruser();
            }
            return _currUser;
        }

        /// <summary>
        /// 获取当前表格选中项的唯一标识
        /// </summary>
        /// <returns>消息 ID，未选中返回 0</returns>
        private long GetSelectItemId()
        {
            long id = 0;
            // Expects the view to contain SendListGrid. A selected row is taken to be a
            // FastMessageItemInfo, and 0 means nothing is selected, which callers test with > 0.
            var selectedItem = _currView.FindControl<DataGrid>("SendListGrid")!.SelectedItem;
            if (selectedItem != null)
            {
                id = ((FastMessageItemInfo)selectedItem).message_id;
            }
            return id;
        }

        [RelayCommand]
        private void AddEvent()
        {//添加新速记

            // Passes 0 as the id, the same value that means no selection, under a title for a new
            // entry.
            _dialogManager!.CreateDialog()
                .WithTitle("新建快捷话术")
                .WithViewModel(dialog => new FastSendEditView(dialog, _toastManager!,  _currView!,0), true)
                .TryShow();
        }

        [RelayCommand]
        private void CloseEvent()
        {//退出
            try
            {
                //移除绑定的标签页
                var tabControl = (TabControl)_currView.Parent.Parent;
                if (tabControl != null)
                {
                    // Removes the containing tab item, not the view itself, which closes the whole
                    // tab.
                    tabControl.Items.Remove(_currView.Parent);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and shown as a warning toast instead of being thrown out of
                // the command.
                QiLog.error(ex, "退出失败");
                _toastManager!.CreateToast()
                .OfType(NotificationType.Warning)
                .Dismiss().After(TimeSpan.FromSeconds(3), true)
                .Dismiss().ByClicking()
                .WithTitle("提示")
                .WithContent("退出失败.")
                .Queue();
            }
        }

        [RelayCommand]
        private void RefreshEvent()
        {//刷新
            // Keeps the current page and search key; loadData clamps the page if rows have
            // disappeared.
            reload();
            _toastManager!.CreateToast()
            .OfType(NotificationType.Success)
            .Dismiss().After(TimeSpan.FromSeconds(3), true)
            .Dismiss().ByClicking()
            .WithTitle("提示")
            .WithContent("重新加载完成")
            .Queue();
        }

        [RelayCommand]
        private void UpdateEvent()
        {//编辑选中项

            // Only opens the editor when a row is selected; otherwise a warning toast is shown.
            var selectId = GetSelectItemId();
            if (selectId > 0)
            {
                _dialogManager!.CreateDialog()
                .WithTitle("编辑快捷话术")
                .WithViewModel(dialog => new FastSendEditView(dialog, _toastManager!,  _currView!, selectId), true)
                .TryShow();
            }
            else
            {
                _toastManager!.CreateToast()
                .OfType(NotificationType.Warning)
                .Dismiss().After(TimeSpan.FromSeconds(3), true)
                .Dismiss().ByClicking()
                .WithTitle("提示")
                .WithContent("未选中任何信息")
                .Queue();
            }
        }

        [RelayCommand]
        private void LoadEvent()
        {
            // Behaves like RefreshEvent and only shows a different message.
            reload();
            _toastManager!.CreateToast()
            .OfType(NotificationType.Success)
            .Dismiss().After(TimeSpan.FromSeconds(3), true)
            .Dismiss().ByClicking()
            .WithTitle("提示")
            .WithContent("重新导入完成")
            .Queue();
        }

        public void loadExcelEvent(string excelFilePath)
        {//读取Excel文件并导入
            // The file is checked for existence first, so a missing path produces its own warning
            // and never reaches the helper.
            if (System.IO.File.Exists(excelFilePath))
            {
                var currUserUid = getCurrUser().getActiveCurrUser().curruser_uid;
                // Imports the file for the active user's uid. The grid is reloaded only when the
                // helper reports success; on failure the current page is left as it is.
                var rt = getFastMessageHelper().loadExcel(excelFilePath, currUserUid);
                if (rt)
                {
                    reload();
                    _toastManager!.CreateToast()
                    .OfType(NotificationType.Success)
                    .Dismiss().After(TimeSpan.FromSeconds(3), true)
                    .Dismiss().ByClicking()
                    .WithTitle("提示")
                    .WithContent("文件导入成功")
                    .Queue();
                }
                else {
                    _toastManager!.CreateToast()
                    .OfType(NotificationType.Warning)
                    .Dismiss().After(TimeSpan.FromSeconds(3), true)
                    .Dismiss().ByClicking()
                    .WithTitle("提示")
                    .WithContent("导入失败，请检查Excel格式后重试")
                    .Queue();
                }
            }
            else
            {
                _toastManager!.CreateToast()
                .OfType(NotificationType.Warning)
                .Dismiss().After(TimeSpan.FromSeconds(3), true)
                .Dismiss().ByClicking()
                .WithTitle("提示")
                .WithContent("导入失败，文件不存在")
                .Queue();
            }
        }

        [RelayCommand]
        private async Task DelEvent()
        {//删除
            var selectId = GetSelectItemId();
            if (selectId > 0)
            {
                // Cancelling the confirmation returns with nothing deleted and no toast.
                if (!await _dialogManager!.ShowConfirmAsync("提示", "确定要删除选中的信息吗。", "确定", "取消"))
                    return;

                // delInfo takes a list of ids, so the single selected id is wrapped in a one-item
                // list.
                var selectIds = new List<long> { selectId };
                var currUserUid = getCurrUser().getActiveCurrUser().curruser_uid;
                var rt = getFastMessageHelper().delInfo(selectIds, currUserUid);
                if (rt)
                {
                    reload();
                    _toastManager!.CreateToast()
                    .OfType(NotificationType.Success)
                    .Dismiss().After(TimeSpan.FromSeconds(3), true)
                    .Dismiss().ByClicking()
                    .WithTitle("提示")
                    .WithContent("删除成功")
                    .Queue();
                }
                else {
                    _toastManager!.CreateToast()
                    .OfType(NotificationType.Warning)
                    .Dismiss().After(TimeSpan.FromSeconds(3), true)
                    .Dismiss().ByClicking()
                    .WithTitle("提示")
                    .WithContent("删除失改，请重试")
                    .Queue();
                }
            }
            else
            {
                _toastManager!.CreateToast()
                .OfType(NotificationType.Warning)
                .Dismiss().After(TimeSpan.FromSeconds(3), true)
                .Dismiss().ByClicking()
                .WithTitle("提示")
                .WithContent("未选中任何信息")
                .Queue();
            }
        }

        [RelayCommand]
        private void PrevEvent()
        {
            // On page 1, prev is 0, which fails the check and only shows a warning.
            var prev = _currPage - 1;
            if(prev < 1)
            {
                _toastManager!.CreateToast()
                .OfType(NotificationType.Warning)
                .Dismiss().After(TimeSpan.FromSeconds(3), true)
                .Dismiss().ByClicking()
                .WithTitle("提示")
                .WithContent("已到第一页")
                .Queue();
            }
            else
            {
                // Writes the backing field directly; the change reaches CurrPage and CurrPageInfo
                // only when loadData sets them during reload.
                _currPage = prev;
                reload();
            }
        }

        [RelayCommand]
        private void NextEvent()
        {
            var next = _currPage + 1;
            // On page 3 of 3, next is 4, which exceeds the total, so only a warning is shown. When
            // TotalPage is 0, page 1 also counts as the last page.
            if (next > _totalPage)
            {
                _toastManager!.CreateToast()
                .OfType(NotificationType.Warning)
                .Dismiss().After(TimeSpan.FromSeconds(3), true)
                .Dismiss().ByClicking()
                .WithTitle("提示")
                .WithContent("已到最后页")
                .Queue();
            }
            else
            {
                _currPage = next;
                reload();
            }
        }

        [RelayCommand]
        private void PageChange()
        {
            // Only reports the current page number and does not load anything.
            _toastManager!.CreateToast()
            .OfType(NotificationType.Warning)
            .Dismiss().After(TimeSpan.FromSeconds(3), true)
            .Dismiss().ByClicking()
            .WithTitle("提示")
            .WithContent("当前页：" + _currPage)
            .Queue();
        }

        [RelayCommand]
        private void DownloadEvent()
        {//下载
            // Writes nothing when the view reference is null; otherwise the view's SaveWorkbook is
            // called with true.
            _currView?.SaveWorkbook(true);
        }

        /// <summary>
        /// Public counterpart of UpdateEvent that takes the id from its caller instead of reading
        /// the grid's selection; an id of 0 or less gets the same warning.
        /// </summary>
        public void UpdateInfoEvent(long id)
        {
            if (id > 0)
            {
                _dialogManager!.CreateDialog()
                .WithTitle("编辑快捷话术")
                .WithViewModel(dialog => new FastSendEditView(dialog, _toastManager!,  _currView!, id), true)
                .TryShow();
            }
            else
            {
                _toastManager!.CreateToast()
                .OfType(NotificationType.Warning)
                .Dismiss().After(TimeSpan.FromSeconds(3), true)
                .Dismiss().ByClicking()
                .WithTitle("提示")
                .WithContent("未选中任何信息")
                .Queue();
            }
        }
    }
}
