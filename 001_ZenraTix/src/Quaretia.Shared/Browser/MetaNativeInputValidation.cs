/*
 * Holds three JavaScript functions, stored as C# raw string constants, that each take one args
 * object (threadId, operationId, text, prepare, selection, plus variant for Facebook) and return
 * true only when a chat composer is fit for native text input. They read state that other page
 * scripts must have set first: a per-platform __IQUARETIA_*_RUNTIME__ object, whose transaction,
 * editor, composer and nativeEditing entries are compared against args, and a matching _HEALTH__
 * function that must return exactly true. With prepare set, the script focuses the editor itself
 * before testing focus. With selection set, it also demands that the editor's whole content be
 * selected.
 */
namespace Quaretia.Shared.Browser;

/// <summary>
/// Each constant follows the same outline: identity checks against the runtime's current
/// transaction, liveness and editability checks on editor and composer, the health call,
/// platform-specific placement checks, then the optional focus and selection steps. A failed check
/// returns false at once, so true means every check that applied passed in that order, and the
/// transaction must not be cancelled, handed off or from an older generation.
/// </summary>
internal static class MetaNativeInputValidation
{
    /// <summary>
    /// Instagram: the path must match /direct/t/&lt;id&gt;, and that id, transaction.pageId and
    /// runtime.pageId must all equal args.threadId, so /direct/t/123/ with threadId 123 passes
    /// while /direct/inbox or /direct/t/456 fails. The editor must sit inside the
    /// IGDComposerForCannes pagelet when one exists, otherwise inside main, and never under a
    /// search role. For selection, an input or textarea needs selectionStart 0 and selectionEnd at
    /// its value length; a contenteditable needs one range with both ends inside the editor whose
    /// text equals the editor's full text, so "hi" fully selected passes, a bare caret fails, and
    /// an empty editor passes collapsed.
    /// </summary>
    public const string Instagram = """
args => {
    const runtime = window.__IQUARETIA_INSTAGRAM_RUNTIME__;
    const transaction = runtime && runtime.transaction;
    const route = location.pathname.match(/^\/direct\/t\/([^/]+)(?:\/|$)/i);
    if (!runtime || runtime.disposed || !transaction || transaction.cancelled || transaction.handedOff ||
        !route || route[1] !== args.threadId || transaction.pageId !== args.threadId ||
        !transaction.operation || transaction.operation.id !== args.operationId ||
        transaction.generation !== runtime.generation || runtime.pageId !== args.threadId) return false;
    const nativeEditing = runtime.nativeEditing;
    if (!nativeEditing || nativeEditing.transaction !== transaction || nativeEditing.text !== args.text) return false;
    const editor = transaction.editor;
    const composer = transaction.composer;
    if (!editor || !composer || editor !== runtime.editor || composer !== runtime.composer ||
        !editor.isConnected || !composer.isConnected || editor.disabled || editor.readOnly ||
        editor.getAttribute('contenteditable') === 'false' || !composer.contains(editor)) return false;
    const health = window.__IQUARETIA_INSTAGRAM_HEALTH__;
    if (typeof health !== 'function' || health() !== true) return false;
    const pagelet = document.querySelector("[data-pagelet='IGDComposerForCannes']");
    const main = document.querySelector("main, [role='main']");
    if (pagelet ? !pagelet.contains(editor) : !main || !main.contains(editor)) return false;
    if (editor.closest("[role='search']")) return false;
    if (args.prepare) {
        try { editor.focus({ preventScroll: true }); }
        catch (_) { editor.focus(); }
    }
    const active = document.activeElement;
    if (active !== editor && !editor.contains(active)) return false;
    if (!args.selection) return true;
    if (typeof editor.value === 'string') {
        return editor.selectionStart === 0 && editor.selectionEnd === editor.value.length;
    }
    const current = window.getSelection();
    if (!current || current.rangeCount !== 1 ||
        !(current.anchorNode === editor || editor.contains(current.anchorNode)) ||
        !(current.focusNode === editor || editor.contains(current.focusNode))) return false;
    const range = current.getRangeAt(0);
    if (!(range.startContainer === editor || editor.contains(range.startContainer)) ||
        !(range.endContainer === editor || editor.contains(range.endContainer))) return false;
    const entireEditor = document.createRange();
    entireEditor.selectNodeContents(editor);
    const fullText = entireEditor.toString();
    return (!fullText || !current.isCollapsed) && current.toString() === fullText;
}
""";

    /// <summary>
    /// Messenger: the route accepts both /t/&lt;id&gt; and /e2ee/t/&lt;id&gt;, with the same
    /// three-way id match as Instagram. Placement differs: if the editor lies inside a pagelet
    /// whose name starts with MWInboxDetail, it fails when that name contains "header" in any
    /// letter case; with no such pagelet the editor must be inside main. The editor is also refused
    /// inside search, navigation or Header pagelet regions, or when its aria-label plus placeholder
    /// contains "search" or one of the listed CJK search words, so a search field that passes every
    /// other check still returns false. Focus and selection rules match Instagram's.
    /// </summary>
    public const string Messenger = """
args => {
    const runtime = window.__IQUARETIA_MESSENGER_RUNTIME__;
    const transaction = runtime && runtime.transaction;
    const route = location.pathname.match(/^\/(?:e2ee\/)?t\/([^/]+)(?:\/|$)/i);
    if (!runtime || runtime.disposed || !transaction || transaction.cancelled || transaction.handedOff ||
        !route || route[1] !== args.threadId || transaction.pageId !== args.threadId ||
        !transaction.operation || transaction.operation.id !== args.operationId ||
        transaction.generation !== runtime.generation || runtime.pageId !== args.threadId) return false;
    const nativeEditing = runtime.nativeEditing;
    if (!nativeEditing || nativeEditing.transaction !== transaction || nativeEditing.text !== args.text) return false;
    const editor = transaction.editor;
    const composer = transaction.composer;
    if (!editor || !composer || editor !== runtime.editor || composer !== runtime.composer ||
        !editor.isConnected || !composer.isConnected || editor.disabled || editor.readOnly ||
        editor.getAttribute('contenteditable') === 'false' || !composer.contains(editor)) return false;
    const health = window.__IQUARETIA_MESSENGER_HEALTH__;
    if (typeof health !== 'function' || health() !== true) return false;
    const detail = editor.closest("[data-pagelet^='MWInboxDetail']");
    const main = document.querySelector("main, [role='main']");
    if (detail ? /header/i.test(detail.getAttribute('data-pagelet') || '') : !main || !main.contains(editor)) return false;
    if (editor.closest("[role='search'], [role='navigation'], [data-pagelet*='Header']") ||
        /search|搜索|搜尋|検索/i.test((editor.getAttribute('aria-label') || '') + ' ' + (editor.getAttribute('placeholder') || ''))) return false;
    if (args.prepare) {
        try { editor.focus({ preventScroll: true }); }
        catch (_) { editor.focus(); }
    }
    const active = document.activeElement;
    if (active !== editor && !editor.contains(active)) return false;
    if (!args.selection) return true;
    if (typeof editor.value === 'string') {
        return editor.selectionStart === 0 && editor.selectionEnd === editor.value.length;
    }
    const current = window.getSelection();
    if (!current || current.rangeCount !== 1 ||
        !(current.anchorNode === editor || editor.contains(current.anchorNode)) ||
        !(current.focusNode === editor || editor.contains(current.focusNode))) return false;
    const range = current.getRangeAt(0);
    if (!(range.startContainer === editor || editor.contains(range.startContainer)) ||
        !(range.endContainer === editor || editor.contains(range.endContainer))) return false;
    const entireEditor = document.createRange();
    entireEditor.selectNodeContents(editor);
    const fullText = entireEditor.toString();
    return (!fullText || !current.isCollapsed) && current.toString() === fullText;
}
""";

    /// <summary>
    /// variant picks the globals: FBBIZ uses the FBBIZ runtime, FACEBOOK the popup one, anything
    /// else FACEBOOK_MESSENGER. FBBIZ skips the URL rule; a popup is rejected under /messages,
    /// since popup === messages is then true; the full page needs /messages/(e2ee/)t/&lt;id&gt;
    /// with a matching id. Feed, comment, search and header areas are refused for all three. FBBIZ
    /// needs host business.facebook.com, path /latest/inbox, a non-empty asset_id, a BizInbox
    /// detail pagelet holding the composer, and no notes label. A popup needs currentPopupRoot() to
    /// be transaction.popupRoot, hold both elements and sit under the fixed-class parent. Both need
    /// currentThreadId() to match and no hidden ancestor.
    /// </summary>
    public const string Facebook = """
args => {
    const popup = args.variant === 'FACEBOOK';
    const business = args.variant === 'FBBIZ';
    const prefix = business ? 'FBBIZ' : popup ? 'FACEBOOK' : 'FACEBOOK_MESSENGER';
    const runtime = window['__IQUARETIA_' + prefix + '_RUNTIME__'];
    const transaction = runtime && runtime.transaction;
    const messages = /^\/messages(?:\/|$)/i.test(location.pathname);
    const route = location.pathname.match(/^\/messages\/(?:e2ee\/)?t\/([^/]+)(?:\/|$)/i);
    if (!runtime || runtime.disposed || !transaction || transaction.cancelled || transaction.handedOff ||
        (!business && (popup === messages || !popup && (!route || route[1] !== args.threadId))) || transaction.pageId !== args.threadId ||
        !transaction.operation || transaction.operation.id !== args.operationId ||
        transaction.generation !== runtime.generation || runtime.pageId !== args.threadId) return false;
    const nativeEditing = runtime.nativeEditing;
    if (!nativeEditing || nativeEditing.transaction !== transaction || nativeEditing.text !== args.text) return false;
    const editor = transaction.editor;
    const composer = transaction.composer;
    if (!editor || !composer || editor !== runtime.editor || composer !== runtime.composer ||
        !editor.isConnected || !composer.isConnected || editor.disabled || editor.readOnly ||
        editor.getAttribute('contenteditable') === 'false' || !composer.contains(editor)) return false;
    const health = window['__IQUARETIA_' + prefix + '_HEALTH__'];
    if (typeof health !== 'function' || health() !== true) return false;
    if (editor.closest("[role='search'], [role='navigation'], [data-pagelet*='Header'], [data-pagelet*='Feed'], [data-comment-id]") ||
        /search|comment|搜索|搜尋|検索|评论|評論/i.test((editor.getAttribute('aria-label') || '') + ' ' + (editor.getAttribute('placeholder') || ''))) return false;
    if (business) {
        if (location.hostname.toLowerCase() !== 'business.facebook.com' ||
            !/^\/latest\/inbox(?:\/|$)/i.test(location.pathname) ||
            !new URLSearchParams(location.search).get('asset_id') ||
            typeof runtime.currentThreadId !== 'function' || runtime.currentThreadId() !== args.threadId) return false;
        const detail = editor.closest("[data-pagelet='BizInboxDetailSectionWrapper'], [data-pagelet^='BizP13NInbox']");
        if (!detail || !detail.isConnected || !detail.contains(composer)) return false;
        if (editor.closest("[data-pagelet*='Note']") || /(?:^|\s)notes?(?:\s|$)|备注|備註/i.test(
            (editor.getAttribute('aria-label') || '') + ' ' + (editor.getAttribute('placeholder') || ''))) return false;
        for (let element = editor; element; element = element.parentElement) {
            if (element.hidden || element.style.display === 'none' || element.style.visibility === 'hidden') return false;
            if (typeof getComputedStyle === 'function') {
                const style = getComputedStyle(element);
                if (style.display === 'none' || style.visibility === 'hidden' || style.visibility === 'collapse') return false;
            }
        }
    } else if (popup) {
        if (typeof runtime.currentThreadId !== 'function' || runtime.currentThreadId() !== args.threadId ||
            typeof runtime.currentPopupRoot !== 'function') return false;
        const root = runtime.currentPopupRoot();
        if (!root || root !== transaction.popupRoot || !root.isConnected || !root.contains(composer) || !root.contains(editor) ||
            !root.parentElement || !root.parentElement.matches('div.xpqajaz.x1ey2m1c.x78zum5.x1jndppq.xixxii4.x1vjfegm')) return false;
        for (let element = root; element; element = element.parentElement) {
            if (element.hidden || element.style.display === 'none' || element.style.visibility === 'hidden') return false;
            if (typeof getComputedStyle === 'function') {
                const style = getComputedStyle(element);
                if (style.display === 'none' || style.visibility === 'hidden' || style.visibility === 'collapse') return false;
            }
        }
    } else {
        const detail = editor.closest("[data-pagelet^='MWInboxDetail']");
        const main = document.querySelector("main, [role='main']");
        if (detail ? /header/i.test(detail.getAttribute('data-pagelet') || '') : !main || !main.contains(editor)) return false;
    }
    if (args.prepare) {
        try { editor.focus({ preventScroll: true }); }
        catch (_) { editor.focus(); }
    }
    const active = document.activeElement;
    if (active !== editor && !editor.contains(active)) return false;
    if (!args.selection) return true;
    if (typeof editor.value === 'string') return editor.selectionStart === 0 && editor.selectionEnd === editor.value.length;
    const current = window.getSelection();
    if (!current || current.rangeCount !== 1 ||
        !(current.anchorNode === editor || editor.contains(current.anchorNode)) ||
        !(current.focusNode === editor || editor.contains(current.focusNode))) return false;
    const range = current.getRangeAt(0);
    if (!(range.startContainer === editor || editor.contains(range.startContainer)) ||
        !(range.endContainer === editor || editor.contains(range.endContainer))) return false;
    const entireEditor = document.createRange();
    entireEditor.selectNodeContents(editor);
    const fullText = entireEditor.toString();
    return (!fullText || !current.isCollapsed) && current.toString() === fullText;
}
""";
}
