/*
 * Produces the Instagram part of a browser script as JavaScript text, returned by two methods. The
 * first string defines helpers that find the message editor and send button, close compose
 * dialogs, open a chat by thread URL or by matching a name in the sidebar and then the New message
 * dialog, and send text or a pasted attachment. The second string maps generic names such as
 * openChatByRef and sendText onto those helpers through a platform-named layer. Both strings use
 * names like findEditor, sleep, needAttachment and openFailReason without declaring them, so they
 * run only inside a script that declares them in the same scope.
 */
using System;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenraTix.Models;
using ZenraTix.ViewModels;

namespace ZenraTix.TransControls.MassSender
{
    public partial class MassSenderViewModel
    {
        /// <summary>
        /// Returns text that only declares var function expressions, so nothing runs until a
        /// binding calls it. The open helpers resolve to true or false and set openFailReason on
        /// most failures, while the send helpers resolve to 'ok' or a status code.
        /// sendInstagramText counts a send as done once the editor is empty. It dispatches Enter as
        /// keydown, keypress and keyup, then polls 20 times at 200 ms (4 s). If the editor is still
        /// not empty, it clicks the send button it finds and polls again for the same time.
        /// sendInstagramAttachment pastes window.__trMassAttachment.file as a synthetic clipboard
        /// event and returns 'ok' once no dialog is visible; after 6 s it still returns 'ok' if the
        /// paste visibly changed the page.
        /// </summary>
        private string BuildInstagramPlatformHelpersJs()
        {
            // The search first collects sidebar rows. It keeps images whose width and height are
            // each 14 to 75 px, that sit left of 55% of the viewport (550 px on a 1000 px page),
            // at least 80 px down and outside dialogs. From each image it climbs at most 15
            // ancestors to one at least 200 px wide and 50 to 130 px high. Pass 0 needs equal keys
            // or equal flex names, so 'Tom & Jerry' and 'tom and jerry' both become 'tomjerry';
            // pass 1 also accepts prefix matches when both keys exceed 3 characters. If neither
            // pass opens a chat, it types the name into the New message dialog, then clicks the
            // first matching row and its Chat or Next button.
            return @"
                        // ===== Instagram Platform Helpers =====

                        // Instagram 编辑器仅在点击输入区域后才出现 (contenteditable)
                        var ensureInstagramEditor = async function() {
                            var ed = findEditor();
                            if (ed) return ed;
                            var activateSelectors = [
                                'div[role=textbox]', '[aria-label*=Message]', '[aria-label*=消息]',
                                '[placeholder*=Message]', '[placeholder*=消息]', '[contenteditable=true]'
                            ];
                            for (var asi = 0; asi < activateSelectors.length; asi++) {
                                var candidates = document.querySelectorAll(activateSelectors[asi]);
                                for (var aci = 0; aci < candidates.length; aci++) {
                                    var c = candidates[aci];
                                    if (c && c.offsetParent !== null && !isSearchEditor(c)) {
                                        clickLikeUser(c);
                                        await sleep(300);
                                        ed = findEditor();
                                        if (ed) return ed;
                                    }
                                }
                            }
                            for (var w = 0; w < 20; w++) {
                                await sleep(200);
                                ed = findEditor();
                                if (ed) return ed;
                            }
                            return null;
                        };

                        var closeInstagramDialogs = async function() {
                            for (var attempt = 0; attempt < 3; attempt++) {
                                var dialogs = document.querySelectorAll('div[role=dialog]');
                                var closedAny = false;
                                for (var di = 0; di < dialogs.length; di++) {
                                    var dlg = dialogs[di];
                                    if (!dlg || !isVisible(dlg)) continue;
                                    var dlgText = (dlg.textContent || '').substring(0, 200).toLowerCase();
                                    var isComposeDialog = dlgText.indexOf('新消息') >= 0 || dlgText.indexOf('new message') >= 0 || dlgText.indexOf('发给') >= 0 || dlgText.indexOf('send to') >= 0;
                                    if (!isComposeDialog) continue;
                                    var closeBtn = dlg.querySelector('button[aria-label=Close], button[aria-label=关闭]') || dlg.querySelector('div[role=button][aria-label=Close], div[role=button][aria-label=关闭]');
                                    if (!closeBtn) {
                                        var svgs = dlg.querySelectorAll('svg');
                                        for (var si = 0; si < svgs.length; si++) {
                                            var svgParent = svgs[si].closest('button, div[role=button]');
                                            if (svgParent && isVisible(svgParent)) {
                                                var pRect = svgParent.getBoundingClientRect();
                                                if (pRect.width < 50 && pRect.height < 50) { closeBtn = svgParent; break; }
                                            }
                                        }
                                    }
                                    if (closeBtn) {
                                        clickLikeUser(closeBtn);
                                        closedAny = true;
                                        await sleep(500);
                                    }
                                }
                                if (!closedAny) break;
                            }
                        };

                        var getInstagramRowName = function(row) {
                            if (!row) return '';
                            var spans = row.querySelectorAll('span');
                            for (var si = 0; si < spans.length; si++) {
                                var txt = normalize((spans[si].textContent || '').trim());
                                if (txt && txt.length > 0 && txt.length <= 120) {
                                    if (txt.indexOf('·') >= 0 && txt.length < 5) continue;
                                    return txt;
                                }
                            }
                            return '';
                        };

                        var findInstagramSendButton = function() {
                            var ariaSelectors = ['div[role=button][aria-label=Send]', 'div[role=button][aria-label=发送]', 'button[aria-label=Send]', 'button[aria-label=发送]'];
                            for (var asi = 0; asi < ariaSelectors.length; asi++) {
                                var nodes = document.querySelectorAll(ariaSelectors[asi]);
                                for (var ni = 0; ni < nodes.length; ni++) {
                                    if (nodes[ni] && isVisible(nodes[ni]) && !isSearchEditor(nodes[ni])) return nodes[ni];
                                }
                            }
                            var btns = document.querySelectorAll('div[role=button], button');
                            for (var i = 0; i < btns.length; i++) {
                                var btn = btns[i];
                                if (!btn || !isVisible(btn)) continue;
                                var txt = normalize((btn.textContent || '').trim()).toLowerCase();
                                if (txt === '发送' || txt === 'send') return btn;
                            }
                            var svgBtns = document.querySelectorAll('div[role=button] svg, button svg');
                            for (var si = 0; si < svgBtns.length; si++) {
                                var svgParent = svgBtns[si].closest('div[role=button], button');
                                if (!svgParent || !isVisible(svgParent)) continue;
                                var rect = svgParent.getBoundingClientRect();
                                if (rect.width > 60 || rect.height > 60 || rect.top < 100) continue;
                                var ariaLabel = (svgParent.getAttribute('aria-label') || '').toLowerCase();
                                if (ariaLabel.indexOf('emoji') >= 0 || ariaLabel.indexOf('audio') >= 0 || ariaLabel.indexOf('voice') >= 0 || ariaLabel.indexOf('search') >= 0 || ariaLabel.indexOf('attach') >= 0 || ariaLabel.indexOf('photo') >= 0 || ariaLabel.indexOf('like') >= 0) continue;
                                var ed = findEditor();
                                if (ed) {
                                    var edRect = ed.getBoundingClientRect();
                                    if (Math.abs(rect.top - edRect.top) < 60 || (rect.top > edRect.top - 30 && rect.top < edRect.bottom + 30)) return svgParent;
                                }
                            }
                            return null;
                        };
                        
                        var openInstagramChatBySearch = async function(name) {
                            try {
                                console.warn('[TR_IG_DEBUG] openChatBySearch: ' + name);
                                var targetKey = normalizeKey(name);
                                if (!targetKey) { openFailReason = 'ig_name_empty'; return false; }
                                
                                // === 更安全的连接词滤除函数（保留中文，去除非必要符号与连接词）===
                                var getFlexName = function(str) { return (str || '').toLowerCase().replace(/\band\b/g, '').replace(/和/g, '').replace(/与/g, '').replace(/&/g, '').replace(/[\s,、，+·•]/g, ''); };
                                var flexTarget = getFlexName(name);

                                if (typeof closeInstagramDialogs === 'function') { try { await closeInstagramDialogs(); } catch (e) {} }
                                await sleep(300);

                                var urlBefore = window.location.href;
                                var pageW = window.innerWidth || document.documentElement.clientWidth || 1000;
                                var sidebarMaxX = pageW * 0.55;
                                var allImgs = document.querySelectorAll('img');
                                var sidebarRows = [];
                                var processedRows = new Set();

                                for (var ii = 0; ii < allImgs.length; ii++) {
                                    var img = allImgs[ii];
                                    var imgR = img.getBoundingClientRect();
                                    // === 放宽头像尺寸限制，兼容群组的重叠小头像 ===
                                    if (imgR.width < 14 || imgR.width > 75) continue; 
                                    if (imgR.height < 14 || imgR.height > 75) continue;
                                    if (imgR.left > sidebarMaxX || imgR.top < 80) continue;
                                    if (img.closest('div[role=dialog]')) continue; 
                                    var el = img;
                                    var bestRow = null;
                                    for (var up = 0; up < 15; up++) {
                                        el = el.parentElement;
                                        if (!el || el === document.body) break;
                                        var elR = el.getBoundingClientRect();
                                        if (elR.width < 200) continue;
                                        if (elR.height >= 50 && elR.height <= 130) { bestRow = el; break; }
                                        if (elR.height > 500) break;
                                    }
                                    if (!bestRow || processedRows.has(bestRow)) continue;
                                    processedRows.add(bestRow);
                                    sidebarRows.push(bestRow);
                                }

                                for (var pass = 0; pass < 2; pass++) {
                                for (var ri = 0; ri < sidebarRows.length; ri++) {
                                    var row = sidebarRows[ri];
                                    var spans = row.querySelectorAll('span');
                                    for (var si = 0; si < spans.length; si++) {
                                        var spanTxt = (spans[si].textContent || '').trim();
                                        if (!spanTxt || spanTxt.length > 120) continue;
                                        var spanKey = normalizeKey(spanTxt);
                                        var flexSpan = getFlexName(spanTxt);
                                        var isMatch = false;
                                        if (spanKey === targetKey || (flexSpan && flexTarget && flexSpan === flexTarget)) isMatch = true; 
                                        else if (pass === 1 && spanKey.length > 3 && targetKey.length > 3) {
                                            if (targetKey.startsWith(spanKey) || spanKey.startsWith(targetKey)) isMatch = true;
                                            else if (flexSpan && flexTarget && (flexTarget.startsWith(flexSpan) || flexSpan.startsWith(flexTarget))) isMatch = true;
                                        }
                                        if (isMatch) {
                                            // === 离屏元素滚动可视 ===
                                            try { row.scrollIntoView({ behavior: 'instant', block: 'center', inline: 'nearest' }); await sleep(300); } catch(e) {}
                                            
                                            clickLikeUser(row);
                                            await sleep(1500);
                                            for (var vw = 0; vw < 15; vw++) {
                                                if (window.location.href !== urlBefore && window.location.href.indexOf('/direct/t/') >= 0) return true;
                                                await sleep(300);
                                            }
                                            break;
                                        }
                                    }
                                }
                                }

                                if (typeof closeInstagramDialogs === 'function') { try { await closeInstagramDialogs(); } catch (e) {} }
                                await sleep(300);
                                urlBefore = window.location.href;

                                var composeBtn = null;
                                var composeSels = ['svg[aria-label=\'New message\']', 'svg[aria-label=\'新消息\']', '[aria-label=\'New message\']', '[aria-label=\'新消息\']'];
                                for (var ci = 0; ci < composeSels.length; ci++) {
                                    var cNodes = document.querySelectorAll(composeSels[ci]);
                                    for (var cn = 0; cn < cNodes.length; cn++) {
                                        if (cNodes[cn] && isVisible(cNodes[cn])) {
                                            composeBtn = cNodes[cn].closest('div[role=button], button, a') || cNodes[cn];
                                            break;
                                        }
                                    }
                                    if (composeBtn) break;
                                }
                                if (!composeBtn) { openFailReason = 'ig_no_compose_btn'; return false; }

                                clickLikeUser(composeBtn);
                                await sleep(800);

                                var composeInput = null;
                                for (var dw = 0; dw < 15; dw++) {
                                    var dlg = document.querySelector('div[role=dialog]'); 
                                    if (dlg && isVisible(dlg)) {
                                        composeInput = dlg.querySelector('input[placeholder*=\'搜索\']') || dlg.querySelector('input[placeholder*=\'Search\']') || dlg.querySelector('input');
                                        if (composeInput) break;
                                    }
                                    await sleep(200);
                                }
                                if (!composeInput) { openFailReason = 'ig_compose_no_input'; return false; }

                                composeInput.focus();
                                await sleep(100);
                                await setInputText(composeInput, '');
                                await sleep(100);
                                await typeSearchText(composeInput, name);
                                await sleep(1500);

                                var dlg2 = document.querySelector('div[role=dialog]'); 
                                if (!dlg2) { openFailReason = 'ig_compose_dialog_gone'; return false; }

                                var matched = false;
                                var dlgItems = dlg2.querySelectorAll('*');
                                for (var di = 0; di < dlgItems.length; di++) {
                                    var item = dlgItems[di];
                                    if (!item || !isVisible(item)) continue;
                                    var iR = item.getBoundingClientRect();
                                    if (iR.height < 35 || iR.width < 200) continue;
                                    if (!item.querySelector('img')) continue;
                                    var iSpans = item.querySelectorAll('span');
                                    for (var is2 = 0; is2 < iSpans.length; is2++) {
                                        var st = (iSpans[is2].textContent || '').trim();
                                        if (!st || st.length > 120) continue;
                                        var sk = normalizeKey(st);
                                        var flexSk = getFlexName(st);
                                        var isComposeMatch = false;
                                        if (sk === targetKey || (flexSk && flexTarget && flexSk === flexTarget)) isComposeMatch = true;
                                        else if (sk.length > 3 && targetKey.length > 3) {
                                            if (targetKey.startsWith(sk) || sk.startsWith(targetKey)) isComposeMatch = true;
                                            else if (flexSk && flexTarget && (flexTarget.startsWith(flexSk) || flexSk.startsWith(flexTarget))) isComposeMatch = true;
                                        }
                                        if (isComposeMatch) {
                                            // === 离屏元素滚动可视 ===
                                            try { item.scrollIntoView({ behavior: 'instant', block: 'center' }); await sleep(300); } catch(e) {}
                                            
                                            clickLikeUser(item);
                                            matched = true;
                                            await sleep(800);
                                            break;
                                        }
                                    }
                                    if (matched) break;
                                }
                                if (!matched) {
                                    if (typeof closeInstagramDialogs === 'function') { try { await closeInstagramDialogs(); } catch (e) {} }
                                    openFailReason = 'ig_compose_no_match';
                                    return false;
                                }

                                await sleep(300);
                                var dlg3 = document.querySelector('div[role=dialog]'); 
                                if (!dlg3) { openFailReason = 'ig_compose_dialog_gone2'; return false; }
                                var chatBtn = null;
                                var dlgBtns = dlg3.querySelectorAll('div[role=button], button'); 
                                for (var cb = 0; cb < dlgBtns.length; cb++) {
                                    var bE = dlgBtns[cb];
                                    if (!bE || !isVisible(bE)) continue;
                                    var bT = (bE.textContent || '').trim().toLowerCase();
                                    if (bT === '聊天' || bT === 'chat' || bT === 'next' || bT === '下一步') { chatBtn = bE; break; }
                                }
                                if (!chatBtn) { openFailReason = 'ig_compose_no_chat_btn'; return false; }

                                clickLikeUser(chatBtn);
                                await sleep(1500);

                                for (var fw = 0; fw < 20; fw++) {
                                    if (window.location.href !== urlBefore && window.location.href.indexOf('/direct/t/') >= 0) return true;
                                    await sleep(300);
                                }
                                openFailReason = 'ig_compose_chat_not_opened';
                                return false;
                            } catch (igSearchErr) { return false; }
                        };

                        // Instagram 打开聊天: 通过 SPA 路由秒切
                        var openInstagramChatByRef = async function(refValue, fallbackName) {
                            console.warn('[TR_IG_DEBUG] openChatByRef: ' + refValue);
                            // 如果传进来的是官方 Thread_ID URL，直接利用单页路由跳转
                            if (refValue && refValue.indexOf('/direct/t/') >= 0) {
                                var urlBefore = window.location.href;
                                if (urlBefore.indexOf(refValue) >= 0) return true;

                                // 黑科技：借用现有的 <a> 标签触发 React Router 跳转，避免页面刷新导致 context_lost
                                var spaLink = document.querySelector('a[href*=""/direct/""]');
                                if (spaLink) {
                                    var oldHref = spaLink.getAttribute('href');
                                    spaLink.setAttribute('href', refValue);
                                    spaLink.click();
                                    // 0.5 秒后还原该标签，保持页面整洁
                                    setTimeout(function() { spaLink.setAttribute('href', oldHref); }, 500);
                                } else {
                                    // 兜底硬跳转
                                    window.location.href = window.location.origin + refValue;
                                }

                                for (var w = 0; w < 20; w++) {
                                    await sleep(300);
                                    if (window.location.href !== urlBefore) return true;
                                }
                            }
                            // 如果是手工输入的名字，回退到搜索逻辑
                            return await openInstagramChatBySearch(fallbackName || refValue);
                        };

                        var sendInstagramText = async function(text) {
                            if (!text || !text.trim()) return 'ok';
                            var editor = await ensureInstagramEditor();
                            if (!editor) return 'no_editor:instagram:' + shortName(getActiveChatName());

                            editor.focus();
                            // === 打字前的等待时间加长 ===
                            await sleep(1500); 
                            await setInputText(editor, text);
                            await sleep(300);

                            var remain = getEditorTextValue(editor);
                            var edForEnter = findEditor() || editor;
                            edForEnter.focus();
                            await sleep(50);
                            ['keydown', 'keypress', 'keyup'].forEach(function(tp) {
                                edForEnter.dispatchEvent(new KeyboardEvent(tp, {
                                    key: 'Enter', code: 'Enter', which: 13, keyCode: 13,
                                    bubbles: true, cancelable: true
                                }));
                            });

                            for (var ec = 0; ec < 20; ec++) {
                                await sleep(200);
                                if (getEditorTextValue(findEditor() || editor).length === 0) return 'ok';
                            }

                            var sendBtn = findInstagramSendButton();
                            if (sendBtn) {
                                clickLikeUser(sendBtn);
                                for (var c = 0; c < 20; c++) {
                                    await sleep(200);
                                    if (getEditorTextValue(findEditor() || editor).length === 0) return 'ok';
                                }
                            }
                            return 'send_failed:instagram';
                        };

                        var sendInstagramAttachment = async function(captionText) {
                            if (!needAttachment) return 'ok';
                            if (!window.__trMassAttachment || !window.__trMassAttachment.file) return 'no_attachment_payload';

                            var editor = await ensureInstagramEditor();
                            if (!editor) return 'no_editor:instagram';
                            editor.focus();
                            await sleep(100);

                            var domBefore = document.querySelectorAll('img, video, [role=dialog]').length;
                            var dt = new DataTransfer();
                            dt.items.add(window.__trMassAttachment.file);
                            editor.dispatchEvent(new ClipboardEvent('paste', { bubbles: true, cancelable: true, clipboardData: dt }));

                            var pasteDetected = false;
                            for (var pw = 0; pw < 20; pw++) {
                                await sleep(200);
                                if (document.querySelector('div[role=dialog], [class*=""overlay""][style*=""opacity""]')) { pasteDetected = true; break; }
                                if (document.querySelectorAll('img, video, [role=dialog]').length > domBefore) { pasteDetected = true; break; }
                                if ((editor.innerHTML || '').length > 10) { pasteDetected = true; break; }
                            }

                            if (captionText && captionText.trim()) {
                                await sleep(200);
                                var captionEd = null;
                                var captionSelectors = ['div[role=dialog] [contenteditable=true]', 'div[role=dialog] div[role=textbox]', 'div[role=dialog] textarea'];
                                for (var cs = 0; cs < captionSelectors.length; cs++) {
                                    var ce = document.querySelector(captionSelectors[cs]);
                                    if (ce && isVisible(ce)) { captionEd = ce; break; }
                                }
                                if (!captionEd) captionEd = findEditor() || editor;
                                captionEd.focus();
                                await sleep(100);
                                await setInputText(captionEd, captionText);
                                await sleep(200);
                                window.__trCaptionTypedOk = true;
                            }

                            var sendBtn = findInstagramSendButton();
                            if (sendBtn) clickLikeUser(sendBtn);
                            else {
                                var ed2 = findEditor() || editor;
                                ed2.focus();
                                await sleep(50);
                                ['keydown', 'keypress', 'keyup'].forEach(function(tp) {
                                    ed2.dispatchEvent(new KeyboardEvent(tp, { key: 'Enter', code: 'Enter', which: 13, keyCode: 13, bubbles: true, cancelable: true }));
                                });
                            }

                            for (var sc = 0; sc < 20; sc++) {
                                await sleep(300);
                                var dialogStill = document.querySelector('div[role=dialog]');
                                if (!dialogStill || !isVisible(dialogStill)) return 'ok';
                                if (captionText && captionText.trim() && getEditorTextValue(findEditor() || editor).length === 0) return 'ok';
                            }
                            if (pasteDetected) return 'ok';
                            return 'attachment_send_not_confirmed:instagram';
                        };

                        var getInstagramActiveChatName = function() {
                            var headerSelectors = ['header span', 'header a span', 'header div[role=button] span'];
                            for (var i = 0; i < headerSelectors.length; i++) {
                                var nodes = document.querySelectorAll(headerSelectors[i]);
                                for (var j = 0; j < nodes.length; j++) {
                                    var node = nodes[j];
                                    if (!node || !isVisible(node)) continue;
                                    var txt = normalize((node.textContent || '').trim());
                                    if (txt && txt.length > 0 && txt.length <= 60) {
                                        var low = txt.toLowerCase();
                                        if (low === '消息' || low === 'messages' || low === 'instagram' || low === '搜索' || low === 'search') continue;
                                        return txt;
                                    }
                                }
                            }
                            return '';
                        };
            ";
        }

        /// <summary>
        /// Returns the binding layer, which has two levels. Each platform-named function forwards
        /// to its Instagram helper, and each generic name forwards to the platform-named one. A
        /// call to sendText therefore reaches sendInstagramText through sendPlatformText, and
        /// openChatByName and openChatBySearch both end in openInstagramChatBySearch.
        /// </summary>
        private string BuildInstagramActionBindingsJs()
        {
            // Each binding awaits its target and returns the result unchanged, so the true/false
            // values and status strings pass straight through to the caller. The targets are
            // looked up by name only when a binding is called, so this text may sit before or
            // after the helper text. Both must share one scope before any binding runs, and a
            // later var with the same name in that scope would replace the binding.
            return @"
                        var openPlatformChatByRef = async function(refValue, fallbackName) {
                            return await openInstagramChatByRef(refValue, fallbackName);
                        };

                        var openPlatformChatByName = async function(name) {
                            return await openInstagramChatBySearch(name);
                        };

                        var openPlatformChatBySearch = async function(name, exactMatch) {
                            return await openInstagramChatBySearch(name);
                        };

                        var sendPlatformText = async function(text) {
                            return await sendInstagramText(text);
                        };

                        var sendPlatformAttachment = async function(captionText) {
                            return await sendInstagramAttachment(captionText);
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
    }
}
