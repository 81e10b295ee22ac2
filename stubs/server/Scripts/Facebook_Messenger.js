// Facebook 消息页翻译脚本(facebook.com/messages)。
// 输入框为 [role='textbox'][contenteditable]，消息行 [role='row']，正文 div[dir='auto']；
// 本人发出的消息行内有 [data-testid='outgoing_message'] 或 outgoing 样式。会话 ID 取自地址。
(function () {
    iQuaretiaPageTranslator({
        prefix: 'FACEBOOK_MESSENGER',
        version: 'facebook-messenger-runtime-20261115.1',
        page: function () { return /(^|\.)facebook\.com$/.test(window.location.hostname) && /^\/messages(?:\/|$)/i.test(window.location.pathname); },
        composer: function () { return document.querySelector("[role='main'] div[contenteditable='true'][role='textbox'], main div[contenteditable='true'][role='textbox'], [role='main'] textarea"); },
        sendButton: function () { return document.querySelector("[role='main'] [aria-label='Press enter to send'], [role='main'] [aria-label='Send'], [role='main'] div[role='button'][aria-label*='发送']"); },
        rows: function () {
            return Array.prototype.map.call(document.querySelectorAll("[role='main'] [role='row']"), function (node) {
                var text = node.querySelector("div[dir='auto']");
                return { node: text ? text.parentElement : node, text: text ? String(text.textContent || '').trim() : '',
                    outgoing: !!node.querySelector("[data-testid='outgoing_message'], [class*='outgoing']") };
            });
        },
        chat: function () {
            var match = /^\/messages\/(?:e2ee\/)?t\/([^/]+)/.exec(window.location.pathname);
            var title = document.querySelector("[role='main'] h1, [role='main'] h2");
            return match ? { pageId: decodeURIComponent(match[1]), title: title ? String(title.textContent || '').trim() : '', isGroup: false } : null;
        },
        header: function () { var title = document.querySelector("[role='main'] h1, [role='main'] h2"); return title && title.parentElement; }
    });
})();
