/*
 * Keeps one per-process reminder session for the signed-in user and shows follow-up reminders for
 * key customers in a popup window. Start binds the session to the active user and loads their
 * settings. ReportEvent and SetWindowPlatformAccount pass incoming chat messages to the engine. A
 * one-second timer asks the engine for due items. Each result list is pushed to a single window,
 * or closes it when the list is empty. State is touched only on the UI thread: calls from other
 * threads are posted back with the session version, so that work queued before a Stop is dropped.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using Avalonia.Threading;
using Quaretia.Shared.Comments;
using Quaretia.Shared.Data;
using ZenraTix.Models.Data;
using ZenraTix.TransControls.Notifications;

namespace ZenraTix.Models.Notifications
{
    public sealed class CustomerFollowUpReminderService
    {
        public static CustomerFollowUpReminderService Current { get; } = new();
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
        private readonly CustomerFollowUpReminderStore _store;
        private readonly CustomerFollowUpReminderEngine _engine;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Last platform account key seen per chat window id; messages with no key of their own
        /// fall back to this value.
        /// </summary>
        private readonly Dictionary<long, string> _windowPlatformAccounts = [];
        private bool _isActive;
        /// <summary>
        /// Bumped by each Stop, so callbacks posted earlier see a different value and do nothing.
        /// </summary>
        private int _sessionVersion;
        private string _userId = string.Empty;
        private CustomerFollowUpReminderWindow? _window;

        private CustomerFollowUpReminderService() { _store = new CustomerFollowUpReminderStore(QiUtil.getSqlitePath); _engine = new CustomerFollowUpReminderEngine(_store.FindReminderCustomer); _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) }; _timer.Tick += (_, _) => CheckDue(); }
        public void Start()
        {
            // The version is captured before posting. If Stop runs in between, the queued Start is
            // skipped instead of reviving a stopped session.
            if (!Dispatcher.UIThread.CheckAccess()) { var version = Volatile.Read(ref _sessionVersion); Dispatcher.UIThread.Post(() => { if (version == Volatile.Read(ref _sessionVersion)) Start(); }); return; }
            var userId = new Curruser().getActiveCurrUser()?.curruser_uid ?? string.Empty;
            if (string.IsNullOrWhiteSpace(userId)) { Stop(); return; }
            // The same user already active is a no-op apart from restarting a stopped timer, so
            // engine state survives repeated Start calls.
            if (_isActive && string.Equals(_userId, userId, StringComparison.Ordinal)) { if (!_timer.IsEnabled) _timer.Start(); return; }
            Stop();
            _userId = userId; _isActive = true;
            // If loading fails, the session still runs on default settings tagged with this user,
            // so later UpdateSettings calls pass the user check.
            try { _engine.UpdateSettings(_store.GetSettings(userId)); } catch (Exception ex) { _engine.UpdateSettings(new CustomerFollowUpReminderSettings { UserId = userId }); QiLog.error(ex, "重点客户提醒设置加载失败"); }
            _timer.Start();
        }
        public void EnsureCurrentUser()
        {
            if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(EnsureCurrentUser); return; }
            if (!_isActive) return;
            var uid = new Curruser().getActiveCurrUser()?.curruser_uid ?? string.Empty;
            // A user switch ends the session; the next Start builds a new one for the new user.
            if (!string.Equals(_userId, uid, StringComparison.Ordinal)) Stop();
        }
        public CustomerFollowUpReminderSettings GetSettings()
        {
            Dispatcher.UIThread.VerifyAccess(); EnsureCurrentUser();
            if (_isActive) return _engine.Settings;
            var uid = new Curruser().getActiveCurrUser()?.curruser_uid ?? string.Empty;
            // With no active session, settings come straight from the store, or an empty default
            // when nobody is signed in.
            return string.IsNullOrWhiteSpace(uid) ? new CustomerFollowUpReminderSettings() : _store.GetSettings(uid);
        }
        public void UpdateSettings(CustomerFollowUpReminderSettings settings)
        {
            Dispatcher.UIThread.VerifyAccess(); EnsureCurrentUser();
            // Rejects settings owned by another user, for example from a page opened before an
            // account switch.
            if (!_isActive || string.IsNullOrWhiteSpace(_userId) || !string.Equals(settings.UserId, _userId, StringComparison.Ordinal)) throw new InvalidOperationException("登录账号已变化，请重新打开客户标注页面。 ");
            _store.SaveSettings(settings); _engine.UpdateSettings(settings); RefreshWindow(_engine.GetVisibleItems());
        }
        public void ReportEvent(long windowId, string json)
        {
            if (!Dispatcher.UIThread.CheckAccess()) { var version = Volatile.Read(ref _sessionVersion); Dispatcher.UIThread.Post(() => { if (version == Volatile.Read(ref _sessionVersion)) ReportEvent(windowId, json); }); return; }
            // UserId and WindowId are overwritten from the session and the caller, so the JSON
            // payload cannot choose them.
            try { EnsureCurrentUser(); if (!_isActive || string.IsNullOrWhiteSpace(_userId) || windowId <= 0 || string.IsNullOrWhiteSpace(json)) return; var message = JsonSerializer.Deserialize<CustomerFollowUpMessageEvent>(json, JsonOptions); if (message == null) return; message.UserId = _userId; message.WindowId = windowId; ReportEvent(message); } catch (Exception ex) { QiLog.error(ex, "重点客户提醒事件处理失败"); }
        }
        public void ReportEvent(CustomerFollowUpMessageEvent message)
        {
            if (!Dispatcher.UIThread.CheckAccess()) { var version = Volatile.Read(ref _sessionVersion); Dispatcher.UIThread.Post(() => { if (version == Volatile.Read(ref _sessionVersion)) ReportEvent(message); }); return; }
            EnsureCurrentUser();
            if (!_isActive || !string.Equals(message.UserId, _userId, StringComparison.Ordinal) || string.IsNullOrEmpty(_userId)) return;
            try
            {
                if (!string.IsNullOrWhiteSpace(message.PlatformAccountKey)) SetWindowPlatformAccount(message.WindowId, message.PlatformAccountKey);
                _windowPlatformAccounts.TryGetValue(message.WindowId, out var account);
                // The stored account for the window is read after any update above, so a message
                // carrying a new key resolves against that key.
                var matched = _store.ResolveMessageCustomer(message, account);
                if (matched == null || matched.CommentRecordId <= 0) return;
                // ContactId is replaced by the matched record's key and LegacyTitle by the
                // record's title, so the engine tracks customers by record rather than by the raw
                // contact id.
                var normalized = new CustomerFollowUpMessageEvent { UserId = message.UserId, WindowId = message.WindowId, ContactId = CustomerFollowUpReminderStore.RecordKey(matched.CommentRecordId), DisplayName = message.DisplayName, LegacyTitle = matched.LegacyTitle, PlatformAccountKey = message.PlatformAccountKey, MessageId = message.MessageId, MessageTimeUtc = message.MessageTimeUtc, Direction = message.Direction, IsGroup = message.IsGroup, IsBaseline = message.IsBaseline };
                _engine.ReportMessage(normalized, DateTimeOffset.UtcNow); RefreshWindow(_engine.GetVisibleItems());
            }
            catch (Exception ex) { QiLog.error(ex, "重点客户提醒事件处理失败"); }
        }
        public void SetWindowPlatformAccount(long windowId, string accountKey)
        {
            Dispatcher.UIThread.VerifyAccess(); EnsureCurrentUser();
            if (!_isActive || windowId <= 0) return;
            // When a window switches to a different non-empty account, its pending reminders are
            // cleared, because they belonged to the previous account.
            if (_windowPlatformAccounts.TryGetValue(windowId, out var old) && !string.IsNullOrWhiteSpace(old) && old != accountKey) { _engine.ClearWindow(windowId); RefreshWindow(_engine.GetVisibleItems()); }
            _windowPlatformAccounts[windowId] = accountKey;
        }
        public void Stop()
        {
            // Deactivates and bumps the version at once, even off the UI thread, so posted work
            // sees the stop before StopCore runs.
            var version = Interlocked.Increment(ref _sessionVersion); Volatile.Write(ref _isActive, false);
            if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(() => { if (version == Volatile.Read(ref _sessionVersion)) StopCore(); }); return; }
            StopCore();
        }
        /// <summary>
        /// Calls CloseWindow, which clears _window first, so the window's Closed handler does not
        /// call DismissVisible on the engine after it has been reset.
        /// </summary>
        private void StopCore() { _timer.Stop(); _isActive = false; _engine.Reset(); _windowPlatformAccounts.Clear(); _userId = string.Empty; CloseWindow(); }
        private void CheckDue()
        {
            // Timer tick: also detects a user change, because EnsureCurrentUser stops the session
            // before the due check runs.
            try { EnsureCurrentUser(); if (_isActive && !string.IsNullOrEmpty(_userId)) RefreshWindow(_engine.CheckDue(DateTimeOffset.UtcNow)); }
            catch (Exception ex) { QiLog.error(ex, "重点客户提醒检查失败"); }
        }
        private void RefreshWindow(IReadOnlyList<CustomerFollowUpReminderItem> items)
        {
            if (items.Count == 0) { CloseWindow(); return; }
            if (_window == null)
            {
                var window = new CustomerFollowUpReminderWindow();
                _window = window;
                // The handler acts only if this window is still the current one. Closing it by
                // hand dismisses the visible reminders, while a close from CloseWindow does not.
                window.Closed += (_, _) => { if (ReferenceEquals(_window, window)) { _window = null; _engine.DismissVisible(); } };
                window.UpdateItems(items, _engine.Settings.TimeoutSeconds); window.Show();
            }
            else _window.UpdateItems(items, _engine.Settings.TimeoutSeconds);
        }
        private void CloseWindow() { var w = _window; _window = null; w?.Close(); }
    }
}
