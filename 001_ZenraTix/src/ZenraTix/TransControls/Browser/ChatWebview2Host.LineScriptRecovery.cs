/*
 * Checks whether the injected page script is still bound on a LINE or LINEBIZ chat page hosted in
 * WebView2, and restores it when it is not. A variant is resolved from the chat type and URL.
 * Markers and recovery state are cleared when the variant changes or a reset is asked for. A
 * zero-wait semaphore makes overlapping checks drop out instead of queueing. The work then
 * escalates: confirm the page root, install a send guard, try a rebind, inject once, then force
 * reinjection up to twice, recording the outcome in the flags and recovery state.
 */
using Avalonia.Controls;
using Microsoft.Web.WebView2.Core;
using System;
using System.Threading.Tasks;
using ZenraTix.Models;
using ZenraTix.Models.ChatViewUtil;

namespace ZenraTix.TransControls.Browser;

public partial class ChatWebview2Host : NativeControlHost, IDisposable
{
    /// <summary>
    /// strReason labels the log lines, and the value "health-check" is also passed to the recovery
    /// state on failure; resetState forces the validated flags and recovery state back to their
    /// initial values.
    /// </summary>
    async Task validateAndRebindLineScriptAsync( CoreWebView2 coreWebview2, string strReason, bool resetState)
    {
        // A disposed host, or one with no core WebView, returns before any lock is taken.
        if (this._disposed || this._coreWebView2 == null)
        {
            return;
        }

        var chatInfo = getChatInfo();
        var strChatType = chatInfo.chatset_type ?? "";
        var currentUrl = getCurrSourceUrl();
        // A chat type and URL that map to no variant are ignored entirely.
        if (!LineScriptInjectionValidator.TryGetVariant(strChatType, currentUrl, out var strVariant))
        {
            return;
        }

        if( strVariant=="LINE")
        {
            await this.EnsureLineCommentsAsync();
        }
        QiLog.warn($"[{strVariant}] ensure start, reason={strReason}, reset={resetState}, url={currentUrl}, validated={this._lineHasValidatedScript}, waiting={this._lineRecoveryState.WaitingForManualReload}");

        // The comparison is ordinal; on the first call the stored variant is unset, so for example
        // null against "LINE" requests a reset.
        bool resetRequested = !string.Equals(this._lineValidatedVariant,
                                             strVariant,
                                             StringComparison.Ordinal);

        // Only a previously validated variant has markers to clear, so the reset script is skipped
        // when none was stored.
        if (resetRequested &&
            !string.IsNullOrEmpty(this._lineValidatedVariant))
        {
            await this._coreWebView2.ExecuteScriptAsync(
                LineScriptInjectionValidator.GetResetInjectionMarkersScript(
                    this._lineValidatedVariant
                    )
                );
        }

        if (resetState || resetRequested)
        {
            this._lineRecoveryState.Reset();
            this._lineHasValidatedScript = false;
            this._lineValidatedVariant = strVariant;
            this._isScriptLoading = false;
        }

        bool manualWaiting = this._lineRecoveryState.WaitingForManualReload;
        if (!manualWaiting)
        {
            // With a zero timeout WaitAsync returns false at once if another check holds the lock.
            // That call is then treated like manual waiting and returns before the try block, so
            // the finally below releases only a lock this call acquired.
            bool gotLock = await this._lineScriptValidationLock.WaitAsync(0);
            manualWaiting = !gotLock;
        }
        if (manualWaiting)
        {
            return;
        }

        try
        {
            bool isLinePage = await EvaluateJavaScriptAsync<bool>(
                LineScriptInjectionValidator.GetLoggedInPageValidationScript(
                    strVariant
                    )
                );

            // When the page root is not ready, nothing is injected this round and the loading flag
            // is cleared.
            if (!isLinePage)
            {
                this._isScriptLoading = false;
                QiLog.warn($"[{strVariant}] page root not ready, reason={strReason}, url={currentUrl}");
                // For LINEBIZ, a URL that is not a chat route resets the page id, while a chat
                // route only logs a diagnostic and waits for a later call.
                if( strVariant=="LINEBIZ"
                   &&
                   !LineScriptInjectionValidator.IsLineBizChatUrl( currentUrl)
                        )
                {
                    setPageId("000");
                } else if (strVariant == "LINEBIZ")
                {
                    await LogLineDiagnosticAsync(
                        strVariant,
                        "chat route detected; waiting for page root or editor"
                        );
                }
                return;
            }

            // A failed guard install is logged but does not stop validation.
            if (!await InstallLineGuardAsync(strReason, strVariant))
            {
                QiLog.warn($"[{strVariant}] Send guard installation failed, engine=WebView2, reason={strReason}, url={currentUrl}");
            }

            // When the existing script validates and rebinds, no injection is needed, so recovery
            // state is cleared and both flags are set.
            if (await this.ValidateAndRebindLineScriptAsync(strVariant))
            {
                this._lineRecoveryState.Reset();
                this._lineHasValidatedScript = true;
                this._isScriptLoading = true;
                return;
            }

            // The runtime exists but has no composer yet; the flags stay false so a later call
            // retries.
            if (await IsLineRuntimeWaitingForComposerAsync(strVariant))
            {
                this._lineHasValidatedScript = false;
                this._isScriptLoading = false;
                QiLog.warn($"[{strVariant}] runtime registered; waiting for chat editor, reason={strReason}");
                return;
            }

            bool injected;
            bool reInjected = false;

            // A first, non-forced injection is tried only when no script was validated before;
            // after an earlier success, a failed rebind goes straight to forced reinjection.
            if (!this._lineHasValidatedScript)
            {
                injected = await InjectAndValidateLineScriptAsync(strReason, strVariant, false);
            }
            else
            {
                injected = false;
            }

            if (injected)
            {
                this._lineRecoveryState.Reset();
                this._lineHasValidatedScript = true;
                this._isScriptLoading = true;
                return;
            }

            if (await IsLineRuntimeWaitingForComposerAsync(strVariant))
            {
                QiLog.warn($"[{strVariant}] injection registered runtime; waiting for chat editor, reason={strReason}");
                return;
            }

            // Forced reinjection; if it fails, the guard is reinstalled and one more forced try
            // runs with "-after-r2-update" appended to the reason.
            reInjected = await InjectAndValidateLineScriptAsync(strReason, strVariant, true);

            if (!reInjected)
            {
                await InstallLineGuardAsync(strReason + "-after-r2-update", strVariant);
                reInjected = await InjectAndValidateLineScriptAsync(strReason + "-after-r2-update", strVariant, true);
            }
            if (!reInjected && await IsLineRuntimeWaitingForComposerAsync(strVariant))
            {
                this._lineHasValidatedScript = false;
                this._isScriptLoading = false;
                QiLog.warn($"[{strVariant}] recovery registered runtime; waiting for chat editor, reason={strReason}");
                return;
            }

            // Both flags mirror the final reinjection result.
            this._lineHasValidatedScript = reInjected;
            this._isScriptLoading = reInjected;

            if (reInjected)
            {
                this._lineRecoveryState.Reset();
                QiLog.warn($"[{strVariant}] Script reinjection succeeded, engine=WebView2, reason={strReason}, url={currentUrl}");
                ShowLineScriptNotification(strVariant, true, false);
            }
            else
            {
                // CompleteFailure records the failure and returns whether the user should be
                // notified.
                bool shouldNotify = this._lineRecoveryState.CompleteFailure(
                    manualWaiting,
                    strReason is "health-check"
                    );
                QiLog.warn($"[{strVariant}] Script reinjection failed; retryAutomatically={manualWaiting}, waitingForManualReload={this._lineRecoveryState.WaitingForManualReload}, engine=WebView2, reason={strReason}, url={currentUrl}");
                if (shouldNotify)
                {
                    ShowLineScriptNotification(strVariant, false, manualWaiting);
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed, and the finally block still releases the lock.
            QiLog.error(
                ex,
                $"[{strVariant}] Script validation failed, engine=WebView2, reason={strReason}, url={currentUrl}"
                );
        }
        finally
        {
            this._lineScriptValidationLock.Release();
        }
    }

    /// <summary>
    /// Four integer edges of a rectangle, stored in the order Left, Top, Right, Bottom.
    /// </summary>
    private struct NativeClientRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
