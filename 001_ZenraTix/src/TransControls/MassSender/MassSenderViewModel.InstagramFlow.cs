/*
 * Builds JavaScript source text for an Instagram web page: one script opens a chat and sends a
 * message to it, the other lists inbox conversations. The send flow is only a body fragment. It
 * uses `await`, `return` and names it does not define (sleep, openChatByRef, sendAttachment,
 * sendMode, messageText and others), so its text must be placed inside an async function where
 * those exist. It reports progress only through window properties named from resultVar. The
 * contacts script is a self-contained immediately invoked function that returns a JSON string.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading;

namespace ZenraTix.TransControls.MassSender;

public partial class MassSenderViewModel : ViewModels.ViewModelBase
{
    /// <summary>
    /// Returns the send-flow fragment. resultVar is pasted unescaped into single-quoted JavaScript
    /// keys, so it must not contain a quote or a backslash. The flow writes three properties:
    /// window[resultVar] holds the status, and the _stage and _ts suffixes hold the step name and a
    /// millisecond timestamp. The status is 'running:open', 'running:attach' or 'running:text'
    /// while in progress, and 'sent:&lt;sendMode&gt;' or 'error:…' at the end. Every exit sets the
    /// stage to 'final', which is the value a poller should wait for. In the interpolated verbatim
    /// string, doubled braces and doubled quotes become single ones in the emitted script.
    /// </summary>
    private string BuildInstagramMainFlowJs(string resultVar)
    {
        // Unless the chat is already open, a page showing a thread is first sent back to the
        // inbox, by clicking an inbox link or else by history.back. The script then polls up to 20
        // times every 300 ms, at most about 6 s, until the path no longer contains /direct/t/, and
        // settles for 800 ms more. Opening by stored reference is tried only for a non-manual
        // target. Search is the fallback. If both fail, the error string carries openFailReason,
        // the active chat name, the visible row count and the host plus path for diagnosis. A
        // fixed 3 s pause follows every successful open, including pre-opened chats.
        return $@"
                        // ====== Instagram 主流程 ======
                        window['{resultVar}'] = 'running:open';
                        window['{resultVar}_stage'] = 'open';
                        window['{resultVar}_ts'] = Date.now();

                        // ===== DOM 导航 =====
                        var opened = false;
                        if (!chatPreOpened) {{
                            // 先回到 inbox, 确保侧边栏完全展开 (避免 rows=1)
                            if (window.location.pathname.indexOf('/direct/t/') >= 0) {{
                                console.warn('[TR_IG_DEBUG] returning to inbox (SPA)');
                                // 方法1: 点击 inbox 链接 (SPA 导航, 不丢脚本)
                                var inboxLink = document.querySelector('a[href=""/direct/inbox/""]')
                                    || document.querySelector('a[href*=""/direct/inbox""]');
                                if (inboxLink) {{
                                    inboxLink.click();
                                    console.warn('[TR_IG_DEBUG] clicked inbox link');
                                }} else {{
                                    // 方法2: history.back
                                    window.history.back();
                                    console.warn('[TR_IG_DEBUG] used history.back');
                                }}
                                // 等待 SPA 路由完成
                                for (var wi = 0; wi < 20; wi++) {{
                                    await sleep(300);
                                    if (window.location.pathname.indexOf('/direct/t/') < 0) break;
                                }}
                                await sleep(800);
                                console.warn('[TR_IG_DEBUG] now at: ' + window.location.pathname);
                            }}
                            if (targetRef && !isManualTarget) {{
                                opened = await openChatByRef(targetRef, targetName);
                            }}
                            if (!opened) {{
                                opened = await openChatBySearch(targetName, false);
                            }}
                        }} else {{
                            opened = true;
                        }}

                        if (!opened) {{
                            var igRows = findInstagramChatRows();
                            window['{resultVar}'] = 'error:not_found:' + openFailReason
                                + ':platform=instagram'
                                + ':chat=' + shortName(getInstagramActiveChatName())
                                + ':rows=' + igRows.length
                                + ':url=' + shortName((window.location.host || '') + (window.location.pathname || ''));
                            window['{resultVar}_stage'] = 'final';
                            window['{resultVar}_ts'] = Date.now();
                            return;
                        }}

                        // ==========================================================
                        // ↓↓↓ 在选中人之后，强制等待 3000 毫秒（即3秒）↓↓↓
                        // ==========================================================
                        await sleep(3000); 

                        // ===== 导航成功后, 纯文本用 API 发送 (从URL提取正确thread_id) =====
                        if (sendMode === 'text_only' && messageText && messageText.trim()) {{
                            var curUrl = window.location.href || '';
                            var urlMatch = curUrl.match(/\/direct\/t\/(\d+)/);
                            if (urlMatch && urlMatch[1]) {{
                                var apiTid = urlMatch[1];
                                console.warn('[TR_IG_DEBUG] API send from URL, tid=' + apiTid);
                                try {{
                                    var csrfToken = '';
                                    var ck = document.cookie.split(';');
                                    for (var ci = 0; ci < ck.length; ci++) {{
                                        var c = ck[ci].trim();
                                        if (c.indexOf('csrftoken=') === 0) {{ csrfToken = c.substring('csrftoken='.length); break; }}
                                    }}
                                    if (csrfToken) {{
                                        var sXhr = new XMLHttpRequest();
                                        sXhr.open('POST', '/api/v1/direct_v2/threads/' + apiTid + '/items/', false);
                                        sXhr.setRequestHeader('X-CSRFToken', csrfToken);
                                        sXhr.setRequestHeader('X-IG-App-ID', 'YOUR_INSTAGRAM_APP_ID');
                                        sXhr.setRequestHeader('X-Requested-With', 'XMLHttpRequest');
                                        sXhr.setRequestHeader('Content-Type', 'application/x-www-form-urlencoded');
                                        sXhr.send('item_type=text&text=' + encodeURIComponent(messageText));
                                        console.warn('[TR_IG_DEBUG] API status=' + sXhr.status);
                                        if (sXhr.status === 200) {{
                                            console.warn('[TR_IG_DEBUG] API send SUCCESS');
                                            window['{resultVar}'] = 'sent:' + sendMode;
                                            window['{resultVar}_stage'] = 'final';
                                            window['{resultVar}_ts'] = Date.now();
                                            return;
                                        }}
                                        console.warn('[TR_IG_DEBUG] API failed http' + sXhr.status + ', DOM fallback');
                                    }}
                                }} catch(ae) {{ console.warn('[TR_IG_DEBUG] API err: ' + ae.message); }}
                            }}
                        }}

                        // ===== DOM 发送 (附件模式, 或API失败兜底) =====
                        // 等待编辑器就绪
                        await sleep(300);
                        var igEditor = await ensureInstagramEditor();
                        if (!igEditor) {{
                            window['{resultVar}'] = 'error:editor_not_found:instagram';
                            window['{resultVar}_stage'] = 'final';
                            window['{resultVar}_ts'] = Date.now();
                            return;
                        }}

                        // 发送附件
                        window['{resultVar}'] = 'running:attach';
                        window['{resultVar}_stage'] = 'attach';
                        window['{resultVar}_ts'] = Date.now();
                        window.__trCaptionTypedOk = false;
                        var captionForAttach = (sendMode === 'image_with_text' || sendMode === 'file_with_text') ? messageText : '';
                        var attachmentStatus = await sendAttachment(captionForAttach);
                        if (attachmentStatus !== 'ok') {{
                            window['{resultVar}'] = 'error:attach_' + attachmentStatus;
                            window['{resultVar}_stage'] = 'final';
                            window['{resultVar}_ts'] = Date.now();
                            return;
                        }}

                        // 发送文本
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

    /// <summary>
    /// Returns a script whose value is a JSON array of objects with name, id and type. The id is a
    /// '/direct/t/&lt;thread id&gt;/' path when one is known. Otherwise it is 'name:' plus the
    /// lowercased name. The type is 'group' or 'contact'. The inbox API is tried first with a
    /// synchronous GET for 20 threads. Each thread's name is its title, or else the first user's
    /// full name or username. A thread counts as a group if it is flagged as one or has more than
    /// one user. Names are de-duplicated case-insensitively. If the API yields at least one entry,
    /// those entries are returned and the DOM scan never runs.
    /// </summary>
    private string BuildInstagramFetchContactsScript()
    {
        // Text-only sends first try a direct HTTP call. The thread id is taken from the digits
        // after /direct/t/ in the current URL, and the csrftoken cookie is read. A synchronous
        // POST then sends item_type=text. Only status 200 finishes the flow as sent. A missing id
        // or token, a non-200 reply or an exception falls through to the DOM path below. Example:
        // for sendMode 'image_with_text', the caption is messageText. If sendAttachment sets
        // __trCaptionTypedOk, no separate text is sent. Otherwise sendText runs, provided
        // wantsText holds and the text is not blank. sendAttachment runs for every mode that
        // reaches this path, and anything but 'ok' ends the flow.
        return @"
                    (function() {
                        var results = [];
                        var seen = new Set();

                        // ===== API 获取联系人 (提取精准 Thread ID) =====
                        try {
                            var csrfToken = '';
                            var cookies = document.cookie.split(';');
                            for (var i = 0; i < cookies.length; i++) {
                                var c = cookies[i].trim();
                                if (c.indexOf('csrftoken=') === 0) { csrfToken = c.substring('csrftoken='.length); break; }
                            }
                            if (csrfToken) {
                                var xhr = new XMLHttpRequest();
                                xhr.open('GET', '/api/v1/direct_v2/inbox/?limit=20&thread_message_limit=0', false);
                                xhr.setRequestHeader('X-CSRFToken', csrfToken);
                                xhr.setRequestHeader('X-IG-App-ID', 'YOUR_INSTAGRAM_APP_ID');
                                xhr.setRequestHeader('X-Requested-With', 'XMLHttpRequest');
                                xhr.send();
                                if (xhr.status === 200) {
                                    var data = JSON.parse(xhr.responseText);
                                    var threads = (data.inbox && data.inbox.threads) || [];

                                    for (var t = 0; t < threads.length && results.length < 200; t++) {
                                        var thread = threads[t];
                                        var name = '';
                                        var isGroup = !!thread.is_group;
                                        if (thread.thread_title) name = thread.thread_title;
                                        if (!name && thread.users && thread.users.length > 0) {
                                            name = thread.users[0].full_name || thread.users[0].username || '';
                                        }
                                        if (!isGroup && thread.users && thread.users.length > 1) isGroup = true;
                                        if (!name) continue;
                                        var lk = name.toLowerCase();
                                        if (seen.has(lk)) continue;
                                        seen.add(lk);

                                        // 核心黑科技：获取内部 Thread ID，构造直达链接
                                        var tid = thread.thread_v2_id || thread.thread_id || '';
                                        var href = tid ? ('/direct/t/' + tid + '/') : '';
                                        
                                        results.push({ name: name, id: href || ('name:' + lk), type: isGroup ? 'group' : 'contact' });
                                    }
                                    if (results.length > 0) {
                                        return JSON.stringify(results);
                                    }
                                }
                            }
                        } catch(e) { console.warn('[TR_IG_CONTACTS] API err: ' + e.message); }

                        // ===== DOM 扫描兜底 =====
                        var pageW = window.innerWidth || document.documentElement.clientWidth || 1000;
                        var sidebarMaxX = pageW * 0.55;
                        var allImgs = document.querySelectorAll('img');
                        var avatars = [];
                        for (var ii = 0; ii < allImgs.length; ii++) {
                            var img = allImgs[ii];
                            var imgR = img.getBoundingClientRect();
                            if (imgR.width < 14 || imgR.width > 75) continue;
                            if (imgR.height < 14 || imgR.height > 75) continue;
                            if (imgR.left > sidebarMaxX) continue;
                            if (img.closest('div[role=dialog]')) continue;
                            if (imgR.top < 80) continue;
                            avatars.push(img);
                        }
                        var processedRows = new Set();
                        for (var ai = 0; ai < avatars.length && results.length < 200; ai++) {
                            var row = avatars[ai];
                            var bestRow = null;
                            for (var up = 0; up < 15; up++) {
                                row = row.parentElement;
                                if (!row || row === document.body) break;
                                var rowR = row.getBoundingClientRect();
                                if (rowR.width < 200) continue;
                                if (rowR.height >= 50 && rowR.height <= 130) { bestRow = row; break; }
                                if (rowR.height > 500) break;
                            }
                            if (!bestRow || processedRows.has(bestRow)) continue;
                            processedRows.add(bestRow);
                            
                            var name = '';
                            var spans = bestRow.querySelectorAll('span');
                            for (var si = 0; si < spans.length; si++) {
                                var txt = (spans[si].textContent || '').trim();
                                if (!txt || txt.length > 120) continue;
                                if (/^\d+\s*(分钟|小时|天|周|月|年|min|hour|day|week|ago|秒)/i.test(txt)) continue;
                                if (/^\d+[smhdwy]$/i.test(txt)) continue;
                                if (txt.indexOf('·') >= 0 && txt.length < 10) continue;
                                if (/^(你|You|你们?)[:：]/i.test(txt)) continue;
                                var lower = txt.toLowerCase();
                                if (lower === 'primary' || lower === 'general' || lower === '消息' || lower === '陌生消息' || lower === '搜索') continue;
                                name = txt;
                                break;
                            }
                            if (!name || seen.has(name.toLowerCase())) continue;
                            seen.add(name.toLowerCase());
                            var href = '';
                            var anch = bestRow.querySelector('a[href*=""/direct/t/""]');
                            if (anch) href = anch.getAttribute('href') || '';
                            var rowImgs = bestRow.querySelectorAll('img');
                            var rowAvatarCount = 0;
                            for (var ri = 0; ri < rowImgs.length; ri++) {
                                var riR = rowImgs[ri].getBoundingClientRect();
                                if (riR.width >= 14 && riR.width <= 75) rowAvatarCount++;
                            }
                            results.push({ name: name, id: href || ('name:' + name.toLowerCase()), type: rowAvatarCount > 1 ? 'group' : 'contact' });
                        }
                        return JSON.stringify(results);
                    })();
                ";
    }
}
