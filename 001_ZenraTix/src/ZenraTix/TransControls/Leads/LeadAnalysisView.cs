/*
 * Avalonia user control that lets the active account pick a day, week, month or custom range
 * counted in UTC+8, plus platforms and, for non-child accounts, team members. It then asks the
 * lead counter service for an analysis and draws KPI cards with either team rankings or a personal
 * per-activity table. Clicks go through RefreshAsync, then LoadAsync, then BuildRequest and the
 * service query, and end in Render, which calls AddRankRow or AddPersonalRow. The fields _busy,
 * _reloadRequested, _refreshOnAttach and _generation together merge overlapping refreshes and
 * throw away results that arrive after a detach, an account switch or a settings change. The
 * builder helpers record controls in lists so that Palette can recolour them when the theme
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using ZenraTix.Models;
using ZenraTix.Models.Data;
using ZenraTix.Models.Data.Entity;
using ZenraTix.Models.Lead;
using ZenraTix.TransControls.Leads;
using ZenraTix.TransControls.Message;
using Quaretia.Shared.Leads;

namespace ZenraTix.TransControls.Leads;

public sealed class LeadAnalysisView : UserControl
{
    /// <summary>
    /// Fixed UTC+8 offset with no daylight saving. Every day, week and month boundary in this view
    /// is computed at this offset, whatever the machine's local zone is.
    /// </summary>
    private static readonly TimeSpan BeijingOffset = TimeSpan.FromHours(8);

    /// <summary>
    /// Shared service taken from LeadCounterService.Current. It supplies settings, configuration,
    /// the CanUse flag and the analysis query.
    /// </summary>
    private readonly LeadCounterService _service;
    /// <summary>
    /// The user id and child flag are captured once, at construction. IsCurrent compares them with
    /// the live active user, so the view stops showing data if the account changes underneath it.
    /// </summary>
    private readonly string _userId;
    private readonly bool _isChild;
    private readonly RadioButton _today;
    private readonly RadioButton _week;
    private readonly RadioButton _month;
    private readonly RadioButton _custom;
    private readonly CalendarDatePicker _from;
    private readonly CalendarDatePicker _to;
    private readonly CheckBox _telegram;
    private readonly CheckBox _whatsapp;
    private readonly Button _memberChoice;
    private readonly Button _search;
    private readonly Button _reset;
    private readonly Button _refresh;
    private readonly TextBlock _memberSummary;
    private readonly TextBlock _status;
    private readonly TextBlock _newValue;
    private readonly TextBlock _keywordValue;
    private readonly TextBlock _thirdValue;
    private readonly TextBlock _keywordHint;
    private readonly TextBlock _thirdHint;
    private readonly StackPanel _activityRows;
    private readonly StackPanel _memberRows;
    private readonly StackPanel _personalRows;
    private readonly TextBlock _scope;
    private readonly TextBlock _asOf;
    private readonly StackPanel _dataArea;
    /// <summary>
    /// Selected team member ids. An empty list means all members. BuildRequest sends the list only
    /// for non-child accounts.
    /// </summary>
    private readonly List<string> _memberIds;
    /// <summary>
    /// Filter controls that SetBusy enables or disables together. The date pickers are handled
    /// apart from this list because they are also tied to custom mode.
    /// </summary>
    private readonly List<Control> _busyControls = [];
    /// <summary>
    /// The lists from here down hold controls that Palette recolours. Builders add to them, and
    /// ClearData removes the entries that belong to discarded result rows.
    /// </summary>
    private readonly List<Border> _cards = [];
    private readonly List<Border> _kpiCards = [];
    private readonly List<Border> _rowDividers = [];
    private readonly List<TextBlock> _mutedTexts = [];
    private readonly List<TextBlock> _accentTexts = [];
    private readonly List<ProgressBar> _bars = [];
    private readonly Border _filterCard;
    private readonly Border _disclaimer;
    private bool _attached;
    private bool _busy;
    /// <summary>
    /// Set when a refresh is asked for during a load. The finally block of LoadAsync replays it as
    /// one further load.
    /// </summary>
    private bool _reloadRequested;
    /// <summary>
    /// Set when a refresh is asked for while detached. The attach handler runs the deferred
    /// refresh.
    /// </summary>
    private bool _refreshOnAttach;
    /// <summary>
    /// Incremented to invalidate any query in flight. LoadAsync captures its own value and renders
    /// only if the value still matches after the await.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Time mode: 0 is today, 1 is this week, 2 is this month and 3 is custom. It is set from the
    /// radio buttons and by ResetFilters.
    /// </summary>
    private int _timeMode;
    /// <summary>
    /// Last settings version this view loaded with. SettingsChanged uses it to skip reloads when
    /// the version has not moved.
    /// </summary>
    private long _settingsVersion;

    public LeadAnalysisView()
    {
        _service = LeadCounterService.Current;
        _today = TimeChoice("LeadAnalysisToday", "今日");
        _week = TimeChoice("LeadAnalysisWeek", "本周");
        _month = TimeChoice("LeadAnalysisMonth", "本月");
        _custom = TimeChoice("LeadAnalysisCustom", "自定义");
        _from = Date("LeadAnalysisFrom");
        _to = Date("LeadAnalysisTo");
        _telegram = new CheckBox { Name = "LeadAnalysisTelegram", Content = "TG", IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
        _whatsapp = new CheckBox { Name = "LeadAnalysisWhatsApp", Content = "WA", IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
        _memberChoice = Action("LeadAnalysisMemberPicker", "选择团队成员");
        _search = Action("LeadAnalysisSearch", "分析");
        _reset = Action("LeadAnalysisReset", "重置");
        _refresh = Action("LeadAnalysisRefresh", "刷新");
        _memberSummary = new TextBlock { Name = "LeadAnalysisMemberSummary", Text = "全部团队成员", TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        _status = new TextBlock { Name = "LeadAnalysisStatus", Text = "正在初始化...", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0) };
        _newValue = Value("LeadAnalysisKpiNewValue");
        _keywordValue = Value("LeadAnalysisKpiKeywordValue");
        _thirdValue = Value("LeadAnalysisKpiThirdValue");
        _keywordHint = Small("包含新、老好友；同一客户在同一投流只计一次");
        _thirdHint = Small("所选时间范围内有效的全部投流活动");
        _activityRows = new StackPanel { Name = "LeadAnalysisActivityRanking", Spacing = 16 };
        _memberRows = new StackPanel { Name = "LeadAnalysisMemberRanking", Spacing = 16 };
        _personalRows = new StackPanel { Name = "LeadAnalysisPersonalDistribution", Spacing = 0 };
        _scope = Small("与团队明细一致，仅统计有效投流记录");
        _asOf = Small("更新于：--");
        _dataArea = new StackPanel { Name = "LeadAnalysisResults", Spacing = 16, IsVisible = false };
        _memberIds = [];
        Name = "LeadAnalysisView";

        // The active user is read once here. A missing user leaves an empty id, which makes
        // IsCurrent false for the life of the view.
        CurruserEntity? user = new Curruser().getActiveCurrUser();
        _userId = user?.curruser_uid ?? string.Empty;
        _isChild = user?.curruser_ischild ?? false;
        _settingsVersion = _service.CurrentSettings.Version;
        // A group name unique to this instance, so radio buttons in two open copies of the view
        // don't uncheck each other.
        string choiceGroup = "LeadAnalysisTime-" + Guid.NewGuid().ToString("N");
        var timeChoices = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        foreach (RadioButton choice in new[] { _today, _week, _month, _custom })
        {
            choice.GroupName = choiceGroup;
            timeChoices.Children.Add(choice);
            // Unchecking also raises IsCheckedChanged, so only the newly checked button maps
            // itself to a mode and refreshes the shown dates.
            choice.IsCheckedChanged += (_, _) =>
            {
                if (choice.IsChecked != true) return;
                _timeMode = ReferenceEquals(choice, _week) ? 1 : ReferenceEquals(choice, _month) ? 2 :
                    ReferenceEquals(choice, _custom) ? 3 : 0;
                UpdateDates();
            };
        }
        // Checking the week button fires the handler above, which sets _timeMode to 1 and fills
        // the pickers. The view is not attached yet, so Allowed is false and the pickers stay
        // disabled.
        _week.IsChecked = true;
        var dateRange = new StackPanel { Name = "LeadAnalysisDateRange", Orientation = Orientation.Horizontal, Spacing = 8 };
        dateRange.Children.Add(_from);
        dateRange.Children.Add(new TextBlock { Text = "至", VerticalAlignment = VerticalAlignment.Center });
        dateRange.Children.Add(_to);
        var timeRow = new WrapPanel { Name = "LeadAnalysisTimeFilters", Orientation = Orientation.Horizontal };
        var timeLabel = Inline("时间：", timeChoices);
        timeLabel.Margin = new Thickness(0, 0, 8, 4);
        dateRange.Margin = new Thickness(0, 0, 8, 4);
        timeRow.Children.Add(timeLabel);
        timeRow.Children.Add(dateRange);
        var platforms = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        platforms.Children.Add(_telegram);
        platforms.Children.Add(_whatsapp);
        var platformLabel = Inline("平台：", platforms);
        platformLabel.Margin = new Thickness(0, 0, 12, 2);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        actions.Children.Add(_search);
        actions.Children.Add(_reset);
        actions.Children.Add(_refresh);
        actions.Margin = new Thickness(0, 0, 0, 2);
        timeRow.Children.Add(platformLabel);
        timeRow.Children.Add(actions);
        _search.Classes.Add("Information");
        var filters = new StackPanel { Spacing = 6 };
        filters.Children.Add(timeRow);

        // Only non-child accounts get the member filter row. Children are always queried for
        // themselves.
        if (!_isChild)
        {
            var memberRow = new Grid { Name = "LeadAnalysisMemberFilters", ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"), ColumnSpacing = 10 };
            memberRow.Children.Add(new TextBlock { Text = "成员：", FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 10, 0, 0) });
            Grid.SetColumn(_memberChoice, 1);
            memberRow.Children.Add(_memberChoice);
            var summaryScroller = new ScrollViewer { Content = _memberSummary, MaxHeight = 72, VerticalAlignment = VerticalAlignment.Center, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
            Grid.SetColumn(summaryScroller, 2);
            memberRow.Children.Add(summaryScroller);
            filters.Children.Add(memberRow);
        }
        _filterCard = Card(filters, "LeadAnalysisFilters", new Thickness(14, 10));

        var cards = new Grid
        {
            Name = "LeadAnalysisKpis",
            ColumnDefinitions = new ColumnDefinitions("*,*,*"),
            ColumnSpacing = 12
        };
        Border newCard = Kpi("LeadAnalysisNewCard", _isChild ? "我的新粉总量" : "团队新粉总量", _newValue,
            Small("所选范围内有效投流记录中的新粉，含默认新粉"));
        Border keywordCard = Kpi("LeadAnalysisKeywordCard", _isChild ? "我的投流命中人数" : "投流命中人数", _keywordValue, _keywordHint);
        // The third KPI means different things by scope. Children see a hit-rate percentage and
        // others see a count of active activities, and Render fills the value to match.
        _thirdHint.Text = _isChild ? "有效投流新粉 ÷ 有效投流命中" : "所选时间范围内有效的全部投流活动";
        Border activityCard = Kpi("LeadAnalysisThirdCard", _isChild ? "新粉占比" : "有效投流活动数", _thirdValue, _thirdHint);
        cards.Children.Add(newCard);
        Grid.SetColumn(keywordCard, 1);
        cards.Children.Add(keywordCard);
        Grid.SetColumn(activityCard, 2);
        cards.Children.Add(activityCard);
        _dataArea.Children.Add(cards);

        var scopeRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        _scope.Name = "LeadAnalysisScope";
        _scope.TextWrapping = TextWrapping.Wrap;
        ToolTip.SetTip(_scope, "按团队明细中的投流归属去重；投流命中包含新粉和老粉，包括无关键词限制的有效投流。");
        _asOf.Name = "LeadAnalysisAsOf";
        _asOf.HorizontalAlignment = HorizontalAlignment.Right;
        scopeRow.Children.Add(_scope);
        Grid.SetColumn(_asOf, 1);
        scopeRow.Children.Add(_asOf);
        _dataArea.Children.Add(scopeRow);
        _mutedTexts.AddRange([_scope, _asOf, _keywordHint, _thirdHint]);

        // Child accounts get a single personal table fed by _personalRows. Others get two ranking
        // cards, so _personalRows and the ranking panels are never both in use.
        if (_isChild)
        {
            var personal = new StackPanel { Spacing = 12 };
            personal.Children.Add(Heading("我的投流新粉与命中分布"));
            var explanation = Small("显示所选时间范围内有效的全部投流；进度条表示各投流命中占比，包含新粉和老粉。");
            _mutedTexts.Add(explanation);
            personal.Children.Add(explanation);
            personal.Children.Add(PersonalHeader());
            personal.Children.Add(_personalRows);
            _dataArea.Children.Add(Card(personal, "LeadAnalysisPersonalCard", new Thickness(16)));
        }
        else
        {
            var rankingGrid = new Grid
            {
                Name = "LeadAnalysisRankings",
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                RowDefinitions = new RowDefinitions("Auto"),
                ColumnSpacing = 14,
                RowSpacing = 14
            };
            Border activityRanking = RankingCard("LeadAnalysisActivityCard", "各投流活动新粉与命中",
                "显示所选时间范围内有效的全部投流；进度条表示各投流命中占比，包含新粉和老粉。", _activityRows);
            Border memberCard = RankingCard("LeadAnalysisMembersCard", "团队成员接粉排行榜",
                "显示全部成员，按有效投流接粉人数排序，包含新粉和老粉。", _memberRows);
            rankingGrid.Children.Add(activityRanking);
            Grid.SetColumn(memberCard, 1);
            rankingGrid.Children.Add(memberCard);
            // Responsive layout. A width above 0 but below 760 stacks the member card under the
            // activity card in one column; for example, 700 px gives one column with the member
            // card in row 1. A width of 0, before measurement, keeps two columns.
            rankingGrid.SizeChanged += (_, _) =>
            {
                bool stacked = rankingGrid.Bounds.Width > 0 && rankingGrid.Bounds.Width < 760;
                rankingGrid.ColumnDefinitions = new ColumnDefinitions(stacked ? "*" : "*,*");
                rankingGrid.RowDefinitions = new RowDefinitions(stacked ? "Auto,Auto" : "Auto");
                Grid.SetColumn(memberCard, stacked ? 0 : 1);
                Grid.SetRow(memberCard, stacked ? 1 : 0);
            };
            _dataArea.Children.Add(rankingGrid);
        }

        var disclaimer = new TextBlock
        {
            Name = "LeadAnalysisDisclaimer",
            Text = "💡 提示：仅采集用户已打开会话中已加载的消息。关键词有效命中但历史不足时标为默认新粉，计入新粉总量；空关键词仍按首次采集时无本方成功发送记录且真实消息少于10条估算新粉。首次使用或历史加载不完整可能存在偏差。统计仅供日常运营参考，不建议直接作为业绩结算或最终对账依据。",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 20
        };
        _disclaimer = new Border { Padding = new Thickness(12, 8), CornerRadius = new CornerRadius(6), Child = disclaimer };
        _mutedTexts.Add(disclaimer);

        var scroll = new ScrollViewer
        {
            Name = "LeadAnalysisScroll",
            Content = _dataArea,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        var client = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            RowSpacing = 10
        };
        client.Children.Add(_filterCard);
        Grid.SetRow(_status, 1);
        client.Children.Add(_status);
        Grid.SetRow(scroll, 2);
        client.Children.Add(scroll);
        Grid.SetRow(_disclaimer, 3);
        client.Children.Add(_disclaimer);
        Content = client;

        // All clicks go through RefreshAsync, so a click during a load becomes one queued reload
        // rather than a second query running at the same time.
        _busyControls.AddRange([_today, _week, _month, _custom, _telegram, _whatsapp,
            _memberChoice, _search, _reset, _refresh]);
        _search.Click += async (_, _) => await RefreshAsync();
        _refresh.Click += async (_, _) => await RefreshAsync();
        // Reset restores the default filters first, so the refresh that follows queries the
        // default week for all members and both platforms.
        _reset.Click += async (_, _) => { ResetFilters(); await RefreshAsync(); };
        _memberChoice.Click += async (_, _) => await ChooseMembersAsync();
        // On attach the control subscribes to settings changes and reapplies the enabled state. A
        // deferred refresh is posted so it runs after attachment finishes, and the posted callback
        // checks the flags again because a detach may happen before it runs.
        AttachedToVisualTree += (_, _) =>
        {
            _attached = true;
            _service.SettingsChanged += SettingsChanged;
            SetBusy(_busy);
            if (_refreshOnAttach)
                Dispatcher.UIThread.Post(async () =>
                {
                    if (!_attached || !_refreshOnAttach) return;
                    _refreshOnAttach = false;
                    await RefreshAsync();
                });
        };
        // Detach bumps _generation so a query still in flight is discarded when it returns,
        // unsubscribes, and clears shown data. IsCurrent is now false, so the member selection is
        // cleared too.
        DetachedFromVisualTree += (_, _) =>
        {
            _attached = false;
            _refreshOnAttach = false;
            _generation++;
            _service.SettingsChanged -= SettingsChanged;
            ClearPrivateView();
        };
        // Brushes are chosen by theme, so a theme switch only needs Palette to run again.
        ActualThemeVariantChanged += (_, _) => Palette();
        UpdateDates();
        Palette();
    }

    /// <summary>
    /// True only while attached, with a non-blank captured id, and while the active user still has
    /// the same uid and child flag. Each read queries the active user again.
    /// </summary>
    private bool IsCurrent
    {
        get
        {
            CurruserEntity? user = new Curruser().getActiveCurrUser();
            return _attached && !string.IsNullOrWhiteSpace(_userId) && user?.curruser_uid == _userId &&
                   user.curruser_ischild == _isChild;
        }
    }

    /// <summary>
    /// Child accounts also need the service's CanUse flag. Non-child accounts only need to be
    /// current.
    /// </summary>
    private bool Allowed => IsCurrent && (!_isChild || _service.CanUse);

    /// <summary>
    /// Work is posted to the UI thread before it touches controls. If the view is no longer
    /// allowed, it invalidates loads, drops any queued reload and clears. If the settings version
    /// is unchanged, it does nothing. Otherwise it records the version, invalidates any query in
    /// flight, clears, and starts a refresh without awaiting it.
    /// </summary>
    private void SettingsChanged(object? sender, EventArgs args)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (!Allowed)
            {
                _generation++;
                _reloadRequested = false;
                ClearPrivateView();
                return;
            }
            if (_settingsVersion == _service.CurrentSettings.Version) return;
            _settingsVersion = _service.CurrentSettings.Version;
            _generation++;
            ClearPrivateView();
            _ = RefreshAsync();
        });
    }

    /// <summary>
    /// There are three outcomes. While detached, the refresh is deferred until attach. While busy,
    /// it is queued through _reloadRequested. Otherwise a load starts right away and its task is
    /// returned.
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
            _reloadRequested = true;
            return Task.CompletedTask;
        }
        return LoadAsync();
    }

    /// <summary>
    /// Guards against running twice and against a scope that is no longer allowed. A custom range
    /// that is missing or reversed surfaces as ArgumentException from BuildRequest and is reported
    /// in a dialog without a query.
    /// </summary>
    private async Task LoadAsync()
    {
        if (_busy) return;
        if (!Allowed)
        {
            ClearPrivateView();
            return;
        }
        LeadAnalysisRequest request;
        try
        {
            request = BuildRequest();
        }
        catch (ArgumentException)
        {
            await MessageAsync("结束日期不能早于开始日期。");
            return;
        }
        // The generation is captured after incrementing, so any later refresh, detach or settings
        // change makes this load's result stale.
        int generation = ++_generation;
        SetBusy(true);
        ClearData();
        _status.Text = "正在初始化...";
        _status.IsVisible = true;
        try
        {
            LeadAnalysisResponse response = await _service.QueryAnalysisAsync(request);
            // A stale or no-longer-allowed result returns without rendering. The finally block
            // still clears the busy state.
            if (!Allowed || generation != _generation) return;
            // A response for the other account scope is treated as a failure and goes down the
            // catch path, so child data never appears in the team layout or the reverse.
            if (response.IsChild != _isChild)
                throw new InvalidOperationException("Lead analysis response does not match the active account scope.");
            Render(response);
            _status.Text = string.Empty;
            _status.IsVisible = false;
        }
        catch (Exception ex)
        {
            QiLog.error(ex, "Lead analysis query failed.");
            // The error dialog appears only if this load is still the current one, so stale
            // failures are only logged.
            if (Allowed && generation == _generation)
            {
                ClearData();
                _status.Text = string.Empty;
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
                ClearPrivateView();
            }
            else if (_reloadRequested)
            {
                _reloadRequested = false;
                await LoadAsync();
            }
        }
    }

    /// <summary>
    /// Computes the query window in UTC+8 days. The end is exclusive: ToUtc is the start of the day
    /// after the last selected day. For a Monday-to-Sunday week, FromUtc is Monday 00:00 UTC+8,
    /// which is Sunday 16:00 UTC, and ToUtc is the following Monday 00:00 UTC+8.
    /// </summary>
    private LeadAnalysisRequest BuildRequest()
    {
        DateTime today = BeijingTime(DateTime.UtcNow).Date;
        DateTime from, to;
        if (_timeMode == 3)
        {
            if (_from.SelectedDate is not { } fromDate || _to.SelectedDate is not { } toDate)
                throw new ArgumentException("Missing date range.");
            from = fromDate.Date;
            to = toDate.Date;
            if (to < from) throw new ArgumentException("Invalid date range.");
        }
        else
        {
            // The expression gives the number of days since Monday. On Sunday, DayOfWeek is 0 and
            // -(0+6)%7 is -6. On Wednesday, DayOfWeek is 3 and -(9)%7 is -2. So the week starts on
            // Monday and ends on Sunday, even if that Sunday is in the future.
            from = _timeMode == 1 ? today.AddDays(-((int)today.DayOfWeek + 6) % 7) :
                _timeMode == 2 ? new DateTime(today.Year, today.Month, 1) : today;
            to = _timeMode == 1 ? from.AddDays(6) : today;
        }
        return new LeadAnalysisRequest
        {
            FromUtc = BeijingUtc(from),
            ToUtc = BeijingUtc(to.AddDays(1)),
            Platforms = new[]
            {
                _telegram.IsChecked == true ? "telegram" : "",
                _whatsapp.IsChecked == true ? "whatsapp" : ""
            }.Where(value => value.Length > 0).ToList(),
            UserIds = _isChild ? [] : _memberIds.ToList()
        };
    }

    /// <summary>
    /// Repeats the window logic of BuildRequest so the pickers show the range that will be queried.
    /// Entering custom mode prefills the pickers with the first of the month through today,
    /// replacing any dates chosen before.
    /// </summary>
    private void UpdateDates()
    {
        DateTime today = BeijingTime(DateTime.UtcNow).Date;
        bool custom = _timeMode == 3;
        DateTime from = _timeMode == 1 ? today.AddDays(-((int)today.DayOfWeek + 6) % 7) :
            _timeMode == 2 || custom ? new DateTime(today.Year, today.Month, 1) : today;
        _from.SelectedDate = from;
        _to.SelectedDate = _timeMode == 1 ? from.AddDays(6) : today;
        _from.IsEnabled = _to.IsEnabled = custom && !_busy && Allowed;
    }

    /// <summary>
    /// _timeMode is set directly because assigning IsChecked raises no change event when week is
    /// already checked. Member selection and its tooltip are cleared as well.
    /// </summary>
    private void ResetFilters()
    {
        _timeMode = 1;
        _week.IsChecked = true;
        _telegram.IsChecked = _whatsapp.IsChecked = true;
        _memberIds.Clear();
        _memberSummary.Text = "全部团队成员";
        ToolTip.SetTip(_memberSummary, null);
        UpdateDates();
    }

    /// <summary>
    /// Returns early for children, when not allowed, during a load, or when there is no owning
    /// Window to host the dialog.
    /// </summary>
    private async Task ChooseMembersAsync()
    {
        if (_isChild || !Allowed || _busy || TopLevel.GetTopLevel(this) is not Window owner) return;
        LeadConfiguration configuration = _service.CurrentConfiguration;
        // A member whose name is blank or the same as its id gets a fallback label: one label for
        // the configuration's main user and another for everyone else.
        List<LeadFilterChoice> choices = configuration.Members.Select(member => new LeadFilterChoice(member.UserId,
            string.IsNullOrWhiteSpace(member.Name) || member.Name == member.UserId
                ? member.UserId == configuration.MainUserId ? "主账号" : "未命名成员"
                : member.Name)).ToList();
        var dialog = new LeadFilterPickerDialog("选择团队成员", "搜索成员账号或姓名", choices, _memberIds);
        // Allowed is checked again after the modal closes because the account or settings may have
        // changed while it was open.
        if (!await dialog.ShowDialog<bool>(owner) || !Allowed) return;
        _memberIds.Clear();
        _memberIds.AddRange(dialog.SelectedIds);
        // A selected id no longer found among the choices is shown with a placeholder label and
        // stays in the selection.
        _memberSummary.Text = _memberIds.Count == 0
            ? "全部团队成员"
            : "已选：" + string.Join("、", _memberIds.Select(id =>
                choices.FirstOrDefault(choice => choice.Id == id)?.Label ?? "已不可用的成员"));
        ToolTip.SetTip(_memberSummary, _memberSummary.Text);
    }

    /// <summary>
    /// Negative counts are clamped to 0 and the hit rate to 0–100 before formatting. With format
    /// "0.#", a rate of 33.333 is shown as "33.3".
    /// </summary>
    private void Render(LeadAnalysisResponse response)
    {
        long newContacts = Math.Max(0L, response.NewContacts);
        long keywordHits = Math.Max(0L, response.KeywordHits);
        decimal hitRate = Math.Clamp(response.HitRate, 0m, 100m);
        _newValue.Text = newContacts.ToString("N0", CultureInfo.CurrentCulture) + " 人";
        _keywordValue.Text = keywordHits.ToString("N0", CultureInfo.CurrentCulture) + " 人";
        _thirdValue.Text = _isChild
            ? hitRate.ToString("0.#", CultureInfo.CurrentCulture) + "%"
            : Math.Max(0, response.RunningActivities).ToString("N0", CultureInfo.CurrentCulture) + " 个";
        _keywordHint.Text = "包含新、老好友；同一客户在同一投流只计一次";
        // A default timestamp shows the placeholder. Any other value is shifted to UTC+8 and
        // formatted with invariant culture.
        _asOf.Text = response.AsOfUtc != default
            ? "更新于：" + BeijingTime(response.AsOfUtc).ToString("MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            : "更新于：--";

        // Activities are sorted by hits descending, then new contacts descending, then name in
        // current culture. The same order is used for the personal table and the ranking.
        var activities = response.Activities
            .OrderByDescending(item => item.KeywordHits)
            .ThenByDescending(item => item.Count)
            .ThenBy(item => item.Name, StringComparer.CurrentCulture);
        if (_isChild)
        {
            foreach (LeadAnalysisActivityRow activity in activities)
                AddPersonalRow(activity);
            // Empty-state text is added only after the loops, so it appears only when the response
            // had no rows.
            if (_personalRows.Children.Count == 0)
                _personalRows.Children.Add(Empty("所选范围内暂无有效投流活动。"));
        }
        else
        {
            foreach (LeadAnalysisActivityRow activity in activities)
                AddRankRow(_activityRows, SafeName(activity.Name, activity.ActivityId, activity.IsOrganic ? "基础进粉" : "未命名投流"),
                    activity.Count, activity.Percent, false, Math.Max(0L, activity.KeywordHits));
            foreach (LeadAnalysisMemberRow member in response.Members
                         .OrderByDescending(item => item.Count)
                         .ThenBy(item => item.Name, StringComparer.CurrentCulture))
                AddRankRow(_memberRows, SafeName(member.Name, member.UserId, "未命名成员"), member.Count, member.Percent, true);
            if (_activityRows.Children.Count == 0)
                _activityRows.Children.Add(Empty("所选范围内暂无有效投流活动。"));
            if (_memberRows.Children.Count == 0)
                _memberRows.Children.Add(Empty("所选范围内暂无成员接粉记录。"));
        }
        // The data area is shown only after a successful render. Palette then colours the rows,
        // bars and text just created.
        _dataArea.IsVisible = true;
        Palette();
    }

    /// <summary>
    /// The rank number is the host's current child count plus one. Rows must therefore be added in
    /// sorted order to a host that ClearData has emptied. A null keywordHits value is shown as 0.
    /// </summary>
    private void AddRankRow(StackPanel host, string name, long count, decimal percent, bool member, long? keywordHits = null)
    {
        double share = (double)Math.Clamp(percent, 0m, 100m);
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("28,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 8,
            RowSpacing = 7
        };
        var rank = new TextBlock
        {
            Text = (host.Children.Count + 1).ToString(CultureInfo.InvariantCulture),
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Top
        };
        _accentTexts.Add(rank);
        row.Children.Add(rank);
        var title = new TextBlock { Text = name, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.Medium };
        ToolTip.SetTip(title, name);
        Grid.SetColumn(title, 1);
        row.Children.Add(title);
        // Member rows show a count and percentage on one line. Activity rows show new and hit
        // counts and put the hit share on a second line.
        string text = member
            ? $"{Math.Max(0L, count):N0} 人  ·  {share:0.#}%"
            : $"新粉 {Math.Max(0L, count):N0} 人  ·  命中 {Math.Max(0L, keywordHits ?? 0).ToString("N0", CultureInfo.CurrentCulture)} 人\n命中占比 {share:0.#}%";
        var figures = new TextBlock
        {
            Text = text,
            FontSize = 13,
            TextAlignment = TextAlignment.Right,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 220,
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(figures, 2);
        row.Children.Add(figures);
        // The bar sits in the second row under the title and figures, spanning columns 1 and 2 so
        // it lines up after the rank column.
        var bar = new ProgressBar
        {
            Name = member ? "LeadAnalysisMemberBar" : "LeadAnalysisActivityBar",
            Minimum = 0,
            Maximum = 100,
            Value = share,
            Height = 5,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        _bars.Add(bar);
        Grid.SetRow(bar, 1);
        Grid.SetColumn(bar, 1);
        Grid.SetColumnSpan(bar, 2);
        row.Children.Add(bar);
        host.Children.Add(row);
    }

    /// <summary>
    /// Columns follow the "*,*,90,90" layout of PersonalHeader, so a change to one must be made to
    /// the other. A blank keyword is shown as "--".
    /// </summary>
    private void AddPersonalRow(LeadAnalysisActivityRow activity)
    {
        string name = SafeName(activity.Name, activity.ActivityId, activity.IsOrganic ? "基础进粉" : "未命名投流");
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,90,90"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 16,
            RowSpacing = 8
        };
        var title = new TextBlock { Text = name, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.Medium };
        ToolTip.SetTip(title, name);
        row.Children.Add(title);
        var keyword = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(activity.Keyword) ? "--" : activity.Keyword,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(keyword, 1);
        row.Children.Add(keyword);
        var newCount = new TextBlock
        {
            Text = $"{Math.Max(0L, activity.Count):N0} 人",
            TextAlignment = TextAlignment.Right,
            FontWeight = FontWeight.SemiBold
        };
        _accentTexts.Add(newCount);
        Grid.SetColumn(newCount, 2);
        row.Children.Add(newCount);
        var hitCount = new TextBlock
        {
            Text = $"{Math.Max(0L, activity.KeywordHits):N0} 人",
            TextAlignment = TextAlignment.Right,
            FontWeight = FontWeight.SemiBold
        };
        _accentTexts.Add(hitCount);
        Grid.SetColumn(hitCount, 3);
        row.Children.Add(hitCount);
        // The bar fills the second grid row across all four columns. Its value is the activity
        // percentage clamped to 0–100.
        var bar = new ProgressBar
        {
            Name = "LeadAnalysisActivityBar",
            Minimum = 0,
            Maximum = 100,
            Value = (double)Math.Clamp(activity.Percent, 0m, 100m),
            Height = 4
        };
        _bars.Add(bar);
        Grid.SetRow(bar, 1);
        Grid.SetColumnSpan(bar, 4);
        row.Children.Add(bar);
        // The bottom border acts as a row divider. It is recorded so Palette can colour it and
        // ClearData can drop it.
        var divider = new Border { Padding = new Thickness(0, 13), BorderThickness = new Thickness(0, 0, 0, 1), Child = row };
        _rowDividers.Add(divider);
        _personalRows.Children.Add(divider);
    }

    /// <summary>
    /// A static header, not recorded in any palette list, so its text keeps the control's
    /// Foreground.
    /// </summary>
    private static Grid PersonalHeader()
    {
        var header = new Grid
        {
            Name = "LeadAnalysisPersonalHeader",
            ColumnDefinitions = new ColumnDefinitions("*,*,90,90"),
            ColumnSpacing = 16,
            Margin = new Thickness(0, 3, 0, 0)
        };
        header.Children.Add(new TextBlock { Text = "投流活动名称", FontWeight = FontWeight.SemiBold });
        var keyword = new TextBlock { Text = "命中关键字", FontWeight = FontWeight.SemiBold };
        Grid.SetColumn(keyword, 1);
        header.Children.Add(keyword);
        var newCount = new TextBlock { Text = "新粉", TextAlignment = TextAlignment.Right, FontWeight = FontWeight.SemiBold };
        Grid.SetColumn(newCount, 2);
        header.Children.Add(newCount);
        var hitCount = new TextBlock { Text = "投流命中", TextAlignment = TextAlignment.Right, FontWeight = FontWeight.SemiBold };
        Grid.SetColumn(hitCount, 3);
        header.Children.Add(hitCount);
        return header;
    }

    /// <summary>
    /// The caption and hint are recorded as muted text and the value as accent text. The card goes
    /// into both _cards and _kpiCards, and Palette applies the KPI background after the general
    /// card background.
    /// </summary>
    private Border Kpi(string name, string caption, TextBlock value, TextBlock hint)
    {
        var title = new TextBlock { Text = caption, TextWrapping = TextWrapping.Wrap, FontSize = 13, FontWeight = FontWeight.Medium };
        _mutedTexts.Add(title);
        _mutedTexts.Add(hint);
        _accentTexts.Add(value);
        var body = new StackPanel { Spacing = 10 };
        body.Children.Add(title);
        body.Children.Add(value);
        body.Children.Add(hint);
        Border card = Card(body, name, new Thickness(16, 14));
        _kpiCards.Add(card);
        return card;
    }

    /// <summary>
    /// Rows sit in a scroll area capped at 420 px, so long rankings scroll inside the card instead
    /// of growing the page.
    /// </summary>
    private Border RankingCard(string name, string title, string explanation, StackPanel rows)
    {
        TextBlock note = Small(explanation);
        _mutedTexts.Add(note);
        var body = new StackPanel { Spacing = 14 };
        body.Children.Add(Heading(title));
        body.Children.Add(note);
        body.Children.Add(new ScrollViewer
        {
            Content = rows,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            MaxHeight = 420
        });
        return Card(body, name, new Thickness(16));
    }

    /// <summary>
    /// Every card is recorded so Palette gives it a border and background. The filter card's
    /// background is overridden later in Palette.
    /// </summary>
    private Border Card(Control content, string name, Thickness padding)
    {
        var card = new Border
        {
            Name = name,
            Child = content,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = padding
        };
        _cards.Add(card);
        return card;
    }

    /// <summary>
    /// Placeholders are recorded as muted text. ClearData removes them because they are direct
    /// children of the row panels.
    /// </summary>
    private TextBlock Empty(string text)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 18), FontSize = 13 };
        _mutedTexts.Add(block);
        return block;
    }

    /// <summary>
    /// Controls are enabled only when idle and allowed. The date pickers are further limited to
    /// custom mode.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        bool enabled = !busy && Allowed;
        foreach (Control control in _busyControls)
            control.IsEnabled = enabled;
        _from.IsEnabled = _to.IsEnabled = enabled && _timeMode == 3;
    }

    private void ClearData()
    {
        // Children are taken as a snapshot before clearing so the muted-text list can drop
        // placeholder blocks that were in the panels.
        Control[] dynamicText = _activityRows.Children.Concat(_memberRows.Children).Concat(_personalRows.Children).ToArray();
        _activityRows.Children.Clear();
        _memberRows.Children.Clear();
        _personalRows.Children.Clear();
        _rowDividers.Clear();
        _bars.Clear();
        // Only the three KPI value blocks remain accent text. Rank numbers and per-row counts go
        // with their rows.
        _accentTexts.RemoveAll(text => text != _newValue && text != _keywordValue && text != _thirdValue);
        _mutedTexts.RemoveAll(text => dynamicText.Contains(text));
        _newValue.Text = _keywordValue.Text = _thirdValue.Text = "--";
        _asOf.Text = "更新于：--";
        _dataArea.IsVisible = false;
    }

    /// <summary>
    /// Data is always wiped. The member selection is reset only when the view no longer belongs to
    /// the active account, which includes after a detach. A status line is shown only for a current
    /// child account whose service reports CanUse false.
    /// </summary>
    private void ClearPrivateView()
    {
        ClearData();
        if (!IsCurrent)
        {
            _memberIds.Clear();
            _memberSummary.Text = "全部团队成员";
            ToolTip.SetTip(_memberSummary, null);
        }
        _status.Text = IsCurrent && _isChild && !_service.CanUse ? "进粉计数暂不可用，请联系主账号确认设置。" : string.Empty;
        _status.IsVisible = !string.IsNullOrEmpty(_status.Text);
        SetBusy(_busy);
    }

    /// <summary>
    /// No dialog appears when the view is not current or not hosted in a Window. In that case the
    /// message is silently dropped.
    /// </summary>
    private async Task MessageAsync(string message)
    {
        if (IsCurrent && TopLevel.GetTopLevel(this) is Window owner)
            await TrMessageBoxWindow.ShowDialog(owner, message, false, null, null);
    }

    /// <summary>
    /// The order of assignment matters. General cards are coloured first, then KPI cards, the
    /// filter card and the disclaimer override their backgrounds. Brushes are parsed again on each
    /// call.
    /// </summary>
    private void Palette()
    {
        bool dark = ActualThemeVariant == ThemeVariant.Dark;
        IBrush border = Brush.Parse(dark ? "#334155" : "#DFE7F1");
        IBrush accent = Brush.Parse(dark ? "#91BFF8" : "#2866B1");
        IBrush muted = Brush.Parse(dark ? "#A8B8CC" : "#64748B");
        Foreground = Brush.Parse(dark ? "#DCE6F2" : "#25364B");
        foreach (Border card in _cards)
        {
            card.BorderBrush = border;
            card.Background = Brush.Parse(dark ? "#1E2A3A" : "#FFFFFF");
        }
        foreach (Border card in _kpiCards)
            card.Background = Brush.Parse(dark ? "#21354C" : "#EFF5FD");
        _filterCard.Background = Brush.Parse(dark ? "#1E2A3A" : "#F8FAFD");
        _disclaimer.Background = Brush.Parse(dark ? "#202D3C" : "#F4F7FB");
        foreach (TextBlock text in _mutedTexts)
            text.Foreground = muted;
        foreach (TextBlock text in _accentTexts)
            text.Foreground = accent;
        foreach (Border divider in _rowDividers)
            divider.BorderBrush = border;
        foreach (ProgressBar bar in _bars)
        {
            bar.Foreground = accent;
            bar.Background = Brush.Parse(dark ? "#34465D" : "#E3EDFA");
        }
    }

    /// <summary>
    /// A name that is blank or the same as its id counts as missing, and the fallback label is
    /// used.
    /// </summary>
    private static string SafeName(string name, string id, string fallback) =>
        !string.IsNullOrWhiteSpace(name) && name != id ? name : fallback;

    /// <summary>
    /// Marks the value as UTC and adds 8 hours. The result shows the UTC+8 wall clock but keeps
    /// Kind Utc, so it is only used for dates and display. For example, 20:00 UTC becomes 04:00 the
    /// next day.
    /// </summary>
    private static DateTime BeijingTime(DateTime utc) =>
        DateTime.SpecifyKind(utc, DateTimeKind.Utc).Add(BeijingOffset);

    /// <summary>
    /// Treats the date's midnight as UTC+8 and converts it to UTC. For example, midnight at the
    /// start of a day gives 16:00 UTC on the previous day.
    /// </summary>
    private static DateTime BeijingUtc(DateTime date) =>
        new DateTimeOffset(DateTime.SpecifyKind(date.Date, DateTimeKind.Unspecified), BeijingOffset).UtcDateTime;

    private static CalendarDatePicker Date(string name) => new()
    {
        Name = name,
        Width = 138,
        Height = 36,
        SelectedDateFormat = CalendarDatePickerFormat.Custom,
        CustomDateFormatString = "yyyy-MM-dd"
    };

    private static RadioButton TimeChoice(string name, string caption) => new()
    {
        Name = name,
        Content = caption,
        MinHeight = 36,
        VerticalAlignment = VerticalAlignment.Center
    };

    private static Button Action(string name, string caption) => new()
    {
        Name = name,
        Content = caption,
        Height = 36,
        Padding = new Thickness(14, 7)
    };

    private static TextBlock Value(string name) => new()
    {
        Name = name,
        Text = "--",
        FontSize = 28,
        FontWeight = FontWeight.Bold,
        TextWrapping = TextWrapping.Wrap
    };

    private static TextBlock Small(string text) =>
        new() { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap, LineHeight = 18 };

    private static TextBlock Heading(string text) =>
        new() { Text = text, FontSize = 16, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Puts a bold label before the given control in a horizontal row. It is used for the time and
    /// platform filter labels.
    /// </summary>
    private static StackPanel Inline(string text, Control content)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new TextBlock { Text = text, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(content);
        return panel;
    }
}
