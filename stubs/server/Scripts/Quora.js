// Quora 快捷回复脚本：客户端的快捷回复写入输入框后点发送按钮。
iQuaretiaQuickReply({
    platform: 'quora',
    loaded: '__IQUARETIA_QUICK_QUORA_LOADED__',
    composer: function () { return document.querySelector("textarea, [contenteditable='true']"); },
    sendButton: function () { return document.querySelector("button[aria-label='Send'], button[type='submit']"); }
});
