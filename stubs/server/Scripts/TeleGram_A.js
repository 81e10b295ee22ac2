// Telegram Web A 翻译脚本(web.telegram.org/a)。当前会话的消息为 .Message[data-message-id]（本人发出的带 .own），
// 正文 .text-content，输入框 #editable-message-text，发送按钮在 .Composer 中；会话标识为地址中的 #<peer id>。
// 同时提供 __IQUARETIA_TELEGRAM_A_LEAD_IDENTITY__：本机账号 tg:user:<id>(取自 user_auth) 与当前会话。
(function () {
    function peer() { return decodeURIComponent(window.location.hash || '').replace(/^#/, ''); }
    function text(node) { return node ? String(node.innerText || node.textContent || '').trim() : ''; }
    function messages() {
        var root = document.querySelector('#MiddleColumn') || document;
        return Array.prototype.slice.call(root.querySelectorAll('.Message[data-message-id]'));
    }
    function messageText(node) {
        var content = node.querySelector('.text-content');
        if (!content) return '';
        var copy = content.cloneNode(true);
        copy.querySelectorAll('.MessageMeta, [istr="true"]').forEach(function (child) { child.remove(); });
        return text(copy);
    }
    function title() { return text(document.querySelector('#MiddleColumn .ChatInfo .title, .ChatInfo .fullName')); }

    var identity = {
        version: 'telegram-a-identity-20261115.1',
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
            return messages().map(function (node) {
                return { messageId: 'tg-message:' + peer() + ':' + node.getAttribute('data-message-id'), outgoing: node.classList.contains('own'),
                    text: messageText(node), timeUtc: 0 };
            });
        },
        diagnose: function () { return { version: identity.version, accountAvailable: !!identity.accountKey() }; }
    };
    window.__IQUARETIA_TELEGRAM_A_LEAD_IDENTITY__ = identity;

    iQuaretiaPageTranslator({
        prefix: 'TELEGRAM_A',
        injected: '__iQuaretia_TeleA_Injected',
        version: 'telegram-a-runtime-20261115.1',
        page: function () { return window.location.hostname === 'web.telegram.org' && !!document.querySelector('#LeftColumn, #MiddleColumn'); },
        composer: function () { return document.querySelector('#editable-message-text'); },
        sendButton: function () { return document.querySelector('.Composer button.send, .Composer .SendButton'); },
        rows: function () {
            return messages().map(function (node) {
                return { node: node.querySelector('.text-content') || node, outgoing: node.classList.contains('own'), text: messageText(node) };
            });
        },
        chat: function () {
            var id = peer();
            return id ? { pageId: id, title: title(), isGroup: /^-/.test(id) } : null;
        },
        header: function () { return document.querySelector('#MiddleColumn .ChatInfo'); },
        unread: function () {
            var count = 0;
            document.querySelectorAll('#LeftColumn .ChatBadge:not(.muted)').forEach(function (node) {
                count += parseInt(text(node).replace(/[^0-9]/g, '') || '0', 10);
            });
            return count;
        }
    });
})();
