// Snapchat 快捷回复脚本：客户端的快捷回复写入输入框后点发送按钮。
iQuaretiaQuickReply({
    platform: 'snapchat',
    loaded: '__IQUARETIA_QUICK_SNAPCHAT_LOADED__',
    composer: function () { return document.querySelector("[contenteditable='true'][role='textbox'], textarea"); },
    sendButton: function () { return document.querySelector("button[aria-label='Send'], button[type='submit']"); }
});
