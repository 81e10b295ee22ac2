/*
 * Shows a modal progress window for one running broadcast task, keeping its status line in step
 * with the sender's OverallProgress. Its two buttons forward pause and stop requests to the
 * sender's commands. Any close attempt before Finish is cancelled and turned into a pause request,
 * so the window only goes away once whoever started the run calls Finish.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using SukiUI.Controls;

namespace ZenraTix.TransControls.MassSender;

/// <summary>
/// 执行中显示暂停入口并锁定用户操作的进度窗口。
/// </summary>
public sealed class BroadcastExecutionWindow : SukiWindow
{
    /// <summary>
    /// _finished is set only by Finish and is what lets OnClosing allow the close. _pauseRequested
    /// is shared by the pause button and the close path, so this window runs PauseSendCommand at
    /// most once.
    /// </summary>
    private bool _finished, _pauseRequested;
    private readonly MassSenderViewModel _sender;

    /// <summary>
    /// 初始化 BroadcastExecutionWindow。
    /// </summary>
    /// <param name="sender">MassSenderViewModel：sender。</param>
    /// <param name="taskName">String：task名称。</param>
    public BroadcastExecutionWindow(MassSenderViewModel sender, string taskName)
    {
        _sender = sender;
        Title = "正在执行群发任务"; Width = 520; Height = 360; CanMinimize = false; CanMaximize = false;
        CanResize = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var status = new TextBlock { Text = sender.OverallProgress };
        // The handler stays attached for the sender's lifetime. Any later OverallProgress change
        // overwrites the "saving progress" text set by the pause button.
        sender.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(MassSenderViewModel.OverallProgress))
                status.Text = sender.OverallProgress;
        };
        var pause = new Button { Content = "暂停全部任务", Padding = new Thickness(16, 8) };
        pause.Click += (_, _) =>
        {
            // A repeat click, or a click after a close attempt already asked for a pause, does
            // nothing.
            if (_pauseRequested) return;
            _pauseRequested = true; pause.IsEnabled = false;
            status.Text = "正在保存进度，请稍候…"; sender.PauseSendCommand.Execute(null);
        };
        var cancel = new Button { Content = "中止当前任务", Padding = new Thickness(16, 8) };
        // Stop has no shared flag. Disabling the button is the only thing that keeps
        // StopSendCommand from running twice.
        cancel.Click += (_, _) => { cancel.IsEnabled = false; sender.StopSendCommand.Execute(null); };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center };
        actions.Children.Add(pause); actions.Children.Add(cancel);
        Content = new StackPanel
        {
            Margin = new Thickness(24), Spacing = 16,
            Children =
            {
                new TextBlock { Text = "正在执行群发任务", FontSize = 20, FontWeight = Avalonia.Media.FontWeight.Bold },
                new TextBlock { Text = taskName, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    MaxHeight = 52, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis },
                new TextBlock { Text = "请先暂停全部任务或中止当前任务，再进行其他操作。",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                status,
                actions,
            }
        };
    }

    /// <summary>
    /// 重写 OnClosing。
    /// </summary>
    /// <param name="args">关闭事件参数。</param>
    protected override void OnClosing(WindowClosingEventArgs args)
    {
        // Before Finish, every close is cancelled. The first such attempt also asks the sender to
        // pause, so closing the window pauses the run rather than leaving it running unseen.
        if (!_finished) { args.Cancel = true; if (!_pauseRequested) { _pauseRequested = true;
                    _sender.PauseSendCommand.Execute(null); } }
        base.OnClosing(args);
    }
    /// <summary>
    /// The flag must be set before Close, otherwise OnClosing would cancel this close too.
    /// </summary>
    public void Finish() { _finished = true; Close(); }
}
