/*
 * Hosts one of several lead-counting pages (analysis, local or team details, activities,
 * settings), chosen by a LeadPage mode. All of them are backed by the shared
 * LeadCounterService.Current. Attaching to the visual tree subscribes to SettingsChanged and calls
 * RefreshAsync. RefreshAsync checks that the active user still matches the one captured at
 * construction, optionally refetches configuration, and builds the mode's page into _contentHost
 * plus an optional footer row. A _generation counter lets async work discard results that arrive
 * after the view has moved on; it is bumped on detach, account change and each refresh.
 * _refreshing allows one refresh at a time, and _detailSwitchPending turns a tab switch made
 * during a refresh into one follow-up refresh.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using Quaretia.Shared.Controls;
using Quaretia.Shared.Leads;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Avalonia.Styling;
using Avalonia.Threading;

namespace ZenraTix.TransControls.Leads;

/// <summary>
/// Builds its whole visual tree in code. The constructor lays out the fixed rows, and the page
/// content is rebuilt by the Build and Show methods on every refresh.
/// </summary>
public sealed class LeadCenterView : UserControl
{
    /// <summary>
    /// The process-wide service instance, captured once. All configuration reads, settings and
    /// activity saves, searches and the SettingsChanged subscription go through it.
    /// </summary>
    private readonly ZenraTix.Models.Lead.LeadCounterService _service;
    /// <summary>
    /// Never holds Sync: the constructor maps Sync to MyDetails, so every mode check in this class
    /// only needs to handle the remaining values.
    /// </summary>
    private readonly LeadPage _mode;
    /// <summary>
    /// The uid of the user active at construction, or empty when there was none. An empty value
    /// makes IsCurrent false permanently, so such a view never refreshes.
    /// </summary>
    private readonly string _userId;
    private readonly bool _isChild;
    /// <summary>
    /// Vertical stack inside _bodyScroll, used by the settings page and by the message, disabled
    /// and retry states. Analysis, details and activities replace _contentHost's content instead of
    /// filling this panel.
    /// </summary>
    private readonly StackPanel _body = new() { Spacing = 12 };
    private readonly TextBlock _status = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    /// <summary>
    /// Grid row 3, shared by the settings save bar and the activities pager and action bar.
    /// ClearSettingsFooter hides it and drops its child before any other page content is shown.
    /// </summary>
    private readonly Border _settingsFooter = new() { Name = "LeadSettingsFooter", IsVisible = false };
    /// <summary>
    /// Grid row 2 and the single swap point for page content. It holds _bodyScroll, _analysisView,
    /// _detailsLayout or the activity grid, depending on mode and state.
    /// </summary>
    private readonly ContentControl _contentHost = new()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch
    };
    private readonly ScrollViewer _bodyScroll;
    /// <summary>
    /// The details view currently shown. It always points at either _myDetails or _teamDetails,
    /// which are cached separately so that switching tabs keeps each one's query state.
    /// </summary>
    private LeadDetailsView? _detailsView;
    private LeadDetailsView? _myDetails;
    private LeadDetailsView? _teamDetails;
    /// <summary>
    /// Row 1 of _detailsLayout. It shows the selected details view, or an error panel when fetching
    /// the team configuration fails.
    /// </summary>
    private readonly ContentControl _detailHost;
    private Grid? _detailsLayout;
    private Button? _teamTab;
    private Button? _myTab;
    private Grid? _localDetailHint;
    /// <summary>
    /// True selects the local details view. The constructor sets it for child accounts and for
    /// MyDetails mode, and SelectDetailViewAsync forces it true for child accounts whatever tab is
    /// requested.
    /// </summary>
    private bool _detailsLocal;
    /// <summary>
    /// Set when a tab is clicked while a refresh is running. RefreshAsync's finally block consumes
    /// it and runs exactly one extra refresh.
    /// </summary>
    private bool _detailSwitchPending;
    private LeadAnalysisView? _analysisView;
    private bool _attached;
    private bool _refreshing;
    /// <summary>
    /// Incremented when a refresh starts, on detach, on account change and when a child loses
    /// permission. Code resumed after an await compares its captured value against this field and
    /// stops if they differ.
    /// </summary>
    private int _generation;
    /// <summary>
    /// The last value of ConfigurationStamp seen by RefreshAsync or SettingsChanged. An unchanged
    /// stamp lets a settings event skip a rebuild.
    /// </summary>
    private string _configurationStamp = string.Empty;
    /// <summary>
    /// Set by any change in the settings form and reset by each BuildSettings call. While it is
    /// true, a configuration change shows a notice instead of discarding the edits.
    /// </summary>
    private bool _settingsEditing;
    /// <summary>
    /// Reads the active user on every call, so the Details and Activities titles depend on the
    /// child flag at call time. For example, Details returns the local-details title for a child
    /// account. Sync shares the MyDetails title, and unknown values fall back to the Overview
    /// title.
    /// </summary>
    public static string GetTitle(LeadPage mode)
    {
        // With no active user this comparison is false, so a missing user gets the main-account
        // titles.
        var isChild = new ZenraTix.Models.Data.Curruser().getActiveCurrUser()?.curruser_ischild == true;
        return mode switch
        {
            LeadPage.Overview => "进粉分析",
            LeadPage.MyDetails => "本地明细",
            LeadPage.Details => isChild ? "本地明细" : "进粉明细",
            LeadPage.Activities => isChild ? "投流信息" : "投流管理",
            LeadPage.Settings => "进粉设置",
            LeadPage.Sync => "本地明细",
            _ => "进粉分析"
        };
    }

    /// <summary>
    /// With showHeading false the heading stays in row 0 but is hidden, so that Auto row collapses
    /// to nothing.
    /// </summary>
    public LeadCenterView(LeadPage mode, bool showHeading = true)
    {
        _service = ZenraTix.Models.Lead.LeadCounterService.Current;
        _mode = mode == LeadPage.Sync ? LeadPage.MyDetails : mode;
        // The user is read only once here. Later account switches are detected by IsCurrent
        // comparing against _userId, not by re-reading these fields.
        var user = new ZenraTix.Models.Data.Curruser().getActiveCurrUser();
        _userId = user?.curruser_uid ?? string.Empty;
        _isChild = user?.curruser_ischild == true;
        // A child account can only ever see local details, and the MyDetails page opens on the
        // local tab. Every other mode starts on the team tab for details.
        _detailsLocal = _isChild || _mode == LeadPage.MyDetails;
        var heading = new TextBlock
        {
            Text = GetTitle(mode),
            FontSize = 22,
            FontWeight = FontWeight.Medium,
            IsVisible = showHeading
        };
        // Rows are heading, status text, page content (the only star row, taking the remaining
        // height) and footer.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            Margin = new Thickness(18)
        };
        root.Children.Add(heading);
        Grid.SetRow(_status, 1);
        _status.Margin = new Thickness(0, 8, 0, 12);
        root.Children.Add(_status);
        // Disabling horizontal scrolling gives the body a fixed width, so wrapped labels and
        // WrapPanels reflow instead of growing sideways.
        _bodyScroll = new ScrollViewer
        {
            Content = _body,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        _contentHost.Content = _bodyScroll;
        // Created here but placed into the tree only by EnsureDetailsWorkspace, inside
        // _detailsLayout.
        _detailHost = new ContentControl
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        Grid.SetRow(_contentHost, 2);
        root.Children.Add(_contentHost);
        Grid.SetRow(_settingsFooter, 3);
        root.Children.Add(_settingsFooter);
        Content = root;
        // Subscribes before refreshing, so a settings change during the first load still reaches
        // SettingsChanged. That handler then returns early while _refreshing is set.
        AttachedToVisualTree += async (_, _) =>
        {
            _attached = true;
            _service.SettingsChanged += SettingsChanged;
            await RefreshAsync();
        };
        // Bumping _generation makes every in-flight await discard its result. Unsubscribing
        // releases the service's reference to this view. The cached _myDetails and _teamDetails
        // survive, so re-attaching reuses them.
        DetachedFromVisualTree += (_, _) =>
        {
            _attached = false;
            _generation++;
            _service.SettingsChanged -= SettingsChanged;
            _detailsView = null;
            _analysisView = null;
        };
        // Only the detail tabs are recoloured here. The settings cards and panels subscribe to
        // their own theme-change events.
        ActualThemeVariantChanged += (_, _) => UpdateDetailTabs();
    }

    /// <summary>
    /// Builds a new Curruser and reads the active user on each evaluation. It is true only while
    /// attached, with a non-empty captured uid equal to the active uid; after a logout the active
    /// user is null and this is false.
    /// </summary>
    private bool IsCurrent => _attached && !string.IsNullOrWhiteSpace(_userId)
        && new ZenraTix.Models.Data.Curruser().getActiveCurrUser()?.curruser_uid == _userId;

    /// <summary>
    /// May be raised by the service on any thread, so all work is posted to the UI thread. The
    /// checks run in a fixed order: account change, running refresh, child permission, detail
    /// modes, unchanged stamp, then settings or rebuild.
    /// </summary>
    private void SettingsChanged(object? sender, EventArgs args)
    {
        Dispatcher.UIThread.Post(async () =>
        {
            // A different or missing account wipes every private view rather than refreshing it.
            if (!IsCurrent)
            {
                ClearPrivateView();
                return;
            }
            // An event during a refresh is dropped. The running refresh records the stamp from
            // whatever configuration it reads after its own fetch.
            if (_refreshing)
            {
                return;
            }
            // A child that loses permission on a non-detail page has its in-flight work cancelled
            // by the generation bump before the disabled message replaces the page.
            if (_mode is not (LeadPage.MyDetails or LeadPage.Details) && _isChild && !_service.CanUse)
            {
                _generation++;
                ShowDisabled();
                return;
            }
            // 明细的一次性读取继续沿用当前面板数据；配置保存仍立即刷新。
            if (_mode == LeadPage.MyDetails || _mode == LeadPage.Details)
            {
                return;
            }
            // Example: settings version 5 with activities A at version 2 and B at version 1 gives
            // "5:A:2;B:1". The same string as last time means nothing relevant changed.
            var stamp = ConfigurationStamp();
            if (stamp == _configurationStamp)
            {
                // Detail modes already returned above, so of the modes reaching this point only
                // Activities passes this test. The text is written even while _status is hidden.
                if (_mode != LeadPage.Overview && _mode != LeadPage.Details && _mode != LeadPage.Settings)
                {
                    _status.Text = _service.StatusText;
                }
                return;
            }
            // Recorded before the rebuild so that a repeat event with the same configuration is
            // ignored.
            _configurationStamp = stamp;
            // The settings form is not rebuilt here, which keeps unsaved edits. The notice appears
            // only when the user has changed something since the form was built.
            if (_mode == LeadPage.Settings)
            {
                // 设置页编辑态不能被订阅刷新清除。
                _status.IsVisible = _settingsEditing;
                _status.Text = _settingsEditing ? "团队配置已更新；当前编辑内容保留，请刷新后核对并重新保存。" : string.Empty;
            }
            else
            {
                // Passes false because the service already holds the new configuration that raised
                // the event, so refetching is skipped.
                await RefreshAsync(false);
            }
        });
    }
    /// <summary>
    /// Combines the settings version with every activity's id and version, in service order.
    /// Adding, removing, reordering or re-versioning any activity therefore changes the stamp.
    /// </summary>
    private string ConfigurationStamp() => $"{_service.CurrentSettings.Version}:{string.Join(";", _service.CurrentConfiguration.Activities.Select(a => $"{a.ActivityId}:{a.Version}"))}";
    /// <summary>
    /// Does nothing once detached. Otherwise it cancels in-flight work and drops every view,
    /// including both cached detail views, so data loaded for the previous account cannot be shown
    /// again.
    /// </summary>
    private void ClearPrivateView()
    {
        if (!_attached)
        {
            return;
        }
        _generation++;
        _body.Children.Clear();
        ClearSettingsFooter();
        _contentHost.Content = _bodyScroll;
        _detailsView = _myDetails = _teamDetails = null;
        _analysisView = null;
        _detailHost.Content = null;
        _status.IsVisible = true;
        _status.Text = "登录账号已变化，请重新打开此页面。";
    }

    /// <summary>
    /// The public entry point always refetches configuration. It is used by the attach handler and
    /// by every retry button.
    /// </summary>
    public async Task RefreshAsync() => await RefreshAsync(true);
    /// <summary>
    /// fetchConfiguration is false only when called from SettingsChanged, where the service already
    /// has the new data.
    /// </summary>
    private async Task RefreshAsync(bool fetchConfiguration)
    {
        // A call made while a refresh is running is dropped, not queued. Only tab switches are
        // queued, through _detailSwitchPending.
        if (!IsCurrent || _refreshing)
        {
            return;
        }
        _refreshing = true;
        // Every check after an await compares against this captured value, so a detach or newer
        // refresh in the meantime silences this one.
        var generation = ++_generation;
        _status.IsVisible = true;
        _status.Text = "正在初始化...";
        try
        {
            // Detail modes have their own flow. The return still runs the finally block, which
            // clears _refreshing and handles a pending tab switch.
            if (_mode == LeadPage.MyDetails || _mode == LeadPage.Details)
            {
                await ShowDetailsWorkspaceAsync(fetchConfiguration);
                return;
            }
            if (fetchConfiguration)
            {
                // A failure here goes to the catch below, which shows the mode's error state.
                await _service.RefreshAsync();
            }
            // The service call may have outlived the view or been overtaken by another refresh, so
            // results are applied only if neither happened.
            if (!IsCurrent || generation != _generation)
            {
                return;
            }
            _status.Text = _service.StatusText;
            _configurationStamp = ConfigurationStamp();
            // 账号或团队状态变化后立即停止使用旧面板，只显示当前公共配置允许的内容。
            if (_service.CurrentConfiguration.UserId != _userId)
            {
                // Throwing sends these modes to the catch below, which shows the failure dialog.
                // Settings and Activities instead show the inline message and retry button below.
                if (_mode is LeadPage.Overview or LeadPage.Details)
                {
                    throw new InvalidOperationException("Lead page configuration scope was not confirmed.");
                }
                _contentHost.Content = _bodyScroll;
                _detailsView = null;
                _analysisView = null;
                _body.Children.Clear();
                ClearSettingsFooter();
                _body.Children.Add(Label("尚未获取到本账号的团队配置，请检查网络及测试服数据库脚本部署状态。"));
                // The retry button calls the public overload, so it refetches configuration again.
                _body.Children.Add(Action("重新获取配置", RefreshAsync));
                return;
            }
            if (_isChild && !_service.CanUse)
            {
                ShowDisabled();
                return;
            }
            _body.Children.Clear();
            ClearSettingsFooter();
            // The analysis view is created once and reused across refreshes until detach or an
            // account change drops it.
            if (_mode == LeadPage.Overview)
            {
                _status.Text = string.Empty;
                _status.IsVisible = false;
                _analysisView ??= new LeadAnalysisView();
                _contentHost.Content = _analysisView;
                await _analysisView.RefreshAsync();
            }
            else if (_mode == LeadPage.Settings)
            {
                BuildSettings();
            }
            else if (_mode == LeadPage.Activities)
            {
                await BuildActivitiesAsync();
            }
        }
        catch (Exception error)
        {
            // Errors are shown only if this refresh is still the latest and the account is
            // unchanged. Stale failures are silently dropped.
            if (IsCurrent && generation == _generation)
            {
                _body.Children.Clear();
                ClearSettingsFooter();
                _contentHost.Content = _bodyScroll;
                _detailsView = null;
                _analysisView = null;
                if (_mode is LeadPage.Overview or LeadPage.Details or LeadPage.Activities)
                {
                    // 这些页面通过弹窗告知失败；刷新按钮保留显示。
                    Models.QiLog.error(error, "Lead page initialization failed.");
                    _status.Text = string.Empty;
                    _status.IsVisible = false;
                    _body.Children.Add(Action("刷新重试", RefreshAsync));
                    // The dialog needs a Window owner. Without one only the retry button is left
                    // on screen.
                    if ((TopLevel.GetTopLevel(this) as Window) is { } detailsWindow)
                    {
                        await ZenraTix.TransControls.Message.TrMessageBoxWindow.ShowDialog(
                            detailsWindow, "获取数据失败，请点击刷新重试。", false);
                    }
                }
                else
                {
                    // Settings mode shows the exception message inline, with a retry button that
                    // refetches configuration.
                    _status.IsVisible = true;
                    _status.Text = "获取进粉数据失败：" + SafeError(error);
                    _body.Children.Add(Action("重试", RefreshAsync));
                }
            }
        }
        finally
        {
            // The flag is cleared before the pending check so that the follow-up call passes the
            // guard at the top. Example: a tab clicked during a refresh sets the pending flag, and
            // one RefreshAsync(true) runs here after the refresh finishes.
            _refreshing = false;
            if (_detailSwitchPending && IsCurrent)
            {
                _detailSwitchPending = false;
                await RefreshAsync(true);
            }
        }
    }

    // 同一页面切换时复用布局，只创建一次。
    private void EnsureDetailsWorkspace()
    {
        // Idempotent: the layout, tabs and hint are built once and reused across refreshes. A
        // child account gets no tab row, only _detailHost in row 1, leaving the Auto row 0 empty.
        if (_detailsLayout is not null)
        {
            return;
        }
        _detailsLayout = new Grid { Name = "LeadDetailsWorkspace", RowDefinitions = new RowDefinitions("Auto,*"), RowSpacing = 12 };
        if (!_isChild)
        {
            _teamTab = new Button { Name = "LeadDetailTeamTab", Content = "团队明细", Padding = new Thickness(20, 9), MinHeight = 38, BorderThickness = new Thickness(1) };
            _myTab = new Button { Name = "LeadDetailMyTab", Content = "本地明细", Padding = new Thickness(20, 9), MinHeight = 38, BorderThickness = new Thickness(1) };
            // Both tabs route through SelectDetailViewAsync: false selects the team view and true
            // selects the local view.
            _teamTab.Click += async (_, _) => await SelectDetailViewAsync(false);
            _myTab.Click += async (_, _) => await SelectDetailViewAsync(true);
            var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            tabs.Children.Add(_teamTab);
            tabs.Children.Add(_myTab);
            // The hint sits beside the tabs and is visible only while the local view is selected.
            // UpdateDetailTabs keeps it in step with _detailsLocal.
            _localDetailHint = new Grid { Name = "LeadDetailTabLocalStorageNotice", ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 6, Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsVisible = _detailsLocal };
            _localDetailHint.Children.Add(new MaterialIcon { Kind = MaterialIconKind.InformationOutline, Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center });
            var hintText = new TextBlock { Text = "本机独立存储，仅记录当前用户进粉明细。", FontSize = 13, VerticalAlignment = VerticalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            Grid.SetColumn(hintText, 1);
            _localDetailHint.Children.Add(hintText);
            var tabPanel = new Grid { Name = "LeadDetailTabs", ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            tabPanel.Children.Add(tabs);
            Grid.SetColumn(_localDetailHint, 1);
            tabPanel.Children.Add(_localDetailHint);
            _detailsLayout.Children.Add(tabPanel);
        }
        Grid.SetRow(_detailHost, 1);
        _detailsLayout.Children.Add(_detailHost);
        // Applies the initial selected-tab styling and hint colours for the current _detailsLocal
        // value.
        UpdateDetailTabs();
    }

    /// <summary>
    /// Does nothing for child accounts, which have no tabs. It runs after every selection change,
    /// details refresh and theme change.
    /// </summary>
    private void UpdateDetailTabs()
    {
        if (_teamTab is null || _myTab is null)
        {
            return;
        }
        // 测试环境可能先创建页面、稍后才主题化；按当前主题取色。
        var accent = Brush.Parse(ActualThemeVariant == ThemeVariant.Dark ? "#60A5FA" : "#2563EB");
        if (_localDetailHint is not null)
        {
            _localDetailHint.IsVisible = _detailsLocal;
            var hintColor = Brush.Parse(ActualThemeVariant == ThemeVariant.Dark ? "#94A3B8" : "#64748B");
            foreach (var text in _localDetailHint.Children.OfType<TextBlock>())
            {
                text.Foreground = hintColor;
            }
            foreach (var icon in _localDetailHint.Children.OfType<MaterialIcon>())
            {
                icon.Foreground = hintColor;
            }
        }
        // Exactly one of the two tabs is marked selected, by the inverse boolean pair.
        foreach (var (tab, selected) in new[] { (_teamTab, !_detailsLocal), (_myTab, _detailsLocal) })
        {
            // 点击后保持可点状态；_refreshing 期间的短促切换由调用方汇合为一次刷新。
            tab.IsEnabled = true;
            tab.FontWeight = selected ? FontWeight.Bold : FontWeight.Normal;
            if (selected)
            {
                tab.Foreground = accent;
                tab.BorderBrush = accent;
            }
            else
            {
                // Clearing the local values rather than setting another colour lets the button's
                // theme styles apply again to the unselected tab.
                tab.ClearValue(TemplatedControl.ForegroundProperty);
                tab.ClearValue(TemplatedControl.BorderBrushProperty);
            }
        }
    }

    /// <summary>
    /// Ignored outside the two detail modes, and a child account always lands on the local view.
    /// The result counts as unchanged only when the target matches and a details view is already
    /// shown. Example: after the team fetch fails and the error panel is displayed, clicking the
    /// same team tab again triggers a real refresh.
    /// </summary>
    public async Task SelectDetailViewAsync(bool localOnly)
    {
        if (_mode is not LeadPage.MyDetails and not LeadPage.Details)
        {
            return;
        }
        var target = _isChild || localOnly;
        var unchanged = _detailsLocal == target && _detailHost.Content is LeadDetailsView;
        _detailsLocal = target;
        // The tab highlight changes immediately, even when the actual content refresh is deferred
        // until the current refresh ends.
        EnsureDetailsWorkspace();
        UpdateDetailTabs();
        if (unchanged)
        {
            return;
        }
        if (!IsCurrent)
        {
            return;
        }
        // The switch is remembered and the running refresh performs it from its finally block, so
        // several quick clicks collapse into one refresh.
        if (_refreshing)
        {
            _detailSwitchPending = true;
            return;
        }
        await RefreshAsync(true);
    }
    /// <summary>
    /// Called only from RefreshAsync while _refreshing is set. Its exceptions propagate to
    /// RefreshAsync's catch, except for a failed team configuration fetch.
    /// </summary>
    private async Task ShowDetailsWorkspaceAsync(bool fetchConfiguration)
    {
        EnsureDetailsWorkspace();
        // Installs the workspace only when another page state replaced it, so the tab row is not
        // re-parented on every refresh.
        if (!ReferenceEquals(_contentHost.Content, _detailsLayout))
        {
            _contentHost.Content = _detailsLayout;
        }
        // Only the team view depends on the service configuration. The local view never refetches
        // it.
        if (!_detailsLocal && fetchConfiguration)
        {
            try
            {
                await _service.RefreshAsync();
            }
            catch (Exception error)
            {
                if (!IsCurrent)
                {
                    return;
                }
                Models.QiLog.error(error, "Lead team details configuration failed.");
                _status.Text = string.Empty;
                _status.IsVisible = false;
                _detailsView = null;
                _detailHost.Content = new StackPanel
                {
                    Spacing = 12,
                    Children =
                    {
                        Label("暂时无法获取团队数据，请刷新重试，或切换到“本地明细”查看本机记录。"),
                        Action("刷新重试", RefreshAsync)
                    }
                };
                return;
            }
        }
        if (!IsCurrent)
        {
            return;
        }
        // 团队明细仅在确认当前账号及配置后打开，不能读取本地记录冒充团队数据。
        if (!_detailsLocal && (_isChild || _service.CurrentConfiguration.UserId != _userId))
        {
            // This exception reaches RefreshAsync's catch, which replaces the workspace with the
            // error state for the mode.
            throw new UnauthorizedAccessException("Team detail scope was not confirmed.");
        }
        _status.Text = string.Empty;
        _status.IsVisible = false;
        ClearSettingsFooter();
        // 两类明细相互独立；切换范围时保留各自查询状态，只控制可见面板。
        if (_detailsLocal)
        {
            // The cached instance is reused, so switching back to a tab shows the same view with
            // its previous query inputs.
            _detailsView = _myDetails ??= new LeadDetailsView(true);
        }
        else
        {
            _detailsView = _teamDetails ??= new LeadDetailsView(false);
        }
        if (!ReferenceEquals(_detailHost.Content, _detailsView))
        {
            _detailHost.Content = _detailsView;
        }
        UpdateDetailTabs();
        // The chosen details view reloads with its own current query.
        await _detailsView.RefreshCurrentAsync();
    }
    /// <summary>
    /// Replaces all page content with the notice text. It is used for child accounts whose counter
    /// is off or expired, and for the settings page opened by a child account.
    /// </summary>
    private void ShowDisabled()
    {
        _body.Children.Clear();
        ClearSettingsFooter();
        _contentHost.Content = _bodyScroll;
        _detailsView = null;
        _analysisView = null;
        _status.IsVisible = true;
        _status.Text = "主账号尚未启用进粉计数，或团队配置已过期。";
        _body.Children.Add(Label("请联系主账号，在“进粉计数 → 进粉设置”中开启。"));
        _body.Children.Add(Label("当前进粉页面不能查询、导出或操作。快捷话术和正常聊天不受影响。"));
    }

    /// <summary>
    /// A child account never sees the form. A main account edits a copy of the current settings
    /// that is written only by SaveSettingsAsync.
    /// </summary>
    private void BuildSettings()
    {
        if (_isChild)
        {
            ShowDisabled();
            return;
        }
        // The JSON round trip produces an independent copy, so edits in the form do not change
        // CurrentSettings until a save succeeds. A null result falls back to default settings.
        var settings = JsonSerializer.Deserialize<LeadSettings>(JsonSerializer.Serialize(_service.CurrentSettings)) ?? new LeadSettings();
        // Reset because the form now shows exactly the stored values. The change handlers are
        // attached after the controls get their initial values, so building the form does not set
        // the flag.
        _settingsEditing = false;
        _status.Text = string.Empty;
        _status.IsVisible = false;
        var enabled = new ToggleSwitch
        {
            Name = "LeadEnabledSwitch",
            IsChecked = settings.Enabled,
            OnContent = null,
            OffContent = null
        };
        var wa = new CheckBox { Name = "LeadPlatformWhatsApp", Content = "WhatsApp", IsChecked = settings.WhatsAppEnabled };
        var tg = new CheckBox { Name = "LeadPlatformTelegram", Content = "Telegram", IsChecked = settings.TelegramEnabled };
        var prefix = DigitInput("LeadWaPrefix", settings.PhonePrefixVisible);
        var suffix = DigitInput("LeadWaSuffix", settings.PhoneSuffixVisible);
        var tgPrefix = DigitInput("LeadTgPrefix", settings.TelegramPrefixVisible);
        var tgSuffix = DigitInput("LeadTgSuffix", settings.TelegramSuffixVisible);
        var country = new CheckBox { Name = "LeadShowCountryCode", Content = "显示国际号码前缀（+）", IsChecked = settings.ShowCountryCode };
        var fallback = new CheckBox
        {
            Name = "LeadShortFallback",
            IsChecked = settings.ShortIdentifierFallback,
            Content = Label("位数不足时，首尾各最多保留 1 个字符"),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Index 1 maps to the "code" mode. Any other stored value, including an unknown one, shows
        // index 0 and is saved back as "masked".
        var tgDisplay = new ComboBox
        {
            Name = "LeadTgDisplayMode",
            ItemsSource = new[] { "客户编号及脱敏标识", "仅客户编号" },
            SelectedIndex = settings.TelegramDisplayMode == "code" ? 1 : 0,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var waPreview = Selectable("LeadWaPhonePreview");
        var namePreview = Selectable("LeadWaNamePreview");
        var tgPreview = Selectable("LeadTgPreview");
        var shortPreview = Selectable("LeadShortPreview");
        // Builds a temporary LeadSettings holding only the masking fields from the live controls,
        // and renders fixed samples through LeadPrivacy. An empty numeric box counts as 0.
        void RefreshPreviews()
        {
            var preview = new LeadSettings
            {
                PhonePrefixVisible = (int)(prefix.Value ?? 0),
                PhoneSuffixVisible = (int)(suffix.Value ?? 0),
                TelegramPrefixVisible = (int)(tgPrefix.Value ?? 0),
                TelegramSuffixVisible = (int)(tgSuffix.Value ?? 0),
                ShowCountryCode = country.IsChecked == true,
                ShortIdentifierFallback = fallback.IsChecked == true,
                TelegramDisplayMode = tgDisplay.SelectedIndex == 1 ? "code" : "masked"
            };
            waPreview.Text = "手机号：+6281234564821 → " + Quaretia.Shared.Leads.LeadPrivacy.MaskPhone("6281234564821", preview);
            namePreview.Text = "昵称：Alice → " + Quaretia.Shared.Leads.LeadPrivacy.MaskDisplayName("whatsapp", "Alice", preview);
            tgPreview.Text = tgDisplay.SelectedIndex == 1
                ? "客户标识：仅显示客户编号"
                : "客户标识：12345678 → " + Quaretia.Shared.Leads.LeadPrivacy.MaskDisplayName("telegram", "12345678", preview);
            shortPreview.Text = "• 短昵称示例（WhatsApp）：小明同学 → "
                + Quaretia.Shared.Leads.LeadPrivacy.MaskDisplayName("whatsapp", "小明同学", preview)
                + "；小明 → " + Quaretia.Shared.Leads.LeadPrivacy.MaskDisplayName("whatsapp", "小明", preview);
        }
        // Controls that affect masking refresh the previews and mark the form edited. The enable
        // switch and the platform boxes only mark it edited, since the previews do not use them.
        prefix.ValueChanged += (_, _) => { RefreshPreviews(); _settingsEditing = true; };
        suffix.ValueChanged += (_, _) => { RefreshPreviews(); _settingsEditing = true; };
        tgPrefix.ValueChanged += (_, _) => { RefreshPreviews(); _settingsEditing = true; };
        tgSuffix.ValueChanged += (_, _) => { RefreshPreviews(); _settingsEditing = true; };
        country.IsCheckedChanged += (_, _) => { RefreshPreviews(); _settingsEditing = true; };
        fallback.IsCheckedChanged += (_, _) => { RefreshPreviews(); _settingsEditing = true; };
        enabled.IsCheckedChanged += (_, _) => _settingsEditing = true;
        wa.IsCheckedChanged += (_, _) => _settingsEditing = true;
        tg.IsCheckedChanged += (_, _) => _settingsEditing = true;
        tgDisplay.SelectionChanged += (_, _) => { RefreshPreviews(); _settingsEditing = true; };
        // The initial render, so the previews match the stored values before any edit.
        RefreshPreviews();
        _body.Children.Add(SettingsCard("进粉计数与统计平台", MaterialIconKind.FileChartOutline,
            Row(new TextBlock { Name = "LeadEnabledLabel", Text = "启用进粉计数器：", FontSize = 16, VerticalAlignment = VerticalAlignment.Center }, enabled),
            Row(new TextBlock { Text = "统计平台：", VerticalAlignment = VerticalAlignment.Center }, wa, tg),
            Label("保存成功后生效。主账号统一维护设置，子账号仅查看本人数据。")));
        var waRules = SettingsPlatformRules(
            "LeadWaRules",
            "WhatsApp 手机号与昵称脱敏",
            Row(Field("保留前几位", prefix), Field("保留后几位", suffix)),
            country,
            SettingsPreview("LeadWaPreviewPanel", waPreview, namePreview));
        var tgRules = SettingsPlatformRules(
            "LeadTgRules",
            "Telegram 客户标识脱敏",
            Row(Field("保留前几位", tgPrefix), Field("保留后几位", tgSuffix)),
            Field("展示方式", tgDisplay),
            SettingsPreview("LeadTgPreviewPanel", tgPreview, Label("仅影响客户标识展示，不影响去重。")));
        var shortRules = new StackPanel
        {
            Name = "LeadShortRules",
            Spacing = 8,
            Children =
            {
                fallback,
                Label("• 两平台共用兜底规则；设为 0 的一侧仍隐藏。仅 1～2 个字符时只留首字符，前缀为 0 则全遮。"),
                shortPreview
            }
        };
        _body.Children.Add(SettingsCard("粉丝隐私脱敏规则", MaterialIconKind.ShieldOutline,
            Label("以下规则用于客户标识脱敏，接待账号仍按平台昵称或号码显示。"),
            SettingsPrivacyColumns(waRules, tgRules),
            new Separator { Margin = new Thickness(0, 6) },
            shortRules,
            Label("• 手机号不可识别时使用昵称脱敏；仅上传客户脱敏标识及统计信息，不上传客户原始号码、昵称或消息正文。"),
            Label("• 收紧规则会进一步遮盖历史展示；放宽需由保有原始标识的设备重新脱敏。")));
        _body.Children.Add(SettingsCard("计数与数据规则说明", MaterialIconKind.InformationOutline,
            Label("• 仅处理客户发来的有效私聊消息，自己发送的消息不参与；推广关键字支持匹配原文及可获取的译文。"),
            Label("• 随用户打开会话读取已加载消息，不自动滚动、切换会话或翻页加载历史；按消息发生时间判断启用时段和活动有效期。"),
            Label("• 空关键词投流仅接收首次采集时无本方成功发送记录、且已加载真实消息为1～9条的客户；群组、频道及平台官方服务会话不参与。"),
            Label("• 命中推广关键词的新、老客户均参与投流计数，不受历史条数限制；未归属或不符合条件的消息仅保留本地记录。"),
            Label("• 不同成员保留各自明细；同一平台接待账号下的同一客户，按团队规则去重，重复记录保留并标明有效性。"),
            Label("• 关闭期间的消息不纳入统计，历史数据保留并继续同步；重新开启不清空累计人数。")));
        // Runs through Action with the save-failure dialog enabled, so any exception here is
        // logged and shown as a generic failure dialog while the form stays as typed. It does
        // nothing for a stale view or a child account.
        async Task SaveSettingsAsync()
        {
            if (!IsCurrent || _isChild)
            {
                return;
            }
            // Control values are written into the copy made at build time. The values are applied
            // here, so the validation below runs on exactly what would be saved.
            settings.Enabled = enabled.IsChecked == true;
            settings.WhatsAppEnabled = wa.IsChecked == true;
            settings.TelegramEnabled = tg.IsChecked == true;
            settings.PhonePrefixVisible = (int)(prefix.Value ?? 0);
            settings.PhoneSuffixVisible = (int)(suffix.Value ?? 0);
            settings.TelegramPrefixVisible = (int)(tgPrefix.Value ?? 0);
            settings.TelegramSuffixVisible = (int)(tgSuffix.Value ?? 0);
            settings.ShortIdentifierFallback = fallback.IsChecked == true;
            settings.ShowCountryCode = country.IsChecked == true;
            settings.TelegramDisplayMode = tgDisplay.SelectedIndex == 1 ? "code" : "masked";
            // 至少选一个平台，避免计数器启用但无入口。
            if (settings.Enabled && !settings.WhatsAppEnabled && !settings.TelegramEnabled)
            {
                // The message is only logged, because Action shows the generic save-failure dialog
                // for this button.
                throw new InvalidOperationException("请至少选择 WA 或 TG。");
            }
            // A false result from the service becomes an exception carrying the service status
            // text, which Action then logs.
            if (!await _service.SaveSettingsAsync(settings))
            {
                // 未写库时保留表单内容。
                throw new InvalidOperationException(_service.StatusText);
            }
            if (IsCurrent)
            {
                // 保存后用已落库的设置重建页面。
                BuildSettingsAfterSave();
                if ((TopLevel.GetTopLevel(this) as Window) is { } dialog)
                {
                    await ZenraTix.TransControls.Message.TrMessageBoxWindow.ShowDialog(dialog, "当前设置保存成功", false);
                }
            }
        }
        // Passing true routes failures to the logged generic dialog instead of the status line.
        var save = Action("保存进粉设置", SaveSettingsAsync, true);
        save.MinWidth = 148;
        save.HorizontalAlignment = HorizontalAlignment.Right;
        var saveBar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 16 };
        Grid.SetColumn(save, 1);
        saveBar.Children.Add(save);
        // The save bar lives in the shared footer row, outside the scrolling body, so it stays
        // visible while the cards scroll.
        _settingsFooter.Child = saveBar;
        _settingsFooter.Padding = new Thickness(0, 14, 0, 0);
        _settingsFooter.Margin = new Thickness(0, 12, 0, 0);
        _settingsFooter.BorderThickness = new Thickness(0, 1, 0, 0);
        _settingsFooter.BorderBrush = Brush.Parse(ActualThemeVariant == ThemeVariant.Dark ? "#334155" : "#DFE7F1");
        _settingsFooter.IsVisible = true;
    }

    /// <summary>
    /// An instance method because its colours follow this view's ActualThemeVariant. They are
    /// re-applied whenever the card's own variant changes.
    /// </summary>
    private Border SettingsCard(string title, MaterialIconKind icon, params Control[] controls)
    {
        var heading = new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.SemiBold };
        var symbol = new MaterialIcon
        {
            Kind = icon,
            Width = 20,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Center
        };
        var content = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 9,
                    Children = { symbol, heading }
                }
            }
        };
        // Caller controls are appended under the icon-and-title header, in the order given.
        foreach (var control in controls)
        {
            content.Children.Add(control);
        }
        var card = new Border
        {
            Padding = new Thickness(18),
            Margin = new Thickness(0, 0, 8, 0),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = content
        };
        void ApplyTheme()
        {
            var dark = ActualThemeVariant == ThemeVariant.Dark;
            card.Background = Brush.Parse(dark ? "#1F2B3B" : "#F8FAFD");
            card.BorderBrush = Brush.Parse(dark ? "#344256" : "#DFE7F1");
            heading.Foreground = symbol.Foreground = Brush.Parse(dark ? "#8AB9F1" : "#2866B1");
        }
        card.ActualThemeVariantChanged += (_, _) => ApplyTheme();
        ApplyTheme();
        return card;
    }

    /// <summary>
    /// The name picks both the grid name and the palette: exactly "LeadWaRules" gets the green
    /// palette, and any other name gets the blue one. The options row is the star row, so preview
    /// panels line up at the bottom when the two panels are placed side by side.
    /// </summary>
    private static Border SettingsPlatformRules(string name, string title, Control digits, Control options, Control preview)
    {
        var heading = Section(title);
        heading.Margin = default;
        heading.TextWrapping = TextWrapping.Wrap;
        var content = new Grid
        {
            Name = name,
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            RowSpacing = 10
        };
        content.Children.Add(heading);
        Grid.SetRow(digits, 1);
        content.Children.Add(digits);
        options.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetRow(options, 2);
        content.Children.Add(options);
        Grid.SetRow(preview, 3);
        content.Children.Add(preview);
        var panel = new Border
        {
            Name = name + "Panel",
            Padding = new Thickness(14),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = content
        };
        void ApplyTheme()
        {
            var dark = panel.ActualThemeVariant == ThemeVariant.Dark;
            var whatsApp = name == "LeadWaRules";
            panel.Background = Brush.Parse(whatsApp ? (dark ? "#1C322B" : "#F0FAF4") : (dark ? "#1D2F45" : "#F0F6FF"));
            panel.BorderBrush = Brush.Parse(whatsApp ? (dark ? "#355B4B" : "#B9DFC8") : (dark ? "#3C5978" : "#BED4F1"));
            heading.Foreground = Brush.Parse(whatsApp ? (dark ? "#87D5AE" : "#1E7B4D") : (dark ? "#8AB9F1" : "#2866B1"));
        }
        panel.ActualThemeVariantChanged += (_, _) => ApplyTheme();
        ApplyTheme();
        return panel;
    }

    /// <summary>
    /// Responsive layout. At 720 or more pixels wide the panels sit side by side with a 33-pixel
    /// divider column; below that they stack with a 25-pixel divider row. wideLayout caches the
    /// last choice so that size changes within the same mode do not rebuild the definitions.
    /// </summary>
    private static Grid SettingsPrivacyColumns(Control waRules, Control tgRules)
    {
        var grid = new Grid { Name = "LeadPrivacyColumns" };
        var divider = new Border { Name = "LeadPrivacyDivider" };
        grid.Children.Add(waRules);
        grid.Children.Add(divider);
        grid.Children.Add(tgRules);
        bool? wideLayout = null;
        void Layout()
        {
            // Example: the first Layout call runs before measurement, when Bounds width is 0, so
            // the grid starts stacked and switches to columns on the first SizeChanged at 720 or
            // more.
            var wide = grid.Bounds.Width >= 720;
            if (wideLayout == wide)
            {
                return;
            }
            wideLayout = wide;
            grid.ColumnDefinitions = new ColumnDefinitions(wide ? "*,33,*" : "*");
            grid.RowDefinitions = new RowDefinitions(wide ? "*" : "Auto,25,Auto");
            Grid.SetColumn(divider, wide ? 1 : 0);
            Grid.SetRow(divider, wide ? 0 : 1);
            Grid.SetColumn(tgRules, wide ? 2 : 0);
            Grid.SetRow(tgRules, wide ? 0 : 2);
            // NaN unsets the fixed size, so the divider stretches along the other axis through the
            // alignment set below.
            divider.Width = wide ? 1 : double.NaN;
            divider.Height = wide ? double.NaN : 1;
            divider.HorizontalAlignment = wide ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
            divider.VerticalAlignment = wide ? VerticalAlignment.Stretch : VerticalAlignment.Center;
        }
        void ApplyTheme()
        {
            divider.Background = Brush.Parse(grid.ActualThemeVariant == ThemeVariant.Dark ? "#344256" : "#DFE7F1");
        }
        grid.SizeChanged += (_, _) => Layout();
        grid.ActualThemeVariantChanged += (_, _) => ApplyTheme();
        Layout();
        ApplyTheme();
        return grid;
    }

    /// <summary>
    /// Every TextBlock passed in is recoloured with the body text colour. The heading is then given
    /// its accent colour last, overriding the loop.
    /// </summary>
    private static Border SettingsPreview(string name, params Control[] controls)
    {
        var content = new StackPanel { Spacing = 8 };
        var heading = new TextBlock { Text = "实时脱敏预览", FontSize = 13, FontWeight = FontWeight.SemiBold };
        content.Children.Add(heading);
        foreach (var control in controls)
        {
            content.Children.Add(control);
        }
        var preview = new Border
        {
            Name = name,
            Padding = new Thickness(12),
            MinHeight = 132,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = content
        };
        void ApplyTheme()
        {
            var dark = preview.ActualThemeVariant == ThemeVariant.Dark;
            preview.Background = Brush.Parse(dark ? "#172536" : "#FFFFFF");
            preview.BorderBrush = Brush.Parse(dark ? "#344256" : "#E4EAF3");
            foreach (var text in content.Children.OfType<TextBlock>())
            {
                text.Foreground = Brush.Parse(dark ? "#D4DFEB" : "#25364B");
            }
            heading.Foreground = Brush.Parse(dark ? "#8AB9F1" : "#2866B1");
        }
        preview.ActualThemeVariantChanged += (_, _) => ApplyTheme();
        ApplyTheme();
        return preview;
    }

    /// <summary>
    /// Both steps are needed. Hiding leaves the old bar's controls in place, and dropping the child
    /// releases them before the next page fills the footer.
    /// </summary>
    private void ClearSettingsFooter()
    {
        _settingsFooter.IsVisible = false;
        _settingsFooter.Child = null;
    }
    /// <summary>
    /// BuildSettings copies CurrentSettings again, so the rebuilt form shows the values just saved
    /// and the editing flag starts cleared.
    /// </summary>
    private void BuildSettingsAfterSave()
    {
        _body.Children.Clear();
        ClearSettingsFooter();
        BuildSettings();
    }
    /// <summary>
    /// Filters, page number and the reentrancy flag live in local variables captured by the
    /// closures. The method installs the filter bar and grid as the page content, fills the footer,
    /// then runs the first query.
    /// </summary>
    private async Task BuildActivitiesAsync()
    {
        _status.Text = string.Empty;
        _status.IsVisible = false;
        var page = 1;
        // 日期筛选按北京时间（UTC+8）。
        var beijingToday = DateTime.UtcNow.AddHours(8).Date;
        var timeMode = new ComboBox
        {
            Name = "LeadActivityTimeMode",
            ItemsSource = new[] { "全部时间", "正在进行", "指定时间" },
            SelectedIndex = 0,
            Width = 180,
            Height = 36,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // The default range is the first day of the current UTC+8 month to today. Both dates are
        // unspecified-kind, because the query treats them as UTC+8 calendar days.
        var startDate = new CalendarDatePicker
        {
            Name = "LeadActivityFilterStart",
            Width = 158,
            Height = 36,
            SelectedDateFormat = CalendarDatePickerFormat.Custom,
            CustomDateFormatString = "yyyy-MM-dd",
            SelectedDate = new DateTime(beijingToday.Year, beijingToday.Month, 1, 0, 0, 0, DateTimeKind.Unspecified)
        };
        var endDate = new CalendarDatePicker
        {
            Name = "LeadActivityFilterEnd",
            Width = 158,
            Height = 36,
            SelectedDateFormat = CalendarDatePickerFormat.Custom,
            CustomDateFormatString = "yyyy-MM-dd",
            SelectedDate = DateTime.SpecifyKind(beijingToday, DateTimeKind.Unspecified)
        };
        var filterWhatsApp = new CheckBox { Name = "LeadActivityFilterWhatsApp", Content = "WhatsApp", IsChecked = true };
        var filterTelegram = new CheckBox { Name = "LeadActivityFilterTelegram", Content = "Telegram", IsChecked = true };
        var keyword = new TextBox { Name = "LeadActivityFilterKeyword", PlaceholderText = "搜索推广关键字", Width = 140, Height = 36 };
        var search = new Button { Name = "LeadActivitySearch", Content = "搜索", Height = 36, Padding = new Thickness(14, 8) };
        var reset = new Button { Name = "LeadActivityReset", Content = "重置", Height = 36, Padding = new Thickness(14, 8) };
        // Remain null for child accounts, which is why every use below checks for null.
        Button? edit = null, remove = null;
        Func<LeadActivity, Task>? editAsync = null;
        var list = new DataGrid { Name = "LeadActivityList", AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal };
        TextBlock pageInfo = new() { Name = "LeadActivityPageInfo", FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        Button previous = new() { Name = "LeadActivityPrevious", Content = "上一页", Padding = new Thickness(14, 8), IsEnabled = false };
        Button next = new() { Name = "LeadActivityNext", Content = "下一页", Padding = new Thickness(14, 8), IsEnabled = false };
        Button refresh = new() { Content = "刷新", Height = 40, Padding = new Thickness(16, 7) };
        var searching = false;
        // A click while a query is running is ignored. Search and refresh stay disabled until the
        // finally block.
        async Task Query()
        {
            if (searching || !IsCurrent)
            {
                return;
            }
            searching = true;
            search.IsEnabled = refresh.IsEnabled = false;
            try
            {
                // The specified-range mode needs both dates and an end date no earlier than the
                // start date. Otherwise a warning is shown and nothing is queried.
                if (timeMode.SelectedIndex == 2 && !(startDate.SelectedDate is { } from && endDate.SelectedDate is { } to && to.Date >= from.Date))
                {
                    if ((TopLevel.GetTopLevel(this) as Window) is { } warning)
                    {
                        await ZenraTix.TransControls.Message.TrMessageBoxWindow.ShowDialog(warning, "结束日期不能早于开始日期。", false);
                    }
                    return;
                }
                // 结束日期包含当天，按北京时间换算为 UTC。
                var fromUtc = timeMode.SelectedIndex == 2 ? (DateTime?)ToBeijingUtc(startDate.SelectedDate!.Value.Date) : null;
                // Adding one day makes the upper bound exclusive. The end day's midnight at UTC+8
                // is 16:00 UTC the same day, so the whole chosen end day is included.
                var toUtc = timeMode.SelectedIndex == 2 ? (DateTime?)ToBeijingUtc(endDate.SelectedDate!.Value.Date.AddDays(1)) : null;
                var request = new LeadActivitySearchRequest
                {
                    TimeMode = timeMode.SelectedIndex == 1 ? "ongoing" : timeMode.SelectedIndex == 2 ? "specified" : "all",
                    FromUtc = fromUtc,
                    ToUtc = toUtc,
                    Platforms = new List<string>(),
                    Keyword = keyword.Text?.Trim() ?? string.Empty,
                    Page = page,
                    PageSize = 30
                };
                if (filterWhatsApp.IsChecked == true)
                {
                    request.Platforms.Add("whatsapp");
                }
                if (filterTelegram.IsChecked == true)
                {
                    request.Platforms.Add("telegram");
                }
                var response = await _service.SearchActivitiesAsync(request);
                if (!IsCurrent)
                {
                    return;
                }
                // Ceiling division with at least one page. Example: 61 items give (61 + 29) / 30 =
                // 3 pages, and 0 items give 0, raised to 1.
                var totalPages = Math.Max(1, (int)((response.TotalCount + 30 - 1) / 30));
                // The requested page can exceed the total, for example after Next or a deletion,
                // so the last page is fetched again instead of showing an empty page.
                if (page > totalPages)
                {
                    page = totalPages;
                    request.Page = page;
                    response = await _service.SearchActivitiesAsync(request);
                    if (!IsCurrent)
                    {
                        return;
                    }
                    totalPages = Math.Max(1, (int)((response.TotalCount + 30 - 1) / 30));
                }
                // Row numbers come from the response's own page and page size. Example: page 2 of
                // size 30 numbers its first row 31.
                list.ItemsSource = response.Items.Select((activity, index) => new LeadActivityRow(activity, _service.CurrentConfiguration.MainUserId)
                {
                    Index = (response.Page - 1) * response.PageSize + index + 1
                }).ToList();
                pageInfo.Text = $"第{response.Page}页/共{totalPages}页";
                // Adopts the page the service actually returned, so the Previous and Next buttons
                // stay consistent with it.
                page = response.Page;
                previous.IsEnabled = response.Page > 1;
                next.IsEnabled = response.Page < totalPages;
                // A new page clears the selection, so Edit and Delete stay disabled until a row is
                // picked.
                list.SelectedItem = null;
                if (edit is not null)
                {
                    edit.IsEnabled = false;
                }
                if (remove is not null)
                {
                    remove.IsEnabled = false;
                }
                _status.Text = string.Empty;
                _status.IsVisible = false;
            }
            catch (Exception error)
            {
                if (!IsCurrent)
                {
                    return;
                }
                Models.QiLog.error(error, "Lead activity search failed.");
                _status.Text = string.Empty;
                _status.IsVisible = false;
                if ((TopLevel.GetTopLevel(this) as Window) is { } dialog)
                {
                    await ZenraTix.TransControls.Message.TrMessageBoxWindow.ShowDialog(dialog, "获取数据失败，请点击刷新重试。", false);
                }
            }
            finally
            {
                searching = false;
                search.IsEnabled = refresh.IsEnabled = true;
            }
        }
        // Opens the modal editor with the team members, the main user id and SaveActivityAsync as
        // its save callback. A null activity creates a new one. A true result re-queries from page
        // 1.
        async Task LoadAndShowEditor(LeadActivity? activity)
        {
            if (!IsCurrent || TopLevel.GetTopLevel(this) is not Window owner)
            {
                return;
            }
            var saved = await new LeadActivityEditorDialog(activity, _service.CurrentConfiguration.Members, _service.CurrentConfiguration.MainUserId, SaveActivityAsync).ShowDialog<bool>(owner);
            if (saved && IsCurrent)
            {
                page = 1;
                await Query();
            }
        }
        // A new search always starts from page 1. Refresh keeps the current page.
        search.Click += async (_, _) => { page = 1; await Query(); };
        refresh.Click += async (_, _) => await Query();
        reset.Click += async (_, _) =>
        {
            timeMode.SelectedIndex = 0;
            startDate.SelectedDate = new DateTime(beijingToday.Year, beijingToday.Month, 1);
            endDate.SelectedDate = beijingToday;
            keyword.Text = string.Empty;
            filterWhatsApp.IsChecked = filterTelegram.IsChecked = true;
            page = 1;
            await Query();
        };
        // Previous stops at page 1. Next increments without a limit and relies on Query clamping
        // to the last page.
        previous.Click += async (_, _) => { if (page > 1) { page--; await Query(); } };
        next.Click += async (_, _) => { page++; await Query(); };
        // The date pickers are enabled only in the specified-range mode, and this runs once now so
        // the initial state matches.
        void ApplyDateFilterState() => startDate.IsEnabled = endDate.IsEnabled = timeMode.SelectedIndex == 2;
        timeMode.SelectionChanged += (_, _) => ApplyDateFilterState();
        ApplyDateFilterState();

        var searchBar = new WrapPanel { Name = "LeadActivitySearchBar", Orientation = Orientation.Horizontal };
        searchBar.Children.Add(InlineField("时间范围：", timeMode));
        searchBar.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { startDate, new TextBlock { Text = "至", VerticalAlignment = VerticalAlignment.Center }, endDate }
        });
        searchBar.Children.Add(InlineField("平台：", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { filterWhatsApp, filterTelegram }
        }));
        searchBar.Children.Add(InlineField("关键字：", keyword));
        searchBar.Children.Add(search);
        searchBar.Children.Add(reset);
        // The same margin on every direct child spaces the items when the WrapPanel wraps.
        foreach (var control in searchBar.Children)
        {
            control.Margin = new Thickness(0, 0, 14, 6);
        }

        // Only a main account gets Edit and Delete. Both start disabled and are enabled by row
        // selection.
        if (!_isChild)
        {
            editAsync = LoadAndShowEditor;
            edit = Action("修改", async () =>
            {
                if (list.SelectedItem is LeadActivityRow row)
                {
                    await LoadAndShowEditor(row.Activity);
                }
            });
            edit.IsEnabled = false;
            remove = Action("删除", async () =>
            {
                if (list.SelectedItem is not LeadActivityRow row || TopLevel.GetTopLevel(this) is not Window window)
                {
                    return;
                }
                // The confirmation dialog returns true only when the user confirms the deletion.
                if (!await ZenraTix.TransControls.Message.TrMessageBoxWindow.ShowDialog(window, "确定删除选中的投流吗？历史进粉记录仍会保留。", true))
                {
                    return;
                }
                // A failure here reaches Action's catch and shows the exception message in the
                // status line. Success reloads page 1.
                await _service.DeleteActivityAsync(row.Activity);
                page = 1;
                await Query();
            });
            remove.IsEnabled = false;
        }
        var content = new Grid { Name = "LeadActivityLayout", RowDefinitions = new RowDefinitions("Auto,*"), RowSpacing = 12 };
        // 底部操作作用于已选投流；未选择时保持禁用。
        list.Styles.Add(new Style(selector => selector.OfType<DataGridColumnHeader>())
        {
            Setters =
            {
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 0))
            }
        });
        // Targets the ContentPresenter inside each header template. It spans two template columns
        // and is stretched, so header text centres across the whole header.
        list.Styles.Add(new Style(selector => selector.OfType<DataGridColumnHeader>().Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(Grid.ColumnSpanProperty, 2),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)
            }
        });
        list.Styles.Add(new Style(selector => selector.OfType<DataGridCell>())
        {
            Setters =
            {
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });
        list.Styles.Add(new Style(selector => selector.OfType<DataGridCell>().Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(Grid.ColumnSpanProperty, 2),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)
            }
        });
        // The index column has a fixed width of 80 pixels and cannot be sorted or resized, so row
        // numbers stay aligned.
        list.Columns.Add(new DataGridTemplateColumn
        {
            Header = "序号",
            CanUserSort = false,
            CanUserResize = false,
            Width = new DataGridLength(80),
            MinWidth = 80,
            MaxWidth = 80,
            HeaderTemplate = new FuncDataTemplate<object>((_, _) => new TextBlock
            {
                Text = "序号",
                TextTrimming = Avalonia.Media.TextTrimming.None,
                TextWrapping = Avalonia.Media.TextWrapping.NoWrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }),
            CellTemplate = new FuncDataTemplate<LeadActivityRow>((row, _) => new TextBlock
            {
                Text = row.Index.ToString(CultureInfo.InvariantCulture),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                TextAlignment = Avalonia.Media.TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            })
        });
        (string Header, string Path, double Width)[] columns =
        {
            ("投流名称", nameof(LeadActivityRow.Name), 165),
            ("开始日期", nameof(LeadActivityRow.StartDate), 105),
            ("结束日期", nameof(LeadActivityRow.EndDate), 105),
            ("计划投流", nameof(LeadActivityRow.Target), 95),
            ("累计人数", nameof(LeadActivityRow.Current), 95),
            ("适用平台", nameof(LeadActivityRow.Platforms), 230)
        };
        // Each iteration captures its own item, so every column's template reads its own property
        // path through Cell.
        foreach (var item in columns)
        {
            list.Columns.Add(new DataGridTemplateColumn
            {
                Header = item.Header,
                Width = new DataGridLength(item.Width),
                MinWidth = item.Width,
                CellTemplate = new FuncDataTemplate<LeadActivityRow>((row, _) => Cell(row, item.Path))
            });
        }
        // The only star-width column, so it takes the leftover width. Truncated keyword text is
        // available in full through the tooltip.
        list.Columns.Add(new DataGridTemplateColumn
        {
            Header = "回传关键字",
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            MinWidth = 150,
            CellTemplate = new FuncDataTemplate<LeadActivityRow>((row, _) => new TextBlock
            {
                Text = row.Keywords,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                TextWrapping = Avalonia.Media.TextWrapping.NoWrap,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                TextAlignment = Avalonia.Media.TextAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                [ToolTip.TipProperty] = row.Keywords
            })
        });
        list.Columns.Add(new DataGridTemplateColumn
        {
            Header = "参与账号",
            Width = new DataGridLength(215),
            MinWidth = 215,
            CellTemplate = new FuncDataTemplate<LeadActivityRow>((row, _) => Cell(row, nameof(LeadActivityRow.Audience)))
        });
        list.Columns.Add(new DataGridTemplateColumn
        {
            Header = "是否启用",
            Width = new DataGridLength(75),
            MinWidth = 75,
            CellTemplate = new FuncDataTemplate<LeadActivityRow>((row, _) => Cell(row, nameof(LeadActivityRow.EnabledText)))
        });
        // Selection enables Edit and Delete only for a main account with a row selected.
        list.SelectionChanged += (_, _) =>
        {
            var enabled = !_isChild && list.SelectedItem is LeadActivityRow;
            if (edit is not null) edit.IsEnabled = enabled;
            if (remove is not null) remove.IsEnabled = enabled;
        };
        Grid.SetRow(list, 1);
        content.Children.Add(searchBar);
        content.Children.Add(list);
        // The activity layout replaces _contentHost's content directly, so _body stays empty for
        // this page.
        _contentHost.Content = content;
        // 分页信息与操作按钮共用底栏，每页 30 条。
        var leftButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        leftButtons.Children.Add(previous);
        leftButtons.Children.Add(pageInfo);
        leftButtons.Children.Add(next);
        var rightButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        if (!_isChild)
        {
            // Passes a null activity, which opens the editor in create mode. This line runs only
            // in the non-child branch, the same branch where editAsync was assigned.
            rightButtons.Children.Add(Action("新建", () => editAsync!(null!)));
            rightButtons.Children.Add(edit!);
            rightButtons.Children.Add(refresh);
            rightButtons.Children.Add(remove!);
        }
        else
        {
            rightButtons.Children.Add(refresh);
        }
        // Footer buttons are normalised to one height and padding, overriding what Action and the
        // earlier constructors set.
        foreach (var child in leftButtons.Children.Concat(rightButtons.Children))
        {
            child.Margin = new Thickness(0);
            child.VerticalAlignment = VerticalAlignment.Center;
            if (child is Button button)
            {
                button.Height = 40;
                button.Padding = new Thickness(14, 7);
            }
        }
        var footer = new SingleRowListFooter { Name = "LeadActivityFooter", Pager = leftButtons, Actions = rightButtons };
        _settingsFooter.Child = footer;
        _settingsFooter.IsVisible = true;
        _settingsFooter.Padding = new Thickness(0, 10, 0, 0);
        _settingsFooter.Margin = new Thickness(0, 8, 0, 0);
        _settingsFooter.BorderThickness = new Thickness(0, 1, 0, 0);
        _settingsFooter.BorderBrush = Brush.Parse(ActualThemeVariant == ThemeVariant.Dark ? "#334155" : "#DFE7F1");
        // The first load uses the default filters on page 1.
        await Query();
    }
    /// <summary>
    /// Adapts a LeadActivity for the grid. Every property is computed on each read from the wrapped
    /// activity, and mainUserId is used only for the audience text.
    /// </summary>
    private sealed class LeadActivityRow(Quaretia.Shared.Leads.LeadActivity activity, string mainUserId)
    {
        public LeadActivity Activity { get; } = activity;
        public int Index { get; init; }
        public string Name => Activity.Name;
        // UTC 时间按 UTC+8 显示，结束日期减 1 tick 后显示。
        public string StartDate => Activity.StartUtc == default ? "未设置" : Activity.StartUtc.AddHours(8).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        /// <summary>
        /// EndUtc is an exclusive bound, so one tick is subtracted before shifting to UTC+8.
        /// Example: an end of midnight UTC+8 on the day after the last day becomes 23:59:59.9999999
        /// on the last day, which is the date displayed.
        /// </summary>
        public string EndDate => Activity.EndUtc == default ? "未设置" : Activity.EndUtc.AddTicks(-1).AddHours(8).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        /// <summary>
        /// Empty labels are dropped, so both platforms give "WhatsApp / Telegram", one gives just
        /// its name, and none gives an empty string.
        /// </summary>
        public string Platforms => string.Join(" / ", new[] { Activity.WhatsAppEnabled ? "WhatsApp" : "", Activity.TelegramEnabled ? "Telegram" : "" }.Where(p => p != ""));
        /// <summary>
        /// N0 uses group separators from the current culture. For example, 12345 displays as
        /// "12,345" under an English culture.
        /// </summary>
        public string Target => Activity.PlannedLeadCount.ToString("N0", CultureInfo.CurrentCulture);
        public string Current => Activity.CurrentLeadCount.ToString("N0", CultureInfo.CurrentCulture);
        /// <summary>
        /// No rules shows the fixed natural-traffic label. Otherwise the keywords are trimmed,
        /// blanks are dropped and duplicates are removed ignoring case. Rules that are all blank
        /// therefore produce an empty string, not the label.
        /// </summary>
        public string Keywords => Activity.Rules.Count == 0 ? "自然进线" : string.Join(", ", Activity.Rules.Select(r => r.Keyword.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));
        /// <summary>
        /// The main account flag comes from LeadPrivacy.ActivityExcludesMain. An empty assigned
        /// list is shown as all child accounts; otherwise the count of assigned ids is shown.
        /// </summary>
        public string Audience => "主账号：" + (Quaretia.Shared.Leads.LeadPrivacy.ActivityExcludesMain(Activity, mainUserId) ? "否" : "是")
            + "  子账号：" + (Activity.AssignedUserIds.Count == 0 ? "全部" : Activity.AssignedUserIds.Count.ToString(CultureInfo.InvariantCulture));
        public string EnabledText => Activity.Enabled ? "是" : "否";
        /// <summary>
        /// The checks run in order: disabled first, then before start, then at or after the
        /// exclusive end, and anything else counts as running.
        /// </summary>
        public string State => !Activity.Enabled ? "未启用" : DateTime.UtcNow < Activity.StartUtc ? "未开始" : DateTime.UtcNow >= Activity.EndUtc ? "已结束" : "进行中";
    }
    /// <summary>
    /// Save callback for the editor dialog. Throwing on a stale view or on a false service result
    /// leaves the dialog open with its form intact.
    /// </summary>
    private async Task SaveActivityAsync(Quaretia.Shared.Leads.LeadActivity draft)
    {
        if (!IsCurrent)
        {
            throw new OperationCanceledException();
        }
        if (!await _service.SaveActivityAsync(draft))
        {
            // 保存失败时抛出错误，由编辑弹窗保留表单内容。
            throw new InvalidOperationException(_service.StatusText);
        }
    }
    /// <summary>
    /// Button factory used by every action on these pages. A click on a stale view wipes the page
    /// instead of acting. The button is disabled while the action runs and re-enabled only if the
    /// view is still current. Failures either log and show a generic dialog, or put the exception
    /// message in the status line.
    /// </summary>
    private Avalonia.Controls.Button Action(string text, Func<Task> action, bool showSaveFailureDialog = false)
    {
        var button = new Button { Content = text, Padding = new Thickness(14, 8) };
        button.Click += async (_, _) =>
        {
            if (!IsCurrent)
            {
                ClearPrivateView();
                return;
            }
            // Disabling the button blocks a second click while the awaited action is still
            // running.
            button.IsEnabled = false;
            try
            {
                await action();
            }
            catch (Exception error)
            {
                if (!IsCurrent)
                {
                    return;
                }
                if (showSaveFailureDialog)
                {
                    Models.QiLog.error(error, "Lead settings save failed.");
                    _status.Text = string.Empty;
                    _status.IsVisible = false;
                    if ((TopLevel.GetTopLevel(this) as Window) is { } dialog)
                    {
                        await ZenraTix.TransControls.Message.TrMessageBoxWindow.ShowDialog(dialog, "保存失败，请重试！", false);
                    }
                }
                else
                {
                    _status.IsVisible = true;
                    _status.Text = SafeError(error);
                }
            }
            finally
            {
                if (IsCurrent)
                {
                    button.IsEnabled = true;
                }
            }
        };
        return button;
    }

    /// <summary>
    /// Returns the exception message unchanged, and it is shown to the user as is.
    /// </summary>
    private static string SafeError(Exception error) => error.Message;
    private static TextBlock Label(string text) => new() { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private static TextBlock Section(string text) => new() { Text = text, FontSize = 17, FontWeight = FontWeight.Medium, Margin = new Thickness(0, 8, 0, 0) };
    private static StackPanel Field(string title, Control control)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(Label(title));
        panel.Children.Add(control);
        return panel;
    }

    /// <summary>
    /// Overwrites each control's existing margin with a right and bottom gap so that wrapped items
    /// stay spaced.
    /// </summary>
    private static WrapPanel Row(params Control[] controls)
    {
        var panel = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var control in controls)
        {
            control.Margin = new Thickness(0, 0, 12, 8);
            panel.Children.Add(control);
        }
        return panel;
    }

    private static StackPanel InlineField(string title, Control control)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center, FontWeight = Avalonia.Media.FontWeight.Bold, TextWrapping = Avalonia.Media.TextWrapping.NoWrap });
        panel.Children.Add(control);
        return panel;
    }

    /// <summary>
    /// Limited to whole numbers from 0 to 9. Example: a typed 2.7 is truncated to 2. Setting Value
    /// raises ValueChanged again, but the value is then already whole, so the handler stops there.
    /// </summary>
    internal static NumericUpDown DigitInput(string name, int value)
    {
        var control = new NumericUpDown
        {
            Name = name,
            Minimum = 0,
            Maximum = 9,
            Increment = 1,
            FormatString = "0",
            Value = value,
            Width = 100
        };
        // 只保留整数。
        control.ValueChanged += (_, _) =>
        {
            if (control.Value is { } current && current != decimal.Truncate(current))
            {
                control.Value = decimal.Truncate(current);
            }
        };
        return control;
    }

    /// <summary>
    /// A named, wrapping text block used for the live preview lines.
    /// </summary>
    internal static TextBlock Selectable(string name) => new()
    {
        Name = name,
        FontSize = 15,
        TextWrapping = Avalonia.Media.TextWrapping.Wrap
    };
    /// <summary>
    /// Maps a row property name to its text. Name and Platforms are left-aligned and the others
    /// centred, and an unknown path gives an empty cell. All cells truncate with an ellipsis on a
    /// single line.
    /// </summary>
    private static TextBlock Cell(LeadActivityRow row, string path)
    {
        var middle = path is nameof(LeadActivityRow.Name) or nameof(LeadActivityRow.Platforms);
        var cell = new TextBlock
        {
            Text = path switch
            {
                nameof(LeadActivityRow.Name) => row.Name,
                nameof(LeadActivityRow.StartDate) => row.StartDate,
                nameof(LeadActivityRow.EndDate) => row.EndDate,
                nameof(LeadActivityRow.Target) => row.Target,
                nameof(LeadActivityRow.Current) => row.Current,
                nameof(LeadActivityRow.Platforms) => row.Platforms,
                nameof(LeadActivityRow.Audience) => row.Audience,
                nameof(LeadActivityRow.EnabledText) => row.EnabledText,
                _ => string.Empty
            },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            TextAlignment = middle ? Avalonia.Media.TextAlignment.Left : Avalonia.Media.TextAlignment.Center,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            TextWrapping = Avalonia.Media.TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0)
        };
        // Audience text can be truncated, so the full text is also put in a tooltip.
        if (path == nameof(LeadActivityRow.Audience))
        {
            ToolTip.SetTip(cell, cell.Text);
        }
        if (path == nameof(LeadActivityRow.Current))
        {
            ToolTip.SetTip(cell, "含初始累计人数；关键词命中的新、老客户均计数。空关键词仅计首次采集时无本方成功发送记录、历史真实消息1～9条的客户。");
        }
        return cell;
    }

    /// <summary>
    /// Treats the calendar date as midnight at UTC+8 and converts it to UTC. Example: midnight at
    /// UTC+8 becomes 16:00 UTC on the previous day.
    /// </summary>
    private static DateTime ToBeijingUtc(DateTime date) =>
        new DateTimeOffset(DateTime.SpecifyKind(date.Date, DateTimeKind.Unspecified), TimeSpan.FromHours(8)).UtcDateTime;
}
