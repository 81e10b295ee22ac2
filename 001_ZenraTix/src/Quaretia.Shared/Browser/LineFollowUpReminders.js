// 重点客户跟进提醒的 LINE 适配器：LINE 扩展页中，当前一对一会话(地址中的 /chats/U...)新出现的收发消息
// 逐条交给 QuaretiaFollowUpReminder；第一次看到某个会话时只把最新一条作为基线。
(function () {
    'use strict';
    var version = 'line-follow-up-20261115.1';
    var existing = window.__IQUARETIA_LINE_FOLLOW_UP__;
    if (existing && typeof existing.dispose === 'function') {
        try { existing.dispose(); } catch (_) { }
    }

    var state = { disposed: false, chats: {}, scans: 0, reported: 0, incoming: 0, outgoing: 0, conversationReason: '', messageNodes: 0 };

    function contactId() {
        var match = decodeURIComponent(window.location.hash || '').match(/\/chats?\/(U[0-9A-Za-z_-]+)(?:[/?]|$)/);
        return match ? 'line:user:' + match[1] : '';
    }

    function peerTitle() {
        var root = document.querySelector("[class*='chatroomHeader-module__'], [class*='chatroom-module__header']");
        var title = root && root.querySelector("[class*='title'], h1, h2, strong");
        return title ? (title.textContent || '').trim() : '';
    }

    // 当前会话中已加载的消息：[data-message-id] 行，本人发出的行带 reverse/mine 样式
    function messages() {
        var rows = document.querySelectorAll("[data-message-id], [class*='message-module__message'][data-id]");
        return Array.prototype.map.call(rows, function (row) {
            var text = row.querySelector("[class*='textMessageContent'], [class*='text-module__'], pre, span");
            return {
                messageId: row.getAttribute('data-message-id') || row.getAttribute('data-id'),
                outgoing: /reverse|mine|right/i.test(String(row.className || '')),
                text: text ? String(text.textContent || '').trim() : ''
            };
        }).filter(function (item) { return !!item.messageId; });
    }

    function scan() {
        if (state.disposed) return false;
        state.scans++;
        var core = window.QuaretiaFollowUpReminder, contact = contactId();
        if (!core || !contact) {
            state.conversationReason = !core ? 'runtime_unavailable' : 'conversation_unavailable';
            return false;
        }
        state.conversationReason = '';
        var list = messages();
        state.messageNodes = list.length;
        var known = state.chats[contact];
        var first = !known;
        if (first) known = state.chats[contact] = {};
        var title = peerTitle();
        list.forEach(function (message, index) {
            if (known[message.messageId]) return;
            known[message.messageId] = true;
            if (first && index !== list.length - 1) return;
            var event = { contactId: contact, displayName: title, legacyTitle: title, platformAccountKey: '',
                messageId: 'line-message:' + message.messageId, messageTimeUtc: Date.now(), text: message.text, isGroup: false, isBaseline: first };
            if (message.outgoing ? core.onOutgoingMessage(event) : core.onIncomingMessage(event)) {
                state.reported++;
                if (message.outgoing) state.outgoing++; else state.incoming++;
            }
        });
        return true;
    }

    var timer = window.setInterval(scan, 3000);

    var api = {
        version: version,
        scan: scan,
        health: function () { return !state.disposed; },
        diagnose: function () {
            return { version: version, reported: state.reported, incoming: state.incoming, outgoing: state.outgoing,
                conversationReason: state.conversationReason, messageNodes: state.messageNodes, scans: state.scans };
        },
        dispose: function () {
            state.disposed = true;
            window.clearInterval(timer);
            if (window.__IQUARETIA_LINE_FOLLOW_UP__ === api) delete window.__IQUARETIA_LINE_FOLLOW_UP__;
            return true;
        }
    };
    window.__IQUARETIA_LINE_FOLLOW_UP__ = api;
    scan();
})();
