/*
 * Generates JavaScript snippets that the host evaluates in a chat page to send a prepared reply
 * once per id and to read its outcome. Start records the request in a per-document ledger and in a
 * global current-request slot. It then either calls sendPreparedMessage or drives fastSendMessage
 * on WhatsApp Web or Telegram Web A/K. Inspect, Read, Abandon and ResetStale only read or close
 * what Start stored: Abandon closes the running request only when its id matches, and ResetStale
 * closes any running request. LeadCapturePlanRequest is a separate settable data class whose
 * strings default to empty.
 */
using System.Text.Json;

namespace Quaretia.Shared.Browser;

/// <summary>
/// The strings start empty rather than null. A caller can still assign null explicitly.
/// </summary>
public sealed class LeadCapturePlanRequest
{
    public string Platform { get; set; } = string.Empty;
    public string PlatformAccountKey { get; set; } = string.Empty;
    public string SelfDisplayName { get; set; } = string.Empty;
    public string ContactId { get; set; } = string.Empty;
}

/// <summary>
/// Every id and text is passed through JsonSerializer.Serialize before interpolation, so it becomes
/// a JavaScript string literal and not code. On the fastSendMessage path, Start refuses when the
/// composer already holds a draft, when TGK text looks like editor markup, or when the wrapped
/// capture recorded no operation ("busy"). TGA receives HTML-escaped text with &lt;br&gt; for
/// newlines. Success needs one of two proofs before a 9,000 ms deadline: the editor emptied after
/// holding exactly the prepared text, or a new outgoing message matches the text and shows a sent
/// mark. Otherwise captured operations get href set to null and the status is unknown.
/// </summary>
internal static class PreparedReplyScriptContract
{
    /// <summary>
    /// Returns false only when a different request started under 20,000 ms ago is still running;
    /// every other path returns true, including failures recorded through finish. A repeated id
    /// returns true without sending again, because ledger.accepted keeps every id seen in this
    /// window. Once requests exceeds 128 entries, finished entries are deleted oldest first until
    /// 128 remain; accepted is never trimmed. finish acts only while the request is running, maps
    /// any unlisted status to 'unknown', and sets success only for 'submitted'.
    /// </summary>
    public static string Start(string id, string text) => $$"""
(() => {
    const previous = window.__IQUARETIA_PREPARED_REPLY_REQUEST__;
    const id = {{JsonSerializer.Serialize(id)}};
    // Retain lightweight IDs for this document's lifetime. Only recent
    // results are kept, so an evicted request can never be sent again.
    const ledger = window.__IQUARETIA_PREPARED_REPLY_LEDGER__ ||
        (window.__IQUARETIA_PREPARED_REPLY_LEDGER__ = { accepted: new Set(), requests: new Map() });
    if (previous && previous.id) {
        ledger.accepted.add(previous.id);
        if (!ledger.requests.has(previous.id)) ledger.requests.set(previous.id, previous);
    }
    if (ledger.accepted.has(id)) return true;
    const now = Date.now();
    if (previous && previous.status === 'running') {
        const age = now - Number(previous.startedAt || now);
        // C# waits at most 15 seconds. A running request older than
        // that is a stale CEF renderer state; release it so a later
        // send does not remain permanently stuck on "busy".
        if (age < 20000) return false;
        previous.status = 'done';
        previous.stage = 'stale-reset';
        previous.result = { success: false, status: 'unknown', code: 'stale-request', message: '上一条发送状态已超时，结果待核实。' };
    }
    const request = { id, status: 'running', stage: 'started', startedAt: now, updatedAt: now, result: null };
    ledger.accepted.add(id);
    ledger.requests.set(id, request);
    for (const [key, value] of ledger.requests) {
        if (ledger.requests.size <= 128) break;
        if (value.status !== 'running') ledger.requests.delete(key);
    }
    window.__IQUARETIA_PREPARED_REPLY_REQUEST__ = request;
    const finish = value => {
        if (request.status !== 'running') return;
        const source = value && typeof value === 'object' ? value : {};
        const status = ['submitted', 'failed', 'unknown', 'cancelled'].includes(source.status) ? source.status : 'unknown';
        request.result = { success: source.success === true && status === 'submitted', status,
            code: source.code || status, message: source.message || (status === 'unknown' ? '发送结果待核实，请查看聊天记录；不会自动重发。' : '') };
        request.stage = request.result.code || status;
        request.updatedAt = Date.now();
        request.status = 'done';
        try {
            const bridge = window.QuaretiaObject;
            if (bridge && typeof bridge.reportPreparedReplyResult === 'function')
                Promise.resolve(bridge.reportPreparedReplyResult(JSON.stringify({ id: request.id, result: request.result }))).catch(() => {});
        } catch (_) {}
    };
    const text = {{JsonSerializer.Serialize(text)}};
    if (typeof window.sendPreparedMessage === 'function') {
        try {
            Promise.resolve(window.sendPreparedMessage(text)).then(finish,
                () => finish({ success: false, status: 'unknown', code: 'result-unconfirmed' }));
        } catch (_) { finish({ success: false, status: 'unknown', code: 'result-unconfirmed' }); }
        return true;
    }
    // Published WA/TG scripts expose the original quick-reply event. Keep
    // using it while bypassing only this already translated outgoing text.
    let page;
    try { page = new URL(window.location.href); } catch (_) {}
    const path = page && page.pathname.toLowerCase().replace(/\/+$/, '');
    const platform = page && page.protocol === 'https:' && !page.port && !page.username && !page.password &&
        (page.hostname === 'web.whatsapp.com' ? 'WA' : page.hostname === 'web.telegram.org' &&
            (path === '/a' || path === '/k') ? (path === '/a' ? 'TGA' : 'TGK') : '');
    const policy = window.__IQUARETIA_ARCHIVE_POLICY__;
    const unavailable = () => finish({ success: false, status: 'failed', code: 'not-ready',
        message: '快捷回复发送接口尚未就绪，请等待聊天页面加载完成后重试。' });
    if (!platform || !policy || typeof window.fastSendMessage !== 'function' ||
        typeof policy.translate !== 'function' || typeof policy.capture !== 'function' || typeof policy.isCurrent !== 'function') {
        unavailable(); return true;
    }
    function visible(node) {
        return !!node && node.isConnected && !node.closest('[hidden],[aria-hidden="true"]') &&
            (!node.getClientRects || node.getClientRects().length > 0);
    }
    function chatRoot() {
        if (platform === 'WA') return document.querySelector('#main');
        if (platform === 'TGA') return document.querySelector('#MiddleColumn') || document.querySelector('.messages-layout');
        const titles = Array.from(document.querySelectorAll('.person .peer-title[data-peer-id]')).filter(visible);
        return titles.length === 1 ? titles[0].closest('.chat') : null;
    }
    function composer(root) {
        const selector = platform === 'WA' ? 'footer [contenteditable="true"],footer textarea' :
            '.input-message-input[contenteditable="true"],.input-message-input [contenteditable="true"],#editable-message-text,.Composer [contenteditable="true"],.Composer textarea';
        let inputs = Array.from(root.querySelectorAll(selector)).filter(node => visible(node) && !node.closest('.search,.popup,.modal'));
        inputs = inputs.filter(node => !inputs.some(other => node !== other && node.contains(other)));
        return inputs.length === 1 ? inputs[0] : null;
    }
    function outgoing(root) {
        const selector = platform === 'WA' ? '[data-id]' : platform === 'TGA' ? '.Message.own[data-message-id]' : '.bubble.is-out[data-mid]';
        return Array.from(root.querySelectorAll(selector)).filter(node => visible(node) && (platform !== 'WA' ||
            /^true_/.test(node.getAttribute('data-id') || '') || node.matches('.message-out') || !!node.querySelector('.message-out')));
    }
    const messageId = node => node.getAttribute('data-id') || node.getAttribute('data-message-id') || node.getAttribute('data-mid') || '';
    function messageText(node) {
        const selector = platform === 'WA' ? '[data-testid="msg-text"],.copyable-text .selectable-text,span.selectable-text' :
            platform === 'TGA' ? '.text-content,.message-content' : '.message,.message-text';
        const excluded = '[istr="true"],[spantype="transpan"],[data-iquaretia-telegram-translation],[data-iquaretia-telegram-k-translation],.MessageMeta,.time,.time-inner,script,style';
        let candidates = Array.from(node.querySelectorAll(selector)).filter(item => !item.closest(excluded));
        candidates = candidates.filter(item => !candidates.some(other => item !== other && other.contains(item)));
        function plain(item) {
            if (item.nodeType === 3) return item.textContent || '';
            if (item.nodeType !== 1 || item.matches(excluded)) return '';
            if (item.tagName === 'BR') return '\n';
            if (item.tagName === 'IMG') return item.getAttribute('alt') || '';
            return Array.from(item.childNodes || []).map(plain).join('') + (/^(DIV|P)$/.test(item.tagName) ? '\n' : '');
        }
        return candidates.map(plain).join('\n').replace(/\r\n/g, '\n').trim();
    }
    function submitted(node) {
        if (platform === 'WA') return !!node.querySelector('[data-icon="msg-check"],[data-icon="msg-dblcheck"]') ||
            Array.from(node.querySelectorAll('svg title')).some(title => /^(wds-ic-sent|wds-ic-delivered|wds-ic-read)$/.test(title.textContent || ''));
        if (platform === 'TGA') return !!node.querySelector('.MessageOutgoingStatus .icon-check,.MessageOutgoingStatus .icon-message-read');
        return !node.matches('.is-sending,.is-pending,.is-error,.is-failed') && !!node.querySelector('.sending-status-is-sent,.sending-status-is-read');
    }
    const root = chatRoot(), input = root && composer(root);
    let token;
    try { token = policy.capture(); } catch (_) {}
    function current() {
        try { return window.location.href === page.href && window.__IQUARETIA_ARCHIVE_POLICY__ === policy &&
            !!token && policy.isCurrent(token) && root && root.isConnected && input && input.isConnected && chatRoot() === root; } catch (_) { return false; }
    }
    if (!input || !current()) { unavailable(); return true; }
    if (String('value' in input ? input.value : input.innerText || input.textContent || '').trim()) {
        finish({ success: false, status: 'failed', code: 'native-draft', message: '原生输入框已有草稿，请先处理草稿。' }); return true;
    }
    const baseline = new Set(outgoing(root).map(messageId));
    const originalTranslate = policy.translate, originalCapture = policy.capture, captured = [];
    // WebA's original sender writes innerHTML; encode its payload so a
    // literal <tag> and line breaks survive that existing native event.
    const encoded = text.replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;')
        .replace(/"/g, '&quot;').replace(/'/g, '&#39;').replace(/\r\n?/g, '\n').replace(/\n/g, '<br>');
    const editorMarkup = /^\s*<(?:div|p)\b/i.test(text) && /\bdata-chat-input-(?:paragraph|editor)(?:\s|=|>)/i.test(text);
    // Old WebK normalizes editor-shaped markup twice. It cannot safely
    // carry that rare literal payload through its legacy quick-reply event.
    if (platform === 'TGK' && editorMarkup) {
        finish({ success: false, status: 'failed', code: 'editor-markup', message: '内容包含平台编辑器标记，请在原生聊天输入框中发送。' }); return true;
    }
    const payload = platform === 'TGA' ? encoded : text;
    const translationSource = platform === 'TGA' ? payload : text;
    const normalize = value => String(value || '').replace(/\r\n?/g, '\n').trim();
    const expectedText = normalize(text);
    let wrotePrepared = false, nativeCleared = false, editorObserver;
    function sampleEditor() {
        if (!current()) return;
        const value = normalize('value' in input ? input.value : input.innerText || input.textContent || '');
        if (value === expectedText) wrotePrepared = true;
        else if (!value && wrotePrepared) nativeCleared = true;
        else if (value) wrotePrepared = false;
    }
    function mutationText(nodes) {
        function plain(node) {
            if (node.nodeType === 3) return node.textContent || '';
            if (node.nodeType !== 1) return '';
            if (node.tagName === 'BR') return '\n';
            if (node.tagName === 'IMG') return node.getAttribute('alt') || '';
            return Array.from(node.childNodes || []).map(plain).join('') + (/^(DIV|P)$/.test(node.tagName) ? '\n' : '');
        }
        return normalize(Array.from(nodes || []).map(plain).join(''));
    }
    function observeEditor(records) {
        if (!current()) return;
        // DOM writes and native clearing can happen between polling
        // ticks, even in one task. Removed nodes/old text retain proof
        // that this exact prepared text reached the captured editor.
        for (const record of records) {
            if (record.type === 'characterData' && normalize(record.oldValue) === expectedText) wrotePrepared = true;
            if (record.type === 'childList') {
                const added = mutationText(record.addedNodes), removed = mutationText(record.removedNodes);
                if (added === expectedText || removed === expectedText) wrotePrepared = true;
                else if (record.target === input && added) wrotePrepared = false;
            }
        }
        sampleEditor();
    }
    input.addEventListener('input', sampleEditor, true);
    try {
        editorObserver = new MutationObserver(observeEditor);
        editorObserver.observe(input, { childList: true, subtree: true, characterData: true, characterDataOldValue: true });
    } catch (_) { /* Input events and polling still observe native completion. */ }
    const stopObserving = () => {
        input.removeEventListener('input', sampleEditor, true);
        if (editorObserver) editorObserver.disconnect();
    };
    const bypass = function(source, type) {
        if (Number(type) === 2 && source === translationSource) return Promise.resolve(current() ? source : '~');
        return originalTranslate.apply(this, arguments);
    };
    const capture = function() {
        const operation = originalCapture.apply(this, arguments);
        // A timed-out host call can resume later. Keep its initial
        // operation cancellable without cancelling unrelated history work.
        const descriptor = operation && Object.getOwnPropertyDescriptor(operation, 'href');
        if (!descriptor || descriptor.writable !== true) throw new Error('Uncancellable legacy send');
        captured.push(operation); return operation;
    };
    const restore = () => { if (policy.translate === bypass) policy.translate = originalTranslate; };
    const cancel = () => { for (const operation of captured) operation.href = null; };
    const deadline = Date.now() + 9000;
    let pending;
    try {
        policy.translate = bypass; policy.capture = capture;
        if (policy.translate !== bypass || policy.capture !== capture) throw new Error('Read-only policy');
        pending = Promise.resolve(window.fastSendMessage(payload, false)).then(value => ({ value }), () => ({ error: true }));
    } catch (_) { cancel(); restore(); stopObserving(); unavailable(); return true; }
    finally { if (policy.capture === capture) policy.capture = originalCapture; }
    if (!captured.length) {
        restore(); stopObserving(); finish({ success: false, status: 'failed', code: 'busy', message: '上一条快捷回复尚未完成，请稍候。' }); return true;
    }
    void (async () => {
        let monitor;
        try {
            const boundary = new Promise(resolve => {
                const check = () => {
                    if (!current()) { resolve({ changed: true }); return; }
                    if (Date.now() >= deadline) { resolve({ timeout: true }); return; }
                    monitor = setTimeout(check, 100);
                };
                check();
            });
            const outcome = await Promise.race([pending, boundary]);
            restore();
            if (outcome.timeout || outcome.changed || outcome.error) {
                cancel(); finish({ success: false, status: 'unknown', code: 'result-unconfirmed' }); return;
            }
            if (outcome.value === false) {
                cancel(); finish({ success: false, status: 'failed', code: 'send-failed', message: '发送未完成，请检查聊天页面。' }); return;
            }
            while (current() && Date.now() < deadline) {
                sampleEditor();
                if (nativeCleared || outgoing(root).some(node => !baseline.has(messageId(node)) && messageText(node) === expectedText && submitted(node))) {
                    finish({ success: true, status: 'submitted', code: 'submitted' }); return;
                }
                await new Promise(resolve => setTimeout(resolve, 100));
            }
            cancel(); finish({ success: false, status: 'unknown', code: 'result-unconfirmed' });
        } catch (_) { cancel(); finish({ success: false, status: 'unknown', code: 'result-unconfirmed' }); }
        finally { clearTimeout(monitor); restore(); stopObserving(); }
    })();
    return true;
})()
""";

    /// Lightweight status only — never return message text or DOM.
    public static string Inspect() => """
(() => { const r=window.__IQUARETIA_PREPARED_REPLY_REQUEST__; return r ? { id:r.id || '', status:r.status || '', stage:r.stage || '', ageMs:Date.now()-Number(r.startedAt || Date.now()) } : null; })()
""";

    /// Let a host 15-second timeout release only its own running request.
    public static string Abandon(string id) => $$"""
(() => { const r=window.__IQUARETIA_PREPARED_REPLY_REQUEST__; if (!r || r.id !== {{JsonSerializer.Serialize(id)}} || r.status !== 'running') return false; r.status='done'; r.stage='host-timeout'; r.updatedAt=Date.now(); r.result={ success:false, status:'unknown', code:'result-unconfirmed', message:'发送结果待核实，请查看聊天记录；不会自动重发。' }; return true; })()
""";

    /// A disconnected/replaced CEF document cannot complete, so recover lazily
    /// on the next send instead of permanently blocking page tools.
    public static string ResetStale() => """
(() => { const r=window.__IQUARETIA_PREPARED_REPLY_REQUEST__; if (r && r.status === 'running') { r.status='done'; r.stage='cef-reset'; r.updatedAt=Date.now(); r.result={ success:false, status:'unknown', code:'cef-reset', message:'上一条发送状态已重置，结果待核实。' }; } return true; })()
""";

    /// <summary>
    /// Looks up the id in the ledger first and falls back to the current-request slot. It returns
    /// the record only when its id matches, so a trimmed id yields null unless it is still the
    /// current request. The whole record is returned, including result, but never the message text.
    /// </summary>
    public static string Read(string id) => $$"""
(() => { const id={{JsonSerializer.Serialize(id)}}; const l=window.__IQUARETIA_PREPARED_REPLY_LEDGER__; const r=l && l.requests.get(id) || window.__IQUARETIA_PREPARED_REPLY_REQUEST__; return r && r.id === id ? r : null; })()
""";
}
