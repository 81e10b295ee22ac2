// TextNow 快捷回复脚本：客户端的快捷回复写入输入框后点发送按钮。
iQuaretiaQuickReply({
    platform: 'textnow',
    loaded: '__IQUARETIA_QUICK_TEXTNOW_LOADED__',
    composer: function () { return document.querySelector("#text-input, textarea"); },
    sendButton: function () { return document.querySelector("#send_button, button[aria-label='Send']"); }
});
