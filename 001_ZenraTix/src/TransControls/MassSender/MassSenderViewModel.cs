/*
 * Prepares chat tabs for mass sending and drives the page scripts that do the sending. Attachments
 * are pushed into a tab's page as Base64 chunks and rebuilt there as a File object. Send and
 * status-probe scripts are generated per platform, and they report progress through window
 * variables named after one result key. Contacts are scraped from page DOMs. Pause, retry of
 * failed contacts, overall progress and the shared log are handled here. Page scripts return plain
 * status strings such as 'ok' or 'error:...', and the C# side compares them exactly.
 */
using Avalonia.Input;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using Avalonia.Threading;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenraTix.ViewModels;
using ZenraTix.TransControls.Browser;

namespace ZenraTix.TransControls.MassSender;

public partial class MassSenderViewModel : ViewModelBase
{
    /// <summary>
    /// Returns true at once when the page already caches a file under the same token. Otherwise it
    /// runs the init, chunk and assemble scripts in that order, each through the UI dispatcher. It
    /// logs and returns false at the first step whose result is not exactly "ok", and also when any
    /// exception is thrown.
    /// </summary>
    private async Task<bool> EnsureAttachmentPreparedOnTabAsync(
        ChatWebView webView,
        string tabTitle,
        AttachmentPayload attachment)
    {
        const int chunkSize = 512 * 1024; // 512KB，平衡速度与稳定性
        // These values are spliced into single-quoted JavaScript literals, so they are escaped
        // first to keep quotes and newlines from breaking the script.
        var token = EscapeJsSingleQuoted(attachment.Token);
        var fileName = EscapeJsSingleQuoted(attachment.FileName);
        var mimeType = EscapeJsSingleQuoted(attachment.MimeType);
        var attachType = EscapeJsSingleQuoted(attachment.AttachmentType);

        try
        {
            // The cache counts only when both the token matches and a file object is present. A
            // page error is treated as needing preparation, not as a failure.
            var checkScript = $@"
                    (function() {{
                        try {{
                            if (window.__trMassAttachment && window.__trMassAttachment.token === '{token}'
                                && window.__trMassAttachment.file) {{
                                return 'ok';
                            }}
                            return 'need_prepare';
                        }} catch (e) {{
                            return 'need_prepare';
                        }}
                    }})();
                ";
            var checkResult = await Dispatcher.UIThread.InvokeAsync(async () =>
                await webView.RunJavaScriptAsync<string>(checkScript));
            if (checkResult == "ok")
            {
                return true;
            }

            // 1) 初始化 chunk 缓冲
            var initScript = @"
                    (function() {
                        try {
                            window.__trMassB64Chunks = [];
                            window.__trMassAttachment = null;
                            return 'ok';
                        } catch (e) {
                            return 'error:' + (e && e.message ? e.message : e);
                        }
                    })();
                ";
            // Init clears any old chunk buffer and drops the cached attachment. A transfer that
            // fails partway therefore leaves no stale file behind, and the next check will not
            // report it as ready.
            var initResult = await Dispatcher.UIThread.InvokeAsync(async () =>
                await webView.RunJavaScriptAsync<string>(initScript));
            if (initResult != "ok")
            {
                AppendLog($"[错误] {tabTitle}: 附件初始化阶段失败 {initResult ?? "unknown"}");
                return false;
            }

            // 2) 分片传输 Base64 数据到目标页
            var base64 = attachment.Base64Data;
            // Example: 1,200,000 Base64 characters with 524,288-character chunks gives ceil(2.29)
            // = 3 chunks, and the last one holds 151,424 characters. Empty data gives zero chunks,
            // and assembly then reports 'error:no_chunks'.
            var totalChunks = (int)Math.Ceiling(base64.Length / (double)chunkSize);
            for (int i = 0; i < totalChunks; i++)
            {
                var start = i * chunkSize;
                var len = Math.Min(chunkSize, base64.Length - start);
                var chunk = base64.Substring(start, len);

                var chunkScript = $@"
                        (function() {{
                            try {{
                                if (!window.__trMassB64Chunks) window.__trMassB64Chunks = [];
                                window.__trMassB64Chunks.push('{chunk}');
                                return 'ok';
                            }} catch (e) {{
                                return 'error:' + (e && e.message ? e.message : e);
                            }}
                        }})();
                    ";
                // Each chunk is a separate script round trip. The first failure stops the
                // transfer, and the log shows the 1-based chunk number out of the total.
                var chunkResult = await Dispatcher.UIThread.InvokeAsync(async () =>
                    await webView.RunJavaScriptAsync<string>(chunkScript));
                if (chunkResult != "ok")
                {
                    AppendLog($"[错误] {tabTitle}: 附件数据传输失败 chunk {i + 1}/{totalChunks}: {chunkResult ?? "unknown"}");
                    return false;
                }
            }

            // 3) 组装 File 对象并缓存
            var assembleScript = $@"
                    (function() {{
                        try {{
                            var chunks = window.__trMassB64Chunks;
                            if (!chunks || chunks.length === 0) return 'error:no_chunks';
                            var b64 = chunks.join('');
                            window.__trMassB64Chunks = null;

                            var raw = atob(b64);
                            var bytes = new Uint8Array(raw.length);
                            for (var i = 0; i < raw.length; i++) {{
                                bytes[i] = raw.charCodeAt(i);
                            }}

                            var file = new File([bytes], '{fileName}', {{
                                type: '{mimeType}',
                                lastModified: Date.now()
                            }});

                            window.__trMassAttachment = {{
                                token: '{token}',
                                type: '{attachType}',
                                file: file
                            }};
                            return 'ok';
                        }} catch (e) {{
                            return 'error:' + (e && e.message ? e.message : e);
                        }}
                    }})();
                ";
            // The assemble script joins the chunks and nulls the buffer to release it. atob
            // decodes the result to a binary string, charCodeAt turns each character into one
            // byte, and the bytes are wrapped in a File with the escaped name and MIME type. The
            // File is then cached together with the token and attachment type for the next check.
            var assembleResult = await Dispatcher.UIThread.InvokeAsync(async () =>
                    await webView.RunJavaScriptAsync<string>(assembleScript));
            if (assembleResult == "ok")
            {
                // The size uses integer division, so 1,500 bytes is logged as 1KB and anything
                // under 1,024 bytes as 0KB.
                AppendLog($"[信息] {tabTitle}: 附件已准备 ({totalChunks} chunks, {attachment.SizeBytes / 1024}KB)");
                return true;
            }

            AppendLog($"[错误] {tabTitle}: 附件组装失败 {assembleResult ?? "unknown"}");
            return false;
        }
        catch (Exception ex)
        {
            AppendLog($"[错误] {tabTitle}: 附件准备异常 {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Builds one async self-invoking script. It first marks window[resultVar] as 'running:init'
    /// with a stage and a timestamp, then declares the target and mode variables, and then appends
    /// the shared helpers, the platform functions and the platform's main flow. The name, ref and
    /// message arguments are inserted as they are, so callers pass them already escaped. A thrown
    /// error becomes 'error:exception:...' with stage 'final'.
    /// </summary>
    private string BuildSendScript(
        string resultVar,
        string escapedName,
        string escapedRef,
        string escapedMessage,
        string chatType,
        SendPayloadMode sendMode,
        bool isManualTarget,
        bool chatPreOpened = false)
    {
        var platformTag = GetScriptPlatformTag(chatType);
        // Example: FileWithText gives 'file_with_text'. In the page, that makes needAttachment
        // true, attachmentKind 'file', and both wantsText and wantsCaption true. Unknown modes
        // fall back to 'text_only'.
        var sendModeTag = sendMode switch
        {
            SendPayloadMode.ImageOnly => "image_only",
            SendPayloadMode.FileOnly => "file_only",
            SendPayloadMode.ImageWithText => "image_with_text",
            SendPayloadMode.FileWithText => "file_with_text",
            _ => "text_only"
        };

        // 各平台主流程;WA 走 V4 独立模块
        var mainFlow = platformTag switch
        {
            "telegram_a" or "telegram_k" => BuildTelegramMainFlowJs(resultVar),
            "instagram" => BuildInstagramMainFlowJs(resultVar),
            "messenger" => BuildMessengerMainFlowJs(resultVar),
            _ => throw new NotSupportedException("WhatsApp 群发通过独立 V4 模块执行。")
        };
        // The returned text starts the async function but does not wait for it. Progress is read
        // later from the same resultVar keys, which BuildScriptProbeScript reads.
        return
            $@"
                (async function() {{
                    window['{resultVar}'] = 'running:init';
                    window['{resultVar}_stage'] = 'init';
                    window['{resultVar}_ts'] = Date.now();
                    try {{
                        var targetName = '{escapedName}';
                        var targetRef = '{escapedRef}';
                        var messageText = '{escapedMessage}';
                        var platform = '{platformTag}';
                        var sendMode = '{sendModeTag}';
                        var isManualTarget = {(isManualTarget ? "true" : "false")};
                        var chatPreOpened = {(chatPreOpened ? "true" : "false")};
                        var needAttachment = sendMode !== 'text_only';
                        var attachmentKind = sendMode.indexOf('image') === 0 ? 'image'
                            : (sendMode.indexOf('file') === 0 ? 'file' : 'none');
                        var wantsText = sendMode === 'text_only'
                            || sendMode === 'image_with_text'
                            || sendMode === 'file_with_text';
                        var wantsCaption = sendMode === 'image_with_text'
                            || sendMode === 'file_with_text';
                        var nativeAckVar = '{resultVar}_nativeAck';
                        window[nativeAckVar] = '';
                        var nativeClickSeq = 0;
                        var __resultVarKey = '{resultVar}';
{BuildSharedJs()}{BuildPlatformFunctionsJs(platformTag)}{mainFlow}
                    }} catch (e) {{
                        window['{resultVar}'] = 'error:exception:' + (e && e.message ? e.message : e);
                        window['{resultVar}_stage'] = 'final';
                        window['{resultVar}_ts'] = Date.now();
                    }}
                }})();
            ";
	    }

    /// <summary>
    /// Facebook shares the messenger tag. Any other value, including null, maps to "whatsapp", and
    /// BuildSendScript then throws NotSupportedException for that tag.
    /// </summary>
    private static string GetScriptPlatformTag(string chatType) =>
        chatType switch
        {
            "telegram_a" => "telegram_a",
            "telegram_k" => "telegram_k",
            "messenger" => "messenger",
            "facebook" => "messenger",
            "instagram" => "instagram",
            _ => "whatsapp"
        };

    /// <summary>
    /// Returns every chat type that shares one send path. Either Telegram variant returns both
    /// variants, and messenger or facebook returns both of those. Any other value comes back alone
    /// in a one-element array.
    /// </summary>
    private static string[] GetPlatformAliases(string platform)
    {
        if (platform == "telegram_a" || platform == "telegram_k")
        {
            // Telegram 双端域名都走同一高级链路
            return new[] { "telegram_a", "telegram_k" };
        }

        if (platform == "messenger" || platform == "facebook")
        {
            // URL 用 facebook.com/messages，platform tag 用 'messenger'（与 telegram_a/k 同样格式）
            return new[] { "facebook", "messenger" };
        }

        return new[] { platform };
    }

    /// <summary>
    /// Returns a JSON snapshot of the result value, stage, host plus path, ready state, title and
    /// timestamp. An unset or falsy result gives null. If reading throws, a fixed object with stage
    /// 'probe_error' is returned instead.
    /// </summary>
    private static string BuildScriptProbeScript(string resultVar) =>
        $@"
                JSON.stringify((function() {{
                    try {{
                        var key = '{EscapeJsSingleQuoted(resultVar)}';
                        return {{
                            value: window[key] || null,
                            stage: window[key + '_stage'] || '',
                            url: (window.location.host || '') + (window.location.pathname || ''),
                            ready: document.readyState || '',
                            title: document.title || '',
                            ts: window[key + '_ts'] || 0
                        }};
                    }} catch (e) {{
                        return {{
                            value: null,
                            stage: 'probe_error',
                            url: 'probe_error',
                            ready: '',
                            title: '',
                            ts: 0
                        }};
                    }}
                }})());
            ";

    /// <summary>
    /// Backslashes are doubled first, so the backslashes added for quotes and newlines are not
    /// doubled again. CR is dropped and LF becomes the two characters \n. Example: it's followed by
    /// CRLF becomes it\'s\n. Null becomes an empty string.
    /// </summary>
    private static string EscapeJsSingleQuoted(string value) =>
        (value ?? string.Empty)
            .Replace("\\", "\\\\")
            .Replace("'", "\\'")
            .Replace("\r", "")
            .Replace("\n", "\\n");

    /// <summary>
    /// Parses colon-separated key=value pairs. Example: "req=a1:x=10:y=20" yields "a1", 10 and 20
    /// and returns true. Pairs with no '=', an empty key or an empty value are skipped. Keys ignore
    /// case, and a later duplicate overwrites an earlier one. A number that fails to parse becomes
    /// 0 and still passes. A missing req or a negative coordinate makes the result false.
    /// </summary>
    private static bool TryParseNativeClickRequest(string raw, out string reqId, out int x, out int y)
    {
        reqId = string.Empty;
        x = 0;
        y = 0;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var parts = raw.Split(':', StringSplitOptions.None);
        foreach (var part in parts)
        {
            var idx = part.IndexOf('=');
            if (idx <= 0 || idx >= part.Length - 1) continue;
            var key = part[..idx].Trim();
            var value = part[(idx + 1)..].Trim();
            if (key.Equals("req", StringComparison.OrdinalIgnoreCase))
            {
                reqId = value;
                continue;
            }
            if (key.Equals("x", StringComparison.OrdinalIgnoreCase))
            {
                int.TryParse(value, out x);
                continue;
            }
            if (key.Equals("y", StringComparison.OrdinalIgnoreCase))
            {
                int.TryParse(value, out y);
            }
        }

        return !string.IsNullOrWhiteSpace(reqId) && x >= 0 && y >= 0;
    }

    /// <summary>
    /// Builds the key as type|name. Example: Name " Alice " with no type gives "contact|alice". The
    /// id is used only when the name is blank, so two contacts with the same name and type share a
    /// key even when their ids differ. The type keeps its case.
    /// </summary>
    private static string BuildContactIdentityKey(ContactOption option)
    {
        var type = string.IsNullOrWhiteSpace(option.ContactType) ? "contact" : option.ContactType.Trim();
        var name = (option.Name ?? string.Empty).Trim();
        var id = (option.Id ?? string.Empty).Trim();
        var key = name.ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(key))
        {
            key = id.ToLowerInvariant();
        }

        return $"{type}|{key}";
    }

    /// <summary>
    /// Applies a Fisher–Yates shuffle to a copy, so the caller's list is left unchanged. Each
    /// position i swaps with a random index in 0..i. Lists with zero or one item come back as an
    /// unchanged copy.
    /// </summary>
    private static List<ContactOption> OrderContactsForTabSend(List<ContactOption> contacts)
    {
        var shuffled = contacts.ToList();
        for (int i = shuffled.Count - 1; i > 0; i--)
        {
            int swapIndex = Random.Shared.Next(i + 1);
            if (i != swapIndex)
            {
                (shuffled[i], shuffled[swapIndex]) = (shuffled[swapIndex], shuffled[i]);
            }
        }

        return shuffled;
    }

    /// <summary>
    /// Counts both sent and failed as processed. Example: tabs at (3 sent, 1 failed, 10 total) and
    /// (2, 0, 5) show 6/15, with 5 successes and 1 failure.
    /// </summary>
    private void UpdateOverallProgress()
    {
        var totalSent = TabStatusList.Sum(s => s.Sent);
        var totalFailed = TabStatusList.Sum(s => s.Failed);
        var totalAll = TabStatusList.Sum(s => s.Total);
        OverallProgress = $"总进度: {totalSent + totalFailed}/{totalAll}";
        OverallStats = $"成功: {totalSent}  失败: {totalFailed}";
    }

    /// <summary>
    /// Does nothing once a pause-exit or abort is pending. When nothing is running, it only
    /// requests that all tabs stop. While running, it toggles _isPaused and copies the new state to
    /// the current record, the running tabs and the button text.
    /// </summary>
    [RelayCommand]
    private void PauseSend()
    {
        if (_pauseExitRequested || _abortRequested)
        {
            return;
        }

        if (!IsRunning)
        {
            _pauseExitRequested = true;
            PauseAllRequested?.Invoke();
            return;
        }

        _isPaused = !_isPaused;
        PauseButtonText = _isPaused ? "继续" : "暂停";

        AppendLog(_isPaused ? "[暂停] 已暂停发送" : "[继续] 已恢复发送");

        // 实时更新运行中记录
        lock (_recordSync)
        {
            if (_currentRecord != null)
            {
                _currentRecord.IsPaused = _isPaused;
                _currentRecord.Status = _isPaused ? "已暂停" : "执行中";
            }
        }

        if (_currentRecord != null)
        {
            MassSendRecordManager.UpdateRecord(_currentRecord);
            TaskRecordUpdated?.Invoke(_currentRecord);
        }

        // 更新 Tab 状态显示
        foreach (var tabStatus in TabStatusList.Where(s => s.IsRunning))
        {
            tabStatus.IsPaused = _isPaused;
            tabStatus.StatusText = _isPaused ? "已暂停" : "发送中...";
        }

        // Pausing also sets _pauseExitRequested. Later calls therefore return at the first check
        // until something else clears that flag.
        if (_isPaused)
        {
            _pauseExitRequested = true;
            _terminationStatus = "已暂停";
            PauseAllRequested?.Invoke();
        }
    }

    /// <summary>
    /// With no current record, this falls back to the first record that LoadAllRecords returns. It
    /// then replaces both lists with that record's failed contacts, all unselected, so nothing is
    /// sent until the user selects and starts again.
    /// </summary>
    [RelayCommand]
    private void RetryFailed()
    {
        if (_currentRecord == null)
        {
            var records = MassSendRecordManager.LoadAllRecords();
            if (records.Count == 0)
            {
                AppendLog("[提示] 没有发送记录");
                return;
            }
            _currentRecord = records[0];
        }

        var failedContacts = MassSendRecordManager.GetFailedContacts(_currentRecord);
        if (failedContacts.Count == 0)
        {
            AppendLog("[提示] 没有失败的联系人需要重发");
            return;
        }

        ContactItems.Clear();
        GroupItems.Clear();
        foreach (var info in failedContacts)
        {
            var option = new ContactOption
            {
                Name = info.Name,
                Id = info.Id,
                TabId = info.TabId,
                TabTitle = info.TabTitle,
                ContactType = string.IsNullOrWhiteSpace(info.ContactType) ? "contact" : info.ContactType,
                IsManualInput = info.IsManualInput,
                IsSelected = false
            };

            // Only the type "group", in any case, goes to the group list. Blank types were already
            // set to "contact" above.
            if (string.Equals(option.ContactType, "group", StringComparison.OrdinalIgnoreCase))
            {
                GroupItems.Add(option);
            }
            else
            {
                ContactItems.Add(option);
            }
        }

        UpdateContactSummary();
        AppendLog($"[重发] 已加载 {failedContacts.Count} 个失败联系人，点击「开始群发」重新发送");
    }

    public Action? LogScrollToEndAction { get; set; }

    /// <summary>
    /// The timestamp is taken on the calling thread. The append itself is posted to the UI thread,
    /// so appends from concurrent senders run one at a time there.
    /// </summary>
    private void AppendLog(string message)
    {
        // ⚠️ 防止并发写入导致日志文本意外丢失
        var timestamp = DateTime.Now.ToString("HH:mm:ss");
        var line = $"[{timestamp}] {message}";

        Dispatcher.UIThread.Post(() =>
        {
            HasLog = true;
            LogText = LogText + line + "\n";
            // 防止日志过长
            if (LogText.Length > 10000)
            {
                var trimmed = LogText.Substring(LogText.Length - 5000);
                var firstNewline = trimmed.IndexOf('\n');
                if (firstNewline >= 0 && firstNewline < trimmed.Length - 1)
                    trimmed = trimmed.Substring(firstNewline + 1);
                LogText = trimmed;
            }
            LogScrollToEndAction?.Invoke();
        });
	}

    /// <summary>
    /// WhatsApp throws InvalidOperationException and any unlisted type throws
    /// NotSupportedException, so only Telegram, Messenger, Facebook and Instagram produce a script.
    /// </summary>
    private string GetFetchContactsScriptByPlatform(string chatType)
    {
        return chatType switch
        {
            "whatsapp" => throw new InvalidOperationException("WhatsApp 联系人通过独立 V4 模块读取。"),
            "telegram_a" => BuildTelegramFetchContactsScript(chatType),
            "telegram_k" => BuildTelegramFetchContactsScript(chatType),
            "messenger" => BuildMessengerFetchContactsScript(),
            "facebook" => BuildMessengerFetchContactsScript(),
            "instagram" => BuildInstagramFetchContactsScript(),
            _ => throw new NotSupportedException($"不支持的群发平台: {chatType}")
        };
    }

    /// <summary>
    /// The page script scans links to conversation paths, and the path prefix depends on whether
    /// the page is facebook.com/messages. It skips links under 20px tall and takes the first leaf
    /// span that is not noise as the name, such as skipping "12", "10:45 PM", "5 min" or text over
    /// 40 characters. Names are deduplicated regardless of case. A name with a comma or 、, or a
    /// link holding two or more images, counts as a group. The id is 'href:' plus the link. The cap
    /// of 200 counts contacts only, and groups are listed after contacts.
    /// </summary>
    private string BuildMessengerFetchContactsScript()
    {
        return @"
(function() {
    var contacts = [];
    var groups = [];
    var seen = new Set();

    var host = (window.location.hostname || '').toLowerCase();
    var path = (window.location.pathname || '').toLowerCase();
    var isFbMessages = host.indexOf('facebook.com') >= 0 && path.indexOf('/messages') >= 0;
    var prefix = isFbMessages ? '/messages/t/' : '/t/';
    var e2eePrefix = isFbMessages ? '/messages/e2ee/t/' : '/e2ee/t/';

    // 干扰词黑名单 (精确匹配)
    var noiseExact = new Set([
        '在线', 'online', 'active now', 'đang hoạt động',
        '草稿：', '草稿:', 'draft:', 'nháp:',
        '·', '•', '|',
        '已送达', '已读', '已发送', '已查看',
        'delivered', 'sent', 'read', 'seen',
        'sending externally.', 'sending externally',
        '你', 'you', '群组', 'group', 'groups',
        '全部', '未读', '群聊', '社群',
        'all', 'unread', 'chats', 'communities'
    ]);

    // 干扰词前缀 (startsWith 匹配)
    var noisePrefixes = ['你:', '你：', 'you:', 'bạn:', 'anda:', 'vous:'];

    var isNoise = function(txt) {
        if (!txt) return true;
        var low = txt.toLowerCase().trim();
        if (noiseExact.has(low)) return true;
        // 前缀匹配 (消息预览)
        for (var pi = 0; pi < noisePrefixes.length; pi++) {
            if (low.indexOf(noisePrefixes[pi]) === 0) return true;
        }
        // 纯数字 (未读计数)
        if (/^\d{1,3}$/.test(txt)) return true;
        // 时间戳
        if (/^\d{1,2}[:\.\uff1a]\d{2}(\s*(AM|PM))?$/i.test(txt)) return true;
        // 相对时间: 52分钟, 1周, 3天, 5 min 等
        if (/^\d+\s*(\u5206\u949f?|\u5c0f\u65f6|\u79d2|\u5929|\u5468|\u6708|\u5e74)/i.test(txt)) return true;
        if (/^\d+\s*(min|mins|minute|hour|hours|sec|day|days|week|weeks|month|year)/i.test(txt)) return true;
        if (/^(yesterday|today|just now|\u6628\u5929|\u4eca\u5929|\u521a\u521a)/i.test(txt)) return true;
        // 日期
        if (/^\d{1,2}\/\d{1,2}(\/\d{2,4})?$/.test(txt)) return true;
        if (/^[A-Z][a-z]{2}\s+\d{1,2}/.test(txt)) return true;
        // 含冒号且在消息预览格式中 (名字: 内容)
        if (txt.indexOf(':') > 0 && txt.indexOf(' ') > 0 && txt.length > 15) return true;
        // 40字以上大概率是消息预览
        if (txt.length > 40) return true;
        return false;
    };

    var anchors = document.querySelectorAll('a[href]');
    for (var i = 0; i < anchors.length && contacts.length < 200; i++) {
        var a = anchors[i];
        var href = a.getAttribute('href') || '';
        if (href.indexOf(prefix) < 0 && href.indexOf(e2eePrefix) < 0) continue;

        var rect = null;
        try { rect = a.getBoundingClientRect(); } catch(_) {}
        if (rect && rect.height < 20) continue;

        var name = '';

        // 从 span 中提取名称
        var spans = a.querySelectorAll('span');
        for (var si = 0; si < spans.length && si < 30; si++) {
            var sp = spans[si];
            var txt = (sp.textContent || '').trim();
            if (!txt || txt.length < 1 || txt.length > 80) continue;

            // 只取叶子 span (children=0) 来避免重复
            var childSpanCount = sp.querySelectorAll('span').length;
            if (childSpanCount > 0) continue;

            // 排除干扰词
            if (isNoise(txt)) continue;

            name = txt;
            break;
        }

        if (!name || name.length > 80 || seen.has(name.toLowerCase())) continue;
        seen.add(name.toLowerCase());

        // 提取聊天 ID
        var idMatch = href.match(/\/t\/(\d+)/);
        var chatId = idMatch ? idMatch[1] : href;

        // 群组判断: 中文顿号或英文逗号分隔的多人名
        var isGroup = !!(name && (name.indexOf('\u3001') >= 0 || name.indexOf(',') >= 0 || name.indexOf('、') >= 0));
        if (!isGroup) {
            var imgs = a.querySelectorAll('img');
            if (imgs.length >= 2) isGroup = true;
        }

        // 加入 href: 前缀，配合 SPA 路由秒切
        var targetId = href ? ('href:' + href) : ('name:' + name.toLowerCase());

        var item = { name: name, id: targetId, type: isGroup ? 'group' : 'contact' };
        if (isGroup) groups.push(item); else contacts.push(item);
    }

    return JSON.stringify(contacts.concat(groups));
})();";
    }

    /// <summary>
    /// The page script collects rows matching any of three selectors. Each name comes from the
    /// title attribute or the text. Rows are skipped when the name is empty, over 120 characters or
    /// already seen, ignoring case. A row counts as a group when it holds any element whose class
    /// contains "group". The id is data-id, or empty when that attribute is absent. Only contacts
    /// count toward the 200 cap, and groups are listed after contacts.
    /// </summary>
    private string BuildZaloFetchContactsScript()
    {
        return @"
(function() {
    var contacts = [];
    var groups = [];
    var seen = new Set();

    // Zalo chat list
    var rows = document.querySelectorAll('[id*=""conversation-list""] [class*=""conv-item""], [class*=""chat-list""] [class*=""item""], [data-id]');
    for (var i = 0; i < rows.length && contacts.length < 200; i++) {
        var row = rows[i];
        var name = '';
        var nameEl = row.querySelector('[class*=""truncate""], [class*=""name""], span[title]');
        if (nameEl) name = (nameEl.getAttribute('title') || nameEl.textContent || '').trim();
        if (!name || name.length > 120 || seen.has(name.toLowerCase())) continue;
        seen.add(name.toLowerCase());

        var dataId = row.getAttribute('data-id') || '';
        var isGroup = !!(row.querySelector('[class*=""group-icon""]') || row.querySelector('[class*=""group""]'));
        var item = { name: name, id: dataId, type: isGroup ? 'group' : 'contact' };
        if (isGroup) groups.push(item); else contacts.push(item);
    }

    return JSON.stringify(contacts.concat(groups));
})();";
    }

}
