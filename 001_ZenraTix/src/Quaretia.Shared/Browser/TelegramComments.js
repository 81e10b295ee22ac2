// Telegram Web A/K 客户备注：在私聊标题栏放一个“备注”按钮，点击后由客户端打开备注编辑窗口，
// 并在按钮旁显示已保存的备注。用户标识为 tg:user:<正整数 peer id>。
(function () {
    'use strict';
    var prefix = '__IQUARETIA_TELEGRAM_COMMENTS_';
    var version = 'telegram-comments-20261102.1';
    var previous = window[prefix + 'DISPOSE__'];
    if (typeof previous === 'function') {
        try { previous(); } catch (_) { }
    }

    var state = { disposed: false, userCode: '', comment: null, scans: 0, error: '' };
    var webVersion = /^\/a\/?$/i.test(window.location.pathname) ? 'A' : 'K';

    function bridge() {
        try { return window.chrome.webview.hostObjects.QuaretiaObject; } catch (_) { return null; }
    }

    function currentUserCode() {
        var peer = decodeURIComponent((window.location.hash || '').replace(/^#/, ''));
        return /^[1-9][0-9]*$/.test(peer) ? 'tg:user:' + peer : '';
    }

    function header() {
        return webVersion === 'A'
            ? document.querySelector('.MiddleHeader .ChatInfo')
            : document.querySelector('.chat-info-container .chat-info, .sidebar-header .chat-info');
    }

    function peerTitle() {
        var root = header();
        var title = root && root.querySelector('.fullName, h3, .peer-title');
        return title ? (title.textContent || '').trim() : '';
    }

    function commentText(comment) {
        if (!comment || comment.success === false) return '';
        var info = comment.info || comment;
        return [info.name, info.desc].filter(function (part) { return typeof part === 'string' && part.trim(); }).join(' | ');
    }

    function render() {
        var root = header();
        var box = document.getElementById('iquaretia-telegram-comment');
        if (!state.userCode || !root) {
            if (box) box.remove();
            return;
        }
        if (!box) {
            box = document.createElement('div');
            box.id = 'iquaretia-telegram-comment';
            box.style.cssText = 'display:inline-flex;align-items:center;gap:6px;margin-left:8px;font-size:12px;';
            var button = document.createElement('button');
            button.type = 'button';
            button.textContent = '备注';
            button.style.cssText = 'cursor:pointer;border:1px solid #3390ec;color:#3390ec;background:transparent;border-radius:4px;padding:1px 6px;';
            button.addEventListener('click', function (event) {
                event.preventDefault();
                event.stopPropagation();
                var host = bridge();
                if (host && state.userCode) {
                    Promise.resolve(host.setTelegramCommentInfo(state.userCode, peerTitle())).catch(function () { });
                }
            });
            var label = document.createElement('span');
            label.className = 'iquaretia-comment-text';
            label.style.cssText = 'color:#707579;max-width:240px;overflow:hidden;text-overflow:ellipsis;white-space:nowrap;';
            box.appendChild(button);
            box.appendChild(label);
        }
        if (box.parentElement !== root) root.appendChild(box);
        box.dataset.userCode = state.userCode;
        box.querySelector('.iquaretia-comment-text').textContent = commentText(state.comment);
    }

    function load(userCode) {
        var host = bridge();
        if (!host) return;
        Promise.resolve(host.getCommentInfo(userCode)).then(function (json) {
            if (state.disposed || userCode !== state.userCode) return;
            try { state.comment = typeof json === 'string' ? JSON.parse(json) : json; } catch (_) { state.comment = null; }
            render();
        }).catch(function (error) { state.error = String(error && error.message || error); });
    }

    function scan() {
        if (state.disposed) return false;
        state.scans++;
        var userCode = currentUserCode();
        if (userCode !== state.userCode) {
            state.userCode = userCode;
            state.comment = null;
            if (userCode) load(userCode);
        }
        render();
        return true;
    }

    function resetQuaretiaCommentInfo(userCode, commentJson) {
        if (state.disposed || userCode !== state.userCode) return;
        try { state.comment = typeof commentJson === 'string' ? JSON.parse(commentJson) : commentJson; } catch (_) { state.comment = null; }
        render();
    }

    var timer = window.setInterval(scan, 1000);
    window.addEventListener('hashchange', scan);

    function dispose() {
        if (state.disposed) return true;
        state.disposed = true;
        window.clearInterval(timer);
        window.removeEventListener('hashchange', scan);
        var box = document.getElementById('iquaretia-telegram-comment');
        if (box) box.remove();
        if (window.resetQuaretiaCommentInfo === resetQuaretiaCommentInfo) delete window.resetQuaretiaCommentInfo;
        window[prefix + 'LOADED__'] = false;
        ['VERSION__', 'HEALTH__', 'REBIND__', 'DISPOSE__', 'DIAGNOSE__'].forEach(function (name) { delete window[prefix + name]; });
        return true;
    }

    window.resetQuaretiaCommentInfo = resetQuaretiaCommentInfo;
    window[prefix + 'VERSION__'] = version;
    window[prefix + 'HEALTH__'] = function () { return !state.disposed && !!bridge(); };
    window[prefix + 'REBIND__'] = scan;
    window[prefix + 'DISPOSE__'] = dispose;
    window[prefix + 'DIAGNOSE__'] = function () {
        return { version: version, webVersion: webVersion, userCode: state.userCode, header: !!header(), scans: state.scans, error: state.error };
    };
    window[prefix + 'LOADED__'] = true;
    scan();
})();
