// Tinder 快捷回复脚本：客户端的快捷回复写入输入框后点发送按钮。
iQuaretiaQuickReply({
    platform: 'tinder',
    loaded: '__IQUARETIA_QUICK_TINDER_LOADED__',
    composer: function () { return document.querySelector("textarea[placeholder], textarea"); },
    sendButton: function () { return document.querySelector("button[type='submit']"); }
});
