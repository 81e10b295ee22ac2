// X(Twitter) 私信翻译脚本(x.com/messages、x.com/i/chat)。私信界面可能在 xchatEmbedRoute 的 shadowRoot 中；
// 输入框 textarea[data-testid='dm-composer-textarea']，发送按钮 dm-composer-send-button，消息 [data-testid='messageEntry']。
(function () {
    function roots() {
        var embed = document.querySelector("[data-testid='xchatEmbedRoute']");
        return [document, embed && embed.shadowRoot].filter(Boolean);
    }
    function query(selector) { return roots().map(function (root) { return root.querySelector(selector); }).filter(Boolean)[0] || null; }
    function queryAll(selector) {
        return roots().reduce(function (list, root) { return list.concat(Array.prototype.slice.call(root.querySelectorAll(selector))); }, []);
    }
    iQuaretiaPageTranslator({
        prefix: 'TWITTER',
        version: 'source4-twitter-runtime-20261021.1',
        page: function () {
            var host = window.location.hostname.toLowerCase(), path = window.location.pathname.toLowerCase();
            return /(^|\.)(x|twitter)\.com$/.test(host) && (path.indexOf('/messages') === 0 || path.indexOf('/chat/') >= 0 || path === '/i/chat' || path.indexOf('/home') === 0);
        },
        composer: function () { return query("textarea[data-testid='dm-composer-textarea']"); },
        sendButton: function () { return query("button[data-testid='dm-composer-send-button']"); },
        rows: function () {
            return queryAll("[data-testid='messageEntry']").map(function (node) {
                var text = node.querySelector("[data-testid='tweetText'], [data-testid='messageText'], span");
                return { node: text ? text.parentElement : node, text: text ? String(text.textContent || '').trim() : '',
                    outgoing: !!node.querySelector("[data-testid='sentMessage'], [class*='Self']") };
            });
        },
        chat: function () {
            var match = /\/(?:messages|i\/chat|chat)\/([^/?#]+)/.exec(window.location.pathname);
            return match ? { pageId: match[1], title: '', isGroup: false } : null;
        }
    });
})();
