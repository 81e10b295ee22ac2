// WhatsApp 发送守卫：翻译脚本未就绪时拦截含中文的发送。
iQuaretiaSendGuard({
    prefix: 'WHATSAPP',
    version: 'whatsapp-guard-20261115.1',
    input: function () { return document.querySelector("footer div[role='textbox'][contenteditable='true']"); },
    isSend: function (button) { return /send|发送|傳送|送出/i.test((button.getAttribute('aria-label') || '') + ' ' + (button.getAttribute('title') || '') + ' ' + (button.getAttribute('data-tid') || '') + ' ' + (button.getAttribute('data-e2e') || '')); },
    mainReady: function () { var footer = document.querySelector('footer'); return window.__IQUARETIA_WHATSAPP_LOADED__ === true && typeof window.__IQUARETIA_WHATSAPP_REBIND__ === 'function' && !!footer && footer.getAttribute('isloadinput') === 'true'; }
});
