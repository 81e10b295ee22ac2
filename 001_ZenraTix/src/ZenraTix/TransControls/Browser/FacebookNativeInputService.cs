/*
 * Replaces the text of the active Facebook, Messenger or business-inbox composer by sending
 * DevTools protocol input through a WebView2. ReplaceAsync moves the work onto the Avalonia UI
 * thread. There, one replacement at a time checks the browser, chat type and page source, then
 * hands the shared native input sequence three context checks and a protocol callback. Each check
 * reruns SourceMatches before and after executing the embedded validation script, which inspects
 * the page's editing transaction, editor, focus and, when asked, a whole-content selection.
 * Callers get back a status string: "unsupported", "context-changed", "failed", or whatever the
 * shared sequence returns.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using ZenraTix.Models;
using ZenraTix.Models.ChatViewUtil;

namespace ZenraTix.TransControls.Browser;

/// <summary>
/// Replaces the complete Facebook composer text through CDP native input.
/// </summary>
internal sealed class FacebookNativeInputService
{
    /// <summary>
    /// Called again at each check instead of being read once, so a replaced CoreWebView2 instance
    /// is caught by reference comparison with the one captured at the start.
    /// </summary>
    private readonly Func<CoreWebView2?> _coreGetter;
    /// <summary>
    /// Read again inside SourceMatches, so a chat type change between steps makes the variant
    /// lookup fail or differ.
    /// </summary>
    private readonly Func<string?> _chatTypeGetter;
    /// <summary>
    /// Verifies the exact active composer, focusing it and checking that its
    /// whole content is selected when asked to.
    /// </summary>
    private const string ValidationScript = @"args => {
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
    if (editor.closest(""[role='search'], [role='navigation'], [data-pagelet*='Header'], [data-pagelet*='Feed'], [data-comment-id]"") ||
        /search|comment|搜索|搜尋|検索|评论|評論/i.test((editor.getAttribute('aria-label') || '') + ' ' + (editor.getAttribute('placeholder') || ''))) return false;
    if (business) {
        if (location.hostname.toLowerCase() !== 'business.facebook.com' ||
            !/^\/latest\/inbox(?:\/|$)/i.test(location.pathname) ||
            !new URLSearchParams(location.search).get('asset_id') ||
            typeof runtime.currentThreadId !== 'function' || runtime.currentThreadId() !== args.threadId) return false;
        const detail = editor.closest(""[data-pagelet='BizInboxDetailSectionWrapper'], [data-pagelet^='BizP13NInbox']"");
        if (!detail || !detail.isConnected || !detail.contains(composer)) return false;
        if (editor.closest(""[data-pagelet*='Note']"") || /(?:^|\s)notes?(?:\s|$)|备注|備註/i.test(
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
        const detail = editor.closest(""[data-pagelet^='MWInboxDetail']"");
        const main = document.querySelector(""main, [role='main']"");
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
}";
    /// <summary>
    /// Single slot, so replacements on one service instance run one after another; a second caller
    /// waits asynchronously until the first releases it in finally.
    /// </summary>
    private readonly SemaphoreSlim _editing = new(1, 1);

    public FacebookNativeInputService(Func<CoreWebView2?> coreGetter, Func<string?> chatTypeGetter)
    {
        _coreGetter = coreGetter;
        _chatTypeGetter = chatTypeGetter;
    }

    /// <summary>
    /// Callers off the UI thread are marshalled with InvokeAsync, whose awaited result is the inner
    /// task's string, so every WebView2 call below runs on the UI thread.
    /// </summary>
    public async Task<string> ReplaceAsync(string text, string threadId, string operationId)
    {
        if (!Dispatcher.UIThread.CheckAccess())
            return await Dispatcher.UIThread
                .InvokeAsync(() => ReplaceOnUiThreadAsync(text, threadId, operationId));

        return await ReplaceOnUiThreadAsync(text, threadId, operationId);
    }

    private async Task<string> ReplaceOnUiThreadAsync(
        string text, string threadId, string operationId)
    {
        // Null text is rejected but empty text passes through to the sequence; blank thread or
        // operation ids are unsupported.
        if (text is null || string.IsNullOrWhiteSpace(threadId)
            || string.IsNullOrWhiteSpace(operationId)) return "unsupported";
        // Awaited before try, so finally releases the semaphore only after it was actually
        // acquired.
        await _editing.WaitAsync();
        try
        {
            var core = _coreGetter();
            var chatType = _chatTypeGetter();
            // Chat types are compared case-insensitively, and a null chat type matches neither,
            // giving "unsupported".
            if (core is null || (!string.Equals(chatType, "facebook", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(chatType, "fbbiz", StringComparison.OrdinalIgnoreCase))) return "unsupported";
            // The chat type is supported here, so a URL that yields no variant is reported as a
            // context change.
            if (!MetaScriptInjectionValidator.TryGetVariant(chatType, core.Source, out var variant))
                return "context-changed";
            if (!SourceMatches(core, variant, threadId)) return "context-changed";
            // The three callbacks differ only in their flags: (true, false) focuses the editor
            // first, (false, false) rechecks context and focus, and (false, true) also requires
            // the editor's whole content to be selected.
            return await InstagramNativeInputSequence.ReplaceAsync(text,
                () => CheckContextAsync(core, variant, text, threadId, operationId, true, false),
                () => CheckContextAsync(core, variant, text, threadId, operationId, false, false),
                () => CheckContextAsync(core, variant, text, threadId, operationId, false, true),
                async (method, parameters) =>
                {
                    // Each protocol call first confirms the same CoreWebView2 instance is still
                    // current; the exception is caught below and turns into "failed".
                    if (_coreGetter() != core)
                        throw new InvalidOperationException("Facebook browser changed");
                    // insertText mutates the active composer, so the source
                    // is checked again immediately before each such call.
                    if (method == "Input.insertText"
                        && !SourceMatches(core, variant, threadId))
                        throw new InvalidOperationException("Facebook conversation changed");
                    // Parameters are serialized to a JSON string because
                    // CallDevToolsProtocolMethodAsync takes them in that form.
                    await core.CallDevToolsProtocolMethodAsync(
                        method, JsonConvert.SerializeObject(parameters));
                });
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, so neither its message nor the composer text
            // reaches the log.
            QiLog.warn("[FACEBOOK/native-input] edit failed, errorType=" + ex.GetType().Name);
            // Covers failures from the sequence, script execution and protocol calls, including
            // both InvalidOperationExceptions thrown in the callback.
            return "failed";
        }
        finally
        {
            // Runs on every exit path, including the early "unsupported" and "context-changed"
            // returns, so the next caller is never blocked.
            _editing.Release();
        }
    }

    /// <summary>
    /// Checks that the browser and variant are unchanged and, for Messenger,
    /// that the route still names the expected thread.
    /// </summary>
    private bool SourceMatches(CoreWebView2 core, string variant, string threadId)
    {
        // The thread id in the URL is compared ordinally and only for variants other than
        // "FACEBOOK" and "FBBIZ"; for those two the thread is checked only inside the validation
        // script through runtime.currentThreadId.
        return _coreGetter() == core
            && MetaScriptInjectionValidator.TryGetVariant(_chatTypeGetter(), core.Source, out var actualVariant)
            && actualVariant == variant
            && (variant == "FACEBOOK" || variant == "FBBIZ" || string.Equals(
                MetaScriptInjectionValidator.GetFacebookMessagesThreadId(core.Source),
                threadId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Runs the validation script against the page's editing transaction and
    /// confirms the source still matches before and after it.
    /// </summary>
    private async Task<bool> CheckContextAsync(CoreWebView2 core, string variant, string text,
        string threadId, string operationId, bool prepare, bool selection)
    {
        // Checked first so the script never runs against a page that has already changed.
        if (!SourceMatches(core, variant, threadId)) return false;
        // Serialized into a JavaScript object literal with JSON escaping, so text stays a string
        // value; the script compares it with runtime.nativeEditing.text.
        var args = JsonConvert.SerializeObject(new
        {
            variant,
            threadId,
            operationId,
            prepare,
            selection,
            text
        });
        // The script source is wrapped in parentheses and called immediately with the serialized
        // arguments.
        var result = await core.ExecuteScriptAsync(
            "(" + ValidationScript + ")(" + args + ")");
        // ExecuteScriptAsync returns the JSON form of the result, so only a boolean true yields
        // "true". False, null, undefined or a thrown script error all fail. The source is checked
        // again because the page can navigate while the script is awaited.
        return SourceMatches(core, variant, threadId)
            && string.Equals(result, "true", StringComparison.Ordinal);
    }
}

/// <summary>
/// Delegates to the shared native input sequence.
/// </summary>
internal static class InstagramNativeInputSequence
{
    /// <summary>
    /// Passes its arguments through unchanged, keeping the callback order prepare, context match,
    /// selection match, protocol.
    /// </summary>
    public static Task<string> ReplaceAsync(string text,
        Func<Task<bool>> prepare, Func<Task<bool>> contextMatches,
        Func<Task<bool>> selectionMatches, Func<string, object, Task> protocol)
    {
        // The result string and any exception come straight from the shared sequence; exceptions
        // are caught by the caller's catch block.
        return Quaretia.Shared.Browser.NativeInputSequence.ReplaceAsync(
            text, prepare, contextMatches, selectionMatches, protocol);
    }
}
