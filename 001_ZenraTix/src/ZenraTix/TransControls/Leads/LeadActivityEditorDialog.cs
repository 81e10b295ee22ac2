/*
 * A modal editor for creating or changing a lead activity. The constructor deep-copies the
 * activity, builds every control from that copy and lays them out in three themed cards above a
 * fixed footer. On save, BuildCandidate validates the inputs and assembles a fresh copy, which is
 * passed to the caller's async save delegate; the dialog closes with true only if that delegate
 * completes. _draft is only read after construction, _assignedUserIds is replaced whenever the
 * member picker confirms, and _saving blocks both a second save and closing the window while a
 * save is in flight.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using SukiUI.Controls;
using ZenraTix.Models;
using ZenraTix.TransControls.Message;
using Quaretia.Shared.Leads;

namespace ZenraTix.TransControls.Leads;

/// <summary>
/// Shown as a dialog whose bool result is true after a successful save and false on cancel.
/// </summary>
public sealed class LeadActivityEditorDialog : SukiWindow
{
    /// <summary>
    /// Either a JSON deep copy of the passed activity or a new activity with ExcludeMainAccount
    /// set; BuildCandidate copies it again instead of writing to it, so its original dates and
    /// rules stay available for comparison.
    /// </summary>
    private readonly LeadActivity _draft;
    /// <summary>
    /// Selectable sub-accounts: members with a blank id or the main user's id are dropped, and
    /// duplicate ids collapse to one entry.
    /// </summary>
    private readonly IReadOnlyList<LeadMember> _members;
    private readonly Func<LeadActivity, Task> _saveAsync;
    /// <summary>
    /// True when the draft has no ActivityId; it decides between an editable initial count and a
    /// read-only current count.
    /// </summary>
    private readonly bool _isNew;
    private readonly TextBox _name;
    private readonly CalendarDatePicker _start;
    private readonly CalendarDatePicker _end;
    private readonly NumericUpDown _planned;
    /// <summary>
    /// Only assigned when _isNew is true; for existing activities this stays null.
    /// </summary>
    private readonly NumericUpDown _initialLeadCount;
    private readonly TextBox _note;
    private readonly CheckBox _enabled;
    private readonly CheckBox _whatsapp;
    private readonly CheckBox _telegram;
    private readonly CheckBox _excludeMain;
    private readonly TextBox _keywords;
    private readonly RadioButton _allMembers;
    private readonly RadioButton _specifiedMembers;
    private readonly Button _selectMembers;
    private readonly Button _save;
    private readonly Button _cancel;
    private readonly TextBlock _memberSummary;
    private readonly StackPanel _form;
    private readonly Border _footer;
    /// <summary>
    /// Filled by Card so that ApplyPalette can recolour every card and its heading when the theme
    /// changes.
    /// </summary>
    private readonly List<(Border Card, TextBlock Title)> _cards = [];
    /// <summary>
    /// Platform choices as first shown, after the single-platform narrowing below; BuildCandidate
    /// compares against these to decide whether rule platforms are reset.
    /// </summary>
    private readonly bool _initialWhatsApp;
    private readonly bool _initialTelegram;
    // Persisted dates are fixed UTC instants backed by Beijing wall-clock dates. A calendar edit
    // creates a new instant; leaving the pickers untouched preserves any legacy time without
    // resizing its window by timezone.
    private static readonly TimeSpan BeijingOffset = TimeSpan.FromHours(8);
    /// <summary>
    /// The Beijing dates first put in the pickers; if the user leaves a picker on this date, the
    /// stored UTC instant is kept unchanged.
    /// </summary>
    private readonly DateTime _initialStartDate;
    private readonly DateTime _initialEndDate;
    /// <summary>
    /// Sub-account ids chosen for this activity, without the main user; the member picker replaces
    /// the whole list when it returns true.
    /// </summary>
    private List<string> _assignedUserIds;
    /// <summary>
    /// Set while the save delegate runs; SaveAsync returns early and OnClosing cancels while it is
    /// true.
    /// </summary>
    private bool _saving;

    public LeadActivityEditorDialog(LeadActivity? activity, IReadOnlyList<LeadMember> members, string? mainUserId,
        Func<LeadActivity, Task> saveAsync)
    {
        // Copying means edits in the dialog never reach the caller's object until the save
        // delegate receives the new candidate.
        _draft = activity is null ? new LeadActivity { ExcludeMainAccount = true } : Copy(activity);
        _isNew = string.IsNullOrEmpty(_draft.ActivityId);
        // Grouping is ordinal and case-sensitive, and the first member's name is used for each id.
        _members = [.. members.Where(member => !string.IsNullOrWhiteSpace(member.UserId) && member.UserId != mainUserId)
            .GroupBy(member => member.UserId, StringComparer.Ordinal).Select(group => new LeadMember
            {
                UserId = group.Key,
                Name = group.First().Name
            })];
        // The main user is removed from the assignment here as well, so it cannot appear among the
        // picked sub-accounts.
        _assignedUserIds = [.. _draft.AssignedUserIds.Where(id => id != mainUserId).Distinct(StringComparer.Ordinal)];
        _saveAsync = saveAsync;
        Title = _isNew ? "新增投流信息" : "编辑投流信息";
        Name = nameof(LeadActivityEditorDialog);
        Width = 820;
        Height = 740;
        MinWidth = 620;
        MinHeight = 500;
        CanResize = true;
        CanMinimize = false;
        CanMaximize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _name = new TextBox { Name = "LeadActivityName", Text = _draft.Name, MaxLength = 120, PlaceholderText = "例如：新年促销引流", HorizontalAlignment = HorizontalAlignment.Stretch };
        // Default pickers show Beijing today to today plus seven days when the draft has no dates.
        var today = ToBeijingDate(DateTime.UtcNow);
        _initialStartDate = _draft.StartUtc == default ? today : ToBeijingDate(_draft.StartUtc);
        // EndUtc is exclusive, so one tick is taken off before converting: an end at Beijing
        // midnight starting day D+1 becomes day D in the picker, the last day that is included.
        _initialEndDate = _draft.EndUtc == default
            ? today.AddDays(7)
            : ToBeijingDate(_draft.EndUtc.AddTicks(-1));
        _start = Date("LeadActivityStart", _initialStartDate);
        _end = Date("LeadActivityEnd", _initialEndDate);
        _planned = new NumericUpDown
        {
            Name = "LeadActivityPlannedCount",
            Minimum = 0,
            Maximum = 999_999,
            Increment = 1,
            FormatString = "0",
            ParsingNumberStyle = System.Globalization.NumberStyles.Integer,
            Value = Math.Clamp(_draft.PlannedLeadCount, 0, 999_999),
            Width = 125,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Truncates any fractional value typed into the box; see NormalizeInteger.
        _planned.ValueChanged += (_, _) => NormalizeInteger(_planned);
        Control initialLeadCountInput;
        // Only new activities take an initial count; for existing ones the accumulated current
        // count is shown read-only.
        if (_isNew)
        {
            _initialLeadCount = new NumericUpDown
            {
                Name = "LeadActivityInitialCount",
                Minimum = 0,
                Maximum = 999_999,
                Increment = 1,
                FormatString = "0",
                ParsingNumberStyle = System.Globalization.NumberStyles.Integer,
                Value = Math.Clamp(_draft.InitialLeadCount, 0, 999_999),
                Width = 125,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            _initialLeadCount.ValueChanged += (_, _) => NormalizeInteger(_initialLeadCount);
            initialLeadCountInput = _initialLeadCount;
        }
        else
        {
            initialLeadCountInput = new TextBox
            {
                Name = "LeadActivityCurrentCount",
                Text = _draft.CurrentLeadCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                IsReadOnly = true,
                Width = 110,
                HorizontalAlignment = HorizontalAlignment.Left
            };
        }
        _note = new TextBox
        {
            Name = "LeadActivityNote",
            Text = _draft.Note,
            MaxLength = 2000,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 68,
            MaxHeight = 120,
            VerticalContentAlignment = VerticalAlignment.Top,
            PlaceholderText = "投流备注（最多 2000 字）"
        };
        _enabled = new CheckBox { Name = "LeadActivityEnabled", Content = "启用此投流", IsChecked = _draft.Enabled };
        // Existing drafts may combine platforms in one rule. Keep that rule intact until the user
        // deliberately chooses only one platform; simply opening the editor must not reclassify it.
        var initialWhatsApp = _draft.WhatsAppEnabled;
        var initialTelegram = _draft.TelegramEnabled;
        // Narrowing only happens when both platforms are enabled and every rule names the same
        // platform. For example, all rules set to "whatsapp" leave only WhatsApp checked; a mix,
        // or rules with an empty platform, keep both checked.
        if (initialWhatsApp && initialTelegram && _draft.Rules.Count > 0)
        {
            if (_draft.Rules.All(rule => rule.Platform == "whatsapp")) initialTelegram = false;
            else if (_draft.Rules.All(rule => rule.Platform == "telegram")) initialWhatsApp = false;
        }
        _initialWhatsApp = initialWhatsApp;
        _initialTelegram = initialTelegram;
        _whatsapp = new CheckBox { Name = "LeadActivityWhatsApp", Content = "WhatsApp", IsChecked = initialWhatsApp };
        _telegram = new CheckBox { Name = "LeadActivityTelegram", Content = "Telegram", IsChecked = initialTelegram };
        _keywords = new TextBox
        {
            Name = "LeadActivityKeywords",
            Text = string.Join(Environment.NewLine, _draft.Rules.Select(rule => rule.Keyword).Distinct(StringComparer.OrdinalIgnoreCase)),
            PlaceholderText = "newyear-sale\ndiscount",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 96,
            MaxHeight = 170,
            VerticalContentAlignment = VerticalAlignment.Top
        };
        ScrollViewer.SetVerticalScrollBarVisibility(_keywords, ScrollBarVisibility.Auto);
        // Scope comes from the draft's full assignment count, before the main user is filtered
        // out.
        _allMembers = new RadioButton { Name = "LeadActivityAllMembers", Content = "全部子账号参与", GroupName = "LeadActivityMemberScope", IsChecked = _draft.AssignedUserIds.Count == 0 };
        _specifiedMembers = new RadioButton { Name = "LeadActivitySpecifiedMembers", Content = "指定子账号", GroupName = "LeadActivityMemberScope", IsChecked = _draft.AssignedUserIds.Count > 0 };
        _selectMembers = new Button { Name = "LeadActivitySelectMembers", Content = "选择子账号…", Padding = new Thickness(14, 7) };
        _memberSummary = Hint(string.Empty);
        _memberSummary.Name = "LeadActivityMemberSummary";
        // The picker starts from the current selection; cancelling leaves _assignedUserIds as it
        // was.
        _selectMembers.Click += async (_, _) =>
        {
            var picker = new LeadActivityMemberPickerDialog(_members, _assignedUserIds);
            if (await picker.ShowDialog<bool>(this) == true)
            {
                _assignedUserIds = [.. picker.SelectedUserIds];
                UpdateMemberSummary();
            }
        };
        _allMembers.IsCheckedChanged += (_, _) => UpdateMemberSummary();
        _specifiedMembers.IsCheckedChanged += (_, _) => UpdateMemberSummary();
        _excludeMain = new CheckBox { Name = "LeadActivityExcludeMain", Content = "主账号不参与投流统计", IsChecked = LeadPrivacy.ActivityExcludesMain(_draft, mainUserId) };

        // True only when both dates exist and at least one is not exactly at Beijing midnight; it
        // adds hints and the exact original range.
        var preservesTime = _draft.StartUtc != default && _draft.EndUtc != default &&
            (ToBeijingTime(_draft.StartUtc).TimeOfDay != TimeSpan.Zero || ToBeijingTime(_draft.EndUtc).TimeOfDay != TimeSpan.Zero);
        var dateHint = preservesTime ? "按北京时间统计。" : "包含起止当天，按北京时间统计。";
        var timeRow = new StackPanel
        {
            Spacing = 7,
            Children =
            {
                new WrapPanel { Orientation = Orientation.Horizontal, Children = { _start, new TextBlock { Text = "至", Margin = new Thickness(12, 0), VerticalAlignment = VerticalAlignment.Center }, _end } },
                Hint(dateHint)
            }
        };
        if (preservesTime)
        {
            timeRow.Children.Add(Hint("原投流包含具体时间；未调整的日期保留原时间，调整日期后按当天完整时间统计。"));
            // The "FFFFFFF" fraction format omits trailing zero digits, so whole seconds print
            // without a fractional part.
            var legacyRange = Hint("原有效时间：" + ToBeijingTime(_draft.StartUtc).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", System.Globalization.CultureInfo.InvariantCulture) + " 至 " +
                ToBeijingTime(_draft.EndUtc).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", System.Globalization.CultureInfo.InvariantCulture) + "（北京时间，不含结束时刻）");
            legacyRange.Name = "LeadActivityLegacyTimeRange";
            timeRow.Children.Add(legacyRange);
        }
        _form = new StackPanel
        {
            Name = "LeadActivityForm",
            Spacing = 16,
            Margin = new Thickness(24, 20)
        };
        _form.Children.Add(Card("1. 基础信息",
            Field("投流名称", _name),
            Field("有效时间", timeRow, "LeadActivityTimeLabel"),
            Field("计划投流", new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new WrapPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Children =
                        {
                            _planned,
                            new TextBlock { Text = "人", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 16, 0) },
                            new TextBlock { Text = _isNew ? "初始累计人数：" : "当前累计人数：", VerticalAlignment = VerticalAlignment.Center },
                            _isNew ? _initialLeadCount : initialLeadCountInput,
                            new TextBlock { Text = "人", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) }
                        }
                    },
                    Hint("计划投流和初始累计人数可选填，不确定时保持为0；累计人数包含初始值与后续投流归因。"),
                    Hint("关键词命中的新、老客户均参与投流计数；空关键词仅统计符合历史消息条件的新粉，按客户去重。")
                }
            }, "LeadActivityPlanLabel"),
            FieldTop("备注", _note, "LeadActivityNoteLabel"),
            Field(string.Empty, _enabled)));
        var flowSettings = new List<Control>
        {
            Field("适用平台", new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { _whatsapp, new Border { Width = 24 }, _telegram }
            }),
            new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = "推广回流关键字（每行一个独立关键词或特定编码，支持匹配原文和译文）", FontWeight = FontWeight.Medium, TextWrapping = TextWrapping.Wrap },
                    _keywords,
                    Hint("命中老粉仍参与投流计数；留空时，仅统计投流期内未命中其他关键词、首次采集时无本方成功发送记录且已加载真实消息为1～9条的客户。")
                }
            }
        };
        // Shown when any rule carries its own platform or receiving-account fingerprint, because
        // those fields are handled specially on save.
        if (_draft.Rules.Any(rule => rule.Platform.Length > 0 || rule.SelfFingerprint.Length > 0))
            flowSettings.Add(Hint("部分关键字保留原有接待范围。更改适用平台后，关键字按新选择的平台统计，原有接待账号范围保持不变。"));
        _form.Children.Add(Card("2. 流量匹配与归因规则", flowSettings.ToArray()));
        _form.Children.Add(Card("3. 适用范围与统计规则",
            new TextBlock { Text = "接待账号范围", FontWeight = FontWeight.Medium },
            _allMembers,
            new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { _specifiedMembers, new Border { Width = 16 }, _selectMembers }
            },
            _memberSummary,
            new Separator { Margin = new Thickness(0, 3) },
            _excludeMain,
            Hint("勾选后，此投流仅由子账号参与统计，主账号仅保留监控视角，避免与子账号共同登录同一账号时重复累加。")));

        _save = new Button { Name = "LeadActivitySave", Content = "保存投流设置", MinWidth = 144, Padding = new Thickness(20, 10) };
        _save.Classes.Add("Information");
        _cancel = new Button { Name = "LeadActivityCancel", Content = "取消", Padding = new Thickness(20, 10) };
        // Closing with false is what a caller awaiting the bool result sees as a cancel.
        _cancel.Click += (_, _) => Close(false);
        _save.Click += async (_, _) => await SaveAsync();
        _footer = new Border
        {
            Name = "LeadActivityEditorFooter",
            Padding = new Thickness(24, 14),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                HorizontalAlignment = HorizontalAlignment.Right,
                Children = { _cancel, _save }
            }
        };
        // Row 0 holds the scrolling form and row 1 the footer, so the buttons stay visible however
        // long the form is.
        var root = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        root.Children.Add(new ScrollViewer
        {
            Name = "LeadActivityEditorScroll",
            Content = _form,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        Grid.SetRow(_footer, 1);
        root.Children.Add(_footer);
        Content = root;
        ActualThemeVariantChanged += (_, _) => ApplyPalette();
        // Screen size is only known once the window is open, so shrinking to the screen waits for
        // Opened.
        Opened += (_, _) => FitScreen();
        // Applied once here for the starting theme; later theme changes come through the handler
        // above.
        ApplyPalette();
        UpdateMemberSummary();
    }

    /// <summary>
    /// Validation errors are shown without locking the form. Once input is valid, the form and both
    /// buttons are disabled while the delegate runs, and they are re-enabled in every case
    /// afterwards.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_saving) return;
        LeadActivity candidate;
        // Only ArgumentException is treated as a user input error; BuildCandidate throws it with a
        // message ready for display.
        try { candidate = BuildCandidate(); }
        catch (ArgumentException error)
        {
            await TrMessageBoxWindow.ShowDialog(this, error.Message, false);
            return;
        }
        _saving = true;
        _form.IsEnabled = _save.IsEnabled = _cancel.IsEnabled = false;
        _save.Content = "正在保存…";
        try
        {
            await _saveAsync(candidate);
            // Cleared before Close so that OnClosing does not cancel the close it triggers.
            _saving = false;
            Close(true);
        }
        catch (Exception error)
        {
            // Any delegate failure keeps the dialog open with the user's edits, so saving can be
            // tried again.
            QiLog.error(error, "Lead activity save failed.");
            await TrMessageBoxWindow.ShowDialog(this, "保存失败，请重试！", false);
        }
        finally
        {
            _saving = false;
            _form.IsEnabled = _save.IsEnabled = _cancel.IsEnabled = true;
            _save.Content = "保存投流设置";
        }
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure throws an ArgumentException with its
    /// message. Only after all checks pass is a copy of the draft filled in, with rules rebuilt
    /// from the keyword lines.
    /// </summary>
    private LeadActivity BuildCandidate()
    {
        var name = _name.Text?.Trim() ?? string.Empty;
        if (name.Length == 0) throw new ArgumentException("请填写投流名称。");
        if (_start.SelectedDate is not { } startSelected || _end.SelectedDate is not { } endSelected)
            throw new ArgumentException("请选择投流的有效起止日期。");
        // Rejecting the largest possible date also keeps the later AddDays(1) on the end date from
        // overflowing.
        if (endSelected.Date < startSelected.Date || endSelected.Date == DateTime.MaxValue.Date)
            throw new ArgumentException("结束日期不能早于开始日期，请重新选择。");
        if (_whatsapp.IsChecked != true && _telegram.IsChecked != true) throw new ArgumentException("请至少选择一个适用平台。");
        if (_specifiedMembers.IsChecked == true && _assignedUserIds.Count == 0) throw new ArgumentException("请至少选择一个参与投流的子账号。");
        if (_specifiedMembers.IsChecked == true && _assignedUserIds.Count > 1000) throw new ArgumentException("一个投流最多可选择 1000 个子账号，请调整后重试。");
        // Lines split on CR or LF, are trimmed, and empty lines are dropped. Duplicates under
        // NormalizeKeyword keep the first spelling, so "sale" and "SALE" give one keyword.
        var keywords = (_keywords.Text ?? string.Empty).Split(['\r','\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .DistinctBy(NormalizeKeyword, StringComparer.Ordinal).ToList();
        if (keywords.Count > 100 || keywords.Any(term => term.Length > 128))
            throw new ArgumentException("最多可填写 100 个关键字，每个关键字不超过 128 个字符。");
        if (_planned.Value is not { } planned || planned < 0 || planned > 999_999 || planned != decimal.Truncate(planned))
            throw new ArgumentException("计划投流人数请填写 0 到 999999 的整数。");
        decimal initialCount = 0;
        if (_isNew)
        {
            // The null-conditional is needed because the field is only created for new activities;
            // here _isNew guarantees it exists.
            if (_initialLeadCount?.Value is not { } seed || seed < 0 || seed > 999_999 || seed != decimal.Truncate(seed))
                throw new ArgumentException("初始累计人数请填写 0 到 999999 的整数。");
            initialCount = _initialLeadCount.Value.Value;
        }
        if ((_note.Text?.Length ?? 0) > 2000)
            throw new ArgumentException("投流备注不能超过 2000 个字符。");
        var copy = Copy(_draft);
        copy.Name = name;
        // An unchanged start picker keeps the stored instant, including any legacy time of day; a
        // changed one becomes Beijing midnight of the chosen day.
        copy.StartUtc = _draft.StartUtc != default && startSelected.Date == _initialStartDate
            ? _draft.StartUtc
            : ToUtcDayStart(startSelected);
        // A new end is exclusive midnight after the chosen day: choosing day D gives Beijing
        // midnight starting day D+1, which is 16:00 UTC on day D.
        copy.EndUtc = _draft.EndUtc != default && endSelected.Date == _initialEndDate
            ? _draft.EndUtc
            : ToUtcDayStart(endSelected.Date.AddDays(1));
        // This is reachable even after the date check, because one side may keep a legacy time
        // while the other moves to a day boundary.
        if (copy.EndUtc <= copy.StartUtc) throw new ArgumentException("结束时间必须晚于开始时间，请重新选择日期。");
        copy.PlannedLeadCount = (int)planned;
        if (_isNew) copy.InitialLeadCount = (int)initialCount;
        copy.Note = _note.Text ?? string.Empty;
        copy.Enabled = _enabled.IsChecked == true;
        copy.WhatsAppEnabled = _whatsapp.IsChecked == true;
        copy.TelegramEnabled = _telegram.IsChecked == true;
        copy.ExcludeMainAccount = _excludeMain.IsChecked == true;
        copy.AssignedUserIds = _specifiedMembers.IsChecked == true ? [.. _assignedUserIds] : [];
        // Rules are rebuilt from the keyword lines; old rules whose keyword has been removed are
        // dropped.
        copy.Rules = [];
        var platformChanged = copy.WhatsAppEnabled != _initialWhatsApp || copy.TelegramEnabled != _initialTelegram;
        foreach (var term in keywords)
        {
            // Every old rule with the same normalized keyword is reused, keeping its RuleId and
            // fingerprint; the platform is cleared if the platform choice changed.
            var existing = _draft.Rules.Where(rule => NormalizeKeyword(rule.Keyword) == NormalizeKeyword(term)).ToArray();
            if (existing.Length == 0)
                copy.Rules.Add(new LeadActivityRule { RuleId = Guid.NewGuid().ToString("N"), Keyword = term });
            else
                copy.Rules.AddRange(existing.Select(rule => new LeadActivityRule
                {
                    RuleId = rule.RuleId,
                    Keyword = term,
                    Platform = platformChanged ? string.Empty : rule.Platform,
                    SelfFingerprint = rule.SelfFingerprint
                }));
        }
        // Clearing platforms can leave rules that differ only in platform. For example, "sale" for
        // whatsapp and "sale" for telegram with the same fingerprint collapse into one rule, and
        // the first is kept.
        if (platformChanged)
            copy.Rules = copy.Rules.GroupBy(rule => (NormalizeKeyword(rule.Keyword), rule.SelfFingerprint)).Select(group => group.First()).ToList();
        // Checked after expansion, because one keyword line can map to several old rules and push
        // the total past 100.
        if (copy.Rules.Count > 100) throw new ArgumentException("投流的关键字规则超过上限，请减少关键字后重试。");
        return copy;
    }

    /// <summary>
    /// Keeps the select button and summary tied to the "specified" radio. It resolves at most three
    /// names, skipping ids with no known name. For example, five ids with three known names gives
    /// "已选择 5 个子账号：A、B、C 等".
    /// </summary>
    private void UpdateMemberSummary()
    {
        var specified = _specifiedMembers.IsChecked == true;
        _selectMembers.IsEnabled = specified;
        _memberSummary.IsVisible = specified;
        var names = _assignedUserIds.Select(id => _members.FirstOrDefault(member => member.UserId == id)?.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name)).Take(3).ToArray();
        _memberSummary.Text = _assignedUserIds.Count == 0
            ? "尚未选择子账号。"
            : $"已选择 {_assignedUserIds.Count} 个子账号" + (names.Length == 0 ? "。" : "：" + string.Join("、", names) + (_assignedUserIds.Count > names.Length ? " 等" : string.Empty));
    }

    /// <summary>
    /// Every card is registered in _cards so that later theme changes reach it.
    /// </summary>
    private Border Card(string title, params Control[] controls)
    {
        var heading = new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 3) };
        var panel = new StackPanel { Spacing = 14 };
        panel.Children.Add(heading);
        foreach (var control in controls) panel.Children.Add(control);
        var card = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(18), Child = panel };
        _cards.Add((card, heading));
        return card;
    }

    /// <summary>
    /// A two-column row with a fixed 108 wide label column; an empty title produces an empty label
    /// instead of a lone colon.
    /// </summary>
    private static Grid Field(string title, Control input, string? labelName = null)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("108,*"), ColumnSpacing = 12 };
        grid.Children.Add(new TextBlock { Name = labelName, Text = title.Length == 0 ? string.Empty : title + "：", VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(input, 1);
        grid.Children.Add(input);
        return grid;
    }

    private static Grid FieldTop(string title, Control input, string? labelName = null)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("108,*"), ColumnSpacing = 12 };
        // Anchor the label beside the notebox's first line; otherwise an expanded 68-120 px
        // textarea leaves its label vertically centered in the middle of the control.
        grid.Children.Add(new TextBlock { Name = labelName, Text = title + "：", VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 7, 0, 0) });
        Grid.SetColumn(input, 1);
        grid.Children.Add(input);
        return grid;
    }

    /// <summary>
    /// Shared style for secondary explanatory text; its Name is set by callers where needed.
    /// </summary>
    private static TextBlock Hint(string text)
        => new() { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = .72, LineHeight = 20 };

    /// <summary>
    /// decimal.Truncate rounds toward zero, so 3.7 becomes 3. The reassignment raises ValueChanged
    /// once more, but the value is then whole and nothing changes.
    /// </summary>
    private static void NormalizeInteger(NumericUpDown control)
    {
        if (control.Value is { } value && value != decimal.Truncate(value)) control.Value = decimal.Truncate(value);
    }

    /// <summary>
    /// SelectedDate is reduced to its date part, and the custom format shows it as year-month-day.
    /// </summary>
    private static CalendarDatePicker Date(string name, DateTime date) => new()
    {
        Name = name,
        SelectedDate = date.Date,
        Width = 164,
        SelectedDateFormat = CalendarDatePickerFormat.Custom,
        CustomDateFormatString = "yyyy-MM-dd",
        HorizontalAlignment = HorizontalAlignment.Left
    };

    /// <summary>
    /// The round trip through LeadWire.Json options gives an independent copy, including its lists;
    /// a null deserialization result falls back to an empty activity.
    /// </summary>
    private static LeadActivity Copy(LeadActivity activity)
        => JsonSerializer.Deserialize<LeadActivity>(JsonSerializer.Serialize(activity, LeadWire.Json), LeadWire.Json) ?? new LeadActivity();

    /// <summary>
    /// FormKC folds compatibility forms such as full-width letters into plain ones, so "ＳＡＬＥ" and
    /// "sale" both normalize to "SALE".
    /// </summary>
    private static string NormalizeKeyword(string value)
        => value.Normalize(System.Text.NormalizationForm.FormKC).Trim().ToUpperInvariant();

    /// <summary>
    /// Beijing time is a fixed +8 hours with no daylight saving; SpecifyKind stops a Local or
    /// Unspecified kind from affecting the conversion.
    /// </summary>
    private static DateTime ToBeijingTime(DateTime utc) => DateTime.SpecifyKind(utc, DateTimeKind.Utc).Add(BeijingOffset);
    private static DateTime ToBeijingDate(DateTime utc) => ToBeijingTime(utc).Date;
    /// <summary>
    /// Takes the date's midnight as Beijing time and converts it to UTC, so Beijing midnight
    /// becomes 16:00 UTC of the previous day.
    /// </summary>
    private static DateTime ToUtcDayStart(DateTime date)
        => new DateTimeOffset(DateTime.SpecifyKind(date.Date, DateTimeKind.Unspecified), BeijingOffset).UtcDateTime;

    /// <summary>
    /// Shrinks the window and its minimum size to fit the screen's working area. The area is in
    /// physical pixels and is divided by scaling to get device-independent units. For example,
    /// 1920x1080 at 1.5 gives 1280x720, minus 32 gives 1248x688, so the 740 height becomes 688.
    /// </summary>
    private void FitScreen()
    {
        var screen = Screens.ScreenFromWindow(this);
        if (screen is null) return;
        const double verticalMargin = 32;
        var availableWidth = screen.WorkingArea.Width / screen.Scaling - verticalMargin;
        var availableHeight = screen.WorkingArea.Height / screen.Scaling - verticalMargin;
        MinWidth = Math.Min(MinWidth, availableWidth);
        MinHeight = Math.Min(MinHeight, availableHeight);
        Width = Math.Min(Width, availableWidth);
        Height = Math.Min(Height, availableHeight);
    }

    /// <summary>
    /// Brushes are chosen by the actual dark or light variant and applied to the footer and every
    /// registered card.
    /// </summary>
    private void ApplyPalette()
    {
        var dark = ActualThemeVariant == ThemeVariant.Dark;
        IBrush border = Brush.Parse(dark ? "#344256" : "#DFE7F1");
        IBrush blue = Brush.Parse(dark ? "#8AB9F1" : "#2866B1");
        _footer.BorderBrush = border;
        _footer.Background = Brush.Parse(dark ? "#1B2737" : "#F8FAFD");
        foreach (var (card, title) in _cards)
        {
            card.Background = Brush.Parse(dark ? "#1F2B3B" : "#FFFFFF");
            card.BorderBrush = border;
            title.Foreground = blue;
        }
    }

    /// <summary>
    /// Blocks closing from the title bar or system while a save is in flight; the buttons are
    /// already disabled then.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs args)
    {
        if (_saving) args.Cancel = true;
        base.OnClosing(args);
    }
}
