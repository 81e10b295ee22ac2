// WhatsApp Web 翻译脚本(web.whatsapp.com)。页面位置：左侧会话列表 #pane-side，当前会话 #main，
// 消息行 [data-id]（false_ 开头为收到的消息），输入框在 footer 中。会话标识取自
// __IQUARETIA_WHATSAPP_CONTACT_IDENTITY__(随脚本一同注入)，页面 ID 为会话 JID。
(function () {
    function footer() { return document.querySelector('#main footer') || document.querySelector('footer'); }
    function identity() { return window.__IQUARETIA_WHATSAPP_CONTACT_IDENTITY__; }

    iQuaretiaPageTranslator({
        prefix: 'WHATSAPP',
        injected: '__iQuaretia_WS_Injected',
        version: 'whatsapp-runtime-20261115.1',
        page: function () { return window.location.hostname === 'web.whatsapp.com' && !!document.getElementById('pane-side'); },
        composer: function () {
            var f = footer();
            return f && f.querySelector("div[role='textbox'][contenteditable='true'], [contenteditable='true']");
        },
        sendButton: function () {
            var f = footer(), icon = f && f.querySelector("[data-icon='send'], [data-icon='wds-ic-send-filled']");
            return f && (f.querySelector("button[aria-label='Send'], button[aria-label='发送']") || (icon && icon.closest('button')));
        },
        rows: function () {
            return Array.prototype.map.call(document.querySelectorAll('#main [data-id]'), function (node) {
                var text = node.querySelector('.copyable-text .selectable-text, span.selectable-text');
                return { node: node.querySelector('.copyable-text') || node, outgoing: /^true_/.test(node.getAttribute('data-id') || ''),
                    text: text ? String(text.innerText || text.textContent || '').trim() : '' };
            });
        },
        chat: function () {
            var chat = identity() && identity().currentChat();
            return chat ? { pageId: chat.jid || chat.title, title: chat.title, isGroup: chat.isGroup } : null;
        },
        header: function () { return document.querySelector('#main header'); },
        unread: function () {
            var count = 0;
            document.querySelectorAll("#pane-side span[aria-label*='unread'], #pane-side span[aria-label*='未读']").forEach(function (node) {
                count += parseInt(String(node.textContent || '').replace(/[^0-9]/g, '') || '0', 10);
            });
            return count;
        },
        // 输入框已绑定翻译
        onRebind: function () {
            var f = footer();
            if (f) f.setAttribute('isloadinput', 'true');
            return true;
        }
    });
})();
