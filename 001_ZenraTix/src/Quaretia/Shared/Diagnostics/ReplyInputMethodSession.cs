using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;

namespace Quaretia.Shared.Diagnostics;

/// <summary>
/// 跟踪回复输入框的输入法组字状态：组字期间以及刚上屏的 Enter 不触发发送，程序也不改写输入框内容。
/// </summary>
public sealed class ReplyInputMethodSession
{
    private static readonly TimeSpan CommitGuard = TimeSpan.FromMilliseconds(150);
    private readonly Action<string> _log;
    private TextPresenter? _presenter;
    private bool _composing;
    private DateTime _compositionEndedUtc = DateTime.MinValue;

    public ReplyInputMethodSession(TextBox textBox, Action<string> log)
    {
        _log = log;
        textBox.TemplateApplied += (_, e) => AttachPresenter(e.NameScope.Find<TextPresenter>("PART_TextPresenter"));
    }

    /// <summary>正在组字时，程序不应替换输入框文本。</summary>
    public bool ShouldDeferProgrammaticEdits => _composing;

    /// <summary>组字中或刚结束组字时的 Enter 属于输入法，不是发送。</summary>
    public bool BlocksEnter => _composing || DateTime.UtcNow - _compositionEndedUtc < CommitGuard;

    public void RecordEnter(string outcome)
    {
        if (outcome is "ime" or "command-busy")
            _log($"[ReplyInput] Enter handled as {outcome}");
    }

    private void AttachPresenter(TextPresenter? presenter)
    {
        if (_presenter is not null) _presenter.PropertyChanged -= OnPresenterPropertyChanged;
        _presenter = presenter;
        if (_presenter is not null) _presenter.PropertyChanged += OnPresenterPropertyChanged;
    }

    private void OnPresenterPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != TextPresenter.PreeditTextProperty) return;
        var composing = !string.IsNullOrEmpty(e.NewValue as string);
        if (_composing && !composing) _compositionEndedUtc = DateTime.UtcNow;
        _composing = composing;
    }
}
