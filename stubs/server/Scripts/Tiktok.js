// TikTok 私信翻译脚本(tiktok.com/messages 与首页的私信抽屉)。聊天框 [data-e2e='dm-new-chatbox']，
// 输入框在 dm-new-chat-bottom 中，消息 [data-e2e='dm-new-message-item']（本人发出的带 Self/Right 样式）。
(function () {
    function chatbox() { return document.querySelector("[data-e2e='dm-new-chatbox'], #main-content-messages"); }
    iQuaretiaPageTranslator({
        prefix: 'TIKTOK',
        version: 'source4-tiktok-runtime-20261023.2',
        page: function () {
            var host = window.location.hostname.toLowerCase(), path = window.location.pathname.toLowerCase();
            return /(^|\.)tiktok\.com$/.test(host) && (path === '/' || /^\/messages(?:\/|$)/.test(path));
        },
        composer: function () {
            var box = chatbox();
            return box && box.querySelector("[data-e2e='dm-new-chat-bottom'] [role='textbox'], div[class*='DivChatBottom'] [role='textbox']");
        },
        sendButton: function () {
            var box = chatbox();
            return box && box.querySelector("[data-e2e='dm-new-send-btn'], [data-e2e='message-send'], [data-e2e='dm-new-send-button']");
        },
        rows: function () {
            var box = chatbox();
            return box ? Array.prototype.map.call(box.querySelectorAll("[data-e2e='dm-new-message-item'], [data-e2e='chat-item']"), function (node) {
                var text = node.querySelector("p, [class*='Text']");
                return { node: text ? text.parentElement : node, text: text ? String(text.textContent || '').trim() : '',
                    outgoing: /Self|Right|Mine/.test(String(node.className || '')) };
            }) : [];
        },
        chat: function () {
            var box = chatbox(), name = box && box.querySelector("[data-e2e='dm-new-chat-header'] p, [data-e2e='chat-nickname']");
            var title = name ? String(name.textContent || '').trim() : '';
            return title ? { pageId: title, title: title, isGroup: false } : null;
        }
    });
})();
