// Botim 翻译脚本(web.botim.me)。输入框 footer.footer .message-input，消息 .message-item（本人发出的带 .self），
// 正文 .text-content，页面 ID 取当前会话标题。
(function () {
    function footer() { return document.querySelector('main.botim-main footer.footer') || document.querySelector('footer.footer'); }
    function title() { var node = document.querySelector('.chat-header .name, header .name'); return node ? String(node.textContent || '').trim() : ''; }
    iQuaretiaPageTranslator({
        prefix: 'BOTIM',
        version: 'botim-runtime-20261115.1',
        page: function () { return window.location.hostname.toLowerCase() === 'web.botim.me'; },
        composer: function () { var root = footer(); return root && root.querySelector('.message-input[contenteditable]'); },
        sendButton: function () { var root = footer(), icon = root && root.querySelector('.icon-fasong.send-icon, .send-icon'); return icon && (icon.closest('button, .btn') || icon); },
        rows: function () {
            return Array.prototype.map.call(document.querySelectorAll('.message-item'), function (node) {
                var text = node.querySelector('.text-content');
                return { node: text ? text.parentElement : node, outgoing: node.classList.contains('self'), text: text ? String(text.textContent || '').trim() : '' };
            });
        },
        chat: function () { var name = title(); return name ? { pageId: name, title: name, isGroup: false } : null; },
        header: function () { return document.querySelector('.chat-header'); }
    });
})();
