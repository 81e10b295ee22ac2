/*
 * Runs the chat view's quick-reply assistant: it opens and closes the reply panel, keeps a
 * separate draft for each user and reply target, turns a trailing "/token" in the input into a
 * suggestion list or a direct replacement, gathers recent incoming messages for smart-reply
 * matching, and switches per-session auto-reply on and off. The shared _replyControlRevision
 * counter links these parts. Each takeover bumps it, and async work that captured an older value
 * drops its result. Slash matching is cancelled through _slashMatchCts and checked again on the UI
 * thread before it changes the draft. Binding a target saves the old draft before it restores the
 * one stored for the new user and target pair.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using SukiUI.Toasts;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Input;
using Quaretia.Shared.QuickReplies;
using ZenraTix.Models;
using ZenraTix.Models.Trans;
using ZenraTix.Models.QuickReplies;
using ZenraTix.ViewModels;

namespace ZenraTix.TransControls.Chat;

public partial class ChatViewModel : ViewModelBase
{
    /// <summary>
    /// Derives the send icon and tooltip from IsReplyPanelOpen, then raises ReplyPanelButtonText so
    /// bindings read it again.
    /// </summary>
    private void UpdateReplyPanelPresentation()
    {
        PopupSendKind = IsReplyPanelOpen ? MaterialIconKind.ContentCopy : MaterialIconKind.ChatProcessing;
        OutSendToolTip = IsReplyPanelOpen ? "点此关闭快捷回复功能" : "点此展开快捷回复功能";
        OnPropertyChanged(nameof(ReplyPanelButtonText));
    }

    /// <summary>
    /// Stores the flag in the shared GlobalState first and then syncs local panel state from it, so
    /// both agree.
    /// </summary>
    private void SetReplyPanelOpen(bool value)
    {
        GlobalState.IsChatBottomOpen = value;
        SyncReplyPanelState();
    }

    /// <summary>
    /// Records the user and target next to the text and language, so the language tag describes
    /// this exact draft. _settingReplyDraft marks the write as programmatic, and the finally resets
    /// it even if setting OutSendMessage throws.
    /// </summary>
    private void SetReplyDraft(string text, string language = "", bool moveCaretToEnd = false)
    {
        _settingReplyDraft = true;
        try
        {
            OutSendMessage = text;
            _replyDraftLanguageText = text;
            _replyDraftLanguage = language;
            _replyDraftLanguageUserId = QuickReplyLibrary.UserId;
            _replyDraftLanguageTarget = _replyBoundTarget;
        }
        finally
        {
            _settingReplyDraft = false;
        }
        OnPropertyChanged(nameof(ReplyDraftLanguage));
        // Caret placement is optional because restored drafts are set silently, while picked
        // replies move focus to the end.
        if (moveCaretToEnd)
            _currView.FocusReplyInput(true, text);
    }

    [RelayCommand]
    public void DismissReplySuggestions()
    {
        // Cancelling the token makes any pending MatchSlashShortcutAsync fail
        // IsSlashRequestCurrent, so it cannot repopulate the list.
        _slashMatchCts?.Cancel();
        DismissSlashNoMatchToast();
        _showingSlashSuggestions = false;
        ClearReplyCandidates();
    }

    private void ShowSlashNoMatchToast()
    {
        // Only one no-match toast exists at a time. It closes by click or after 3 seconds, and the
        // stored reference lets DismissSlashNoMatchToast close it early.
        if (_slashNoMatchToast is not null) return;
        _slashNoMatchToast = FluentSukiToastBuilder.ByClicking(
                FluentSukiToastBuilder.Dismiss(
                    FluentSukiToastBuilder.After(
                        FluentSukiToastBuilder.Dismiss(
                            FluentSukiToastBuilder.WithContent(
                                FluentSukiToastBuilder.WithTitle(FluentSukiToastBuilder.CreateToast(ToastManager), "快捷话术"),
                                "未匹配到相关内容。")),
                        TimeSpan.FromSeconds(3), true)))
            .Queue();
    }

    private void DismissSlashNoMatchToast()
    {
        // The field is cleared before dismissal, so a later show builds a fresh toast. Dismissal
        // is skipped when the manager has already closed it, for example after the timeout.
        var toast = _slashNoMatchToast;
        _slashNoMatchToast = null;
        if (toast is not null && !ToastManager.IsDismissed(toast)) ToastManager.Dismiss(toast);
    }

    private void ResetReplySuggestionContext()
    {
        // Also drops the smart-reply message window and its seen ids, so matching starts over for
        // the next conversation.
        DismissReplySuggestions();
        _smartIncomingMessages.Clear();
        _smartIncomingMessageIds.Clear();
        _manualReplyDraft = false;
    }

    private void ClearReplyCandidates()
    {
        ReplyCandidates.Clear();
        ReplySuggestionItems.Clear();
        _selectedReplySuggestion = null;
        OnPropertyChanged(nameof(SelectedReplySuggestion));
        OnPropertyChanged(nameof(ReplySuggestionTitle));
        OnPropertyChanged(nameof(HasReplyCandidates));
    }

    /// <summary>
    /// Shows at most 8 replies, numbered from 1. For example, 10 replies give items 1 to 8 and the
    /// last two are dropped. Any earlier selection is cleared.
    /// </summary>
    private void SetReplyCandidates(IEnumerable<LocalQuickReply> replies)
    {
        ReplyCandidates.Clear();
        ReplySuggestionItems.Clear();
        var index = 0;
        foreach (var reply in replies.Take(8))
        {
            ReplyCandidates.Add(reply);
            ReplySuggestionItems.Add(new ReplySuggestionItem(++index, reply));
        }
        _selectedReplySuggestion = null;
        OnPropertyChanged(nameof(SelectedReplySuggestion));
        OnPropertyChanged(nameof(ReplySuggestionTitle));
        OnPropertyChanged(nameof(HasReplyCandidates));
    }

    private static bool IsShortAcknowledgement(string text)
    {
        // Keeps only letters and digits and uppercases them before the exact comparison. For
        // example, "Thank you!" becomes "THANKYOU" and matches, while "ok then" becomes "OKTHEN"
        // and does not.
        var compact = new string((text ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        return compact is "OK" or "YES" or "YEP" or "NOTED" or "THANKS" or "THANKYOU" or "THX" or "OKAY" or "YEAH" or "好的" or "收到" or "谢谢" or "嗯" or "好" or "嗯嗯" or "恩" or "谢谢你";
    }

    /// <summary>
    /// Adds a message to the rolling window unless it is an acknowledgement or its id was already
    /// seen. Blank ids are never deduplicated. The return value is always the joined window, even
    /// when nothing was added.
    /// </summary>
    private string AddSmartIncomingMessage(string messageId, string text)
    {
        if (!IsShortAcknowledgement(text) &&
            (string.IsNullOrWhiteSpace(messageId) || _smartIncomingMessageIds.Add(messageId)))
        {
            string language;
            // If language detection throws, the message is kept with an empty language and lands
            // in the empty-language group during matching.
            try { language = new LangIdHelper().detect(text); }
            catch { language = string.Empty; }

            _smartIncomingMessages.Add((text.Trim(), language));
            // The window holds the 8 newest messages. The id set is wiped all at once after it
            // passes 128, which bounds its size but forgets older ids.
            while (_smartIncomingMessages.Count > 8)
                _smartIncomingMessages.RemoveAt(0);
            if (_smartIncomingMessageIds.Count > 128)
                _smartIncomingMessageIds.Clear();
        }

        return string.Join("\n", _smartIncomingMessages.Select(x => x.Text));
    }

    private IReadOnlyList<ReplyRuleMatch> MatchSmartReplyRound(IEnumerable<LocalQuickReply> library, IEnumerable<LocalReplyRule> rules, string platform)
    {
        // Unsupported platforms get no suggestions at all.
        if (!SupportsRuntimeSmartReplyPlatform(platform)) return [];

        var replies = library.ToList();
        var triggerRules = rules.ToList();
        // Each language group is matched on its own with that group's language, so mixed-language
        // history does not blend into one query. Results are ranked by ratio, count, rule
        // priority, reply priority and then rule key. DistinctBy keeps the best-ranked match for
        // each reply.
        return _smartIncomingMessages.GroupBy(x => x.Language, StringComparer.OrdinalIgnoreCase)
            .SelectMany(group => LocalReplyMatcher.Match(replies, triggerRules, platform,
                string.Join("\n", group.Select(x => x.Text)), group.Key))
            .OrderByDescending(x => x.MatchRatio)
            .ThenByDescending(x => x.MatchCount)
            .ThenByDescending(x => x.Rule.Priority)
            .ThenByDescending(x => x.Reply.Priority)
            .ThenBy(x => x.Rule.Key, StringComparer.Ordinal)
            .DistinctBy(x => x.Reply.Key)
            .ToList();
    }

    /// <summary>
    /// Finds a final "/token" after trailing whitespace is trimmed. In "hi /thx  ", end stops after
    /// "thx", the slash is at 3 with a space before it, so start=3 and token="thx". "a/b" fails
    /// because no whitespace precedes the slash, and "hi /" fails because the slash is the last
    /// non-space character.
    /// </summary>
    private static bool TryGetSlashToken(string text, out int start, out string token)
    {
        start = -1;
        token = string.Empty;
        if (string.IsNullOrWhiteSpace(text)) return false;

        var end = text.Length;
        while (end > 0 && char.IsWhiteSpace(text[end - 1]))
            end--;
        var slash = text.LastIndexOf('/');
        if (slash < 0 || slash == end - 1)
            return false;
        if (slash > 0 && !char.IsWhiteSpace(text[slash - 1]))
            return false;
        var candidate = text[(slash + 1)..end];
        // The token may contain only letters, digits, '_' and '-'.
        if (candidate.Any(char.IsWhiteSpace) || candidate.Any(ch => !char.IsLetterOrDigit(ch) && ch != '_' && ch != '-'))
            return false;
        start = slash;
        token = candidate;
        return true;
    }

    private static string ReplyShortcut(LocalQuickReply reply)
    {
        // Uses the shortcut when it is set and falls back to the code, with leading slashes
        // removed in both cases.
        return !string.IsNullOrWhiteSpace(reply.Shortcut) ? reply.Shortcut.Trim().TrimStart('/') : reply.Code.Trim().TrimStart('/');
    }

    private void ScheduleSlashShortcut(string text)
    {
        // Any earlier pending match is cancelled before this input is judged.
        _slashMatchCts?.Cancel();
        if (!TryGetSlashToken(text, out var start, out var token))
        {
            _showingSlashSuggestions = false;
            // With smart reply on, the existing smart suggestions stay, and only
            // HasReplyCandidates is raised again.
            if (!IsSmartReplyEnabled) ClearReplyCandidates();
            else OnPropertyChanged(nameof(HasReplyCandidates));
            return;
        }
        _showingSlashSuggestions = true;
        _manualReplyDraft = false;
        var cancellation = new CancellationTokenSource();
        _slashMatchCts = cancellation;
        // Fire-and-forget. The captured user, target, revision and page id let the delayed result
        // check that nothing has changed since typing.
        _ = MatchSlashShortcutAsync(text, start, token, QuickReplyLibrary.UserId, _replyBoundTarget, _replyControlRevision, getPageId(), cancellation.Token);
    }

    /// <summary>
    /// A result applies only if it was not cancelled, the same user, target, revision and page are
    /// still current, the input text is unchanged, and the panel is open and focused with no IME
    /// composition in progress.
    /// </summary>
    private bool IsSlashRequestCurrent(string source, string userId, ReplyTarget? target,
        int revision, string pageId, CancellationToken cancellationToken) =>
        !cancellationToken.IsCancellationRequested && userId == QuickReplyLibrary.UserId &&
        target == _replyBoundTarget && revision == _replyControlRevision &&
        OutSendMessage == source && getPageId() == pageId && IsReplyPanelOpen &&
        CanPresentReplySuggestions && IsReplyInputFocused && !IsReplyInputComposing;

    private async Task MatchSlashShortcutAsync(string source, int start, string token, string userId,
        ReplyTarget? target, int revision, string pageId, CancellationToken cancellationToken)
    {
        try
        {
            // The 500 ms delay is the debounce. A keystroke in this window cancels the token and
            // ends the task through OperationCanceledException.
            await Task.Delay(500, cancellationToken);
            var preferredLanguage = string.IsNullOrWhiteSpace(ReplyLanguageFilter) ? getTargetLang() : ReplyLanguageFilter;
            // The library query and matching run on the thread pool, and only applying the result
            // goes back to the UI thread.
            var match = await Task.Run(() => LocalReplyMatcher.MatchSlash(QuickReplyLibrary.Open().List(userId), token, preferredLanguage), cancellationToken);
            var rows = match.Replies;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (!IsSlashRequestCurrent(source, userId, target, revision, pageId, cancellationToken)) return;
                SetReplyCandidates(rows);
                if (rows.Count == 0)
                {
                    ReplyAssistantStatus = "未匹配到相关内容。";
                    ShowSlashNoMatchToast();
                }
            });
            // Auto-replacement happens only when exactly one reply matched. With zero or several
            // matches, the list is left for the user.
            if (rows.Count != 1)
            {
                return;
            }

            // Preserve a quick Backspace/edit: the shortcut is replaced only
            // after the typed token remains unchanged through this pause.
            await Task.Delay(250, cancellationToken);
            // A bound request is abandoned if the open chat no longer matches its platform, self
            // key and peer key.
            if (target is not null && (await GetReplyTargetAsync())?.Matches(target.Platform, target.SelfKey, target.PeerKey) != true)
                return;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (!IsSlashRequestCurrent(source, userId, target, revision, pageId, cancellationToken)) return;
                // Keeps the text before the slash and swaps the token for the reply. For "hello
                // /thx" with the single match "Thanks!", the draft becomes "hello Thanks!".
                SetReplyDraft(source[..start] + rows[0].Text, rows[0].Language, true);
                _manualReplyDraft = true;
                _showingSlashSuggestions = false;
                ClearReplyCandidates();
                ReplyAssistantStatus = "已替换快捷回复草稿 · 请确认后发送";
            });
        }
        catch (OperationCanceledException) { }
        catch { }
    }

    [RelayCommand]
    private void ToggleReplyPanel() =>
        SetReplyPanelOpen(!GlobalState.IsChatBottomOpen);

    [RelayCommand]
    private void TakeOverReply()
    {
        // Bumping the revision invalidates every in-flight slash match, refresh or auto-reply
        // enable that captured the old value.
        Interlocked.Increment(ref _replyControlRevision);
        IsSessionAutoReply = false;
        _autoReplyTarget = null;
        ReplyAssistantStatus = "人工接管 · 本会话自动回复已暂停";
    }

    [RelayCommand]
    private async Task ToggleSessionAutoReply()
    {
        if (IsSessionAutoReply)
        {
            TakeOverReply();
            return;
        }
        if (IsLineCommentPlatform || !IsCurrentSmartReplyPlatform)
        {
            ReplyAssistantStatus = "当前会话支持智能回复建议；自动发送仅支持 WhatsApp 和 Telegram。";
            return;
        }
        if (IsFastReplySending)
        {
            ReplyAssistantStatus = "请等待当前发送结果后再开启自动回复。";
            return;
        }
        // If anything bumps the revision while the target is fetched, such as a takeover or native
        // input, the enable is dropped.
        var startRevision = _replyControlRevision;
        var target = await GetReplyTargetAsync();
        if (startRevision != _replyControlRevision)
            return;
        if (target is null || target.IsGroup || !SupportsSessionAutoReplyPlatform(target.Platform) ||
            string.IsNullOrWhiteSpace(target.PlatformAccountKey) || string.IsNullOrWhiteSpace(target.ContactId))
        {
            ReplyAssistantStatus = "请先打开 WA 或 TG 的私聊并等待账号与好友识别完成。";
            return;
        }
        // The binding must come before auto-reply is set. BindReplyTarget calls TakeOverReply on a
        // target change, which would otherwise switch auto-reply straight back off.
        BindReplyTarget(new ReplyTarget(target.Platform, target.PlatformAccountKey, target.ContactId));
        _autoReplyTarget = _replyBoundTarget;
        _autoReplySince = DateTimeOffset.UtcNow;
        IsSessionAutoReply = true;
        // Bumps again after enabling, so work started before this point counts as stale.
        Interlocked.Increment(ref _replyControlRevision);
        ReplyAssistantStatus = "本会话自动回复已开启 · 仅处理此后收到的新消息";
    }

    private void BindReplyTarget(ReplyTarget target)
    {
        // The reset runs only when the target or the library user changes. ReplyIdentity is
        // refreshed in every case.
        if (_replyBoundTarget != target || _replyBoundUser != QuickReplyLibrary.UserId)
        {
            SaveBoundReplyDraft();
            TakeOverReply();
            _replyBoundTarget = target;
            _replyBoundUser = QuickReplyLibrary.UserId;
            ResetReplySuggestionContext();
            // The draft is scoped to the selected account, platform, and friend
            // so switching sessions never applies text to the wrong recipient.
            var restored = _replyDrafts.GetValueOrDefault((_replyBoundUser, target), string.Empty);
            var restoredLanguage = _replyDraftLanguages.GetValueOrDefault((_replyBoundUser, target));
            // The saved language is reused only when its recorded text equals the restored draft,
            // so a tag never sticks to edited text.
            SetReplyDraft(restored, restoredLanguage.Text == restored ? restoredLanguage.Language ?? string.Empty : string.Empty);
            // Once a stored draft comes back, the matching failed-send entry for this page and
            // account is dropped.
            if (!string.IsNullOrEmpty(restored)) _failedReplyDrafts.Remove((_replyBoundUser, getPageId(), getAccountId(), target));
            _manualReplyDraft = !string.IsNullOrWhiteSpace(restored);
            LatestReplyMessage = "当前会话尚无新消息。";
            ClearReplyCandidates();
            ReplyAssistantStatus = "当前好友已更新 · 草稿按账号和好友分别保留，自动回复已暂停";
        }
        ReplyIdentity = $"{target.Platform} · 本方 {MaskReplyIdentity(target.SelfKey)} · 好友 {MaskReplyIdentity(target.PeerKey)}";
    }

    private void SaveBoundReplyDraft()
    {
        // Nothing is saved while unbound.
        if (_replyBoundTarget is null || string.IsNullOrWhiteSpace(_replyBoundUser))
            return;
        // Caps storage at 50 entries by removing the first key the dictionary enumerates before
        // writing. Both maps lose that key together.
        if (_replyDrafts.Count >= 50)
        {
            var oldestDraft = _replyDrafts.Keys.First();
            _replyDrafts.Remove(oldestDraft);
            _replyDraftLanguages.Remove(oldestDraft);
        }
        _replyDrafts[(_replyBoundUser, _replyBoundTarget)] = OutSendMessage;
        _replyDraftLanguages[(_replyBoundUser, _replyBoundTarget)] = (OutSendMessage, ReplyDraftLanguage);
    }

    [RelayCommand]
    public async Task RefreshReplyContextAsync()
    {
        // The flag blocks overlapping refreshes, and no refresh runs while a fast reply is
        // sending.
        if (_refreshingReplyTarget || IsFastReplySending) return;
        _refreshingReplyTarget = true;
        var startRevision = _replyControlRevision;
        try
        {
            if (!IsCurrentSmartReplyPlatform)
            {
                if (IsSessionAutoReply)
                    TakeOverReply();
                if (IsSmartReplyEnabled)
                    IsSmartReplyEnabled = false;
                // Active slash suggestions survive on non-smart platforms, because they come from
                // typing rather than from context.
                if (!_showingSlashSuggestions)
                    ClearReplyCandidates();
                ReplyIdentity = _chatType + " · " + ChatTitle + " · 人工回复";
                return;
            }
            if (IsLineCommentPlatform)
            {
                if (IsSessionAutoReply)
                    TakeOverReply();
                ResetLineReplySuggestionContext();
                ReplyIdentity = "LINE · 本地智能回复建议（不自动发送）";
                return;
            }
            var target = await GetReplyTargetAsync();
            // A takeover during the await makes this refresh stale, so it leaves the current state
            // alone.
            if (startRevision != _replyControlRevision)
                return;
            if (target is { IsGroup: false })
            {
                // This platform name is part of the isolation key; never assume
                // the currently-open chat is WhatsApp when target data is missing.
                var replyTarget = new ReplyTarget(target.Platform, target.PlatformAccountKey!, target.ContactId!);
                if (replyTarget.IsValid)
                {
                    BindReplyTarget(replyTarget);
                    return;
                }
            }
            // While slash suggestions are showing, the binding and draft are left in place so the
            // list is not wiped.
            if (_showingSlashSuggestions)
            {
                ReplyIdentity = "当前会话未识别 · 人工回复";
                return;
            }
            if (_replyBoundTarget is not null || IsSessionAutoReply)
            {
                SaveBoundReplyDraft();
                TakeOverReply();
                _replyBoundTarget = null;
                // The old draft is saved first and the input is then cleared, so text is never
                // sent to an unidentified chat.
                SetReplyDraft(string.Empty);
                ClearReplyCandidates();
                LatestReplyMessage = "等待打开可识别的私聊。";
            }
            ResetReplySuggestionContext();
            ReplyIdentity = "当前会话未识别 · 自动回复已暂停";
        }
        finally
        {
            _refreshingReplyTarget = false;
            // Runs on every exit path, including the early returns.
            RestoreFailedReplyDraft();
        }
    }

    public void StopReplyAssistant()
    {
        // Saves before the takeover, so the current draft is kept for this target.
        SaveBoundReplyDraft();
        TakeOverReply();
        DismissReplySuggestions();
    }

    public void NotifyNativeReplyComposeActivity()
    {
        // Typing in the native input counts as manual control, which stops auto-reply for the
        // session.
        TakeOverReply();
        ReplyAssistantStatus = "检测到原生输入 · 本会话已由人工接管";
    }

    /// <summary>
    /// Keys longer than 6 characters show their first 3 and last 4 characters, so "1234567890"
    /// becomes "123…7890". Shorter keys are shown in full.
    /// </summary>
    private static string MaskReplyIdentity(string value) =>
        value.Length > 6 ? value[..3] + "…" + value[^4..] : value;

    [RelayCommand]
    private void RefreshReplyCandidates()
    {
        try
        {
            // Lists only enabled replies. When a filter is set, the language must equal the
            // trimmed filter, ignoring case. The list is then capped at 8 by SetReplyCandidates.
            var rows = QuickReplyLibrary.Open().List(QuickReplyLibrary.UserId)
                .Where(x => x.Enabled && (string.IsNullOrWhiteSpace(ReplyLanguageFilter) ||
                    x.Language.Equals(ReplyLanguageFilter.Trim(), StringComparison.OrdinalIgnoreCase)));
            SetReplyCandidates(rows);
        }
        catch
        {
            // A library failure leaves the previous candidates in place and only updates the
            // status.
            ReplyAssistantStatus = "本地话术暂不可用，请稍后刷新。";
        }
    }

    public void SelectReplyCandidate(LocalQuickReply reply)
    {
        // Picking a reply takes over from auto-reply and closes the suggestions before the draft
        // is filled. _manualReplyDraft is then set so the draft counts as user-chosen.
        TakeOverReply();
        DismissReplySuggestions();
        SetReplyDraft(reply.Text, reply.Language, true);
        _manualReplyDraft = true;
        SetReplyPanelOpen(true);
        ReplyAssistantStatus = "已填入草稿 · 请确认目标好友后发送";
    }
}
