/*
 * Shows one user's lead records as a filterable, paged grid with summary counters, and can
 * synchronize, hide, inspect and export them. In local mode it reads this machine's records for
 * the active user; in team mode it reads team records. Every search or refresh goes through
 * LoadAsync. LoadAsync either builds a LeadQuery from the filter controls or copies the last
 * applied one, fetches one page from LeadCounterService, and maps each LeadDetail to a
 * display-only DetailRow. The _generation counter, the settings version in _maskVersion and the
 * SameUser check together make late async results be dropped after a detach, a user switch or a
 * settings change. _busy lets only one operation run at a time, and _reloadRequested queues a
 * single follow-up load.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Material.Icons;
using Material.Icons.Avalonia;
using SukiUI.Controls;
using ZenraTix.Models;
using ZenraTix.Models.Data;
using ZenraTix.Models.Lead;
using Quaretia.Shared.Controls;
using Quaretia.Shared.Leads;
using ZenraTix.TransControls.Message;

namespace ZenraTix.TransControls.Leads;

/// <summary>
/// All access checks compare against the user id read once in the constructor, so a later switch of
/// the active user makes the view refuse to load data rather than follow the new user.
/// </summary>
public sealed class LeadDetailsView : UserControl
{
    /// <summary>
    /// Fixed UTC+8 offset with no daylight rule; every day boundary in queries, pickers, row times
    /// and file names is computed in this offset through BeijingUtc and BeijingTime.
    /// </summary>
    private static readonly TimeSpan BeijingOffset = TimeSpan.FromHours(8);
    /// <summary>
    /// Rows per page; BuildQuery, Copy, PageCount and the row numbering in LoadAsync all rely on
    /// this one value, so the server page size and the local page math stay in step.
    /// </summary>
    private const int DetailPageSize = 50;
    /// <summary>
    /// The service is taken once; its SettingsChanged and RecordsChanged events are subscribed only
    /// while the view is attached to the visual tree.
    /// </summary>
    private readonly LeadCounterService _service = LeadCounterService.Current;
    /// <summary>
    /// Empty when there is no active user, which makes SameUser, and therefore Allowed, false for
    /// the life of the control.
    /// </summary>
    private readonly string _userId;
    private readonly bool _isChild;
    /// <summary>
    /// Forced true for child accounts in the constructor, so a child account never sees team data,
    /// whatever the caller passes.
    /// </summary>
    private readonly bool _localOnly;

    /// <summary>
    /// The placeholder set here is replaced in the constructor with a text that depends on the
    /// mode.
    /// </summary>
    private readonly TextBox _keyword = new()
    {
        Name = "LeadDetailKeyword",
        PlaceholderText = "搜索成员、接待账号编号或脱敏标识",
        Height = 38,
        MinWidth = 160,
        MaxWidth = 240,
        HorizontalAlignment = HorizontalAlignment.Stretch
    };
    /// <summary>
    /// The four time choices map in this order to _timeMode 0 to 3 in the constructor's
    /// IsCheckedChanged handler.
    /// </summary>
    private readonly RadioButton _today = TimeChoice("LeadDetailToday", "今日");
    private readonly RadioButton _week = TimeChoice("LeadDetailWeek", "本周");
    private readonly RadioButton _month = TimeChoice("LeadDetailMonth", "本月");
    private readonly RadioButton _custom = TimeChoice("LeadDetailCustom", "自定义");
    /// <summary>
    /// The pickers always show the range of the current mode, but they can only be edited in custom
    /// mode while idle.
    /// </summary>
    private readonly CalendarDatePicker _from = Date("LeadDetailFrom");
    private readonly CalendarDatePicker _to = Date("LeadDetailTo");
    private readonly StackPanel _dates = new()
    {
        Name = "LeadDetailDates",
        Orientation = Orientation.Horizontal,
        Spacing = 8
    };
    /// <summary>
    /// Both platforms start checked; UpdateFilterSummary counts the platform filter only when fewer
    /// than two are applied.
    /// </summary>
    private readonly CheckBox _telegram = new()
    {
        Name = "LeadDetailTelegram",
        Content = "TG",
        IsChecked = true,
        VerticalAlignment = VerticalAlignment.Center
    };
    private readonly CheckBox _whatsapp = new()
    {
        Name = "LeadDetailWhatsApp",
        Content = "WA",
        IsChecked = true,
        VerticalAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// Sync-state choices are added to the filter card only in local mode; in team mode BuildQuery
    /// always sends "all".
    /// </summary>
    private readonly RadioButton _syncAll = SyncChoice("LeadDetailSyncAll", "全部");
    private readonly RadioButton _syncConfirmed = SyncChoice("LeadDetailSyncConfirmed", "已同步");
    private readonly RadioButton _syncPending = SyncChoice("LeadDetailSyncPending", "待同步");
    private readonly RadioButton _syncIssues = SyncChoice("LeadDetailSyncIssues", "需处理");
    /// <summary>
    /// Fan-type choices; each one except "all" maps to a FanTypeFilter code in BuildQuery.
    /// </summary>
    private readonly RadioButton _fanAll = SyncChoice("LeadDetailFanAll", "全部");
    private readonly RadioButton _fanNew = SyncChoice("LeadDetailFanNew", "新粉（含默认）");
    private readonly RadioButton _fanDefaultNew = SyncChoice("LeadDetailFanDefaultNew", "默认新粉");
    private readonly RadioButton _fanExisting = SyncChoice("LeadDetailFanExisting", "老粉");
    /// <summary>
    /// Opens the picker dialog for activities; the selection is kept in _activityIds and only takes
    /// effect on the next search.
    /// </summary>
    private readonly Button _activityChoice = new()
    {
        Name = "LeadDetailActivityPicker",
        Content = "选择投流",
        Height = 36,
        MinWidth = 108
    };
    /// <summary>
    /// Opens the member picker; it is placed in the filter card only in team mode, and ChooseAsync
    /// refuses member selection in local mode.
    /// </summary>
    private readonly Button _memberChoice = new()
    {
        Name = "LeadDetailMemberPicker",
        Content = "选择成员",
        Height = 36,
        MinWidth = 108
    };
    private readonly TextBlock _activitySummary = new()
    {
        Name = "LeadDetailActivitySummary",
        Text = "全部投流",
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center
    };
    private readonly TextBlock _memberSummary = new()
    {
        Name = "LeadDetailMemberSummary",
        Text = "全部成员",
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// Hidden until the filter toggle is pressed; ResetFilters hides it again.
    /// </summary>
    private readonly Border _filterCard = new()
    {
        Name = "LeadDetailFilters",
        IsVisible = false,
        BorderThickness = new Avalonia.Thickness(1),
        CornerRadius = new Avalonia.CornerRadius(6),
        Padding = new Avalonia.Thickness(14, 8)
    };
    private readonly Border _summaryCard = new()
    {
        Name = "LeadDetailSummaryCard",
        BorderThickness = new Avalonia.Thickness(1),
        CornerRadius = new Avalonia.CornerRadius(6),
        Padding = new Avalonia.Thickness(14, 10)
    };
    private readonly Border _footer = new()
    {
        Name = "LeadDetailFooter",
        BorderThickness = new Avalonia.Thickness(0, 1, 0, 0),
        Padding = new Avalonia.Thickness(0, 10, 0, 0)
    };
    /// <summary>
    /// Summary counters; LoadAsync rewrites their texts with mode-specific fields, and
    /// ClearPrivateView sets them to placeholders.
    /// </summary>
    private readonly TextBlock _newContacts = SummaryText("新粉：0");
    private readonly TextBlock _activityContacts = SummaryText("已归入：0");
    private readonly TextBlock _pendingCount = SummaryText("记录：0");
    private readonly TextBlock _localStorageNotice = new()
    {
        Name = "LeadDetailLocalStorageNotice",
        Text = "ⓘ 本机独立存储，仅记录当前用户进粉明细。",
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// Shown only in local mode; its caption is set by RefreshLocalStatusAsync, and clicking it
    /// shows the _syncDetails text.
    /// </summary>
    private readonly Button _syncBadge = new()
    {
        Name = "LeadDetailSyncBadge",
        Content = "本机状态未获取",
        MinHeight = 32,
        Padding = new Avalonia.Thickness(12, 5)
    };
    private readonly Button _reset = FooterButton("LeadDetailReset", "重置");
    private readonly Button _toggleFilters = FooterButton("LeadDetailToggleFilters", "筛选");
    /// <summary>
    /// Cached multi-line status text built by RefreshLocalStatusAsync and shown by
    /// ShowSyncDetailsAsync.
    /// </summary>
    private string _syncDetails = "暂未获取本机同步状态。";
    private readonly TextBlock _status = new()
    {
        Name = "LeadDetailStatus",
        Text = "正在初始化...",
        VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.Wrap
    };
    /// <summary>
    /// Read-only with sorting off, so rows stay in the order the service returns and the numbering
    /// computed in LoadAsync stays correct.
    /// </summary>
    private readonly DataGrid _grid = new()
    {
        Name = "LeadDetailGrid",
        AutoGenerateColumns = false,
        IsReadOnly = true,
        SelectionMode = DataGridSelectionMode.Single,
        GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
        CanUserSortColumns = false,
        RowHeight = 48
    };
    private readonly Button _previous = FooterButton("LeadDetailPrevious", "上一页");
    private readonly Button _next = FooterButton("LeadDetailNext", "下一页");
    private readonly Button _refresh = FooterButton("LeadDetailRefresh", "刷新");
    private readonly Button _export = FooterButton("LeadDetailExport", "导出");
    private readonly TextBlock _pageInfo = new()
    {
        Name = "LeadDetailPageInfo",
        Text = "第1页 / 共1页",
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Avalonia.Thickness(8, 5, 16, 5)
    };
    private readonly Button _synchronize = FooterButton("LeadDetailSynchronizeAndReview", "同步并核对");
    /// <summary>
    /// Controls disabled as a group while _busy is set; the pager buttons and the filter toggle are
    /// left out, and UpdateActions handles the pager and export.
    /// </summary>
    private readonly List<Control> _busyControls = [];
    /// <summary>
    /// Selected activity ids; the list itself is handed to the picker dialog and refilled after it
    /// closes, and BuildQuery copies it into each query.
    /// </summary>
    private readonly List<string> _activityIds = [];
    private readonly List<string> _memberIds = [];
    /// <summary>
    /// The last query sent to the service, including the snapshot id it returned; null means
    /// nothing has been applied yet or the view was cleared. Paging and refresh reuse it instead of
    /// re-reading the filter controls.
    /// </summary>
    private LeadQuery? _appliedQuery;
    /// <summary>
    /// One-based current page, corrected from the service result after each load.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// Incremented whenever in-flight work must be ignored; each async path captures a value and
    /// compares it after every await before touching the UI.
    /// </summary>
    private int _generation;
    /// <summary>
    /// 0 today, 1 this week, 2 this month, 3 custom range.
    /// </summary>
    private int _timeMode;
    /// <summary>
    /// Total row count from the last result; it drives PageCount and the export button.
    /// </summary>
    private long _total;
    private bool _attached;
    private bool _busy;
    /// <summary>
    /// Set when a refresh is asked for while busy; LoadAsync's finally block and ExportAsync run
    /// one more load once the current work ends.
    /// </summary>
    private bool _reloadRequested;
    /// <summary>
    /// Records whether the queued reload should rebuild the query from the filter controls and
    /// start at page one.
    /// </summary>
    private bool _reloadApplyFilters;
    /// <summary>
    /// Set when a refresh is asked for while detached, or on detach, so the next attach loads once.
    /// </summary>
    private bool _refreshOnAttach;
    /// <summary>
    /// Keeps RecordsChanged from starting a second badge refresh while one is still awaiting.
    /// </summary>
    private bool _updatingBadge;
    /// <summary>
    /// The open record window, kept so a detach can close it.
    /// </summary>
    private Window? _recordDialog;
    /// <summary>
    /// Settings version that the displayed rows were loaded under; a mismatch means the rows may
    /// have been masked under older settings and must be cleared.
    /// </summary>
    private long _maskVersion;

    /// <summary>
    /// The active user is read here once. Child accounts always get local mode, and the grid
    /// columns, counters and filter rows are chosen from _localOnly at this point.
    /// </summary>
    public LeadDetailsView(bool localOnly = false)
    {
        Name = "LeadDetailsView";
        var currentUser = new Curruser().getActiveCurrUser();
        _userId = currentUser?.curruser_uid ?? string.Empty;
        _isChild = currentUser?.curruser_ischild ?? false;
        _localOnly = localOnly || _isChild;
        // Records the current settings version so that the first attach can tell whether the
        // settings changed before the view was shown.
        _maskVersion = _service.CurrentSettings.Version;
        // Must run after _localOnly is set, because the column set depends on the mode.
        BuildGrid();
        var search = FooterButton("LeadDetailSearch", "搜索");
        search.Classes.Add("Information");
        _keyword.PlaceholderText = _localOnly
            ? "搜索接待账号或客户标识"
            : "搜索成员、接待账号或客户标识";

        var searchBar = new Grid { Name = "LeadDetailSearchBar" };
        var filterBar = new WrapPanel
        {
            Name = "LeadDetailFilterBar",
            Orientation = Orientation.Horizontal
        };
        var time = new StackPanel
        {
            Name = "LeadDetailTimeMode",
            Orientation = Orientation.Horizontal,
            Spacing = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A unique group name per instance keeps another instance's radio buttons in the same
        // window from joining this group.
        var groupName = $"LeadDetailTime-{Guid.NewGuid():N}";
        foreach (var choice in new[] { _today, _week, _month, _custom })
        {
            choice.GroupName = groupName;
            time.Children.Add(choice);
            // The event also fires on the button being unchecked; only the newly checked button
            // updates the mode, so each switch is handled once.
            choice.IsCheckedChanged += (_, _) =>
            {
                if (choice.IsChecked != true)
                {
                    return;
                }
                _timeMode = choice == _today ? 0 : choice == _week ? 1
                    : choice == _month ? 2 : 3;
                UpdateDates();
            };
        }
        // Checking the week choice fires the handler above, which sets _timeMode to 1 and fills
        // the date pickers.
        _week.IsChecked = true;
        var platforms = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14
        };
        platforms.Children.Add(_telegram);
        platforms.Children.Add(_whatsapp);
        _dates.Children.Add(_from);
        _dates.Children.Add(CompactText("至"));
        _dates.Children.Add(_to);
        // The time choices, the date range and the platform choices flow as wrapped items; the
        // right margin separates them when they wrap onto new lines.
        foreach (var control in new Control[]
        {
            Inline("时间：", time), _dates, Inline("平台：", platforms)
        })
        {
            control.Margin = new Avalonia.Thickness(0, 0, 12, 4);
            filterBar.Children.Add(control);
        }

        var queryBar = new Grid
        {
            Name = "LeadDetailQueryBar",
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
            ColumnSpacing = 8,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Avalonia.Thickness(0, 0, 0, 4)
        };
        search.Margin = new Avalonia.Thickness(0);
        _reset.Margin = new Avalonia.Thickness(0);
        _toggleFilters.Margin = new Avalonia.Thickness(0);
        queryBar.Children.Add(_keyword);
        var searchActions = new StackPanel
        {
            Name = "LeadDetailSearchActions",
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        searchActions.Children.Add(search);
        searchActions.Children.Add(_reset);
        searchActions.Children.Add(_toggleFilters);
        Grid.SetColumn(searchActions, 1);
        queryBar.Children.Add(searchActions);
        filterBar.Children.Add(queryBar);
        var toolbarActions = new StackPanel
        {
            Name = "LeadDetailToolbarActions",
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // The sync badge only makes sense for local records, so it is hidden in team mode; its
        // click handler also returns early outside local mode.
        _syncBadge.IsVisible = _localOnly;
        _syncBadge.Height = 38;
        ToolTip.SetTip(_syncBadge, "查看本机待同步、需处理记录及历史采集覆盖情况。");
        // The tooltip differs only in whether team legacy data is also reviewed; both describe
        // what SynchronizeAndReviewAsync is asked to do.
        ToolTip.SetTip(_synchronize, _isChild
            ? "同步本机进粉记录，核对结果并补传遗漏记录。仅处理当前账号在本机的数据。"
            : "同步本机进粉记录，核对结果并补传遗漏记录，同时核对可处理的团队旧数据。不会重置测试轮次。");
        toolbarActions.Children.Add(_syncBadge);
        toolbarActions.Children.Add(_synchronize);
        _synchronize.Margin = new Avalonia.Thickness(0);
        searchBar.Children.Add(filterBar);

        var filterRows = new Grid
        {
            Name = "LeadDetailFilterRows",
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("80,108,*"),
            ColumnSpacing = 10,
            RowSpacing = 8
        };
        // Row counter captured by AddChoice and incremented on each call, so filter rows stack in
        // call order. At most three of the four defined rows are used in either mode.
        var filterRow = 0;
        // Places a caption in column 0 and the choice in column 1. If a summary text is given, it
        // goes in column 2; otherwise the choice spans columns 1 and 2 to use the free width.
        void AddChoice(string caption, Control choice, Control? selected = null)
        {
            var label = new TextBlock
            {
                Text = caption,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Avalonia.Thickness(0, 9, 0, 0)
            };
            Grid.SetRow(label, filterRow);
            filterRows.Children.Add(label);
            Grid.SetRow(choice, filterRow);
            Grid.SetColumn(choice, 1);
            filterRows.Children.Add(choice);
            if (selected != null)
            {
                Grid.SetRow(selected, filterRow);
                Grid.SetColumn(selected, 2);
                filterRows.Children.Add(selected);
            }
            else
            {
                Grid.SetColumnSpan(choice, 2);
            }
            filterRow++;
        }
        // Captions are empty here, so the first column stays blank and only the reserved width
        // remains.
        AddChoice("", _activityChoice, _activitySummary);
        if (!_localOnly)
        {
            AddChoice("", _memberChoice, _memberSummary);
        }
        var syncState = new WrapPanel
        {
            Name = "LeadDetailSyncState",
            Orientation = Orientation.Horizontal
        };
        var syncGroup = $"LeadDetailSync-{Guid.NewGuid():N}";
        foreach (var choice in new[] { _syncAll, _syncConfirmed, _syncPending, _syncIssues })
        {
            choice.GroupName = syncGroup;
            choice.Margin = new Avalonia.Thickness(0, 0, 22, 0);
            syncState.Children.Add(choice);
        }
        _syncAll.IsChecked = true;
        // The sync-state row exists only in local mode, which matches BuildQuery ignoring these
        // choices in team mode.
        if (_localOnly) AddChoice("", syncState);
        var newValidity = new WrapPanel
        {
            Name = "LeadDetailNewValidity",
            Orientation = Orientation.Horizontal
        };
        var fanGroup = $"LeadDetailFan-{Guid.NewGuid():N}";
        foreach (var choice in new[] { _fanAll, _fanNew, _fanDefaultNew, _fanExisting })
        {
            choice.GroupName = fanGroup;
            choice.Margin = new Avalonia.Thickness(0, 0, 22, 0);
            newValidity.Children.Add(choice);
        }
        _fanAll.IsChecked = true;
        AddChoice("", newValidity);
        _filterCard.Child = filterRows;
        var summaryRow = new Grid
        {
            Name = "LeadDetailSummaryRow",
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12,
            RowSpacing = 4
        };
        var summaryMetrics = new WrapPanel
        {
            Name = "LeadDetailCounters",
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        // In local mode only the record count is shown, so the two fan counters are hidden.
        _activityContacts.IsVisible = _newContacts.IsVisible = !_localOnly;
        _pendingCount.Text = _localOnly ? "本机记录：0" : "投流进粉：0";
        foreach (var metric in new[] { _pendingCount, _activityContacts, _newContacts })
        {
            metric.Margin = new Avalonia.Thickness(0, 0, 18, 2);
            summaryMetrics.Children.Add(metric);
        }
        // The local-storage notice is shown only to child accounts.
        _localStorageNotice.IsVisible = _isChild;
        summaryRow.Children.Add(summaryMetrics);
        Grid.SetColumn(_localStorageNotice, 1);
        summaryRow.Children.Add(_localStorageNotice);
        // Below 680 px of width, the notice moves under the counters into a second row; above
        // that, it sits in its own right-hand column.
        summaryRow.SizeChanged += (_, _) =>
        {
            var narrow = summaryRow.Bounds.Width < 680;
            summaryRow.ColumnDefinitions = new ColumnDefinitions(narrow ? "*" : "*,Auto");
            summaryRow.RowDefinitions = new RowDefinitions(narrow ? "Auto,Auto" : "Auto");
            Grid.SetColumn(_localStorageNotice, narrow ? 0 : 1);
            Grid.SetRow(_localStorageNotice, narrow ? 1 : 0);
            _localStorageNotice.HorizontalAlignment = HorizontalAlignment.Right;
        };
        _summaryCard.Child = summaryRow;

        var filterScroll = new ScrollViewer
        {
            Name = "LeadDetailFilterScroll",
            Content = _filterCard,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            MaxHeight = 180
        };
        // The footer holds the pager on one side and the action buttons, aligned right, on the
        // other.
        var footer = new SingleRowListFooter
        {
            Name = "LeadDetailFooterActions",
            ActionsAlignment = HorizontalAlignment.Right,
            Pager = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { _previous, _pageInfo, _next }
            }
        };
        var footerButtonBar = new StackPanel
        {
            Name = "LeadDetailFooterButtonBar",
            Orientation = Orientation.Horizontal,
            Children = { toolbarActions, _export, _refresh }
        };
        toolbarActions.Margin = new Avalonia.Thickness(0, 0, 10, 4);
        footer.Actions = footerButtonBar;
        _footer.Child = footer;

        var header = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            RowSpacing = 6
        };
        // Header rows, top to bottom: search bar, filter card, summary, status line; each goes
        // into the row with its array index.
        var headerRows = new Control[] { searchBar, filterScroll, _summaryCard, _status };
        for (var row = 0; row < headerRows.Length; row++)
        {
            Grid.SetRow(headerRows[row], row);
            header.Children.Add(headerRows[row]);
        }
        var headerScroll = new ScrollViewer
        {
            Name = "LeadDetailHeaderScroll",
            Content = header,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            RowSpacing = 6
        };
        layout.Children.Add(headerScroll);
        Grid.SetRow(_grid, 1);
        layout.Children.Add(_grid);
        Grid.SetRow(_footer, 2);
        layout.Children.Add(_footer);
        // Caps the header's scroll height so the grid always keeps about 100 px plus the footer.
        // For example, a layout of 600 px with a 60 px footer and two 6 px gaps gives 600 - 60 -
        // 12 - 100 = 428 px for the header.
        void FitHeader()
        {
            // Before the first layout pass the height is zero, and capping then would collapse the
            // header.
            if (layout.Bounds.Height <= 0) return;
            headerScroll.MaxHeight = Math.Max(0,
                layout.Bounds.Height - _footer.Bounds.Height - layout.RowSpacing * 2 - 100);
        }
        layout.SizeChanged += (_, _) => FitHeader();
        _footer.SizeChanged += (_, _) => FitHeader();
        Content = layout;
        // The pager buttons are left out on purpose; UpdateActions enables them from the page
        // position as well as from the busy state.
        _busyControls.AddRange([_keyword, search, _reset, _today, _week, _month, _custom,
            _telegram, _whatsapp, _activityChoice, _memberChoice, syncState, newValidity,
            _synchronize, _refresh, _export]);
        // Search and Enter both start a new query from the current filter controls at page one.
        search.Click += async (_, _) => await RefreshAsync();
        _keyword.KeyDown += async (_, args) =>
        {
            if (args.Key != Key.Enter) return;
            args.Handled = true;
            await RefreshAsync();
        };
        // Reset restores the default filters, then searches with them.
        _reset.Click += async (_, _) =>
        {
            ResetFilters();
            await RefreshAsync();
        };
        // The toggle only shows or hides the card; UpdateFilterSummary refreshes the caption with
        // the count of applied filters.
        _toggleFilters.Click += (_, _) =>
        {
            _filterCard.IsVisible = !_filterCard.IsVisible;
            UpdateFilterSummary();
        };
        _activityChoice.Click += async (_, _) => await ChooseAsync(false);
        _memberChoice.Click += async (_, _) => await ChooseAsync(true);
        // The pager passes applyFilters false, so it pages through the applied query even if the
        // filter controls were edited but not searched.
        _previous.Click += async (_, _) => await LoadAsync(_page - 1, false);
        _next.Click += async (_, _) => await LoadAsync(_page + 1, false);
        _refresh.Click += async (_, _) => await RefreshCurrentAsync();
        _export.Click += async (_, _) => await ExportAsync();
        _synchronize.Click += async (_, _) => await SynchronizeAsync();
        _syncBadge.Click += async (_, _) => await ShowSyncDetailsAsync();
        // Double-tapping shows the selected row; the detail column's button passes its own row
        // instead.
        _grid.DoubleTapped += async (_, _) => await ShowRecordAsync();
        _grid.SelectionChanged += (_, _) => UpdateActions();
        // On attach the view subscribes to the service. If the settings version changed while the
        // view was detached, the rows are cleared and a reload is marked. The reload is posted
        // rather than run inline, and the posted action checks the flags again because the view
        // may be detached before it runs.
        AttachedToVisualTree += (_, _) =>
        {
            _attached = true;
            _service.SettingsChanged += SettingsChanged;
            _service.RecordsChanged += RecordsChanged;
            UpdateActions();
            if (_maskVersion != _service.CurrentSettings.Version)
            {
                _maskVersion = _service.CurrentSettings.Version;
                _generation++;
                ClearPrivateView(SameUser);
                _refreshOnAttach = true;
            }
            if (_refreshOnAttach)
            {
                Dispatcher.UIThread.Post(async () =>
                {
                    if (!_attached || !_refreshOnAttach) return;
                    _refreshOnAttach = false;
                    await RefreshCurrentAsync();
                });
            }
        };
        // Bumping the generation makes every load still in flight drop its result. The query is
        // kept for the same user, so the next attach can reload the same page.
        DetachedFromVisualTree += (_, _) =>
        {
            _attached = false;
            _refreshOnAttach = true;
            _generation++;
            _service.SettingsChanged -= SettingsChanged;
            _service.RecordsChanged -= RecordsChanged;
            _recordDialog?.Close();
            ClearPrivateView(SameUser);
        };
        ActualThemeVariantChanged += (_, _) => Palette();
        UpdateDates();
        Palette();
        UpdateActions();
    }

    /// <summary>
    /// Reads the active user on every evaluation; it is true only when the captured id is not blank
    /// and still matches.
    /// </summary>
    private bool SameUser =>
        !string.IsNullOrWhiteSpace(_userId)
        && new Curruser().getActiveCurrUser()?.curruser_uid == _userId;

    private bool IsCurrent => _attached && SameUser;

    /// <summary>
    /// A child account passes only in local mode, which the constructor always sets for child
    /// accounts.
    /// </summary>
    private bool Allowed => IsCurrent && (_localOnly || !_isChild);

    /// <summary>
    /// Called after each await of a load. It returns false when the view lost access or a newer
    /// load started. When the settings version changed since the load began, it also invalidates
    /// the view: it bumps the generation, drops any queued reload, clears the rows but keeps the
    /// query, and asks the user to search again instead of reloading by itself.
    /// </summary>
    private bool IsQueryCurrent(int generation, long policyVersion)
    {
        if (!Allowed || generation != _generation) return false;
        if (policyVersion == _service.CurrentSettings.Version) return true;
        _maskVersion = _service.CurrentSettings.Version;
        _generation++;
        _reloadRequested = _reloadApplyFilters = false;
        ClearPrivateView(SameUser);
        _status.Text = "团队配置已更新，请点击搜索或刷新查看。";
        _status.IsVisible = true;
        return false;
    }

    /// <summary>
    /// Service events may arrive on any thread, so the work is posted to the UI thread. Only the
    /// badge is refreshed, and only in local mode when the view is idle.
    /// </summary>
    private void RecordsChanged(object? sender, EventArgs args)
    {
        Dispatcher.UIThread.Post(async () =>
        {
            if (!_localOnly || !Allowed || _busy || _updatingBadge) return;
            _updatingBadge = true;
            try { await RefreshLocalStatusAsync(_generation); }
            finally { _updatingBadge = false; }
        });
    }

    /// <summary>
    /// A settings change first re-checks access and clears everything, including the query, if
    /// access is lost. When only the version moved, it clears the rows but keeps the query and
    /// leaves reloading to the user.
    /// </summary>
    private void SettingsChanged(object? sender, EventArgs args)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (!_attached) return;
            if (!Allowed)
            {
                _generation++;
                ClearPrivateView();
                return;
            }
            if (_maskVersion == _service.CurrentSettings.Version) return;
            _maskVersion = _service.CurrentSettings.Version;
            _generation++;
            _reloadRequested = false;
            ClearPrivateView(SameUser);
            _status.Text = "团队配置已更新，请点击搜索或刷新查看。";
            _status.IsVisible = true;
        });
    }

    /// <summary>
    /// Starts a fresh query from the filter controls at page one. While detached, the request is
    /// deferred to the next attach; while busy, it is queued as a filtered reload.
    /// </summary>
    public Task RefreshAsync()
    {
        if (!_attached)
        {
            _refreshOnAttach = true;
            return Task.CompletedTask;
        }
        _refreshOnAttach = false;
        if (_busy)
        {
            _reloadRequested = _reloadApplyFilters = true;
            return Task.CompletedTask;
        }
        return LoadAsync(1, true);
    }

    /// <summary>
    /// Reloads the current page of the applied query with a fresh snapshot. It builds from the
    /// controls only when no query has been applied yet; a request made while busy is queued as a
    /// plain reload.
    /// </summary>
    public Task RefreshCurrentAsync()
    {
        if (!_attached)
        {
            _refreshOnAttach = true;
            return Task.CompletedTask;
        }
        _refreshOnAttach = false;
        if (_busy)
        {
            _reloadRequested = true;
            return Task.CompletedTask;
        }
        return LoadAsync(_page, _appliedQuery == null, true);
    }

    /// <summary>
    /// Central load path. It picks the query, stores it, refreshes local status in local mode,
    /// fetches the page, corrects a page past the end, maps the rows and fills the counters. After
    /// each await it checks IsQueryCurrent so that stale results never reach the UI, and at the end
    /// it runs at most one queued reload.
    /// </summary>
    private async Task LoadAsync(int page, bool applyFilters, bool resetSnapshot = false)
    {
        if (_busy) return;
        if (!Allowed)
        {
            ClearPrivateView();
            return;
        }
        LeadQuery query;
        try
        {
            // BuildQuery throws ArgumentException only for an incomplete or reversed custom range;
            // that is reported to the user and nothing is loaded.
            query = applyFilters || _appliedQuery == null
                ? BuildQuery()
                : Copy(_appliedQuery);
        }
        catch (ArgumentException)
        {
            await MessageAsync("结束日期不能早于开始日期。");
            return;
        }
        // Page numbers below one, such as the previous-page click on page one, are raised to one.
        query.Page = Math.Max(1, page);
        // The snapshot id is cleared when the filters are rebuilt or a reset is asked for;
        // otherwise the id returned by the previous page is sent again, so plain paging stays on
        // the same snapshot.
        if (resetSnapshot || applyFilters) query.SnapshotId = 0;
        // Stored before fetching, so that a refresh after a failed load still has the query to
        // retry.
        _appliedQuery = Copy(query);
        var policyVersion = _service.CurrentSettings.Version;
        // Rows loaded under an older settings version are removed before the new load starts, even
        // though the query is kept.
        if (_maskVersion != policyVersion) ClearPrivateView(SameUser);
        _maskVersion = policyVersion;
        // The incremented generation is captured so that later checks can tell whether this load
        // is still the newest.
        var generation = ++_generation;
        SetBusy(true);
        _status.Text = "正在初始化...";
        _status.IsVisible = true;
        try
        {
            // In local mode the badge is refreshed first, under the same generation, so that a
            // cancelled load also drops its status result.
            if (_localOnly) await RefreshLocalStatusAsync(generation);
            if (!IsQueryCurrent(generation, policyVersion)) return;
            var result = await QueryPageAsync(query);
            if (!IsQueryCurrent(generation, policyVersion)) return;
            query.SnapshotId = result.SnapshotId;
            _appliedQuery = Copy(query);
            _page = Math.Max(1, result.Page);
            _total = result.TotalCount;
            // If rows disappeared and the requested page is now past the end, the last page is
            // fetched instead. For example, 120 rows give PageCount (120 + 49) / 50 = 3, so a
            // request for page 5 is re-run as page 3.
            if (_page > PageCount && PageCount > 0)
            {
                query.Page = PageCount;
                result = await QueryPageAsync(query);
                if (!IsQueryCurrent(generation, policyVersion)) return;
                query.SnapshotId = result.SnapshotId;
                _appliedQuery = Copy(query);
                _page = Math.Max(1, result.Page);
                _total = result.TotalCount;
            }
            // Numbering continues across pages: the first row of page 3 gets (3 - 1) * 50 + 0 + 1
            // = 101.
            var rows = result.Items.Select((detail, index) => ToRow(detail,
                    (_page - 1L) * DetailPageSize + index + 1L)).ToList();
            if (!IsQueryCurrent(generation, policyVersion)) return;
            _maskVersion = policyVersion;
            _grid.ItemsSource = rows;
            // Local results use the contact counters and team results use the fan counters; the
            // summary shows the new-fan count together with its default-new part.
            var displayedNew = _localOnly ? result.NewContacts : result.NewFans;
            var displayedDefaultNew = _localOnly ? result.DefaultNewContacts : result.DefaultNewFans;
            _newContacts.Text = $"新粉：{displayedNew:N0}（含默认新粉：{displayedDefaultNew:N0}）";
            _activityContacts.Text = _localOnly ? $"已归入：{result.ActivityContacts:N0}" : $"老粉：{result.ExistingFans:N0}";
            _pendingCount.Text = _localOnly ? $"本机记录：{result.TotalCount:N0}" : $"投流进粉：{result.TotalCount:N0}";
            UpdateFilterSummary();
            _status.Text = "";
            _status.IsVisible = false;
            _pageInfo.Text = $"第{_page}页 / 共{PageCount}页";
        }
        catch (Exception error)
        {
            QiLog.error(error, "Lead detail query failed.");
            if (IsQueryCurrent(generation, policyVersion))
            {
                _grid.ItemsSource = null;
                _total = 0;
                _page = 1;
                _pageInfo.Text = "第1页 / 共1页";
                _newContacts.Text = "新粉：--";
                _activityContacts.Text = _localOnly ? "已归入：--" : "老粉：--";
                _pendingCount.Text = _localOnly ? "本机记录：--" : "投流进粉：--";
                _status.Text = "";
                _status.IsVisible = false;
                await MessageAsync("获取数据失败，请点击刷新重试。");
            }
        }
        finally
        {
            SetBusy(false);
            if (!Allowed)
            {
                _reloadRequested = false;
                ClearPrivateView(SameUser);
            }
            else if (_reloadRequested)
            {
                var applyAgain = _reloadApplyFilters;
                _reloadRequested = _reloadApplyFilters = false;
                await LoadAsync(applyAgain ? 1 : _page, applyAgain, true);
            }
        }
    }

    /// <summary>
    /// Local mode reads this machine's records; team mode reads team records. Both take the same
    /// LeadQuery.
    /// </summary>
    private Task<LeadDetailPage> QueryPageAsync(LeadQuery query)
        => _localOnly ? _service.QueryLocalDetailsAsync(query) : _service.QueryDetailsAsync(query);

    /// <summary>
    /// Ceiling division, never below 1 and capped at int.MaxValue: 0 rows give 1 page, 100 rows
    /// give 2, and 101 rows give (101 + 49) / 50 = 3.
    /// </summary>
    private int PageCount => (int)Math.Max(1, Math.Min(int.MaxValue, (_total + DetailPageSize - 1) / DetailPageSize));

    /// <summary>
    /// Fetches the local sync counts and coverage text, builds the detail text, and sets the badge
    /// caption by priority: rows that need handling first, then pending plus queued, then
    /// confirmed, then excluded, then none. For example, 1 rejected and 2 conflicts show the
    /// needs-handling caption with 3. Access and generation are checked after each await.
    /// </summary>
    private async Task RefreshLocalStatusAsync(int generation)
    {
        try
        {
            var local = await _service.GetLocalStatusAsync();
            if (!Allowed || generation != _generation) return;
            // Shows "--" when nothing has been confirmed yet; otherwise the last confirmation time
            // in UTC+8 with invariant formatting.
            var lastSync = local.LastConfirmedUtc == null
                ? "--"
                : BeijingTime(local.LastConfirmedUtc.Value).ToString(
                    "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            var details =
                $"本机同步\n待上传：{local.Pending:N0}\n" +
                $"等待确认：{local.Queued:N0}\n已同步：{local.Confirmed:N0}\n" +
                $"已排除：{local.Excluded:N0}\n" +
                $"需处理：{local.Rejected + local.Conflict:N0}\n" +
                $"最后同步：{lastSync}";
            var coverage = await _service.GetCoverageStatusAsync();
            details += $"\n\n{coverage}";
            if (!Allowed || generation != _generation) return;
            _syncDetails = details;
            _syncBadge.Content = local.Rejected + local.Conflict > 0
                ? $"本机需处理 ({local.Rejected + local.Conflict:N0})"
                : local.Pending + local.Queued > 0
                    ? $"本机待同步 ({local.Pending + local.Queued:N0})"
                    : local.Confirmed > 0 ? "本机已同步"
                    : local.Excluded > 0 ? $"本机已排除 ({local.Excluded:N0})" : "暂无记录";
        }
        catch (Exception error)
        {
            QiLog.error(error, "Lead local synchronization status failed.");
            if (!Allowed || generation != _generation) return;
            _syncBadge.Content = "本机状态未获取";
            _syncDetails = "暂未获取同步状态，请点击刷新重试。";
        }
    }

    /// <summary>
    /// Builds the query from the filter controls. Day boundaries are in UTC+8 and the end is
    /// exclusive: the day after the last selected day at midnight. In local mode the query is
    /// scoped to the captured user id. In team mode it is scoped to the selected members, or to all
    /// members when none are selected. Empty selections are sent as null.
    /// </summary>
    private LeadQuery BuildQuery()
    {
        var now = BeijingTime(DateTime.UtcNow).Date;
        var start = now;
        DateTime from;
        DateTime to;
        if (_timeMode == 3)
        {
            from = _from.SelectedDate?.Date ?? now;
            to = _to.SelectedDate?.Date ?? now;
            // The raw selected dates are checked, so the fallback to today above never hides a
            // missing custom date.
            if (_from.SelectedDate == null || _to.SelectedDate == null || to < from)
            {
                throw new ArgumentException("Invalid date range.");
            }
        }
        else
        {
            // The week starts on Monday: (DayOfWeek + 6) % 7 days back gives 0 on Monday, 2 on
            // Wednesday and 6 on Sunday. The month starts on its first day.
            start = _timeMode switch
            {
                1 => now.AddDays(-((int)now.DayOfWeek + 6) % 7),
                2 => new DateTime(now.Year, now.Month, 1),
                _ => now
            };
            from = start;
            // Week mode ends on that week's Sunday, which can be in the future; today and month
            // modes end today.
            to = _timeMode == 1 ? start.AddDays(6) : now;
        }
        return new LeadQuery
        {
            UserId = _localOnly ? _userId : string.Empty,
            UserIds = _localOnly ? null : _memberIds.Count == 0 ? null : [.. _memberIds],
            ActivityIds = _activityIds.Count == 0 ? null : [.. _activityIds],
            MatchedActivityOnly = true,
            Platforms = new[]
            {
                _telegram.IsChecked == true ? "telegram" : "",
                _whatsapp.IsChecked == true ? "whatsapp" : ""
            }.Where(value => value.Length > 0).ToList(),
            FromUtc = BeijingUtc(from),
            ToUtc = BeijingUtc(to.AddDays(1)),
            Keyword = _keyword.Text?.Trim() ?? string.Empty,
            SyncState = !_localOnly ? "all"
                : _syncConfirmed.IsChecked == true ? "confirmed"
                : _syncPending.IsChecked == true ? "pending"
                : _syncIssues.IsChecked == true ? "issues" : "all",
            ActivityValidityFilter = _localOnly ? string.Empty : "valid",
            FanTypeFilter = _fanDefaultNew.IsChecked == true ? "default_new"
                : _fanNew.IsChecked == true ? "new" : _fanExisting.IsChecked == true ? "existing" : string.Empty,
            UsePaging = true,
            Page = 1,
            PageSize = DetailPageSize
        };
    }

    /// <summary>
    /// The lists are copied, so later edits to _memberIds or _activityIds cannot change an applied
    /// query. Paging and the page size are forced to this view's values whatever the source held.
    /// </summary>
    private static LeadQuery Copy(LeadQuery query) => new()
    {
        ActivityValidityFilter = query.ActivityValidityFilter,
        NewContactValidityFilter = query.NewContactValidityFilter,
        FanTypeFilter = query.FanTypeFilter,
        MatchedActivityOnly = query.MatchedActivityOnly,
        UserId = query.UserId,
        UserIds = query.UserIds?.ToList(),
        ActivityIds = query.ActivityIds?.ToList(),
        Platforms = query.Platforms?.ToList(),
        FromUtc = query.FromUtc,
        ToUtc = query.ToUtc,
        Keyword = query.Keyword,
        SyncState = query.SyncState,
        UsePaging = true,
        Page = query.Page,
        PageSize = DetailPageSize,
        SnapshotId = query.SnapshotId
    };

    /// <summary>
    /// Counts how many applied filters differ from the defaults and shows that number on the toggle
    /// button. The applied query is checked, not the controls, so unsearched edits are not counted.
    /// Any time range other than the current Monday-to-next-Monday week counts as one filter.
    /// </summary>
    private void UpdateFilterSummary()
    {
        var query = _appliedQuery;
        var count = 0;
        if (query != null)
        {
            var now = BeijingTime(DateTime.UtcNow).Date;
            var weekStart = now.AddDays(-((int)now.DayOfWeek + 6) % 7);
            // BuildQuery's week mode produces exactly this range, because its end of start+6
            // becomes the next Monday's midnight after the exclusive one-day step.
            if (query.FromUtc != BeijingUtc(weekStart) || query.ToUtc != BeijingUtc(weekStart.AddDays(7)))
            {
                count++;
            }
            if (query.Platforms is { Count: < 2 })
                count++;
            if (!string.IsNullOrWhiteSpace(query.Keyword))
                count++;
            if (query.ActivityIds is { Count: > 0 })
                count++;
            if (!_localOnly && query.UserIds is { Count: > 0 })
                count++;
            if (_localOnly && query.SyncState is not ("" or "all"))
                count++;
            if (query.FanTypeFilter.Length > 0)
                count++;
        }
        _toggleFilters.Content = (_filterCard.IsVisible ? "收起筛选" : "筛选") + (count > 0 ? $" ({count})" : "");
    }

    /// <summary>
    /// Fills the pickers for the current mode. Custom mode starts with the first of the month
    /// through today, so choosing custom shows the month range until the user edits it.
    /// </summary>
    private void UpdateDates()
    {
        var custom = _timeMode == 3;
        var today = BeijingTime(DateTime.UtcNow).Date;
        var start = _timeMode switch
        {
            1 => today.AddDays(-((int)today.DayOfWeek + 6) % 7),
            2 or 3 => new DateTime(today.Year, today.Month, 1),
            _ => today
        };
        _from.SelectedDate = start;
        _to.SelectedDate = _timeMode == 1 ? start.AddDays(6) : today;
        _from.IsEnabled = _to.IsEnabled = custom && !_busy;
    }

    /// <summary>
    /// Restores every filter to its default without searching. _timeMode is set explicitly, because
    /// checking an already checked week button raises no change event.
    /// </summary>
    private void ResetFilters()
    {
        _filterCard.IsVisible = false;
        _keyword.Text = string.Empty;
        _timeMode = 1;
        _week.IsChecked = true;
        _syncAll.IsChecked = true;
        _telegram.IsChecked = _whatsapp.IsChecked = true;
        _fanAll.IsChecked = true;
        _activityIds.Clear();
        _memberIds.Clear();
        _activitySummary.Text = "全部投流";
        _memberSummary.Text = "全部成员";
        ToolTip.SetTip(_activitySummary, null);
        ToolTip.SetTip(_memberSummary, null);
        UpdateDates();
    }

    /// <summary>
    /// Opens the activity or member picker and, on confirmation, replaces the selected ids in
    /// place. The query is only affected on the next search. Member labels fall back to a
    /// main-account or unnamed label when the name is blank or equal to the id. Activities exclude
    /// deleted ones and are listed newest first.
    /// </summary>
    private async Task ChooseAsync(bool members)
    {
        if (!Allowed || _busy || members && _localOnly
            || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        var configuration = _service.CurrentConfiguration;
        var choices = members ? configuration.Members.Select(member =>
            new LeadFilterChoice(member.UserId,
                string.IsNullOrWhiteSpace(member.Name)
                || member.Name == member.UserId
                    ? member.UserId == configuration.MainUserId ? "主账号" : "未命名成员"
                    : member.Name)).ToList()
            : configuration.Activities.Where(activity => !activity.Deleted)
                .OrderByDescending(activity => activity.StartUtc)
                .Select(activity => new LeadFilterChoice(activity.ActivityId,
                    string.IsNullOrWhiteSpace(activity.Name) ? "未命名投流" : activity.Name)).ToList();
        var selected = members ? _memberIds : _activityIds;
        var dialog = new LeadFilterPickerDialog(
            members ? "选择团队成员" : "选择投流",
            members ? "搜索成员账号或姓名" : "搜索投流名称",
            choices, selected);
        // Access is checked again after the dialog, because the active user or settings may have
        // changed while it was open.
        if (!await dialog.ShowDialog<bool>(owner) || !Allowed) return;
        selected.Clear();
        selected.AddRange(dialog.SelectedIds);
        var summary = members ? _memberSummary : _activitySummary;
        // Selected ids that are no longer among the choices are shown with a placeholder label
        // instead of being dropped.
        var selectedText = string.Join("、", selected.Select(id =>
            choices.FirstOrDefault(choice => choice.Id == id)?.Label ?? "已不可用的选项"));
        summary.Text = selected.Count == 0
            ? members ? "全部成员" : "全部投流" : $"已选：{selectedText}";
        ToolTip.SetTip(summary, summary.Text);
    }

    /// <summary>
    /// Runs the service's synchronize-and-review step and shows its summary. After busy is cleared
    /// it reloads the current page with a new snapshot, even when the step failed, and drops any
    /// queued reload because this reload replaces it.
    /// </summary>
    private async Task SynchronizeAsync()
    {
        if (!Allowed || _busy) return;
        SetBusy(true);
        try
        {
            var result = await _service.SynchronizeAndReviewAsync();
            if (!Allowed) return;
            await MessageAsync(result.Summary);
        }
        catch (Exception error)
        {
            QiLog.error(error, "Lead synchronized review failed.");
            if (Allowed) await MessageAsync("同步并核对未完成，已保留本机记录，请重试。");
        }
        finally
        {
            SetBusy(false);
        }
        if (Allowed)
        {
            _reloadRequested = false;
            await LoadAsync(_page, false, true);
        }
    }

    /// <summary>
    /// Refreshes the status first, so the dialog shows current counts rather than the cached text.
    /// </summary>
    private async Task ShowSyncDetailsAsync()
    {
        if (!Allowed || !_localOnly) return;
        await RefreshLocalStatusAsync(_generation);
        if (Allowed) await MessageAsync(_syncDetails);
    }

    /// <summary>
    /// Shows all fields of one row in a modal window. The row comes from the detail button, or from
    /// the grid selection on double-tap. The window closes itself when access is lost or the
    /// settings version moves from the one captured here, so rows masked under old settings are not
    /// left on screen.
    /// </summary>
    private async Task ShowRecordAsync(DetailRow? selected = null)
    {
        var row = selected ?? _grid.SelectedItem as DetailRow;
        if (!Allowed || _busy || row == null || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        var policyVersion = _service.CurrentSettings.Version;
        var dialog = new SukiWindow
        {
            Title = _localOnly ? "本地明细" : "团队明细",
            Width = 650,
            Height = 650,
            MinWidth = 400,
            MinHeight = 320,
            CanMinimize = false,
            CanMaximize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var values = new List<(string Label, string Value)>
        {
            ("进线时间", row.Time),
            ("进粉平台", row.Platform),
            ("接待账号", row.Account),
            ("客户脱敏标识", row.Masked),
            ("匹配投流", row.Activity),
            ("命中关键词", row.Keyword),
            ("粉丝类型", row.FanType),
            ("归入情况", row.Inclusion),
            ("原因", row.InclusionReason),
            ("判定说明", row.Reason),
            ("采集方式", row.CaptureSource),
            ("采集时间", row.Captured),
            ("消息次数", row.ObservationCount),
            ("记录类型", row.Kind),
            ("同步状态", row.SyncStatus),
        };
        // The member field goes second, right after the time, and only in team mode.
        if (!_localOnly) values.Insert(1, ("所属成员", row.Member));
        var panel = new StackPanel { Spacing = 16 };
        foreach (var value in values)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("110,*"),
                ColumnSpacing = 12
            };
            grid.Children.Add(new TextBlock { Text = value.Label + "：", FontWeight = Avalonia.Media.FontWeight.SemiBold });
            var text = new SelectableTextBlock { Text = value.Value, TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            panel.Children.Add(grid);
        }
        var close = new Button { Content = "关闭", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Avalonia.Thickness(18, 9) };
        close.Click += (_, _) => dialog.Close();
        var grid2 = new Grid { RowDefinitions = new RowDefinitions("*,Auto"), RowSpacing = 20, Margin = new Avalonia.Thickness(24) };
        grid2.Children.Add(new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        var footerActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 12
        };
        // Hiding is offered only in team mode to non-child accounts, which matches the guard in
        // DeleteRecordAsync.
        if (!_localOnly && !_isChild)
        {
            var delete = new Button
            {
                Name = "LeadDetailDelete",
                Content = "隐藏记录",
                Padding = new Avalonia.Thickness(18, 9)
            };
            delete.Click += async (_, _) =>
            {
                if (await DeleteRecordAsync(row)) dialog.Close();
            };
            footerActions.Children.Add(delete);
        }
        footerActions.Children.Add(close);
        Grid.SetRow(footerActions, 1);
        grid2.Children.Add(footerActions);
        dialog.Content = grid2;
        // Posted to the UI thread, because the service event may be raised from another thread.
        void Changed(object? sender, EventArgs args) => Dispatcher.UIThread.Post(() =>
        {
            if (!Allowed || policyVersion != _service.CurrentSettings.Version) dialog.Close();
        });
        _service.SettingsChanged += Changed;
        _recordDialog = dialog;
        try
        {
            await dialog.ShowDialog(owner);
        }
        finally
        {
            _recordDialog = null;
            _service.SettingsChanged -= Changed;
        }
    }

    /// <summary>
    /// Asks for confirmation, then asks the service to hide the record by its order id. It returns
    /// true only when a record was hidden and the page reloaded; the caller then closes the record
    /// window.
    /// </summary>
    private async Task<bool> DeleteRecordAsync(DetailRow row)
    {
        if (_localOnly || _isChild || !Allowed || _busy
            || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return false;
        }
        if (!await TrMessageBoxWindow.ShowDialog(owner,
            "确定隐藏这条团队记录吗？隐藏后有效计数和去重归属保持不变，本机明细及审计仍保留。", true))
        {
            return false;
        }
        SetBusy(true);
        try
        {
            var deleted = await _service.DeleteLeadsAsync([row.OrderId]);
            if (!Allowed) return false;
            if (!deleted)
            {
                await MessageAsync("未找到可隐藏的记录。");
                return false;
            }
            // Busy is cleared before reloading, because LoadAsync does nothing while _busy is set;
            // the finally block clears it again harmlessly.
            SetBusy(false);
            await LoadAsync(_page, false, true);
            return true;
        }
        catch (Exception error)
        {
            QiLog.error(error, "Lead detail hiding failed.");
            if (Allowed) await MessageAsync("隐藏失败，请重试。");
            return false;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Exports every row of the applied query to an xlsx file. It fetches all pages from page one
    /// under a fresh snapshot, removes duplicate rows, builds the workbook in memory, and writes it
    /// only after access and generation are checked again. The owner only needs to be a TopLevel,
    /// because only its storage provider is used.
    /// </summary>
    private async Task ExportAsync()
    {
        if (!Allowed || _busy || _appliedQuery == null || TopLevel.GetTopLevel(this) is not TopLevel owner)
        {
            return;
        }
        var generation = _generation;
        SetBusy(true);
        try
        {
            try
            {
                var user = new Curruser().getActiveCurrUser();
                // The active user is read again, and the export stops if it is no longer the user
                // this view was built for.
                if (user?.curruser_uid != _userId) return;
                var prefix = "团队进粉明细导出";
                if (_localOnly)
                {
                    // In local mode the file name carries the user's name, or the id when the name
                    // is blank. Characters not allowed in file names become underscores, so "a/b"
                    // becomes "a_b".
                    var displayUser = string.IsNullOrWhiteSpace(user.curruser_uname)
                        ? _userId : user.curruser_uname.Trim();
                    var invalid = Path.GetInvalidFileNameChars();
                    displayUser = new string(displayUser.Select(character =>
                        invalid.Contains(character) ? '_' : character).ToArray());
                    prefix = $"进粉明细导出({displayUser})";
                }
                var file = await owner.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
                {
                    SuggestedFileName = $"{BeijingTime(DateTime.UtcNow):yyyyMMdd}_{prefix}.xlsx",
                    FileTypeChoices =
                    [
                        new Avalonia.Platform.Storage.FilePickerFileType("Excel 工作簿")
                        {
                            Patterns = ["*.xlsx"]
                        }
                    ]
                });
                if (file == null || !Allowed || generation != _generation) return;
                // A copy of the applied query, so the export's page and snapshot changes never
                // alter what the grid shows.
                var query = Copy(_appliedQuery);
                query.Page = 1;
                query.SnapshotId = 0;
                var rows = new List<DetailRow>();
                var identities = new HashSet<string>(StringComparer.Ordinal);
                long total;
                do
                {
                    var result = await QueryPageAsync(query);
                    if (!Allowed || generation != _generation) return;
                    // The snapshot id from the first page is sent with the later pages, so all
                    // pages are read from one snapshot.
                    query.SnapshotId = result.SnapshotId;
                    total = result.TotalCount;
                    // Exports are capped at 100,000 rows, checked both against the reported total
                    // and against the rows gathered so far, before any file content is built.
                    if (total > 100000 || rows.Count + result.Items.Count > 100000)
                    {
                        await MessageAsync("数据较多，请缩小筛选范围后再导出。");
                        return;
                    }
                    foreach (var detail in result.Items)
                    {
                        // Rows without an order id are told apart by user id plus event id; the
                        // others by the order id. A row repeated across pages is kept once, and
                        // numbering follows the kept rows.
                        var identity = detail.OrderId == 0
                            ? detail.UserId + ":" + detail.EventId
                            : detail.OrderId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        if (identities.Add(identity))
                            rows.Add(ToRow(detail, rows.Count + 1L));
                    }
                    // An empty page ends the loop even if the total says more rows exist, so the
                    // loop cannot run on without end.
                    if (result.Items.Count == 0) break;
                    query.Page++;
                }
                while ((long)(query.Page - 1) * query.PageSize < total);
                using var stream = new MemoryStream();
                // The workbook is built with the Open XML SDK in a memory stream and disposed
                // before the file is opened, so the package is complete before any byte is
                // written.
                using (var document = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Create(
                    stream, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
                {
                    var workbook = document.AddWorkbookPart();
                    workbook.Workbook = new DocumentFormat.OpenXml.Spreadsheet.Workbook();
                    var worksheetPart = workbook.AddNewPart<DocumentFormat.OpenXml.Packaging.WorksheetPart>();
                    var sheetData = new DocumentFormat.OpenXml.Spreadsheet.SheetData();
                    worksheetPart.Worksheet = new DocumentFormat.OpenXml.Spreadsheet.Worksheet(sheetData);
                    var sheets = workbook.Workbook.AppendChild(new DocumentFormat.OpenXml.Spreadsheet.Sheets());
                    sheets.Append(new DocumentFormat.OpenXml.Spreadsheet.Sheet
                    {
                        Id = workbook.GetIdOfPart(worksheetPart),
                        SheetId = 1,
                        Name = _localOnly ? "个人进粉明细" : "团队进粉明细"
                    });
                    var header = new List<string> { "序号", "进线时间" };
                    if (!_localOnly) header.Add("所属成员");
                    header.AddRange(["进粉平台", "接待账号", "客户脱敏标识",
                        "归属投流", "命中关键词", "归入情况", "粉丝类型",
                        "归入原因", "判定说明", "采集方式", "采集时间",
                        "消息次数", "类型", "同步状态"]);
                    AddExcelRow(sheetData, header);
                    foreach (var row in rows)
                    {
                        AddExcelRow(sheetData, ExportRowValues(row));
                    }
                    worksheetPart.Worksheet.Save();
                    workbook.Workbook.Save();
                }
                if (!Allowed || generation != _generation) return;
                await using (var output = await file.OpenWriteAsync())
                {
                    // Truncates the target first, so bytes left over from a longer existing file
                    // do not remain after the copy.
                    output.SetLength(0);
                    stream.Position = 0;
                    await stream.CopyToAsync(output);
                    await output.FlushAsync();
                }
                if (!Allowed || generation != _generation) return;
                await MessageAsync($"已导出 {rows.Count:N0} 条脱敏明细。");
            }
            catch (Exception error)
            {
                QiLog.error(error, "Lead detail export failed.");
                if (Allowed) await MessageAsync("导出失败，请重试。");
            }
        }
        finally
        {
            SetBusy(false);
            if (!Allowed)
            {
                _reloadRequested = false;
                ClearPrivateView();
            }
            else if (_reloadRequested)
            {
                _reloadRequested = false;
                await LoadAsync(1, true);
            }
        }
    }

    /// <summary>
    /// Writes one sheet row in which every value is an inline string with whitespace kept, so
    /// numbers and times stay as text exactly as shown in the grid.
    /// </summary>
    private static void AddExcelRow(
        DocumentFormat.OpenXml.Spreadsheet.SheetData data, IEnumerable<string> values)
    {
        var row = new DocumentFormat.OpenXml.Spreadsheet.Row();
        foreach (var value in values)
        {
            row.Append(new DocumentFormat.OpenXml.Spreadsheet.Cell
            {
                DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.InlineString,
                InlineString = new DocumentFormat.OpenXml.Spreadsheet.InlineString(
                    new DocumentFormat.OpenXml.Spreadsheet.Text(value)
                    {
                        Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve
                    })
            });
        }
        data.Append(row);
    }

    /// <summary>
    /// Must stay in the same order as the header list in ExportAsync, including the member column
    /// that is present only in team mode. The reason cell also carries the fan type text, so the
    /// fan type appears twice in each exported row.
    /// </summary>
    private List<string> ExportRowValues(DetailRow row)
    {
        var values = new List<string>
        {
            row.Index.ToString(System.Globalization.CultureInfo.InvariantCulture),
            row.Time
        };
        if (!_localOnly) values.Add(row.Member);
        values.AddRange([
            row.Platform, row.Account, row.Masked,
            row.Activity, row.Keyword, row.Inclusion, row.FanType,
            row.InclusionReason, row.Reason + "；粉丝类型：" + row.FanType,
            row.CaptureSource, row.Captured, row.ObservationCount, row.Kind, row.SyncStatus
        ]);
        return values;
    }

    /// <summary>
    /// Generic confirmation dialog. The action button starts disabled, and a 150 ms timer
    /// re-evaluates the valid callback and Allowed, so no change events on the body controls are
    /// needed. It returns true only if the action was pressed while valid and access still holds
    /// once the dialog closes.
    /// </summary>
    private async Task<bool> ManagementDialogAsync(Window owner, string title,
        Control body, Func<bool> valid, string action)
    {
        var save = new Button { Content = action, IsEnabled = false, Padding = new Avalonia.Thickness(18, 9) };
        var dialog = new SukiWindow
        {
            Title = title,
            Width = 560,
            MinWidth = 400,
            SizeToContent = SizeToContent.Height,
            MaxHeight = 700,
            CanMinimize = false,
            CanMaximize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var cancel = new Button { Content = "取消", Padding = new Avalonia.Thickness(18, 9) };
        void Update(object? _, EventArgs? _2) =>
            save.IsEnabled = Allowed && valid();
        var gate = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(150)
        };
        gate.Tick += Update;
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 12
        };
        actions.Children.Add(cancel);
        actions.Children.Add(save);
        var panel = new StackPanel { Margin = new Avalonia.Thickness(24), Spacing = 20 };
        panel.Children.Add(body);
        panel.Children.Add(actions);
        dialog.Content = panel;
        cancel.Click += (_, _) => dialog.Close(false);
        save.Click += (_, _) => { if (Allowed && valid()) dialog.Close(true); };
        // A settings change that removes access closes the dialog as cancelled.
        void Changed(object? sender, EventArgs args) => Dispatcher.UIThread.Post(
            () => { if (!Allowed) dialog.Close(false); });
        _service.SettingsChanged += Changed;
        gate.Start();
        try
        {
            return await dialog.ShowDialog<bool>(owner) && Allowed;
        }
        finally
        {
            gate.Stop();
            _service.SettingsChanged -= Changed;
        }
    }

    /// <summary>
    /// Starts a new test counting round after a reason is typed and the exact confirmation phrase
    /// is entered. On success it switches the filters to a custom range from the returned start day
    /// through today and reloads from page one with those filters.
    /// </summary>
    private async Task ResetTestAsync()
    {
        if (!Allowed || _busy || TopLevel.GetTopLevel(this) is not Window owner) return;
        var reason = new TextBox { Width = 500, MinHeight = 220, AcceptsReturn = true };
        var confirmation = new TextBox { Width = 500, PlaceholderText = "RESET TEST LEADS" };
        var panel = new StackPanel { Width = 500, Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = "重置投流测试为什么需要启用？", FontWeight = Avalonia.Media.FontWeight.Bold });
        panel.Children.Add(new TextBlock
        {
            Text = "会话开始后仍可使用测试重置开始新的有效计算轮次，不会清除历史记录。\n生产项目仍不建议启用此高风险能力。",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock { Text = "当前只会归档可归因的团队数据，并只重算最近受影响的少量客户。", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(reason);
        panel.Children.Add(confirmation);
        var confirmed = await ManagementDialogAsync(owner, "重置投流测试", panel,
            () => !string.IsNullOrWhiteSpace(reason.Text)
                && confirmation.Text == "RESET TEST LEADS", "确认重置");
        if (!confirmed) return;
        SetBusy(true);
        try
        {
            // The first argument is passed as 0, and the confirmation text is passed as typed,
            // which the dialog's validation has already required to equal the phrase.
            var result = await _service.ResetTestEpochAsync(0, confirmation.Text, reason.Text.Trim());
            if (!Allowed) return;
            _timeMode = 3;
            // Checking the custom button fires the time handler, which runs UpdateDates and resets
            // the pickers to the month range. That is why the dates are set after this line and
            // not before it.
            _custom.IsChecked = true;
            _from.SelectedDate = BeijingTime(result.FromUtc).Date;
            _to.SelectedDate = BeijingTime(DateTime.UtcNow).Date;
            await MessageAsync($"测试轮次已重置。统计起点：{BeijingTime(result.FromUtc):yyyy-MM-dd HH:mm:ss}。已调整查询日期；请打开测试会话，等待已加载消息采集后点击同步并核对或刷新。系统不会自动滚动或加载历史。");
        }
        catch (Exception error)
        {
            QiLog.error(error, "Lead test reset failed.");
            // InvalidOperationException messages are shown to the user as they are; any other
            // error gets a generic retry text.
            if (Allowed) await MessageAsync(error is InvalidOperationException
                ? error.Message : "测试重置未完成，请确认主服、子服均已更新并刷新后重试。");
        }
        finally
        {
            SetBusy(false);
        }
        // Runs after busy is cleared, so LoadAsync is not rejected by its busy check.
        if (Allowed) await LoadAsync(1, true, true);
    }

    /// <summary>
    /// Turns one service record into display strings. Names, accounts, activities and keywords each
    /// fall back through the record's own value, then the current configuration, then a fixed
    /// placeholder. The index is the one-based row number passed by the caller.
    /// </summary>
    private DetailRow ToRow(LeadDetail detail, long index)
    {
        var item = detail.Event;
        var configuration = _service.CurrentConfiguration;
        var activity = configuration.Activities.FirstOrDefault(candidate =>
            candidate.ActivityId == item.ActivityId);
        // The member name falls back from the record's display name, to the configured member
        // name, to a main-account or unnamed label whenever it is blank or just the user id;
        // LeadMemberDisplay.AccountName then formats the result.
        var displayName = detail.UserDisplayName;
        if (string.IsNullOrWhiteSpace(displayName) || displayName == detail.UserId)
        {
            displayName = configuration.Members.FirstOrDefault(candidate => candidate.UserId == detail.UserId)?.Name ?? string.Empty;
        }
        if (string.IsNullOrWhiteSpace(displayName) || displayName == detail.UserId)
        {
            displayName = detail.UserId == configuration.MainUserId ? "主账号" : "未命名成员";
        }
        displayName = LeadMemberDisplay.AccountName(displayName);
        return new DetailRow
        {
            OrderId = detail.OrderId,
            EventId = detail.EventId,
            Index = index,
            Time = BeijingTime(item.OccurredUtc).ToString("yyyy-MM-dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture),
            Member = displayName,
            Platform = item.Platform == "whatsapp" ? "WA" : "TG",
            Account = !string.IsNullOrWhiteSpace(item.AccountDisplayName) ? item.AccountDisplayName
                : !string.IsNullOrWhiteSpace(item.MaskedSelfName) ? item.MaskedSelfName
                : string.IsNullOrWhiteSpace(detail.SelfDisplayName)
                ? string.IsNullOrEmpty(item.SelfFingerprint)
                    ? "待确认账号"
                    : (item.Platform == "whatsapp" ? "WA" : "TG") + "-" + ShortCode(item.SelfFingerprint)
                : detail.SelfDisplayName,
            Masked = CustomerIdentifier(item),
            Activity = string.IsNullOrWhiteSpace(detail.ActivityName)
                ? activity?.Name ?? (string.IsNullOrEmpty(item.ActivityId) ? "未匹配投流" : "历史投流")
                : detail.ActivityName,
            Keyword = string.IsNullOrWhiteSpace(detail.Keyword)
                ? activity?.Rules
                    .FirstOrDefault(rule => rule.RuleId == item.RuleId)?.Keyword ?? "--"
                : detail.Keyword,
            ActivityValidity = ValidityText(detail.ActivityValidity),
            NewValidity = ValidityText(detail.NewContactValidity),
            FanType = FanTypeText(detail),
            Inclusion = InclusionText(detail),
            InclusionReason = InclusionReasonText(detail),
            Reason = "投流：" + ReasonText(detail.ActivityReason) +
                "；新粉：" + ReasonText(detail.NewContactReason) +
                (detail.FanType == "default_new" && detail.NewContactReason != "chat_history_default_new"
                    ? "；粉丝类型：" + ReasonText("chat_history_default_new") : ""),
            CaptureSource = item.CaptureSource == "backfill" ? "历史补采" : "实时采集",
            Captured = item.CapturedUtc == default ? "--"
                : BeijingTime(item.CapturedUtc).ToString("yyyy-MM-dd HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture),
            ObservationCount = detail.ObservationCount.ToString("N0",
                System.Globalization.CultureInfo.CurrentCulture),
            Kind = detail.NewContact ? "首次新粉"
                : detail.NewActivityContact ? "投流命中"
                : detail.NewContactValidity is "pending" || detail.ActivityValidity is "pending" ? "待确认" : "已记录",
            SyncStatus = detail.SyncState switch
            {
                "confirmed" => "已同步",
                "queued" => "等待确认",
                "excluded" => "已排除",
                "rejected" or "conflict" => "需处理",
                _ => "待同步"
            }
        };
    }

    /// <summary>
    /// Prefers the masked phone, then the masked name. Otherwise a 64-character hex fingerprint is
    /// shown as a prefixed short code of its first 12 characters in upper case; any other
    /// fingerprint gives the unidentified label.
    /// </summary>
    private static string CustomerIdentifier(LeadUploadItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.MaskedPhone)) return item.MaskedPhone;
        if (!string.IsNullOrWhiteSpace(item.MaskedName)) return item.MaskedName;
        return item.ContactFingerprint is { Length: 64 } fingerprint &&
               fingerprint.All(character => char.IsAsciiHexDigit(character))
            ? "客户-" + ShortCode(fingerprint)
            : "待识别";
    }

    /// <summary>
    /// An unknown or blank fan type shows as pending only when the event carries a chat policy
    /// version above zero; otherwise it is treated as new.
    /// </summary>
    private static string FanTypeText(LeadDetail detail) => detail.FanType switch
    {
        "existing" => "老粉",
        "new" => "新粉",
        "default_new" => "默认新粉",
        _ => detail.Event.ChatPolicyVersion > 0 ? "待确认" : "新粉"
    };

    /// <summary>
    /// Checks run in this order, so a hidden record always shows as hidden and an excluded one as
    /// excluded, whatever its validity. A duplicate is shown as not included even when its sync
    /// state is still pending.
    /// </summary>
    private static string InclusionText(LeadDetail detail)
    {
        if (detail.TeamHidden) return "已隐藏";
        if (detail.SyncState is "excluded"
            || detail.ActivityValidity is "excluded") return "已排除";
        if (detail.ActivityValidity is "valid" || detail.NewActivityContact) return "已归入";
        if (detail.ActivityValidity is "duplicate") return "未归入";
        if (detail.SyncState is "pending" or "queued"
            || detail.ActivityValidity is "pending") return "待归入";
        return "未归入";
    }

    /// <summary>
    /// Follows the same order of checks as InclusionText, so the reason always explains the label
    /// shown next to it.
    /// </summary>
    private string InclusionReasonText(LeadDetail detail)
    {
        if (detail.TeamHidden)
            return "团队记录已隐藏，有效归属仍保留";
        if (detail.SyncState is "excluded"
            || detail.ActivityValidity is "excluded")
        {
            var excludedReason = !string.IsNullOrWhiteSpace(detail.ActivityReason)
                ? detail.ActivityReason : detail.DecisionReason;
            return string.IsNullOrWhiteSpace(excludedReason)
                ? "该记录已排除，不计入当前投流" : ReasonText(excludedReason);
        }
        if (detail.ActivityValidity is "valid" || detail.NewActivityContact)
            return "已计入匹配投流";
        if (detail.ActivityValidity is "duplicate")
        {
            // The member who holds the customer is named only for non-child accounts, and only
            // when a real name resolves; a main account without a name gets the main-account
            // label. Otherwise a generic team text is used.
            var winnerId = detail.ActivityWinnerUserId;
            var configuration = _service.CurrentConfiguration;
            if (!_isChild && !string.IsNullOrWhiteSpace(winnerId))
            {
                var winner = configuration.Members
                    .FirstOrDefault(member => member.UserId == winnerId)?.Name;
                if (winnerId == configuration.MainUserId
                    && (string.IsNullOrWhiteSpace(winner) || winner == winnerId))
                {
                    winner = "主账号";
                }
                if (!string.IsNullOrWhiteSpace(winner) && winner != winnerId)
                {
                    return $"同一客户已归属成员“{winner}”，已计入该投流";
                }
            }
            return "同一客户已由团队记录计入该投流";
        }
        if (detail.SyncState is "queued") return "等待确认";
        if (detail.SyncState is "pending") return "等待同步确认中";
        // The activity reason is preferred over the decision reason; with neither, the text
        // depends on whether the event matched an activity at all.
        var reason = !string.IsNullOrWhiteSpace(detail.ActivityReason)
            ? detail.ActivityReason : detail.DecisionReason;
        if (string.IsNullOrWhiteSpace(reason))
            return string.IsNullOrWhiteSpace(detail.Event.ActivityId)
                ? "未匹配投流" : "等待确认归属";
        return ReasonText(reason);
    }

    /// <summary>
    /// Any value not listed, including blank, maps to the pending label.
    /// </summary>
    private static string ValidityText(string value) => value switch
    {
        "valid" => "有效",
        "duplicate" => "重复",
        "not_matched" => "未命中",
        "existing" => "已有好友",
        "excluded" => "已排除",
        "pending" or "" => "待确认",
        _ => "待确认"
    };

    /// <summary>
    /// Maps reason codes to display text. Several codes share one label, an empty code gives "--",
    /// and any unknown code gives a generic text that points to the diagnostic log.
    /// </summary>
    private static string ReasonText(string value) => value switch
    {
        "" => "--",
        "team_duplicate" or "already_counted"
            or "team_claim_exists" or "team_already_counted"
            => "团队已有有效记录",
        "existing_friend" or "baseline_existing"
            or "existing_before_message"
            => "已有好友",
        "no_activity_match" or "no_activity"
            or "not_matched"
            => "未匹配投流",
        "friend_state_unknown" or "friend_evidence_missing"
            or "friend_evidence_pending" or "baseline_only"
            or "friend_evidence_unavailable"
            => "好友证据不足，等待确认",
        "chat_history_pending" or "chat_history_unavailable"
            => "聊天历史尚不足以判断，仅保留记录",
        "chat_history_earlier_pending"
            => "较早历史待核对，保留已确认计数",
        "chat_history_existing"
            => "已有本方历史消息或历史达到10条，不计入空关键词投流",
        "chat_history_outgoing" or "chat_prior_outgoing"
            => "已有本方历史消息，不计入空关键词投流",
        "chat_history_count_limit" or "chat_history_too_many"
            => "历史消息达到10条，不计入空关键词投流",
        "chat_history_new" or "chat_history_qualified"
            => "聊天历史符合新粉条件",
        "chat_history_default_new"
            => "历史不足，按默认规则计为新粉",
        "existing_friend_not_organic"
            => "老粉未命中关键词，不计入自然投流",
        "new_friend_already_attributed"
            => "新粉已归入其他自然投流",
        "legacy_reconciliation_required"
            => "旧数据等待核对",
        "epoch_mismatch" or "reset_epoch" or "stale_epoch" or "test_epoch_changed"
            => "已归档到此前测试轮次",
        "counter_not_enabled_at_event"
            => "消息发生时未开启统计",
        "activity_member_excluded"
            => "成员不在活动范围",
        "main_account_excluded"
            => "该投流未允许主账号参与",
        "evidence_conflict" or "friend_evidence_conflict"
            => "好友证据冲突，等待核对",
        "keyword_hit" or "team_claim_acquired"
            or "new_friend_evidence" or "activity_matched"
            or "first_team_contact" => "首次有效确认",
        "team_identity_required" => "旧记录等待新版身份采集",
        "unknown_team_key_version" => "身份配置等待更新",
        "legacy_reviewed" => "已完成旧数据核对",
        _ => "等待处理，可查看诊断日志"
    };

    /// <summary>
    /// Styles fix every row at 48 px and center the header and cell content; then the columns for
    /// the current mode are added. The column set must match DetailRow.Value keys and the mode
    /// checks used for export.
    /// </summary>
    private void BuildGrid()
    {
        _grid.Styles.Add(new Style(selector => selector.OfType<DataGridRow>())
        {
            Setters =
            {
                new Setter(HeightProperty, 48d),
                new Setter(MinHeightProperty, 48d)
            }
        });
        _grid.Styles.Add(new Style(selector => selector.OfType<DataGridColumnHeader>())
        {
            Setters =
            {
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty, new Avalonia.Thickness(6, 0))
            }
        });
        // The header's content presenter spans two columns of the header template, so centered
        // header text uses the full header width.
        _grid.Styles.Add(new Style(selector => selector.OfType<DataGridColumnHeader>()
            .Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(Grid.ColumnSpanProperty, 2),
                new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentPresenter.HorizontalContentAlignmentProperty,
                    HorizontalAlignment.Center)
            }
        });
        _grid.Styles.Add(new Style(selector => selector.OfType<DataGridCell>())
        {
            Setters =
            {
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });
        _grid.Styles.Add(new Style(selector => selector.OfType<DataGridCell>()
            .Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentPresenter.HorizontalContentAlignmentProperty,
                    HorizontalAlignment.Stretch)
            }
        });
        Column("序号", "Index", 64);
        Column("进线时间", "Time", 155);
        if (!_localOnly) Column("所属成员", "Member", 170, true);
        Column("进粉平台", "Platform", 92);
        Column("接待账号", "Account", _localOnly ? 165 : 205, true);
        Column("客户标识", "Masked", _localOnly ? 120 : 160, true);
        Column(_localOnly ? "匹配投流" : "归属投流", "Activity", 130, true);
        Column("命中关键词", "Keyword", 140, true);
        // Local mode shows inclusion and its reason, with the reason column taking the leftover
        // width; team mode shows the fan type instead.
        if (_localOnly)
        {
            Column("归入情况", "Inclusion", 95);
            Column("原因", "InclusionReason", 180, true, true);
        }
        else
        {
            Column("粉丝类型", "FanType", 90);
        }
        // The detail column's button captures its own row, so it opens that row even when the grid
        // selection is elsewhere.
        _grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "详情",
            Width = new DataGridLength(78),
            MinWidth = 70,
            CellTemplate = new FuncDataTemplate<DetailRow>((row, _) =>
            {
                var button = new Button
                {
                    Name = "LeadDetailViewRecord",
                    Content = "查看",
                    Padding = new Avalonia.Thickness(10, 4),
                    Margin = new Avalonia.Thickness(4),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                button.Click += async (_, _) => await ShowRecordAsync(row);
                return button;
            })
        });
    }
    /// <summary>
    /// Adds a text column that reads its cell through DetailRow.Value using the property key, so a
    /// key missing from Value's switch shows empty cells. MinWidth equals the given width, so fixed
    /// columns never shrink and a star column never gets narrower than it.
    /// </summary>
    private void Column(string header, string property, double width,
        bool left = false, bool star = false) => _grid.Columns.Add(new DataGridTemplateColumn
    {
        Header = header,
        Width = star ? new DataGridLength(1, DataGridLengthUnitType.Star)
            : new DataGridLength(width),
        MinWidth = width,
        HeaderTemplate = new FuncDataTemplate<object?>((_, _) => new TextBlock
        {
            Text = header,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.None,
            TextWrapping = TextWrapping.NoWrap
        }),
        CellTemplate = new FuncDataTemplate<DetailRow>((value, _) =>
        {
            var text = new TextBlock
            {
                Text = value?.Value(property),
                TextAlignment = left ? Avalonia.Media.TextAlignment.Left
                    : Avalonia.Media.TextAlignment.Center,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0)
            };
            // Cells trim with an ellipsis, so the tooltip carries the full text.
            ToolTip.SetTip(text, value?.Value(property));
            return text;
        })
    });

    /// <summary>
    /// Display-only row with every value already formatted; OrderId and EventId are kept for hiding
    /// records and for removing duplicates in the export.
    /// </summary>
    private sealed class DetailRow
    {
        public long OrderId { get; init; }
        public string EventId { get; init; } = "";
        public long Index { get; init; }
        public string Time { get; init; } = "";
        public string Member { get; init; } = "";
        public string Platform { get; init; } = "";
        public string Account { get; init; } = "";
        public string Masked { get; init; } = "";
        public string Activity { get; init; } = "";
        public string Keyword { get; init; } = "";
        public string Kind { get; init; } = "";
        public string FanType { get; init; } = "";
        public string Inclusion { get; init; } = "";
        public string InclusionReason { get; init; } = "";
        public string ActivityValidity { get; init; } = "";
        public string NewValidity { get; init; } = "";
        public string Reason { get; init; } = "";
        public string CaptureSource { get; init; } = "";
        public string Captured { get; init; } = "";
        public string ObservationCount { get; init; } = "";
        public string SyncStatus { get; init; } = "";
        /// <summary>
        /// String-keyed lookup used by the grid column templates; unknown keys give an empty
        /// string.
        /// </summary>
        public string Value(string property) => property switch
        {
            "Index" => Index.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "Time" => Time,
            "Member" => Member,
            "Platform" => Platform,
            "Account" => Account,
            "Masked" => Masked,
            "Activity" => Activity,
            "Keyword" => Keyword,
            "Kind" => Kind,
            "SyncStatus" => SyncStatus,
            "FanType" => FanType,
            "Inclusion" => Inclusion,
            "InclusionReason" => InclusionReason,
            "ActivityValidity" => ActivityValidity,
            "NewValidity" => NewValidity,
            "Reason" => Reason,
            "CaptureSource" => CaptureSource,
            "Captured" => Captured,
            "ObservationCount" => ObservationCount,
            _ => string.Empty
        };
    }

    /// <summary>
    /// Also re-derives the date pickers' state, since they depend on the time mode as well as on
    /// busy, and refreshes the pager and export buttons.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        foreach (var control in _busyControls) control.IsEnabled = !busy;
        _from.IsEnabled = _to.IsEnabled = !busy && _timeMode == 3;
        UpdateActions();
    }

    private void UpdateActions()
    {
        // The pager and export also need Allowed, so a view that has lost access shows no usable
        // actions even when idle.
        _previous.IsEnabled = !_busy && Allowed && _page > 1;
        _next.IsEnabled = !_busy && Allowed && _page < PageCount;
        // Export also needs an applied query with at least one row.
        _export.IsEnabled = !_busy && Allowed && _appliedQuery != null && _total > 0;
    }

    /// <summary>
    /// Removes the displayed rows and counters. With preserveQuery, the page and applied query
    /// survive so the same view can be reloaded; without it, both reset. When the active user
    /// changed, the selections and keyword are also wiped so that one user's filters never carry
    /// over to another.
    /// </summary>
    private void ClearPrivateView(bool preserveQuery = false)
    {
        _grid.ItemsSource = null;
        _total = 0;
        if (!preserveQuery)
        {
            _page = 1;
            _appliedQuery = null;
        }
        if (!SameUser)
        {
            _activityIds.Clear();
            _memberIds.Clear();
            _keyword.Text = string.Empty;
            _activitySummary.Text = "全部投流";
            _memberSummary.Text = "全部成员";
            ToolTip.SetTip(_activitySummary, null);
            ToolTip.SetTip(_memberSummary, null);
        }
        _newContacts.Text = $"新粉：--";
        _activityContacts.Text = _localOnly ? "已归入：--" : "老粉：--";
        _pendingCount.Text = _localOnly ? "本机记录：--" : "投流进粉：--";
        _syncBadge.Content = "本机状态未获取";
        _syncDetails = "暂未获取本机同步状态。";
        // The page total is left out here, because _total was just cleared.
        _pageInfo.Text = $"第{_page}页";
        // Only a current child account sees the unavailable-service notice; in every other case
        // the status line is hidden.
        _status.Text = IsCurrent && _isChild && !_service.CanUse ? "进粉计数暂不可用，请联系主账号确认设置。" : "";
        _status.IsVisible = !string.IsNullOrEmpty(_status.Text);
        UpdateActions();
    }

    /// <summary>
    /// Message boxes are shown only while the view is attached for the same user and hosted in a
    /// Window; otherwise the text is dropped silently.
    /// </summary>
    private async Task MessageAsync(string text)
    {
        if (!IsCurrent) return;
        if (TopLevel.GetTopLevel(this) is Window owner)
        {
            await TrMessageBoxWindow.ShowDialog(owner, text);
        }
    }

    /// <summary>
    /// Re-applies the light or dark brushes; it is called at construction and on every theme
    /// change.
    /// </summary>
    private void Palette()
    {
        var dark = ActualThemeVariant == ThemeVariant.Dark;
        var border = Avalonia.Media.Brush.Parse(dark ? "#334155" : "#DFE7F1");
        _filterCard.BorderBrush = _summaryCard.BorderBrush = _footer.BorderBrush = border;
        _filterCard.Background = Avalonia.Media.Brush.Parse(dark ? "#1F2B3B" : "#F8FAFD");
        _summaryCard.Background = Avalonia.Media.Brush.Parse(dark ? "#21354C" : "#EFF5FD");
        _newContacts.Foreground = _activityContacts.Foreground = _pendingCount.Foreground =
            Avalonia.Media.Brush.Parse(dark ? "#8AB9F1" : "#2866B1");
        _localStorageNotice.Foreground = Avalonia.Media.Brush.Parse(dark ? "#B8CADF" : "#536C89");
    }

    /// <summary>
    /// Date pickers show and parse dates as yyyy-MM-dd, matching the dates used in row times.
    /// </summary>
    private static CalendarDatePicker Date(string name) => new()
    {
        Name = name,
        Width = 130,
        Height = 36,
        SelectedDateFormat = CalendarDatePickerFormat.Custom,
        CustomDateFormatString = "yyyy-MM-dd"
    };

    private static TextBlock CompactText(string text) => new()
    {
        Text = text,
        VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.NoWrap
    };

    private static TextBlock SummaryText(string text) => new()
    {
        Text = text,
        FontSize = 15,
        FontWeight = Avalonia.Media.FontWeight.SemiBold
    };

    private static RadioButton SyncChoice(string name, string text) => new()
    {
        Name = name,
        Content = text,
        MinHeight = 36,
        VerticalAlignment = VerticalAlignment.Center
    };

    private static RadioButton TimeChoice(string name, string text) => new()
    {
        Name = name,
        Content = text,
        MinHeight = 36,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Shared button style; the constructor sets the margin of some of these buttons to zero where
    /// a panel's spacing handles the gaps.
    /// </summary>
    private static Button FooterButton(string name, string text) => new()
    {
        Name = name,
        Content = text,
        Height = 38,
        Padding = new Thickness(10, 7),
        Margin = new Thickness(0, 0, 8, 4)
    };

    /// <summary>
    /// Puts a bold caption before a control on one line.
    /// </summary>
    private static StackPanel Inline(string label, Control control) => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
        VerticalAlignment = VerticalAlignment.Center,
        Children =
        {
            new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = Avalonia.Media.FontWeight.Bold
            },
            control
        }
    };

    /// <summary>
    /// Treats the date part of the input as a UTC+8 wall-clock day start and returns that instant
    /// in UTC: midnight becomes 16:00 UTC on the previous day.
    /// </summary>
    private static DateTime BeijingUtc(DateTime date)
    {
        var day = DateTime.SpecifyKind(date.Date, DateTimeKind.Unspecified);
        return new DateTimeOffset(day, BeijingOffset).UtcDateTime;
    }

    /// <summary>
    /// Forces the input to UTC and adds the offset. The result still carries the UTC kind, and
    /// callers only format it or take its date part.
    /// </summary>
    private static DateTime BeijingTime(DateTime utc)
        => DateTime.SpecifyKind(utc, DateTimeKind.Utc).Add(BeijingOffset);

    /// <summary>
    /// Returns at most the first 12 characters, upper-cased; shorter values are returned whole.
    /// </summary>
    private static string ShortCode(string value) =>
        value.Length <= 12
            ? value.ToUpperInvariant()
            : value[..12].ToUpperInvariant();
}
