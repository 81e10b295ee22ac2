// 进粉采集(WhatsApp、Telegram)：每隔几秒查看当前打开的一对一会话。先向客户端要采集计划
// (QuaretiaObject.getLeadCapturePlan)，计划启用时把业务时间窗内、尚未报告的消息逐条报告
// (reportCustomerLeadCapture)，再报告这次扫描覆盖的时间段(reportLeadCoverage)。
// 账号、联系人与消息取自平台的标识脚本(__IQUARETIA_WHATSAPP_CONTACT_IDENTITY__ 或
// __IQUARETIA_TELEGRAM_A/K_LEAD_IDENTITY__)；只采集页面上已加载的消息。
(function () {
    'use strict';
    var version = 'lead-capture-20261115.1';
    var existing = window.__IQUARETIA_LEAD_CAPTURE__;
    if (existing && typeof existing.dispose === 'function') {
        try { existing.dispose(); } catch (_) { }
    }

    var startedUtc = Date.now();
    var state = {
        disposed: false, busy: false, status: 'starting', reason: '', targetReason: '', accountAvailable: false,
        domNodes: 0, loadedMessages: 0, scanned: 0, reported: 0, rejected: 0, chats: 0, reportedIds: {}, chatKeys: {},
        completeCoverages: 0, partialCoverages: 0, requestedFrom: 0, requestedThrough: 0, coverageFrom: 0, coverageThrough: 0, error: ''
    };

    function bridge() {
        try { return window.chrome.webview.hostObjects.QuaretiaObject; } catch (_) { return null; }
    }

    function platform() {
        var host = window.location.hostname.toLowerCase();
        var path = window.location.pathname.toLowerCase().replace(/\/+$/, '');
        if (host === 'web.whatsapp.com') return { name: 'whatsapp', identity: window.__IQUARETIA_WHATSAPP_CONTACT_IDENTITY__ };
        if (host === 'web.telegram.org' && path === '/a') return { name: 'telegram', identity: window.__IQUARETIA_TELEGRAM_A_LEAD_IDENTITY__ };
        if (host === 'web.telegram.org' && path === '/k') return { name: 'telegram', identity: window.__IQUARETIA_TELEGRAM_K_LEAD_IDENTITY__ };
        return null;
    }

    function iso(ms) { return new Date(ms).toISOString(); }
    function seconds(ms) { return ms ? Math.floor(ms / 1000) : 0; }
    function parse(json) { return typeof json === 'string' ? JSON.parse(json) : json || {}; }

    function scan() {
        var b = bridge(), p = platform();
        if (state.disposed || state.busy || !b || !p) return Promise.resolve(false);
        var id = p.identity;
        if (!id || typeof id.accountKey !== 'function' || typeof id.currentChat !== 'function' || typeof id.messages !== 'function') {
            state.status = 'waiting';
            state.reason = 'identity_runtime_unavailable';
            return Promise.resolve(false);
        }
        var account = id.accountKey(), chat = id.currentChat();
        state.accountAvailable = !!account;
        if (!account || !chat || !chat.contactKey || chat.isGroup) {
            state.status = 'waiting';
            state.targetReason = !account ? 'account_unavailable' : chat && chat.isGroup ? 'group_chat' : 'conversation_unavailable';
            return Promise.resolve(false);
        }
        state.targetReason = '';
        var selfName = typeof id.selfDisplayName === 'function' ? id.selfDisplayName() : '';
        var request = { platform: p.name, platformAccountKey: account, selfDisplayName: selfName, contactId: chat.contactKey };
        state.busy = true;
        return Promise.resolve(b.getLeadCapturePlan(JSON.stringify(request))).then(function (json) {
            var plan = parse(json);
            if (state.disposed) return false;
            if (plan.enabled !== true) {
                state.status = 'disabled';
                state.reason = plan.reason || 'plan_disabled';
                return false;
            }
            state.status = 'capturing';
            state.reason = '';
            return capture(b, p, id, chat, account, selfName, plan);
        }).catch(function (error) {
            state.status = 'error';
            state.error = String(error && error.message || error);
            return false;
        }).then(function (result) {
            state.busy = false;
            return result;
        });
    }

    function capture(b, p, id, chat, account, selfName, plan) {
        var from = Date.parse(plan.fromUtc || '') || 0, through = Date.parse(plan.throughUtc || '') || Date.now();
        var list = id.messages();
        state.domNodes = state.loadedMessages = list.length;
        if (!state.chatKeys[chat.contactKey]) { state.chatKeys[chat.contactKey] = true; state.chats++; }
        var known = state.reportedIds[plan.epoch + '|' + chat.contactKey] || (state.reportedIds[plan.epoch + '|' + chat.contactKey] = {});
        var times = list.map(function (m) { return m.timeUtc; }).filter(function (t) { return t > 0; });
        var oldest = times.length ? Math.min.apply(null, times) : 0;
        var hasOutgoing = false, reports = [], scanned = 0;
        list.forEach(function (message, index) {
            // 页面上没有时间的消息(图片等)不采集
            var time = message.timeUtc;
            scanned++;
            if (time && time >= from && time <= through && !known[message.messageId]) {
                reports.push({
                    messageId: message.messageId,
                    body: {
                        platform: p.name, platformAccountKey: account, contactId: chat.contactKey, displayName: chat.title,
                        selfDisplayName: selfName, messageId: message.messageId, text: message.text, translatedText: message.translatedText || '',
                        captureSource: time >= startedUtc ? 'live' : 'history', friendListRequired: plan.friendListRequired === true,
                        direction: message.outgoing ? 'outgoing' : 'incoming', chatPolicyVersion: plan.chatPolicyVersion || 0,
                        historyBoundaryUtc: oldest ? iso(oldest) : iso(time), historyMessageCount: index, historyHasOutgoing: hasOutgoing,
                        historyReliable: false, historyEvidenceUtc: iso(Date.now()), messageTimeUtc: iso(time), capturedUtc: iso(Date.now()),
                        epoch: plan.epoch || 0, isGroup: false
                    }
                });
            }
            if (message.outgoing) hasOutgoing = true;
        });
        state.scanned += scanned;
        state.requestedFrom = from;
        state.requestedThrough = through;
        var reported = 0;
        var next = Promise.resolve();
        reports.forEach(function (item) {
            next = next.then(function () {
                return Promise.resolve(b.reportCustomerLeadCapture(JSON.stringify(item.body))).then(function (accepted) {
                    if (accepted === true) { known[item.messageId] = true; reported++; state.reported++; } else state.rejected++;
                });
            });
        });
        return next.then(function () {
            var reachedFrom = oldest > 0 && oldest <= from;
            state.coverageFrom = oldest || through;
            state.coverageThrough = Date.now();
            if (reachedFrom) state.completeCoverages++; else state.partialCoverages++;
            return b.reportLeadCoverage(JSON.stringify({
                platform: p.name, platformAccountKey: account, contactId: chat.contactKey,
                status: reachedFrom ? 'complete' : 'partial', reason: reachedFrom ? '' : 'loaded_messages_only', source: 'dom',
                nextOffsetId: '', lastMessageId: list.length ? list[list.length - 1].messageId : '',
                coverageFromUtc: iso(state.coverageFrom), coverageThroughUtc: iso(state.coverageThrough),
                requestedFromUtc: iso(from || state.coverageFrom), requestedThroughUtc: iso(through), scanFromNewest: true,
                epoch: plan.epoch || 0, observedUtc: iso(Date.now()), scannedMessages: scanned, reportedMessages: reported,
                isHistoryEnd: false, reachedEnabledFrom: reachedFrom, historyPaginationAvailable: false
            }));
        }).then(function () { return true; });
    }

    var timer = window.setInterval(scan, 5000);

    var api = {
        version: version,
        scan: scan,
        diagnose: function () {
            return {
                version: version, status: state.status, reason: state.reason, source: 'dom', busy: state.busy,
                accountAvailable: state.accountAvailable, paginationAvailable: false, targetReason: state.targetReason,
                domNodes: state.domNodes, nativeCandidates: 0, loadedMessages: state.loadedMessages, nativeSourceAvailable: false,
                invalidMessageIds: 0, invalidDirections: 0, peerMismatches: 0, scanned: state.scanned, reported: state.reported,
                rejected: state.rejected, pendingDates: 0, chats: state.chats, historyRequests: 0,
                completeCoverages: state.completeCoverages, partialCoverages: state.partialCoverages, pendingCoverages: 0,
                unsupportedCoverages: 0, requestedFromUtcSeconds: seconds(state.requestedFrom),
                requestedThroughUtcSeconds: seconds(state.requestedThrough), coverageFromUtcSeconds: seconds(state.coverageFrom),
                coverageThroughUtcSeconds: seconds(state.coverageThrough), error: state.error
            };
        },
        dispose: function () {
            state.disposed = true;
            window.clearInterval(timer);
            if (window.__IQUARETIA_LEAD_CAPTURE__ === api) delete window.__IQUARETIA_LEAD_CAPTURE__;
            return true;
        }
    };
    window.__IQUARETIA_LEAD_CAPTURE__ = api;
})();
