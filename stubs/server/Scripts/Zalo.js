// Zalo 翻译脚本(chat.zalo.me)。输入框 #richInput 中的可编辑行(#input_line_0)，消息 .chat-item（本人发出的带 .me），
// 正文 .text；Zalo 地址不含会话，页面 ID 取当前会话标题。
(function () {
    function title() {
        var node = document.querySelector('.header-title, #header .title');
        return node ? String(node.textContent || '').trim() : '';
    }
    iQuaretiaPageTranslator({
        prefix: 'ZALO',
        version: 'zalo-runtime-20261115.1',
        page: function () { return window.location.hostname.toLowerCase() === 'chat.zalo.me' && !!document.querySelector('#richInput'); },
        composer: function () {
            var root = document.querySelector('#richInput');
            return root && (root.querySelector('#input_line_0') || root.querySelector("[contenteditable='true']"));
        },
        sendButton: function () { return document.querySelector("[data-translate-inner='STR_SEND'], .send-msg-btn"); },
        rows: function () {
            return Array.prototype.map.call(document.querySelectorAll('.chat-item'), function (node) {
                var text = node.querySelector('.text');
                return { node: text ? text.parentElement : node, outgoing: node.classList.contains('me'), text: text ? String(text.textContent || '').trim() : '' };
            });
        },
        chat: function () { var name = title(); return name ? { pageId: name, title: name, isGroup: false } : null; },
        header: function () { return document.querySelector('.header-title'); }
    });
})();
