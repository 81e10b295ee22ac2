// LINE 企业版翻译脚本(chat.line.biz)。当前会话为地址 /<账号>/chat/<会话> 中的会话 ID，
// 消息行 .chat-item（本人发出的带 .chat-reverse），正文 .chat-item-text，输入框 #editor。
(function () {
    function editor() {
        var element = document.getElementById('editor');
        if (!element) return null;
        return element.inputEl || (element.shadowRoot && element.shadowRoot.querySelector('textarea, [contenteditable]')) ||
            (element.matches('textarea, [contenteditable]') ? element : element.querySelector('textarea, [contenteditable]'));
    }
    iQuaretiaPageTranslator({
        prefix: 'LINEBIZ',
        injected: '__iQuaretia_LineBiz_Injected',
        version: 'linebiz-runtime-20261115.1',
        page: function () { return window.location.hostname === 'chat.line.biz'; },
        composer: editor,
        sendButton: function () { return document.querySelector("button[type='submit'].btn-primary, input[type='submit'][value='Send']"); },
        rows: function () {
            return Array.prototype.map.call(document.querySelectorAll('.chat-item'), function (node) {
                var text = node.querySelector('.chat-item-text');
                return { node: text || node, outgoing: node.classList.contains('chat-reverse'), text: text ? String(text.textContent || '').trim() : '' };
            });
        },
        chat: function () {
            var match = /\/chat\/([^/?#]+)/.exec(window.location.pathname);
            var header = document.querySelector('.chat-header h4, .chat-header .text-truncate');
            return match ? { pageId: match[1], title: header ? String(header.textContent || '').trim() : '', isGroup: false } : null;
        },
        header: function () { return document.querySelector('.chat-header'); }
    });
})();
