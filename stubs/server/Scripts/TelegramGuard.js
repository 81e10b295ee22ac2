// Telegram Web A/K 发送守卫：翻译脚本未就绪时拦截含中文的发送。
iQuaretiaSendGuard({
    prefix: 'TELEGRAM',
    version: 'telegram-guard-20261115.1',
    input: function () { return document.querySelector("#editable-message-text, .input-message-input[contenteditable='true']"); },
    isSend: function (button) { return /send|发送|傳送|送出/i.test((button.getAttribute('aria-label') || '') + ' ' + (button.getAttribute('title') || '') + ' ' + (button.getAttribute('data-tid') || '') + ' ' + (button.getAttribute('data-e2e') || '')); },
    mainReady: function () { var a = window.__IQUARETIA_TELEGRAM_A_HEALTH__, k = window.__IQUARETIA_TELEGRAM_K_HEALTH__; return (typeof a === 'function' && a() === true) || (typeof k === 'function' && k() === true); }
});
