// TikTok 私信发送守卫：翻译脚本未就绪时拦截含中文的发送。
iQuaretiaSendGuard({
    prefix: 'TIKTOK',
    version: 'source4-tiktok-guard-20261023.2',
    input: function () { return document.querySelector("[data-e2e='dm-new-chat-bottom'] [role='textbox']"); },
    isSend: function (button) { return /send|发送|傳送|送出/i.test((button.getAttribute('aria-label') || '') + ' ' + (button.getAttribute('title') || '') + ' ' + (button.getAttribute('data-tid') || '') + ' ' + (button.getAttribute('data-e2e') || '')); },
    mainReady: function () { var h = window.__IQUARETIA_TIKTOK_HEALTH__; return typeof h === 'function' && h() === true; }
});
