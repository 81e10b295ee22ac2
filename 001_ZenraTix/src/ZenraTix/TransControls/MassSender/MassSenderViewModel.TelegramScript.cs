using System.Text.Json;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using ZenraTix.Converters;
using ZenraTix.Models;

namespace ZenraTix.TransControls.MassSender;

public partial class MassSenderViewModel
{
    /// <summary>
    /// Telegram 各变体的 JS 代码
    /// </summary>
    private string BuildTelegramPlatformHelpersJs()
    {
        return @"
                        var findTelegramEditorInMiddle = function() {
                            var middle = document.querySelector('#MiddleColumn');
                            if (!middle) return null;

                            var direct = middle.querySelector('#editable-message-text, #tr_tele_inputmessagediv-editor0');
                            if (direct && !isSearchEditor(direct)) return direct;

                            var merged = Array.from(middle.querySelectorAll('[contenteditable=""true""], textarea, input[type=""text""]'))
                                .filter(function(el) {
                                    if (!el || !el.isConnected) return false;
                                    if (isSearchEditor(el)) return false;
                                    var aria = (el.getAttribute('aria-label') || '').toLowerCase();
                                    var cls = (el.className || '').toString().toLowerCase();
                                    if (aria.indexOf('search') >= 0 || aria.indexOf('搜索') >= 0) return false;
                                    if (cls.indexOf('search') >= 0) return false;
                                    return true;
                                });
                            if (merged.length === 0) return null;

                            merged.sort(function(a, b) {
                                return b.getBoundingClientRect().top - a.getBoundingClientRect().top;
                            });
                            return merged[0];
                        };

                        var getTelegramOutgoingSnapshot = function() {
                            if (platform !== 'telegram_a' && platform !== 'telegram_k') return '';
                            var middle = document.querySelector('#MiddleColumn') || document;
                            var selectors = [
                                '#MiddleColumn [data-message-id]',
                                '#MiddleColumn .Message',
                                '#MiddleColumn [class*=""message""]',
                                '#MiddleColumn [class*=""bubble""]',
                                '#MiddleColumn .message-list-item'
                            ];
                            var seen = new Set();
                            var picks = [];

                            var pushCandidate = function(node) {
                                if (!node || seen.has(node) || !node.isConnected) return;
                                seen.add(node);
                                if (!isVisible(node)) return;
                                if (!middle.contains(node)) return;
                                if (node.closest('footer, .Composer, .input-message-container, .input-message-input')) return;

                                var rect = null;
                                try { rect = node.getBoundingClientRect(); } catch (_) { rect = null; }
                                if (!rect || rect.width < 32 || rect.height < 12) return;

                                var text = normalize(node.textContent || '');
                                if (!text || text.length < 1 || text.length > 500) return;

                                var bag = normalizeKey(
                                    ((node.className || '') + ' ')
                                    + (node.getAttribute('data-testid') || '') + ' '
                                    + (node.getAttribute('data-message-id') || '') + ' '
                                    + (node.getAttribute('data-is-outgoing') || '') + ' '
                                    + (node.getAttribute('aria-label') || '')
                                );

                                var score = 0;
                                if (bag.indexOf('out') >= 0 || bag.indexOf('own') >= 0 || bag.indexOf('self') >= 0 || bag.indexOf('is-outgoing') >= 0) score += 8;
                                if (rect.left >= (window.innerWidth || 0) * 0.42) score += 3;
                                if (rect.right >= (window.innerWidth || 0) * 0.7) score += 3;
                                if (score < 6) return;

                                picks.push({
                                    key: shortName(text) + '|' + Math.round(rect.top) + '|' + Math.round(rect.left),
                                    top: rect.top
                                });
                            };

                            for (var si = 0; si < selectors.length; si++) {
                                var nodes = queryAllDeep(selectors[si], middle);
                                for (var ni = 0; ni < nodes.length; ni++) {
                                    pushCandidate(nodes[ni]);
                                }
                            }

                            if (picks.length === 0) return '';
                            picks.sort(function(a, b) { return a.top - b.top; });
                            if (picks.length > 6) {
                                picks = picks.slice(picks.length - 6);
                            }
                            return picks.map(function(item) { return item.key; }).join('||');
                        };

                        var tryTelegramSendTextViaApi = async function(text, snapshotBefore) {
                            if (platform !== 'telegram_a' && platform !== 'telegram_k') return false;
                            var telegramReady = !!document.getElementById('editable-message-text')
                                || !!document.getElementById('tr_tele_inputmessagediv-editor0')
                                || !!document.querySelector('div.Composer')
                                || !!document.querySelector('.input-message-input');
                            if (!telegramReady) return false;

                            var pickTelegramEditor = function() {
                                return findTelegramEditorInMiddle()
                                    || document.getElementById('editable-message-text')
                                    || document.getElementById('tr_tele_inputmessagediv-editor0')
                                    || document.querySelector('#MiddleColumn div.Composer textarea')
                                    || document.querySelector('#MiddleColumn textarea');
                            };

                            var checkEditorSent = function(expectedText) {
                                var edEl = pickTelegramEditor();
                                if (!edEl) return true;
                                var remain = normalizeKey(getEditorTextValue(edEl));
                                if (!remain) return true;
                                var expected = normalizeKey(expectedText);
                                return !expected || remain.length === 0;
                            };

                            var tryInvokeApi = async function(sendFn) {
                                if (typeof sendFn !== 'function') return false;
                                try {
                                    await sendFn();
                                } catch (_) {
                                    return false;
                                }

                                var deadline = Date.now() + 1800;
                                while (Date.now() < deadline) {
                                    if (checkEditorSent(text)) return true;
                                    if (snapshotBefore && getTelegramOutgoingSnapshot() !== snapshotBefore) return true;
                                    await sleep(180);
                                }
                                return false;
                            };

                            if (await tryInvokeApi(function() { return window.sendQuaretiaMessage_0(text); })) return true;
                            if (await tryInvokeApi(function() { return window.fastSendMessage2(text); })) return true;
                            if (await tryInvokeApi(function() { return window.fastSendMessage(text, false); })) return true;
                            return false;
                        };

                        var findTelegramSendButton = function() {
                            var sels = [
                                'button.Button.send',
                                '.Button.send.main-button',
                                'button[aria-label=""Send Message""]',
                                'button[aria-label*=""Send""]',
                                'button[aria-label*=""发送""]',
                                'button[aria-label*=""傳送""]',
                                '#new-message-send-button',
                                '#btn-send-old',
                                '#btn-send-new',
                                'button.send-button',
                                '.btn-send',
                                '.compose .Button',
                                'div[role=""button""][aria-label*=""Send""]',
                                'div[role=""button""][aria-label*=""发送""]',
                                '[data-icon=""send""]',
                                'button [data-icon=""send""]',
                                'div[role=""button""] [data-icon=""send""]',
                                '#oldbtnsendcontainer button',
                                '#newbtnsendcontainer button'
                            ];

                            for (var i = 0; i < sels.length; i++) {
                                var nodes = queryAllDeep(sels[i]);
                                for (var ni = 0; ni < nodes.length; ni++) {
                                    var el = nodes[ni];
                                    if (!el) continue;
                                    var btn = el.closest('button, [role=""button""], div[role=""button""]') || el;
                                    if (!isInMainArea(btn)) continue;
                                    if (!isVisible(btn)) continue;
                                    return btn;
                                }
                            }
                            return null;
                        };

                        var waitTelegramSendButton = async function() {
                            for (var i = 0; i < 16; i++) {
                                var btn = findTelegramSendButton();
                                if (btn) return btn;
                                await sleep(140);
                            }
                            return null;
                        };

                        var findTelegramAttachmentSendButton = function(attachType) {
                            var type = normalizeAttachType(attachType);
                            var sels = [
                                'button.Button.primary.inline',
                                'button.Button.smaller.primary.inline',
                                'button.Button.smaller.primary:not(.round):not(.pill):not(.tiny)',
                                'button[aria-label=""Send""]',
                                'button[aria-label=""Send Message""]',
                                '#MiddleColumn button.Button.primary.inline',
                                '#MiddleColumn button.Button.smaller.primary:not(.round):not(.pill):not(.tiny)',
                                '.sendWrapper button.Button.send',
                                '.Modal button.Button.send',
                                'button.Button.send',
                                '#MiddleColumn .Button.send',
                                '#MiddleColumn .Button.send.main-button',
                                '#MiddleColumn #new-message-send-button',
                                '#MiddleColumn button[aria-label*=""Send""]',
                                '#MiddleColumn button[aria-label*=""发送""]',
                                '#MiddleColumn [data-icon=""send""]',
                                '#MiddleColumn [data-testid=""send""]'
                            ];

                            for (var i = 0; i < sels.length; i++) {
                                var nodes = queryAllDeep(sels[i]);
                                for (var ni = 0; ni < nodes.length; ni++) {
                                    var el = nodes[ni];
                                    if (!el) continue;
                                    var btn = el.closest('button, [role=""button""], div[role=""button""]') || el;
                                    if (i >= 7 && !isInMainArea(btn)) continue;
                                    if (!isVisible(btn)) continue;
                                    var disabled = false;
                                    try {
                                        disabled = !!btn.disabled
                                            || (btn.getAttribute('aria-disabled') || '').toLowerCase() === 'true'
                                            || (window.getComputedStyle(btn).pointerEvents || '').toLowerCase() === 'none';
                                    } catch (_) {}
                                    if (disabled) continue;
                                    if (type === 'image') {
                                        var hasCancelAttach = !!document.querySelector('button[aria-label=""Cancel attachments""]');
                                        var inOverlay = isInsideOverlay(btn);
                                        if (!hasCancelAttach && !inOverlay) continue;
                                    }
                                    console.warn('[TR_MASS_DEBUG] findTelegramAttachmentSendButton HIT sel[' + i + ']=' + sels[i] + ' cls=' + (btn.className || '').substring(0, 60));
                                    return btn;
                                }
                            }

                            var sendHints = ['send', '发送', '傳送'];
                            var tgButtons = queryAllDeep('button, [role=""button""], div[role=""button""]');
                            var bestTgBtn = null;
                            var bestTgScore = -1;
                            for (var tbi = 0; tbi < tgButtons.length; tbi++) {
                                var tgBtn = tgButtons[tbi];
                                if (!tgBtn || !tgBtn.isConnected || !isVisible(tgBtn)) continue;
                                var tgTxt = normalizeKey(tgBtn.textContent || '');
                                var tgAria = normalizeKey(tgBtn.getAttribute('aria-label') || '');
                                var tgTitle = normalizeKey(tgBtn.getAttribute('title') || '');
                                var tgBag = tgTxt + '|' + tgAria + '|' + tgTitle;
                                var tgScore = 0;
                                for (var sh = 0; sh < sendHints.length; sh++) {
                                    if (tgBag.indexOf(sendHints[sh]) >= 0) tgScore += 10;
                                }
                                if (tgScore <= 0) continue;
                                if (isInsideOverlay(tgBtn)) tgScore += 20;
                                try {
                                    var bgColor = window.getComputedStyle(tgBtn).backgroundColor || '';
                                    if (bgColor && bgColor !== 'transparent' && bgColor !== 'rgba(0, 0, 0, 0)') tgScore += 3;
                                } catch (_) {}
                                if (tgScore > bestTgScore) {
                                    bestTgScore = tgScore;
                                    bestTgBtn = tgBtn;
                                }
                            }
                            if (bestTgBtn && bestTgScore >= 15) return bestTgBtn;

                            if (type === 'file') {
                                return findTelegramSendButton();
                            }
                            return null;
                        };

                        var isTelegramAttachmentOverlayVisible = function() {
                            var overlaySelectors = [
                                '.AttachmentModal',
                                'div[class*=""AttachmentModal""]',
                                '#MiddleColumn .media-editor',
                                '#MiddleColumn .MediaEditor',
                                'div[role=""dialog""]',
                                '#portals-root .modal',
                                '#portals-root .popup',
                                '.modal',
                                '.popup',
                                '.Modal',
                                '.Popup'
                            ];

                            for (var si = 0; si < overlaySelectors.length; si++) {
                                var nodes = queryAllDeep(overlaySelectors[si]);
                                for (var ni = 0; ni < nodes.length; ni++) {
                                    var node = nodes[ni];
                                    if (!node || !node.isConnected) continue;
                                    if (!isVisible(node)) continue;
                                    if (!isInMainArea(node) && !isInsideOverlay(node)) continue;
                                    return true;
                                }
                            }
                            return false;
                        };

                        var waitTelegramAttachmentCommit = async function(maxMs) {
                            var deadline = Date.now() + Math.max(2600, maxMs || 6200);
                            var clearStable = 0;

                            while (Date.now() < deadline) {
                                var overlayVisible = isTelegramAttachmentOverlayVisible();
                                var overlaySendBtn = findTelegramAttachmentSendButton('image') || findTelegramAttachmentSendButton('file');
                                var mainSendBtn = findTelegramSendButton();
                                if (overlaySendBtn && overlaySendBtn === mainSendBtn) overlaySendBtn = null;
                                var composerReady = !!findTelegramEditorInMiddle();

                                if (!overlayVisible && !overlaySendBtn && composerReady) {
                                    clearStable++;
                                    if (clearStable >= 3) return true;
                                } else if (!overlayVisible && !overlaySendBtn && mainSendBtn) {
                                    clearStable++;
                                    if (clearStable >= 3) return true;
                                } else {
                                    clearStable = 0;
                                }

                                await sleep(180);
                            }

                            return false;
                        };

                        var clickTelegramAttachmentMenuItem = async function(kind) {
                            var type = normalizeAttachType(kind);
                            var textHints = type === 'image'
                                ? ['photo', 'photos', 'video', 'videos', 'image', 'picture', 'media', 'gallery', 'camera', '照片', '图片', '相片', '相册', '图库']
                                : ['file', 'files', 'document', 'documents', 'doc', '文件', '文档'];
                            var classHints = type === 'image'
                                ? ['image', 'photo', 'media', 'gallery', 'camera', 'picture']
                                : ['file', 'doc', 'document', 'attach'];

                            var menuSelectors = [
                                'div[role=""menuitem""]',
                                '[role=""menu""] button',
                                '[role=""menu""] [role=""button""]',
                                '.Menu .Button',
                                '.DropdownMenuItem',
                                '.btn-menu-item',
                                '.popup button',
                                '.popper button'
                            ];

                            for (var round = 0; round < 8; round++) {
                                var nodes = [];
                                var seen = new Set();
                                for (var si = 0; si < menuSelectors.length; si++) {
                                    var arr = queryAllDeep(menuSelectors[si]);
                                    for (var ai = 0; ai < arr.length; ai++) {
                                        var n = arr[ai];
                                        if (!n || seen.has(n)) continue;
                                        seen.add(n);
                                        if (!isVisible(n)) continue;
                                        nodes.push(n);
                                    }
                                }

                                var best = null;
                                var bestScore = -1;
                                for (var i = 0; i < nodes.length; i++) {
                                    var node = nodes[i];
                                    var txt = normalizeKey(node.textContent || node.getAttribute('aria-label') || node.getAttribute('title') || '');
                                    var cls = normalizeKey((node.className || '').toString());
                                    var score = 0;
                                    for (var h = 0; h < textHints.length; h++) {
                                        if (txt.indexOf(textHints[h]) >= 0) score += 8;
                                    }
                                    for (var c = 0; c < classHints.length; c++) {
                                        if (cls.indexOf(classHints[c]) >= 0) score += 3;
                                    }
                                    if (score > bestScore) {
                                        bestScore = score;
                                        best = node;
                                    }
                                }

                                if (best && bestScore > 0) {
                                    clickLikeUser(best.closest('button, [role=""button""], div[role=""button""]') || best);
                                    await sleep(180);
                                    return true;
                                }

                                await sleep(120);
                            }
                            return false;
                        };

                        var tryTelegramInjectByPaste = async function(file, kind) {
                            if (!file) return false; // allow all file types for Telegram paste

                            var dt = null;
                            try {
                                if (typeof DataTransfer !== 'undefined') {
                                    dt = new DataTransfer();
                                }
                                if (!dt || !dt.items || typeof dt.items.add !== 'function') return false;
                                dt.items.add(file);
                            } catch (_) {
                                return false;
                            }

                            var targets = [];
                            var seenTargets = new Set();
                            var pushTarget = function(node) {
                                if (!node || seenTargets.has(node)) return;
                                seenTargets.add(node);
                                targets.push(node);
                            };

                            pushTarget(findEditor());
                            var pasteSelectors = ['#editable-message-text', '#tr_tele_inputmessagediv-editor0', '#MiddleColumn [contenteditable=""true""]', '#MiddleColumn textarea'];
                            for (var si = 0; si < pasteSelectors.length; si++) {
                                var arr = queryAllDeep(pasteSelectors[si]);
                                for (var ai = 0; ai < arr.length; ai++) {
                                    pushTarget(arr[ai]);
                                }
                            }

                            for (var ti = 0; ti < targets.length; ti++) {
                                var target = targets[ti];
                                if (!target || !target.isConnected) continue;
                                if (!isInMainArea(target)) continue;
                                var sendBtnBefore = findTelegramAttachmentSendButton(kind);
                                var stateBefore = {
                                    previewCount: 0,
                                    filledInputCount: 0,
                                    hasSendButton: !!sendBtnBefore
                                };
                                try {
                                    var previewBefore = queryAllDeep('#MiddleColumn .media-editor, #MiddleColumn .MediaEditor, #MiddleColumn [data-testid=""send""], #MiddleColumn [data-icon=""send""], div[role=""dialog""], #portals-root, .modal, .popup, .Modal, .Popup');
                                    stateBefore.previewCount = previewBefore.filter(function(node) { return !!node && node.isConnected && isVisible(node); }).length;
                                } catch (_) {}
                                try {
                                    var filledBefore = 0;
                                    var beforeInputs = queryAllDeep('input[type=""file""]');
                                    for (var bi = 0; bi < beforeInputs.length; bi++) {
                                        var bf = beforeInputs[bi];
                                        if (!bf || bf.disabled) continue;
                                        if (bf.files && bf.files.length > 0) filledBefore++;
                                    }
                                    stateBefore.filledInputCount = filledBefore;
                                } catch (_) {}

                                try {
                                    if (typeof target.focus === 'function') target.focus();
                                } catch (_) {}

                                var dispatched = false;
                                try {
                                    var pev = new ClipboardEvent('paste', {
                                        bubbles: true,
                                        cancelable: true,
                                        clipboardData: dt
                                    });
                                    target.dispatchEvent(pev);
                                    dispatched = true;
                                } catch (_) {}

                                if (!dispatched) {
                                    try {
                                        var evt = document.createEvent('Event');
                                        evt.initEvent('paste', true, true);
                                        try {
                                            Object.defineProperty(evt, 'clipboardData', { value: dt });
                                        } catch (_) {
                                            try { evt.clipboardData = dt; } catch (_) {}
                                        }
                                        target.dispatchEvent(evt);
                                        dispatched = true;
                                    } catch (_) {}
                                }

                                for (var waitTry = 0; waitTry < 12; waitTry++) {
                                    await sleep(140);
                                    var previewNow = queryAllDeep('#MiddleColumn .media-editor, #MiddleColumn .MediaEditor, #MiddleColumn [data-testid=""send""], #MiddleColumn [data-icon=""send""], div[role=""dialog""], #portals-root, .modal, .popup, .Modal, .Popup');
                                    var previewNowCount = previewNow.filter(function(node) { return !!node && node.isConnected && isVisible(node); }).length;
                                    if (previewNowCount <= stateBefore.previewCount) {
                                        var tgSendBtn = findTelegramAttachmentSendButton(kind);
                                        if (tgSendBtn && !stateBefore.hasSendButton) return true;
                                        if (tgSendBtn && tgSendBtn !== sendBtnBefore) previewNowCount = stateBefore.previewCount + 1;
                                    }

                                    var filledNow = 0;
                                    var nowInputs = queryAllDeep('input[type=""file""]');
                                    for (var ni = 0; ni < nowInputs.length; ni++) {
                                        var nf = nowInputs[ni];
                                        if (!nf || nf.disabled) continue;
                                        if (nf.files && nf.files.length > 0) filledNow++;
                                    }

                                    var hasSendNow = !!findTelegramAttachmentSendButton(kind);
                                    if (previewNowCount > stateBefore.previewCount
                                        || filledNow > stateBefore.filledInputCount
                                        || (!stateBefore.hasSendButton && hasSendNow)) {
                                        return true;
                                    }
                                }
                            }
                            return false;
                        };
";
    }

    /// <summary>
    /// Telegram JS 核心
    /// </summary>
    private string BuildTelegramActionBindingsJs()
    {
        return @"
                        var openPlatformChatByRef = async function(refValue, fallbackName) {
                            return await openChatByRefCore(refValue, fallbackName);
                        };

                        var openPlatformChatByName = async function(name) {
                            return await openChatByNameCore(name);
                        };

                        var openPlatformChatBySearch = async function(name, exactMatch) {
                            return await openChatBySearchCore(name, exactMatch);
                        };

                        var sendPlatformText = async function(text) {
                            return await sendTextCore(text);
                        };

                        var sendPlatformAttachment = async function(captionText) {
                            return await sendAttachmentCore(captionText);
                        };

                        var openChatByRef = async function(refValue, fallbackName) {
                            return await openPlatformChatByRef(refValue, fallbackName);
                        };

                        var openChatByName = async function(name) {
                            return await openPlatformChatByName(name);
                        };

                        var openChatBySearch = async function(name, exactMatch) {
                            return await openPlatformChatBySearch(name, exactMatch);
                        };

                        var sendText = async function(text) {
                            return await sendPlatformText(text);
                        };

                        var sendAttachment = async function(captionText) {
                            return await sendPlatformAttachment(captionText);
                        };
";
    }

    /// <summary>
    /// Telegram JS 主流程
    /// </summary>
    private string BuildTelegramMainFlowJs(string resultVar)
    {
        return $@"
                        // ====== Telegram 主流程 ======
                        window['{resultVar}'] = 'running:open';
                        window['{resultVar}_stage'] = 'open';
                        window['{resultVar}_ts'] = Date.now();
                        var opened = false;
                        if (targetRef && !isManualTarget) {{
                            opened = await openChatByRef(targetRef, targetName);
                        }}
                        if (!opened && !isManualTarget) {{
                            opened = await openChatByName(targetName);
                        }}
                        if (!opened) {{
                            // 通用搜索框兜底
                            var searchTerm = targetName;
                            var requireExactUsername = false;
                            if (targetRef && targetRef.indexOf('user:') === 0) {{
                                searchTerm = '@' + targetRef.substring(5);
                                requireExactUsername = true;
                            }}
                            opened = await openChatBySearch(searchTerm, requireExactUsername);
                        }}
                        if (!opened) {{
                            var nfRoot = findChatRoot();
                            var nfRows = getRows(nfRoot);
                            window['{resultVar}'] = 'error:not_found:' + openFailReason
                                + ':platform=' + platform
                                + ':chat=' + shortName(getActiveChatName())
                                + ':side=' + (nfRoot && nfRoot !== document ? '1' : '0')
                                + ':rows=' + (nfRows ? nfRows.length : 0)
                                + ':url=' + shortName((window.location.host || '') + (window.location.pathname || ''));
                            window['{resultVar}_stage'] = 'final';
                            window['{resultVar}_ts'] = Date.now();
                            return;
                        }}

                        window['{resultVar}'] = 'running:attach';
                        window['{resultVar}_stage'] = 'attach';
                        window['{resultVar}_ts'] = Date.now();
                        window.__trCaptionTypedOk = false;
                        var captionForAttach = wantsCaption ? messageText : '';
                        var attachmentStatus = await sendAttachment(captionForAttach);
                        if (attachmentStatus !== 'ok') {{
                            window['{resultVar}'] = 'error:attach_' + attachmentStatus;
                            window['{resultVar}_stage'] = 'final';
                            window['{resultVar}_ts'] = Date.now();
                            return;
                        }}

                        if (wantsText && (!needAttachment || !window.__trCaptionTypedOk) && messageText && messageText.trim()) {{
                            window['{resultVar}'] = 'running:text';
                            window['{resultVar}_stage'] = 'text';
                            window['{resultVar}_ts'] = Date.now();
                            var textStatus = await sendText(messageText);
                            if (textStatus !== 'ok') {{
                                window['{resultVar}'] = 'error:text_' + textStatus;
                                window['{resultVar}_stage'] = 'final';
                                window['{resultVar}_ts'] = Date.now();
                                return;
                            }}
                        }}

                        window['{resultVar}'] = 'sent:' + sendMode;
                        window['{resultVar}_stage'] = 'final';
                        window['{resultVar}_ts'] = Date.now();
";
    }
}
