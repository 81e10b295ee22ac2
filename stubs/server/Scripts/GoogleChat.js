// Google Chat 快捷回复脚本：客户端的快捷回复写入输入框后点发送按钮。
iQuaretiaQuickReply({
    platform: 'googlechat',
    loaded: '__IQUARETIA_QUICK_GOOGLECHAT_LOADED__',
    composer: function () { return document.querySelector("div[contenteditable='true'][role='textbox']"); },
    sendButton: function () { return document.querySelector("button[aria-label='Send message'], div[role='button'][aria-label='Send message']"); }
});
