/*
 * Builds JavaScript snippets for a host to evaluate in a chat page, and picks the right one for
 * each of two variants, "LINE" and "LINEBIZ". The snippets check the logged-in page, the composer
 * editor, an injected runtime and a send guard, and others rebind, reset or diagnose those.
 * TryGetVariant maps a chat type and URL to a variant string, and each Get...Script method takes
 * that string and returns the matching script. Validation, reset and diagnostic scripts read
 * window keys built from the __IQUARETIA_<variant>_ prefix, while the guard script writes its own
 * GUARD_ keys. LineScriptRecoveryState separately decides when a failure notification is due.
 */
using System;
using System.Text.RegularExpressions;

namespace ZenraTix.Models.ChatViewUtil;

/// <summary>
/// Holds only constants and pure helpers, so every method just selects or formats a script string
/// and none of them touches a page itself.
/// </summary>
internal static class LineScriptInjectionValidator
{
    /// <summary>
    /// Variant value for the chrome-extension page; the getters also fall back to it for any
    /// variant string that is not exactly LineBizVariant.
    /// </summary>
    public const string LineVariant = "LINE";
    /// <summary>
    /// Compared ordinally and case-sensitively by every getter, so "linebiz" in lower case selects
    /// the LINE scripts.
    /// </summary>
    public const string LineBizVariant = "LINEBIZ";

    private const string LineBizChatPathPattern = @"^/(?:u[0-9a-f]{32}/?$|account/@[^/]+(?:/|$)|(?:[^/]+/)?chat(?:/|$))";

    /// <summary>
    /// True only when the textarea-ex host inside the editor-area class exists, its inner editor
    /// (inputEl or a shadow textarea) exists, and both are still connected to the document.
    /// </summary>
    public const string ComposerValidationScriptLine = """
        (() => {
            const input = document.querySelector("[class*='chatroomEditor-module__editor_area__'] textarea-ex");
            const editor = input && (input.inputEl || (input.shadowRoot && input.shadowRoot.querySelector('textarea')));
            return !!input && input.isConnected && !!editor && editor.isConnected;
        })()
        """;

    /// <summary>
    /// Looks for the editor in order: inputEl, then a shadow-root textarea, input or
    /// contenteditable element, then a shadow div that is editable or has role textbox, and finally
    /// the #editor element itself or a matching descendant.
    /// </summary>
    private const string ComposerValidationScriptLineBiz = """
        (() => {
            const input = document.getElementById('editor');
            if (!input || !input.isConnected) return false;
            const editor = input.inputEl ||
                (input.shadowRoot && (input.shadowRoot.querySelector('textarea, input, [contenteditable]') ||
                    Array.from(input.shadowRoot.querySelectorAll('div')).find(element =>
                        element.isContentEditable || element.getAttribute('role') === 'textbox'))) ||
                (input.matches('textarea, input, [contenteditable]') ? input :
                    input.querySelector('textarea, input, [contenteditable]'));
            return !!editor && editor.isConnected;
        })()
        """;

    /// <summary>
    /// Requires the exact extension protocol, host and /index.html path, plus a #root element, so a
    /// matching URL whose app has not yet rendered still reports false.
    /// </summary>
    private const string LoggedInPageValidationScriptLine = """
        !!(
            window.location.protocol === 'chrome-extension:' &&
            window.location.hostname === 'ophjlpahpchlmihnnnihgmmeilfjmjjc' &&
            window.location.pathname === '/index.html' &&
            document.getElementById('root')
        )
        """;

    /// <summary>
    /// Rejects a non-https page, a non-443 port, credentials or another host. The path is
    /// lower-cased and trailing slashes are stripped first, so "/U0123…/" tests as "/u0123…".
    /// Account-list paths need the wrapper, menu, content and empty-chat-menu elements nested as
    /// shown. Chat paths need any one of four container ids.
    /// </summary>
    private const string LoggedInPageValidationScriptLineBiz = """
        (() => {
            const location = window.location;
            if (location.protocol !== 'https:' ||
                (location.port && location.port !== '443') || location.username || location.password ||
                String(location.hostname || '').toLowerCase() !== 'chat.line.biz') return false;
            const path = location.pathname.toLowerCase().replace(/\/+$/, '');
            if (/^\/u[0-9a-f]{32}$/.test(path) || /^\/account\/@[^/]+(?:\/|$)/.test(path)) {
                const wrapper = document.getElementById('wrapper');
                const menu = document.getElementById('menu');
                const content = document.getElementById('content');
                const chatMenu = document.getElementById('__test__chat_menu_CHAT_ROOM_EMPTY');
                // Account lists receive notifications before any conversation/editor is selected.
                return !!(wrapper && menu && content && chatMenu && wrapper.contains(menu) &&
                    wrapper.contains(content) && menu.contains(chatMenu));
            }
            return /^\/(?:[^/]+\/)?chat(?:\/|$)/.test(path) &&
                !!(document.getElementById('content') || document.getElementById('content-secondary') ||
                    document.getElementById('root') || document.getElementById('editor'));
        })()
        """;

    /// <summary>
    /// Needs the LOADED and ACTIVE flags to be exactly true, health() to return exactly true, and
    /// three global functions to exist. The try/catch turns a throwing health() into false.
    /// </summary>
    private const string InjectionValidationScriptLine = """
        (() => {
            try {
                const health = window["__IQUARETIA_LINE_HEALTH__"];
                return window["__IQUARETIA_LINE_LOADED__"] === true &&
                    window["__IQUARETIA_LINE_ACTIVE__"] === true &&
                    typeof health === 'function' && health() === true &&
                    typeof window.fastSendMessage === 'function' &&
                    typeof window.resetQuaretiaStatus === 'function' &&
                    typeof window.iQuaretiaMessageContentTrans === 'function';
            } catch (_) {
                return false;
            }
        })()
        """;

    /// <summary>
    /// Same checks as the LINE version, read from the LINEBIZ-prefixed keys; the three global
    /// function names are shared by both variants.
    /// </summary>
    private const string InjectionValidationScriptLineBiz = """
        (() => {
            try {
                const health = window["__IQUARETIA_LINEBIZ_HEALTH__"];
                return window["__IQUARETIA_LINEBIZ_LOADED__"] === true &&
                    window["__IQUARETIA_LINEBIZ_ACTIVE__"] === true &&
                    typeof health === 'function' && health() === true &&
                    typeof window.fastSendMessage === 'function' &&
                    typeof window.resetQuaretiaStatus === 'function' &&
                    typeof window.iQuaretiaMessageContentTrans === 'function';
            } catch (_) {
                return false;
            }
        })()
        """;

    /// <summary>
    /// Because &amp;&amp; short-circuits, health() runs only after rebind() has returned exactly
    /// true. Any exception in either call yields false.
    /// </summary>
    private const string RebindValidationScriptLine = """
        (() => {
            try {
                const rebind = window["__IQUARETIA_LINE_REBIND__"];
                const health = window["__IQUARETIA_LINE_HEALTH__"];
                return typeof rebind === 'function' && rebind() === true &&
                    typeof health === 'function' && health() === true;
            } catch (_) {
                return false;
            }
        })()
        """;

    /// <summary>
    /// LINEBIZ counterpart of the rebind check, using the LINEBIZ-prefixed REBIND and HEALTH keys.
    /// </summary>
    private const string RebindValidationScriptLineBiz = """
        (() => {
            try {
                const rebind = window["__IQUARETIA_LINEBIZ_REBIND__"];
                const health = window["__IQUARETIA_LINEBIZ_HEALTH__"];
                return typeof rebind === 'function' && rebind() === true &&
                    typeof health === 'function' && health() === true;
            } catch (_) {
                return false;
            }
        })()
        """;

    /// <summary>
    /// Checks only the keys that SendGuardInstallationScript sets for LINE: GUARD_LOADED must be
    /// true and GUARD_HEALTH() must return true.
    /// </summary>
    private const string GuardValidationScriptLine = """
        (() => {
            try {
                const health = window["__IQUARETIA_LINE_GUARD_HEALTH__"];
                return window["__IQUARETIA_LINE_GUARD_LOADED__"] === true &&
                    typeof health === 'function' && health() === true;
            } catch (_) {
                return false;
            }
        })()
        """;

    /// <summary>
    /// LINEBIZ counterpart; it reports false after the guard's dispose, which sets LOADED to false
    /// and deletes HEALTH.
    /// </summary>
    private const string GuardValidationScriptLineBiz = """
        (() => {
            try {
                const health = window["__IQUARETIA_LINEBIZ_GUARD_HEALTH__"];
                return window["__IQUARETIA_LINEBIZ_GUARD_LOADED__"] === true &&
                    typeof health === 'function' && health() === true;
            } catch (_) {
                return false;
            }
        })()
        """;

    /// <summary>
    /// Works out the variant from the page location itself and returns false on any other page. If
    /// a guard runtime already exists it returns that runtime's rebind() instead of adding
    /// listeners again. Otherwise it adds capture-phase keydown and click listeners on document,
    /// which stop a send only when the main runtime is not healthy and the composer text contains a
    /// CJK ideograph (Extension A, Unified or Compatibility range). An Enter pressed with Shift,
    /// during IME composition (keyCode 229) or with Ctrl passes through, as does any event the main
    /// runtime claims through ownsNativeSendEvent. Clicks are guarded only for LINEBIZ, and only on
    /// a send button found inside #editable-unit. dispose is idempotent: it removes both listeners,
    /// sets LOADED to false and deletes the other keys, so a later install starts fresh.
    /// </summary>
    public const string SendGuardInstallationScript = """
        (() => {
            const keySets = {
                LINE: {
                    runtime: "__IQUARETIA_LINE_GUARD_RUNTIME__",
                    loaded: "__IQUARETIA_LINE_GUARD_LOADED__",
                    health: "__IQUARETIA_LINE_GUARD_HEALTH__",
                    rebind: "__IQUARETIA_LINE_GUARD_REBIND__",
                    dispose: "__IQUARETIA_LINE_GUARD_DISPOSE__"
                },
                LINEBIZ: {
                    runtime: "__IQUARETIA_LINEBIZ_GUARD_RUNTIME__",
                    loaded: "__IQUARETIA_LINEBIZ_GUARD_LOADED__",
                    health: "__IQUARETIA_LINEBIZ_GUARD_HEALTH__",
                    rebind: "__IQUARETIA_LINEBIZ_GUARD_REBIND__",
                    dispose: "__IQUARETIA_LINEBIZ_GUARD_DISPOSE__"
                }
            };
            const variant = window.location.protocol === 'chrome-extension:' &&
                window.location.hostname === 'ophjlpahpchlmihnnnihgmmeilfjmjjc'
                ? 'LINE'
                : window.location.hostname === 'chat.line.biz' ? 'LINEBIZ' : '';
            if (!variant) return false;
            const keys = keySets[variant];
            const existing = window[keys.runtime];
            if (existing && typeof existing.rebind === 'function') return existing.rebind();
            const input = () => variant === 'LINEBIZ'
                ? document.getElementById('editor')
                : document.querySelector("[class*='chatroomEditor-module__editor_area__'] textarea-ex");
            const bizEditor = element => element && (element.inputEl ||
                (element.shadowRoot && (element.shadowRoot.querySelector('textarea, input, [contenteditable]') ||
                    Array.from(element.shadowRoot.querySelectorAll('div')).find(inner =>
                        inner.isContentEditable || inner.getAttribute('role') === 'textbox'))) ||
                (element.matches('textarea, input, [contenteditable]') ? element :
                    element.querySelector('textarea, input, [contenteditable]')));
            const text = () => {
                const element = input();
                if (variant === 'LINEBIZ') {
                    const inner = bizEditor(element);
                    return inner ? (typeof inner.value === 'string' ? inner.value : inner.innerText || inner.textContent || '') : '';
                }
                if (!element || !element.shadowRoot) return '';
                const inner = element.inputEl || element.shadowRoot.querySelector('textarea, [contenteditable]') ||
                    element.shadowRoot.querySelector('div');
                return inner ? (typeof inner.value === 'string' ? inner.value : inner.textContent || '') : '';
            };
            const isInputEvent = event => {
                const element = input();
                const path = typeof event.composedPath === 'function' ? event.composedPath() : [];
                if (variant === 'LINEBIZ') {
                    const editor = bizEditor(element);
                    const target = event.target;
                    return !!element && (target === element || target === editor || path.indexOf(element) >= 0 ||
                        path.indexOf(editor) >= 0 || (target && typeof element.contains === 'function' && element.contains(target)));
                }
                return !!element && (event.target === element || path.indexOf(element) >= 0);
            };
            const mainReady = () => {
                const health = variant === 'LINEBIZ'
                    ? window["__IQUARETIA_LINEBIZ_HEALTH__"]
                    : window["__IQUARETIA_LINE_HEALTH__"];
                try { return typeof health === 'function' && health() === true; }
                catch (_) { return false; }
            };
            const shouldBlock = () => !mainReady() &&
                /[\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFAFF]/.test(text());
            const stop = event => {
                event.preventDefault();
                event.stopPropagation();
                event.stopImmediatePropagation();
            };
            const keydown = event => {
                if (variant === 'LINEBIZ') {
                    const main = window["__IQUARETIA_LINEBIZ_RUNTIME__"];
                    if (main && typeof main.ownsNativeSendEvent === 'function' && main.ownsNativeSendEvent(event)) return;
                }
                const main = window["__IQUARETIA_LINE_RUNTIME__"];
                if (variant === 'LINE' && main && typeof main.ownsNativeSendEvent === 'function' &&
                    main.ownsNativeSendEvent(event)) return;
                if ((event.key !== 'Enter' && event.keyCode !== 13) ||
                    event.shiftKey || event.isComposing || event.keyCode === 229 || !isInputEvent(event)) return;
                if (variant === 'LINE' && event.ctrlKey) return;
                if (variant === 'LINEBIZ' && event.ctrlKey) return;
                if (shouldBlock()) stop(event);
            };
            const click = event => {
                const main = window["__IQUARETIA_LINEBIZ_RUNTIME__"];
                if (variant === 'LINEBIZ' && main && typeof main.ownsNativeSendEvent === 'function' &&
                    main.ownsNativeSendEvent(event)) return;
                if (variant === 'LINEBIZ' && event.ctrlKey) return;
                if (variant !== 'LINEBIZ' || !shouldBlock()) return;
                const editable = document.getElementById('editable-unit');
                if (!editable) return;
                const path = typeof event.composedPath === 'function' ? event.composedPath() : [];
                const button = editable.querySelector('#old_btn_div') ||
                    editable.querySelector('input[type="submit"], button[type="submit"]') ||
                    Array.from(editable.querySelectorAll('.send-group button, .send-group input[type="button"], button[aria-label], button[title], [data-role="send"], [data-action="send"]'))
                        .find(element => {
                            const label = (element.getAttribute('aria-label') || '') + ' ' + (element.getAttribute('title') || '') +
                                ' ' + (element.getAttribute('value') || '') + ' ' + (element.textContent || '');
                            return element.id === 'new_btn_div' || /send|发送|傳送|送信/i.test(label) ||
                                element.getAttribute('data-role') === 'send' || element.getAttribute('data-action') === 'send';
                        });
                if (button && (event.target === button || button.contains(event.target) || path.indexOf(button) >= 0)) stop(event);
            };
            const runtime = {
                disposed: false,
                rebind: () => !runtime.disposed,
                dispose: () => {
                    if (runtime.disposed) return true;
                    runtime.disposed = true;
                    document.removeEventListener('keydown', keydown, true);
                    document.removeEventListener('click', click, true);
                    window[keys.loaded] = false;
                    delete window[keys.health];
                    delete window[keys.rebind];
                    delete window[keys.dispose];
                    delete window[keys.runtime];
                    return true;
                }
            };
            document.addEventListener('keydown', keydown, true);
            document.addEventListener('click', click, true);
            window[keys.runtime] = runtime;
            window[keys.loaded] = true;
            window[keys.health] = () => !runtime.disposed;
            window[keys.rebind] = runtime.rebind;
            window[keys.dispose] = runtime.dispose;
            return true;
        })()
        """;

    /// <summary>
    /// Calls the runtime's own DISPOSE first and ignores any error from it, then clears the
    /// injected flag and deletes the marker keys. A later validation then reports false until the
    /// runtime is injected again.
    /// </summary>
    private const string ResetInjectionMarkersScriptLine = """
        (() => {
            try {
                const dispose = window["__IQUARETIA_LINE_DISPOSE__"];
                if (typeof dispose === 'function') dispose();
            } catch (_) {}
            window.__iQuaretia_Line_Injected = false;
            delete window["__IQUARETIA_LINE_LOADED__"];
            delete window["__IQUARETIA_LINE_ACTIVE__"];
            delete window["__IQUARETIA_LINE_HEALTH__"];
            delete window["__IQUARETIA_LINE_REBIND__"];
            delete window["__IQUARETIA_LINE_DISPOSE__"];
        })()
        """;

    /// <summary>
    /// LINEBIZ counterpart; unlike the LINE reset it has no __iQuaretia_Line_Injected flag to
    /// clear.
    /// </summary>
    private const string ResetInjectionMarkersScriptLineBiz = """
        (() => {
            try {
                const dispose = window["__IQUARETIA_LINEBIZ_DISPOSE__"];
                if (typeof dispose === 'function') dispose();
            } catch (_) {}
            delete window["__IQUARETIA_LINEBIZ_LOADED__"];
            delete window["__IQUARETIA_LINEBIZ_ACTIVE__"];
            delete window["__IQUARETIA_LINEBIZ_HEALTH__"];
            delete window["__IQUARETIA_LINEBIZ_REBIND__"];
            delete window["__IQUARETIA_LINEBIZ_DISPOSE__"];
        })()
        """;

    public static bool IsLineBizChatUrl(string url) =>
        TryGetVariant("linebiz", url, out _) &&
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        Regex.IsMatch(uri.AbsolutePath, LineBizChatPathPattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns true only for the two exact combinations below. On false, variant is left as an
    /// empty string.
    /// </summary>
    public static bool TryGetVariant(string chatType, string url, out string variant)
    {
        variant = string.Empty;
        // A relative or unparseable URL fails here before either variant is checked.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }

        // AbsolutePath excludes the query and fragment, so "/index.html?x=1" still matches.
        if (string.Equals(chatType, "line", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(uri.Scheme, "chrome-extension", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(uri.Host, "ophjlpahpchlmihnnnihgmmeilfjmjjc", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(uri.AbsolutePath, "/index.html", StringComparison.OrdinalIgnoreCase))
        {
            variant = LineVariant;
            return true;
        }

        // IsDefaultPort is true both for an omitted port and for an explicit 443. Any user info in
        // the URL rejects it, which mirrors the port and credential checks in the in-page LINEBIZ
        // script.
        if (string.Equals(chatType, "linebiz", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase) &&
            uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo) &&
            string.Equals(uri.Host, "chat.line.biz", StringComparison.OrdinalIgnoreCase))
        {
            variant = LineBizVariant;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Like the other Get...Script methods below, null, empty or unknown variants all return the
    /// LINE script.
    /// </summary>
    public static string GetLoggedInPageValidationScript(string variant) =>
        string.Equals(variant, LineBizVariant, StringComparison.Ordinal)
            ? LoggedInPageValidationScriptLineBiz
            : LoggedInPageValidationScriptLine;

    public static string GetInjectionValidationScript(string variant) =>
        string.Equals(variant, LineBizVariant, StringComparison.Ordinal)
            ? InjectionValidationScriptLineBiz
            : InjectionValidationScriptLine;

    public static string GetRebindValidationScript(string variant) =>
        string.Equals(variant, LineBizVariant, StringComparison.Ordinal)
            ? RebindValidationScriptLineBiz
            : RebindValidationScriptLine;

    public static string GetResetInjectionMarkersScript(string variant) =>
        string.Equals(variant, LineBizVariant, StringComparison.Ordinal)
            ? ResetInjectionMarkersScriptLineBiz
            : ResetInjectionMarkersScriptLine;

    public static string GetGuardValidationScript(string variant) =>
        string.Equals(variant, LineBizVariant, StringComparison.Ordinal)
            ? GuardValidationScriptLineBiz
            : GuardValidationScriptLine;

    public static string GetComposerValidationScript(string variant) =>
        string.Equals(variant, LineBizVariant, StringComparison.Ordinal)
            ? ComposerValidationScriptLineBiz
            : ComposerValidationScriptLine;

    /// <summary>
    /// A lighter check than the injection validation. It requires only that LOADED is true and that
    /// the functions exist, without reading ACTIVE or calling HEALTH or REBIND.
    /// </summary>
    public static string GetLoadedScriptValidationScript(string variant)
    {
        // Normalizes the variant so that only the two known names can be placed into the script
        // text.
        var runtimeVariant = string.Equals(variant, LineBizVariant, StringComparison.Ordinal)
            ? LineBizVariant
            : LineVariant;
        // The $$ raw string makes single braces literal JavaScript and {{…}} the interpolation.
        // For LINEBIZ this produces keys such as "__IQUARETIA_LINEBIZ_LOADED__".
        return $$"""
        (() => window["__IQUARETIA_{{runtimeVariant}}_LOADED__"] === true &&
            typeof window["__IQUARETIA_{{runtimeVariant}}_HEALTH__"] === 'function' &&
            typeof window["__IQUARETIA_{{runtimeVariant}}_REBIND__"] === 'function' &&
            typeof window.fastSendMessage === 'function' &&
            typeof window.resetQuaretiaStatus === 'function' &&
            typeof window.iQuaretiaMessageContentTrans === 'function')()
        """;
    }

    /// <summary>
    /// Returns a JavaScript object of page facts rather than a boolean. It reuses the same editor
    /// and send-button lookups as the composer and guard scripts, so their results can be compared
    /// with it.
    /// </summary>
    public static string GetDiagnosticScript(string variant)
    {
        var runtimeVariant = string.Equals(variant, LineBizVariant, StringComparison.Ordinal)
            ? LineBizVariant
            : LineVariant;
        // Written into the script as the literal true or false, so the in-page isBiz is a
        // JavaScript boolean, not a string.
        var isBiz = runtimeVariant == LineBizVariant ? "true" : "false";
        // A throwing HEALTH call is caught and its message is returned as error with healthy
        // false. editorType, editableUnit, chatMessageLayout and the send-button fields stay empty
        // or false for LINE. hostBridge reports whether window.chrome.webview.hostObjects exists,
        // and sendStep reads the SEND_STEP__ key, or '' when it is missing.
        return $$"""
        (() => {
            const prefix = '__IQUARETIA_{{runtimeVariant}}_';
            const isBiz = {{isBiz}};
            const input = isBiz ? document.getElementById('editor') :
                document.querySelector("[class*='chatroomEditor-module__editor_area__'] textarea-ex");
            const editor = input && (isBiz ? input.inputEl ||
                (input.shadowRoot && (input.shadowRoot.querySelector('textarea, input, [contenteditable]') ||
                    Array.from(input.shadowRoot.querySelectorAll('div')).find(element =>
                        element.isContentEditable || element.getAttribute('role') === 'textbox'))) ||
                (input.matches('textarea, input, [contenteditable]') ? input :
                    input.querySelector('textarea, input, [contenteditable]')) :
                input.inputEl || (input.shadowRoot && input.shadowRoot.querySelector('textarea')));
            const editable = isBiz && document.getElementById('editable-unit');
            const nativeSend = editable && (editable.querySelector('#old_btn_div, input[type="submit"], button[type="submit"]') ||
                Array.from(editable.querySelectorAll('.send-group button, .send-group input[type="button"], button[aria-label], button[title], [data-role="send"], [data-action="send"]'))
                    .find(button => {
                        const label = (button.getAttribute('aria-label') || '') + ' ' + (button.getAttribute('title') || '') +
                            ' ' + (button.getAttribute('value') || '') + ' ' + (button.textContent || '');
                        return button.id === 'new_btn_div' || /send|发送|傳送|送信/i.test(label) ||
                            button.getAttribute('data-role') === 'send' || button.getAttribute('data-action') === 'send';
                    }));
            let healthy = false, error = '';
            try {
                const health = window[prefix + 'HEALTH__'];
                healthy = typeof health === 'function' && health() === true;
            } catch (ex) { error = ex.message; }
            return {
                variant: "{{runtimeVariant}}", protocol: window.location.protocol,
                extensionId: window.location.protocol === 'chrome-extension:' ? window.location.hostname : '',
                readyState: document.readyState, root: !!document.getElementById('root'),
                loaded: window[prefix + 'LOADED__'] === true,
                active: window[prefix + 'ACTIVE__'] === true,
                healthy, error, rebind: typeof window[prefix + 'REBIND__'],
                input: !!input, shadowRoot: !!input && !!input.shadowRoot,
                editorConnected: !!editor && editor.isConnected,
                editorType: isBiz && editor ? editor.tagName : '',
                editableUnit: !!editable,
                chatMessageLayout: isBiz && !!document.getElementById('chat-message-layout'),
                nativeSendButton: !!nativeSend,
                nativeSendDisabled: !!nativeSend && (nativeSend.disabled || nativeSend.getAttribute('aria-disabled') === 'true'),
                hostBridge: !!(window.chrome && window.chrome.webview && window.chrome.webview.hostObjects),
                guardLoaded: window[prefix + 'GUARD_LOADED__'] === true,
                sendStep: window[prefix + 'SEND_STEP__'] || ''
            };
        })()
        """;
    }
}

/// <summary>
/// Not thread-safe state that its caller resets on success and updates on each failure. It decides
/// whether a failure should surface a notification, and whether the caller must now wait for a
/// manual reload.
/// </summary>
internal sealed class LineScriptRecoveryState
{
    /// <summary>
    /// Set once a notification has been reported; it suppresses repeats until Reset.
    /// </summary>
    private bool _failureNotificationShown;
    /// <summary>
    /// Null means no failure has been recorded since Reset; otherwise it holds the retry mode of
    /// the last failure.
    /// </summary>
    private bool? _retryAutomatically;

    /// <summary>
    /// True after the most recent failure was recorded with automatic retry turned off.
    /// </summary>
    public bool WaitingForManualReload { get; private set; }

    /// <summary>
    /// Returns the state to its initial values, so the next failure is treated as the first one.
    /// </summary>
    public void Reset()
    {
        WaitingForManualReload = false;
        _failureNotificationShown = false;
        _retryAutomatically = null;
    }

    /// <summary>
    /// Returns true when the caller should show a failure notification.
    /// </summary>
    public bool CompleteFailure(bool retryAutomatically, bool isHealthCheck)
    {
        // Escalation means the previous failure allowed automatic retry and this one does not.
        // GetValueOrDefault treats null as false, so the first failure after Reset never counts as
        // an escalation.
        var escalatedToManual = _retryAutomatically.GetValueOrDefault() && !retryAutomatically;
        _retryAutomatically = retryAutomatically;
        // Updated before the notification decision, so the flag reflects this failure even when no
        // notification is returned.
        WaitingForManualReload = !retryAutomatically;

        // Health-check failures and repeats stay silent unless the mode has just escalated. For
        // example, fresh state then (true, false) returns true; (true, false) again returns false;
        // then (false, true) returns true, because retry dropped from true to false.
        if (!escalatedToManual && (isHealthCheck || _failureNotificationShown))
        {
            return false;
        }

        // Marking the notification as shown here means later non-escalating failures return false
        // until Reset.
        _failureNotificationShown = true;
        return true;
    }
}
