// 聊天页面翻译的公共部分，服务端发布时放在调用它的平台脚本前面。平台脚本给出页面上的位置
// (输入框、发送按钮、当前会话的消息……)，这里完成其余工作：
//  - 收到的消息翻译后显示在原文下方：会话打开或切换后已有的消息一次批量翻译(getBatchTransMessageList)，
//    之后新到的消息逐条翻译(getTransMessage 类型 0 私聊、1 群聊)；
//  - 输入框按 Enter 时先翻译成对方语言(getTransMessage 类型 2)再发送，'--' 表示已是对方语言按原文发送，
//    'ERR002'、'~' 或空表示会话或设置已变化，不发送；
//  - 客户端的快捷回复：fastSendMessage(文本, 是否翻译)、sendPreparedMessage(已翻译的文本)；
//  - resetQuaretiaStatus(重新读取开关与颜色)、resetQuaretiaCommentInfo(显示客户备注)、
//    iQuaretiaMessageContentTrans(翻译当前会话)；会话切换时报告页面 ID(setPageId)，标签显示未读数；
//  - 校验用的全局标记 __IQUARETIA_<前缀>_LOADED__/ACTIVE__/HEALTH__/REBIND__/DISPOSE__/RUNTIME__。
function iQuaretiaPageTranslator(config) {
    'use strict';
    var prefix = '__IQUARETIA_' + config.prefix + '_';
    var previous = window[prefix + 'DISPOSE__'];
    if (typeof previous === 'function') {
        try { previous(); } catch (_) { }
    }

    var state = { disposed: false, transOpen: false, groupOpen: false, commentOpen: false, sendColor: '', receiveColor: '',
        pageId: '', backlogPageId: null, sending: false, comment: null, translated: 0, sent: 0, error: '' };

    function bridge() {
        try { return window.chrome.webview.hostObjects.QuaretiaObject; } catch (_) { return null; }
    }

    function call(method) {
        var b = bridge(), args = Array.prototype.slice.call(arguments, 1);
        if (!b) return Promise.reject(new Error('QuaretiaObject unavailable'));
        return Promise.resolve(b[method].apply(b, args));
    }

    function safe(fn, fallback) {
        try { var value = fn(); return value === undefined ? fallback : value; } catch (_) { return fallback; }
    }

    function composer() { return safe(config.composer, null); }
    function composerText() {
        var input = composer();
        if (!input) return '';
        return String(typeof input.value === 'string' ? input.value : input.innerText || input.textContent || '').trim();
    }
    function chat() { return safe(config.chat, null); }
    function page() { return !state.disposed && safe(config.page, false) === true; }

    function resetQuaretiaStatus() {
        return Promise.all([call('getIsTransOpen'), call('getGroupTransStatus'), call('getCommentIsOpen'),
            call('getSendTransColor'), call('getReceiveTransColor')]).then(function (values) {
            state.transOpen = values[0] === true;
            state.groupOpen = values[1] === true;
            state.commentOpen = values[2] === true;
            state.sendColor = values[3] || '';
            state.receiveColor = values[4] || '';
            document.querySelectorAll('[istr="true"]').forEach(function (node) { node.remove(); });
            state.backlogPageId = null;
            return iQuaretiaMessageContentTrans();
        }).catch(function (error) { state.error = String(error && error.message || error); return false; });
    }

    function showTranslation(node, text) {
        if (!node || !text || text === '--' || text === 'ERR002' || text === '~' || node.querySelector('[istr="true"]')) return;
        var line = document.createElement('div');
        line.setAttribute('istr', 'true');
        line.setAttribute('spantype', 'transpan');
        line.style.cssText = 'font-size:13px;margin-top:4px;border-top:1px dashed #ccc;padding-top:2px;color:' + (state.receiveColor || '#1a73e8');
        line.textContent = text;
        node.appendChild(line);
        state.translated++;
    }

    // 翻译当前会话中尚未翻译的收到的消息：会话切换后的第一遍一次批量，之后新到的逐条
    function iQuaretiaMessageContentTrans() {
        if (!page() || !state.transOpen) return Promise.resolve(false);
        var current = chat();
        if (current && current.isGroup && !state.groupOpen) return Promise.resolve(false);
        var rows = safe(config.rows, []).filter(function (row) {
            return !row.outgoing && row.text && row.node && !row.node.querySelector('[istr="true"]') &&
                row.node.getAttribute('data-iquaretia-trans') !== 'pending';
        });
        var backlog = state.backlogPageId !== state.pageId;
        state.backlogPageId = state.pageId;
        if (rows.length === 0) return Promise.resolve(true);
        var sendtype = current && current.isGroup ? 1 : 0;
        var items = rows.map(function (row, index) {
            row.node.setAttribute('data-iquaretia-trans', 'pending');
            return { inx: index + 1, sendtype: String(sendtype), sourceText: row.text };
        });
        var done = backlog ? call('getBatchTransMessageList', JSON.stringify(items)).then(function (json) {
            var results = typeof json === 'string' ? JSON.parse(json || '[]') : json || [];
            results.forEach(function (item) { var row = rows[item.inx - 1]; if (row) showTranslation(row.node, item.targetText); });
        }) : Promise.allSettled(rows.map(function (row) {
            return call('getTransMessage', row.text, sendtype).then(function (text) { showTranslation(row.node, text); });
        })).then(function (results) {
            if (results.some(function (item) { return item.status === 'rejected'; })) throw new Error('getTransMessage failed');
        });
        return done.then(function () { return true; }).catch(function () { return false; }).then(function (result) {
            rows.forEach(function (row) { row.node.removeAttribute('data-iquaretia-trans'); });
            return result;
        });
    }

    // 写入输入框并发送
    function writeAndSend(text) {
        var input = composer();
        if (!input) return false;
        input.focus();
        if (typeof input.value === 'string') {
            var descriptor = Object.getOwnPropertyDescriptor(Object.getPrototypeOf(input), 'value');
            if (descriptor && descriptor.set) descriptor.set.call(input, text); else input.value = text;
            input.dispatchEvent(new Event('input', { bubbles: true }));
        } else {
            document.execCommand('selectAll', false, null);
            document.execCommand('insertText', false, text);
        }
        var button = safe(config.sendButton, null);
        state.sending = true;
        try {
            if (button) button.click();
            else input.dispatchEvent(new KeyboardEvent('keydown', { key: 'Enter', code: 'Enter', keyCode: 13, which: 13, bubbles: true }));
        } finally { state.sending = false; }
        state.sent++;
        return true;
    }

    function translateOutgoing(text) {
        if (!state.transOpen) return Promise.resolve(text);
        return call('getTransMessage', text, 2).then(function (result) {
            if (result === '--') return text;
            if (!result || result === 'ERR002' || result === '~') return null;
            return result;
        });
    }

    function fastSendMessage(text, translate) {
        var source = String(text || '').trim();
        if (!source || !composer()) return Promise.resolve(false);
        var prepared = translate === false ? Promise.resolve(source) : translateOutgoing(source);
        return prepared.then(function (target) { return target ? writeAndSend(target) : false; }).catch(function () { return false; });
    }

    // 客户端已准备好的文本：直接发送，输入框清空即视为已提交
    function sendPreparedMessage(text) {
        if (!composer()) return Promise.resolve({ success: false, status: 'failed', code: 'not-ready', message: '聊天输入框尚未就绪。' });
        if (composerText()) return Promise.resolve({ success: false, status: 'failed', code: 'native-draft', message: '原生输入框已有草稿，请先处理草稿。' });
        writeAndSend(String(text || ''));
        return new Promise(function (resolve) {
            var started = Date.now();
            (function check() {
                if (!composerText()) resolve({ success: true, status: 'submitted', code: 'submitted' });
                else if (Date.now() - started > 5000) resolve({ success: false, status: 'unknown', code: 'result-unconfirmed' });
                else window.setTimeout(check, 100);
            })();
        });
    }

    function onKeyDown(event) {
        var input = composer();
        var isEnter = event.key === 'Enter' || event.keyCode === 13;
        if (state.sending || !isEnter || event.shiftKey || event.isComposing || event.keyCode === 229 || !input ||
            !(event.target === input || input.contains(event.target)) || !state.transOpen) return;
        var text = composerText();
        if (!text) return;
        event.preventDefault();
        event.stopPropagation();
        event.stopImmediatePropagation();
        translateOutgoing(text).then(function (target) { if (target) writeAndSend(target); }).catch(function () { });
    }

    function resetQuaretiaCommentInfo(userCode, commentJson) {
        try { state.comment = typeof commentJson === 'string' ? JSON.parse(commentJson || '{}') : commentJson; } catch (_) { state.comment = null; }
        var header = safe(config.header, null);
        var label = document.getElementById('iquaretia-comment-' + config.prefix);
        var info = state.comment && state.comment.success !== false ? (state.comment.info || state.comment) : null;
        var text = info ? [info.name, info.desc].filter(function (part) { return typeof part === 'string' && part.trim(); }).join(' | ') : '';
        if (!header || !state.commentOpen) { if (label) label.remove(); return true; }
        if (!label) {
            label = document.createElement('span');
            label.id = 'iquaretia-comment-' + config.prefix;
            label.style.cssText = 'margin-left:8px;font-size:12px;color:#777;cursor:pointer;';
            label.addEventListener('click', function () {
                var current = chat();
                if (current && current.title) call('setCommentInfo', current.title).catch(function () { });
            });
            header.appendChild(label);
        }
        label.textContent = text ? '备注: ' + text : '添加备注';
        return true;
    }

    function rebind() {
        if (!page()) return false;
        return config.onRebind ? safe(config.onRebind, false) !== false : true;
    }

    // 会话切换与未读数
    function tick() {
        if (state.disposed) return;
        rebind();
        var current = chat();
        if (current && current.pageId && current.pageId !== state.pageId) {
            state.pageId = current.pageId;
            call('setPageId', current.pageId).then(function () {
                if (state.commentOpen && current.title) {
                    return call('getCommentInfo', current.title).then(function (json) { resetQuaretiaCommentInfo(current.title, json); });
                }
            }).catch(function () { });
        }
        if (config.unread) {
            var count = safe(config.unread, 0);
            call('setTabTipsText', count > 0 ? String(count) : '').catch(function () { });
        }
        iQuaretiaMessageContentTrans();
    }

    document.addEventListener('keydown', onKeyDown, true);
    var timer = window.setInterval(tick, 2000);

    var runtime = {
        version: config.version, platform: config.prefix, disposed: false, rebind: rebind,
        ownsNativeSendEvent: function () { return state.sending; },
        diagnose: function () {
            return { version: config.version, page: page(), transOpen: state.transOpen, translated: state.translated,
                sent: state.sent, pageId: state.pageId, error: state.error };
        },
        dispose: function () {
            if (runtime.disposed) return true;
            runtime.disposed = state.disposed = true;
            window.clearInterval(timer);
            document.removeEventListener('keydown', onKeyDown, true);
            window[prefix + 'LOADED__'] = false;
            window[prefix + 'ACTIVE__'] = false;
            if (config.injected) window[config.injected] = false;
            return true;
        }
    };

    window.fastSendMessage = fastSendMessage;
    window.sendPreparedMessage = sendPreparedMessage;
    window.resetQuaretiaStatus = resetQuaretiaStatus;
    window.resetQuaretiaCommentInfo = resetQuaretiaCommentInfo;
    window.iQuaretiaMessageContentTrans = iQuaretiaMessageContentTrans;
    window[prefix + 'RUNTIME__'] = runtime;
    window[prefix + 'HEALTH__'] = function () { return !runtime.disposed; };
    window[prefix + 'REBIND__'] = rebind;
    window[prefix + 'DISPOSE__'] = runtime.dispose;
    window[prefix + 'ACTIVE__'] = true;
    window[prefix + 'LOADED__'] = true;
    if (config.injected) window[config.injected] = true;
    rebind();
    resetQuaretiaStatus();
    return runtime;
}
