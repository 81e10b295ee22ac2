/*
 * Scripts for WhatsApp Web that check for the logged-in page, confirm the main runtime's globals,
 * hold back sending CJK text before that runtime is ready, and clear its markers. Here the guard
 * is marked by a single boolean and has no dispose, so its anonymous listeners stay for the life
 * of the page.
 */
namespace ZenraTix.Models.ChatViewUtil;

internal static class WhatsAppScriptInjectionValidator
{
    /// <summary>
    /// The !!( ) wrapper turns the &amp;&amp; chain, whose last operand would be an element, into a
    /// boolean. Only #app and #pane-side are checked, not an open chat.
    /// </summary>
    public const string LoggedInPageValidationScript =
        "!!(\n" +
        "    window.location.hostname === 'web.whatsapp.com' &&\n" +
        "    document.getElementById('app') &&\n" +
        "    document.getElementById('pane-side')\n" +
        ")";

    /// <summary>
    /// Only checks that flags and functions exist; neither rebind nor any health function is
    /// called.
    /// </summary>
    public const string InjectionValidationScript =
        "!!(\n" +
        "    window[\"__IQUARETIA_WHATSAPP_LOADED__\"] === true &&\n" +
        "    typeof window[\"__IQUARETIA_WHATSAPP_REBIND__\"] === 'function' &&\n" +
        "    typeof window.fastSendMessage === 'function' &&\n" +
        "    typeof window.resetQuaretiaCommentInfo === 'function' &&\n" +
        "    typeof window.resetQuaretiaStatus === 'function' &&\n" +
        "    typeof window.iQuaretiaMessageContentTrans === 'function'\n" +
        ")";

    /// <summary>
    /// The SEND_GUARD flag makes a repeat run return true without adding listeners, and
    /// ResetInjectionMarkersScript leaves it set, so the guard outlives a reset. The main script
    /// counts as ready only when LOADED__ is true, REBIND__ is a function and the footer has
    /// isloadinput='true'. Until then, if the footer textbox text has a CJK ideograph, two things
    /// are cancelled in the capture phase: Enter without Shift or composition, and clicks on footer
    /// buttons with a send icon or a send word in aria-label.
    /// </summary>
    public const string SendGuardInstallationScript =
        "(() => {\n" +
        "    if (window[\"__IQUARETIA_WHATSAPP_SEND_GUARD__\"] === true) return true;\n" +
        "\n" +
        "    const getFooter = () => document.querySelector('footer');\n" +
        "    const getInputText = () => {\n" +
        "        const footer = getFooter();\n" +
        "        const input = footer && footer.querySelector(\"div[role='textbox'][contenteditable='true']\");\n" +
        "        return input ? (input.textContent || '') : '';\n" +
        "    };\n" +
        "    const hasChinese = text => /[\\u3400-\\u4DBF\\u4E00-\\u9FFF\\uF900-\\uFAFF]/.test(text);\n" +
        "    const mainScriptReady = () => {\n" +
        "        const footer = getFooter();\n" +
        "        return window[\"__IQUARETIA_WHATSAPP_LOADED__\"] === true &&\n" +
        "            typeof window[\"__IQUARETIA_WHATSAPP_REBIND__\"] === 'function' &&\n" +
        "            !!footer && footer.getAttribute('isloadinput') === 'true';\n" +
        "    };\n" +
        "    const stopEvent = event => {\n" +
        "        event.preventDefault();\n" +
        "        event.stopPropagation();\n" +
        "        event.stopImmediatePropagation();\n" +
        "    };\n" +
        "\n" +
        "    document.addEventListener('keydown', event => {\n" +
        "        const isEnter = event.key === 'Enter' || event.keyCode === 13;\n" +
        "        if (!isEnter || event.shiftKey || event.isComposing || mainScriptReady()) return;\n" +
        "        if (hasChinese(getInputText())) stopEvent(event);\n" +
        "    }, true);\n" +
        "\n" +
        "    document.addEventListener('click', event => {\n" +
        "        if (mainScriptReady() || !hasChinese(getInputText())) return;\n" +
        "\n" +
        "        const footer = getFooter();\n" +
        "        const target = event.target instanceof Element ? event.target : null;\n" +
        "        const button = target && target.closest(\"button, [role='button']\");\n" +
        "        if (!footer || !button || !footer.contains(button)) return;\n" +
        "\n" +
        "        const label = (button.getAttribute('aria-label') || '').toLowerCase();\n" +
        "        const sendIcon = button.querySelector(\"[data-icon*='send'], [data-testid*='send']\");\n" +
        "        if (sendIcon || label.includes('发送') || label.includes('send')) stopEvent(event);\n" +
        "    }, true);\n" +
        "\n" +
        "    window[\"__IQUARETIA_WHATSAPP_SEND_GUARD__\"] = true;\n" +
        "    return true;\n" +
        "})()";

    /// <summary>
    /// Passes only if the GUARD_LOADED__ key is true and GUARD_HEALTH__ returns exactly true; any
    /// throw gives false.
    /// </summary>
    public const string GuardValidationScript =
        "(() => {\n" +
        "    try {\n" +
        "        const health = window[\"__IQUARETIA_WHATSAPP_GUARD_HEALTH__\"];\n" +
        "        return window[\"__IQUARETIA_WHATSAPP_GUARD_LOADED__\"] === true &&\n" +
        "            typeof health === 'function' && health() === true;\n" +
        "    } catch (_) {\n" +
        "        return false;\n" +
        "    }\n" +
        "})()";

    /// <summary>
    /// Gives false when rebind is missing and true when there is no footer, since there is nothing
    /// to bind. Otherwise rebind's return value is ignored, and the result is whether the footer
    /// then has isloadinput='true'.
    /// </summary>
    public const string RebindValidationScript =
        "(() => {\n" +
        "    const rebind = window[\"__IQUARETIA_WHATSAPP_REBIND__\"];\n" +
        "    if (typeof rebind !== 'function') return false;\n" +
        "\n" +
        "    const footer = document.querySelector('footer');\n" +
        "    if (!footer) return true;\n" +
        "\n" +
        "    rebind();\n" +
        "    return footer.getAttribute('isloadinput') === 'true';\n" +
        "})()";

    /// <summary>
    /// Plain statements rather than a function: clears the injected flag and deletes the two keys
    /// InjectionValidationScript reads, so that check fails until the main script loads again.
    /// </summary>
    public const string ResetInjectionMarkersScript =
        "window.__iQuaretia_WS_Injected = false;\n" +
        "delete window[\"__IQUARETIA_WHATSAPP_LOADED__\"];\n" +
        "delete window[\"__IQUARETIA_WHATSAPP_REBIND__\"];";

    /// <summary>
    /// Any path on the exact host, compared case-insensitively, qualifies; unparsable input gives
    /// false.
    /// </summary>
    public static bool IsWhatsAppUrl(string url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        string.Equals(uri.Host, "web.whatsapp.com", StringComparison.OrdinalIgnoreCase);
}
