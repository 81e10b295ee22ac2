/*
 * Builds a dialog listing resumable unfinished tasks as unchecked checkboxes and, after it closes,
 * exposes the chosen task IDs through SelectedTaskIds. Only the resume button fills that
 * collection. The pause-all button or closing the window leaves it empty, so no task counts as
 * chosen.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SukiUI.Controls;
using Quaretia.Shared.Data;

namespace ZenraTix.TransControls.MassSender;

/// <summary>
/// 启动时显示未完成群发任务的确认窗口。
/// </summary>
public sealed class BroadcastStartupWindow : SukiWindow
{
    /// <summary>
    /// Each checkbox is paired with its task ID, in the order the filtered tasks were given, so the
    /// selection can be read back when resume is clicked.
    /// </summary>
    private readonly List<(long TaskId, CheckBox Check)> _choices = new();

    /// <summary>
    /// 获取用户确认继续执行的任务 ID。
    /// </summary>
    public IReadOnlyCollection<long> SelectedTaskIds { get; private set; } = Array.Empty<long>();

    /// <summary>
    /// 初始化 BroadcastStartupWindow。
    /// </summary>
    /// <param name="tasks">待确认的未完成任务。</param>
    public BroadcastStartupWindow(IReadOnlyList<MassBroadcastTaskInfo> tasks)
    {
        Title = "确认群发任务"; Width = 760; Height = 500; CanResize = true;
        CanMinimize = false; CanMaximize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var list = new StackPanel { Spacing = 8 };
        // Tasks whose CanResume is false are never listed, so they can never be selected.
        foreach (var task in tasks.Where(task => task.CanResume))
        {
            var check = new CheckBox { IsChecked = false, Content = $"{task.TaskName}  |  {task.WindowTitle}  |  {task.PlannedStartAt:yyyy-MM-dd HH:mm:ss}  |  {task.PlannedRecipientCount} 人",
                Margin = new Thickness(6) };
            _choices.Add((task.TaskId, check)); list.Children.Add(check);
        }
        var all = new Button { Content = "全选", Padding = new Thickness(12, 6) };
        all.Click += (_, _) => _choices.ForEach(item => item.Check.IsChecked = true);
        var resume = new Button { Content = "执行所选任务", Padding = new Thickness(16, 8) };
        resume.Click += (_, _) =>
        {
            // IsChecked is a nullable bool, so only an explicit true counts. The result is copied
            // to an array when the button is clicked.
            SelectedTaskIds = _choices.Where(item => item.Check.IsChecked == true)
                .Select(item => item.TaskId).ToArray();
            Close();
        };
        var pause = new Button { Content = "全部暂停", Padding = new Thickness(16, 8) };
        // Closes without touching SelectedTaskIds, which keeps its empty default.
        pause.Click += (_, _) => Close();
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(all); actions.Children.Add(pause); actions.Children.Add(resume);
        var root = new Grid { Margin = new Thickness(18), RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        root.Children.Add(new TextBlock { Text = "发现尚未完成的群发任务，请选择本次要继续的任务。\n到期任务将立即执行，后续任务按计划执行；未选择的任务保持暂停。",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        var scroll = new ScrollViewer { Content = list }; Grid.SetRow(scroll, 1); root.Children.Add(scroll);
        Grid.SetRow(actions, 2); root.Children.Add(actions);
        Content = root;
        // The fit runs once the window is open. When there is no window owner, the dialog itself
        // is passed in its place.
        Opened += (_, _) => BroadcastTaskEditorDialog.FitToWorkingArea(this,
            Owner as Avalonia.Controls.Window ?? this);
    }
}
