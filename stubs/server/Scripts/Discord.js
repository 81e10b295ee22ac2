// Discord 翻译脚本(discord.com/channels)。输入框 channelBottomBarArea 中的 Slate 编辑器(按 Enter 发送)，
// 消息 li[id^='chat-messages-']，正文 [id^='message-content-']；会话 ID 为地址中的频道。
(function () {
    iQuaretiaPageTranslator({
        prefix: 'DISCORD',
        version: 'discord-runtime-20261115.1',
        page: function () { return window.location.hostname.toLowerCase() === 'discord.com' && /^\/channels\/[^/]+\/[^/]+/.test(window.location.pathname); },
        composer: function () { return document.querySelector("div[class*='channelBottomBarArea'] div[role='textbox'][data-slate-editor='true']"); },
        sendButton: function () { return null; },
        rows: function () {
            return Array.prototype.map.call(document.querySelectorAll("li[id^='chat-messages-']"), function (node) {
                var text = node.querySelector("[id^='message-content-']");
                return { node: text || node, outgoing: false, text: text ? String(text.textContent || '').trim() : '' };
            });
        },
        chat: function () {
            var match = /^\/channels\/([^/]+)\/([^/]+)/.exec(window.location.pathname);
            var title = document.querySelector("section[aria-label] h1, [class*='title'] h1");
            return match ? { pageId: match[1] + '/' + match[2], title: title ? String(title.textContent || '').trim() : '', isGroup: match[1] !== '@me' } : null;
        }
    });
})();
