/*
 * Builds, as a C# string, a block of browser JavaScript that drives a messenger.com or
 * facebook.com/messages page through its DOM. The script's functions find chat-list rows, the
 * search box and the message editor. They open a chat either by clicking a matching link or by
 * typing the name into search, then send text or a file. Opening a chat records a reason code in
 * openFailReason when it fails, and sending returns a status string such as 'ok' or
 * 'send_failed:messenger'. To send an attachment, the script asks the host for a native mouse
 * click by writing coordinates to a result variable and polling an acknowledgement variable.
 */
using ZenraTix.ViewModels;

namespace ZenraTix.TransControls.MassSender {

    public partial class MassSenderViewModel : ViewModelBase {

        /// <summary>
        /// Returns the same script text on every call; it takes no input and reads no view-model
        /// state. The functions it declares are plain var assignments, so they work only once this
        /// text sits in a script where these helpers are already in scope: normalize, normalizeKey,
        /// isVisible, isSearchEditor, clickLikeUser, sleep, setInputText, typeSearchText,
        /// getEditorTextValue, shortName, normalizeAttachType and resetToNeutralState. The
        /// variables openFailReason, needAttachment, nativeClickSeq, nativeAckVar and
        /// __resultVarKey must be in scope too. All of this must be in place before anything calls
        /// openMessengerChatByRef, sendMessengerText or sendMessengerAttachment.
        /// </summary>
        private string BuildMessengerPlatformHelpersJs() {
            // The verbatim string keeps the JavaScript as typed, so each doubled quote becomes one
            // double quote in the script: input[type=""search""] reaches the browser as
            // input[type="search"]. Braces stay literal because nothing is interpolated. Chat
            // names match loosely: with target key 'anna', a row keyed 'annalee' is accepted,
            // since either key containing the other counts. An attachment send writes
            // 'running:native_click:req=' plus the time and sequence number, then the x and y. It
            // waits up to 8000 ms for the acknowledgement variable to equal that request id, then
            // 2000 ms more. It reports 'ok' once no Remove or 删除 label remains, or when no preview
            // was ever seen.
            return @"
                        // ===== Messenger/Facebook Messages Platform Helpers =====

                        // 判断当前页面是 messenger.com 还是 facebook.com/messages
                        var isMessengerDotCom = function() {
                            return (window.location.hostname || '').indexOf('messenger.com') >= 0;
                        };
                        var isFacebookMessages = function() {
                            var host = (window.location.hostname || '').toLowerCase();
                            var path = (window.location.pathname || '').toLowerCase();
                            return host.indexOf('facebook.com') >= 0 && path.indexOf('/messages') >= 0;
                        };

                        // 聊天行 href 前缀（两种 URL 模式）
                        var getMessengerChatHrefPrefix = function() {
                            if (isMessengerDotCom()) return '/t/';
                            return '/messages/t/';
                        };
                        var getMessengerE2eeHrefPrefix = function() {
                            if (isMessengerDotCom()) return '/e2ee/t/';
                            return '/messages/e2ee/t/';
                        };

                        // 查找 Messenger 聊天列表行
                        var findMessengerChatRows = function() {
                            var rows = [];
                            var seen = new Set();
                            var prefix = getMessengerChatHrefPrefix();
                            var e2eePrefix = getMessengerE2eeHrefPrefix();

                            // 主选择器: 带 /t/ 或 /e2ee/t/ 的链接
                            var anchors = document.querySelectorAll('a[href]');
                            for (var i = 0; i < anchors.length; i++) {
                                var a = anchors[i];
                                var href = a.getAttribute('href') || '';
                                if (href.indexOf(prefix) < 0 && href.indexOf(e2eePrefix) < 0) continue;
                                if (seen.has(a)) continue;
                                // 排除主聊天区域中的链接（只要侧边栏的）
                                var rect = null;
                                try { rect = a.getBoundingClientRect(); } catch(_) {}
                                if (!rect || rect.width < 80 || rect.height < 30) continue;
                                seen.add(a);
                                rows.push(a);
                            }

                            // 兜底: data-testid
                            var testIdRows = document.querySelectorAll('[data-testid=""mwthreadlist-item""]');
                            for (var ti = 0; ti < testIdRows.length; ti++) {
                                if (!seen.has(testIdRows[ti])) {
                                    seen.add(testIdRows[ti]);
                                    rows.push(testIdRows[ti]);
                                }
                            }

                            return rows;
                        };

                        // 从 Messenger 行中提取联系人名称
                        var getMessengerRowName = function(row) {
                            if (!row) return '';
                            // 优先: aria-label
                            var ariaLabel = normalize(row.getAttribute('aria-label') || '');
                            if (ariaLabel && ariaLabel.length > 0 && ariaLabel.length <= 120) {
                                // 排除通用标签
                                var low = ariaLabel.toLowerCase();
                                if (low !== 'messenger' && low.indexOf('chat list') < 0) {
                                    return ariaLabel;
                                }
                            }
                            // span 中提取（第一个有内容的 span, 排除时间戳和预览）
                            var spans = row.querySelectorAll('span');
                            var bestName = '';
                            var bestLen = 0;
                            for (var i = 0; i < spans.length && i < 20; i++) {
                                var txt = normalize((spans[i].textContent || '').trim());
                                if (!txt || txt.length > 120 || txt.length < 1) continue;
                                // 排除时间格式 (如 ""3:45 PM"", ""下午3:45"")
                                if (/^\d{1,2}[:\u002e：]\d{2}/.test(txt)) continue;
                                if (/^\d+\s*(min|hour|sec|分|小时|秒|天)/.test(txt.toLowerCase())) continue;
                                // 排除预览文本（通常较长）
                                if (txt.length > 60) continue;
                                // 取第一个合理的名称
                                if (!bestName || txt.length < bestLen) {
                                    bestName = txt;
                                    bestLen = txt.length;
                                }
                                // 首个非空短文本就是名称
                                if (txt.length <= 40) return txt;
                            }
                            return bestName;
                        };

                        // 从行中提取 href ID
                        var getMessengerRowHrefId = function(row) {
                            if (!row) return '';
                            var href = '';
                            if ((row.tagName || '').toLowerCase() === 'a') {
                                href = row.getAttribute('href') || '';
                            } else {
                                var a = row.querySelector('a[href]');
                                if (a) href = a.getAttribute('href') || '';
                            }
                            if (!href) return '';
                            // 提取 /t/xxx 或 /e2ee/t/xxx 中的 ID
                            var match = href.match(/\/t\/(\d+)/);
                            return match ? match[1] : '';
                        };

                        // 查找 Messenger 搜索框
                        var findMessengerSearchBox = function() {
                            var selectors = [
                                'input[type=""search""][aria-label*=""搜索""]',
                                'input[type=""search""][aria-label*=""Search""]',
                                'input[type=""search""][placeholder*=""Messenger""]',
                                'input[type=""search""][placeholder*=""搜索""]',
                                'input[type=""search""]',
                                'input[role=""combobox""][placeholder*=""Messenger""]',
                                'input[role=""combobox""][aria-label*=""搜索""]',
                                'input[role=""combobox""][aria-label*=""Search""]',
                                'input[role=""combobox""]',
                                'input[placeholder*=""Messenger""]',
                                'input[placeholder*=""搜索 Messenger""]',
                                'input[placeholder*=""Search Messenger""]',
                                'input[aria-label*=""搜索""]',
                                'input[aria-label*=""Search""]'
                            ];
                            for (var i = 0; i < selectors.length; i++) {
                                var els = document.querySelectorAll(selectors[i]);
                                for (var j = 0; j < els.length; j++) {
                                    if (els[j] && isVisible(els[j])) return els[j];
                                }
                            }
                            return null;
                        };

                        // 确保搜索框可用（点击激活）
                        var ensureMessengerSearchBox = async function() {
                            var box = findMessengerSearchBox();
                            if (box) return box;
                            // 尝试点击搜索区域激活
                            var triggers = document.querySelectorAll('[aria-label*=""搜索""], [aria-label*=""Search""]');
                            for (var i = 0; i < triggers.length; i++) {
                                if (isVisible(triggers[i])) {
                                    clickLikeUser(triggers[i]);
                                    await sleep(300);
                                    box = findMessengerSearchBox();
                                    if (box) return box;
                                }
                            }
                            return null;
                        };

                        // 查找 Messenger 消息编辑器
                        var findMessengerEditor = function() {
                            var selectors = [
                                'div[role=""textbox""][contenteditable=""true""][aria-label*=""消息""]',
                                'div[role=""textbox""][contenteditable=""true""][aria-label*=""Message""]',
                                'div[role=""textbox""][contenteditable=""true""][aria-label*=""message""]',
                                'div[role=""textbox""][contenteditable=""true""]',
                                '[contenteditable=""true""][role=""textbox""]',
                                'p[data-lexical-text=""true""]'
                            ];
                            for (var i = 0; i < selectors.length; i++) {
                                var els = document.querySelectorAll(selectors[i]);
                                for (var j = 0; j < els.length; j++) {
                                    var el = els[j];
                                    if (!el || !isVisible(el)) continue;
                                    // 排除搜索框
                                    if (isSearchEditor(el)) continue;
                                    return el;
                                }
                            }
                            return null;
                        };

                        // 等待编辑器可用
                        var waitMessengerEditor = async function(maxMs) {
                            var deadline = Date.now() + (maxMs || 8000);
                            while (Date.now() < deadline) {
                                var ed = findMessengerEditor();
                                if (ed) return ed;
                                await sleep(200);
                            }
                            return null;
                        };

                        // 检查聊天是否就绪（编辑器可见）
                        var isMessengerChatReady = function() {
                            return !!findMessengerEditor();
                        };

                        // 获取当前活跃聊天名称
                        var getMessengerActiveChatName = function() {
                            // Facebook Messages: 聊天标题在顶部 header 区域
                            var headerSelectors = [
                                'h2',
                                'h3',
                                'span[dir=""auto""]'
                            ];
                            // 先在右侧主聊天区域中找标题
                            // 通常页面分为左侧列表 + 右侧聊天, 标题在右侧顶部
                            var pageW = window.innerWidth || 1200;
                            for (var hi = 0; hi < headerSelectors.length; hi++) {
                                var nodes = document.querySelectorAll(headerSelectors[hi]);
                                for (var ni = 0; ni < nodes.length; ni++) {
                                    var node = nodes[ni];
                                    if (!node || !isVisible(node)) continue;
                                    var rect = null;
                                    try { rect = node.getBoundingClientRect(); } catch(_) {}
                                    if (!rect) continue;
                                    // 标题通常在页面上半部分，且在右侧区域
                                    if (rect.top > 120 || rect.left < pageW * 0.25) continue;
                                    var txt = normalize(node.textContent || '');
                                    if (txt && txt.length > 0 && txt.length <= 80) {
                                        var low = txt.toLowerCase();
                                        if (low === 'messenger' || low === '对话' || low === 'chats') continue;
                                        return txt;
                                    }
                                }
                            }
                            return '';
                        };

                        // Messenger 打开聊天: 在侧边栏搜索名称
                        var openMessengerChatBySearch = async function(name) {
                            try {
                                console.warn('[TR_MSG_DEBUG] openMessengerChatBySearch: name=' + name);
                                var targetKey = normalizeKey(name);
                                if (!targetKey) { openFailReason = 'msg_name_empty'; return false; }

                                await resetToNeutralState();
                                var urlBefore = window.location.href;

                                // 第一步: 在聊天列表中直接查找
                                var rows = findMessengerChatRows();
                                console.warn('[TR_MSG_DEBUG] chat rows found: ' + rows.length);
                                for (var ri = 0; ri < rows.length; ri++) {
                                    var rowName = getMessengerRowName(rows[ri]);
                                    var rowKey = normalizeKey(rowName);
                                    if (rowKey && (rowKey === targetKey || rowKey.indexOf(targetKey) >= 0 || targetKey.indexOf(rowKey) >= 0)) {
                                        console.warn('[TR_MSG_DEBUG] direct match: ' + rowName);
                                        try { rows[ri].scrollIntoView({ behavior: 'instant', block: 'center' }); await sleep(200); } catch(e) {} 
                                        clickLikeUser(rows[ri]);
                                        await sleep(1200);
                                        // 等待聊天就绪
                                        for (var w = 0; w < 20; w++) {
                                            if (isMessengerChatReady()) {
                                                openFailReason = '';
                                                console.warn('[TR_MSG_DEBUG] direct match SUCCESS');
                                                return true;
                                            }
                                            await sleep(300);
                                        }
                                        console.warn('[TR_MSG_DEBUG] direct match: editor not ready');
                                    }
                                }

                                // 第二步: 使用搜索框
                                console.warn('[TR_MSG_DEBUG] trying search for: ' + name);
                                var searchBox = await ensureMessengerSearchBox();
                                if (!searchBox) {
                                    openFailReason = 'msg_search_box_missing';
                                    console.warn('[TR_MSG_DEBUG] search box not found');
                                    return false;
                                }

                                // 清空并输入
                                searchBox.focus();
                                await sleep(100);
                                await setInputText(searchBox, '');
                                await sleep(100);
                                await typeSearchText(searchBox, name);
                                await sleep(1200);

                                // 在搜索结果中查找匹配
                                var resultSelectors = [
                                    'li[role=""option""]',
                                    'ul[role=""listbox""] > li',
                                    '[role=""listbox""] [role=""option""]',
                                    'a[href*=""/t/""]',
                                    'a[href*=""/messages/t/""]'
                                ];
                                var hit = null;
                                for (var probe = 0; probe < 8 && !hit; probe++) {
                                    await sleep(300);
                                    for (var si = 0; si < resultSelectors.length; si++) {
                                        var results = document.querySelectorAll(resultSelectors[si]);
                                        for (var rr = 0; rr < results.length; rr++) {
                                            var rNode = results[rr];
                                            if (!rNode || !isVisible(rNode)) continue;
                                            var rText = normalize(rNode.textContent || '');
                                            var rKey = normalizeKey(rText);
                                            if (!rKey) continue;
                                            if (rKey.indexOf(targetKey) >= 0 || targetKey.indexOf(rKey) >= 0) {
                                                hit = rNode;
                                                break;
                                            }
                                        }
                                        if (hit) break;
                                    }
                                }

                                // 如果没有精确匹配, 取第一个搜索结果
                                if (!hit) {
                                    for (var si2 = 0; si2 < resultSelectors.length; si2++) {
                                        var firstResults = document.querySelectorAll(resultSelectors[si2]);
                                        for (var fr = 0; fr < firstResults.length; fr++) {
                                            if (firstResults[fr] && isVisible(firstResults[fr])) {
                                                hit = firstResults[fr];
                                                break;
                                            }
                                        }
                                        if (hit) break;
                                    }
                                }

                                if (!hit) {
                                    openFailReason = 'msg_search_no_match';
                                    console.warn('[TR_MSG_DEBUG] search no match for: ' + name);
                                    // 清空搜索
                                    await setInputText(searchBox, '');
                                    try { searchBox.blur(); } catch(_) {}
                                    return false;
                                }

                                console.warn('[TR_MSG_DEBUG] clicking search result');
                                try { hit.scrollIntoView({ behavior: 'instant', block: 'center' }); await sleep(200); } catch(e) {} 
                                clickLikeUser(hit);
                                await sleep(1500);

                                // 清空搜索
                                try {
                                    var sb2 = findMessengerSearchBox();
                                    if (sb2) {
                                        await setInputText(sb2, '');
                                        try { sb2.blur(); } catch(_) {}
                                    }
                                } catch(_) {}

                                // 等待聊天就绪
                                for (var cw = 0; cw < 20; cw++) {
                                    if (isMessengerChatReady()) {
                                        openFailReason = '';
                                        console.warn('[TR_MSG_DEBUG] search match SUCCESS');
                                        return true;
                                    }
                                    await sleep(300);
                                }

                                openFailReason = 'msg_chat_not_ready';
                                return false;
                            } catch (msgErr) {
                                openFailReason = 'msg_search_exception:' + ((msgErr && msgErr.message) || msgErr);
                                console.warn('[TR_MSG_DEBUG] EXCEPTION: ' + openFailReason);
                                return false;
                            }
                        };
                        
                       // ====================================================================
                        // 废弃会导致 React 路由错乱的 href 篡改法
                        // 改为：精确匹配 DOM 节点点击 + 智能回退搜索
                        // ====================================================================
                        var openMessengerChatByRef = async function(refValue, fallbackName) {
                            console.warn('[TR_MSG_DEBUG] openMessengerChatByRef: ref=' + refValue + ', fallback=' + fallbackName);
    
                            var targetUrl = '';
                            if (refValue && refValue.indexOf('href:') === 0) {
                                targetUrl = refValue.substring(5).trim();
                            }

                            if (targetUrl) {
                                var urlBefore = window.location.href;
                                if (urlBefore.indexOf(targetUrl) >= 0) {
                                    console.warn('[TR_MSG_DEBUG] already on target url');
                                    return true;
                                }

                                // 1. 在当前 DOM 中寻找完全匹配的真实 <a> 标签
                                // 绝对不篡改别人的标签，避免触发 React 的 Virtual DOM 缓存陷阱！
                                var exactLink = null;
                                var anchors = document.querySelectorAll('a[href]');
                                for (var i = 0; i < anchors.length; i++) {
                                    var aHref = anchors[i].getAttribute('href') || '';
                                    if (aHref.indexOf(targetUrl) >= 0) {
                                        exactLink = anchors[i];
                                        break;
                                    }
                                }

                                if (exactLink) {
                                    console.warn('[TR_MSG_DEBUG] exact link found in DOM, clicking naturally');
                                    try { exactLink.scrollIntoView({ behavior: 'instant', block: 'center' }); await sleep(200); } catch(e) {} 
                                    clickLikeUser(exactLink);
            
                                    // 轮询等待 URL 切换成功且右侧编辑器加载完毕
                                    for (var w = 0; w < 30; w++) {
                                        await sleep(300);
                                        if (window.location.href.indexOf(targetUrl) >= 0 && isMessengerChatReady()) {
                                            openFailReason = '';
                                            console.warn('[TR_MSG_DEBUG] Exact DOM click navigation SUCCESS');
                                            return true;
                                        }
                                    }
                                    console.warn('[TR_MSG_DEBUG] Exact click timeout, falling back to search');
                                } else {
                                    console.warn('[TR_MSG_DEBUG] Target link not in DOM (virtual scrolled out), falling back to search');
                                }
                            }

                            // 2. 如果 DOM 里找不到（被虚拟列表回收了，比如远处的 Lei Zhou），则通过搜索框找
                            var nameToSearch = fallbackName;
                            if (refValue && refValue.indexOf('name:') === 0 && !nameToSearch) {
                                nameToSearch = refValue.substring(5).trim();
                            }
    
                            if (nameToSearch) {
                                return await openMessengerChatBySearch(nameToSearch);
                            }
    
                            openFailReason = 'msg_ref_failed';
                            return false;
                        };

                        // Messenger 发送文本消息 (Enter 键发送)
                        var sendMessengerText = async function(text) {
                            if (!text || !text.trim()) return 'ok';

                            var editor = await waitMessengerEditor(6000);
                            if (!editor) return 'no_editor:messenger:' + shortName(getMessengerActiveChatName());

                            editor.focus();
                            await sleep(80);
                            await setInputText(editor, text);
                            await sleep(300);

                            // Messenger 使用 Enter 键发送
                            var edForSend = findMessengerEditor() || editor;
                            edForSend.focus();
                            await sleep(50);
                            ['keydown', 'keypress', 'keyup'].forEach(function(tp) {
                                edForSend.dispatchEvent(new KeyboardEvent(tp, {
                                    key: 'Enter', code: 'Enter', which: 13, keyCode: 13,
                                    bubbles: true, cancelable: true
                                }));
                            });

                            // 验证: 编辑器清空
                            for (var ec = 0; ec < 20; ec++) {
                                await sleep(200);
                                var remain = getEditorTextValue(findMessengerEditor() || editor);
                                if (remain.length === 0) {
                                    console.warn('[TR_MSG_DEBUG] sendMessengerText: Enter sent OK');
                                    return 'ok';
                                }
                            }

                            // Enter 未生效, 尝试找发送按钮
                            console.warn('[TR_MSG_DEBUG] Enter key did not send, trying button...');
                            var sendBtnSelectors = [
                                '[aria-label*=""发送""]',
                                '[aria-label*=""Send""]',
                                '[aria-label*=""press enter""]',
                                '[aria-label*=""按 Enter""]',
                                '[data-testid*=""send""]'
                            ];
                            for (var sbi = 0; sbi < sendBtnSelectors.length; sbi++) {
                                var btns = document.querySelectorAll(sendBtnSelectors[sbi]);
                                for (var bi = 0; bi < btns.length; bi++) {
                                    if (btns[bi] && isVisible(btns[bi])) {
                                        clickLikeUser(btns[bi]);
                                        for (var c = 0; c < 15; c++) {
                                            await sleep(200);
                                            var remain2 = getEditorTextValue(findMessengerEditor() || editor);
                                            if (remain2.length === 0) {
                                                console.warn('[TR_MSG_DEBUG] sendMessengerText: button sent OK');
                                                return 'ok';
                                            }
                                        }
                                    }
                                }
                            }

                            return 'send_failed:messenger';
                        };

                        // Messenger 发送附件
                        var sendMessengerAttachment = async function(captionText) {
                            if (!needAttachment) return 'ok';

                            if (!window.__trMassAttachment || !window.__trMassAttachment.file) {
                                return 'no_attachment_payload';
                            }

                            var file = window.__trMassAttachment.file;
                            var attachType = normalizeAttachType(window.__trMassAttachment.type);

                            // 确保编辑器存在
                            var editor = await waitMessengerEditor(5000);
                            if (!editor) return 'no_editor:messenger_attach';
                            editor.focus();
                            await sleep(100);

                            // 策略1: 查找 input[type=file] 并直接设置
                            var fileInputUsed = false;
                            var fileInputs = document.querySelectorAll('input[type=""file""]');
                            if (fileInputs.length > 0) {
                                // 选择最合适的 file input
                                var bestInput = null;
                                var bestScore = -1;
                                for (var fi = 0; fi < fileInputs.length; fi++) {
                                    var inp = fileInputs[fi];
                                    if (inp.disabled) continue;
                                    var score = 0;
                                    var accept = (inp.getAttribute('accept') || '').toLowerCase();
                                    if (attachType === 'image') {
                                        if (accept.indexOf('image') >= 0) score += 10;
                                    } else {
                                        if (accept.indexOf('*/*') >= 0 || !accept) score += 5;
                                    }
                                    if (!accept) score += 3; // 通用 input
                                    if (score > bestScore) {
                                        bestScore = score;
                                        bestInput = inp;
                                    }
                                }
                                if (!bestInput) bestInput = fileInputs[0];

                                // 设置文件
                                try {
                                    var dt = new DataTransfer();
                                    dt.items.add(file);
                                    bestInput.files = dt.files;
                                    bestInput.dispatchEvent(new Event('change', { bubbles: true }));
                                    bestInput.dispatchEvent(new Event('input', { bubbles: true }));
                                    console.warn('[TR_MSG_DEBUG] file input set, waiting for preview...');
                                    fileInputUsed = true;
                                    await sleep(1200);
                                } catch (fileErr) {
                                    console.warn('[TR_MSG_DEBUG] file input error: ' + fileErr.message);
                                    fileInputUsed = false;
                                }
                            }

                            // 策略2: 如果 file input 不可用, 尝试点击附件按钮触发 file input
                            if (!fileInputUsed) {
                                var attachBtnSelectors = [
                                    '[aria-label*=""附件""]',
                                    '[aria-label*=""Attach""]',
                                    '[aria-label*=""attach""]',
                                    '[aria-label*=""文件""]',
                                    '[aria-label*=""File""]',
                                    '[aria-label*=""照片""]',
                                    '[aria-label*=""Photo""]',
                                    '[aria-label*=""图片""]',
                                    '[aria-label*=""Image""]',
                                    '[aria-label*=""添加""]',
                                    '[aria-label*=""Open more actions""]',
                                    '[aria-label*=""更多操作""]',
                                    '[data-testid*=""attach""]',
                                    '[data-testid*=""media""]',
                                    '[data-testid*=""file""]',
                                    '[data-testid*=""photo""]'
                                ];
                                for (var abi = 0; abi < attachBtnSelectors.length && !fileInputUsed; abi++) {
                                    var abNodes = document.querySelectorAll(attachBtnSelectors[abi]);
                                    for (var abn = 0; abn < abNodes.length; abn++) {
                                        var abBtn = abNodes[abn].closest('div[role=""button""], button, [role=""button""]') || abNodes[abn];
                                        if (!abBtn || !isVisible(abBtn)) continue;
                                        clickLikeUser(abBtn);
                                        await sleep(600);
                                        // 检查是否出现新的 file input
                                        var newFileInputs = document.querySelectorAll('input[type=""file""]');
                                        for (var nfi = 0; nfi < newFileInputs.length; nfi++) {
                                            var nfInp = newFileInputs[nfi];
                                            if (nfInp.disabled) continue;
                                            try {
                                                var ndt = new DataTransfer();
                                                ndt.items.add(file);
                                                nfInp.files = ndt.files;
                                                nfInp.dispatchEvent(new Event('change', { bubbles: true }));
                                                nfInp.dispatchEvent(new Event('input', { bubbles: true }));
                                                console.warn('[TR_MSG_DEBUG] file input set via attach button');
                                                fileInputUsed = true;
                                                await sleep(1200);
                                                break;
                                            } catch (_) {}
                                        }
                                        if (fileInputUsed) break;
                                    }
                                }
                            }

                            // 策略3: 粘贴文件到编辑器
                            if (!fileInputUsed) {
                                console.warn('[TR_MSG_DEBUG] trying clipboard paste...');
                                editor.focus();
                                await sleep(100);
                                try {
                                    var pdt = new DataTransfer();
                                    pdt.items.add(file);
                                    var pasteEvt = new ClipboardEvent('paste', {
                                        bubbles: true,
                                        cancelable: true,
                                        clipboardData: pdt
                                    });
                                    editor.dispatchEvent(pasteEvt);
                                    console.warn('[TR_MSG_DEBUG] paste dispatched');
                                    await sleep(1500);
                                    fileInputUsed = true;
                                } catch (pasteErr) {
                                    console.warn('[TR_MSG_DEBUG] paste error: ' + pasteErr.message);
                                }
                            }

                            if (!fileInputUsed) {
                                return 'no_file_input:messenger';
                            }

                            // 输入文字说明（如果有）
                            if (captionText && captionText.trim()) {
                                await sleep(300);
                                // 尝试在预览对话框或主编辑器中输入
                                var captionEd = null;
                                var captionSelectors = [
                                    'div[role=""dialog""] [contenteditable=""true""]',
                                    'div[role=""dialog""] div[role=""textbox""]',
                                    'div[role=""dialog""] textarea'
                                ];
                                for (var cs = 0; cs < captionSelectors.length; cs++) {
                                    var ce = document.querySelector(captionSelectors[cs]);
                                    if (ce && isVisible(ce)) { captionEd = ce; break; }
                                }
                                if (!captionEd) captionEd = findMessengerEditor() || editor;
                                captionEd.focus();
                                await sleep(100);
                                await setInputText(captionEd, captionText);
                                await sleep(200);
                                window.__trCaptionTypedOk = true;
                                console.warn('[TR_MSG_DEBUG] caption typed ok');
                            }

                            // 等待图片预览出现
                            var previewFound = false;
                            for (var pv = 0; pv < 15; pv++) {
                                await sleep(300);
                                var imgs = document.querySelectorAll('img[src*=""blob:""], img[src*=""data:""]');
                                if (imgs.length > 0) { previewFound = true; break; }
                                var closeBtn = document.querySelector('[aria-label*=""删除""], [aria-label*=""Remove""], [aria-label*=""remove""]');
                                if (closeBtn) { previewFound = true; break; }
                            }
                            console.warn('[TR_MSG_DEBUG] preview found: ' + previewFound);

                            // 检查预览是否还在 (只检查删除按钮X, 不检查blob图片因为已发送的消息也有blob URL)
                            var isPreviewStillVisible = function() {
                                var cb = document.querySelector('[aria-label*=""删除""], [aria-label*=""Remove""], [aria-label*=""remove""]');
                                return !!cb;
                            };
                            // ===== 发送附件: 通过 WebView2 原生点击发送按钮 =====
                            // (Enter 键对图片无效, JS click 对 React 也无效, 只有原生 WebView2 鼠标点击可靠)
                            console.warn('[TR_MSG_DEBUG] finding send button for native click');
                            var nativeSendTarget = null;
                            var bestSendRect = null;
                            var nativeSendSelectors = [
                                '[aria-label=""发送""]',
                                '[aria-label=""Send""]',
                                '[aria-label*=""发送""]',
                                '[aria-label*=""Send""]',
                                '[data-testid*=""send""]'
                            ];
                            var vpW = window.innerWidth || 1400;
                            var vpH = window.innerHeight || 800;
                            for (var ns = 0; ns < nativeSendSelectors.length; ns++) {
                                var nBtns = document.querySelectorAll(nativeSendSelectors[ns]);
                                for (var nb = 0; nb < nBtns.length; nb++) {
                                    var btn = nBtns[nb];
                                    if (!btn || !isVisible(btn)) continue;
                                    var bRect = null;
                                    try { bRect = btn.getBoundingClientRect(); } catch(_) { continue; }
                                    // 必须在可视区域内 (坐标为正, 且在视口范围内)
                                    var cx = Math.round(bRect.left + bRect.width / 2);
                                    var cy = Math.round(bRect.top + bRect.height / 2);
                                    if (cx < 0 || cy < 0 || cx > vpW || cy > vpH) {
                                        console.warn('[TR_MSG_DEBUG] skipping off-screen send btn at (' + cx + ',' + cy + ') selector=' + nativeSendSelectors[ns]);
                                        continue;
                                    }
                                    // 优先选择页面下半部分的按钮 (编辑器区域)
                                    if (!nativeSendTarget || cy > bestSendRect.top) {
                                        nativeSendTarget = btn;
                                        bestSendRect = bRect;
                                        console.warn('[TR_MSG_DEBUG] candidate send button at (' + cx + ',' + cy + ') via: ' + nativeSendSelectors[ns]);
                                    }
                                }
                            }

                            if (nativeSendTarget && bestSendRect) {
                                var nx = Math.round(bestSendRect.left + bestSendRect.width / 2);
                                var ny = Math.round(bestSendRect.top + bestSendRect.height / 2);
                                nativeClickSeq++;
                                var nReqId = String(Date.now()) + '_' + String(nativeClickSeq);
                                window[nativeAckVar] = '';
                                window[__resultVarKey] = 'running:native_click:req=' + nReqId + ':x=' + nx + ':y=' + ny + ':score=99';
                                console.warn('[TR_MSG_DEBUG] native click requested at (' + nx + ',' + ny + ')');

                                // 等待原生点击被 C# 执行
                                var nDeadline = Date.now() + 8000;
                                while (Date.now() < nDeadline) {
                                    if (window[nativeAckVar] === nReqId) {
                                        console.warn('[TR_MSG_DEBUG] native click ack received');
                                        window[__resultVarKey] = 'running:post_native_click';
                                        break;
                                    }
                                    await sleep(100);
                                }
                                await sleep(2000);
                            } else {
                                console.warn('[TR_MSG_DEBUG] no valid send button found in viewport, trying Enter as fallback');
                                var ed2 = findMessengerEditor() || editor;
                                ed2.focus();
                                await sleep(100);
                                ['keydown', 'keypress', 'keyup'].forEach(function(tp) {
                                    ed2.dispatchEvent(new KeyboardEvent(tp, {
                                        key: 'Enter', code: 'Enter', which: 13, keyCode: 13,
                                        bubbles: true, cancelable: true
                                    }));
                                });
                                await sleep(2000);
                            }

                            // 验证发送: 检测图片预览消失
                            await sleep(1500);
                            if (previewFound) {
                                var previewGone = false;
                                for (var vc = 0; vc < 15; vc++) {
                                    await sleep(400);
                                    if (!isPreviewStillVisible()) {
                                        previewGone = true;
                                        break;
                                    }
                                }
                                if (previewGone) {
                                    console.warn('[TR_MSG_DEBUG] attachment send confirmed: preview gone');
                                    return 'ok';
                                } else {
                                    console.warn('[TR_MSG_DEBUG] attachment preview still visible after native click');
                                    return 'send_failed:preview_still_visible';
                                }
                            }

                            // 没检测到预览的情况
                            await sleep(1000);
                            console.warn('[TR_MSG_DEBUG] no preview detection, assuming sent');
                            return 'ok';
                        };
";
        }

    }
}
