// 客户回复操作(WhatsApp、Telegram)：客户端按“当前会话”(target)核对后发送回复。
// target() 为当前打开的一对一会话 {platform: WA/TG, platformAccountKey, contactId, isGroup}，
// self() 为本机账号标识；start(id, target, text) 在会话未变化时经主脚本的 sendPreparedMessage 发送，
// read(id) 返回 {status: running/done, result}；isOwnMessage(消息 ID) 表示该消息是本操作发出的。
(function () {
    'use strict';
    var version = 'customer-operations-20261115.1';
    var existing = window.__IQUARETIA_CUSTOMER_OPERATIONS__;
    // 客户端每次读取前都会注入本脚本：同一版本已在页面中时保留它的发送记录
    if (existing && existing.version === version) return;
    if (existing && typeof existing.dispose === 'function') {
        try { existing.dispose(); } catch (_) { }
    }

    var requests = {};
    var own = {};
    var pendingTexts = [];

    function platform() {
        var host = window.location.hostname.toLowerCase();
        var path = window.location.pathname.toLowerCase().replace(/\/+$/, '');
        if (host === 'web.whatsapp.com') return 'WA';
        if (host === 'web.telegram.org' && (path === '/a' || path === '/k')) return 'TG';
        return '';
    }

    function identity() {
        var p = platform();
        if (p === 'WA') return window.__IQUARETIA_WHATSAPP_CONTACT_IDENTITY__;
        if (p === 'TG') {
            return window.location.pathname.toLowerCase().indexOf('/a') === 0
                ? window.__IQUARETIA_TELEGRAM_A_LEAD_IDENTITY__ : window.__IQUARETIA_TELEGRAM_K_LEAD_IDENTITY__;
        }
        return null;
    }

    function self() {
        var id = identity();
        try { return id && typeof id.accountKey === 'function' ? id.accountKey() || '' : ''; } catch (_) { return ''; }
    }

    function target() {
        var id = identity();
        var chat = null;
        try { chat = id && typeof id.currentChat === 'function' ? id.currentChat() : null; } catch (_) { }
        var account = self();
        if (!chat || !chat.contactKey || !account) return null;
        return { platform: platform(), platformAccountKey: account, contactId: chat.contactKey, isGroup: chat.isGroup === true };
    }

    function sameTarget(a, b) {
        return !!a && !!b && a.platform === b.platform && a.platformAccountKey === b.platformAccountKey &&
            a.contactId === b.contactId && a.isGroup === b.isGroup;
    }

    // 发出的消息出现后记下它的 ID
    function rememberOwn() {
        var id = identity();
        if (!id || typeof id.messages !== 'function' || pendingTexts.length === 0) return;
        var list = id.messages();
        for (var i = list.length - 1; i >= 0; i--) {
            var index = pendingTexts.indexOf(list[i].text);
            if (list[i].outgoing && index >= 0 && !own[list[i].messageId]) {
                // 客户端按平台消息 ID(最后一个 ':' 之后的部分)查询
                own[list[i].messageId] = own[list[i].messageId.slice(list[i].messageId.lastIndexOf(':') + 1)] = true;
                pendingTexts.splice(index, 1);
            }
        }
    }

    function start(requestId, expected, text) {
        var running = Object.keys(requests).some(function (key) { return requests[key].status === 'running'; });
        if (running) return false;
        var request = requests[requestId] = { id: requestId, status: 'running', result: null };
        var finish = function (result) {
            request.result = result;
            request.status = 'done';
        };
        if (!sameTarget(target(), expected)) {
            finish({ success: false, status: 'failed', code: 'target-changed', message: '好友或登录账号已变化，已取消发送。' });
            return true;
        }
        if (typeof window.sendPreparedMessage !== 'function') {
            finish({ success: false, status: 'failed', code: 'not-ready', message: '聊天脚本尚未就绪，请稍后重试。' });
            return true;
        }
        pendingTexts.push(String(text || '').trim());
        Promise.resolve(window.sendPreparedMessage(text)).then(function (value) {
            var source = value && typeof value === 'object' ? value : {};
            finish({ success: source.success === true, status: source.status || 'unknown', code: source.code || 'result-unconfirmed',
                message: source.message || '' });
            window.setTimeout(rememberOwn, 1000);
        }, function () {
            finish({ success: false, status: 'unknown', code: 'result-unconfirmed', message: '结果待核实，请查看聊天记录；不会自动重发。' });
        });
        return true;
    }

    var api = {
        version: version,
        target: target,
        self: self,
        start: start,
        read: function (requestId) { return requests[requestId] || null; },
        isOwnMessage: function (messageId) { rememberOwn(); return own[messageId] === true; },
        dispose: function () {
            if (window.__IQUARETIA_CUSTOMER_OPERATIONS__ === api) delete window.__IQUARETIA_CUSTOMER_OPERATIONS__;
            return true;
        }
    };
    window.__IQUARETIA_CUSTOMER_OPERATIONS__ = api;
})();
