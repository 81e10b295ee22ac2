// 快捷回复平台的公共部分，服务端发布时放在调用它的平台脚本前面。这些平台不做页面翻译，只由客户端
// 把快捷回复写入输入框并发送。用户在客户端点“发送位置”后(beginBinding)，在页面上点一次发送按钮，
// 该按钮的位置会被记住(localStorage)；发送时写入输入框再点它，没有记住的按钮时按平台默认的发送按钮或 Enter。
// 全局：__IQUARETIA_QUICK_RUNTIME__(version 1)、__IQUARETIA_QUICK_<平台>_LOADED__/HEALTH__/REBIND__/DISPOSE__、
// fastSendMessage(文本, 是否翻译) 与 resetQuaretiaStatus。
function iQuaretiaQuickReply(config) {
    'use strict';
    var prefix = config.loaded.replace(/LOADED__$/, '');
    var storageKey = 'iquaretia-quick-send-' + config.platform;
    var previous = window.__IQUARETIA_QUICK_RUNTIME__;
    if (previous && typeof previous.dispose === 'function') {
        try { previous.dispose(); } catch (_) { }
    }

    function safe(fn, fallback) { try { var value = fn(); return value === undefined ? fallback : value; } catch (_) { return fallback; } }
    function composer() {
        var active = document.activeElement;
        if (active && (active.isContentEditable || /^(TEXTAREA|INPUT)$/.test(active.tagName))) return active;
        return safe(config.composer, null);
    }

    // 元素的 CSS 路径
    function pathOf(element) {
        var parts = [];
        for (var node = element; node && node.nodeType === 1 && node !== document.body; node = node.parentElement) {
            var index = Array.prototype.indexOf.call(node.parentElement ? node.parentElement.children : [], node) + 1;
            parts.unshift(node.tagName.toLowerCase() + ':nth-child(' + index + ')');
        }
        return parts.length ? 'body > ' + parts.join(' > ') : '';
    }
    function boundButton() {
        var path = '';
        try { path = window.localStorage.getItem(storageKey) || ''; } catch (_) { }
        return (path && safe(function () { return document.querySelector(path); }, null)) || safe(config.sendButton, null);
    }

    function write(input, text) {
        input.focus();
        if (typeof input.value === 'string') {
            var descriptor = Object.getOwnPropertyDescriptor(Object.getPrototypeOf(input), 'value');
            if (descriptor && descriptor.set) descriptor.set.call(input, text); else input.value = text;
            input.dispatchEvent(new Event('input', { bubbles: true }));
        } else {
            document.execCommand('selectAll', false, null);
            document.execCommand('insertText', false, text);
        }
    }

    function bindClick(event) {
        document.removeEventListener('click', bindClick, true);
        runtime.binding = false;
        var target = event.target instanceof Element ? event.target.closest("button, [role='button'], a, div") : null;
        if (!target) return;
        try { window.localStorage.setItem(storageKey, pathOf(target)); } catch (_) { }
        runtime.lastResult = { status: 'bound', code: 'send-position-bound', message: '已记住发送按钮的位置。' };
    }

    function send(text) {
        if (runtime.busy) {
            runtime.lastResult = { status: 'failed', code: 'busy', message: '上一条快捷回复尚未完成，请稍候。' };
            return Promise.resolve(false);
        }
        var input = composer();
        if (!input) {
            runtime.lastResult = { status: 'failed', code: 'no-input', message: '请先打开聊天并点击输入框。' };
            return Promise.resolve(false);
        }
        runtime.busy = true;
        write(input, String(text || ''));
        return new Promise(function (resolve) {
            window.setTimeout(function () {
                var button = boundButton();
                if (button) button.click();
                else input.dispatchEvent(new KeyboardEvent('keydown', { key: 'Enter', code: 'Enter', keyCode: 13, which: 13, bubbles: true }));
                runtime.busy = false;
                runtime.lastResult = { status: 'submitted', code: 'submitted', message: '' };
                resolve(true);
            }, 200);
        });
    }

    var runtime = {
        version: 1, platform: config.platform, disposed: false, busy: false, binding: false, lastResult: null,
        beginBinding: function () {
            if (runtime.disposed) return false;
            runtime.binding = true;
            document.addEventListener('click', bindClick, true);
            return true;
        },
        send: send,
        rebind: function () { return !runtime.disposed; },
        dispose: function () {
            if (runtime.disposed) return true;
            runtime.disposed = true;
            document.removeEventListener('click', bindClick, true);
            window[prefix + 'LOADED__'] = false;
            if (window.__IQUARETIA_QUICK_RUNTIME__ === runtime) delete window.__IQUARETIA_QUICK_RUNTIME__;
            return true;
        }
    };

    window.__IQUARETIA_QUICK_RUNTIME__ = runtime;
    window.__IQUARETIA_QUICK_RESULT__ = null;
    window.fastSendMessage = function (text) { return send(text); };
    window.resetQuaretiaStatus = function () { return Promise.resolve(true); };
    window[prefix + 'HEALTH__'] = function () { return !runtime.disposed; };
    window[prefix + 'REBIND__'] = runtime.rebind;
    window[prefix + 'DISPOSE__'] = runtime.dispose;
    window[prefix + 'LOADED__'] = true;
    return runtime;
}
