/*
 * Polls the active user's balance-reminder state once a minute on a UI dispatcher timer, and
 * shows, updates or closes a single reminder window. Start binds the service to the logged-in user
 * and creates a cancellation source. Stop increments a session version, cancels the source and
 * closes the window. CheckAsync captures the user id, token and version, calls the member API,
 * then checks all three again before it touches the window, so a reply that belongs to an earlier
 * login is dropped. A per-scope cache decides whether the window opens again or an open one is
 * only refreshed.
 */
namespace ZenraTix.Models.Notifications;

using Avalonia;
using Avalonia.Threading;
using ZenraTix.Models.Api.Member;
using ZenraTix.Models.Data;
using ZenraTix.TransControls.Notifications;
using Quaretia.Shared.Notifications;

public sealed class BalanceReminderClientService
{
    /// <summary>
    /// Process-wide single instance; the private constructor makes every caller share one timer,
    /// gate and window.
    /// </summary>
    public static BalanceReminderClientService Current { get; } = new();

    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(60) };
    private readonly BalanceReminderCache _cache = new(
        Path.Combine(QiUtil.getAppRootPath(), "balance-reminder-settings.json"));
    /// <summary>
    /// Lets only one check run at a time. CheckAsync waits with a zero timeout, so a tick that
    /// overlaps a running check is skipped, not queued.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CancellationTokenSource? _cancellation;
    private string _userId = string.Empty;
    /// <summary>
    /// Incremented by every Stop; a check that captured an older value throws its result away.
    /// </summary>
    private int _sessionVersion;
    private BalanceReminderWindow? _window;

    private BalanceReminderClientService()
    {
        // CheckAsync catches its own exceptions, so a failed check does not surface from this
        // async event handler.
        _timer.Tick += async (_, _) => await CheckAsync();
    }

    public void Start()
    {
        var user = new Curruser().getActiveCurrUser();
        // Without both an id and a token there is no session to poll, so any previous session is
        // torn down.
        if (user is null || string.IsNullOrWhiteSpace(user.curruser_uid) ||
            string.IsNullOrWhiteSpace(user.curruser_token))
        {
            Stop();
            return;
        }

        // A new source is made only when the user changes or after Stop. Calling Start again for
        // the same user keeps the session and only triggers an immediate check.
        if (_userId != user.curruser_uid || _cancellation is null)
        {
            Stop();
            _userId = user.curruser_uid;
            _cancellation = new CancellationTokenSource();
        }
        if (!_timer.IsEnabled)
        {
            _timer.Start();
        }
        // First check runs without waiting up to 60 seconds for the first tick.
        _ = CheckAsync();
    }

    public void Stop()
    {
        // Incremented first, so a check that has already passed its API call sees a different
        // version and returns without showing a window.
        Interlocked.Increment(ref _sessionVersion);
        var cancellation = _cancellation;
        _cancellation = null;
        // The field is cleared before Cancel, so a check that starts now gets a cancelled token
        // instead of this source.
        cancellation?.Cancel();
        cancellation?.Dispose();
        _timer.Stop();
        _userId = string.Empty;
        CloseWindow();
    }

    private async Task CheckAsync()
    {
        // The early return comes before the try, so Release runs only for a check that actually
        // took the gate.
        if (!await _gate.WaitAsync(0)) return;
        var userId = _userId;
        var requestedToken = new Curruser().getActiveCurrUser()?.curruser_token ?? string.Empty;
        var version = Volatile.Read(ref _sessionVersion);
        // With no session a pre-cancelled token is used, so the API wait ends at once as
        // cancelled.
        var cancellation = _cancellation?.Token ?? new CancellationToken(true);
        try
        {
            if (string.IsNullOrWhiteSpace(userId) || !SessionMatches(userId, requestedToken)) return;
            var state = await new MemberApi().getBalanceReminderState().WaitAsync(cancellation);
            // Checked again after the await, because Stop or a login change may have happened
            // while the request was in flight.
            if (state is null || version != Volatile.Read(ref _sessionVersion) ||
                !SessionMatches(userId, requestedToken)) return;
            if (!state.Success || state.UserId != userId)
            {
                CloseWindow();
                return;
            }
            var active = new Curruser().getActiveCurrUser()!;
            // For a child account the root is its parent. A child "c1" with parent "p1" must get
            // MainUserId "p1" and IsChild true, or the window closes.
            var rootUserId = active.curruser_ischild ? active.curruser_parentid : active.curruser_uid;
            if (state.MainUserId != rootUserId || state.IsChild != active.curruser_ischild)
            {
                CloseWindow();
                return;
            }
            // The scope includes the API base URL, so the same user id on different servers keeps
            // separate cache entries.
            var scope = BalanceReminderCache.Scope(new CurrLine().getWebApiUrl(), rootUserId, userId);
            if (state.IsChild)
            {
                // Only child accounts record their receive flag and settings version in the cache.
                _cache.UpdateRecipient(scope, userId, state.ReceiveBalanceReminder, state.SettingsVersion);
            }
            if (!BalanceReminderCache.IsEligible(state))
            {
                CloseWindow();
                return;
            }
            // When the cache says not to show again, an open window is still refreshed with the
            // new state, but no window is created.
            if (!_cache.ShouldShow(scope, state))
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (version == Volatile.Read(ref _sessionVersion) &&
                        SessionMatches(userId, requestedToken))
                    {
                        _window?.UpdateState(state);
                    }
                });
                return;
            }
            // Runs on the UI thread, where the version and session are checked a third time,
            // because the posted work may run after Stop.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (version != Volatile.Read(ref _sessionVersion) ||
                    !SessionMatches(userId, requestedToken))
                {
                    return;
                }
                if (_window is null)
                {
                    var window = new BalanceReminderWindow();
                    _window = window;
                    // Clears the field only if it still points to this window, so closing an old
                    // window does not drop a newer one.
                    window.Closed += (_, _) =>
                    {
                        if (ReferenceEquals(_window, window)) _window = null;
                    };
                    window.UpdateState(state);
                    window.Show();
                }
                else
                {
                    _window.UpdateState(state);
                }
                _cache.MarkShown(scope, state);
            });
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Cancellation caused by Stop is swallowed by the filtered catch above. Any other
            // failure is logged, and the next tick tries again.
            QiLog.error(ex, "字符额度预警检查失败");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// True only if the active user still has the same id and the same token captured at the start
    /// of the check, so a re-login with a new token counts as a new session.
    /// </summary>
    private static bool SessionMatches(string userId, string requestedToken)
    {
        var user = new Curruser().getActiveCurrUser();
        return user is not null && user.curruser_uid == userId && user.curruser_token == requestedToken;
    }

    /// <summary>
    /// Clears the field first and posts Close to the UI thread, so it can be called from a
    /// background continuation.
    /// </summary>
    private void CloseWindow()
    {
        var window = _window;
        _window = null;
        if (window is not null) Dispatcher.UIThread.Post(window.Close);
    }
}
