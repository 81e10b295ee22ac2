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
        [ObservableProperty]
        public partial string TargetLangColor { get; set; } = "#eeeeec";
        [ObservableProperty]
        public partial List<ComboOption>? ProxyTypeItems { get; set; }


        [ObservableProperty]
        public partial bool IsProxy { get; set; }
        partial void OnIsProxyChanged(bool value)
        {
            RequestProxySettingsCommit();
        }

        [ObservableProperty]
        public partial string? ProxyType { get; set; }
        partial void OnProxyTypeChanged(string? value)
        {
            RequestProxySettingsCommit();
        }


        [ObservableProperty]
        public partial string? ProxyHost { get; set; }

        [ObservableProperty]
        public partial string? ProxyPort { get; set; }

        [ObservableProperty]
        public partial string? ProxyUsername { get; set; }

        [ObservableProperty]
        public partial string? ProxyPassword { get; set; }
        [ObservableProperty]
        public partial ObservableCollection<FastSendOutItem>? FastSendOutItems { get; set; }
        [ObservableProperty]
        public partial bool IsReplyPanelOpen { get; set; }
        partial void OnIsReplyPanelOpenChanged(bool value)
        {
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
        [ObservableProperty]
        public partial string? ReplyIdentity { get; set; }
        [ObservableProperty]
        public partial string? LatestReplyMessage { get; set; }
        [ObservableProperty]
        public partial string? ReplyAssistantStatus { get; set; }
        [ObservableProperty]
        public partial string? ReplySendProgress { get; set; }
        partial void OnReplySendProgressChanged(string? value)
        {
            OnPropertyChanged(nameof(ReplySendButtonText));
            OnPropertyChanged(nameof(ReplyInputPlaceholder));
        }
        [ObservableProperty]
        public partial string? ReplyLanguageFilter { get; set; }
        partial void OnReplyLanguageFilterChanged(string? value)
        {
            RefreshReplyCandidates();
        }
        [ObservableProperty]
        public partial bool IsSessionAutoReply { get; set; }
        partial void OnIsSessionAutoReplyChanged(bool value)
        {
            OnPropertyChanged(nameof(ReplyAutoButtonText));
            OnPropertyChanged(nameof(ReplyModeLabel));
        }
        [ObservableProperty]
        public partial bool IsSmartReplyEnabled { get; set; }
        partial void OnIsSmartReplyEnabledChanged(bool value)
        {
            if (value)
            {
                IsSmartReplyEnabled = false;
                if (IsSessionAutoReply)
                    TakeOverReply();
                ClearReplyCandidates();
                return;
            }

            if (!value && !_showingSlashSuggestions)
                ClearReplyCandidates();
            OnPropertyChanged(nameof(HasReplyCandidates));
        }

        partial void OnOutSendMessageChanged(string? value)
        {
            if (_settingReplyDraft)
                return;
            _failedReplyDrafts.Remove((QuickReplyLibrary.UserId, getPageId(), getAccountId(), _replyBoundTarget));
            _replyDraftLanguage = string.Empty;
            _replyDraftLanguageText = string.Empty;
            OnPropertyChanged(nameof(ReplyDraftLanguage));
            Interlocked.Increment(ref _replyControlRevision);
            if (IsSessionAutoReply)
                TakeOverReply();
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
            Interlocked.Increment(ref _translationSettingsRevision);
            _archivePolicyState?.InvalidateTranslationRequests();
        }
        partial void OnIsGroupTransOpenChanged(bool value)
        {
            Interlocked.Increment(ref _translationSettingsRevision);
            _archivePolicyState?.InvalidateTranslationRequests();
        }

        partial void OnSelfLangChanged(string? value) => IndependentTranslationChanged();

        partial void OnTargetLangChanged(string? value) => IndependentTranslationChanged();
        [RelayCommand]
        private void RefreshSendListEvent()
        {
            if (CurrentSend != null && CurrentSend.IsGroup)
            {
                buildCurrentUserList();
                return;
            }

            buildSendManage();
        }
        [RelayCommand]
        private void ManagerSendListEvent()
        {
            buildSendManage();
        }
        [RelayCommand]
        private async Task SendListPrevEvent()
        {
            LoadingMethods(true);
            await buildPrevSendList();
            LoadingMethods(false);
        }
        [RelayCommand]
        private async Task SendListNextEvent()
        {
            LoadingMethods(true);
            await buildNextSendList();
            LoadingMethods(false);
        }
        [RelayCommand]
        private void ShowPopupSendEvent()
        {
            _ = HidBottomEvent(0);
        }
        [RelayCommand]
        private void ArchiveTranslationChangeEvent()
        {
            buildArchiveTranslate();
        }
        [RelayCommand]
        private void ArchiveNotificationChangeEvent()
        {
            setChatNotification();
        }
        [RelayCommand]
        private void SetChatPubLangEvent()
        {
            SaveImportLangs();
        }
        [RelayCommand]
        private void SetLangEvent(bool isSelf)
        {
            if (isSelf)
            {
                SaveSelfLang();
            }
            else
            {
                SaveTargetLang();
            }
        }
        [RelayCommand]
        private void GoupOpenChangeEvent(bool value)
        {
            buildGoupOpenChange(value);
        }
        [RelayCommand]
        private void CommentOpenChangeEvent(bool value)
        {
            buildCommentOpenChange(value);
        }
        [RelayCommand]
        private void TransOpenChangeEvent()
        {
            OnIsTransOpenChanged(IsTransOpen);
        }
        [RelayCommand]
        private async Task SaveProxyEvent(bool isProxy)
        {
            IsProxy = isProxy;
            await WebBrowserReload();
        }
        [RelayCommand]
        private Task BindQuickReplySendPosition()
        {
            RestoreQuickReplyButtonPosition();
            return Task.CompletedTask;
        }

        [RelayCommand]
        private Task FastSendOutEvent()
        {
            showFastSendPopup();
            return Task.CompletedTask;
        }

        [RelayCommand]
        private Task SendReplyWithoutTranslation()
        {
            DismissReplySuggestions();
            _ = SendOutAndUpdateEvent();
            return Task.CompletedTask;
        }
        [RelayCommand]
        private async Task RefreshPlatEvent()
        {
            await WebBrowserReload();
        }
        [RelayCommand(AllowConcurrentExecutions = true)]
        private async Task CommitProxySettings()
        {
            CancellationTokenSource cts = new();
            (CancellationTokenSource? previousCts, int revision) = ClaimProxyCommitGeneration(cts);
            previousCts?.Cancel();
            previousCts?.Dispose();
            try
            {
                if (revision != Volatile.Read(ref _proxyCommitRevision))
                    return;
                await commitProxySettingsAsync(cts.Token, revision);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                _proxyCommitCts.TryRemove(revision, out _);
                cts.Dispose();
            }
        }
    }
}
