// Telegram Web K 翻译脚本(web.telegram.org/k)。当前会话的消息为 .bubble[data-mid]（本人发出的带 .is-out，
// data-timestamp 为秒），输入框 .input-message-input，发送按钮 .btn-send；会话标识为地址中的 #<peer id>。
// 同时提供 __IQUARETIA_TELEGRAM_K_LEAD_IDENTITY__：本机账号 tg:user:<id>(取自 user_auth) 与当前会话。
(function () {
    function peer() { return decodeURIComponent(window.location.hash || '').replace(/^#/, ''); }
    function text(node) { return node ? String(node.innerText || node.textContent || '').trim() : ''; }
    function bubbles() {
        var root = document.querySelector('.chat.active') || document;
        return Array.prototype.slice.call(root.querySelectorAll('.bubble[data-mid]'));
    }
    function bubbleText(node) {
        var message = node.querySelector('.message');
        if (!message) return '';
        var copy = message.cloneNode(true);
        copy.querySelectorAll('.time, .reactions, [istr="true"]').forEach(function (child) { child.remove(); });
        return text(copy);
    }
    function title() { return text(document.querySelector('.chat.active .top .peer-title, .chat-info .peer-title')); }

    var identity = {
        version: 'telegram-k-identity-20261115.1',
        accountKey: function () {
            try {
                var auth = JSON.parse(window.localStorage.getItem('user_auth') || '{}');
                return /^[1-9][0-9]{0,19}$/.test(String(auth.id || '')) ? 'tg:user:' + auth.id : '';
            } catch (_) { return ''; }
        },
        selfDisplayName: function () { return ''; },
        currentChat: function () {
            var id = peer();
            if (!id) return null;
            var user = /^[1-9][0-9]{0,19}$/.test(id);
            return { title: title(), isGroup: /^-/.test(id), jid: id, contactKey: user ? 'tg:user:' + id : '' };
        },
        messages: function () {
            return bubbles().map(function (node) {
                return { messageId: 'tg-message:' + peer() + ':' + node.getAttribute('data-mid'), outgoing: node.classList.contains('is-out'),
                    text: bubbleText(node), timeUtc: (parseInt(node.getAttribute('data-timestamp') || '0', 10) || 0) * 1000 };
            });
        },
        diagnose: function () { return { version: identity.version, accountAvailable: !!identity.accountKey() }; }
    };
    window.__IQUARETIA_TELEGRAM_K_LEAD_IDENTITY__ = identity;

    iQuaretiaPageTranslator({
        prefix: 'TELEGRAM_K',
        injected: '__iQuaretia_Tele_Injected',
        version: 'telegram-k-runtime-20261115.1',
        page: function () { return window.location.hostname === 'web.telegram.org' && !!document.querySelector('#column-center, .chats-container'); },
        composer: function () { return document.querySelector(".chat.active .input-message-input[contenteditable='true'], .input-message-input[contenteditable='true']"); },
        sendButton: function () { return document.querySelector('.chat.active .btn-send, .btn-send'); },
        rows: function () {
            return bubbles().map(function (node) {
                return { node: node.querySelector('.message') || node, outgoing: node.classList.contains('is-out'), text: bubbleText(node) };
            });
        },
        chat: function () {
            var id = peer();
            return id ? { pageId: id, title: title(), isGroup: /^-/.test(id) } : null;
        },
        header: function () { return document.querySelector('.chat.active .top .chat-info, .chat-info'); },
        unread: function () {
            var count = 0;
            document.querySelectorAll('.chatlist .dialog-subtitle-badge-unread:not(.is-muted)').forEach(function (node) {
                count += parseInt(text(node).replace(/[^0-9]/g, '') || '0', 10);
            });
            return count;
        }
    });
})();
