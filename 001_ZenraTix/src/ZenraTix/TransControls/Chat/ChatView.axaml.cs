/*
 * Code-behind for a chat view. It creates a ChatViewModel, mirrors two global flags (reply panel
 * open and right settings pane open) into the view through static events that are subscribed on
 * attach and removed on detach, and refreshes reply context on a three-second timer while the view
 * is visible. It routes Enter in the reply box to send commands while respecting IME composition.
 * Focus requests are deferred and dropped if the text or data context changes first.
 * Settings-validation messages are marshalled to the UI thread and shown as a single modal dialog.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using SukiUI.Toasts;
using System;
using System.Threading.Tasks;
using Quaretia.Shared.Controls;
using Quaretia.Shared.Data;
using Quaretia.Shared.Diagnostics;
using Quaretia.Shared.QuickReplies;
using ZenraTix.Models;
using ZenraTix.Models.FastMessage;
using ZenraTix.TransControls.Browser;
using ZenraTix.TransControls.Message;
using System.Windows.Input;

namespace ZenraTix.TransControls.Chat
{
    public partial class ChatView : UserControl
    {
        /// <summary>
        /// Created lazily on first attach and kept across detach/reattach; detach only stops it.
        /// </summary>
        private DispatcherTimer? _replyContextTimer;
        /// <summary>
        /// Guards against subscribing twice to the static event, and lets posted callbacks tell
        /// whether the view has since detached.
        /// </summary>
        private bool _isReplyPanelStateSubscribed;
        /// <summary>
        /// Bumped on every text change and focus loss; FocusReplyInput captures it, e.g. captures
        /// 5, the user types (now 6), so the posted focus call is abandoned.
        /// </summary>
        private int _replyInputRevision;
        /// <summary>
        /// Assigned in AttachReplyInputHandlers, which both constructors call, so it is normally
        /// set before any key event arrives.
        /// </summary>
        private ReplyInputMethodSession? _replyInputMethod;
        private bool _isRightPaneStateSubscribed;
        /// <summary>
        /// True while a validation dialog is open, so a second call does not stack another dialog.
        /// </summary>
        private bool _showingSettingsValidation;

        /// <summary>
        /// True if either the input-method session wants programmatic edits deferred or the editor
        /// itself reports an active composition.
        /// </summary>
        public bool IsReplyInputComposing => _replyInputMethod?.ShouldDeferProgrammaticEdits == true || ChatViewModel.IsReplyEditorComposing(OutSendTextBox);
        public Action<string>? OnBadgeTextChanged { get; set; }
        /// <summary>
        /// InitializeComponent must run first because the later calls use named controls; the right
        /// pane sync here runs before DataContext is set, so only the controls are updated and the
        /// view model is synced on attach.
        /// </summary>
        public ChatView(long groupId, string chatId, ISukiToastManager toastManager, ChatGroupViewModel groupVm)
        {
            InitializeComponent();
            SynchronizeRightPaneState();
            AttachReplyInputHandlers();
            DataContext = new ChatViewModel(this, groupId, chatId, toastManager, groupVm);
            ChatSetTab.SelectionChanged += TabControl_SelectionChanged;

        }
       
        /// <summary>
        /// Stores the selected tab globally so the next chat view opened restores the same tab.
        /// </summary>
        private void TabControl_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (sender is TabControl tabControl)
            {
                GlobalState.ChatRightTabInx = tabControl.SelectedIndex;
            }
        }
        /// <summary>
        /// Re-subscribes both global state events and syncs them, starts the refresh timer, then
        /// restores the saved tab index clamped to 0..1 (a saved 3 becomes 1, -1 becomes 0).
        /// </summary>
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);

            AttachReplyPanelState();
            Console.WriteLine("UserControl is now part of the visual tree.");
            AttachRightPaneState();
            // 在这里执行初始化操作
            if (DataContext is not ChatViewModel viewModel)
            {
                return;
            }

            // ??= keeps one timer per view even when attached repeatedly.
            _replyContextTimer ??= new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };

            // Removing before adding leaves exactly one Tick handler no matter how many times the
            // view is attached.
            _replyContextTimer.Tick -= RefreshReplyContextTick;
            _replyContextTimer.Tick += RefreshReplyContextTick;
            _replyContextTimer.Start();
            // Fire-and-forget first refresh so context is loaded without waiting three seconds for
            // the first tick.
            _ = viewModel.RefreshReplyContextAsync();

            // 必须先设置索引，上面的 viewModel 绑定了这个选中索引的属性。
            ChatSetTab.SelectedIndex = Math.Clamp(GlobalState.ChatRightTabInx, 0, 1);
            viewModel.buildFastSendItem();
            viewModel.RefreshLanguageDataAsync();
        }

        /// <summary>
        /// Skips refreshing while the view is hidden, for example on an inactive tab, even though
        /// the timer keeps ticking.
        /// </summary>
        private async void RefreshReplyContextTick(object? sender, EventArgs e)
        {
            if (!IsEffectivelyVisible || DataContext is not ChatViewModel viewModel)
            {
                return;
            }

            await viewModel.RefreshReplyContextAsync();
        }

        /// <summary>
        /// Unsubscribes the global events, stops the timer and the reply assistant before the base
        /// detach; the timer instance is kept for reuse.
        /// </summary>
        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            DetachReplyPanelState();
            DetachRightPaneState();
            _replyContextTimer?.Stop();
            if (DataContext is ChatViewModel viewModel)
            {
                viewModel.StopReplyAssistant();
            }
            base.OnDetachedFromVisualTree(e);
        }

        /// <summary>
        /// Subscribes once, then syncs immediately so a change made while the view was detached is
        /// still applied.
        /// </summary>
        private void AttachReplyPanelState()
        {
            if (!_isReplyPanelStateSubscribed)
            {
                GlobalState.IsChatBottomOpenChanged += OnGlobalReplyPanelStateChanged;
                _isReplyPanelStateSubscribed = true;
            }

            SynchronizeReplyPanelState();
        }

        private void DetachReplyPanelState()
        {
            if (!_isReplyPanelStateSubscribed)
            {
                return;
            }

            GlobalState.IsChatBottomOpenChanged -= OnGlobalReplyPanelStateChanged;
            _isReplyPanelStateSubscribed = false;
        }

        /// <summary>
        /// The event may be raised on any thread; on the UI thread the sync happens inline,
        /// otherwise it is posted and the subscription flag is rechecked because the view may
        /// detach before the post runs.
        /// </summary>
        private void OnGlobalReplyPanelStateChanged(object? sender, EventArgs e)
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                SynchronizeReplyPanelState();
                return;
            }

            Dispatcher.UIThread.Post(() =>
            {
                if (_isReplyPanelStateSubscribed)
                {
                    SynchronizeReplyPanelState();
                }
            });
        }

        private void SynchronizeReplyPanelState()
        {
            if (DataContext is ChatViewModel viewModel)
            {
                viewModel.SyncReplyPanelState();
            }
        }

        /// <summary>
        /// Parameterless constructor leaves DataContext unset, so every view-model-dependent method
        /// here does nothing until one is assigned.
        /// </summary>
        public ChatView()
        {
            InitializeComponent();
            SynchronizeRightPaneState();
            AttachReplyInputHandlers();
        }

      
        /// <summary>
        /// Does nothing when DataContext is not a ChatViewModel.
        /// </summary>
        public async Task reloadChat()
        {
            if (DataContext is ChatViewModel viewModel)
            {
                await viewModel.reLoadChatView();
            }

        }

        public void EnsureBrowserLoaded()
        {
            (DataContext as ChatViewModel)?.EnsureChatViewLoaded();
        }

        /// <summary>
        /// Syncs the reply panel before loading the browser so it reflects the current global
        /// state.
        /// </summary>
        public void ActivateBrowser()
        {
            SynchronizeReplyPanelState();
            EnsureBrowserLoaded();
        }

        public void DeactivateReplyAssistant()
        {
            if (DataContext is ChatViewModel viewModel)
            {
                viewModel.StopReplyAssistant();
            }
        }

        /// <summary>
        /// Only acts when the ChatViewPanel host holds a ChatWebView; clearing Child afterwards
        /// makes a second call a no-op.
        /// </summary>
        public void DisposeBrowser()
        {
            var host = this.FindControl<Decorator>("ChatViewPanel");
            if (host?.Child is ChatWebView browser)
            {
                browser.Dispose();
                host.Child = null;
            }
        }

        /// <summary>
        /// Writes the global flag, then applies it to this view immediately.
        /// </summary>
        private void OpenPane(object? sender, RoutedEventArgs e)
        {
            GlobalState.IsChatRightOpen = true;
            SynchronizeRightPaneState();
        }

        private void ClosePane(object? sender, RoutedEventArgs e)
        {
            GlobalState.IsChatRightOpen = false;
            SynchronizeRightPaneState();
        }

        /// <summary>
        /// Re-applies both global flags to this view.
        /// </summary>
        public void SetPaneOpenOrClose()
        {
            SynchronizeReplyPanelState();
            SynchronizeRightPaneState();
        }

        private void Binding(object? sender, Avalonia.Input.TappedEventArgs e)
        {
        }
        private void Binding_1(object? sender, Avalonia.Input.TappedEventArgs e)
        {

        }

        /// <summary>
        /// Rows are prepared through this event, so the tag is recomputed each time; a row at index
        /// 4 shows 5.
        /// </summary>
        private void DataGrid_LoadingRow(object? sender, DataGridRowEventArgs e)
        {
            e.Row.Tag = e.Row.Index + 1; // 行号从1开始
        }

        /// <summary>
        /// Acts on the grid's current selection rather than the tapped point, and returns when the
        /// selection is not a FastMessageItemInfo.
        /// </summary>
        private async void DataGridRow_DoubleTapped(object? sender, TappedEventArgs e)
        {
            if (((DataGrid)sender!).SelectedItem is not FastMessageItemInfo selectedRow)
            {
                return;
            }

            long messageId = selectedRow.message_id;

            if (DataContext is ChatViewModel viewModel)
            {
                await viewModel.FastSendDoubleTappedAsync(messageId);
            }

        }
        /// <summary>
        /// Same pattern as the fast-send grid: the selected ActivityQuickReplyInfo is sent by its
        /// reply_id.
        /// </summary>
        private async void ActivityReply_DoubleTapped(object? sender, TappedEventArgs e)
        {
            // 检查发送者是否为ListBox
            if (sender is not ListBox listBox)
                return;
            if (listBox.SelectedItem is not ActivityQuickReplyInfo selectedRow)
                return;
            if (DataContext is ChatViewModel viewModel)
            {
                await viewModel.SendActivityReplyAsync(selectedRow.reply_id);
            }
        }

        /// <summary>
        /// Treats selection as a one-shot pick; clearing it afterwards lets the same candidate be
        /// picked again, and the SelectionChanged raised by that clear is ignored by the null-item
        /// check.
        /// </summary>
        private void ReplyCandidateSelected(object? sender, SelectionChangedEventArgs e)
        {
            if (sender is not ListBox listBox)
            {
                return;
            }

            if (listBox.SelectedItem is not LocalQuickReply candidate)
            {
                return;
            }

            if (DataContext is not ChatViewModel viewModel)
            {
                return;
            }

            viewModel.SelectReplyCandidate(candidate);
            listBox.SelectedItem = null;
        }

        /// <summary>
        /// Focus is posted at Input priority; the data context and revision captured now let the
        /// posted call detect that the user or a context switch has moved on.
        /// </summary>
        public void FocusReplyInput(
            bool moveCaretToEnd = false,
            string? expectedText = null)
        {
            object? owner = DataContext;
            int revision = _replyInputRevision;

            Dispatcher.UIThread.Post(
                () =>
                {
                    // Aborts if the view model was swapped, the text changed or focus was lost
                    // since the request, the box is already focused, or expectedText was given and
                    // no longer matches ordinally.
                    if (!ReferenceEquals(DataContext, owner)
                        || _replyInputRevision != revision
                        || OutSendTextBox.IsFocused
                        || expectedText is not null && !string.Equals(
                            OutSendTextBox.Text,
                            expectedText,
                            StringComparison.Ordinal))
                    {
                        return;
                    }

                    OutSendTextBox.Focus();
                    if (moveCaretToEnd)
                    {
                        // Places the caret after the last character; null text gives 0.
                        OutSendTextBox.CaretIndex = OutSendTextBox.Text?.Length ?? 0;
                    }
                },
                DispatcherPriority.Input);
        }

        /// <summary>
        /// Handlers attached here live as long as the TextBox; KeyDown uses the tunnel route so
        /// this code sees Enter before the TextBox handles it.
        /// </summary>
        private void AttachReplyInputHandlers()
        {
            _replyInputMethod = new ReplyInputMethodSession(
                OutSendTextBox,
                QiLog.warn);
            OutSendTextBox.PropertyChanged += (_, change) =>
            {
                if (change.Property == TextBox.TextProperty)
                {
                    _replyInputRevision++;
                }
            };
            OutSendTextBox.LostFocus += (_, _) => _replyInputRevision++;
            OutSendTextBox.AddHandler(
                InputElement.KeyDownEvent,
                OutSendTextBox_KeyDown,
                RoutingStrategies.Tunnel,
                handledEventsToo: false);
        }

        /// <summary>
        /// Width is the panel width minus 22, floored at 0: a 300-wide panel gives 278, a 10-wide
        /// panel gives 0.
        /// </summary>
        private void CompactReplyDescription_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            if (sender is not StackPanel panel)
            {
                return;
            }

            var text = this.FindControl<TextBlock>("QuickReplyDescriptionText");
            if (text is null)
            {
                return;
            }

            // Keep the two-line clamp width tied to the actual StackPanel viewport
            // instead of the panel's measured child width.
            text.MaxWidth = Math.Max(
                0,
                panel.Bounds.Width - 22);
        }

        /// <summary>
        /// Order matters: composition is checked first, then Ctrl+Enter, then other modifiers, and
        /// plain Enter last.
        /// </summary>
        private void OutSendTextBox_KeyDown(object? sender, KeyEventArgs e)
        {
            // 这个 handler 放在 tunnel route 上，避免 TextBox 默认处理先吃掉 Enter/Ctrl+Enter。
            if (e.Key != Key.Enter
                || DataContext is not ChatViewModel viewModel)
            {
                return;
            }

            // During composition Enter is logged as "ime"; it is swallowed only when the editor
            // itself is not composing, so a real IME still receives Enter to commit its text.
            if (_replyInputMethod?.BlocksEnter == true
                || viewModel.IsReplyInputComposing)
            {
                _replyInputMethod?.RecordEnter("ime");
                if (!ChatViewModel.IsReplyEditorComposing(OutSendTextBox))
                {
                    e.Handled = true;
                }

                return;
            }

            // Exactly Ctrl (Ctrl+Shift falls to the next branch) sends the original text without
            // translation; the key is handled even when the command is busy, so no newline is
            // inserted.
            if (e.KeyModifiers == KeyModifiers.Control)
            {
                e.Handled = true;
                bool sent = viewModel.SendReplyWithoutTranslationCommand.CanExecute(null);
                _replyInputMethod?.RecordEnter(sent ? "original" : "command-busy");
                if (sent)
                {
                    viewModel.SendReplyWithoutTranslationCommand.Execute(null);
                }

                return;
            }

            // Other modified Enters are logged but left unhandled, so the TextBox's default
            // handling applies.
            if (e.KeyModifiers != KeyModifiers.None)
            {
                _replyInputMethod?.RecordEnter("modified");
                return;
            }

            // Plain Enter sends through the translating fast-send command, or only logs
            // "command-busy" if it cannot execute.
            e.Handled = true;
            bool translationSent = viewModel.FastSendOutEventCommand.CanExecute(null);
            _replyInputMethod?.RecordEnter(
                translationSent ? "send" : "command-busy");
            if (translationSent)
            {
                viewModel.FastSendOutEventCommand.Execute(null);
            }
        }

        /// <summary>
        /// Mirrors AttachReplyPanelState for the right pane flag.
        /// </summary>
        private void AttachRightPaneState()
        {
            if (!_isRightPaneStateSubscribed)
            {
                GlobalState.IsChatRightOpenChanged += OnRightPaneStateChanged;
                _isRightPaneStateSubscribed = true;
            }
            SynchronizeRightPaneState();
        }
        private void DetachRightPaneState()
        {
            if (!_isRightPaneStateSubscribed)
            {
                return;
            }
            GlobalState.IsChatRightOpenChanged -= OnRightPaneStateChanged;
            _isRightPaneStateSubscribed = false;
        }
        /// <summary>
        /// Same thread handling as the reply panel handler, including the recheck after posting.
        /// </summary>
        private void OnRightPaneStateChanged(object? sender, EventArgs e)
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                SynchronizeRightPaneState();
                return;
            }
            Dispatcher.UIThread.Post(() =>
            {
                if (_isRightPaneStateSubscribed)
                {
                    SynchronizeRightPaneState();
                }
            });
        }
        /// <summary>
        /// Open: the settings panel is shown and clickable while the open button is hidden and
        /// unclickable; closed is the reverse. Opacity and hit-testing are toggled together.
        /// </summary>
        private void SynchronizeRightPaneState()
        {
            bool isOpen = GlobalState.IsChatRightOpen;
            if (DataContext is ChatViewModel viewModel)
            {
                viewModel.IsChatRightOpen = isOpen;
            }
            ChatSplitView.IsPaneOpen = isOpen;
            ChatSetPanel.IsHitTestVisible = isOpen;
            ChatSetPanel.Opacity = isOpen ? 1 : 0;
            OpenPaneButton.IsHitTestVisible = !isOpen;
            OpenPaneButton.Opacity = isOpen ? 0 : 1;
        }

        /// <summary>
        /// Off the UI thread, this posts a call to itself on the UI thread and awaits a completion
        /// source, which forwards success or exceptions; RunContinuationsAsynchronously keeps the
        /// caller's continuation off the UI thread's call stack.
        /// </summary>
        public async Task ShowSettingsValidationAsync(
            string message)
        {
            if (!Dispatcher.UIThread.CheckAccess())
            {
                var completion = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                Dispatcher.UIThread.Post(async () =>
                {
                    try
                    {
                        await ShowSettingsValidationAsync(message);
                        completion.TrySetResult();
                    }
                    catch (Exception ex)
                    {
                        completion.TrySetException(ex);
                    }
                });
                await completion.Task;
                return;
            }

            // A message arriving while a dialog is open is dropped, not queued.
            if (_showingSettingsValidation)
            {
                return;
            }

            // Returns silently when the view is not hosted in a Window, for example before attach.
            if (TopLevel.GetTopLevel(this) is not Window owner)
            {
                return;
            }

            _showingSettingsValidation = true;
            try
            {
                await TrMessageBoxWindow.ShowDialog(
                    owner,
                    message,
                    showCancel: false);
            }
            finally
            {
                // Reset in finally so a failed dialog does not block later messages.
                _showingSettingsValidation = false;
            }
        }

        /// <summary>
        /// Commits proxy settings whenever the input loses focus.
        /// </summary>
        private async void ProxyInput_LostFocus(object? sender, RoutedEventArgs e)
        {
            if (DataContext is ChatViewModel viewModel)
            {
                await viewModel.CommitProxySettingsAsync();
            }
        }

        /// <summary>
        /// Only plain Enter commits; it is marked handled before the await so the key is not
        /// processed further.
        /// </summary>
        private async void ProxyInput_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None)
            {
                return;
            }

            e.Handled = true;
            if (DataContext is ChatViewModel viewModel)
            {
                await viewModel.CommitProxySettingsAsync();
            }
        }
    }
}
