// LINE 翻译脚本(LINE Chrome 扩展页 chrome-extension://ophjlpahpchlmihnnnihgmmeilfjmjjc/index.html)。
// 当前会话为地址中的 /chats/<mid>，消息行 [data-message-id]（本人发出的行带 reverse/mine 样式），
// 输入框在 chatroomEditor 中(textarea-ex 的内部输入框)。
(function () {
    function editor() {
        var element = document.querySelector("[class*='chatroomEditor-module__editor_area__'] textarea-ex, [class*='chatroomEditor-module__editor_area__'] textarea");
        if (!element) return null;
        return element.inputEl || (element.shadowRoot && element.shadowRoot.querySelector('textarea, [contenteditable]')) || element;
    }
    function chatId() {
        var match = decodeURIComponent(window.location.hash || '').match(/\/chats?\/([0-9A-Za-z_-]+)(?:[/?]|$)/);
        return match ? match[1] : '';
    }
    iQuaretiaPageTranslator({
        prefix: 'LINE',
        injected: '__iQuaretia_Line_Injected',
        version: 'line-runtime-20261115.1',
        page: function () { return window.location.protocol === 'chrome-extension:' && !!document.querySelector("[class*='chatlist'], [class*='chatroom']"); },
        composer: editor,
        sendButton: function () { return document.querySelector("[class*='chatroomEditor-module__'] button[class*='send'], button[aria-label='Send']"); },
        rows: function () {
            return Array.prototype.map.call(document.querySelectorAll('[data-message-id]'), function (node) {
                var text = node.querySelector("[class*='textMessageContent'], pre");
                return { node: text ? text.parentElement : node, outgoing: /reverse|mine/i.test(String(node.className || '')),
                    text: text ? String(text.textContent || '').trim() : '' };
            });
        },
        chat: function () {
            var id = chatId(), header = document.querySelector("[class*='chatroomHeader-module__'] [class*='title']");
            return id ? { pageId: id, title: header ? String(header.textContent || '').trim() : '', isGroup: !/^U/.test(id) } : null;
        },
        header: function () { return document.querySelector("[class*='chatroomHeader-module__']"); }
    });
})();
