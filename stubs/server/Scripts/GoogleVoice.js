// Google Voice 短信翻译脚本(voice.google.com/messages)。输入框 .gvThreadDetails-messageEntryContainer textarea，
// 消息 gv-text-message-item（本人发出的带 outgoing 样式），会话 ID 取自地址中的 itemId。
(function () {
    iQuaretiaPageTranslator({
        prefix: 'GOOGLEVOICE',
        version: 'googlevoice-runtime-20261115.1',
        page: function () { return window.location.hostname.toLowerCase() === 'voice.google.com' && /\/messages(?:\/|$)/i.test(window.location.pathname); },
        composer: function () { return document.querySelector(".gvThreadDetails-messageEntryContainer textarea[type='text'], .gvThreadDetails-messageEntryContainer textarea"); },
        sendButton: function () {
            var icon = document.querySelector(".gvThreadDetails-messageEntryContainer mat-icon[data-mat-icon-name='send'], .gvThreadDetails-messageEntryContainer mat-icon[svgicon='send']");
            return icon && icon.closest('button');
        },
        rows: function () {
            return Array.prototype.map.call(document.querySelectorAll('gv-text-message-item'), function (node) {
                var text = node.querySelector('.content, .message-text, div[dir]');
                return { node: text ? text.parentElement : node, outgoing: /outgoing/.test(String(node.className || '') + (node.querySelector('.outgoing') ? ' outgoing' : '')),
                    text: text ? String(text.textContent || '').trim() : '' };
            });
        },
        chat: function () {
            var match = /[?&]itemId=([^&#]+)/.exec(window.location.search);
            return match ? { pageId: decodeURIComponent(match[1]), title: '', isGroup: false } : null;
        }
    });
})();
