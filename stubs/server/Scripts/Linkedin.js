// LinkedIn 快捷回复脚本：客户端的快捷回复写入输入框后点发送按钮。
iQuaretiaQuickReply({
    platform: 'linkedin',
    loaded: '__IQUARETIA_QUICK_LINKEDIN_LOADED__',
    composer: function () { return document.querySelector(".msg-form__contenteditable[contenteditable='true']"); },
    sendButton: function () { return document.querySelector("button.msg-form__send-button"); }
});
