/*
 * Translates chat message text for the current user, first trying stored chat history and a
 * per-user translation cache and only then calling the remote translation API, and writes new
 * results back to both stores. The single-message path strips HTML, runs language checks, looks up
 * history and then the cache, calls the API, and stores the result; the executeTag flag stops
 * later stages once an earlier one has produced a target text. The batch path runs the same stages
 * for each item, sends items it cannot settle locally to the batch endpoint in one request, and
 * saves all new rows at the end with one save per table. The API client, id builder and language
 * helper are created on first use and kept for the life of the instance. Each query or save opens
 * and disposes its own database context. Two clear methods delete the active user's cache or log
 * rows, either all of them or those older than a configured number of days.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZenraTix.Models.Api.Translate;
using ZenraTix.Models.Data;
using ZenraTix.Models.Data.Context;
using ZenraTix.Models.Data.Entity;
using Newtonsoft.Json;
using Microsoft.EntityFrameworkCore;
namespace ZenraTix.Models.Trans
{
    /// <summary>
    /// Holds no static state; everything shared between calls is the three lazily built helpers
    /// below, so one instance can serve many calls in a row.
    /// </summary>
    public class TransHelper
    {
        private TransApi? _api = null;
        /// <summary>
        /// Builds the client on the first call and returns that same instance on every later call.
        /// </summary>
        private TransApi getApi()
        {
            _api ??= new TransApi();
            return _api;
        }
        /// <summary>
        /// Supplies the chatlog_id and chatcache_id of every row inserted by the save methods.
        /// </summary>
        private DbUtil? _dbUtil = null;
        private DbUtil getDbUtil()
        {
            _dbUtil ??= new DbUtil();
            return _dbUtil;
        }
        /// <summary>
        /// validLang takes a language code and a text and returns a Hashtable; the code below reads
        /// its "result" entry as 1 for a match and 0 for a mismatch, and on 0 it also reads a
        /// "langcode" entry.
        /// </summary>
        private LangIdHelper? _langIdHelper = null;
        private LangIdHelper getLangIdHelper()
        {
            _langIdHelper ??= new LangIdHelper();
            return _langIdHelper;
        }
        private CurrLine? _currLine = null;
        public TransHelper()
        {

        }
        /// <summary>
        /// Returns the newest logged target text for this exact source text, scoped to user, chat,
        /// page and chat type, or an empty string when nothing matches; sourceText here is the
        /// original text with any markup still in it.
        /// </summary>
        private string getChatLogTarget(string userId, string chatId, string pageId, int chatType, string sourceText)
        {
            string result = string.Empty;
            using (ChatLogContext context = new ChatLogContext())
            {
                // When the same source was logged more than once, the row with the highest
                // chatlog_id wins; AsNoTracking is used because the row is only read.
                ChatLogEntity? entity = context.tbl_chatlog.AsNoTracking().Where(t => t.chatlog_uid == userId && t.chatlog_chatid == chatId && t.chatlog_pageid == pageId&& t.chatlog_type == chatType&& t.chatlog_source == sourceText).OrderByDescending(t => t.chatlog_id).FirstOrDefault();
                if (entity != null)
                {
                    result = entity.chatlog_target;
                }
                else
                {
                    // On a miss, text that contains an opening anchor tag is retried with every
                    // "<a ...>" tag and every "</a>" removed, so only the link text is compared.
                    if (sourceText.Contains("<a "))
                    {
                        string newSourceText = sourceText;
                        int inx = newSourceText.IndexOf("<a ");
                        while (inx >= 0)
                        {
                            // Each pass cuts from "<a " to the next ">"; an opening tag with no
                            // closing ">" ends the loop and leaves the rest of the text as it is.
                            // Example: "see <a href=x>site</a>" becomes "see site".
                            int closeInx = newSourceText.IndexOf(">", inx);
                            if (closeInx < 0)
                            {
                                break;
                            }
                            int delLength = closeInx - inx + 1;
                            string delText = newSourceText.Substring(inx, delLength);
                            // Replace drops every copy of this exact tag at once, and the search
                            // then restarts from the start because the earlier indices no longer
                            // hold.
                            newSourceText = newSourceText.Replace(delText, "");
                            inx = newSourceText.IndexOf("<a ");
                        }
                        newSourceText = newSourceText.Replace("</a>", "");
                        // Unlike the first lookup, this retry picks the newest row by
                        // chatlog_createtime.
                        entity = context.tbl_chatlog.AsNoTracking().Where(t => t.chatlog_uid == userId && t.chatlog_chatid == chatId && t.chatlog_pageid == pageId && t.chatlog_type == chatType && t.chatlog_source == newSourceText).OrderByDescending(t => t.chatlog_createtime).FirstOrDefault();
                        if (entity != null)
                        {
                            result = entity.chatlog_target;
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Inserts one log row with a fresh id and the local current time, and awaits the save so
        /// that a database error reaches the caller.
        /// </summary>
        private async Task saveChatLog(string userId, string chatId, string pageId, int chattype, string sourceText, string targetText)
        {
            using (ChatLogContext chatlogContext = new ChatLogContext())
            {
                ChatLogEntity? chatlogEntity = new ChatLogEntity();
                chatlogEntity.chatlog_id = getDbUtil().buildNewId();
                chatlogEntity.chatlog_uid = userId;
                chatlogEntity.chatlog_chatid = chatId;
                chatlogEntity.chatlog_pageid = pageId;
                chatlogEntity.chatlog_type = chattype;
                chatlogEntity.chatlog_source = sourceText;
                chatlogEntity.chatlog_target = targetText;
                chatlogEntity.chatlog_createtime = DateTime.Now;
                chatlogContext.Add(chatlogEntity);
                await chatlogContext.SaveChangesAsync().ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Adds every item to one context and commits them in a single SaveChangesAsync, so the
        /// whole list is written in one call; each row still gets its own id and timestamp.
        /// </summary>
        private async Task saveChatLogItems(List<ChatLogItemObj> chatLogItems)
        {
            using (ChatLogContext chatlogContext = new ChatLogContext())
            {
                foreach(var chatLogItem in chatLogItems)
                {
                    ChatLogEntity? chatlogEntity = new ChatLogEntity();
                    chatlogEntity.chatlog_id = getDbUtil().buildNewId();
                    chatlogEntity.chatlog_uid = chatLogItem.userId;
                    chatlogEntity.chatlog_chatid = chatLogItem.chatId;
                    chatlogEntity.chatlog_pageid = chatLogItem.pageId;
                    chatlogEntity.chatlog_type = chatLogItem.chattype;
                    chatlogEntity.chatlog_source = chatLogItem.sourceText;
                    chatlogEntity.chatlog_target = chatLogItem.targetText;
                    chatlogEntity.chatlog_createtime = DateTime.Now;
                    chatlogContext.Add(chatlogEntity);
                }
                await chatlogContext.SaveChangesAsync().ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Always inserts a new row; it does not look for an existing row with the same user,
        /// platform, languages and source text.
        /// </summary>
        private async Task saveChatCache(string userId, string platform, string sourceLang, string targetLang, string sourceText, string targetText)
        {
            using (ChatCacheContext chatcacheContext = new ChatCacheContext())
            {
                ChatCacheEntity? chatcacheEntity = new ChatCacheEntity();
                chatcacheEntity.chatcache_id = getDbUtil().buildNewId();
                chatcacheEntity.chatcache_uid = userId;
                chatcacheEntity.chatcache_platform = platform;
                chatcacheEntity.chatcache_sourcelang = sourceLang;
                chatcacheEntity.chatcache_targetlang = targetLang;
                chatcacheEntity.chatcache_source = sourceText;
                chatcacheEntity.chatcache_target = targetText;
                // The hit counter starts at 0; getCacheTarget raises it and refreshes
                // chatcache_updatetime on each hit, and clearChatCache uses that time for expiry.
                chatcacheEntity.chatcache_times = 0;
                chatcacheEntity.chatcache_updatetime = DateTime.Now;
                chatcacheContext.Add(chatcacheEntity);
                await chatcacheContext.SaveChangesAsync().ConfigureAwait(false);
            }
        }
        private async Task saveChatCacheItems(List<ChatCacheItemObj> chatCacheItems)
        {
            using (ChatCacheContext chatcacheContext = new ChatCacheContext())
            {
                foreach (ChatCacheItemObj chatCacheItem in chatCacheItems)
                {
                    ChatCacheEntity? chatcacheEntity = new ChatCacheEntity();
                    chatcacheEntity.chatcache_id = getDbUtil().buildNewId();
                    chatcacheEntity.chatcache_uid = chatCacheItem.userId;
                    chatcacheEntity.chatcache_platform = chatCacheItem.platform;
                    chatcacheEntity.chatcache_sourcelang = chatCacheItem.sourceLang;
                    chatcacheEntity.chatcache_targetlang = chatCacheItem.targetLang;
                    chatcacheEntity.chatcache_source = chatCacheItem.sourceText;
                    chatcacheEntity.chatcache_target = chatCacheItem.targetText;
                    chatcacheEntity.chatcache_times = 0;
                    chatcacheEntity.chatcache_updatetime = DateTime.Now;
                    chatcacheContext.Add(chatcacheEntity);
                }
                await chatcacheContext.SaveChangesAsync().ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Returns the cached target for this user, platform, target language and exact source
        /// text, or an empty string when no row matches.
        /// </summary>
        private string getCacheTarget(string userId, string platform, string sourceLang, string targetLang, string sourceText)
        {
            string result = string.Empty;
            using (ChatCacheContext context = new ChatCacheContext())
            {
                ChatCacheEntity? entity = context.tbl_chatcache
                    .AsNoTracking()
                    .Where(t => t.chatcache_uid == userId 
                    && t.chatcache_platform == platform 
                    && (t.chatcache_sourcelang == sourceLang || t.chatcache_sourcelang == "1000")
                    && t.chatcache_targetlang == targetLang
                    && t.chatcache_source == sourceText)
                    .FirstOrDefault();
                if (entity != null)
                {
                    result = entity.chatcache_target;
                    // The entity was read with AsNoTracking, so these assignments change nothing
                    // in the database; the set-based update below writes the new count and time.
                    // Example: a row with chatcache_times 3 is updated to 4.
                    int cacheTimes = entity.chatcache_times + 1;
                    entity.chatcache_times = cacheTimes;
                    entity.chatcache_updatetime = DateTime.Now;
                    long id = entity.chatcache_id;
                    // Updates only the row with the hit's id, writing the count computed above and
                    // a fresh update time, without loading the entity again.
                    context.tbl_chatcache
                        .Where(t => t.chatcache_id == id)
                        .ExecuteUpdateAsync(ss =>
                        {
                            ss.SetProperty(s => s.chatcache_times, cacheTimes)
                            .SetProperty(s => s.chatcache_updatetime, DateTime.Now);
                        });
                }
            }
            return result;
        }
        /// <summary>
        /// 返回翻译结果
        /// </summary>
        public async Task<string> getQuareTiaget(TransSourceInfo info)
        {
            // Drops Success and IsSameLanguage, so a remote error message comes back as an
            // ordinary string; callers that need to tell the cases apart use getQuareTiagetResult.
            QuareTiagetResult result = await getQuareTiagetResult(info).ConfigureAwait(false);
            return result.Text;
        }

        /// <summary>
        /// Runs the stages in a fixed order: HTML split, an early target-language check for message
        /// type 2, history lookup, cache lookup, source and target language checks, and the remote
        /// call. The first stage that yields a result clears executeTag, and later stages are
        /// skipped. Exceptions are not caught here; they pass to the caller after the finally block
        /// records them as "exception".
        /// </summary>
        public async Task<QuareTiagetResult> getQuareTiagetResult(TransSourceInfo info)
        {
            // Tracing is optional: Current may be null, and every use below is null-conditional.
            // Each Measure scope times its block until it is disposed.
            TranslationPerformanceTrace? performance = TranslationPerformanceTrace.Current;
            using IDisposable? helperTiming = performance?.Measure("helper-total");
            // Counts every validLang call made for this message; the finally block reports the
            // count.
            int languageDetectionCount = 0;
            string resultCategory = "empty";
            // Set only once processing has reached the success check, so the finally block can
            // tell a normal return from an exception.
            bool completed = false;
            try
            {
                string sourceText = info.sourceText;
                TransSourceHtmlSplitObj splitHtmlInfo;
                using (performance?.Measure("html-split"))
                {
                    // restoreText, the text without markup, is what gets language-checked and sent
                    // to the API; the original sourceText is the key for history and cache lookups
                    // and saves.
                    splitHtmlInfo = QiUtil.splitStringByHtml(sourceText);
                }
                string restoreText = splitHtmlInfo.sourceText;
                string targetText = string.Empty;
                // When nothing is left after the split, every stage is skipped, resultCategory
                // stays "empty", and the result is unsuccessful with an empty text.
                if (!string.IsNullOrEmpty(restoreText))
                {
                    bool executeTag = true;
                    int messageType = info.messagetype;
                    // chatType is the type used for the history lookup and the log write;
                    // messageType keeps the caller's value for the branches below.
                    int chatType = messageType;
                    if (messageType == 2)
                    {
                        //在本地如果发送的是群消息接收到的是单人消息，则需要当单人消息进行保存
                        chatType = 1;
                    }
                    int? result = null;
                    // True when one side is "1024" and the other is "1011", "1012" or "1013", in
                    // either direction; such pairs skip every language check before the remote
                    // call.
                    bool isSpecialMultimediaPair = (info.targetLang == "1024"
                        && (info.sourceLang == "1011" || info.sourceLang == "1012" || info.sourceLang == "1013"))
                        || (info.sourceLang == "1024" && (info.targetLang == "1011" || info.targetLang == "1012" || info.targetLang == "1013"));

                    // For message type 2 the target-language check runs before any lookup; its
                    // value is kept in result so the later check can reuse it instead of calling
                    // validLang again.
                    if (messageType == 2 && !isSpecialMultimediaPair)
                    {
                        using (performance?.Measure("language-detection"))
                        {
                            languageDetectionCount++;
                            // Any value that is not a boxed int becomes 2, which is neither a
                            // match nor a mismatch, so processing goes on.
                            result = getLangIdHelper().validLang(info.targetLang, restoreText)["result"] is int validLanguageResult
                                ? validLanguageResult : 2;//检查消息是否符合目标语言，如果符合则不做处理
                        }
                        // Text that already matches the target language returns "--" as its
                        // translation, without touching history, cache or the API.
                        if (result == 1)
                        {
                            targetText = "--";
                            executeTag = false;
                            resultCategory = "same-language";
                        }
                    }
                    // History is consulted only for types 0 and 1; every other type records
                    // "skipped" in the trace.
                    if (messageType == 0 || messageType == 1)
                    {
                        string historicalTarget;
                        using (performance?.Measure("history-query"))
                        {
                            historicalTarget = getChatLogTarget(info.userid, info.chatid, info.pageid,
                                chatType, sourceText);//在聊天记录中查询是否有相同原文的记录
                        }
                        performance?.AddInfo("history-cache", string.IsNullOrEmpty(historicalTarget) ? "miss" : "hit");
                        if (!String.IsNullOrEmpty(historicalTarget))
                        {
                            targetText = historicalTarget;
                            executeTag = false;
                            resultCategory = "history-hit";
                        }
                    }
                    else
                    {
                        performance?.AddInfo("history-cache", "skipped");
                    }
                    // The cache lookup uses the requested source and target language codes, not
                    // any detected one, and the same original sourceText key that saveChatCache
                    // stores.
                    if (executeTag)
                    {
                        string cachedTarget;
                        using (performance?.Measure("cache-query"))
                        {
                            cachedTarget = getCacheTarget(info.userid, info.platform, info.sourceLang, info.targetLang, sourceText);
                        }
                        performance?.AddInfo("translation-cache", string.IsNullOrEmpty(cachedTarget) ? "miss" : "hit");
                        if (!string.IsNullOrEmpty(cachedTarget))
                        {
                            targetText = cachedTarget;
                            executeTag = false;
                            resultCategory = "cache-hit";
                        }
                    }
                    // Blocks a translation when the text matches the target language but not the
                    // chosen source language. Example: target check 1 and source check 0 gives
                    // "--". When both checks return 1, translation goes ahead.
                    if(executeTag && !isSpecialMultimediaPair)
                    {
                        int targetValidResult;
                        using (performance?.Measure("language-detection"))
                        {
                            // A value here can only come from the message type 2 check, and it
                            // cannot be 1, because that case already cleared executeTag.
                            if (result.HasValue)
                            {
                                targetValidResult = result.Value;
                            }
                            else
                            {
                                languageDetectionCount++;
                                targetValidResult = Convert.ToInt32(getLangIdHelper().validLang(info.targetLang,
                                    restoreText)["result"]);//检查消息是否符合目标语言，如果符合则不做处理
                            }
                        }
                        int sourceValidResult;
                        using (performance?.Measure("language-detection"))
                        {
                            languageDetectionCount++;
                            // The entry is turned into a string and parsed, so a missing or
                            // non-numeric result throws and the whole call ends with an exception.
                            sourceValidResult = int.Parse(getLangIdHelper().validLang(info.sourceLang,
                                restoreText)["result"].ToString());//检查消息是否符合原语言
                        }
                        //翻译后的语言符合目标语言，并且用户选择的原始语言与翻译后的语言不相同，则翻译失败
                        if (targetValidResult == 1 && sourceValidResult != 1)
                        {
                            targetText = "--";
                            executeTag = false;
                            resultCategory = "same-language";
                        }
                    }
                    if (executeTag)
                    {
                        // A source code of "1000" flags detection at once. Any other code is
                        // checked with validLang: result 0 flags detection and takes the returned
                        // langcode if it is non-empty. Any other result keeps the user's code and
                        // flags no detection.
                        bool isDetectSource = false;
                        string resultSourceLang = info.sourceLang;
                        if (info.sourceLang == "1000")
                        {
                            isDetectSource = true;
                        }
                        else
                        {
                            Hashtable langResult;
                            using (performance?.Measure("language-detection"))
                            {
                                languageDetectionCount++;
                                langResult = getLangIdHelper().validLang(info.sourceLang, restoreText);
                            }
                            // The direct cast needs a boxed int in "result"; any other type throws
                            // InvalidCastException.
                            if ((int)langResult["result"] == 0)
                            {
                                isDetectSource = true;
                                string nowSourceLang = langResult["langcode"].ToString();
                                if (!string.IsNullOrEmpty(nowSourceLang))
                                {
                                    resultSourceLang = nowSourceLang;
                                }
                            }
                        }
                        TransClientRequest transRequestModel = new TransClientRequest();
                        transRequestModel.platform = info.platform;
                        transRequestModel.userId = info.userid;
                        transRequestModel.accountId = info.accountid;
                        // When detection is flagged, "GOO" and "TEN" send "1000" as the source
                        // code, while "DEE" and every other platform send resultSourceLang. That
                        // value is the detected langcode, or the user's code if validLang returned
                        // none.
                        if (isDetectSource)
                        {
                            switch (info.platform)
                            {
                                case "GOO":
                                case "TEN":
                                    transRequestModel.sourceLang = "1000";
                                    break;
                                case "DEE":
                                default:
                                    transRequestModel.sourceLang = resultSourceLang;
                                    break;
                            }
                        }
                        else
                        {
                            transRequestModel.sourceLang = info.sourceLang;
                        }
                        transRequestModel.targetLang = info.targetLang;
                        // Only the markup-free text is sent; when the input was HTML, the markup
                        // is put back after a successful reply.
                        transRequestModel.sourceTxt = restoreText;
                        //获取翻译结果
                        TransClientResponse transResult;
                        using (performance?.Measure("remote-total"))
                        {
                            transResult = await getApi().getTransAction(transRequestModel).ConfigureAwait(false);
                        }
                        performance?.AddInfo("remote-result", transResult.success ? "success" : "failure");
                        // On success the markup is restored first, so the stored log and cache
                        // rows and the returned text all carry the rebuilt HTML.
                        if (transResult.success)
                        {
                            resultCategory = "remote-success";
                            targetText = transResult.targetText;
                            //如果是html替换原字符
                            if (splitHtmlInfo.isHtml)
                            {
                                targetText = QiUtil.buildTargetString(targetText, splitHtmlInfo.htmlList);
                            }
                            using (performance?.Measure("storage-write"))
                            {
                                //插入单条记录时才保存到日志当中
                                if (info.messagetype != 2)
                                {
                                    await saveChatLog(info.userid, info.chatid, info.pageid,
                                        chatType, sourceText, targetText).ConfigureAwait(false);
                                }
                                // The cache is keyed by the user's requested source code even when
                                // detection chose another code, so the next getCacheTarget call
                                // with the same request finds this row.
                                await saveChatCache(info.userid, info.platform, info.sourceLang, info.targetLang,
                                    sourceText, targetText).ConfigureAwait(false);
                            }
                        }
                        else
                        {
                            // The API's message becomes the returned text; the "remote-error"
                            // category makes the result unsuccessful, and nothing is stored.
                            resultCategory = "remote-error";
                            targetText = transResult.message;
                        }
                    }
                }
                // Set before the outgoing-history write, so an exception in that write is reported
                // in the trace under the category already reached, not as "exception".
                completed = true;
                // Only history hits, cache hits, same-language results and remote successes can
                // succeed, and each needs non-blank text except same-language. Example: a remote
                // success with a whitespace-only target counts as unsuccessful; "empty" and
                // "remote-error" never succeed.
                bool success = (resultCategory == "history-hit"
                    || resultCategory == "cache-hit"
                    || resultCategory == "same-language"
                    || resultCategory == "remote-success")
                    && (!string.IsNullOrWhiteSpace(targetText) || resultCategory == "same-language");
                // For successful type 2 messages, writes a type 1 history row with the translation
                // as source and the original as target, so a later type 1 lookup of the translated
                // text returns the original. A same-language result stores the original with "--".
                if (success && info.messagetype == 2)
                {
                    using (performance?.Measure("outgoing-history-write"))
                    {
                        await saveChatLog(info.userid, info.chatid, info.pageid, 1,
                            resultCategory == "same-language" ? sourceText : targetText,
                            resultCategory == "same-language" ? "--" : sourceText).ConfigureAwait(false);
                    }
                }
                return new QuareTiagetResult
                {
                    Success = success,
                    Text = targetText,
                    IsSameLanguage = resultCategory == "same-language"
                };
            }
            finally
            {
                // Runs on every exit, including exceptions; the invariant culture keeps the count
                // formatting independent of the machine's locale.
                performance?.AddInfo("language-detection-count", languageDetectionCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
                performance?.AddInfo("helper-result", completed ? resultCategory : "exception");
            }
        }

        /// <summary>
        /// Processes each item with the same history, cache and language stages as the single path,
        /// using the batch-level languages. Items that need source detection are translated one by
        /// one at once; items whose source code checks out are sent together at the end. Returns
        /// the JSON of all results, in the order they were settled and not in input order; inx
        /// carries each item's position. Any exception, including a bad sendtype, discards partial
        /// work and unsaved rows and returns "[]".
        /// </summary>
        public async Task<string> getBatchQuareTiaget(TransBatchSourceInfo info)
        {
            try
            {
                //原文列表
                List<BatchTransMessageRequestItem> sourceItems = info.sourceItems;
                //目标语言文本列表
                List<BatchTransMessageResponseItem> batchTargetMsgList = new List<BatchTransMessageResponseItem>();
                //需要翻译的原文列表
                List<BatchTransMessageRequestItem> batchTransMsgList = new List<BatchTransMessageRequestItem>();
                List<ChatLogItemObj> chatLogItems = new List<ChatLogItemObj>();
                List<ChatCacheItemObj> chatCacheItems = new List<ChatCacheItemObj>();
                foreach (BatchTransMessageRequestItem item in sourceItems)
                {
                    string sourceText = item.sourceText;
                    TransSourceHtmlSplitObj splitHtmlInfo = QiUtil.splitStringByHtml(sourceText);
                    string restoreText = splitHtmlInfo.sourceText;
                    string targetText = string.Empty;
                    if (!string.IsNullOrEmpty(restoreText))
                    {
                        Boolean executeTag = true;
                        // sendtype arrives as a string; a non-numeric value throws, and the catch
                        // block below turns that into "[]".
                        int sendType = int.Parse(item.sendtype);
                        int chatType = sendType;
                        if (sendType == 2)
                        {
                            //在本地如果发送的是群消息接收到的是单人消息，则需要当单人消息进行保存
                            chatType = 1;
                        }
                        string sourceLang = info.sourceLang;
                        string targetLang = info.targetLang;
                        // A history hit adds an output item and stores nothing new; the lookup
                        // uses the original text, not the markup-free text.
                        if (sendType == 0 || sendType == 1)
                        {
                            string historicalTarget = getChatLogTarget(info.userid, info.chatid, info.pageid,
                            chatType, sourceText);//在聊天记录中查询是否有相同原文的记录
                            if (!string.IsNullOrEmpty(historicalTarget))
                            {
                                executeTag = false;
                                BatchTransMessageResponseItem newTargetMsg = new BatchTransMessageResponseItem();
                                newTargetMsg.inx = item.inx;
                                newTargetMsg.sourceText = sourceText;
                                newTargetMsg.targetText = historicalTarget;
                                batchTargetMsgList.Add(newTargetMsg);
                            }
                        }
                        if (executeTag)
                        {
                            string cachedTarget = getCacheTarget(info.userid, info.platform, sourceLang, targetLang, sourceText);
                            if (!string.IsNullOrEmpty(cachedTarget))
                            {
                                executeTag = false;
                                BatchTransMessageResponseItem newTargetMsg = new BatchTransMessageResponseItem();
                                newTargetMsg.inx = item.inx;
                                newTargetMsg.sourceText = sourceText;
                                newTargetMsg.targetText = cachedTarget;
                                batchTargetMsgList.Add(newTargetMsg);
                            }
                        }
                        if (executeTag)
                        {
                            // The nested checks let the language validation run unless targetLang
                            // is "1024" with sourceLang in this list, or sourceLang is "1024" with
                            // targetLang in it; only "1011" and "1012" are listed here.
                            List<string> specialMultimediaCodeList = new List<string>(2) { "1011", "1012" };
                            if (targetLang != "1024" || !specialMultimediaCodeList.Contains(sourceLang))
                            {
                                if (sourceLang != "1024" || !specialMultimediaCodeList.Contains(targetLang))
                                {
                                    // Both checks parse the "result" entry from its string form,
                                    // so a missing entry throws and sends the whole batch to the
                                    // catch block.
                                    int targetValidResult = int.Parse(getLangIdHelper().validLang(targetLang, restoreText)["result"].ToString());//翻译后的语言是否符合目标语言
                                    int sourceValidResult = int.Parse(getLangIdHelper().validLang(sourceLang, restoreText)["result"].ToString());//翻译后的语言是否符合原始语言
                                    // A same-language item is returned as "--" and is neither
                                    // logged nor cached.
                                    if (targetValidResult == 1 && sourceValidResult != 1)
                                    {
                                        //翻译后的语言符合目标语言，并且用户选择的原始语言与翻译后的语言不相同，则翻译失败
                                        targetText = "--";
                                        executeTag = false;
                                        BatchTransMessageResponseItem newTargetMsg = new BatchTransMessageResponseItem();
                                        newTargetMsg.inx = item.inx;
                                        newTargetMsg.sourceText = sourceText;
                                        newTargetMsg.targetText = targetText;
                                        batchTargetMsgList.Add(newTargetMsg);
                                    }
                                }
                            }
                        }
                        if (executeTag)
                        {
                            bool isDetectSource = false;
                            string resultSourceLang = sourceLang;
                            if (sourceLang == "1000")
                            {
                                isDetectSource = true;
                            }
                            else
                            {
                                Hashtable langResult = getLangIdHelper().validLang(sourceLang, restoreText);
                                if ((int)langResult["result"] == 0)
                                {
                                    isDetectSource = true;
                                    string nowSourceLang = langResult["langcode"].ToString();
                                    if (!string.IsNullOrEmpty(nowSourceLang))
                                    {
                                        resultSourceLang = nowSourceLang;
                                    }
                                }
                            }
                            // Items flagged for detection go to the single-item endpoint right
                            // away; all others are queued for one batch request. If a single-item
                            // call fails, that item is left out of the output with no error entry.
                            if (isDetectSource)
                            {
                                TransClientRequest transRequestModel = new TransClientRequest();
                                transRequestModel.platform = info.platform;
                                transRequestModel.userId = info.userid;
                                transRequestModel.accountId = info.accountid;
                                transRequestModel.sourceTxt = restoreText;
                                transRequestModel.targetLang = info.targetLang;
                                switch (info.platform)
                                {
                                    case "GOO":
                                    case "TEN":
                                        transRequestModel.sourceLang = "1000";
                                        break;
                                    case "DEE":
                                    default:
                                        transRequestModel.sourceLang = resultSourceLang;
                                        break;
                                }

                                TransClientResponse transResult = await getApi().getTransAction(transRequestModel).ConfigureAwait(false);
                                if (transResult.success)
                                {
                                    targetText = transResult.targetText;
                                    //如果是html替换原字符
                                    if (splitHtmlInfo.isHtml)
                                    {
                                        targetText = QiUtil.buildTargetString(targetText, splitHtmlInfo.htmlList);
                                    }
                                    BatchTransMessageResponseItem newTargetMsg = new BatchTransMessageResponseItem();
                                    newTargetMsg.inx = item.inx;
                                    newTargetMsg.sourceText = sourceText;
                                    newTargetMsg.targetText = targetText;
                                    batchTargetMsgList.Add(newTargetMsg);


                                    // Types 1 and 2 are logged reversed, with the translation as
                                    // source and the original as target; type 0 is logged original
                                    // to translation. Type 2 is stored as chat type 1.
                                    if (int.Parse(item.sendtype) >= 1)
                                    {
                                        chatLogItems.Add(new ChatLogItemObj
                                        {
                                            userId = info.userid,
                                            chatId = info.chatid,
                                            pageId = info.pageid,
                                            chattype = chatType,
                                            sourceText = targetText,
                                            targetText = sourceText
                                        });
                                    }
                                    else
                                    {
                                        chatLogItems.Add(new ChatLogItemObj
                                        {
                                            userId = info.userid,
                                            chatId = info.chatid,
                                            pageId = info.pageid,
                                            chattype = chatType,
                                            sourceText = sourceText,
                                            targetText = targetText
                                        });
                                    }
                                  
                                    // Cache rows always map the original text to the translation
                                    // under the batch-level language codes, matching what
                                    // getCacheTarget looks up.
                                    chatCacheItems.Add(new ChatCacheItemObj
                                    {
                                        userId = info.userid,
                                        platform = info.platform,
                                        sourceLang = sourceLang,
                                        targetLang = targetLang,
                                        sourceText = sourceText,
                                        targetText = targetText
                                    });
                                }
                            }
                            else
                            {
                                batchTransMsgList.Add(item);
                            }

                        }
                    }
                }

                // Queued items go out in one request with the user's source code, not a detected
                // one. On success every returned item is appended, logged as type 1 reversed and
                // cached forward, using the texts as the API returns them; markup is not rebuilt
                // here. On failure the queued items are missing from the output.
                if (batchTransMsgList.Count > 0)
                {
                    //请求标准翻译接口
                    TransClientBatchRequest transRequestModel = new TransClientBatchRequest();
                    transRequestModel.platform = info.platform;
                    transRequestModel.userId = info.userid;
                    transRequestModel.accountId = info.accountid;
                    transRequestModel.sourceLang = info.sourceLang;
                    transRequestModel.targetLang = info.targetLang;
                    transRequestModel.sourceTxtList = batchTransMsgList;
                    TransClientBatchResponse batchTransResult = await getApi().getBatchTransAction(transRequestModel).ConfigureAwait(false);
                    if (batchTransResult.success)
                    {
                        batchTargetMsgList.AddRange(batchTransResult.targetTextList);
                        foreach (BatchTransMessageResponseItem item in batchTransResult.targetTextList)
                        {
                            chatLogItems.Add(new ChatLogItemObj
                            {
                                userId = info.userid,
                                chatId = info.chatid,
                                pageId = info.pageid,
                                chattype = 1,
                                sourceText = item.targetText,
                                targetText = item.sourceText
                            });
                            chatCacheItems.Add(new ChatCacheItemObj
                            {
                                userId = info.userid,
                                platform = info.platform,
                                sourceLang = info.sourceLang,
                                targetLang = info.targetLang,
                                sourceText = item.sourceText,
                                targetText = item.targetText
                            });
                        }
                    }
                }
                // All writes wait until every item has been settled, so each table gets one save;
                // log rows are written before cache rows, and an error in either save returns
                // "[]".
                if (chatLogItems?.Count > 0)
                {
                    await saveChatLogItems(chatLogItems).ConfigureAwait(false);
                }
                if (chatCacheItems?.Count > 0)
                {
                    await saveChatCacheItems(chatCacheItems).ConfigureAwait(false);
                }
                // An empty result list serializes to "[]", the same string the error path returns.
                return JsonConvert.SerializeObject(batchTargetMsgList);
            }
            catch (Exception e)
            {
                QiLog.info("getBatchQuareTiaget is error!return []" + e.Message);
                return "[]";
            }
        }
        /// <summary>
        /// Does nothing when no user is active. With isAll, deletes every cache row of the active
        /// user; otherwise deletes rows whose last update is older than memberset_trcachedays.
        /// Example: with 7 days, rows not used or written within the last week are removed, while
        /// rows refreshed by cache hits stay.
        /// </summary>
        public void clearChatCache(bool isAll = false)
        {
            Curruser curruserObj = new Curruser();
            CurruserEntity? activeCurrUserEntity = curruserObj.getActiveCurrUser();
            if (activeCurrUserEntity != null)
            {
                string currUserId = activeCurrUserEntity.curruser_uid;
                using (ChatCacheContext context = new ChatCacheContext())
                {
                    if (isAll)
                    {
                        context.tbl_chatcache.Where(t => t.chatcache_uid == currUserId).ExecuteDelete();
                    }
                    else
                    {
                        MemberSet msObj = new MemberSet();
                        MemberSetEntity memberSetEntity = msObj.getMembersetInfo(currUserId);
                        int trcacheDays = memberSetEntity.memberset_trcachedays;
                        // ExecuteDelete runs as a single delete statement in the database without
                        // loading rows into the context.
                        context.tbl_chatcache.Where(t => t.chatcache_uid == currUserId && t.chatcache_updatetime < DateTime.Now.AddDays(-1 * trcacheDays)).ExecuteDelete();
                    }
                }
            }
        }
        /// <summary>
        /// Works the same way as clearChatCache but on the chat log, using memberset_cachedays and
        /// chatlog_createtime; log rows age from their creation time, which nothing here refreshes.
        /// </summary>
        public void clearChatLog(bool isAll = false)
        {
            Curruser curruserObj = new Curruser();
            CurruserEntity? activeCurrUserEntity = curruserObj.getActiveCurrUser();
            if (activeCurrUserEntity != null)
            {
                string currUserId = activeCurrUserEntity.curruser_uid;
                using (ChatLogContext context = new ChatLogContext())
                {
                    if (isAll)
                    {
                        context.tbl_chatlog.Where(t => t.chatlog_uid == currUserId).ExecuteDelete();
                    }
                    else
                    {
                        MemberSet msObj = new MemberSet();
                        MemberSetEntity memberSetEntity = msObj.getMembersetInfo(currUserId);
                        int cacheDays = memberSetEntity.memberset_cachedays;
                        // Example: with cachedays 30, the active user's log rows created more than
                        // 30 days ago are deleted in one statement.
                        context.tbl_chatlog.Where(t => t.chatlog_uid == currUserId && t.chatlog_createtime < DateTime.Now.AddDays(-1 * cacheDays)).ExecuteDelete();
                    }
                }
            }
        }
    }
}
