/*
 * A modal multi-select picker with one checkbox row for each distinct choice id. Checkbox events
 * keep a shared ordinal set of selected ids up to date, and a search box hides rows whose labels
 * don't match. Confirm stores the sorted ids and closes with true. Selected ids that are missing
 * from the choices get placeholder rows, so they can still be unchecked. Colours are applied at
 * construction, on open and on theme change, and on open the window is also shrunk to fit the
 * screen.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SukiUI.Controls;
namespace ZenraTix.TransControls.Leads {
    public sealed record LeadFilterChoice(string Id, string Label);
    public sealed class LeadFilterPickerDialog : SukiWindow {
        /// <summary>
        /// Live set of checked ids, compared ordinally and changed only through the checkbox
        /// handlers; an empty set is shown by UpdateCount as the "all" text.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _selected;
        /// <summary>
        /// Pairs each rendered choice with its checkbox and row border, so search, the bulk buttons
        /// and Palette can reach them.
        /// </summary>
        private readonly System.Collections.Generic.List<
            (LeadFilterChoice Choice, CheckBox CheckBox, Border Row)> _rows;
        private readonly TextBlock _count;
        private readonly Border _footer;
        /// <summary>
        /// Holds the empty array set in the constructor unless Confirm runs, so a cancelled dialog
        /// reports nothing.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<string> SelectedIds {
            get; private set;
        }
        public LeadFilterPickerDialog(string title, string searchPlaceholder,
            System.Collections.Generic.IReadOnlyList<LeadFilterChoice> choices,
            System.Collections.Generic.IEnumerable<string> selected) {
            Name = "LeadFilterPickerDialog"; Title = title; Width = 560; Height = 520;
            MinWidth = 420; MinHeight = 360; CanMinimize = false; CanMaximize = false; CanResize = true;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SelectedIds = [];
            // Duplicate incoming ids collapse into one entry here.
            _selected = selected.ToHashSet(System.StringComparer.Ordinal);
            _rows = [];
            var search = new TextBox { Name = "LeadFilterSearch", PlaceholderText = searchPlaceholder };
            _count = new TextBlock { Name = "LeadFilterSelectedCount", VerticalAlignment = VerticalAlignment.Center, FontSize = 12, Opacity = .75 };
            var selectAll = new Button { Name = "LeadFilterSelectAll", Content = "全选当前结果", Padding = new Avalonia.Thickness(12, 6) };
            var clear = new Button { Name = "LeadFilterClear", Content = "清空选择", Padding = new Avalonia.Thickness(12, 6) };
            var summary = new WrapPanel { Orientation = Orientation.Horizontal, Children = { selectAll, new Border { Width = 8 }, clear, new Border { Width = 14 }, _count } };
            var list = new StackPanel { Spacing = 6 };
            // Keeps only the first choice for each id, so ("a","X") and ("a","Y") give a single
            // row labelled "X".
            var available = choices.GroupBy(choice => choice.Id, System.StringComparer.Ordinal).Select(group => group.First()).ToList();
            // ToArray takes a snapshot before available grows. Each selected id absent from the
            // choices gets a placeholder row, so it stays visible and can be removed.
            foreach (var id in _selected.Where(id => available.All(choice => choice.Id != id)).ToArray()) available.Add(new LeadFilterChoice(id, "已不可用的选项"));
            foreach (var choice in available) {
                var check = new CheckBox { Name = "LeadFilterChoice", IsChecked = _selected.Contains(choice.Id), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Content = new TextBlock { Text = choice.Label, FontWeight = FontWeight.Medium, TextWrapping = TextWrapping.Wrap } };
                var row = new Border { Padding = new Avalonia.Thickness(12, 9), BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(6), Child = check };
                _rows.Add((choice, check, row));
                // Also fires when the bulk buttons set IsChecked, which keeps _selected and the
                // count in sync for those too.
                check.IsCheckedChanged += (_, _) => { if (check.IsChecked == true) _selected.Add(choice.Id); else _selected.Remove(choice.Id); UpdateCount(); };
                list.Children.Add(row);
            }
            var empty = new TextBlock { Name = "LeadFilterEmpty", TextWrapping = TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 18) };
            list.Children.Add(empty);
            // Matching is a case-insensitive substring test on the label, and an empty query
            // matches every row. The empty text tells "no rows at all" apart from "no matches",
            // and select-all is disabled while nothing is visible.
            void RefreshRows() {
                var query = search.Text?.Trim() ?? string.Empty;
                foreach (var item in _rows) item.Row.IsVisible = item.Choice.Label.Contains(query, System.StringComparison.OrdinalIgnoreCase);
                var anyVisible = _rows.Any(item => item.Row.IsVisible);
                empty.IsVisible = !anyVisible;
                empty.Text = _rows.Count == 0 ? "当前没有可选择的项目。" : "没有找到匹配的项目。";
                selectAll.IsEnabled = anyVisible;
            }
            search.TextChanged += (_, _) => RefreshRows();
            selectAll.Click += AppendVisibleChoices;
            clear.Click += ClearAppendChoices;
            var confirm = new Button { Name = "LeadFilterConfirm", Content = "确认选择", Padding = new Avalonia.Thickness(18, 9) };
            confirm.Classes.Add("Information");
            confirm.Click += Confirm;
            var cancel = new Button { Content = "取消", Padding = new Avalonia.Thickness(18, 9) };
            cancel.Click += Cancel;
            _footer = new Border { Padding = new Avalonia.Thickness(0, 14, 0, 0), BorderThickness = new Avalonia.Thickness(0, 1, 0, 0), Child = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10, Children = { cancel, confirm } } };
            Grid.SetRow(summary, 1);
            Grid.SetRow(_footer, 3);
            // Rows are search (0), the button/count summary (1), the scrolling list taking the
            // spare height (2) and the footer (3).
            Content = new Grid { Margin = new Avalonia.Thickness(20), RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"), RowSpacing = 12, Children =
            {
                search, summary, new ScrollViewer { [Grid.RowProperty] = 2, Content = list, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto }, _footer
            } };
            ActualThemeVariantChanged += (_, _) => Palette();
            Opened += OnOpened;
            Opened += OnOpenedFit;
            // Sets the empty text, the select-all state, the count and the colours once before any
            // search text or theme event has fired.
            RefreshRows(); UpdateCount(); Palette();
        }
        private void UpdateCount() {
            // For example, three checked ids give "已选：3 项".
            _count.Text = _selected.Count == 0 ? "已选：全部" :
                $"已选：{_selected.Count} 项";
        }
        private void Palette() {
            var dark = ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
            var line = Brush.Parse(dark ? "#344256" : "#DFE7F1");
            _footer.BorderBrush = line;
            foreach (var item in _rows) {
                item.Row.BorderBrush = line;
                item.Row.Background = Brush.Parse(dark ? "#1F2B3B" : "#F8FAFD");
            }
        }
        /// <summary>
        /// Checks only the rows matching the current search; hidden selections are left as they
        /// are.
        /// </summary>
        private void AppendVisibleChoices(object sender, RoutedEventArgs e) {
            _rows.Where(item => item.Row.IsVisible).ToList()
                .ForEach(item => item.CheckBox.IsChecked = true);
        }
        private void ClearAppendChoices(object sender, RoutedEventArgs e) {
            // Unchecks hidden rows too, and each change runs the row handler, so _selected ends up
            // empty.
            _rows.ForEach(item => item.CheckBox.IsChecked = false);
        }
        private void Cancel(object sender, RoutedEventArgs e) => Close(false);
        private void Confirm(object sender, RoutedEventArgs e) {
            // Ordinal sorting makes the result independent of click order.
            SelectedIds = _selected.OrderBy(id => id, System.StringComparer.Ordinal)
                .ToArray();
            Close(true);
        }
        private void OnOpened(object sender, System.EventArgs e) => Palette();
        /// <summary>
        /// Dividing the working area by the scaling converts it to logical units, less a 32 margin,
        /// with floors of 300 and 260. At 1280×720 and scaling 1.5 the limits are about 821×448, so
        /// Height drops from 520 to 448. The minimums are lowered first, so the smaller size isn't
        /// held up by them.
        /// </summary>
        private void OnOpenedFit(object sender, System.EventArgs e) {
            var screen = Screens.ScreenFromWindow(this);
            if (screen is null) return;
            var maxWidth = System.Math.Max(300, screen.WorkingArea.Width / screen.Scaling - 32);
            var maxHeight = System.Math.Max(260, screen.WorkingArea.Height / screen.Scaling - 32);
            MinWidth = System.Math.Min(MinWidth, maxWidth);
            MinHeight = System.Math.Min(MinHeight, maxHeight);
            Width = System.Math.Min(Width, maxWidth);
            Height = System.Math.Min(Height, maxHeight);
        }
    }
}
