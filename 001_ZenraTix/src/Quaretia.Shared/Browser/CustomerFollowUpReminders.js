// 重点客户跟进提醒的页面端：各平台适配器(WhatsApp、LINE)把会话中的收发消息交给这里，
// 按消息去重后报告给客户端(reportCustomerFollowUpEvent)，客户端据此判断客户消息是否超时未回复。
// 报告失败的消息留在队列里稍后重报。
(function () {
    'use strict';
    var version = 'customer-follow-up-20261115.1';
    var existing = window.QuaretiaFollowUpReminder;
    if (existing && typeof existing.dispose === 'function') {
        try { existing.dispose(); } catch (_) { }
    }

    var state = { disposed: false, queue: [], seen: {}, seenCount: 0, reported: 0, rejected: 0, incoming: 0, outgoing: 0, snapshots: 0, busy: false, error: '' };

    function bridge() {
        try { return window.chrome.webview.hostObjects.QuaretiaObject; } catch (_) { return null; }
    }

    function iso(value) {
        var time = value instanceof Date ? value.getTime() : typeof value === 'number' ? value : Date.parse(value || '');
        return isNaN(time) ? new Date().toISOString() : new Date(time).toISOString();
    }

    // 页面消息 → CustomerFollowUpMessageEvent
    function enqueue(message, direction) {
        if (state.disposed || !message || !message.messageId || !message.contactId) return false;
        var key = direction + '|' + message.contactId + '|' + message.messageId;
        if (state.seen[key]) return false;
        if (state.seenCount > 4096) { state.seen = {}; state.seenCount = 0; }
        state.seen[key] = true;
        state.seenCount++;
        if (direction === 'incoming') state.incoming++; else state.outgoing++;
        state.queue.push({
            contactId: String(message.contactId), displayName: String(message.displayName || ''),
            selfDisplayName: String(message.selfDisplayName || ''), legacyTitle: String(message.legacyTitle || message.displayName || ''),
            platformAccountKey: String(message.platformAccountKey || ''), messageId: String(message.messageId),
            messageTimeUtc: iso(message.messageTimeUtc), text: String(message.text || '').slice(0, 2000), direction: direction,
            isGroup: message.isGroup === true, isBaseline: message.isBaseline === true, isSynthetic: message.isSynthetic === true
        });
        if (state.queue.length > 256) state.queue.shift();
        flush();
        return true;
    }

    function flush() {
        var b = bridge();
        if (state.disposed || state.busy || !b || state.queue.length === 0) return;
        state.busy = true;
        var item = state.queue[0];
        Promise.resolve(b.reportCustomerFollowUpEvent(JSON.stringify(item))).then(function (accepted) {
            state.queue.shift();
            if (accepted === true) state.reported++; else state.rejected++;
        }).catch(function (error) {
            state.error = String(error && error.message || error);
        }).then(function () {
            state.busy = false;
            if (state.queue.length > 0 && !state.error) flush();
        });
    }

    // 好友列表快照 → CustomerFriendSnapshot
    function reportFriendSnapshot(snapshot) {
        var b = bridge();
        if (state.disposed || !b || !snapshot) return Promise.resolve(false);
        state.snapshots++;
        var body = {
            snapshotId: snapshot.snapshotId || String(Date.now()), platform: snapshot.platform || '',
            platformAccountKey: snapshot.platformAccountKey || '', selfDisplayName: snapshot.selfDisplayName || '',
            capturedUtc: iso(snapshot.capturedUtc || Date.now()), complete: snapshot.complete === true,
            items: (snapshot.items || []).map(function (item) { return { contactId: item.contactId, displayName: item.displayName || '' }; })
        };
        return Promise.resolve(b.reportCustomerFriendSnapshot(JSON.stringify(body))).catch(function () { return false; });
    }

    var timer = window.setInterval(function () { state.error = ''; flush(); }, 5000);

    var api = {
        version: version,
        onIncomingMessage: function (message) { return enqueue(message, 'incoming'); },
        onOutgoingMessage: function (message) { return enqueue(message, 'outgoing'); },
        reportFriendSnapshot: reportFriendSnapshot,
        diagnose: function () {
            return { version: version, pendingEvents: state.queue.length, reported: state.reported, rejected: state.rejected,
                incoming: state.incoming, outgoing: state.outgoing, snapshots: state.snapshots, error: state.error };
        },
        dispose: function () {
            state.disposed = true;
            window.clearInterval(timer);
            if (window.QuaretiaFollowUpReminder === api) delete window.QuaretiaFollowUpReminder;
            return true;
        }
    };
    window.QuaretiaFollowUpReminder = api;
})();
