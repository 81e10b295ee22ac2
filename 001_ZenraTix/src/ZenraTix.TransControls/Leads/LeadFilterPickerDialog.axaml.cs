using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SukiUI.Controls;
namespace ZenraTix.TransControls.Leads {
    public sealed record LeadFilterChoice(string Id, string Label);
    public sealed class LeadFilterPickerDialog : SukiWindow {
        private readonly System.Collections.Generic.HashSet<string> _selected;
        private readonly System.Collections.Generic.List<
            (LeadFilterChoice Choice, CheckBox CheckBox, Border Row)> _rows;
        private readonly TextBlock _count;
        private readonly Border _footer;
        public System.Collections.Generic.IReadOnlyList<string> SelectedIds {
            get; private set;
        }
        private void UpdateCount() {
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
        private void AppendVisibleChoices(object sender, RoutedEventArgs e) {
            _rows.Where(item => item.Row.IsVisible).ToList()
                .ForEach(item => item.CheckBox.IsChecked = true);
        }
        private void ClearAppendChoices(object sender, RoutedEventArgs e) {
            _rows.ForEach(item => item.CheckBox.IsChecked = false);
        }
        private void Cancel(object sender, RoutedEventArgs e) => Close(false);
        private void Confirm(object sender, RoutedEventArgs e) {
            SelectedIds = _selected.OrderBy(id => id, System.StringComparer.Ordinal)
                .ToArray();
            Close(true);
        }
        private void OnOpened(object sender, System.EventArgs e) => Palette();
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
