/*
 * Keeps the injected translation script running in Teams and Discord pages hosted in WebView2.
 * While that script is unhealthy, a send guard holds back native sends of text that the guard's
 * pattern matches. For each site, a public reload method starts a once-only 10-second health loop
 * and runs one check at once. Each check confirms the compose box is present, then installs or
 * verifies the guard. It then tries, in order, a health check, a rebind, a plain injection and a
 * full reset-and-reinject. Checks share per-site state flags and a per-site lock that is tried
 * without waiting, and a failed reset parks the site until a call passes resetAfterNavigation.
 */
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using SukiUI.Toasts;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ZenraTix.Models;
using ZenraTix.TransControls.Chat;
using ChatViewUtil = ZenraTix.Models.ChatViewUtil;

namespace ZenraTix.TransControls.Browser
{
    public partial class ChatWebview2Host
    {
        /// <summary>
        /// Async void, so control returns to the caller at the first await. The loop is started
        /// first so that later health checks still retry when this first check bails out, for
        /// example because the DOM is not ready or another check holds the lock.
        /// </summary>
        public async void reloadTeams()
        {
            StartTeamsHealthCheck();
            await EnsureTeamsScriptReadyAsync("reload");
        }

        private void StartTeamsHealthCheck()
        {
            // Exchange returns the previous value. Only the first call sees 0 and starts the
            // monitor; any later call sees 1 and returns here, so repeated reloads never stack
            // loops.
            if (Interlocked.Exchange(ref _teamsHealthCheckStarted, 1) != 0)
            {
                return;
            }

            _teamsHealthCheckCts = new CancellationTokenSource();
            // The task is discarded, so MonitorTeamsScriptAsync must catch its own exceptions.
            // Cancelling _teamsHealthCheckCts is what ends the loop.
            _ = MonitorTeamsScriptAsync(_teamsHealthCheckCts.Token);
        }

        private async Task MonitorTeamsScriptAsync(CancellationToken cancellationToken)
        {
            try
            {
                // _disposed is also checked on each lap, so a disposed host stops after at most
                // one more 10-second wait, even without cancellation.
                while (!cancellationToken.IsCancellationRequested && !_disposed)
                {
                    // Cancellation interrupts this delay with an OperationCanceledException, which
                    // the first catch swallows only when this token was cancelled.
                    await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
                    await EnsureTeamsScriptReadyAsync("health-check");
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Any other exception that escapes a check lands here and ends monitoring. Nothing
                // in this method resets _teamsHealthCheckStarted, so StartTeamsHealthCheck will
                // not start a new loop afterwards.
                QiLog.error(ex, "[Teams] Health check stopped unexpectedly, engine=WebView2");
            }
        }

        /// <summary>
        /// Runs one escalation pass. Example: on a fresh chat there is no script yet, so the health
        /// check fails; _teamsHasValidatedScript is false, so a plain inject runs and sets it to
        /// true. A later pass that finds the script broken skips the plain inject because the flag
        /// is already true. It goes straight to the reset path and shows the recovery toast on
        /// success.
        /// </summary>
        private async Task EnsureTeamsScriptReadyAsync(string reason, bool resetAfterNavigation = false)
        {
            if (_disposed || _coreWebView2 == null)
            {
                return;
            }

            // Used after navigation. It clears the parked state and forgets the earlier
            // validation, so a plain inject may be tried again and a parked site is checked once
            // more.
            if (resetAfterNavigation)
            {
                _teamsWaitingForManualReload = false;
                _teamsHasValidatedScript = false;
                _isScriptLoading = false;
            }

            // Three gates: a non-Teams URL, a site parked after a failed reset, or another pass
            // holding the lock. WaitAsync(0) does not wait, so when a reload and a health check
            // overlap, the one that loses the lock just returns instead of injecting a second
            // time.
            var currentUrl = getCurrSourceUrl();
            if (!ChatViewUtil.TeamsScriptInjectionValidator.IsTeamsUrl(currentUrl)
                || _teamsWaitingForManualReload
                || !await _teamsScriptValidationLock.WaitAsync(0))
            {
                return;
            }

            // Every early return above happens before the lock is taken, so the finally below
            // releases the lock only on paths that acquired it.
            try
            {
                // Ready requires teams.live.com, a path starting with /v2/, the compose footer,
                // and an editable element inside its ckeditor node or the footer itself. The
                // inline guard uses the same selectors to find its input.
                var domReady = await this.EvaluateJavaScriptAsync<bool>(@"(() => {
    const host = location.hostname.toLowerCase();
    const path = location.pathname.toLowerCase();
    const footer = document.querySelector(""[data-tid='chat-pane-compose-message-footer']"");
    const ckeditor = footer && footer.querySelector(""[data-tid='ckeditor']"");
    const input = ckeditor &&
        (ckeditor.matches(""[contenteditable], [role='textbox']"")
            ? ckeditor : ckeditor.querySelector(""[contenteditable], [role='textbox']"")) ||
        footer && footer.querySelector(""[contenteditable][role='textbox']"");
    return host === 'teams.live.com' && path.indexOf('/v2/') === 0 && !!footer && !!input;
})()");
                // There is no compose box yet, so the script is marked as not loading. The guard
                // and the script are left alone until the next tick.
                if (!domReady)
                {
                    _isScriptLoading = false;
                    return;
                }

                // The guard goes in before any validation or injection so that native sends stay
                // blocked during the gap. A failure is only logged, and the pass continues.
                if (!await InstallTeamsGuardAsync(reason))
                {
                    QiLog.warn($"[Teams] Send guard installation failed, engine=WebView2, reason={reason}, url={currentUrl}");
                }

                // The cheapest path comes first: a script that is already healthy, or can be
                // rebound, needs no injection.
                if (await ValidateAndRebindTeamsScriptAsync())
                {
                    _teamsHasValidatedScript = true;
                    _isScriptLoading = true;
                    return;
                }

                // A plain injection without resetting globals is tried only until one validation
                // has ever succeeded. After that, a failure is treated as a broken script and goes
                // to the reset path.
                if (!_teamsHasValidatedScript && await InjectAndValidateTeamsScriptAsync(reason, resetMarkers: false))
                {
                    _teamsHasValidatedScript = true;
                    _isScriptLoading = true;
                    return;
                }

                // Last resort: dispose both runtimes, clear their globals, reinstall the guard and
                // inject again.
                var recovered = await InjectAndValidateTeamsScriptAsync(reason, resetMarkers: true);

                // Both flags take the result, so on failure the host no longer reports the script
                // as loaded.
                _teamsHasValidatedScript = recovered;
                _isScriptLoading = recovered;
                if (recovered)
                {
                    QiLog.warn($"[Teams] Script reinjection succeeded, engine=WebView2, reason={reason}, url={currentUrl}");
                    ShowTeamsScriptNotification(success: true);
                }
                else
                {
                    // Parks the site. Until a call passes resetAfterNavigation, every later pass,
                    // health checks included, returns at the gate above, so no further
                    // reinjections or toasts occur.
                    _teamsWaitingForManualReload = true;
                    QiLog.warn($"[Teams] Script reinjection failed; waiting for manual reload, engine=WebView2, reason={reason}, url={currentUrl}");
                    ShowTeamsScriptNotification(success: false);
                }
            }
            catch (Exception ex)
            {
                // Only logged; the flags stay as they were and the next health tick retries.
                QiLog.error(ex, $"[Teams] Script validation failed, engine=WebView2, reason={reason}, url={currentUrl}");
            }
            finally
            {
                _teamsScriptValidationLock.Release();
            }
        }

        /// <summary>
        /// Install a send guard for Teams.
        /// While the main script is not confirmed healthy, a keydown Enter blocker and
        /// send-button click and submit blockers prevent Chinese messages from reaching
        /// Teams's native send. A guard script is loaded first; if it is not available or
        /// not healthy, an inline guard is installed instead.
        /// </summary>
        private async Task<bool> InstallTeamsGuardAsync(string reason)
        {
            // With no WebView2 core there is nothing to guard; the caller logs this false as a
            // failed install.
            if (_coreWebView2 == null)
            {
                return false;
            }

            // The guard counts as ready when its LOADED flag is true and its HEALTH function
            // returns true. A throw inside this page-side check reads as not ready.
            var guardReady = await this.EvaluateJavaScriptAsync<bool>(@"(() => {
    try {
        const health = window[""__IQUARETIA_TEAMS_GUARD_HEALTH__""];
        return window[""__IQUARETIA_TEAMS_GUARD_LOADED__""] === true &&
            typeof health === 'function' && health() === true;
    } catch (_) {
        return false;
    }
})()");
            if (guardReady)
            {
                return true;
            }

            // A blank or whitespace-only guard script skips straight to the inline guard.
            var guardScript = ScriptHelper.getTeamsGuardScript();
            if (!string.IsNullOrWhiteSpace(guardScript))
            {
                await _coreWebView2.ExecuteScriptAsync(guardScript);
                // A short pause before re-reading the LOADED and HEALTH globals that the loaded
                // script is expected to set.
                await Task.Delay(50);
                guardReady = await this.EvaluateJavaScriptAsync<bool>(@"(() => {
    try {
        const health = window[""__IQUARETIA_TEAMS_GUARD_HEALTH__""];
        return window[""__IQUARETIA_TEAMS_GUARD_LOADED__""] === true &&
            typeof health === 'function' && health() === true;
    } catch (_) {
        return false;
    }
})()");
                QiLog.info($"[Teams] R2 send guard validation={guardReady}, engine=WebView2, reason={reason}");
            }

            if (guardReady)
            {
                return true;
            }

            // Inline fallback. If a guard runtime object already exists, its rebind result is
            // returned and nothing new is attached. Otherwise capture-phase listeners on document
            // see keydown, click and submit before page handlers do. Each one blocks only when the
            // main script's HEALTH is not true and the input text matches the regex. Enter with
            // Shift or Ctrl, during IME composition, or with keyCode 229 is let through. So are
            // events aimed at the main runtime's native targets, so that its own sends go through.
            // The result is true only on a matching Teams chat page.
            return await this.EvaluateJavaScriptAsync<bool>(@"(() => {
    const runtimeKey = ""__IQUARETIA_TEAMS_GUARD_RUNTIME__"";
    const loadedKey = ""__IQUARETIA_TEAMS_GUARD_LOADED__"";
    const healthKey = ""__IQUARETIA_TEAMS_GUARD_HEALTH__"";
    const rebindKey = ""__IQUARETIA_TEAMS_GUARD_REBIND__"";
    const disposeKey = ""__IQUARETIA_TEAMS_GUARD_DISPOSE__"";
    const existing = window[runtimeKey];
    if (existing && typeof existing.rebind === 'function') return existing.rebind();
    const footer = () => document.querySelector(""[data-tid='chat-pane-compose-message-footer']"");
    const input = () => {
        const root = footer();
        if (!root) return null;
        const ckeditor = root.querySelector(""[data-tid='ckeditor']"");
        if (ckeditor) {
            if (ckeditor.matches(""[contenteditable], [role='textbox']"")) return ckeditor;
            const editable = ckeditor.querySelector(""[contenteditable], [role='textbox']"");
            if (editable) return editable;
        }
        return root.querySelector(""[contenteditable][role='textbox']"");
    };
    const pageMatches = () => location.hostname.toLowerCase() === 'teams.live.com' &&
        location.pathname.toLowerCase().indexOf('/v2/') === 0 &&
        !!footer() && !!input();
    const mainReady = () => { try { const health = window[""__IQUARETIA_TEAMS_HEALTH__""]; return typeof health === 'function' && health() === true; } catch (_) { return false; } };
    const shouldBlock = () => { const element = input(); return !mainReady() && !!element && /[\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFAFF]/.test(element.textContent || ''); };
    const eventPath = event => typeof event.composedPath === 'function' ? event.composedPath() : [];
    const inInput = event => {
        const element = input();
        return !!element && (event.target === element || element.contains(event.target) || eventPath(event).indexOf(element) >= 0);
    };
    const nativeEvent = event => {
        const main = window[""__IQUARETIA_TEAMS_RUNTIME__""];
        if (!main) return false;
        const path = eventPath(event);
        return [main.nativeTarget, main.nativeSendTarget, main.nativeForm, main.nativeSubmitTarget]
            .some(target => !!target && (target === event.target || path.indexOf(target) >= 0 ||
                typeof target.contains === 'function' && target.contains(event.target)));
    };
    const sendTarget = event => {
        const root = footer();
        if (!root) return null;
        const selector = ""[data-tid='sendMessageCommands-send'], [data-iquaretia-teams-send-proxy], #new_btn_div"";
        const path = eventPath(event);
        if (event.target) path.unshift(event.target);
        for (const element of path) {
            if (!element || typeof element.closest !== 'function') continue;
            const target = element.closest(selector);
            if (target && root.contains(target)) return target;
        }
        return null;
    };
    const stop = event => { event.preventDefault(); event.stopPropagation(); event.stopImmediatePropagation(); };
    const keydown = event => {
        if ((event.key === 'Enter' || event.keyCode === 13) && !event.shiftKey && !event.ctrlKey &&
            !event.isComposing && event.keyCode !== 229 && inInput(event) && shouldBlock()) stop(event);
    };
    const click = event => { if (!nativeEvent(event) && sendTarget(event) && shouldBlock()) stop(event); };
    const submit = event => {
        if (nativeEvent(event)) return;
        const element = input();
        const form = element && (element.form || element.closest('form'));
        if (form && (event.target === form || eventPath(event).indexOf(form) >= 0) && shouldBlock()) stop(event);
    };
    const runtime = { disposed: false, rebind: () => !runtime.disposed && pageMatches(), dispose: () => {
        if (runtime.disposed) return true;
        runtime.disposed = true;
        document.removeEventListener('keydown', keydown, true);
        document.removeEventListener('click', click, true);
        document.removeEventListener('submit', submit, true);
        window[loadedKey] = false;
        delete window[healthKey]; delete window[rebindKey]; delete window[disposeKey]; delete window[runtimeKey];
        return true;
    }};
    document.addEventListener('keydown', keydown, true);
    document.addEventListener('click', click, true);
    document.addEventListener('submit', submit, true);
    window[runtimeKey] = runtime;
    window[loadedKey] = true;
    window[healthKey] = () => !runtime.disposed && pageMatches();
    window[rebindKey] = runtime.rebind;
    window[disposeKey] = runtime.dispose;
    return runtime.rebind();
})()");
        }

        /// <summary>
        /// With resetMarkers, the main runtime and the guard are both disposed through their
        /// DISPOSE functions and every marker global is deleted, so the new injection starts from a
        /// clean window. The guard is reinstalled at once because disposal removed its listeners.
        /// </summary>
        private async Task<bool> InjectAndValidateTeamsScriptAsync(string reason, bool resetMarkers)
        {
            if (_coreWebView2 == null)
            {
                return false;
            }

            if (resetMarkers)
            {
                await _coreWebView2.ExecuteScriptAsync(@"(() => {
    try {
        const dispose = window[""__IQUARETIA_TEAMS_DISPOSE__""];
        if (typeof dispose === 'function') dispose();
    } catch (_) {}
    try {
        const guardDispose = window[""__IQUARETIA_TEAMS_GUARD_DISPOSE__""];
        if (typeof guardDispose === 'function') guardDispose();
    } catch (_) {}
    window.__iQuaretia_Teams_Injected = false;
    [""RUNTIME__"", ""LOADED__"", ""ACTIVE__"", ""HEALTH__"", ""REBIND__"", ""DISPOSE__""]
        .forEach(suffix => delete window[""__IQUARETIA_TEAMS_"" + suffix]);
    [""RUNTIME__"", ""LOADED__"", ""HEALTH__"", ""REBIND__"", ""DISPOSE__""]
        .forEach(suffix => delete window[""__IQUARETIA_TEAMS_GUARD_"" + suffix]);
})()");
                await InstallTeamsGuardAsync(reason + "-after-reset");
            }

            // The script body comes from QiUtil.getScriptTxt; an empty or whitespace result fails
            // the attempt before anything is executed.
            var scriptText = await QiUtil.getScriptTxt(93);
            if (string.IsNullOrWhiteSpace(scriptText))
            {
                QiLog.error($"[Teams] Script text is empty, engine=WebView2, reason={reason}, url={getCurrSourceUrl()}");
                return false;
            }

            await _coreWebView2.ExecuteScriptAsync(scriptText);
            // Gives the injected script time to set its globals before the validation below reads
            // them.
            await Task.Delay(350);

            // Stricter than the guard check: the LOADED and ACTIVE flags must be true, HEALTH must
            // return true, and fastSendMessage, resetQuaretiaStatus and
            // iQuaretiaMessageContentTrans must all be functions.
            var validated = await this.EvaluateJavaScriptAsync<bool>(@"(() => {
    try {
        const health = window[""__IQUARETIA_TEAMS_HEALTH__""];
        return window[""__IQUARETIA_TEAMS_LOADED__""] === true &&
            window[""__IQUARETIA_TEAMS_ACTIVE__""] === true &&
            typeof health === 'function' && health() === true &&
            typeof window.fastSendMessage === 'function' &&
            typeof window.resetQuaretiaStatus === 'function' &&
            typeof window.iQuaretiaMessageContentTrans === 'function';
    } catch (_) {
        return false;
    }
})()");
            QiLog.info($"[Teams] Inject script validation={validated}, engine=WebView2, reason={reason}, resetMarkers={resetMarkers}");
            return validated;
        }

        /// <summary>
        /// Returns true if the full check passes. Failing that, it returns true only if the
        /// script's REBIND returns true and HEALTH then returns true; this rebind path does not
        /// check the three global functions again.
        /// </summary>
        private async Task<bool> ValidateAndRebindTeamsScriptAsync()
        {
            var alreadyValid = await this.EvaluateJavaScriptAsync<bool>(@"(() => {
    try {
        const health = window[""__IQUARETIA_TEAMS_HEALTH__""];
        return window[""__IQUARETIA_TEAMS_LOADED__""] === true &&
            window[""__IQUARETIA_TEAMS_ACTIVE__""] === true &&
            typeof health === 'function' && health() === true &&
            typeof window.fastSendMessage === 'function' &&
            typeof window.resetQuaretiaStatus === 'function' &&
            typeof window.iQuaretiaMessageContentTrans === 'function';
    } catch (_) {
        return false;
    }
})()");
            if (alreadyValid)
            {
                return true;
            }

            return await this.EvaluateJavaScriptAsync<bool>(@"(() => {
    try {
        const rebind = window[""__IQUARETIA_TEAMS_REBIND__""];
        const health = window[""__IQUARETIA_TEAMS_HEALTH__""];
        return typeof rebind === 'function' && rebind() === true &&
            typeof health === 'function' && health() === true;
    } catch (_) {
        return false;
    }
})()");
        }

        /// <summary>
        /// Post runs the toast on the Avalonia UI thread. _disposed and the view model are checked
        /// when it runs, because the host may be disposed or the view unbound by then. Success
        /// toasts close after 4 s and failure toasts after 8 s; either closes on click.
        /// </summary>
        private void ShowTeamsScriptNotification(bool success)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (_disposed || _chatView.DataContext is not ChatViewModel viewModel)
                {
                    return;
                }

                viewModel.ToastManager
                    .CreateToast()
                    .OfType(success ? NotificationType.Success : NotificationType.Warning)
                    .Dismiss()
                    .After(TimeSpan.FromSeconds(success ? 4 : 8), true)
                    .Dismiss()
                    .ByClicking()
                    .WithTitle(success ? "Teams脚本已恢复" : "Teams脚本加载失败")
                    .WithContent(success
                        ? "检测到翻译脚本异常，已重新加载。"
                        : "请手动重新加载Teams页面，确认恢复后再发送消息。")
                    .Queue();
            });
        }
        /// <summary>
        /// Discord counterpart of reloadTeams, with its own started flag, token source, lock and
        /// validation flags. Only _isScriptLoading is written by both sites' passes.
        /// </summary>
        public async void reloadDiscord()
        {
            StartDiscordHealthCheck();
            await EnsureDiscordScriptReadyAsync("reload");
        }

        private void StartDiscordHealthCheck()
        {
            // The same once-only start as for Teams, keyed on _discordHealthCheckStarted.
            if (Interlocked.Exchange(ref _discordHealthCheckStarted, 1) != 0)
            {
                return;
            }

            _discordHealthCheckCts = new CancellationTokenSource();
            _ = MonitorDiscordScriptAsync(_discordHealthCheckCts.Token);
        }

        /// <summary>
        /// Same 10-second loop and exit rules as MonitorTeamsScriptAsync.
        /// </summary>
        private async Task MonitorDiscordScriptAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested && !_disposed)
                {
                    await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
                    await EnsureDiscordScriptReadyAsync("health-check");
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "[Discord] Health check stopped unexpectedly, engine=WebView2");
            }
        }

        /// <summary>
        /// The same escalation as EnsureTeamsScriptReadyAsync, using the Discord gates and flags.
        /// Because both sites write _isScriptLoading, its value reflects whichever pass ran last.
        /// </summary>
        private async Task EnsureDiscordScriptReadyAsync(string reason, bool resetAfterNavigation = false)
        {
            if (_disposed || _coreWebView2 == null)
            {
                return;
            }

            if (resetAfterNavigation)
            {
                _discordWaitingForManualReload = false;
                _discordHasValidatedScript = false;
                _isScriptLoading = false;
            }

            var currentUrl = getCurrSourceUrl();
            if (!ChatViewUtil.DiscordScriptInjectionValidator.IsDiscordUrl(currentUrl)
                || _discordWaitingForManualReload
                || !await _discordScriptValidationLock.WaitAsync(0))
            {
                return;
            }

            try
            {
                // Ready requires discord.com, a bottom-bar area with a Slate textbox, and a path
                // matching the regex, which needs two non-empty segments after /channels/. For
                // example, /channels/@me fails but /channels/@me/123 passes.
                var domReady = await this.EvaluateJavaScriptAsync<bool>(@"(() => { const footer = document.querySelector(""div[class*='channelBottomBarArea']""); return location.hostname.toLowerCase() === 'discord.com' && /^\/channels\/[^/]+\/[^/]+/.test(location.pathname) && !!footer && !!footer.querySelector(""div[role='textbox'][data-slate-editor='true']""); })()");
                if (!domReady)
                {
                    _isScriptLoading = false;
                    return;
                }

                if (!await InstallDiscordGuardAsync(reason))
                {
                    QiLog.warn($"[Discord] Send guard installation failed, engine=WebView2, reason={reason}, url={currentUrl}");
                }

                if (await ValidateAndRebindDiscordScriptAsync())
                {
                    _discordHasValidatedScript = true;
                    _isScriptLoading = true;
                    return;
                }

                // Plain injection is tried only before any successful validation, as for Teams.
                if (!_discordHasValidatedScript && await InjectAndValidateDiscordScriptAsync(reason, resetMarkers: false))
                {
                    _discordHasValidatedScript = true;
                    _isScriptLoading = true;
                    return;
                }

                var recovered = await InjectAndValidateDiscordScriptAsync(reason, resetMarkers: true);

                _discordHasValidatedScript = recovered;
                _isScriptLoading = recovered;
                if (recovered)
                {
                    QiLog.warn($"[Discord] Script reinjection succeeded, engine=WebView2, reason={reason}, url={currentUrl}");
                    ShowDiscordScriptNotification(success: true);
                }
                else
                {
                    // Parks Discord checks until a call passes resetAfterNavigation.
                    _discordWaitingForManualReload = true;
                    QiLog.warn($"[Discord] Script reinjection failed; waiting for manual reload, engine=WebView2, reason={reason}, url={currentUrl}");
                    ShowDiscordScriptNotification(success: false);
                }
            }
            catch (Exception ex)
            {
                QiLog.error(ex, $"[Discord] Script validation failed, engine=WebView2, reason={reason}, url={currentUrl}");
            }
            finally
            {
                _discordScriptValidationLock.Release();
            }
        }

        /// <summary>
        /// Install a send guard for Discord.
        /// While the main script is not confirmed healthy, a keydown Enter blocker and
        /// send-button click/submit blockers prevent Chinese messages from reaching Discord's native send path.
        /// A guard script is loaded first; if it is not available or not healthy, an inline guard is installed instead.
        /// </summary>
        private async Task<bool> InstallDiscordGuardAsync(string reason)
        {
            if (_coreWebView2 == null)
            {
                return false;
            }

            // The same readiness test as for Teams: LOADED must be true and HEALTH must return
            // true.
            var guardReady = await this.EvaluateJavaScriptAsync<bool>(@"(() => { try { const health = window[""__IQUARETIA_DISCORD_GUARD_HEALTH__""]; return window[""__IQUARETIA_DISCORD_GUARD_LOADED__""] === true && typeof health === 'function' && health() === true; } catch (_) { return false; } })()");
            if (guardReady)
            {
                return true;
            }

            var guardScript = ScriptHelper.getDiscordGuardScript();
            if (!string.IsNullOrWhiteSpace(guardScript))
            {
                await _coreWebView2.ExecuteScriptAsync(guardScript);
                await Task.Delay(50);
                guardReady = await this.EvaluateJavaScriptAsync<bool>(@"(() => { try { const health = window[""__IQUARETIA_DISCORD_GUARD_HEALTH__""]; return window[""__IQUARETIA_DISCORD_GUARD_LOADED__""] === true && typeof health === 'function' && health() === true; } catch (_) { return false; } })()");
                QiLog.info($"[Discord] R2 send guard validation={guardReady}, engine=WebView2, reason={reason}");
            }

            if (guardReady)
            {
                return true;
            }

            // Inline Discord guard. The inner function returns nothing; the outer expression
            // returns the HEALTH result, which here is runtime.rebind. So true means an undisposed
            // guard on a matching channel page, and an earlier live runtime is rebound rather than
            // duplicated. Compared with Teams, more is let through: Enter with Alt or Meta, and
            // Ctrl-click. shouldBlock also requires pageMatches. The main runtime may claim events
            // through ownsNativeSendEvent. Submit counts only when aimed at the composer or its
            // form, and each block records the event type in a LAST_BLOCK global.
            return await this.EvaluateJavaScriptAsync<bool>(@"(() => {
(function () {
    ""use strict"";
    var prefix = ""__IQUARETIA_DISCORD_GUARD_"";
    var previous = window[prefix + ""RUNTIME__""];
    if (previous && !previous.disposed && typeof previous.rebind === ""function"") { previous.rebind(); return; }
    function composer() { return document.querySelector(""div[class*='channelBottomBarArea']""); }
    function input() { var root = composer(); return root && root.querySelector(""div[role='textbox'][data-slate-editor='true']""); }
    function pageMatches() { return location.hostname.toLowerCase() === ""discord.com"" && /^\/channels\/[^/]+\/[^/]+/.test(location.pathname) && !!input(); }
    function mainReady() {
        try { return typeof window.__IQUARETIA_DISCORD_HEALTH__ === ""function"" && window.__IQUARETIA_DISCORD_HEALTH__() === true; }
        catch (_) { return false; }
    }
    function shouldBlock() {
        var editor = input();
        return pageMatches() && !mainReady() && !!editor && /[\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFAFF]/.test(editor.innerText || editor.textContent || """");
    }
    function path(event) { return typeof event.composedPath === ""function"" ? event.composedPath() : []; }
    function nativeEvent(event) {
        var main = window.__IQUARETIA_DISCORD_RUNTIME__;
        if (!main) return false;
        if (typeof main.ownsNativeSendEvent === ""function"" && main.ownsNativeSendEvent(event)) return true;
        return [main.nativeTarget, main.nativeForm].some(function (target) {
            return !!target && (event.target === target || target.contains(event.target) || path(event).indexOf(target) >= 0);
        });
    }
    function inInput(event) {
        var editor = input();
        return !!editor && (event.target === editor || editor.contains(event.target) || path(event).indexOf(editor) >= 0);
    }
    function sendTarget(event) {
        var selector = ""button[data-testid='send-message-button'], [role='button'][data-testid='send-message-button'], button[class*='sendButton'], button[class*='sendMessage'], [data-iquaretia-discord-send-proxy]"";
        var nodes = [event.target].concat(path(event)), root = composer();
        for (var i = 0; i < nodes.length; i++) {
            var element = nodes[i], button = element && typeof element.closest === ""function"" && element.closest(selector);
            if (button && root && root.contains(button)) return button;
        }
        return null;
    }
    function stop(event) { event.preventDefault(); event.stopPropagation(); event.stopImmediatePropagation(); window.__IQUARETIA_DISCORD_GUARD_LAST_BLOCK__ = event.type; }
    function keydown(event) {
        if ((event.key !== ""Enter"" && event.keyCode !== 13) || event.shiftKey || event.ctrlKey || event.altKey || event.metaKey ||
            event.isComposing || event.keyCode === 229 || nativeEvent(event) || !inInput(event)) return;
        if (shouldBlock()) stop(event);
    }
    function click(event) { if (!event.ctrlKey && !nativeEvent(event) && sendTarget(event) && shouldBlock()) stop(event); }
    function submit(event) {
        var root = composer(), form = root && root.closest(""form"");
        if (!root || (event.target !== form && !root.contains(event.target)) || nativeEvent(event)) return;
        if (shouldBlock()) stop(event);
    }
    var runtime = {
        disposed: false,
        rebind: function () { return !runtime.disposed && pageMatches(); },
        dispose: function () {
            if (runtime.disposed) return true;
            runtime.disposed = true;
            document.removeEventListener(""keydown"", keydown, true);
            document.removeEventListener(""click"", click, true);
            document.removeEventListener(""submit"", submit, true);
            window[prefix + ""LOADED__""] = false;
            [""RUNTIME__"", ""HEALTH__"", ""REBIND__"", ""DISPOSE__""].forEach(function (name) { delete window[prefix + name]; });
            return true;
        }
    };
    document.addEventListener(""keydown"", keydown, true);
    document.addEventListener(""click"", click, true);
    document.addEventListener(""submit"", submit, true);
    window[prefix + ""RUNTIME__""] = runtime;
    window.__IQUARETIA_DISCORD_GUARD_LOADED__ = true;
    window.__IQUARETIA_DISCORD_GUARD_HEALTH__ = runtime.rebind;
    window.__IQUARETIA_DISCORD_GUARD_REBIND__ = runtime.rebind;
    window.__IQUARETIA_DISCORD_GUARD_DISPOSE__ = runtime.dispose;
})();
return typeof window.__IQUARETIA_DISCORD_GUARD_HEALTH__ === 'function' && window.__IQUARETIA_DISCORD_GUARD_HEALTH__() === true;
})()");
        }

        private async Task<bool> InjectAndValidateDiscordScriptAsync(string reason, bool resetMarkers)
        {
            if (_coreWebView2 == null)
            {
                return false;
            }

            if (resetMarkers)
            {
                // Disposes the main runtime and the guard and deletes their globals; unlike Teams,
                // there is no separate injected flag to reset.
                await _coreWebView2.ExecuteScriptAsync(@"(() => { try { const dispose = window[""__IQUARETIA_DISCORD_DISPOSE__""]; if (typeof dispose === 'function') dispose(); } catch (_) {} try { const dispose = window[""__IQUARETIA_DISCORD_GUARD_DISPOSE__""]; if (typeof dispose === 'function') dispose(); } catch (_) {} [""RUNTIME__"", ""LOADED__"", ""ACTIVE__"", ""HEALTH__"", ""REBIND__"", ""DISPOSE__""].forEach(suffix => delete window[""__IQUARETIA_DISCORD_"" + suffix]); [""RUNTIME__"", ""LOADED__"", ""HEALTH__"", ""REBIND__"", ""DISPOSE__""].forEach(suffix => delete window[""__IQUARETIA_DISCORD_GUARD_"" + suffix]); })()");
                await InstallDiscordGuardAsync(reason + "-after-reset");
            }

            // The same empty-script rule as for Teams: nothing is executed and the attempt fails.
            var scriptText = await QiUtil.getScriptTxt(52);
            if (string.IsNullOrWhiteSpace(scriptText))
            {
                QiLog.error($"[Discord] Script text is empty, engine=WebView2, reason={reason}, url={getCurrSourceUrl()}");
                return false;
            }

            await _coreWebView2.ExecuteScriptAsync(scriptText);
            // The same 350 ms settle delay before validation.
            await Task.Delay(350);

            var validated = await this.EvaluateJavaScriptAsync<bool>(@"(() => { try { const health = window[""__IQUARETIA_DISCORD_HEALTH__""]; return window[""__IQUARETIA_DISCORD_LOADED__""] === true && window[""__IQUARETIA_DISCORD_ACTIVE__""] === true && typeof health === 'function' && health() === true && typeof window.fastSendMessage === 'function' && typeof window.resetQuaretiaStatus === 'function' && typeof window.iQuaretiaMessageContentTrans === 'function'; } catch (_) { return false; } })()");
            QiLog.info($"[Discord] Inject script validation={validated}, engine=WebView2, reason={reason}, resetMarkers={resetMarkers}");
            return validated;
        }

        private async Task<bool> ValidateAndRebindDiscordScriptAsync()
        {
            var alreadyValid = await this.EvaluateJavaScriptAsync<bool>(@"(() => { try { const health = window[""__IQUARETIA_DISCORD_HEALTH__""]; return window[""__IQUARETIA_DISCORD_LOADED__""] === true && window[""__IQUARETIA_DISCORD_ACTIVE__""] === true && typeof health === 'function' && health() === true && typeof window.fastSendMessage === 'function' && typeof window.resetQuaretiaStatus === 'function' && typeof window.iQuaretiaMessageContentTrans === 'function'; } catch (_) { return false; } })()");
            if (alreadyValid)
            {
                return true;
            }

            // Rebind fallback, with the same rule as for Teams: REBIND and then HEALTH must both
            // return true.
            return await this.EvaluateJavaScriptAsync<bool>(@"(() => { try { const rebind = window[""__IQUARETIA_DISCORD_REBIND__""], health = window[""__IQUARETIA_DISCORD_HEALTH__""]; return typeof rebind === 'function' && rebind() === true && typeof health === 'function' && health() === true; } catch (_) { return false; } })()");
        }

        private void ShowDiscordScriptNotification(bool success)
        {
            // The same UI-thread toast as for Teams, with Discord titles and text and the same 4 s
            // and 8 s timeouts.
            Dispatcher.UIThread.Post(() =>
            {
                if (_disposed || _chatView.DataContext is not ChatViewModel viewModel)
                {
                    return;
                }

                viewModel.ToastManager
                    .CreateToast()
                    .OfType(success ? NotificationType.Success : NotificationType.Warning)
                    .Dismiss()
                    .After(TimeSpan.FromSeconds(success ? 4 : 8), true)
                    .Dismiss()
                    .ByClicking()
                    .WithTitle(success ? "Discord脚本已恢复" : "Discord脚本加载失败")
                    .WithContent(success
                        ? "检测到翻译脚本异常，已重新加载。"
                        : "请手动重新加载Discord页面，确认恢复后再发送消息。")
                    .Queue();
            });
        }

        /// <summary>
        /// Only the "line" chat type changes the defaults here. It sets the extension id and a
        /// folder resolved by LineExtensionLocator, and throws DirectoryNotFoundException if that
        /// resolves to null, so for this type InstallDefaultExtensions never runs with a missing
        /// folder. Other types keep whatever defaults are already set.
        /// </summary>
        private async Task CreateEnvironmentWithOption()
        {
            if (getChatInfo().chatset_type == "line")
            {
                m_defaultExtensionId = _lineExtId;
                m_defaultExtensionFolderPath = LineExtensionLocator.ResolvePath()
                    ?? throw new DirectoryNotFoundException("LINE扩展文件不完整：缺少manifest.json或index.html。");
            }

            await InstallDefaultExtensions();
        }
    }
}
