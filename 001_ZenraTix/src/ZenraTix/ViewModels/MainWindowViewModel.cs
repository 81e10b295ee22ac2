/*
 * Drives the main window: it builds a side-menu entry and ChatGroupView page for each chat group
 * from ChatSetHelper, each with a context menu to add, remove or configure chats. Relay commands
 * open the main-tab pages, tool windows, the broadcast task editor and the lead pages. Menu and
 * tab work looks up the side menu or main tab inside _currWindow by name, and does nothing or
 * throws when it is missing. Two timers validate the login token through one semaphore and one
 * cancellation source; an invalid login leads to a delayed ReturnToLogin, which runs
 * PrepareForExit first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Notifications;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using Material.Icons.Avalonia;
using SukiUI.Controls;
using SukiUI.Dialogs;
using SukiUI.Toasts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using ZenraTix.Models;
using ZenraTix.Models.Api.ChatSet;
using ZenraTix.Models.Api.Member;
using ZenraTix.Models.ChatSet;
using ZenraTix.Models.Data;
using ZenraTix.Models.Data.Entity;
using ZenraTix.TransControls;
using ZenraTix.TransControls.Browser;
using ZenraTix.TransControls.Chat;
using ZenraTix.TransControls.CacheSet;
using ZenraTix.TransControls.Account;
using ZenraTix.TransControls.Close;
using ZenraTix.TransControls.FastSend;
using ZenraTix.TransControls.MainView;
using ZenraTix.TransControls.MassSender;
using ZenraTix.TransControls.Message;
using Quaretia.Shared.Authentication;
using Quaretia.Shared.Data;
using ZenraTix.TransControls.LoadScript;
using ZenraTix.TransControls.Update;
using ZenraTix.Models.Lead;
using ZenraTix.Models.Notifications;
using Timer = System.Timers.Timer;

namespace ZenraTix.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Created on first use by InitializeBroadcastQueueAsync, PauseBroadcastQueue or
    /// ResumeBroadcastQueueAsync, and only when _currWindow is a MainWindow. It stays null until
    /// then, and IsBroadcastQueuePaused reports a null queue as paused.
    /// </summary>
    private BroadcastTaskQueue? _broadcastTaskQueue;
    /// <summary>
    /// True only while OpenBroadcastTaskEditorAsync is setting up and showing the editor. It blocks
    /// a second open in that window of time, and the queue reads it through its isEditorOpen
    /// callback.
    /// </summary>
    private bool _isOpeningBroadcastTaskEditor;

    /// <summary>
    /// 是否为子账号
    /// </summary>
    [ObservableProperty]
    private bool _isChild = false;


    public string MainFormTitle { get; } = QiGlobal.APP_NAME;

    public string Greeting { get; } = "Welcome to ZenraTix!";

    /// <summary>
    /// Both managers are shared with the pages: each ChatGroupView built here receives
    /// ToastManager, and MainTabView.showTab receives both.
    /// </summary>
    public ISukiDialogManager DialogManager { get; } = new SukiDialogManager();

    public ISukiToastManager ToastManager { get; } = new SukiToastManager();

    


    /// <summary>
    /// The window this view model drives; the side menu, the main tab and the web views are all
    /// found inside it, either by control name or by walking its visual tree.
    /// </summary>
    public SukiUI.Controls.SukiWindow? _currWindow;
    /// <summary>
    /// Passed to each ChatGroupView. It stays true until the first setChatGroupViewList pass that
    /// finds the side menu, so only views built in that pass receive true.
    /// </summary>
    private bool _isInit = true;
    /// <summary>
    /// Filled on first use by getChatSetHelper and reused after that.
    /// </summary>
    private ChatSetHelper? _chatSetHelper;
    /// <summary>
    /// The group context menu that is open right now, if any; opening one group's menu uses it to
    /// close another group's menu.
    /// </summary>
    private ContextMenu? _openGroupContextMenu;
    /// <summary>
    /// Counts open popups that need the embedded browsers hidden. Browsers are hidden when the
    /// count goes from 0 to 1 and shown again when it returns to 0.
    /// </summary>
    private int _browserPopupDepth;
    private Timer? _tokenRefreshTimer;
    private Timer? _sessionCheckTimer;
    /// <summary>
    /// Lets one token check run at a time: the 5-hour refresh check waits for the gate, while the
    /// 5-minute session check skips its turn if the gate is taken.
    /// </summary>
    private readonly SemaphoreSlim _tokenValidationGate = new(1, 1);
    /// <summary>
    /// Cancelled by stopTimer and never renewed. After that, IsLoginSessionCurrent returns false,
    /// so no later check can sign out or store a refreshed token.
    /// </summary>
    private readonly CancellationTokenSource _tokenValidationCancellation = new();
    /// <summary>
    /// Holds 0 until ReturnToLogin first runs. The Interlocked swap to 1 makes every later call
    /// return at once.
    /// </summary>
    private int _returnToLoginState;

    // 群发任务编辑窗口
    private MassSenderWindow? _massSenderWindow;

    // 关闭对话框窗口
    private CloseDialogWindow? _closeDialogWindow;

    // 群发任务队列

    public async Task InitializeBroadcastQueueAsync()
    {
        // Without a MainWindow there is nothing to host the queue, so initialization is skipped
        // without notice.
        if (_currWindow is not MainWindow window)
        {
            return;
        }

        // ??= reuses a queue already created by an earlier pause or resume, so InitializeAsync
        // runs against that same instance.
        _broadcastTaskQueue ??= CreateBroadcastQueue(window);
        await _broadcastTaskQueue.InitializeAsync();
    }
    /// <summary>
    /// 创建群发任务队列
    /// </summary>
    private BroadcastTaskQueue CreateBroadcastQueue(MainWindow window)
    {
        // The queue reaches the UI only through these delegates: the group list, chat tab
        // activation, and a check for whether the task editor is open.
        var queue = new BroadcastTaskQueue(
            window: window,
            getGroups: CollectBroadcastGroups,
            activateTabAsync: ActivateQueuedBroadcastTabAsync,
            isEditorOpen: () => _isOpeningBroadcastTaskEditor);
        // Each queue change refreshes the broadcast task list shown in the main tab.
        queue.Changed += RefreshBroadcastTaskList;
        window.PropertyChanged += (_, args) =>
        {
            // Hiding the window disposes the queue. ReturnToLogin hides the main window before
            // closing it, which triggers this handler.
            if (args.Property == Visual.IsVisibleProperty
                && !window.IsVisible)
            {
                queue.Dispose();
            }
        };
        return queue;
    }

    private List<ChatGroupViewModel> CollectBroadcastGroups()
    {
        // Returns the view models behind the ChatGroupView pages of the side menu, in menu order.
        // Items with other page content are skipped, and a missing menu gives an empty list.
        var menu = _currWindow?.FindControl<SukiSideMenu>("QuaretiaLeftMenu");
        return menu?.Items.OfType<SukiSideMenuItem>()
                .Select(item => item.PageContent)
                .OfType<ChatGroupView>()
                .Select(view => view.DataContext)
                .OfType<ChatGroupViewModel>()
                .ToList()
            ?? [];
    }
    /// <summary>
    /// Called by the queue to bring a task's chat to the front. It does its work synchronously and
    /// returns a completed task. When the menu, the group's menu item or the chat tab is missing,
    /// it throws rather than returning quietly, so the queue sees the failure.
    /// </summary>
    private Task ActivateQueuedBroadcastTabAsync(
        ChatGroupViewModel group,
        string chatId)
    {
        var menu = _currWindow?.FindControl<SukiSideMenu>("QuaretiaLeftMenu");
        if (menu is null)
        {
            throw new InvalidOperationException("聊天分组尚未就绪。");
        }
        // The group is matched by reference to its view model, not by group id.
        var item = menu.Items.OfType<SukiSideMenuItem>().FirstOrDefault(item =>
            item.PageContent is ChatGroupView view
            && ReferenceEquals(view.DataContext, group));
        if (item is null || !group.GetAllChatTabs().Any(tab => tab.tabId == chatId))
        {
            throw new InvalidOperationException(
                "任务对应的聊天窗口已移除，请暂停后编辑任务。");
        }
        // The menu item is selected before the tab is activated, so the group's page is current
        // when its chat tab comes to the front.
        menu.SelectedItem = item;
        group.ActivateChatTab(chatId);
        return Task.CompletedTask;
    }
    public bool IsBroadcastQueuePaused => _broadcastTaskQueue?.IsPaused ?? true;
    public void PauseBroadcastQueue()
    {
        // Pausing creates the queue if needed but does not call InitializeAsync on it.
        if (_currWindow is MainWindow window)
            _broadcastTaskQueue ??= CreateBroadcastQueue(window);
        _broadcastTaskQueue?.PauseAll();
        RefreshBroadcastTaskList();
    }

    public async Task ResumeBroadcastQueueAsync()
    {
        if (_currWindow is MainWindow window)
            _broadcastTaskQueue ??= CreateBroadcastQueue(window);
        if (_broadcastTaskQueue != null)
            await _broadcastTaskQueue.ResumeAllAsync();
        // The list is refreshed even when no queue could be created because the window is not a
        // MainWindow.
        RefreshBroadcastTaskList();
    }

    [ObservableProperty] private List<LeftMenuItem> _leftMenuItems = new List<LeftMenuItem>();

    [ObservableProperty] private LeftMenuItem _activePage = new LeftMenuItem();

    
    /// <summary>
    /// Default side-menu icon colour; it is the same colour as the RGB 80,132,193 used for group
    /// icons in setChatGroupViewList.
    /// </summary>
    [ObservableProperty] private string _sideMenuIconForeground = "#5084C1";

    [ObservableProperty] private decimal _sideMenuIconWidth = 25;

    [ObservableProperty] private decimal _sideMenuIconHeight = 25;

    public MainWindowViewModel(MainWindow currWindow)
    {
        QiLog.warn("[MainWindow] ViewModel init start");
        _currWindow = currWindow;
        // Assigns the backing field directly, so no PropertyChanged is raised. The list comes from
        // the group list returned by ChatSetHelper.
        _leftMenuItems = buildLeftMenuItems();
        QiLog.warn($"[MainWindow] left menu loaded, count={_leftMenuItems.Count}");
        Curruser currCuser = new Curruser();
        
        // A missing active user is only logged: IsChild stays false and construction carries on.
        CurruserEntity? currCuserEntity = currCuser.getActiveCurrUser();

        if (currCuserEntity == null)
        {
            QiLog.error("[MainWindow] active current user is null during initialization");
        }
        else if (currCuserEntity.curruser_ischild == true)
        {
            // The backing field is set inside the constructor, so the lead-menu properties
            // computed from IsChild see the right value from their first read.
            _isChild = true;
        }
        // Subscribes to lead-counter setting changes. It needs _currWindow, set above, to
        // unsubscribe when the window closes.
        InitializeLeadMenus();

        // Builds the side-menu pages from _leftMenuItems, which must already be filled.
        setChatGroupViewList();

        //获取离线数据
        Task.Run(() =>
        {
            // Runs on a thread-pool thread and is not awaited, so the constructor returns before
            // the count finishes, and any exception stays inside the discarded task.
            ChatSetHelper helper = new ChatSetHelper();
            helper.countChatset();
        });

        // Both timers start here, and only stopTimer stops them.
        startTokenRefreshTimer();
        startSessionCheckTimer();
        QiLog.warn("[MainWindow] ViewModel init done");
    }

    private ChatSetHelper getChatSetHelper()
    {
        return _chatSetHelper ?? (_chatSetHelper = new ChatSetHelper());
    }

    /// <summary>
    /// 构建左侧菜单项
    /// </summary>
    private List<LeftMenuItem> buildLeftMenuItems()
    {
        List<LeftMenuItem> pageMenuItems = new List<LeftMenuItem>();

        ChatSetHelper helper = getChatSetHelper();
        //获取动态聊群列表
        List<ChatSetGroupInfoObj> sameGroupList = helper.getChatsetGroupList().items;
        // Creates one LeftMenuItem per group, in the order the helper returns them. The numeric id
        // is stored as a string so it can be compared with the Tags of menu items.
        foreach(ChatSetGroupInfoObj sameGroup in sameGroupList)
        {
            LeftMenuItem pmitem = new LeftMenuItem()
            {
                ItemName = sameGroup.chatsetgroup_title,
                ItemIndex = sameGroup.chatsetgroup_inx,
                GroupId = sameGroup.chatsetgroup_id.ToString(),
                GroupCode = sameGroup.chatsetgroup_code,
            };
            pageMenuItems.Add(pmitem);
        }
        return pageMenuItems;
    }

    /// <summary>
    /// 获取Icon
    /// </summary>
    /// <param name="groupInx"></param>
    /// <returns></returns>
    private MaterialIconKind getGroupLeftmenuIcon(int groupInx)
    {
        MaterialIconKind icon = MaterialIconKind.Numeric0BoxOutline;
        // Only indexes 1 to 9 get their own numbered icon; 0, negative values and anything from 10
        // up fall back to the default. Example: index 4 gives the 4 icon, and index 12 gives the 0
        // icon.
        switch (groupInx)
        {
            case 1:
                icon = MaterialIconKind.Numeric1BoxOutline;
                break;
            case 2:
                icon = MaterialIconKind.Numeric2BoxOutline;
                break;
            case 3:
                icon = MaterialIconKind.Numeric3BoxOutline;
                break;
            case 4:
                icon = MaterialIconKind.Numeric4BoxOutline;
                break;
            case 5:
                icon = MaterialIconKind.Numeric5BoxOutline;
                break;
            case 6:
                icon = MaterialIconKind.Numeric6BoxOutline;
                break;
            case 7:
                icon = MaterialIconKind.Numeric7BoxOutline;
                break;
            case 8:
                icon = MaterialIconKind.Numeric8BoxOutline;
                break;
            case 9:
                icon = MaterialIconKind.Numeric9BoxOutline;
                break;
            default:
                icon = MaterialIconKind.Numeric0BoxOutline;
                break;
        }
        return icon;
    }

    /// <summary>
    /// 设置系统的view(prod)
    /// </summary>
    public void setChatGroupViewList()
    {
        // Can be called again after the groups change. Existing group ids are collected from the
        // Tags of the current items, and only groups without an item are added.
        SukiSideMenu? sideMenu = this._currWindow?.FindControl<SukiSideMenu>("QuaretiaLeftMenu");

        // Group icon colour while there is nothing unread; the unread callback below swaps it for
        // red.
        var foreGroupColor = Color.FromRgb(80, 132, 193);
        if (sideMenu != null)
        {
            var existingGroupIds = sideMenu.Items
                .OfType<SukiSideMenuItem>()
                .Where(item => item.Tag != null)
                .Select(item => item.Tag!.ToString())
                .ToHashSet();

            foreach (LeftMenuItem pm in this._leftMenuItems)
            {
                // A blank GroupId never counts as existing, so a group with no id is added again
                // on every call.
                if (!string.IsNullOrWhiteSpace(pm.GroupId) && existingGroupIds.Contains(pm.GroupId))
                {
                    continue;
                }

                int menuInx = pm.ItemIndex;

                var icon = new MaterialIcon
                {
                    Kind = getGroupLeftmenuIcon(menuInx),
                    Foreground = new SolidColorBrush(foreGroupColor),
                    Width = 25,
                    Height = 25,
                };

                //初始化Item
                SukiSideMenuItem item = new SukiSideMenuItem
                {
                    Header = pm.ItemName,
                    Tag = pm.GroupId,
                    Icon = icon,
                };
                item.Classes.Add("Compact");

                //右侧菜单
                string sysMenuItemAdd = $"MENU_ITEM_ADD_{menuInx}";
                // Names are built from the group's ItemIndex: index 3 gives MENU_ITEM_ADD_3 and
                // MENU_ITEM_SET_3. The click handlers receive these names as menuName.
                string sysMenuItemSet = $"MENU_ITEM_SET_{menuInx}";


                ContextMenu contextMenu = new ContextMenu();
                // Keeps one group context menu open at a time. Opening this menu closes any other
                // open one, records this menu, and then raises the browser popup depth.
                contextMenu.Opened += (send, args) =>
                {
                    if (_openGroupContextMenu != null && !ReferenceEquals(_openGroupContextMenu, contextMenu))
                    {
                        _openGroupContextMenu.Close();
                    }
                    _openGroupContextMenu = contextMenu;
                    SuspendEmbeddedBrowsersForPopup();
                };
                contextMenu.Closed += (send, args) =>
                {
                    // The record is cleared only if it still points to this menu, so a menu closed
                    // because another one opened does not erase the newer record. The depth is
                    // lowered on every close.
                    if (ReferenceEquals(_openGroupContextMenu, contextMenu))
                    {
                        _openGroupContextMenu = null;
                    }
                    ResumeEmbeddedBrowsersForPopup();
                };
                // Each entry carries the group id in Tag, and its handler reads the id back from
                // the clicked MenuItem.
                MenuItem contextMenuItemAdd = new MenuItem
                {
                    Header = "添加应用",
                    Name = sysMenuItemAdd,
                    Tag = pm.GroupId,
                    Icon = new MaterialIcon { Kind = MaterialIconKind.ChatPlus }


                };
                contextMenuItemAdd.Click += AddGroupChatEvent;

                MenuItem contextMenuItemAddWeb = new MenuItem
                {
                    Header = "添加网址",
                    Name = "MENU_ITEM_WEB_" + menuInx.ToString(),
                    Tag = pm.GroupId,
                    Icon = new MaterialIcon { Kind = MaterialIconKind.ChatPlus }


                };
                contextMenuItemAddWeb.Click += AddGroupWebEvent;

                MenuItem contextMenuItemRemove = new MenuItem
                {
                    Header = "移除应用",
                    Name = "MENU_ITEM_DEL_" + menuInx.ToString(),
                    Tag = pm.GroupId,
                    Icon = new MaterialIcon { Kind = MaterialIconKind.ChatRemove }
                };
                // RemoveGroupChatEvent returns a Task, so it is wrapped in an async event lambda.
                contextMenuItemRemove.Click += async (send, args) => await RemoveGroupChatEvent(send, args);


                MenuItem contextMenuItemSetGroup = new MenuItem
                {
                    Header = "分组设置",
                    Name = sysMenuItemSet,
                    Tag = pm.GroupId,
                    Icon = new MaterialIcon { Kind = MaterialIconKind.AlphabeticalVariant }
                };
                contextMenuItemSetGroup.Click += SetGroupConfigEvent;

                contextMenu.Items.Add(contextMenuItemAdd);
                contextMenu.Items.Add(contextMenuItemAddWeb);
                contextMenu.Items.Add(contextMenuItemRemove);
                contextMenu.Items.Add(contextMenuItemSetGroup);


                item.ContextMenu = contextMenu;

                //构建聊天标签
                ChatGroupView chatGroupView = new ChatGroupView(pm, ToastManager, _isInit);
                item.PageContent = chatGroupView;
                if (chatGroupView.DataContext is ChatGroupViewModel groupViewModel)
                {
                    // The callback swaps the icon brush: red (255,77,77) while the group has
                    // unread chats, and back to the default blue otherwise.
                    groupViewModel.SetUnreadIndicator(hasUnread =>
                        icon.Foreground = new SolidColorBrush(
                            hasUnread ? Color.FromRgb(255, 77, 77) : foreGroupColor));
                }

                sideMenu.Items.Add(item);
                // Recorded so that a repeated GroupId later in the same list is skipped.
                existingGroupIds.Add(pm.GroupId);
            }
            // Reached only when the side menu exists; if the window has no such menu, _isInit
            // stays true.
            _isInit = false;
        }
    }

    private void SuspendEmbeddedBrowsersForPopup()
    {
        _browserPopupDepth++;
        // Browsers are hidden only on the first suspend. Example: two suspends give depth 2; the
        // first resume brings it to 1 and nothing changes, and the second brings it to 0 and the
        // browsers are shown again.
        if (_browserPopupDepth == 1)
        {
            SetEmbeddedBrowserNativeVisibility(false);
        }
    }

    private void ResumeEmbeddedBrowsersForPopup()
    {
        // A resume with no matching suspend is ignored, and the depth is held at 0 instead of
        // going negative.
        if (_browserPopupDepth <= 0)
        {
            _browserPopupDepth = 0;
            return;
        }
        _browserPopupDepth--;
        if (_browserPopupDepth == 0)
        {
            // Showing is posted at Background priority, so it runs after the close and after any
            // higher-priority work already queued on the UI thread.
            Dispatcher.UIThread.Post(
                () => SetEmbeddedBrowserNativeVisibility(true),
                DispatcherPriority.Background);
        }
    }

    private void SetEmbeddedBrowserNativeVisibility(bool isVisible)
    {
        if (_currWindow == null)
        {
            return;
        }
        // Walks the window's whole visual tree twice, once for each web view type, and sets the
        // native visibility of every view found.
        foreach (ChatWebView webView in _currWindow.GetVisualDescendants()
            .OfType<ChatWebView>())
        {
            webView.SetNativeVisibility(isVisible);
        }
        foreach (BaseWebView webView in _currWindow.GetVisualDescendants()
            .OfType<BaseWebView>())
        {
            webView.SetNativeVisibility(isVisible);
        }
    }

    private void AddGroupChatEvent(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The group id comes from the menu item's Tag and menuName from its Name
        // (MENU_ITEM_ADD_n). The new window also receives this view model and is shown owned by
        // the main window.
        MenuItem? menuItem = sender as MenuItem;
        if (menuItem != null)
        {
            string? groupId = menuItem.Tag as string;
            string? menuName = menuItem.Name;

            var windowAdd = new TransControls.Chat.AddGroupChatWindow(groupId!, menuName!, this);
            windowAdd.Show(_currWindow!);

        }
    }

    private void AddGroupWebEvent(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Works like AddGroupChatEvent, but opens the web address window, and menuName has the
        // form MENU_ITEM_WEB_n.
        MenuItem? menuItem = sender as MenuItem;
        if (menuItem != null)
        {
            string? groupId = menuItem.Tag as string;
            string? menuName = menuItem.Name;

            var windowAdd = new TransControls.Chat.AddGroupWebWindow(groupId!, menuName!, this);
            windowAdd.Show(_currWindow!);

        }
    }

    /// <summary>
    /// 删除分组
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async Task RemoveGroupChatEvent(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MenuItem? menuItem = sender as MenuItem;

        if (menuItem != null)
        {
            // The Tags are compared with == on object, which compares references. It matches
            // because the side-menu item and its context-menu entries were given the same
            // pm.GroupId string.
            var pm = _currWindow?.GetVisualDescendants()
                .OfType<SukiSideMenuItem>().FirstOrDefault(c => c.Tag == menuItem.Tag);
            if (pm != null)
            {
                var cgView = pm.PageContent as ChatGroupView;
                if (cgView != null)
                {
                    // The group's page removes its current chat; this handler only finds the page.
                    await cgView.RemoveCurrentChat();
                }

            }
            else
            {
                QiLog.info("pm is null!");
            }
        }
        else
        {
            QiLog.info("SukiSideMenuItem is null!");
        }
    }

    /// <summary>
    /// 设置分组
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void SetGroupConfigEvent(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MenuItem? menuItem = sender as MenuItem;
        if (menuItem != null)
        {
            string? groupId = menuItem.Tag as string;
            string? menuName = menuItem.Name;
            // Unlike the two add handlers, this one opens the window only when both the group id
            // and the menu name are present.
            if (groupId != null && menuName != null)
            {
                var windowSet = new TransControls.Chat.SetGroupInfoWindow(groupId, menuName, this);
                windowSet.Show(_currWindow!);
            }
        }
    }

    /// <summary>
    /// 设置分组名称
    /// </summary>
    /// <param name="menuInx"></param>
    /// <param name="menuTitle"></param>
    public void setLeftGroupName(int menuInx, string menuTitle)
    {
        SukiSideMenu? sideMenu = this._currWindow?.FindControl<SukiSideMenu>("QuaretiaLeftMenu");
        if (sideMenu != null)
        {
            // menuInx is a zero-based position in the side menu's Items, not the group's
            // ItemIndex. A position past the end yields null and nothing changes. Cast throws if
            // an item before that position is not a SukiSideMenuItem.
            SukiSideMenuItem? menuItem = sideMenu.Items.Cast<SukiSideMenuItem>().ElementAtOrDefault(menuInx);
            if (menuItem != null)
            {
                menuItem.Header = menuTitle;
            }
        }
    }

    /// <summary>
    /// 选中欢迎页菜单
    /// </summary>
    private void setWelcomeActive()
    {
        SukiSideMenu? sideMenu = this._currWindow?.FindControl<SukiSideMenu>("QuaretiaLeftMenu");

        if (sideMenu != null)
        {

            SukiSideMenuItem? menuItem;
            // The welcome item is found by name inside the side menu, and it is assigned only when
            // it is not already the selected item.
            menuItem = sideMenu?.FindControl<SukiSideMenuItem>("WelcomeMenu");

            if (menuItem != null)
            {
                if (sideMenu?.SelectedItem != menuItem)
                {
                    sideMenu!.SelectedItem = menuItem;

                }

            }
        }
    }

    public void ReBuildGroupPanel(string groupId, Boolean isClear = false)
    {
        SukiSideMenu? sideMenu = this._currWindow?.FindControl<SukiSideMenu>("QuaretiaLeftMenu");
        if (sideMenu != null)
        {
            // Searches the logical children and compares Tag as a string, unlike the reference
            // match in RemoveGroupChatEvent. A groupId with no matching item does nothing.
            SukiSideMenuItem? sideMenuItem = sideMenu.GetLogicalChildren().OfType<SukiSideMenuItem>()
                .FirstOrDefault(item => item.Tag?.ToString() == groupId);
            if (sideMenuItem != null)
            {
                ChatGroupView? chatGroupView = sideMenuItem.PageContent as ChatGroupView;
                if (chatGroupView != null)
                {
                    chatGroupView.ReBuildChatTabs(isClear);
                }


            }
        }
    }

    #region 功能区

    [RelayCommand]
    private void OpenUrl(string url)
    {
        Utilities.UrlUtilities.OpenUrl(url);
    }

    [RelayCommand]
    private void ExitApp()
    {
        closeMainWindow();
    }

    [RelayCommand]
    private async Task ReLoginEvent()
    {
        // Leaving needs a confirmed dialog; a cancelled dialog leaves everything as it is.
        var result = await TrMessageBoxWindow.ShowDialog(_currWindow, "确定要重新登录吗？当前窗口将关闭。", true);
        if (result)
        {
            ReturnToLogin();
        }
    }

    private void ReturnToLogin()
    {
        // Both the relay command and the sign-out path reach this method; only the first call goes
        // on.
        if (Interlocked.Exchange(ref _returnToLoginState, 1) != 0)
        {
            return;
        }
        // PrepareForExit stops the timers, services and browsers before the cached user is cleared
        // and the login window appears.
        PrepareForExit();
        Curruser currCuser = new ();
        currCuser.clearCachedCurruser();
        CustomerFollowUpReminderService.Current.Stop();
        BalanceReminderClientService.Current.Stop();
        LeadCounterService.Current.Stop();
        // The login window is shown before the main window goes away. Hiding the main window also
        // disposes the broadcast queue through the handler added in CreateBroadcastQueue.
        LoginWindow loginWindow = new LoginWindow();
        loginWindow.Show();
        _currWindow?.Hide();
        (_currWindow as MainWindow)?.ConfirmExit();
        _currWindow?.Close();
    }

    private async Task ReturnToLoginAfterDelayAsync()
    {
        await Task.Delay(5000);
        await Dispatcher.UIThread.InvokeAsync(ReturnToLogin);
    }

    [RelayCommand]
    private Task AccountInfoEvent()
    {
        return ShowMainTabAsync("ACCOUNTINFO");
    }

    [RelayCommand]
    private Task OpenCustomList()
    {
        return ShowMainTabAsync("CUSTOMERLIST");
    }


    public void showFastSendView()
    {
        // Fire-and-forget: the returned task is discarded, so callers do not wait through the
        // one-second delay.
        _ = ShowMainTabAsync("FASTSENDLIST");
    }

    [RelayCommand]
    private Task FastSendList()
    {
        return ShowMainTabAsync("FASTSENDLIST");
    }

    [RelayCommand]
    private Task ActivityCenter()
    {
        return ShowMainTabAsync("ACTIVITYCENTER");
    }

    [RelayCommand]
    private Task MemberShopEvent()
    {
        return ShowMainTabAsync("ACCOUNTSHOPINFO");
    }

    [RelayCommand]
    private Task MemberOrderEvent()
    {
        return ShowMainTabAsync("ACCOUNTORDERINFO");
    }

    /// <summary>
    /// Every command that opens a main-tab page comes here with a key such as ACCOUNTINFO or
    /// MASSSENDER. The welcome page is selected first. After a one-second wait, the tab opens only
    /// if the window is still visible, so a window hidden in the meantime, for example by
    /// ReturnToLogin, gets no new tab.
    /// </summary>
    private async Task ShowMainTabAsync(string menuType)
    {
        setWelcomeActive();
        await Task.Delay(1000);
        if (_currWindow?.IsVisible != true)
        {
            return;
        }
        var mainTab = _currWindow.FindControl<MainTabView>("MainTab");
        mainTab?.showTab(menuType, DialogManager, ToastManager);

    }

    /// <summary>
    /// Each of these four commands opens a new tool window owned by the main window on every call;
    /// an instance that is already open is not reused.
    /// </summary>
    [RelayCommand]
    private void UpdateScript()
    {
        LoadScriptWindow loadScriptWindow = new LoadScriptWindow();
        loadScriptWindow.Show(_currWindow);
    }

    [RelayCommand]
    private void CacheSetEvent()
    {
        CacheSetWindow cacheSetWindow = new CacheSetWindow();
        cacheSetWindow.Show(_currWindow);
    }

    [RelayCommand]
    private void ChangePasswordEvent()
    {
        ChangePasswordWindow changePasswordWindow = new ChangePasswordWindow();
        changePasswordWindow.Show(_currWindow);
    }

    [RelayCommand]
    private void UpdateOnlineEvent()
    {
        UpdateOnlineWindow updateOnlineWindow = new UpdateOnlineWindow();
        updateOnlineWindow.Show(_currWindow);
    }

    #endregion

    #region 群发任务

    [RelayCommand]
    private Task OpenMassSender()
    {
        return ShowMainTabAsync("MASSSENDER");
    }
    /// <summary>
    /// 打开群发任务编辑窗口（支持新建和编辑）
    /// </summary>
    /// <param name="task">传入任务时编辑现有任务，否则新建</param>
    public async Task OpenBroadcastTaskEditorAsync(MassBroadcastTaskInfo? task = null)
    {
        // An editor that is already on screen is restored if minimized and brought to the front
        // instead of opening a second one. In that case the task argument is ignored.
        if (_massSenderWindow is { IsVisible: true })
        {
            if (_massSenderWindow.WindowState == WindowState.Minimized)
                _massSenderWindow.WindowState = WindowState.Normal;
            _massSenderWindow.Activate();
            return;
        }
        // Covers the time between creating the editor and showing it, when _massSenderWindow
        // exists but may not be visible yet.
        if (_isOpeningBroadcastTaskEditor)
        {
            return;
        }

        var menu = _currWindow?.FindControl<SukiSideMenu>("QuaretiaLeftMenu");
        if (menu is null)
        {
            return;
        }

        // Collects the same view models as CollectBroadcastGroups: those behind the ChatGroupView
        // pages, in menu order.
        var groups = new List<ChatGroupViewModel>();
        foreach (var item in menu.Items)
        {
            if (item is SukiSideMenuItem menuItem
                && menuItem.PageContent is ChatGroupView groupView
                && groupView.DataContext is ChatGroupViewModel groupVm)
            {
                groups.Add(groupVm);
            }
        }

        // Set before the window is created and cleared in finally, so an exception while showing
        // cannot leave the editor blocked.
        _isOpeningBroadcastTaskEditor = true;
        try
        {
            // The editor activates chats through ActivateMassSenderTabAsync, which checks the exit
            // state and switches to the UI thread when needed.
            var massSenderVm = new MassSenderViewModel(
                groups,
                ActivateMassSenderTabAsync);
            _massSenderWindow = new MassSenderWindow(massSenderVm);
            var taskEditor = _massSenderWindow;
            taskEditor.Title = task is null ? "新建群发任务" : "编辑群发任务";
            // Closing the editor and refreshing the list are posted to the UI thread instead of
            // running inside the TaskSaved handler.
            massSenderVm.TaskSaved += () => Dispatcher.UIThread.Post(() =>
            {
                taskEditor.Close();
                RefreshBroadcastTaskList();
            });

            // A close by any route clears the field and refreshes the list, which also lets the
            // next call open a new editor.
            _massSenderWindow.Closed += (_, _) =>
            {
                _massSenderWindow = null;
                RefreshBroadcastTaskList();
            };

            // For an existing task, a loader is passed that fills the editor from the task id; for
            // a new task, the loader is null.
            await BroadcastTaskEditorDialog.ShowAsync(
                taskEditor,
                _currWindow,
                task is null
                    ? null
                    : () => massSenderVm.LoadBroadcastTaskAsync(task.TaskId));
        }
        finally
        {
            // If the dialog ended without the window staying visible, the old reference is dropped
            // so the next call creates a new editor.
            if (_massSenderWindow is not null && !_massSenderWindow.IsVisible)
            {
                _massSenderWindow = null;
            }
            _isOpeningBroadcastTaskEditor = false;
        }
    }
    /// <summary>
    /// 刷新左侧菜单的群发任务队列
    /// </summary>
    public void RefreshBroadcastTaskList()
    {
        // Does nothing when the main tab is not found.
        var mainTab = _currWindow?.FindControl<MainTabView>("MainTab");
        mainTab?.RefreshBroadcastTasks();
    }
    public async Task ActivateMassSenderTabAsync(ChatGroupViewModel groupVm, string chatId)
    {
        // When called from another thread, the method calls itself on the UI thread and awaits
        // that call.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            await Dispatcher.UIThread.InvokeAsync(() => ActivateMassSenderTabAsync(groupVm, chatId));
            return;
        }

        // Set by PrepareForExit. The method throws rather than returning, so the mass sender sees
        // the failure.
        if (_isPreparingForExit)
        {
            throw new InvalidOperationException("主窗口正在关闭，无法继续群发。");
        }

        var menu = _currWindow?.FindControl<SukiSideMenu>("QuaretiaLeftMenu");
        if (menu is null)
        {
            throw new InvalidOperationException("群发账号的分组菜单不可用。");
        }

        var item = menu.Items.OfType<SukiSideMenuItem>().FirstOrDefault(item =>
            item.PageContent is ChatGroupView groupView
            && ReferenceEquals(groupView.DataContext, groupVm));
        // Both checks throw the same message: either the group's menu item is gone, or the group
        // refuses this chat id.
        if (item is null || !groupVm.CanActivateMassSenderTab(chatId))
        {
            throw new InvalidOperationException("群发账号或所在分组已移除，请刷新账号列表。");
        }

        menu.SelectedItem = item;
        groupVm.ActivateChatTab(chatId);
    }
    #endregion
    public void closeMainWindow()
    {
        // Keeps at most one close dialog: a visible one is activated instead of creating another.
        if (_closeDialogWindow is { IsVisible: true })
        {
            _closeDialogWindow.Activate();
            return;
        }

        var popupWin = new CloseDialogWindow(_currWindow);
        _closeDialogWindow = popupWin;
        popupWin.Closed += (_, _) =>
        {
            // Cleared only while it still refers to this dialog, so a newer dialog's reference
            // survives.
            if (ReferenceEquals(_closeDialogWindow, popupWin))
            {
                _closeDialogWindow = null;
            }
        };
        popupWin.Show(_currWindow!);
    }

    public void PrepareForExit()
    {
        if (_currWindow is MainWindow mainWindow)
        {
            mainWindow.SaveWindowSize();
        }
        // From here on, ActivateMassSenderTabAsync throws instead of switching tabs.
        _isPreparingForExit = true;
        CustomerFollowUpReminderService.Current.Stop();
        BalanceReminderClientService.Current.Stop();
        LeadCounterService.Current.Stop();
        // stopTimer also cancels token validation, which ends pending checks and any scheduled
        // sign-out.
        stopTimer();
        // Each cleanup step has its own try, so a failure while closing the editor does not skip
        // the browser disposal; errors are only logged.
        try
        {
            _massSenderWindow?.Close();
            _massSenderWindow = null;
        }
        catch (Exception e)
        {
            QiLog.error(e, "关闭群发窗口失败");
        }
        try
        {
            // Browsers are released first through each group's view model; then any BaseWebView
            // still in the tree is disposed. Each tree walk is copied to a list before anything is
            // disposed.
            foreach (var chatGroupView in _currWindow?.GetVisualDescendants()
                         .OfType<ChatGroupView>().ToList() ?? [])
            {
                if (chatGroupView.DataContext is ChatGroupViewModel viewModel)
                {
                    viewModel.DisposeAllBrowsers();
                }
            }

            foreach (var browserView in _currWindow?.GetVisualDescendants()
                         .OfType<BaseWebView>().ToList() ?? [])
            {
                browserView.Dispose();
            }
        }
        catch (Exception e)
        {
            QiLog.error(e, "退出时释放浏览器失败");
        }
    }

    public void showStartInfo(string info, int secs = 3)
    {
        // An information toast that goes away after secs seconds (3 by default) or when clicked.
        ToastManager.CreateToast().OfType(NotificationType.Information)
        .WithTitle("提示")
        .WithContent(info)
        .Dismiss().After(TimeSpan.FromSeconds(secs))
        .Dismiss().ByClicking()
        .Queue();
    }

    private void startTokenRefreshTimer()
    {



        //每5小时检查一次token
        _tokenRefreshTimer = new Timer(TimeSpan.FromHours(5).TotalMilliseconds);


        // System.Timers.Timer raises Elapsed on a thread-pool thread, not on the UI thread.
        // onTokenRefreshTimerElapsed catches every exception, so none leave the handler.
        _tokenRefreshTimer.Elapsed += async (sender, e) => await onTokenRefreshTimerElapsed();

        _tokenRefreshTimer.AutoReset = true;
        _tokenRefreshTimer.Start();
    }


    private async Task onTokenRefreshTimerElapsed()
    {
        try
        {
            QiLog.info("定时任务执行，时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            
            Curruser curruser = new Curruser();
            // The token is read fresh on each tick, so a token stored by a refresh or a new login
            // is the one checked next time.
            CurruserEntity? curruserEntity = curruser.getActiveCurrUser();
            
            // 如果没有有效用户，直接返回
            if (curruserEntity == null || string.IsNullOrWhiteSpace(curruserEntity.curruser_token))
            {
                QiLog.info("定时任务：当前无登录用户");
                return;
            }
            var token = curruserEntity.curruser_token;
            
            // This path waits for the gate and may refresh a token that is close to expiry.
            await checkTokenRefreshTask(token);
        }
        catch (Exception ex)
        {
            QiLog.error(ex, "定时任务执行异常");
        }
    }
    private Task checkTokenRefreshTask(string token)
    {
        return CheckLoginSessionAsync(token, refreshWhenNeeded: true);
    }

    private void startSessionCheckTimer()
    {
        // Fires every 5 minutes; this check never refreshes and only detects an invalid login.
        _sessionCheckTimer = new Timer(TimeSpan.FromMinutes(5).TotalMilliseconds);
        _sessionCheckTimer.Elapsed += async (sender, e) => await onSessionCheckTimerElapsed();

        _sessionCheckTimer.AutoReset = true;
        _sessionCheckTimer.Start();
    }


    private async Task onSessionCheckTimerElapsed()
    {
        try
        {
            QiLog.info("定时任务执行，时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            
            Curruser curruser = new Curruser();
            CurruserEntity? curruserEntity = curruser.getActiveCurrUser();
            
            // 如果没有有效用户，直接返回
            if (curruserEntity == null || string.IsNullOrWhiteSpace(curruserEntity.curruser_token))
            {
                QiLog.info("定时任务：当前无登录用户");
                return;
            }
            var token = curruserEntity.curruser_token;
            await checkSessionTask(token);
            // Language data for open chats is refreshed after the session check, even when that
            // check returned early.
            await RefreshVisibleChatLanguagesAsync();
        }
        catch (Exception ex)
        {
            QiLog.error(ex, "定时任务执行异常");
        }
    }

    private async Task RefreshVisibleChatLanguagesAsync()
    {
        // The visual tree is owned by the UI thread.
        var chatViews = await Dispatcher.UIThread.InvokeAsync(() =>
            _currWindow?.GetVisualDescendants()
                .OfType<ChatView>()
                .Select(view => view.DataContext)
                .OfType<ChatViewModel>()
                .ToList()
                ?? []);
        foreach (var chatView in chatViews)
        {
            await chatView.RefreshLanguageDataAsync();
        }
    }
    private Task checkSessionTask(string token)
    {
        return CheckLoginSessionAsync(token, refreshWhenNeeded: false);
    }
    /// <summary>
    /// 停止定时任务
    /// </summary>
    public void stopTimer()
    {
        // Cancelling first stops in-flight waits and makes IsLoginSessionCurrent return false. The
        // source is not renewed, so token checks stay off for this view model.
        _tokenValidationCancellation.Cancel();
        // Each timer is stopped, disposed and set to null, so a second call has nothing left to
        // stop.
        if (_tokenRefreshTimer != null)
        {
            _tokenRefreshTimer.Stop();
            _tokenRefreshTimer.Dispose();
            _tokenRefreshTimer = null;
        }
        if (_sessionCheckTimer != null)
        {
            _sessionCheckTimer.Stop();
            _sessionCheckTimer.Dispose();
            _sessionCheckTimer = null;


        }
    }

    #region 进粉统计菜单
    /// <summary>
    /// A main account can always use the lead counter; a sub-account only when the service allows
    /// it. LeadMenuEnabled works out to the same value: for a sub-account with CanUse false both
    /// are false, and for a main account both are true.
    /// </summary>
    public bool CanUseLeadCounter => !IsChild || LeadCounterService.Current.CanUse;
    public bool LeadMenuEnabled => !IsChild || CanUseLeadCounter;
    public string LeadFeatureHint =>
        CanUseLeadCounter
            ? "进粉汇总、脱敏明细、投流与同步"
            : "主账号未启用进粉计数，或团队配置尚未确认";
    public string LeadOverviewHeader => "进粉分析";
    /// <summary>
    /// The header texts differ for sub-accounts; bindings are told to re-read them only when the
    /// service raises SettingsChanged.
    /// </summary>
    public string LeadDetailsHeader => IsChild ? "本地明细" : "进粉明细";
    public string LeadActivitiesHeader => IsChild ? "投流信息" : "投流管理";

    private void InitializeLeadMenus()
    {
        // The service is a shared instance that outlives this view model, so the handler is
        // removed when the window closes to stop the service from keeping a reference to it.
        LeadCounterService.Current.SettingsChanged += OnLeadSettingsChanged;
        _currWindow!.Closed += (_, _) =>
            LeadCounterService.Current.SettingsChanged -= OnLeadSettingsChanged;
    }

    private void OnLeadSettingsChanged(object? sender, EventArgs e)
    {
        // The change notifications are posted to the UI thread, where the bindings read these
        // computed properties.
        Dispatcher.UIThread.Post(() =>
        {
            OnPropertyChanged(nameof(CanUseLeadCounter));
            OnPropertyChanged(nameof(LeadMenuEnabled));
            OnPropertyChanged(nameof(LeadFeatureHint));
            OnPropertyChanged(nameof(LeadOverviewHeader));
            OnPropertyChanged(nameof(LeadDetailsHeader));
            OnPropertyChanged(nameof(LeadActivitiesHeader));
        });
    }

    private Task OpenLeadTabAsync(string tab)
    {
        // Lead pages that cannot be used do nothing and return a completed task.
        return CanUseLeadCounter
            ? ShowMainTabAsync(tab)
            : Task.CompletedTask;
    }

    [RelayCommand] private Task LeadOverview() => OpenLeadTabAsync("LEADOVERVIEW");
    [RelayCommand] private Task LeadDetails() => OpenLeadTabAsync("LEADDETAILS");
    [RelayCommand] private Task LeadActivities() => OpenLeadTabAsync("LEADACTIVITIES");
    [RelayCommand] private Task LeadSync() => OpenLeadTabAsync("LEADSYNC");
    /// <summary>
    /// Lead settings are for main accounts only, whatever CanUse says.
    /// </summary>
    [RelayCommand] private Task LeadSettings() => !IsChild ? ShowMainTabAsync("LEADSETTINGS") : Task.CompletedTask;

    #endregion

    /// <summary>
    /// Set by PrepareForExit and never cleared; only ActivateMassSenderTabAsync reads it.
    /// </summary>
    private bool _isPreparingForExit;
    /// <summary>
    /// Holds 1 while a sign-out is scheduled, and goes back to 0 when
    /// ReturnToLoginIfSessionUnchangedAsync finishes.
    /// </summary>
    private int _tokenSignOutPending;

    private bool IsLoginSessionCurrent(string token)
    {
        // A check counts only while its token is still the active user's token. stopTimer, a blank
        // token or a different active token makes it false. The comparison is ordinal, so the
        // tokens must match exactly.
        if (_tokenValidationCancellation.IsCancellationRequested
            || string.IsNullOrWhiteSpace(token))
        {
            return false;
        }
        var current = new Curruser().getActiveCurrUser();
        return string.Equals(
            current?.curruser_token,
            token,
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Shared by both timers. The refresh check queues on the gate, and the session check takes it
    /// only when it is free. Once inside, the session is checked again before the remote call,
    /// after it, and on the UI thread before any toast or token store, so a result for a token that
    /// has since changed is dropped.
    /// </summary>
    private async Task CheckLoginSessionAsync(
        string token,
        bool refreshWhenNeeded)
    {
        var entered = false;
        try
        {
            if (refreshWhenNeeded)
            {
                await _tokenValidationGate.WaitAsync(
                    _tokenValidationCancellation.Token);
                entered = true;
            }
            else
            {
                // WaitAsync(0) returns at once; false means another check is running, so this tick
                // is skipped.
                entered = await _tokenValidationGate.WaitAsync(0);
                if (!entered)
                {
                    return;
                }
            }
            if (!IsLoginSessionCurrent(token))
            {
                return;
            }

            var member = new MemberApi();
            // The outcome carries ShouldSignOut and the Result used below; the policy also
            // receives the currency check and the cancellation token.
            var outcome = await TokenValidationPolicy.CheckAsync(
                ct => member.checkToken(token, cancellationToken: ct),
                () => IsLoginSessionCurrent(token),
                _tokenValidationCancellation.Token);
            if (!IsLoginSessionCurrent(token))
            {
                return;
            }

            if (outcome.ShouldSignOut)
            {
                // Only one sign-out is scheduled at a time: another failing check while one is
                // pending returns here.
                if (Interlocked.Exchange(
                        ref _tokenSignOutPending,
                        1) != 0)
                {
                    return;
                }
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (!IsLoginSessionCurrent(token))
                    {
                        return;
                    }
                    // Shows the server's message when there is one, and a default text otherwise.
                    ToastManager.CreateToast()
                        .OfType(NotificationType.Warning)
                        .WithTitle("登录已失效")
                        .WithContent(
                            string.IsNullOrWhiteSpace(
                                outcome.Result.Message)
                                ? "登录状态已失效，请重新登录。"
                                : outcome.Result.Message)
                        .Dismiss().After(TimeSpan.FromSeconds(3))
                        .Queue();
                });
                // Not awaited, so this method can return and release the gate during the 5-second
                // wait.
                _ = ReturnToLoginIfSessionUnchangedAsync(token);
                return;
            }

            // Any state other than Valid without a sign-out keeps the login, and the next tick
            // tries again.
            if (outcome.Result.State != TokenCheckState.Valid)
            {
                QiLog.warn(
                    "Token validation unavailable; preserving current " +
                    "login for next scheduled check.");
                return;
            }
            // Refreshes only on the 5-hour path and only with at most 720 minutes (12 hours) left.
            // Example: 600 minutes left refreshes, while 800 minutes left does not.
            if (!refreshWhenNeeded
                || outcome.Result.RemainingMinutes > 720)
            {
                return;
            }

            var refreshed = await member.refresh(token);
            // A failed or empty refresh is ignored, and the old token is kept.
            if (refreshed?.success == true
                && refreshed.data != null
                && !string.IsNullOrWhiteSpace(
                    refreshed.data.token))
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Stored on the UI thread and only while the old token is still active, so a
                    // refresh cannot overwrite a newer login.
                    if (IsLoginSessionCurrent(token))
                    {
                        new Curruser().setActiveCurrUser(refreshed.data);
                    }
                });
            }
        }
        catch (OperationCanceledException)
            when (_tokenValidationCancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Any other failure is logged, and the current login is kept.
            QiLog.error(
                ex,
                "Token validation failed; preserving current login.");
        }
        finally
        {
            // Released only if it was acquired; a skipped session tick or a cancelled wait never
            // held the gate.
            if (entered)
            {
                _tokenValidationGate.Release();
            }
        }
    }

    private async Task ReturnToLoginIfSessionUnchangedAsync(
        string token)
    {
        try
        {
            // The warning toast is already queued when this delay starts; cancelling through
            // stopTimer ends the wait without signing out.
            await Task.Delay(
                TimeSpan.FromSeconds(5),
                _tokenValidationCancellation.Token);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // A login that changed during the wait is left alone.
                if (!IsLoginSessionCurrent(token))
                {
                    return;
                }
                ReturnToLogin();
            });
        }
        catch (OperationCanceledException)
            when (_tokenValidationCancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            QiLog.error(ex, "Returning to login failed.");
        }
        finally
        {
            // Reset in every outcome, so a later failing check can schedule a new sign-out.
            Interlocked.Exchange(
                ref _tokenSignOutPending,
                0);
        }
    }
}
