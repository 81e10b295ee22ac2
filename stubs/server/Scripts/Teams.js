// Microsoft Teams(个人版 teams.live.com/v2) 翻译脚本。输入框 [data-tid='ckeditor']，发送按钮
// newMessageCommands-send，消息 [data-tid='chat-pane-message']（本人发出的在 ChatMyMessage 中）。
(function () {
    function footer() { return document.querySelector("[data-tid='chat-pane-compose-message-footer']"); }
    iQuaretiaPageTranslator({
        prefix: 'TEAMS',
        injected: '__iQuaretia_Teams_Injected',
        version: 'teams-runtime-20261115.1',
        page: function () { return window.location.hostname.toLowerCase() === 'teams.live.com' && window.location.pathname.toLowerCase().indexOf('/v2/') === 0; },
        composer: function () {
            var root = footer(), editor = root && root.querySelector("[data-tid='ckeditor']");
            return editor && (editor.matches("[contenteditable], [role='textbox']") ? editor : editor.querySelector("[contenteditable], [role='textbox']"));
        },
        sendButton: function () { return document.querySelector("[data-tid='newMessageCommands-send']"); },
        rows: function () {
            return Array.prototype.map.call(document.querySelectorAll("[data-tid='chat-pane-message']"), function (node) {
                var text = node.querySelector("[id^='content-'], [data-tid='message-body']");
                return { node: text || node, outgoing: !!node.closest("[class*='ChatMyMessage']"), text: text ? String(text.textContent || '').trim() : '' };
            });
        },
        chat: function () {
            var title = document.querySelector("[data-tid='chat-title'], h2[data-tid]");
            var name = title ? String(title.textContent || '').trim() : '';
            return name ? { pageId: name, title: name, isGroup: false } : null;
        }
    });
})();
