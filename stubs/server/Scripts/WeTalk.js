// WeTalk 快捷回复脚本：客户端的快捷回复写入输入框后点发送按钮。
iQuaretiaQuickReply({
    platform: 'wetalk',
    loaded: '__IQUARETIA_QUICK_WETALK_LOADED__',
    composer: function () { return document.querySelector("textarea, [contenteditable='true']"); },
    sendButton: function () { return document.querySelector("button[aria-label='Send'], .send-btn"); }
});
