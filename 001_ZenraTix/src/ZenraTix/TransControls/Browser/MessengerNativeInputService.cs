/*
 * Replaces the text in the composer of a Messenger thread inside a WebView2 browser by sending
 * Chrome DevTools protocol input, and reports the outcome as a status string. Calls are moved onto
 * the Avalonia UI thread, and one edit runs at a time per instance. Checks built on an injected
 * page script, plus a protocol-forwarding callback, are passed to
 * InstagramNativeInputSequence.ReplaceAsync. The thread id is taken from the page URL through
 * MetaScriptInjectionValidator and is checked again around each awaited step.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using ZenraTix.Models;
using ZenraTix.Models.ChatViewUtil;

namespace ZenraTix.TransControls.Browser;

internal sealed class MessengerNativeInputService
{
    /// <summary>
    /// Applies the same transaction, text, editor and focus checks as the Instagram script, with
    /// Messenger-specific placement rules. The thread route may carry an e2ee/ prefix. An editor
    /// inside an MWInboxDetail pagelet is rejected when that pagelet's name mentions a header, and
    /// an editor outside such a pagelet must sit in main. Editors under search, navigation or
    /// header regions are also refused, as are editors whose aria-label or placeholder mentions
    /// search in one of several languages.
    /// </summary>
    private const string ValidationScript = """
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
    /// Queried afresh on each check. The browser captured when an edit starts must still be the one
    /// returned, compared by reference.
    /// </summary>
    private readonly Func<CoreWebView2?> _coreGetter;
    /// <summary>
    /// Must yield "messenger" in any letter case, otherwise the edit returns "unsupported".
    /// </summary>
    private readonly Func<string?> _chatTypeGetter;
    /// <summary>
    /// Lets only one edit per instance hold the browser, so awaits on the UI thread cannot
    /// interleave two edits.
    /// </summary>
    private readonly SemaphoreSlim _editing = new(1, 1);

    public MessengerNativeInputService(Func<CoreWebView2?> coreGetter, Func<string?> chatTypeGetter)
    {
        _coreGetter = coreGetter;
        _chatTypeGetter = chatTypeGetter;
    }

    /// <summary>
    /// CoreWebView2 must be used on the UI thread, so a call from another thread is marshalled
    /// there and its status string is awaited.
    /// </summary>
    public async Task<string> ReplaceAsync(string text, string threadId, string operationId)
    {
        if (!global::Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            return await global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                ReplaceOnUiThreadAsync(text, threadId, operationId));
        }

        return await ReplaceOnUiThreadAsync(text, threadId, operationId);
    }

    private async Task<string> ReplaceOnUiThreadAsync(string text, string threadId, string operationId)
    {
        // An empty text passes this check, so only null text and blank ids are rejected, and they
        // are rejected before the gate is taken.
        if (text is null || string.IsNullOrWhiteSpace(threadId) || string.IsNullOrWhiteSpace(operationId))
        {
            return "unsupported";
        }

        await _editing.WaitAsync();
        try
        {
            var core = _coreGetter();
            if (core is null ||
                !string.Equals(_chatTypeGetter(), "messenger", StringComparison.OrdinalIgnoreCase))
            {
                return "unsupported";
            }

            // Fails fast with "context-changed" when the browser has already left the requested
            // thread, before any script is injected.
            if (!SourceMatches(core, threadId))
            {
                return "context-changed";
            }

            // The callbacks differ only in flags: focus first, then a plain context check, then a
            // check that also requires a full selection. For a textarea holding 5 characters, the
            // selection check passes only with selectionStart 0 and selectionEnd 5.
            return await InstagramNativeInputSequence.ReplaceAsync(
                text,
                () => CheckContextAsync(core, text, threadId, operationId, prepare: true, selection: false),
                () => CheckContextAsync(core, text, threadId, operationId, prepare: false, selection: false),
                () => CheckContextAsync(core, text, threadId, operationId, prepare: false, selection: true),
                async (method, parameters) =>
                {
                    // A different browser instance throws, and the catch below turns that into
                    // "failed".
                    if (_coreGetter() != core)
                    {
                        throw new InvalidOperationException("Messenger browser changed");
                    }

                    // Text insertion alone re-verifies the thread URL before it is sent.
                    if (method == "Input.insertText" && !SourceMatches(core, threadId))
                    {
                        throw new InvalidOperationException("Messenger conversation changed");
                    }

                    await core.CallDevToolsProtocolMethodAsync(method, JsonConvert.SerializeObject(parameters));
                });
        }
        catch (Exception ex)
        {
            // Records only the exception type name. The caller sees just "failed".
            QiLog.warn($"[MESSENGER/native-input] edit failed, errorType={ex.GetType().Name}");
            return "failed";
        }
        finally
        {
            // Releases the gate on every path, so a failed edit does not block the next one.
            _editing.Release();
        }
    }

    /// <summary>
    /// Needs the same browser instance by reference, a URL the validator accepts as a Messenger
    /// thread, and an extracted thread id equal to threadId ordinally. Because the comparison is
    /// ordinal, an id that differs only in letter case counts as another thread.
    /// </summary>
    private bool SourceMatches(CoreWebView2 core, string threadId) =>
        ReferenceEquals(_coreGetter(), core) &&
        MetaScriptInjectionValidator.IsMessengerThreadUrl(core.Source) &&
        string.Equals(
            MetaScriptInjectionValidator.GetMessengerThreadId(core.Source),
            threadId,
            StringComparison.Ordinal);

    private async Task<bool> CheckContextAsync(
        CoreWebView2 core,
        string text,
        string threadId,
        string operationId,
        bool prepare,
        bool selection)
    {
        if (!SourceMatches(core, threadId))
        {
            return false;
        }

        // The anonymous object becomes a JSON literal that is passed as the script's args, with
        // property names matching what the script reads.
        var argument = JsonConvert.SerializeObject(new
        {
            threadId,
            operationId,
            prepare,
            selection,
            text
        });
        // The JSON result must be exactly "true". The URL check is repeated because the page may
        // navigate while the script runs.
        var result = await core.ExecuteScriptAsync("(" + ValidationScript + ")(" + argument + ")");
        return SourceMatches(core, threadId) &&
               string.Equals(result, "true", StringComparison.Ordinal);
    }
}
