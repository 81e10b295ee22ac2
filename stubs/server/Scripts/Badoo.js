// Badoo 快捷回复脚本：客户端的快捷回复写入输入框后点发送按钮。
iQuaretiaQuickReply({
    platform: 'badoo',
    loaded: '__IQUARETIA_QUICK_BADOO_LOADED__',
    composer: function () { return document.querySelector("textarea.textarea__input, [contenteditable='true']"); },
    sendButton: function () { return document.querySelector("button.message-field__send, button[aria-label='Send']"); }
});
