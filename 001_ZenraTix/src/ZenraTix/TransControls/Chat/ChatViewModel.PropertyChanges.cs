/*
 * Handles the chat view model's generated property-change hooks. Proxy edits request a settings
 * commit, reply-panel and draft edits update shared state and candidates, and translation toggles
 * bump a revision and invalidate pending requests. Guard flags let changes made by code skip the
 * user-side effects.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenraTix.Models;
using ZenraTix.Models.QuickReplies;

namespace ZenraTix.TransControls.Chat
{
    public partial class ChatViewModel
    {
        partial void OnIsProxyChanged(bool value)
        {
            RequestProxySettingsCommit();
        }

        partial void OnProxyTypeChanged(string? value)
        {
            RequestProxySettingsCommit();
        }


        partial void OnIsReplyPanelOpenChanged(bool value)
        {
            // The guard stops a state applied from GlobalState from being written straight back to
            // it.
            if (!_applyingGlobalReplyPanelState)
                GlobalState.IsChatBottomOpen = value;
            UpdateReplyPanelPresentation();
            OnPropertyChanged(nameof(HasReplyCandidates));
            if (!value)
                DismissReplySuggestions();
            if (value)
            {
                buildSendFastFilter();
            }
        }
        partial void OnReplySendProgressChanged(string? value)
        {
            OnPropertyChanged(nameof(ReplySendButtonText));
            OnPropertyChanged(nameof(ReplyInputPlaceholder));
        }
        partial void OnReplyLanguageFilterChanged(string? value)
        {
            RefreshReplyCandidates();
        }
        partial void OnIsSessionAutoReplyChanged(bool value)
        {
            OnPropertyChanged(nameof(ReplyAutoButtonText));
            OnPropertyChanged(nameof(ReplyModeLabel));
        }
        partial void OnIsSmartReplyEnabledChanged(bool value)
        {
            if (value)
            {
                // Enabling smart reply is reverted at once. Resetting it to false re-enters this
                // hook with false, after any auto-reply session is taken over.
                IsSmartReplyEnabled = false;
                if (IsSessionAutoReply)
                    TakeOverReply();
                ClearReplyCandidates();
                return;
            }

            // Candidates are kept while slash suggestions are being shown.
            if (!value && !_showingSlashSuggestions)
                ClearReplyCandidates();
            OnPropertyChanged(nameof(HasReplyCandidates));
        }

        partial void OnOutSendMessageChanged(string? value)
        {
            // Drafts written by code set _settingReplyDraft, so only user edits reach the steps
            // below.
            if (_settingReplyDraft)
                return;
            // A user edit drops the failed-draft entry keyed by user, page, account and bound
            // target, and forgets the detected draft language.
            _failedReplyDrafts.Remove((QuickReplyLibrary.UserId, getPageId(), getAccountId(), _replyBoundTarget));
            _replyDraftLanguage = string.Empty;
            _replyDraftLanguageText = string.Empty;
            OnPropertyChanged(nameof(ReplyDraftLanguage));
            Interlocked.Increment(ref _replyControlRevision);
            if (IsSessionAutoReply)
                TakeOverReply();
            // A non-blank draft counts as manual, while an empty or whitespace draft clears the
            // flag.
            _manualReplyDraft = !string.IsNullOrWhiteSpace(value);
            DismissReplySuggestions();
            ScheduleSlashShortcut(value);
        }
        partial void OnIsFastReplySendingChanged(bool value)
        {
            OnPropertyChanged(nameof(ReplyModeLabel));
        }
        partial void OnIsTransOpenChanged(bool value)
        {
            // The null-conditional skips invalidation when no archive policy state exists yet.
            Interlocked.Increment(ref _translationSettingsRevision);
            _archivePolicyState?.InvalidateTranslationRequests();
        }
        partial void OnIsGroupTransOpenChanged(bool value)
        {
            Interlocked.Increment(ref _translationSettingsRevision);
            _archivePolicyState?.InvalidateTranslationRequests();
        }

        /// <summary>
        /// Language changes go through IndependentTranslationChanged rather than the revision bump
        /// used by the toggles.
        /// </summary>
        partial void OnSelfLangChanged(string? value) => IndependentTranslationChanged();

        partial void OnTargetLangChanged(string? value) => IndependentTranslationChanged();
    }
}
