/*
 * Part of the WebView2 chat host that handles four page-level jobs. It polls the loaded page for
 * lead-capture diagnostics and writes them to the lead log. It installs the line-comments and
 * Telegram-comments scripts when a probe shows they are missing. It routes new-window requests
 * either to a managed popup or back into the current view. Each async path first captures the
 * current CoreWebView2 instance and URL. After every await it checks them again and drops the
 * result if the control was disposed, the engine was swapped, or the page moved.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZenraTix.Models;
using System.Web;
using Quaretia.Shared.Leads;
using ChatViewUtil = ZenraTix.Models.ChatViewUtil;

namespace ZenraTix.TransControls.Browser;

public partial class ChatWebview2Host : NativeControlHost, IDisposable
{
    /// <summary>
    /// Handler with no return value, so every failure must be caught here. _leadDiagnosticsBusy
    /// stops overlapping probes. No await lies between checking it and setting it. The local
    /// 'acquired' makes sure only the run that set the flag clears it in finally.
    /// </summary>
    async void LeadDiagnosticsTick(object? sender, EventArgs args)
    {
        if (_leadDiagnosticsBusy) return;
        bool acquired = false;
        try
        {
            // A tick that arrives after disposal stops the polling itself instead of touching the
            // freed engine.
            if (_disposed) { StopLeadDiagnostics(); return; }
            if (_isCustom || _coreWebView2 is null) return;
            var url = getCurrSourceUrl();
            if (!Quaretia.Shared.Browser.LeadBrowserDiagnostics.Supports(url)) return;
            // Kept so the result can be thrown away if the engine instance is replaced while the
            // script runs.
            var owner = _coreWebView2;
            _leadDiagnosticsBusy = acquired = true;
            // The script reports a platform only for plain https with no port or credentials on
            // the listed hosts and paths; otherwise it returns just {platform:"unsupported"}.
            // inspect() wraps each runtime's diagnose() call, so a throwing runtime shows as
            // probeFailed rather than failing the whole probe. WaitAsync throws TimeoutException
            // after 3 seconds, and that exception is logged as probe_failed below.
            var raw = await this.EvaluateJavaScriptAsync<string>(@"(function () {
    var page = window.location, platform = ""unsupported"";
    if (page.protocol === ""https:"" && !page.port && !page.username && !page.password) {
        if (page.hostname === ""web.whatsapp.com"") platform = ""whatsapp"";
        if (page.hostname === ""web.telegram.org"" && /^\/a\/?$/.test(page.pathname)) platform = ""telegram-a"";
        if (page.hostname === ""web.telegram.org"" && /^\/k\/?$/.test(page.pathname)) platform = ""telegram-k"";
    }
    if (platform === ""unsupported"") return JSON.stringify({ platform: platform });
    var native = window.__IQUARETIA_CUSTOMER_NATIVE_MESSAGES__, bridge = window.QuaretiaFollowUpReminder,
        capture = window.__IQUARETIA_LEAD_CAPTURE__;
    var adapter = platform === ""whatsapp"" ? window.__IQUARETIA_WHATSAPP_FOLLOW_UP__ :
        platform === ""telegram-a"" ? window.__IQUARETIA_TELEGRAM_A_FOLLOW_UP__ : window.__IQUARETIA_TELEGRAM_K_FOLLOW_UP__;
    var identity = platform === ""whatsapp"" ? window.__IQUARETIA_WHATSAPP_CONTACT_IDENTITY__ :
        platform === ""telegram-a"" ? window.__IQUARETIA_TELEGRAM_A_LEAD_IDENTITY__ : window.__IQUARETIA_TELEGRAM_K_LEAD_IDENTITY__;
    function inspect(runtime) {
        try { return runtime && typeof runtime.diagnose === ""function"" ? runtime.diagnose() || {} : {}; }
        catch (_) { return { probeFailed: true }; }
    }
    var n = inspect(native), f = inspect(adapter), i = inspect(identity), c = inspect(capture), hostPresent = false;
    try { hostPresent = !!(window.QuaretiaObject || window.chrome && window.chrome.webview && window.chrome.webview.hostObjects && window.chrome.webview.hostObjects.QuaretiaObject); }
    catch (_) { }
    return JSON.stringify({
        platform: platform, hostPresent: hostPresent, bridgePresent: !!bridge,
        bridgeVersion: bridge && bridge.version, nativePresent: !!native, nativeVersion: native && native.version,
        adapterPresent: !!adapter, adapterVersion: adapter && adapter.version,
        identityPresent: !!identity, identityVersion: identity && identity.version,
        capturePresent: !!capture, captureVersion: capture && capture.version, captureProbeFailed: c.probeFailed,
        captureStatus: c.status, captureReason: c.reason, captureSource: c.source, captureBusy: c.busy,
        captureAccountAvailable: c.accountAvailable, capturePaginationAvailable: c.paginationAvailable,
        captureTargetReason: c.targetReason, captureDomNodes: c.domNodes, captureNativeCandidates: c.nativeCandidates,
        captureLoadedMessages: c.loadedMessages, captureNativeSourceAvailable: c.nativeSourceAvailable,
        captureInvalidMessageIds: c.invalidMessageIds, captureInvalidDirections: c.invalidDirections, capturePeerMismatches: c.peerMismatches,
        captureScanned: c.scanned, captureReported: c.reported, captureRejected: c.rejected,
        capturePendingDates: c.pendingDates, captureChats: c.chats, captureHistoryRequests: c.historyRequests,
        captureCompleteCoverages: c.completeCoverages, capturePartialCoverages: c.partialCoverages,
        capturePendingCoverages: c.pendingCoverages, captureUnsupportedCoverages: c.unsupportedCoverages,
        captureRequestedFromUtcSeconds: c.requestedFromUtcSeconds, captureRequestedThroughUtcSeconds: c.requestedThroughUtcSeconds,
        captureCoverageFromUtcSeconds: c.coverageFromUtcSeconds, captureCoverageThroughUtcSeconds: c.coverageThroughUtcSeconds,
        identityAccountAvailable: i.accountAvailable, adapterAccountAvailable: f.accountAvailable,
        identityAccountReason: i.accountReason, identityRequireAvailable: i.requireAvailable,
        identityStoreConnAvailable: i.storeConnAvailable, identityConnModuleAvailable: i.connModuleAvailable,
        identityLegacyPrefsAvailable: i.legacyPrefsAvailable, identityMePrefsAvailable: i.mePrefsAvailable,
        identityPnGetterAvailable: i.pnGetterAvailable, identityLidGetterAvailable: i.lidGetterAvailable,
        identityStoreConnIdentityAvailable: i.storeConnIdentityAvailable, identityConnIdentityAvailable: i.connIdentityAvailable,
        identityLegacyIdentityAvailable: i.legacyIdentityAvailable, identityPnIdentityAvailable: i.pnIdentityAvailable,
        identityLidIdentityAvailable: i.lidIdentityAvailable, identityCandidateCount: i.candidateCount,
        identityNamespaceCount: i.namespaceCount, identityPairedSelfIdentity: i.pairedSelfIdentity,
        identitySourceReadFailed: i.sourceReadFailed, identityInvalidSelfIdentity: i.invalidSelfIdentity,
        identitySelfDisplayAvailable: i.selfDisplayAvailable, identitySelfDisplaySource: i.selfDisplaySource,
        nativeProbeFailed: n.probeFailed, adapterProbeFailed: f.probeFailed,
        mode: n.mode, source: n.source, reason: n.reason, textAvailable: n.textAvailable,
        nativePending: n.pending, nativeBaselined: n.baselined, nativeObserved: n.observed, nativeReported: n.reported,
        nativeEventsReceived: n.eventsReceived, nativeRejected: n.rejected, nativeLastRejectReason: n.lastRejectReason,
        waNewTrue: n.waNewTrue, waNewFalse: n.waNewFalse, waNewMissing: n.waNewMissing, waNewOther: n.waNewOther,
        waFreshEvents: n.waFreshEvents, waStaleEvents: n.waStaleEvents, waIncomingFreshEvents: n.waIncomingFreshEvents,
        waFreshNewTrueEvents: n.waFreshNewTrueEvents, waFreshNotNewEvents: n.waFreshNotNewEvents,
        waFirstEventUtcSeconds: n.waFirstEventUtcSeconds, waLastEventUtcSeconds: n.waLastEventUtcSeconds,
        waLatestPlatformMessageUtcSeconds: n.waLatestPlatformMessageUtcSeconds, waEventShapeReadFailures: n.waEventShapeReadFailures,
        getGlobalAvailable: n.getGlobalAvailable, currentUserAvailable: n.currentUserAvailable,
        messagesAvailable: n.messagesAvailable, chatsAvailable: n.chatsAvailable, usersAvailable: n.usersAvailable,
        rootScopeAvailable: n.rootScopeAvailable, addEventListenerAvailable: n.addEventListenerAvailable,
        removeEventListenerAvailable: n.removeEventListenerAvailable, waAccountAvailable: n.waAccountAvailable,
        waCollectionAvailable: n.waCollectionAvailable, waOnAvailable: n.waOnAvailable, waOffAvailable: n.waOffAvailable,
        adapterPending: f.pendingEvents, adapterReported: f.reported, incoming: f.incoming, outgoing: f.outgoing,
        friendReason: f.friendReason, friendScanBusy: f.friendScanBusy, friendScans: f.friendScans,
        friendComplete: f.friendComplete, friendItems: f.friendItems,
        friendAccepted: f.friendAccepted, friendRejected: f.friendRejected,
        conversationReason: f.conversationReason, conversationVerified: f.conversationVerified,
        conversationLastRejectReason: f.conversationLastRejectReason, conversationRejectedTotal: f.conversationRejectedTotal,
        conversationPanels: f.conversationPanels, conversationRouteVerified: f.conversationRouteVerified,
        conversationHeaderVerified: f.conversationHeaderVerified, conversationSelectedRows: f.conversationSelectedRows,
        messageNodes: f.messageNodes, messageLiveEnd: f.messageLiveEnd, messageCandidates: f.messageCandidates,
        messageRejected: f.messageRejected, messageReason: f.messageReason,
        messageLastRejectReason: f.messageLastRejectReason, messageRejectedTotal: f.messageRejectedTotal,
        friendExpectedRows: f.friendExpectedRows, friendVisibleRows: f.friendVisibleRows, friendResolvedRows: f.friendResolvedRows
    });
})()").WaitAsync(TimeSpan.FromSeconds(3));
            // A probe that outlived its page, engine or the control is dropped silently rather
            // than logged against the wrong chat.
            if (_disposed || !ReferenceEquals(owner, _coreWebView2) || url != getCurrSourceUrl()) return;
            LeadDiagnostics.Write("lead.browser.runtime", new
            {
                chat = LeadDiagnostics.Tag(_chatId),
                engine = "WebView2",
                snapshot = Quaretia.Shared.Browser.LeadBrowserDiagnostics.SafeSnapshot(raw)
            });
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, not its message. Nothing is written once the
            // control is disposed.
            if (!_disposed)
                LeadDiagnostics.Write("lead.browser.probe_failed", new
                {
                    chat = LeadDiagnostics.Tag(_chatId),
                    engine = "WebView2",
                    error = ex.GetType().Name
                });
        }
        finally { if (acquired) _leadDiagnosticsBusy = false; }
    }
    /// <summary>
    /// Installs the line-comments script at most once per document generation and URL. It runs one
    /// install at a time and queues a single follow-up when a newer page asks while an install is
    /// in flight.
    /// </summary>
    async Task EnsureLineCommentsAsync()
    {
        // Script calls and the state below are only touched on the UI thread, so calls from other
        // threads are re-dispatched there and awaited.
        if (!Dispatcher.UIThread.CheckAccess())
        { await Dispatcher.UIThread.InvokeAsync(EnsureLineCommentsAsync); return; }
        var owner = _coreWebView2;
        var url = getCurrSourceUrl();
        if (_disposed || _isCustom || owner is null
            || !Quaretia.Shared.Browser.LineCommentsScriptContract.Supports(getChatInfo().chatset_type, url)) return;
        // _archiveDocumentGeneration changes per loaded document. It lets Current() tell a reload
        // of the same URL apart from the page the install started on.
        int generation=Volatile.Read(ref _archiveDocumentGeneration);
        // Wait(0) never blocks. If an install is already running for this same generation and URL,
        // it covers this request. Otherwise the retry flag is set so the running install schedules
        // another pass when it ends.
        if (!_lineCommentsLock.Wait(0))
        {
            if(generation!=_lineCommentsRunningGeneration||url!=_lineCommentsRunningUrl)
                Interlocked.Exchange(ref _lineCommentsRetryRequested,1);
            return;
        }
        _lineCommentsRunningGeneration=generation;_lineCommentsRunningUrl=url;
        bool Current()=>!_disposed&&ReferenceEquals(owner,_coreWebView2)
            && generation==Volatile.Read(ref _archiveDocumentGeneration)&&url==getCurrSourceUrl();
        try
        {
            // ExecuteScriptAsync returns the result as JSON, so an already-installed runtime comes
            // back as the literal text "true".
            var probe=await owner.ExecuteScriptAsync(Quaretia.Shared.Browser.LineCommentsScriptContract.Probe(true))
                .WaitAsync(TimeSpan.FromSeconds(2));
            if (!Current()||probe=="true") return;
            var script=Quaretia.Shared.Browser.LineCommentsScriptContract.LoadEmbeddedScript(typeof(Quaretia.Shared.Browser.LineCommentsScriptContract).Assembly, false);
            // Checked again because loading the embedded script happens after the probe, and the
            // page may have changed in between.
            if(Current())await owner.ExecuteScriptAsync(Quaretia.Shared.Browser.LineCommentsScriptContract.Wrap(script,url))
                .WaitAsync(TimeSpan.FromSeconds(2));
        }
        catch (Exception ex)
        {
            QiLog.error(ex,"[LINE/comments] WebView2 installation failed; next page check retries");
        }
        finally
        {
            // Released before the retry is posted, so the posted run can take the lock. Exchange
            // clears the flag, so any number of queued requests collapse into one retry.
            _lineCommentsLock.Release();
            if(Interlocked.Exchange(ref _lineCommentsRetryRequested,0)!=0&&!_disposed)
                Dispatcher.UIThread.Post(()=>_=EnsureLineCommentsAsync());
        }
    }
    /// <summary>
    /// Installs the Telegram comments runtime when the page is a recognised Telegram web version
    /// and the probe reports it absent. A call that finds the lock busy simply returns and relies
    /// on the next page check.
    /// </summary>
    async Task EnsureTelegramCommentsReadyAsync()
    {
        // The lock is taken last in this condition, so an early return from any other test never
        // holds it. Once taken, the finally below always releases it.
        var owner=_coreWebView2;var currentUrl=getCurrSourceUrl();if(_disposed||owner is null||
            !ChatViewUtil.TelegramScriptInjectionValidator.TryGetWebVersion(currentUrl,out var version)||
            !await _telegramCommentsValidationLock.WaitAsync(0))return;
        bool Current()=>!_disposed&&ReferenceEquals(owner,_coreWebView2)&&string.Equals(currentUrl,getCurrSourceUrl(),StringComparison.Ordinal);
        try
        {
            // A true probe means the runtime is already present, and nothing is injected.
            if(await this.EvaluateJavaScriptAsync<bool>(Quaretia.Shared.Browser.TelegramCommentsScriptContract
                .GetRuntimeProbeExpression(true,true))||!Current())return;
            var script=Quaretia.Shared.Browser.TelegramCommentsScriptContract
                .LoadEmbeddedScript(typeof(Quaretia.Shared.Browser.TelegramCommentsScriptContract).Assembly, false);
            // The guard re-checks the live location inside the page, so the script does nothing if
            // navigation happened before it ran. Trailing slashes are stripped and case is
            // ignored. For example, version "A" with path "/a/" gives "/a", which matches "/a".
            var wrapped=$@"(function () {{
    if (window.location.protocol !== 'https:' || window.location.hostname !== 'web.telegram.org' ||
        window.location.pathname.toLowerCase().replace(/\/+$/, '') !== '/{version.ToLowerInvariant()}') return;
    {script}
}})();";
            if(!Current())return;await owner.ExecuteScriptAsync(wrapped);
            // A second probe with different arguments runs after injection. The warning is logged
            // when the page is still current and this probe returns false.
            bool ready=Current()&&!await this.EvaluateJavaScriptAsync<bool>(
                Quaretia.Shared.Browser.TelegramCommentsScriptContract.GetRuntimeProbeExpression(false,true));
            if(ready)QiLog.warn("[Telegram/comments] Runtime not ready, engine=WebView2; retrying on the next page check.");
        }
        catch(Exception ex){QiLog.error(ex,"[Telegram/comments] Initialization failed, engine=WebView2");}
        finally{_telegramCommentsValidationLock.Release();}
    }
    /// <summary>
    /// Static, so this single permit is shared by every host instance in the process.
    /// </summary>
    static readonly SemaphoreSlim s_initLock = new(1, 1);
    /// <summary>
    /// Handler with no return value. Every outcome of the managed branch must reach
    /// deferral.Complete(), or the new-window request stays pending.
    /// </summary>
    private async void CoreWebView2_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        var url = e.Uri ?? string.Empty;
        var tiktokFacebookPopup = IsTiktokFacebookPopup(url);
        if (ShouldOpenInManagedPopup(url))
        {
            // The deferral makes WebView2 wait for the async popup creation before it acts on
            // Handled and NewWindow.
            var deferral = e.GetDeferral();
            try
            {
                // Remembers the TikTok page that opened the Facebook popup, only when the current
                // source is a TikTok page.
                if (tiktokFacebookPopup && ZenraTix.Models.ChatViewUtil.TiktokFacebookLoginPolicy.IsTiktokPage(_coreWebView2?.Source)) _tiktokFacebookReturnUrl = _coreWebView2.Source;
                QiLog.info(tiktokFacebookPopup ? "[TikTok/login] open Facebook authorization popup" : $"[WebView2] open managed popup: {url}");
                // ConfigureAwait(true) resumes on the captured context, so the event args are set
                // from the same context that raised the event.
                var popupCore = await CreateManagedPopupAsync(url, IsGoogleAuthUrl(url), tiktokFacebookPopup).ConfigureAwait(true);
                // Setting NewWindow hands the request to the managed popup's engine. If no popup
                // was created, a TikTok Facebook request leaves Handled unset, so WebView2 opens
                // its own popup. Any other non-blank URL is loaded in this view instead.
                if (popupCore != null)
                {
                    e.Handled = true;
                    e.NewWindow = popupCore;
                }
                else if (tiktokFacebookPopup) QiLog.warn("[TikTok/login] managed popup unavailable; using WebView2 popup");
                else if (!string.IsNullOrWhiteSpace(url)) _coreWebView2?.Navigate(url);
            }
            catch (Exception ex)
            {
                QiLog.error(ex, tiktokFacebookPopup ? "[TikTok/login] Facebook popup initialization failed" : $"[WebView2] managed popup failed: {url}");
            }
            finally
            {
                deferral.Complete();
            }
            return;
        }

        // Other requests never open a window: the request is marked handled and a non-blank URL
        // loads in place.
        e.Handled = true;
        if (!string.IsNullOrWhiteSpace(url)) _coreWebView2?.Navigate(url);
    }
}
