// Google Voice 发送守卫：翻译脚本未就绪时拦截含中文的发送。
iQuaretiaSendGuard({
    prefix: 'GOOGLEVOICE',
    version: 'googlevoice-guard-20261115.1',
    input: function () { return document.querySelector('.gvThreadDetails-messageEntryContainer textarea'); },
    isSend: function (button) { return /send|发送|傳送|送出/i.test((button.getAttribute('aria-label') || '') + ' ' + (button.getAttribute('title') || '') + ' ' + (button.getAttribute('data-tid') || '') + ' ' + (button.getAttribute('data-e2e') || '')); },
    mainReady: function () { var h = window.__IQUARETIA_GOOGLEVOICE_HEALTH__; return typeof h === 'function' && h() === true; }
});
