using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Quaretia.Shared.Browser
{
    /// <summary>Read-only lead capture diagnostics. The script path does not append or acknowledge.</summary>
    internal static class LeadBrowserDiagnostics
    {
        /// <summary>Runtime versions, readiness, rejection reasons, durable pending state,
        /// and counts only.</summary>
        public const string Probe = @"(function () {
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
})()";

        public static bool Supports(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps ||
                !uri.IsDefaultPort || !string.IsNullOrEmpty(uri.UserInfo)) return false;
            return uri.Host == "web.whatsapp.com" ||
                (uri.Host == "web.telegram.org" && uri.AbsolutePath is "/a" or "/a/" or "/k" or "/k/");
        }

        public static IReadOnlyDictionary<string, object?> SafeSnapshot(string json)
        {
            var result = new Dictionary<string, object?>();
            if (string.IsNullOrWhiteSpace(json) || json.Length > 16_384)
                return new Dictionary<string, object?> { ["probeResult"] = "unavailable" };
            try
            {
                using JsonDocument document = JsonDocument.Parse(json);
                JsonElement root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object) throw new JsonException();
                foreach (string field in new[] {
                        "hostPresent", "bridgePresent", "nativePresent", "adapterPresent", "identityPresent",
                        "identityAccountAvailable", "adapterAccountAvailable",
                        "nativeProbeFailed", "adapterProbeFailed", "textAvailable", "friendScanBusy",
                        "getGlobalAvailable", "currentUserAvailable", "messagesAvailable", "chatsAvailable",
                        "usersAvailable", "rootScopeAvailable", "addEventListenerAvailable",
                        "removeEventListenerAvailable", "waAccountAvailable", "waCollectionAvailable",
                        "waOnAvailable", "waOffAvailable", "conversationVerified", "conversationRouteVerified",
                        "conversationHeaderVerified", "messageLiveEnd", "identityRequireAvailable",
                        "identityStoreConnAvailable", "identityConnModuleAvailable", "identityLegacyPrefsAvailable",
                        "identityMePrefsAvailable", "identityPnGetterAvailable", "identityLidGetterAvailable",
                        "identityStoreConnIdentityAvailable", "identityConnIdentityAvailable",
                        "identityLegacyIdentityAvailable", "identityPnIdentityAvailable", "identityLidIdentityAvailable",
                        "identityPairedSelfIdentity", "identitySourceReadFailed", "identityInvalidSelfIdentity",
                        "identitySelfDisplayAvailable", "capturePresent", "captureProbeFailed", "captureBusy",
                        "captureAccountAvailable", "capturePaginationAvailable", "captureNativeSourceAvailable" })
                    if (root.TryGetProperty(field, out JsonElement value) &&
                        value.ValueKind is JsonValueKind.True or JsonValueKind.False) result[field] = value.GetBoolean();
                foreach (string field in new[] {
                        "nativePending", "nativeBaselined", "nativeObserved", "nativeReported",
                        "adapterPending", "adapterReported", "incoming", "outgoing", "friendScans", "friendComplete",
                        "friendItems", "friendAccepted", "friendRejected",
                        "nativeEventsReceived", "nativeRejected", "conversationPanels", "conversationSelectedRows",
                        "messageNodes", "messageCandidates", "messageRejected", "friendExpectedRows",
                        "friendVisibleRows", "friendResolvedRows",
                        "conversationRejectedTotal", "messageRejectedTotal", "identityCandidateCount",
                        "identityNamespaceCount", "waNewTrue", "waNewFalse", "waNewMissing", "waNewOther",
                        "waFreshEvents", "waStaleEvents", "waIncomingFreshEvents", "waFreshNewTrueEvents",
                        "waFreshNotNewEvents", "waFirstEventUtcSeconds", "waLastEventUtcSeconds",
                        "waLatestPlatformMessageUtcSeconds", "waEventShapeReadFailures",
                        "captureScanned", "captureReported",
                        "captureRejected", "capturePendingDates", "captureChats", "captureHistoryRequests",
                        "captureCompleteCoverages", "capturePartialCoverages", "capturePendingCoverages",
                        "captureUnsupportedCoverages", "captureRequestedFromUtcSeconds",
                        "captureRequestedThroughUtcSeconds", "captureCoverageFromUtcSeconds",
                        "captureCoverageThroughUtcSeconds", "captureDomNodes", "captureNativeCandidates",
                        "captureLoadedMessages", "captureInvalidMessageIds", "captureInvalidDirections",
                        "capturePeerMismatches" })
                    if (root.TryGetProperty(field, out JsonElement value) && value.ValueKind == JsonValueKind.Number &&
                        value.TryGetInt64(out long number) && number >= 0) result[field] = number;
                foreach (string field in new[] {
                        "bridgeVersion", "nativeVersion", "adapterVersion", "identityVersion", "captureVersion" })
                    if (root.TryGetProperty(field, out JsonElement value) &&
                        value.ValueKind == JsonValueKind.String &&
                        Regex.IsMatch(value.GetString() ?? "", "^[a-z-]{1,64}-[0-9]{8}\\.[0-9]{1,4}$"))
                        result[field] = value.GetString();
                foreach (string field in new[] {
                        "platform", "mode", "source", "reason", "friendReason",
                        "nativeLastRejectReason", "conversationReason", "messageReason",
                        "conversationLastRejectReason", "messageLastRejectReason",
                        "identityAccountReason", "captureStatus", "captureReason", "captureSource",
                        "captureTargetReason", "identitySelfDisplaySource" })
                    if (root.TryGetProperty(field, out JsonElement value) && value.ValueKind == JsonValueKind.String)
                    {
                        string text = value.GetString() ?? "";
                        result[field] = IsKnownToken(field, text) ? text : "unrecognized";
                    }
            }
            catch (JsonException)
            {
                result.Clear();
                result["probeResult"] = "invalid_json";
            }
            return result;
        }

        private static bool IsKnownToken(string field, string value) => field switch
        {
            "platform" => value is "telegram-a" or "telegram-k" or "whatsapp" or "unsupported",
            "mode" => value is "all-loaded-chats" or "native-events" or "current-chat-fallback",
            "source" => value is "" or "whatsapp.Msg.add" or "telegram-a.messages.byChatId" or
                                 "telegram-k.history_multiappend",
            "reason" => value is "" or "native_text_unavailable" or "native_shape_changed" or
                                 "native_interface_unavailable",
            "identitySelfDisplaySource" => value is "unavailable" or "conflict" or "profile_preferences" or
                                                 "self_profile" or "self_message" or "self_phone",
            "captureStatus" => value is "pending" or "partial" or "complete" or "unsupported",
            "captureTargetReason" => value is "not_checked" or "operations_unavailable" or
                                              "target_unavailable" or "account_mismatch" or
                                              "excluded_conversation" or "invalid_peer" or "available",
            "captureSource" => value is "wa" or "tga" or "tgk" or "whatsapp-native-history" or
                                      "telegram-a-loaded-cache" or "tga-current-chat-loaded" or
                                      "tgk-current-chat-loaded" or "whatsapp-loaded-cache" or
                                      "telegram-k-native-history" or "wa-current-chat-dom" or
                                      "tga-current-chat-dom" or "tgk-current-chat-dom" or
                                      "wa-current-chat-loaded" or "",
            "captureReason" => value is "initializing" or "self_account_unavailable" or "message_date_unavailable" or
                                       "only_loaded_current_chat" or "host_capture_bridge_unavailable" or
                                       "business_window_unavailable" or "business_window_not_started" or
                                       "scanning" or "history_source_unavailable" or
                                       "business_boundary_observed" or "available_history_boundary" or
                                       "native_history_source_failed" or "history_metadata_unavailable" or
                                       "capture_retry_required" or "history_request_failed" or
                                       "history_cursor_stalled" or "local_store_retry" or
                                       "history_continues" or "capture_batch_continues" or
                                       "business_window_scanned" or "history_pagination_unavailable" or
                                       "history_shape_changed" or "message_identity_or_direction_unavailable" or
                                       "open_private_conversation_required" or "excluded_non_customer_conversation",
            "identityAccountReason" => value is "available" or "account_unavailable" or "self_alias_conflict" or
                                              "wrong_page" or "invalid_self_identity" or "unverified_self_alias" or
                                              "conflicting_self_identity",
            "nativeLastRejectReason" => value is "runtime_disposed" or "platform_changed" or "pending_overflow" or
                                                 "outgoing_message" or "storage_mismatch" or "account_changed" or
                                                 "message_not_new" or "sender_mismatch" or "sending_message" or
                                                 "duplicate_message" or "message_not_fresh" or
                                                 "ephemeral_message" or "scheduled_message" or
                                                 "message_id_invalid" or "ciphertext_pending" or
                                                 "peer_invalid" or "service_peer" or "self_peer" or
                                                 "native_text_unavailable" or "private_peer_unverified" or
                                                 "message_shape_invalid" or "group_message" or "",
            "friendReason" => value is "not_scanned" or "snapshot_bridge_unavailable" or
                                       "account_unavailable" or "main_list_unavailable" or
                                       "row_count_unavailable" or "search_active" or "scanning" or
                                       "accepted" or "account_changed" or "incomplete_rows" or
                                       "bridge_rejected" or "list_changed" or "scroll_interrupted" or
                                       "item_limit" or "empty_list" or "scan_limit" or
                                       "ambiguous_rows" or "page_unavailable" or "scan_busy" or
                                       "list_filter_unverified" or "identity_resolver_unavailable" or
                                       "scroll_host_unavailable" or "passive_capture_only" or "",
            "conversationReason" or "conversationLastRejectReason" => value is "not_scanned" or
                                       "no_active_panel" or "ambiguous_title" or "header_mismatch" or
                                       "ambiguous_panels" or "no_selected_chat" or
                                       "panel_identity_unavailable" or "duplicate_contact" or
                                       "panel_unavailable" or "layout_unavailable" or
                                       "selection_mismatch" or "header_identity_unavailable" or
                                       "route_mismatch" or "ambiguous_selection" or
                                       "selected_identity_unavailable" or "verified",
            "messageReason" or "messageLastRejectReason" => value is "not_scanned" or
                                       "conversation_unavailable" or "candidate_status_pending" or
                                       "history_baseline" or "no_message_nodes" or "not_live_end" or
                                       "no_new_messages" or "candidate_identity_rejected" or
                                       "candidate_not_fresh" or "candidate_metadata_unavailable" or
                                       "candidate_sender_mismatch" or "tail_anchor_unavailable" or
                                       "emitted",
            _ => false
        };
    }
}
