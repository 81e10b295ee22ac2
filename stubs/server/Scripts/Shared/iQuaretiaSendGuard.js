// 发送守卫的公共部分，服务端发布时放在调用它的守卫脚本前面。翻译主脚本尚未就绪(其健康检查不通过)时，
// 拦截输入框中含中文内容的回车与发送按钮，避免未翻译的中文发给客户。守卫的全局标记为
// __IQUARETIA_<前缀>_GUARD_LOADED__/HEALTH__/REBIND__/DISPOSE__/RUNTIME__。
function iQuaretiaSendGuard(config) {
    'use strict';
    var prefix = '__IQUARETIA_' + config.prefix + '_GUARD_';
    var existing = window[prefix + 'RUNTIME__'];
    if (existing && !existing.disposed && existing.version === config.version && typeof existing.rebind === 'function') return existing.rebind();
    if (existing && typeof existing.dispose === 'function') existing.dispose();

    function safe(fn, fallback) { try { var value = fn(); return value === undefined ? fallback : value; } catch (_) { return fallback; } }
    function input() { return safe(config.input, null); }
    function text() {
        var element = input();
        return element ? String(typeof element.value === 'string' ? element.value : element.innerText || element.textContent || '') : '';
    }
    function mainReady() { return safe(config.mainReady, false) === true; }
    function shouldBlock() { return !mainReady() && /[\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFAFF]/.test(text()); }
    function eventPath(event) { return typeof event.composedPath === 'function' ? event.composedPath() : []; }
    function inInput(event) {
        var element = input();
        return !!element && (event.target === element || element.contains(event.target) || eventPath(event).indexOf(element) >= 0);
    }
    function stop(event) { event.preventDefault(); event.stopPropagation(); event.stopImmediatePropagation(); }

    function keydown(event) {
        if ((event.key !== 'Enter' && event.keyCode !== 13) || event.shiftKey || event.isComposing || event.keyCode === 229) return;
        if (inInput(event) && shouldBlock()) stop(event);
    }
    function click(event) {
        var target = event.target instanceof Element ? event.target : null;
        var button = target && target.closest("button, [role='button']");
        if (!button || !safe(function () { return config.isSend(button); }, false)) return;
        if (shouldBlock()) stop(event);
    }

    var runtime = {
        version: config.version, disposed: false,
        rebind: function () { return !runtime.disposed; },
        dispose: function () {
            if (runtime.disposed) return true;
            runtime.disposed = true;
            document.removeEventListener('keydown', keydown, true);
            document.removeEventListener('click', click, true);
            window[prefix + 'LOADED__'] = false;
            ['RUNTIME__', 'HEALTH__', 'REBIND__', 'DISPOSE__'].forEach(function (suffix) { delete window[prefix + suffix]; });
            return true;
        }
    };
    document.addEventListener('keydown', keydown, true);
    document.addEventListener('click', click, true);
    window[prefix + 'RUNTIME__'] = runtime;
    window[prefix + 'LOADED__'] = true;
    window[prefix + 'HEALTH__'] = function () { return !runtime.disposed; };
    window[prefix + 'REBIND__'] = runtime.rebind;
    window[prefix + 'DISPOSE__'] = runtime.dispose;
    return true;
}
