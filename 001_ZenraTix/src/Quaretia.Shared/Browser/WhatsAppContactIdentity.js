// WhatsApp 账号与联系人标识：本机登录账号取自页面保存的 last-wid-md，当前会话的联系人取自消息行的
// data-id（<是否本人>_<会话 JID>_<消息 ID>），标识统一写成 wa:jid:<JID>。账号变化时报告给客户端。
(function () {
    'use strict';
    var version = 'whatsapp-contact-identity-20261115.1';
    var existing = window.__IQUARETIA_WHATSAPP_CONTACT_IDENTITY__;
    if (existing && typeof existing.dispose === 'function') {
        try { existing.dispose(); } catch (_) { }
    }

    var state = { disposed: false, reported: null, accountReason: '', reports: 0, error: '' };

    function bridge() {
        try { return window.chrome.webview.hostObjects.QuaretiaObject; } catch (_) { return null; }
    }

    // 本机账号 JID：last-wid-md 形如 "8613800000000:12@c.us"
    function selfJid() {
        var raw = '';
        try { raw = String(window.localStorage.getItem('last-wid-md') || window.localStorage.getItem('last-wid') || ''); } catch (_) { }
        raw = raw.replace(/"/g, '').trim();
        var match = /^([1-9][0-9]{2,19})(?::[0-9]+)?@(c\.us|s\.whatsapp\.net)$/.exec(raw);
        state.accountReason = raw ? (match ? '' : 'unrecognized_account') : 'account_unavailable';
        return match ? match[1] + '@c.us' : '';
    }

    function accountKey() {
        var jid = selfJid();
        return jid ? 'wa:jid:' + jid : '';
    }

    function selfDisplayName() {
        var node = document.querySelector("header img[alt][draggable='false'], #app header [title]");
        return node ? String(node.getAttribute('alt') || node.getAttribute('title') || '').trim() : '';
    }

    // 消息行 data-id 拆分
    function parseMessageId(dataId) {
        var parts = String(dataId || '').split('_');
        if (parts.length < 3 || (parts[0] !== 'true' && parts[0] !== 'false')) return null;
        return { outgoing: parts[0] === 'true', chatJid: parts[1], id: parts[2], participant: parts[3] || '' };
    }

    // 当前打开的会话
    function currentChat() {
        var main = document.querySelector('#main');
        if (!main) return null;
        var titleNode = main.querySelector('header span[title], header [dir=auto]');
        var title = titleNode ? String(titleNode.getAttribute('title') || titleNode.textContent || '').trim() : '';
        var rows = main.querySelectorAll('[data-id]');
        for (var i = rows.length - 1; i >= 0; i--) {
            var parsed = parseMessageId(rows[i].getAttribute('data-id'));
            if (parsed) {
                var isGroup = /@g\.us$/.test(parsed.chatJid);
                var stable = /^([1-9][0-9]{2,19}@(c\.us|s\.whatsapp\.net)|[A-Za-z0-9._-]{1,128}@lid)$/.test(parsed.chatJid);
                return { title: title, isGroup: isGroup, jid: parsed.chatJid, contactKey: stable ? 'wa:jid:' + parsed.chatJid : '' };
            }
        }
        return { title: title, isGroup: false, jid: '', contactKey: '' };
    }

    // 消息时间：.copyable-text 的 data-pre-plain-text 形如 "[10:30, 12/10/2026] 名称: "
    function messageTime(row) {
        var node = row.querySelector('[data-pre-plain-text]');
        var match = node && /\[(\d{1,2}):(\d{2})(?:\s*([AaPp][Mm]))?,\s*(\d{1,4})[\/.\-](\d{1,2})[\/.\-](\d{1,4})\]/.exec(node.getAttribute('data-pre-plain-text') || '');
        if (!match) return 0;
        var hour = parseInt(match[1], 10);
        if (match[3]) hour = hour % 12 + (/^p/i.test(match[3]) ? 12 : 0);
        var a = parseInt(match[4], 10), b = parseInt(match[5], 10), c = parseInt(match[6], 10);
        var year, month, day;
        if (match[4].length === 4) { year = a; month = b; day = c; }
        else if (/^en-US/i.test(navigator.language || '')) { month = a; day = b; year = c; }
        else { day = a; month = b; year = c; }
        if (year < 100) year += 2000;
        var time = new Date(year, month - 1, day, hour, parseInt(match[2], 10)).getTime();
        return isNaN(time) ? 0 : time;
    }

    function messageText(row) {
        var nodes = row.querySelectorAll('.copyable-text .selectable-text, span.selectable-text');
        for (var i = 0; i < nodes.length; i++) {
            if (!nodes[i].closest('[istr="true"]')) return String(nodes[i].innerText || nodes[i].textContent || '').trim();
        }
        return '';
    }

    // 当前会话中已加载的消息(从旧到新)
    function messages() {
        var list = [];
        var rows = document.querySelectorAll('#main [data-id]');
        for (var i = 0; i < rows.length; i++) {
            var parsed = parseMessageId(rows[i].getAttribute('data-id'));
            if (!parsed) continue;
            list.push({ messageId: rows[i].getAttribute('data-id'), outgoing: parsed.outgoing, chatJid: parsed.chatJid,
                text: messageText(rows[i]), timeUtc: messageTime(rows[i]) });
        }
        return list;
    }

    function isGroupRow(title) {
        var chat = currentChat();
        return !!chat && chat.title === title && chat.isGroup;
    }

    // 当前会话的可见联系人信息；账号或联系人与期望不符时返回 null
    function readContactDetails(title, expectedAccountKey, expectedContactKey) {
        var chat = currentChat();
        if (!chat || chat.title !== title) return null;
        if (expectedAccountKey && expectedAccountKey !== accountKey()) return null;
        if (expectedContactKey && expectedContactKey !== chat.contactKey) return null;
        var phone = /^([1-9][0-9]{2,19})@(c\.us|s\.whatsapp\.net)$/.exec(chat.jid);
        return { legacyTitle: title, isGroup: chat.isGroup, profileName: title, phoneNumber: phone ? phone[1] : '' };
    }

    function reportAccount() {
        if (state.disposed) return;
        var key = accountKey();
        if (key === state.reported) return;
        var b = bridge();
        if (!b) return;
        state.reported = key;
        state.reports++;
        Promise.resolve(b.setWhatsAppAccountContext(key)).catch(function (error) {
            state.reported = null;
            state.error = String(error && error.message || error);
        });
    }

    var timer = window.setInterval(reportAccount, 3000);

    var api = {
        version: version,
        accountKey: accountKey,
        selfDisplayName: selfDisplayName,
        currentChat: currentChat,
        parseMessageId: parseMessageId,
        messages: messages,
        isGroupRow: isGroupRow,
        readContactDetails: readContactDetails,
        diagnose: function () {
            var key = accountKey();
            var chat = currentChat();
            return {
                version: version, accountAvailable: !!key, accountReason: state.accountReason,
                legacyPrefsAvailable: true, candidateCount: key ? 1 : 0, namespaceCount: 1,
                pairedSelfIdentity: !!key, selfDisplayAvailable: !!selfDisplayName(), selfDisplaySource: 'header',
                contactAvailable: !!(chat && chat.contactKey), reports: state.reports, error: state.error
            };
        },
        dispose: function () {
            state.disposed = true;
            window.clearInterval(timer);
            if (window.__IQUARETIA_WHATSAPP_CONTACT_IDENTITY__ === api) delete window.__IQUARETIA_WHATSAPP_CONTACT_IDENTITY__;
            return true;
        }
    };
    window.__IQUARETIA_WHATSAPP_CONTACT_IDENTITY__ = api;
    reportAccount();
})();
