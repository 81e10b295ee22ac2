/*
 * Shows a resizable window for choosing accounts from a candidate list, one checkbox row per
 * distinct user ID, and returns the chosen IDs when confirmed. The constructor builds every row
 * and wires all handlers. Each checkbox change goes through the shared `_selected` set, which the
 * count label, select-all, clear and confirm all read or change. The search box only hides or
 * shows rows, so a hidden row keeps its checked state. Confirming copies the set, sorted by
 * ordinal comparison, into `SelectedUserIds`; cancelling leaves it empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using SukiUI.Controls;
using Quaretia.Shared.Leads;

namespace ZenraTix.TransControls.Leads;

/// <summary>Dedicated selection dialog for large child-account lists.</summary>
public sealed class LeadActivityMemberPickerDialog : SukiWindow
{
    /// <summary>
    /// Live set of checked user IDs, seeded from the caller's IDs and changed only by the checkbox
    /// handlers.
    /// </summary>
    readonly HashSet<string> _selected;
    readonly TextBlock _count;
    readonly TextBlock _empty;
    readonly Border _footer;
    /// <summary>
    /// One entry per displayed row, kept so filtering, bulk actions and theming can reach each
    /// member's checkbox and border.
    /// </summary>
    readonly List<(LeadMember Member, CheckBox Choice, Border Row)> _rows = [];

    /// <summary>User IDs confirmed by the operator; empty when cancelled.</summary>
    public IReadOnlyList<string> SelectedUserIds { get; private set; } = [];

    /// <summary>Creates a picker for the given account candidates.</summary>
    public LeadActivityMemberPickerDialog(IReadOnlyList<LeadMember> members, IEnumerable<string> selectedUserIds)
    {
        Name = "LeadActivityMemberPickerDialog"; Title = "选择参与投流的子账号"; Width = 560; Height = 520;
        MinWidth = 420; MinHeight = 360; CanMinimize = false; CanMaximize = false; CanResize = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _selected = selectedUserIds.ToHashSet(StringComparer.Ordinal);
        var search = new TextBox { Name = "LeadActivityMemberSearch", Watermark = "搜索子账号或姓名" };
        _count = new TextBlock { Name = "LeadActivitySelectedCount", VerticalAlignment = VerticalAlignment.Center, FontSize = 12, Opacity = .75 };
        var selectAll = new Button { Name = "LeadActivityMemberSelectAll", Content = "全选当前结果", Padding = new Thickness(12, 6) };
        var clear = new Button { Name = "LeadActivityMemberClear", Content = "清空选择", Padding = new Thickness(12, 6) };
        var summary = new WrapPanel { Orientation = Orientation.Horizontal, Children = { selectAll, new Border { Width = 8 }, clear, new Border { Width = 14 }, _count } };
        var list = new StackPanel { Spacing = 6 };
        // Drops duplicate user IDs, keeping the first member of each; for example, two entries
        // with ID "a" give one row.
        var available = members.GroupBy(member => member.UserId, StringComparer.Ordinal).Select(group => group.First()).ToList();
        // Adds a placeholder row for each preselected ID missing from the candidates, so every ID
        // in `_selected` has a checkbox and can be cleared or kept.
        foreach (var userId in _selected.Where(id => available.All(member => member.UserId != id)).ToArray()) available.Add(new LeadMember { UserId = userId, Name = "已不可用的子账号" });
        foreach (var member in available)
        {
            var choice = new CheckBox { Name = "LeadActivityMemberChoice", IsChecked = _selected.Contains(member.UserId), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Content = new TextBlock { Text = string.IsNullOrWhiteSpace(member.Name) ? "未命名子账号" : member.Name, FontWeight = FontWeight.Medium, TextWrapping = TextWrapping.Wrap } };
            var row = new Border { Padding = new Thickness(12, 9), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Child = choice };
            _rows.Add((member, choice, row));
            // Keeps `_selected` in step with the box, so the bulk buttons only need to set
            // `IsChecked`.
            choice.IsCheckedChanged += (_, _) => { if (choice.IsChecked == true) _selected.Add(member.UserId); else _selected.Remove(member.UserId); UpdateCount(); };
            list.Children.Add(row);
        }
        _empty = new TextBlock { Name = "LeadActivityMemberEmpty", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 18) };
        list.Children.Add(_empty);

        void RefreshRows()
        {
            // An empty or blank query matches every name, because `Contains` with an empty string
            // is true.
            var query = search.Text?.Trim() ?? string.Empty;
            foreach (var row in _rows) row.Row.IsVisible = row.Member.Name.Contains(query, StringComparison.OrdinalIgnoreCase);
            var anyVisible = _rows.Any(row => row.Row.IsVisible);
            _empty.IsVisible = !anyVisible;
            // Separates "no candidates at all" from "nothing matches the query".
            _empty.Text = _rows.Count == 0 ? "当前没有可选择的子账号。" : "没有找到匹配的子账号。";
            selectAll.IsEnabled = anyVisible;
        }

        search.TextChanged += (_, _) => RefreshRows();
        // Checks only the rows that pass the current filter; the checkbox handler adds their IDs
        // to the set.
        selectAll.Click += (_, _) => _rows.Where(row => row.Row.IsVisible).ToList().ForEach(row => row.Choice.IsChecked = true);
        // Unchecks hidden rows too, which empties the whole set.
        clear.Click += (_, _) => _rows.ForEach(row => row.Choice.IsChecked = false);
        var confirm = new Button { Name = "LeadActivityMemberConfirm", Content = "确认选择", Padding = new Thickness(18, 9) };
        confirm.Classes.Add("Information");
        // Snapshots the selection in ordinal order before closing with a true result.
        confirm.Click += (_, _) => { SelectedUserIds = _selected.OrderBy(id => id, StringComparer.Ordinal).ToArray(); Close(true); };
        var cancel = new Button { Content = "取消", Padding = new Thickness(18, 9) };
        cancel.Click += (_, _) => Close(false);
        _footer = new Border { Padding = new Thickness(0, 14, 0, 0), BorderThickness = new Thickness(0, 1, 0, 0), Child = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10, Children = { cancel, confirm } } };
        Grid.SetRow(summary, 1);
        Grid.SetRow(_footer, 3);
        Content = new Grid { Margin = new Thickness(20), RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"), RowSpacing = 12, Children =
        {
            search, summary, new ScrollViewer { [Grid.RowProperty] = 2, Content = list, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto }, _footer
        } };
        ActualThemeVariantChanged += (_, _) => Palette();
        Opened += (_, _) =>
        {
            // Shrinks the window to fit the screen in device-independent units, less 32 per side;
            // for example, a 1920-pixel work area at scale 1.5 gives 1248, so a 560 width stays.
            var screen = Screens.ScreenFromWindow(this);
            if (screen is null) return;
            var maxWidth = screen.WorkingArea.Width / screen.Scaling - 32;
            var maxHeight = screen.WorkingArea.Height / screen.Scaling - 32;
            MinWidth = System.Math.Min(MinWidth, maxWidth);
            MinHeight = System.Math.Min(MinHeight, maxHeight);
            Width = System.Math.Min(Width, maxWidth);
            Height = System.Math.Min(Height, maxHeight);
        };
        // Sets the first visibility, count and colors, since the handlers only run on later
        // changes.
        RefreshRows(); UpdateCount(); Palette();
    }

    void UpdateCount() => _count.Text = $"已选择 {_selected.Count} 个子账号";

    /// <summary>
    /// Chooses brushes from the current theme; it also runs on each theme change so rows and the
    /// footer follow light or dark mode.
    /// </summary>
    void Palette()
    {
        var dark = ActualThemeVariant == ThemeVariant.Dark;
        var border = Brush.Parse(dark ? "#344256" : "#DFE7F1");
        _footer.BorderBrush = border;
        foreach (var row in _rows)
        {
            row.Row.Background = Brush.Parse(dark ? "#1F2B3B" : "#F8FAFD");
            row.Row.BorderBrush = border;
        }
    }
}
