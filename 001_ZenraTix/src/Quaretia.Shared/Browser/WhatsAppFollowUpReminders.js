// 重点客户跟进提醒的 WhatsApp 适配器：每隔几秒查看当前打开的会话，第一次看到某个会话时把最新一条
// 消息作为基线报告，之后新出现的收发消息逐条交给 QuaretiaFollowUpReminder。
// 联系人与账号标识来自 __IQUARETIA_WHATSAPP_CONTACT_IDENTITY__。
(function () {
    'use strict';
    var version = 'whatsapp-follow-up-20261115.1';
    var existing = window.__IQUARETIA_WHATSAPP_FOLLOW_UP__;
    if (existing && typeof existing.dispose === 'function') {
        try { existing.dispose(); } catch (_) { }
    }

    var state = { disposed: false, chats: {}, scans: 0, reported: 0, incoming: 0, outgoing: 0, conversationReason: '',
        messageNodes: 0, messageCandidates: 0, accountAvailable: false, error: '' };

    function identity() { return window.__IQUARETIA_WHATSAPP_CONTACT_IDENTITY__; }
    function reminders() { return window.QuaretiaFollowUpReminder; }

    function scan() {
        if (state.disposed) return false;
        state.scans++;
        var id = identity(), core = reminders();
        if (!id || !core) { state.conversationReason = 'runtime_unavailable'; return false; }
        var account = id.accountKey();
        state.accountAvailable = !!account;
        var chat = id.currentChat();
        if (!account || !chat || !chat.contactKey) {
            state.conversationReason = !account ? 'account_unavailable' : 'conversation_unavailable';
            return false;
        }
        state.conversationReason = '';
        var list = id.messages();
        state.messageNodes = list.length;
        var known = state.chats[chat.contactKey];
        var first = !known;
        if (first) known = state.chats[chat.contactKey] = {};
        var selfName = id.selfDisplayName();
        var candidates = 0;
        list.forEach(function (message, index) {
            if (known[message.messageId]) return;
            known[message.messageId] = true;
            // 首次扫描只把最新一条作为基线
            if (first && index !== list.length - 1) return;
            candidates++;
            var event = {
                contactId: chat.contactKey, displayName: chat.title, legacyTitle: chat.title, selfDisplayName: selfName,
                platformAccountKey: account, messageId: message.messageId, messageTimeUtc: message.timeUtc || Date.now(),
                text: message.text, isGroup: chat.isGroup, isBaseline: first
            };
            if (message.outgoing ? core.onOutgoingMessage(event) : core.onIncomingMessage(event)) {
                state.reported++;
                if (message.outgoing) state.outgoing++; else state.incoming++;
            }
        });
        state.messageCandidates = candidates;
        return true;
    }

    var timer = window.setInterval(scan, 3000);

    var api = {
        version: version,
        scan: scan,
        health: function () { return !state.disposed; },
        diagnose: function () {
            return {
                version: version, accountAvailable: state.accountAvailable, pendingEvents: 0, reported: state.reported,
                incoming: state.incoming, outgoing: state.outgoing, friendReason: 'contact_list_unavailable', friendScans: 0,
                conversationReason: state.conversationReason, conversationVerified: state.conversationReason === '',
                messageNodes: state.messageNodes, messageCandidates: state.messageCandidates, scans: state.scans, error: state.error
            };
        },
        dispose: function () {
            state.disposed = true;
            window.clearInterval(timer);
            if (window.__IQUARETIA_WHATSAPP_FOLLOW_UP__ === api) delete window.__IQUARETIA_WHATSAPP_FOLLOW_UP__;
            return true;
        }
    };
    window.__IQUARETIA_WHATSAPP_FOLLOW_UP__ = api;
    scan();
})();
