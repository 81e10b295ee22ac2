// VK 快捷回复脚本：客户端的快捷回复写入输入框后点发送按钮。
iQuaretiaQuickReply({
    platform: 'vk',
    loaded: '__IQUARETIA_QUICK_VK_LOADED__',
    composer: function () { return document.querySelector("[contenteditable='true'].im_editable, [contenteditable='true']"); },
    sendButton: function () { return document.querySelector("button.im-send-btn, button[aria-label='Send']"); }
});
