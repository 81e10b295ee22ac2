/*
 * Manages a user's chat sets and the groups that hold them in a local database through Entity
 * Framework Core, scoping most queries to the active user's uid from Curruser. Each method opens
 * its own short-lived ChatsetContext or ChatgroupContext, so no tracked entity is shared between
 * calls and every save commits on its own. A new chat set gets an id from DbUtil and a per-user
 * running index one past the highest stored, and that index also feeds its default title.
 * saveChatSetBaseInfo and the two delete methods schedule a statistics refresh on success, and
 * countChatset groups the non-custom chat sets by type and reports the counts through ChatSetApi
 * behind a static one-at-a-time gate. Group listings first seed nine default groups for a user who
 * has none.
 */
using Avalonia.Controls;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZenraTix.Models.Api;
using ZenraTix.Models.Api.ChatSet;
using ZenraTix.Models.Comment;
using ZenraTix.Models.Data;
using ZenraTix.Models.Data.Context;
using ZenraTix.Models.ChatViewUtil;
using ZenraTix.Models.Data.Entity;
using ZenraTix.Models.Trans;

namespace ZenraTix.Models.ChatSet
{
    /// <summary>
    /// Holds no per-call state besides the two lazily kept helpers below; the statistics gate is
    /// static and is therefore shared by every instance of this class.
    /// </summary>
    internal class ChatSetHelper
    {
        /// <summary>
        /// Created on first use by getDbUtil and reused afterwards; it supplies the ids for every
        /// new chat set and group row written here.
        /// </summary>
        private DbUtil? _dbUtil;
        /// <summary>
        /// Source of the active user's uid, which nearly every query filters on. Only
        /// setArchiveSetting and countChatset read curruser_uid through the null-conditional
        /// operator; everywhere else a null active user throws, and where a catch surrounds the
        /// call that becomes a failure response.
        /// </summary>
        private Curruser _currUser = new Curruser();
        /// <summary>
        /// Semaphore with a single slot: countChatset waits on it before doing any work, so at most
        /// one statistics report runs at a time across all instances and later callers queue behind
        /// it.
        /// </summary>
        private static readonly SemaphoreSlim StatisticsGate = new(1, 1);
        public ChatSetHelper()
        {

        }
            
        /// <summary>
        /// Returns the shared Curruser, creating a new one only if the field has been set to null,
        /// since the field initializer already supplies one.
        /// </summary>
        private Curruser getCurrUser()
        {
            if (_currUser == null)
            {
                _currUser = new Curruser();
            }
            return _currUser;
        }

        /// <summary>
        /// Creates the DbUtil on the first request and returns the same instance on later calls.
        /// </summary>
        private DbUtil getDbUtil()
        {
            if (_dbUtil == null)
            {
                _dbUtil = new DbUtil();
            }
            return _dbUtil;

        }
        //验证账户标题是否有效
        public bool validChatsetTitle(string title, string chatsetId)
        {
            // Returns false when another chat set of the active user has the same title once both
            // sides are trimmed and lower-cased, so " Sales" and "sales" collide; any other title
            // returns true.
            bool success = true;
            string currId = getCurrUser().getActiveCurrUser().curruser_uid;
            // An empty chatsetId leaves the excluded id at 0, so a chat set being created is
            // compared with all of the user's rows; a non-empty id excludes that row, so re-saving
            // a chat set under its own title passes. A non-numeric id makes long.Parse throw, and
            // nothing in this method catches it.
            long currChatsetId = 0;
            if (!string.IsNullOrEmpty(chatsetId))
            {
                currChatsetId = long.Parse(chatsetId);
            }
            using (var context = new ChatsetContext())
            {
                // The trimming, case folding and the three filters are all part of one COUNT
                // query; AsNoTracking fits because the rows are only counted, never changed.
                int isExist = context.tbl_chatset.AsNoTracking().Count(t => 
                t.chatset_title.Trim().ToLower() == title.Trim().ToLower() 
                && t.chatset_uid == currId
                && t.chatset_id != currChatsetId);
                if (isExist > 0)
                {
                    success = false;
                }
            }
            return success;
        }

        /// <summary>
        /// Returns the highest chatset_inx among the user's chat sets, or 0 when there are none, so
        /// callers add 1 for the next index: with stored indexes 1, 2 and 5 the next is 6, and gaps
        /// left by deleted rows are not filled.
        /// </summary>
        private int getLastInx(string userId)
        {
            int inx = 0;
            using (var context = new ChatsetContext())
            {
                
                var info = context.tbl_chatset.AsNoTracking().Where(t => t.chatset_uid == userId)
                        .OrderByDescending(t => t.chatset_inx).FirstOrDefault();
                if (info!=null)
                {
                    inx = info.chatset_inx;
                }
                
            }
            return inx;
        }

        /// <summary>
        /// Creates AddNum chat sets in one group from a single add form; result is true with
        /// message "Success" only when the group check, the capacity check and every individual
        /// save all pass.
        /// </summary>
        public BoolResponse saveChatSetInfo(ChatSetAddObj addInfo)
        {
            try
            {
                var resp = new BoolResponse();
                string currId = getCurrUser().getActiveCurrUser().curruser_uid;
                long groupid = addInfo.GroupId;
                // AddNum drives both the capacity check and the loop count; if it is 0 or negative
                // the loop never runs and the response still reports success.
                int addnum = addInfo.AddNum;
                string chatType = addInfo.ChatType;
                bool isSuccess = true;
                string message = string.Empty;

                message = "Success";

                // getGroupInfo confirms the group exists and belongs to the active user; when it
                // does not, nothing is created and the group lookup's message is passed on
                // unchanged.
                var checkResp = getGroupInfo(groupid);
                if(checkResp.success)
                {
                    // Platform carries an account id; the matching platform code is looked up in
                    // PlatformHelper's cached list. If several entries share the id the last one
                    // wins, and no match leaves the code empty while the account id is still
                    // stored.
                    string accountid = addInfo.Platform;
                    string platform = string.Empty;
                    PlatformHelper plathelp = new PlatformHelper();
                    var accountlist = plathelp.getCachedPlatformList();
                    if (accountlist.Count > 0)
                    {
                        foreach (var item in accountlist)
                        {
                            if (item.accountid == accountid)
                            {
                                platform = item.platcode;
                            }
                        }
                    }

                    // The limit covers what the group already holds plus the whole batch. As an
                    // example, if MAX_CHAT_NUM were 10, a group holding 9 chat sets asked for 2
                    // more reaches 11 and is refused before any row is written.
                    int old_chatsetnum = getGroupChatsetNums(groupid);
                    int new_chatsetnum = old_chatsetnum + addnum;
                    if (new_chatsetnum > QiGlobal.MAX_CHAT_NUM)
                    {
                        isSuccess = false;
                        message = "超过每组最大数量，每组最多添加" + QiGlobal.MAX_CHAT_NUM.ToString() + "个应用";
                    }
                    else
                    {
                        // Each pass builds a fresh ChatSetBaseObj without assigning chatset_id,
                        // and saveChatSetBaseInfo inserts whenever that id is null or empty,
                        // assigning its own id, index and default title, so the batch yields
                        // AddNum separately numbered rows.
                        for (int i = 1; i <= addnum; i++)
                        {
                            var baseInfo = new ChatSetBaseObj();
                            baseInfo.chatset_uid = currId;
                            baseInfo.chatset_groupid = groupid;
                            baseInfo.chatset_type = chatType;
                            baseInfo.chatset_isopen = addInfo.IsOpenTrans;
                            baseInfo.chatset_isgrouptrans = addInfo.IsGroupTrans;
                            baseInfo.chatset_selflang = addInfo.SelfLang;
                            baseInfo.chatset_selfcolor = addInfo.SelfColor;
                            baseInfo.chatset_targetlang = addInfo.TargetLang;
                            baseInfo.chatset_targetcolor = addInfo.TargetColor;
                            baseInfo.chatset_accountid = accountid;
                            baseInfo.chatset_platform = platform;
                            // Proxy settings are copied only when proxy is enabled on the form;
                            // otherwise they stay at the ChatSetBaseObj defaults.
                            if (addInfo.IsProxy)
                            {
                                baseInfo.chatset_isproxy = addInfo.IsProxy;
                                baseInfo.chatset_proxytype = addInfo.ProxyType;
                                baseInfo.chatset_proxyhost = addInfo.ProxyHost;
                                baseInfo.chatset_proxyport = addInfo.ProxyPort;
                                baseInfo.chatset_proxyusername = addInfo.ProxyUsername;
                                baseInfo.chatset_proxypassword = addInfo.ProxyPassword;
                            }
                            // Each save commits in its own context, so a failure part-way stops
                            // the loop but keeps the chat sets already created, and the failing
                            // save's message becomes the response message.
                            var saveResp = saveChatSetBaseInfo(baseInfo);
                            if (!saveResp.success)
                            {
                                isSuccess = false;
                                message = saveResp.message;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    isSuccess = false;
                    message = checkResp.message;
                }
                resp.result = isSuccess;
                resp.message = message;
                return resp;
            }
            catch (Exception ex)
            {
                // Any exception here, including one from a missing active user or a failing
                // platform lookup, is logged and turned into a fixed localized failure message
                // rather than rethrown.
                QiLog.error(ex, "saveChatSetInfo error!");
                return new BoolResponse { result = false, message = "保存失败，请重试！如重复出现，可联系在线客服。" };
            }

        }

        /// <summary>
        /// Switches the archive translation flag of one chat set; ownership and chat type rules are
        /// applied in setArchiveSetting.
        /// </summary>
        public bool setArchiveTranslation(long chatId, string expectedUserId, bool enabled)
        {
            return setArchiveSetting(chatId, expectedUserId, enabled, true);
        }

        /// <summary>
        /// Switches the archive notification flag of one chat set through the same checks as
        /// setArchiveTranslation.
        /// </summary>
        public bool setArchiveNotification(long chatId, string expectedUserId, bool enabled)
        {
            return setArchiveSetting(chatId, expectedUserId, enabled, false);
        }

        /// <summary>
        /// Writes one of the two archive flags with a single bulk UPDATE: translation true targets
        /// chatset_archive_trans and false targets chatset_archive_notify. Returns true only when
        /// at least one row was affected.
        /// </summary>
        private bool setArchiveSetting(long chatId, string expectedUserId, bool enabled, bool translation)
        {
            string currId = getCurrUser().getActiveCurrUser()?.curruser_uid ?? string.Empty;
            // The caller must name the active user: an empty expectedUserId, no active user
            // (currId becomes empty) or a different uid returns false before the database is
            // opened.
            if (string.IsNullOrEmpty(expectedUserId) || currId != expectedUserId)
            {
                return false;
            }
            using (var context = new ChatsetContext())
            {
                // Only non-custom chat sets of the three listed types qualify; a custom web entry,
                // any other type or another user's row matches nothing, so the update affects 0
                // rows and the method returns false.
                var query = context.tbl_chatset.Where(t => t.chatset_id == chatId
                    && t.chatset_uid == expectedUserId
                    && !t.chatset_iscustom
                    && (t.chatset_type == "whatsapp" || t.chatset_type == "telegram_k" || t.chatset_type == "telegram_a"));
                // ExecuteUpdate sends the UPDATE straight to the database without loading or
                // tracking the entity and returns the number of rows the statement affected.
                int affected = translation
                    ? query.ExecuteUpdate(s => s.SetProperty(t => t.chatset_archive_trans, enabled))
                    : query.ExecuteUpdate(s => s.SetProperty(t => t.chatset_archive_notify, enabled));
                return affected > 0;
            }
        }

        /// <summary>
        /// Sets the group translation flag on the chat set with this primary key; the lookup uses
        /// the key alone, and a missing id is silently ignored.
        /// </summary>
        public void setGroupOpen(long chatId, bool isGroupOpen)
        {
            using (var context = new ChatsetContext())
            {
                var offer = context.tbl_chatset.Find(chatId);
                if (offer != null)
                {
                    offer.chatset_isgrouptrans = isGroupOpen;
                    // Find returns a tracked entity, and Update marks all its properties as
                    // modified, so SaveChanges writes the whole row rather than only the changed
                    // flag.
                    context.Update(offer);
                    context.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Same pattern as setGroupOpen for the comment flag: lookup by primary key, no-op when
        /// absent, whole-row save.
        /// </summary>
        public void setCommentOpen(long chatId, bool isComment)
        {
            using (var context = new ChatsetContext())
            {
                var offer = context.tbl_chatset.Find(chatId);
                if (offer != null)
                {
                    offer.chatset_iscomment = isComment;
                    context.Update(offer);
                    context.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Same pattern as setGroupOpen for the translation on/off flag, which getChatSetInfo and
        /// the list methods later read back as chatset_isopen.
        /// </summary>
        public void setTransOpen(long chatId, bool isOpen)
        {
            using (var context = new ChatsetContext())
            {
                var offer = context.tbl_chatset.Find(chatId);
                if (offer != null)
                {
                    offer.chatset_isopen = isOpen;
                    context.Update(offer);
                    context.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Stores an account id on one chat set; a null or empty accountId returns before the
        /// database is opened, and an unknown chat set id is ignored.
        /// </summary>
        public void setAccountId(long chatId, string accountId)
        {
            if (string.IsNullOrEmpty(accountId))
            {
                return;
            }
            using (var context = new ChatsetContext())
            {
                var offer = context.tbl_chatset.Find(chatId);
                if (offer != null)
                {
                    offer.chatset_accountid = accountId;
                    context.Update(offer);

                    // One retry for a locked database: when SaveChanges fails with SQLite result
                    // code 6 (SQLITE_LOCKED) the calling thread blocks for one second and saves
                    // again. Any other DbUpdateException, or a second failure, propagates to the
                    // caller.
                    try
                    {
                        context.SaveChanges();
                    }
                    catch (DbUpdateException ex) when (ex.InnerException is Microsoft.Data.Sqlite.SqliteException sqliteEx && sqliteEx.SqliteErrorCode == 6)
                    {
                        Console.WriteLine("Database is locked. Retrying...");
                        System.Threading.Thread.Sleep(1000);
                        context.SaveChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Inserts a chat set when chatset_id is null or empty and otherwise updates the active
        /// user's existing row. On success the response carries the id as a string; when nothing
        /// was written or the row was not found it reports "save fail!" with an empty id.
        /// </summary>
        public ChatSetSaveResponse saveChatSetBaseInfo(ChatSetBaseObj saveInfo)
        {
            try
            {
                var response = new ChatSetSaveResponse();
                // Both branches stamp the row with this uid, so an insert always belongs to the
                // active user and an update cannot move a row to another user.
                string currId = getCurrUser().getActiveCurrUser().curruser_uid;
                int isSuccess = 0;
                long chatsetId = 0;
                using (var context = new ChatsetContext())
                {
                    string chatSId = saveInfo.chatset_id;
                    string chatType = saveInfo.chatset_type;
                    if (string.IsNullOrEmpty(chatSId))
                    {
                        // The new row takes the next per-user index and a fresh DbUtil id.
                        // getLastInx and getDefaultTitle each read in their own context before
                        // this row exists, so the index used in the title matches chatset_inx.
                        int newInx = getLastInx(currId) + 1;
                        chatsetId = getDbUtil().buildNewId();
                        // The incoming title is not used on insert: the title comes from type and
                        // index, so an unknown type with index 12 becomes "CHAT_012". The archive
                        // flags are copied here but are not touched by the update branch below.
                        ChatsetEntity newEntity = new ChatsetEntity()
                        {
                            chatset_id = chatsetId,
                            chatset_groupid = saveInfo.chatset_groupid,
                            chatset_uid = currId,
                            chatset_title = getDefaultTitle(chatType, newInx),
                            chatset_type = chatType,
                            chatset_isgrouptrans = saveInfo.chatset_isgrouptrans,
                            chatset_isopen = saveInfo.chatset_isopen,
                            chatset_archive_trans = saveInfo.chatset_archive_trans,
                            chatset_archive_notify = saveInfo.chatset_archive_notify,
                            chatset_accountid = saveInfo.chatset_accountid,
                            chatset_platform = saveInfo.chatset_platform,
                            chatset_selflang = saveInfo.chatset_selflang,
                            chatset_selfcolor = saveInfo.chatset_selfcolor,
                            chatset_targetlang = saveInfo.chatset_targetlang,
                            chatset_targetcolor = saveInfo.chatset_targetcolor,
                            chatset_isproxy = saveInfo.chatset_isproxy,
                            chatset_proxytype = saveInfo.chatset_proxytype,
                            chatset_proxyhost = saveInfo.chatset_proxyhost,
                            chatset_proxyport = saveInfo.chatset_proxyport,
                            chatset_proxyusername = saveInfo.chatset_proxyusername,
                            chatset_proxypassword = saveInfo.chatset_proxypassword,
                            chatset_inx = newInx,
                            chatset_updatetime = DateTime.Now
                        };
                        context.Add(newEntity);
                        // SaveChanges returns the number of rows written; one inserted row gives
                        // 1, which marks success below.
                        isSuccess = context.SaveChanges();
                    }
                    else
                    {
                        // A non-numeric chatset_id throws here, and the outer catch returns the
                        // generic failure response.
                        chatsetId = long.Parse(saveInfo.chatset_id);
                        // Matching on both id and uid means a chat set of another user is treated
                        // as not found, leaving isSuccess at 0.
                        var infoEntity = context.tbl_chatset
                            .FirstOrDefault(t => t.chatset_id == chatsetId
                            && t.chatset_uid == currId
                            );
                        if (infoEntity != null)
                        {
                            // The previous title is kept before it is overwritten so a rename can
                            // be detected after the save commits.
                            string oldTitle = infoEntity.chatset_title;

                            // The update copies the listed fields from saveInfo, proxy fields
                            // included whatever chatset_isproxy says, and leaves the comment flag,
                            // both archive flags, the URL, the custom flag and the index as
                            // stored.
                            infoEntity.chatset_groupid = saveInfo.chatset_groupid;
                            infoEntity.chatset_uid = currId;
                            infoEntity.chatset_title = saveInfo.chatset_title;
                            infoEntity.chatset_type = saveInfo.chatset_type;
                            infoEntity.chatset_isgrouptrans = saveInfo.chatset_isgrouptrans;
                            infoEntity.chatset_isopen = saveInfo.chatset_isopen;
                            infoEntity.chatset_accountid = saveInfo.chatset_accountid;
                            infoEntity.chatset_platform = saveInfo.chatset_platform;
                            infoEntity.chatset_selflang = saveInfo.chatset_selflang;
                            infoEntity.chatset_selfcolor = saveInfo.chatset_selfcolor;
                            infoEntity.chatset_targetlang = saveInfo.chatset_targetlang;
                            infoEntity.chatset_targetcolor = saveInfo.chatset_targetcolor;
                            infoEntity.chatset_isproxy = saveInfo.chatset_isproxy;
                            infoEntity.chatset_proxytype = saveInfo.chatset_proxytype;
                            infoEntity.chatset_proxyhost = saveInfo.chatset_proxyhost;
                            infoEntity.chatset_proxyport = saveInfo.chatset_proxyport;
                            infoEntity.chatset_proxyusername = saveInfo.chatset_proxyusername;
                            infoEntity.chatset_proxypassword = saveInfo.chatset_proxypassword;
                            infoEntity.chatset_updatetime = DateTime.Now;

                            context.Update(infoEntity);
                            isSuccess = context.SaveChanges();
                            if (isSuccess > 0)
                            {
                                // A rename is propagated only after the save wrote a row:
                                // CommentHelper.updateChatsetName receives the chat set id, the
                                // user and the new title.
                                if (oldTitle != saveInfo.chatset_title)
                                {
                                    var commMg = new CommentHelper();
                                    commMg.updateChatsetName(chatsetId, currId, saveInfo.chatset_title);
                                }
                            }
                        }
                    }
                }
                if (isSuccess > 0)
                {
                    // A successful insert or update asks ChatsetTaskService to schedule a
                    // statistics refresh; a failed save schedules nothing.
                    ChatsetTaskService.ScheduleStatisticsRefresh();
                    response.success = true;
                    response.chatsetid = chatsetId.ToString();
                    response.message = "success!";
                }
                else
                {
                    response.success = false;
                    response.chatsetid = string.Empty;
                    response.message = "save fail!";
                }
                return response;
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "saveChatSetBaseInfo error!");
                return new ChatSetSaveResponse { success = false, message = "保存失败，请重试！如重复出现，可联系在线客服。" };
            }

        }

        /// <summary>
        /// Replaces only the proxy fields and the update time of one chat set, found by primary key
        /// alone. A missing row yields the retry message; an exception returns the exception's own
        /// message instead of the generic text used elsewhere.
        /// </summary>
        public ChatSetSaveResponse saveChatSetProxyInfo(ChatSetProxyObj saveInfo)
        {
            try
            {
                var response = new ChatSetSaveResponse();
                // The active user is still read first, so with no active user the method fails
                // through the catch before the row is looked up.
                string currId = getCurrUser().getActiveCurrUser().curruser_uid;
                int isSuccess = 0;
                long chatsetId = 0;
                using (var context = new ChatsetContext())
                {
                    string chatSId = saveInfo.chatset_id;
                    // long.Parse throws on an empty or non-numeric id, which lands in the catch
                    // and is reported with the exception message.
                    chatsetId = long.Parse(saveInfo.chatset_id);
                    var infoEntity = context.tbl_chatset
                        .Find(chatsetId);
                    if (infoEntity != null)
                    {
                        infoEntity.chatset_isproxy = saveInfo.chatset_isproxy;
                        infoEntity.chatset_proxytype = saveInfo.chatset_proxytype;
                        infoEntity.chatset_proxyhost = saveInfo.chatset_proxyhost;
                        infoEntity.chatset_proxyport = saveInfo.chatset_proxyport;
                        infoEntity.chatset_proxyusername = saveInfo.chatset_proxyusername;
                        infoEntity.chatset_proxypassword = saveInfo.chatset_proxypassword;
                        infoEntity.chatset_updatetime = DateTime.Now;

                        context.Update(infoEntity);
                        isSuccess = context.SaveChanges();
                    }
                }
                if (isSuccess > 0)
                {
                    response.success = true;
                    response.chatsetid = chatsetId.ToString();
                    response.message = "success!";
                }
                else
                {
                    response.success = false;
                    response.chatsetid = string.Empty;
                    response.message = "更新失败,请重试。";
                }
                return response;
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "saveChatSetProxyInfo error!");
                return new ChatSetSaveResponse { success = false, message = ex.Message };
            }

        }

        /// <summary>
        /// Same flow as saveChatSetProxyInfo, but for the title and the two language and color
        /// pairs; a title change here is not passed to CommentHelper and no statistics refresh is
        /// scheduled.
        /// </summary>
        public ChatSetSaveResponse saveChatSetLangInfo(ChatSetLangObj saveInfo)
        {
            try
            {
                var response = new ChatSetSaveResponse();
                string currId = getCurrUser().getActiveCurrUser().curruser_uid;
                int isSuccess = 0;
                long chatsetId = 0;
                using (var context = new ChatsetContext())
                {
                    string chatSId = saveInfo.chatset_id;
                    chatsetId = long.Parse(saveInfo.chatset_id);
                    var infoEntity = context.tbl_chatset
                        .Find(chatsetId);
                    if (infoEntity != null)
                    {
                        infoEntity.chatset_title = saveInfo.chatset_title;
                        infoEntity.chatset_selflang = saveInfo.chatset_selflang;
                        infoEntity.chatset_selfcolor = saveInfo.chatset_selfcolor;
                        infoEntity.chatset_targetlang = saveInfo.chatset_targetlang;
                        infoEntity.chatset_targetcolor = saveInfo.chatset_targetcolor;
                        infoEntity.chatset_updatetime = DateTime.Now;

                        context.Update(infoEntity);
                        isSuccess = context.SaveChanges();
                    }
                }
                if (isSuccess > 0)
                {
                    response.success = true;
                    response.chatsetid = chatsetId.ToString();
                    response.message = "success!";
                }
                else
                {
                    response.success = false;
                    response.chatsetid = string.Empty;
                    response.message = "更新失败,请重试。";
                }
                return response;
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "saveChatSetLangInfo error!");
                return new ChatSetSaveResponse { success = false, message = ex.Message };
            }

        }

        /// <summary>
        /// Adds a custom web chat set with a caller-supplied name and URL to a group. It has no
        /// chat type and proxy off, and it takes the next per-user index, so custom entries share
        /// one numbering with regular chat sets.
        /// </summary>
        public bool addChatWebInfo(string groupId, string chatName, string chatUrl)
        {
            try
            {
                bool success = false;
                string currId = getCurrUser().getActiveCurrUser().curruser_uid;
                long chatsetId = 0;
                using (var context = new ChatsetContext())
                {
                    // The index is read before the insert so the new row lands one past the user's
                    // current highest chatset_inx.
                    int newInx = getLastInx(currId) + 1;
                    chatsetId = getDbUtil().buildNewId();
                    ChatsetEntity newEntity = new ChatsetEntity()
                    {
                        chatset_id = chatsetId,
                        chatset_groupid = long.Parse(groupId),
                        chatset_uid = currId,
                        chatset_iscustom = true,
                        chatset_title = chatName,
                        chatset_url = chatUrl,
                        chatset_isproxy = false,
                        chatset_inx = newInx,
                        chatset_updatetime = DateTime.Now
                    };
                    context.Add(newEntity);
                    // Any failure, including a groupId that is not a number, is logged and
                    // reported as false; no statistics refresh is scheduled, and countChatset
                    // leaves custom rows out of its counts in any case.
                    int isSuccess = context.SaveChanges();
                    if (isSuccess > 0)
                    {
                        success = true;
                    }
                }
                return success;
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "saveChatWebInfo error!");
                return false;
            }
        }

        /// <summary>
        /// Returns the stored title of the chat set with this primary key, or an empty string when
        /// no row has it.
        /// </summary>
        public string getChatSetTitle(long chatsetId)
        {
            string title = string.Empty;
            using (var context = new ChatsetContext())
            {
                var infoEntity = context.tbl_chatset.Find(chatsetId);
                if (infoEntity != null)
                {
                    title = infoEntity.chatset_title;
                }
            }
            return title;
        }

        /// <summary>
        /// Writes a non-empty title to an existing chat set and returns true once SaveChanges
        /// completes, without checking its row count; an empty title or unknown id returns false,
        /// and a database exception reaches the caller. Unlike saveChatSetBaseInfo it does not
        /// notify CommentHelper of the rename.
        /// </summary>
        public bool setChatSetTitle(long chatsetId, string chatTitle)
        {
            bool success = false;
            if (!string.IsNullOrEmpty(chatTitle))
            {
                using (var context = new ChatsetContext())
                {
                    var infoEntity = context.tbl_chatset.Find(chatsetId);
                    if (infoEntity != null)
                    {
                        infoEntity.chatset_title = chatTitle;
                        context.Update(infoEntity);
                        context.SaveChanges();
                        success = true;
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Returns the full settings of one chat set only when it belongs to the active user;
        /// otherwise success is false with the default failure message, and info is still an empty
        /// ChatSetObj rather than null.
        /// </summary>
        public ChatSetInfoResponse getChatSetInfo(string chatsetId)
        {
            try
            {
                var response = new ChatSetInfoResponse();
                bool success = false;
                string message = "获得信息失败!";

                var infoResp = new ChatSetObj();

                string currId = getCurrUser().getActiveCurrUser().curruser_uid;

                long chatsetid = long.Parse(chatsetId);
                using (var context = new ChatsetContext())
                {
                    var infoEntity = context.tbl_chatset.Find(chatsetid);
                    // The ownership check happens after Find, so another user's row is loaded but
                    // produces the same answer as a missing one.
                    if (infoEntity != null && currId == infoEntity.chatset_uid)
                    {
                        // The id is echoed back as the caller's string instead of being formatted
                        // again from the stored long.
                        infoResp.chatset_id = chatsetId;
                        infoResp.chatset_uid = currId;
                        infoResp.chatset_groupid = infoEntity.chatset_groupid.ToString();
                        infoResp.chatset_iscustom = infoEntity.chatset_iscustom;
                        infoResp.chatset_title = infoEntity.chatset_title;
                        infoResp.chatset_url = infoEntity.chatset_url;
                        infoResp.chatset_type = infoEntity.chatset_type;
                        infoResp.chatset_title = infoEntity.chatset_title;
                        infoResp.chatset_isgrouptrans = infoEntity.chatset_isgrouptrans;
                        infoResp.chatset_iscomment = infoEntity.chatset_iscomment;
                        infoResp.chatset_archive_trans = infoEntity.chatset_archive_trans;
                        infoResp.chatset_archive_notify = infoEntity.chatset_archive_notify;
                        infoResp.chatset_isopen = infoEntity.chatset_isopen;
                        infoResp.chatset_accountid = infoEntity.chatset_accountid;
                        infoResp.chatset_platform = infoEntity.chatset_platform;
                        infoResp.chatset_selflang = infoEntity.chatset_selflang;
                        infoResp.chatset_selfcolor = infoEntity.chatset_selfcolor;
                        infoResp.chatset_targetlang = infoEntity.chatset_targetlang;
                        infoResp.chatset_targetcolor = infoEntity.chatset_targetcolor;
                        infoResp.chatset_isproxy = infoEntity.chatset_isproxy;
                        infoResp.chatset_proxytype = infoEntity.chatset_proxytype;
                        infoResp.chatset_proxyhost = infoEntity.chatset_proxyhost;
                        infoResp.chatset_proxyport = infoEntity.chatset_proxyport;
                        infoResp.chatset_proxyusername = infoEntity.chatset_proxyusername;
                        infoResp.chatset_proxypassword = infoEntity.chatset_proxypassword;
                        infoResp.chatset_updatetime = infoEntity.chatset_updatetime;
                        success = true;
                        message = "success";
                    }
                }
                response.success = success;
                response.message = message;
                response.info = infoResp;

                return response;
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "getChatSetInfo(" + chatsetId + ") error!");
                return new ChatSetInfoResponse { success = false, message = "获取信息失败，请重试！如重复出现，可联系在线客服。" };
            }
        }

        /// <summary>
        /// Deletes one chat set of the active user with a single DELETE statement. An id that is
        /// absent or owned by someone else deletes nothing and returns the response with result at
        /// its default and no message; only a real deletion schedules a statistics refresh.
        /// </summary>
        public BoolResponse delChatSetInfo(string chatsetId)
        {
            try
            {
                var response = new BoolResponse();
                string userId = getCurrUser().getActiveCurrUser().curruser_uid;
                long chatsetid = long.Parse(chatsetId);
                using (var context = new ChatsetContext())
                {
                    int result = context.tbl_chatset.Where(t => t.chatset_id == chatsetid && t.chatset_uid == userId
                    ).ExecuteDelete();
                    if (result > 0)
                    {
                        ChatsetTaskService.ScheduleStatisticsRefresh();
                        response.result = true;
                        response.message = "success";
                    }
                }
                return response;
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "getChatSetInfo(" + chatsetId + ") error!");
                return new BoolResponse { result = false, message = "删除失败，请重试！如重复出现，可联系在线客服。" };
            }
        }

        /// <summary>
        /// Builds the chat type combo list in a fixed display order; each Value is the type key
        /// stored in chatset_type and passed to getTitlePrev for default titles.
        /// </summary>
        public List<ComboOption> getChatTypeOptions()
        {
            var list = new List<ComboOption>();
            var initOption = new ComboOption();
            initOption.Value = string.Empty;
            // The first option is a placeholder with an empty value, which getTitlePrev would map
            // to the generic "CHAT_" prefix if it were ever saved.
            initOption.Text = "选择聊天工具";
            list.Add(initOption);

            var TelegramK = new ComboOption();
            TelegramK.Value = "telegram_k";
            TelegramK.Text = "Telegram(WebK)";
            list.Add(TelegramK);

            var TelegramA = new ComboOption();
            TelegramA.Value = "telegram_a";
            TelegramA.Text = "Telegram(WebA)";
            list.Add(TelegramA);

            var whatsapp = new ComboOption();
            whatsapp.Value = "whatsapp";
            whatsapp.Text = "WhatsApp";
            list.Add(whatsapp);

            var line = new ComboOption();
            line.Value = "line";
            line.Text = "LINE";
            list.Add(line);

            var linebiz = new ComboOption();
            linebiz.Value = "linebiz";
            linebiz.Text = "LINE企业版";
            list.Add(linebiz);

            var fb = new ComboOption();
            fb.Value = "facebook";
            fb.Text = "Facebook";
            list.Add(fb);

            var fbbiz = new ComboOption();
            fbbiz.Value = "fbbiz";
            fbbiz.Text = "Facebook粉丝页";
            list.Add(fbbiz);

            var messer = new ComboOption();
            messer.Value = "messenger";
            messer.Text = "Messenger";
            list.Add(messer);

            var tw = new ComboOption();
            tw.Value = "twitter";
            tw.Text = "Twitter/X";
            list.Add(tw);

            var instagram = new ComboOption();
            instagram.Value = "instagram";
            instagram.Text = "Instagram";
            list.Add(instagram);

            var tiktok = new ComboOption();
            tiktok.Value = "tiktok";
            tiktok.Text = "TikTok";
            list.Add(tiktok);

            var googlevoice = new ComboOption();
            googlevoice.Value = "googlevoice";
            googlevoice.Text = "GoogleVoice";
            list.Add(googlevoice);

            var zalo = new ComboOption();
            zalo.Value = "zalo";
            zalo.Text = "Zalo";
            list.Add(zalo);

            var botim = new ComboOption();
            botim.Value = "botim";
            botim.Text = "Botim";
            list.Add(botim);

            // Every type from here on gets this suffix in its label; the loop at the end swaps it
            // for a quick-reply label for the types that support it.
            const string multiOpenSuffix = "(仅多开)";
            var linkedin = new ComboOption();
            linkedin.Value = "linkedin";
            linkedin.Text = "LinkedIn" + multiOpenSuffix;
            list.Add(linkedin);

            var badoo = new ComboOption();
            badoo.Value = "badoo";
            badoo.Text = "BADOO" + multiOpenSuffix;
            list.Add(badoo);

            var bumble = new ComboOption();
            bumble.Value = "bumble";
            bumble.Text = "Bumble" + multiOpenSuffix;
            list.Add(bumble);

            var textnow = new ComboOption();
            textnow.Value = "textnow";
            textnow.Text = "TextNow" + multiOpenSuffix;
            list.Add(textnow);

            var tinder = new ComboOption();
            tinder.Value = "tinder";
            tinder.Text = "Tinder" + multiOpenSuffix;
            list.Add(tinder);

            var phound = new ComboOption();
            phound.Value = "phound";
            phound.Text = "Phound" + multiOpenSuffix;
            list.Add(phound);

            var discord = new ComboOption();
            discord.Value = "discord";
            discord.Text = "Discord" + multiOpenSuffix;
            list.Add(discord);

            var skype = new ComboOption();
            skype.Value = "skype";
            skype.Text = "Skype" + multiOpenSuffix;
            list.Add(skype);

            var quora = new ComboOption();
            quora.Value = "quora";
            quora.Text = "Quora" + multiOpenSuffix;
            list.Add(quora);

            var bip = new ComboOption();
            bip.Value = "bip";
            bip.Text = "Bip" + multiOpenSuffix;
            list.Add(bip);

            var secret = new ComboOption();
            secret.Value = "secret";
            secret.Text = "Secret" + multiOpenSuffix;
            list.Add(secret);

            var okcupid = new ComboOption();
            okcupid.Value = "okcupid";
            okcupid.Text = "OkCupid" + multiOpenSuffix;
            list.Add(okcupid);

            var vk = new ComboOption();
            vk.Value = "vk";
            vk.Text = "VK" + multiOpenSuffix;
            list.Add(vk);

            var snapchat = new ComboOption();
            snapchat.Value = "snapchat";
            snapchat.Text = "Snapchat" + multiOpenSuffix;
            list.Add(snapchat);

            var slack = new ComboOption();
            slack.Value = "slack";
            slack.Text = "Slack" + multiOpenSuffix;
            list.Add(slack);

            var openphone = new ComboOption();
            openphone.Value = "openphone";
            openphone.Text = "OpenPhone" + multiOpenSuffix;
            list.Add(openphone);

            var pingme = new ComboOption();
            pingme.Value = "pingme";
            pingme.Text = "PingMe" + multiOpenSuffix;
            list.Add(pingme);

            var textfree = new ComboOption();
            textfree.Value = "textfree";
            textfree.Text = "TextFree" + multiOpenSuffix;
            list.Add(textfree);

            // Each option, the placeholder included, is passed to
            // QuickReplyScriptInjectionValidator.Supports. The ordinal replacement only changes
            // labels that contain the suffix, so a supported type listed above the suffixed block
            // keeps its label as written.
            foreach (var item in list)
            {
                if (QuickReplyScriptInjectionValidator.Supports(item.Value))
                    item.Text = item.Text.Replace(multiOpenSuffix, "(快捷回复)", StringComparison.Ordinal);
            }
            return list;
        }

        /// <summary>
        /// Maps a chat type to the prefix used in default titles. It also covers types that
        /// getChatTypeOptions does not offer, and any unknown, empty or null type falls through to
        /// "CHAT_", since a switch on a null string goes to default.
        /// </summary>
        private string getTitlePrev(string chatsetType)
        {
            string prev = string.Empty;
            switch (chatsetType)
            {
                case "wechat":
                    prev = "微信_";
                    break;
                case "telegram_k":
                    prev = "Telegram(WebK)_";
                    break;
                case "telegram_a":
                    prev = "Telegram(WebA)_";
                    break;
                case "whatsapp":
                    prev = "WhatsApp_";
                    break;
                case "instagram":
                    prev = "Instagram_";
                    break;
                case "facebook":
                    prev = "Facebook_";
                    break;
                case "fbbiz":
                    prev = "Facebook粉丝版_";
                    break;
                case "messenger":
                    prev = "Messenger_";
                    break;
                case "twitter":
                    prev = "X/Twitter_";
                    break;
                case "line":
                    prev = "LINE_";
                    break;
                case "linebiz":
                    prev = "Line企业版_";
                    break;
                case "zalo":
                    prev = "Zalo_";
                    break;
                case "tiktok":
                    prev = "TikTok_";
                    break;
                case "googlevoice":
                    prev = "GoogleVoice_";
                    break;
                case "botim":
                    prev = "Botim_";
                    break;
                case "linkedin":
                    prev = "LinkedIn_";
                    break;
                case "badoo":
                    prev = "BADOO_";
                    break;
                case "bumble":
                    prev = "Bumble_";
                    break;
                case "textnow":
                    prev = "TextNow_";
                    break;
                case "tinder":
                    prev = "Tinder_";
                    break;
                case "phound":
                    prev = "Phound_";
                    break;
                case "discord":
                    prev = "Discord_";
                    break;
                case "skype":
                    prev = "Skype_";
                    break;
                case "quora":
                    prev = "Quora_";
                    break;
                case "bip":
                    prev = "Bip_";
                    break;
                case "secret":
                    prev = "Secret_";
                    break;
                case "okcupid":
                    prev = "OkCupid_";
                    break;
                case "vk":
                    prev = "VK_";
                    break;
                case "snapchat":
                    prev = "Snapchat_";
                    break;
                case "slack":
                    prev = "slack_";
                    break;
                case "openphone":
                    prev = "OpenPhone_";
                    break;
                case "pingme":
                    prev = "PingMe_";
                    break;
                case "textfree":
                    prev = "TextFree_";
                    break;
                case "teams":
                    prev = "Teams_";
                    break;
                default:
                    prev = "CHAT_";
                    break;

            }
            return prev;
        }

        /// <summary>
        /// Builds a default title as prefix plus a padded index. A positive inx is used as given;
        /// otherwise the next index is computed the same way getLastInx does, from the user's
        /// highest chatset_inx plus one, or 1 for a user with no chat sets.
        /// </summary>
        public string getDefaultTitle(string chatsetType, int inx = 0)
        {
            try
            {
                var response = new ChatSetNewTitleResponse();
                string userId = getCurrUser().getActiveCurrUser().curruser_uid;
                bool success = false;

                string typePrev = getTitlePrev(chatsetType);

                string message = string.Empty;
                string title = string.Empty;
                using (var context = new ChatsetContext())
                {
                    int defaultInx = 0;
                    // saveChatSetBaseInfo passes its computed index here, so the title and
                    // chatset_inx of a new row agree; callers passing 0 get the next free number
                    // without a row being written.
                    if (inx > 0)
                    {
                        defaultInx = inx;
                    }
                    else
                    {
                        int oldInx = 0;
                        var lastOne = context.tbl_chatset.AsNoTracking().Where(t => t.chatset_uid == userId
                        ).OrderByDescending(t => t.chatset_inx).FirstOrDefault();
                        if (lastOne != null)
                        {
                            oldInx = lastOne.chatset_inx;
                        }
                        defaultInx = oldInx + 1;
                    }
                    // "D3" pads to at least three digits, so 7 becomes "007" and 1234 stays
                    // "1234"; an unknown type with index 12 therefore yields "CHAT_012".
                    string inxStr = defaultInx.ToString("D3");
                    title = typePrev + inxStr;
                }

                return title;
            }
            catch (Exception ex)
            {
                // On any failure, including no active user, the error is logged and an empty title
                // is returned; saveChatSetBaseInfo would store that empty title as given.
                QiLog.error(ex, "getDefaultTitle(" + chatsetType + ") error!");
                return string.Empty;
            }
        }

        /// <summary>
        /// Proposes the next group's title and index from the number of groups the user already
        /// has, plus one; the index is not written anywhere here.
        /// </summary>
        public ChatSetGroupNewInfoResponse getGroupDefaultInfo()
        {
            try
            {
                var response = new ChatSetGroupNewInfoResponse();
                string userId = getCurrUser().getActiveCurrUser().curruser_uid;
                string prev = "分组";

                using (var context = new ChatgroupContext())
                {
                    int defaultInx = 0;

                    // The count of groups, not the highest stored chatgroup_inx, decides the
                    // suggestion.
                    int oldInx = context.tbl_chatgroup.Where(t => t.chatgroup_uid == userId).Count();

                    defaultInx = oldInx + 1;

                    // With 9 existing groups the index is 10; its decimal string is handed to
                    // QiUtil.NumToChinese and the result is appended to the fixed prefix.
                    string inxStr = QiUtil.NumToChinese(defaultInx.ToString());
                    response.newtitle = prev + inxStr;
                    response.newindex = defaultInx;
                    response.success = true;
                }
                return response;
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "Get title error!");
                return new ChatSetGroupNewInfoResponse { success = false, message = "Request default information error!" };
            }
        }

        /// <summary>
        /// Moves other groups of the user off an index that groupId is about to take: each other
        /// group holding exactly groupInx is raised by one and saved. With groupInx 3 and one other
        /// group at index 3, that group becomes 4. Returns false only when an exception occurred.
        /// </summary>
        private bool resetChatsetGroupInx(long groupId,int groupInx,string userId)
        {
            try
            {
                using (var context = new ChatgroupContext())
                {
                    // The count is a cheap check; only when it finds a clash is the same filter
                    // loaded again as tracked entities so they can be changed.
                    int already = context.tbl_chatgroup.Where(t => t.chatgroup_uid == userId
                      && t.chatgroup_id != groupId && t.chatgroup_inx == groupInx).Count();

                    if (already > 0)
                    {
                        var oldList = context.tbl_chatgroup.Where(t => t.chatgroup_uid == userId && t.chatgroup_id != groupId && t.chatgroup_inx == groupInx)
                        .OrderBy(t => t.chatgroup_inx).ToList();
                        int inx = groupInx;
                        int count = 0;
                        foreach (var item in oldList)
                        {
                            if (item.chatgroup_inx > inx)
                            {
                                break;
                            }
                            item.chatgroup_inx = item.chatgroup_inx + 1;
                            inx++; count++;
                            context.tbl_chatgroup.Update(item);
                            // Each moved group is saved with its own SaveChanges call, so groups
                            // moved before a failure keep their new index.
                            context.SaveChanges();
                        }
                    }
                }
                return true;
            }
            catch(Exception ex)
            {
                QiLog.error(ex, "resetChatsetGroupInx() error!");
                return false;
            }
        }

        /// <summary>
        /// A chatsetgroup_id of 0 creates a group; any other id updates that group if it belongs to
        /// the active user. success is only set to true when SaveChanges writes a row, and groupid
        /// then holds the group's id as a string.
        /// </summary>
        public ChatSetGroupSaveResponse saveChatsetGroupInfo(ChatSetGroupSaveInfo saveInfo)
        {
            try
            {
                var response = new ChatSetGroupSaveResponse();
                string userId = getCurrUser().getActiveCurrUser().curruser_uid;

                long groupId = saveInfo.chatsetgroup_id;
                using (var context = new ChatgroupContext())
                {
                    if (groupId == 0)
                    {
                        // The supplied index is stored as given and its two-digit form names the
                        // defaults: index 5 gives the code "CHAT_GROUP_05" and, when no title is
                        // supplied, the title "分组_05"; an index of 123 stays "123".
                        int currInx = saveInfo.chatsetgroup_inx;
                        string inxStr = currInx.ToString("D2");
                        string title = saveInfo.chatsetgroup_title;
                        if(string.IsNullOrEmpty(title))
                        {
                            title = "分组_" + inxStr;
                        }

                        string code = "CHAT_GROUP_" + inxStr;

                        var newEntity = new ChatgroupEntity()
                        {
                            chatgroup_id = getDbUtil().buildNewId(),
                            chatgroup_title = title,
                            chatgroup_inx = currInx,
                            chatgroup_uid = userId,
                            chatgroup_code = code,
                            chatgroup_detail = saveInfo.chatsetgroup_detail,
                            chatgroup_updatetime = DateTime.Now
                        };
                        context.Add(newEntity);
                        if (context.SaveChanges() > 0)
                        {
                            response.success = true;
                            // The id assigned from DbUtil before the insert is the one returned to
                            // the caller.
                            response.groupid = newEntity.chatgroup_id.ToString();
                        }
                    }
                    else
                    {
                        var chatGroup = context.tbl_chatgroup.Where(t => t.chatgroup_id == groupId
                        && t.chatgroup_uid == userId).FirstOrDefault();
                        // Only non-empty title and detail values overwrite the stored ones, so a
                        // blank form field keeps the old value; the index and code are not changed
                        // on update.
                        if (chatGroup != null)
                        {
                            if (!string.IsNullOrEmpty(saveInfo.chatsetgroup_title))
                            {
                                chatGroup.chatgroup_title = saveInfo.chatsetgroup_title;
                            }
                            if (!string.IsNullOrEmpty(saveInfo.chatsetgroup_title))
                            {
                                chatGroup.chatgroup_title = saveInfo.chatsetgroup_title;
                            }
                            if(!string.IsNullOrEmpty(saveInfo.chatsetgroup_detail))
                            {
                                chatGroup.chatgroup_detail = saveInfo.chatsetgroup_detail;
                            }
                            
                            chatGroup.chatgroup_updatetime = DateTime.Now;
                            context.tbl_chatgroup.Update(chatGroup);
                            if (context.SaveChanges() > 0)
                            {
                                response.success = true;
                                response.groupid = groupId.ToString();
                            }                               
                        }
                    }
                }
                return response;
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "Get default group info error!");
                return new ChatSetGroupSaveResponse { success = false, message = "Request default information error!" };
            }
        }


        /// <summary>
        /// Loads one group by id, restricted to the active user. A group of another user or an
        /// unknown id leaves success at its default, and saveChatSetInfo relies on that to refuse
        /// adding chat sets to it.
        /// </summary>
        public ChatSetGroupInfoResponse getGroupInfo(long groupId)
        {
            try
            {
                var response = new ChatSetGroupInfoResponse();
                string userId = getCurrUser().getActiveCurrUser().curruser_uid;
                using (var context = new ChatgroupContext())
                {
                    var chatGroup = context.tbl_chatgroup.Where(t => t.chatgroup_id == groupId && t.chatgroup_uid == userId).FirstOrDefault();
                    if (chatGroup != null)
                    {
                        response.success = true;
                        response.chatsetgroup_id = chatGroup.chatgroup_id.ToString();
                        response.chatsetgroup_inx = chatGroup.chatgroup_inx;
                        response.chatsetgroup_title = chatGroup.chatgroup_title;
                        response.chatsetgroup_code = chatGroup.chatgroup_code;
                        response.chatsetgroup_detail = chatGroup.chatgroup_detail;
                    }
                }
                return response;
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "Get group info error!");
                return new ChatSetGroupInfoResponse { success = false, message = "Request information error!" };
            }
        }
        /// <summary>
        /// Lists a group's chat sets for userId, or for the active user when userId is empty,
        /// ordered by chatset_id. Only list fields are copied; languages, colors, account and proxy
        /// details stay at ChatSetObj defaults. An error is logged and yields an empty list, which
        /// looks the same as an empty group.
        /// </summary>
        public List<ChatSetObj> getGroupChatsetList(long groupId, string userId = "")
        {
            try
            {
                if (string.IsNullOrEmpty(userId))
                {
                    userId = getCurrUser().getActiveCurrUser().curruser_uid;
                }
                var list = new List<ChatSetObj>();
                using (var context = new ChatsetContext())
                {
                    var dataList = context.tbl_chatset.AsNoTracking().Where(t => t.chatset_uid == userId
                    && t.chatset_groupid == groupId);
                    if (dataList != null)
                    {
                        foreach (var item in dataList.OrderBy(t => t.chatset_id).ToList())
                        {
                            var itemInfo = new ChatSetObj();
                            itemInfo.chatset_id = item.chatset_id.ToString();
                            itemInfo.chatset_uid = item.chatset_uid;
                            itemInfo.chatset_iscustom = item.chatset_iscustom;
                            itemInfo.chatset_title = item.chatset_title;
                            itemInfo.chatset_url = item.chatset_url;
                            itemInfo.chatset_type = item.chatset_type;
                            itemInfo.chatset_isgrouptrans = item.chatset_isgrouptrans;
                            itemInfo.chatset_isopen = item.chatset_isopen;
                            itemInfo.chatset_archive_trans = item.chatset_archive_trans;
                            itemInfo.chatset_archive_notify = item.chatset_archive_notify;
                            itemInfo.chatset_isproxy = item.chatset_isproxy;
                            itemInfo.chatset_updatetime = item.chatset_updatetime;
                            list.Add(itemInfo);
                        }
                    }
                }
                return list;
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "getGroupChatsetList("+groupId.ToString()+","+userId+") is error,return empty list");
                return new List<ChatSetObj>();
            }
        }

        /// <summary>
        /// Returns a group's own fields together with its chat set list, restricted to the active
        /// user; a non-numeric groupId throws when the query runs and is caught, returning success
        /// false.
        /// </summary>
        public ChatSetGroupAllInfoResponse getGroupAllInfo(string groupId)
        {
            try
            {
                var response = new ChatSetGroupAllInfoResponse();
                string userId = getCurrUser().getActiveCurrUser().curruser_uid;
                using (var context = new ChatgroupContext())
                {
                    var chatGroup = context.tbl_chatgroup.AsNoTracking()
                        .Where(t => t.chatgroup_id == long.Parse(groupId)
                        && t.chatgroup_uid == userId).FirstOrDefault();
                    if (chatGroup != null)
                    {
                        response.success = true;
                        response.chatsetgroup_id = chatGroup.chatgroup_id.ToString();
                        response.chatsetgroup_inx = chatGroup.chatgroup_inx;
                        response.chatsetgroup_title = chatGroup.chatgroup_title;
                        response.chatsetgroup_inx = chatGroup.chatgroup_inx;
                        response.chatsetgroup_code = chatGroup.chatgroup_code;
                        response.chatsetgroup_detail = chatGroup.chatgroup_detail;
                        // The uid found here is passed on so the chat set list is filtered for the
                        // same user as the group.
                        response.chatsetitems = getGroupChatsetList(long.Parse(groupId), userId);
                    }
                }
                return response;
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "Get group info error!");
                return new ChatSetGroupAllInfoResponse { success = false, message = "Request information error!" };
            }
        }

        /// <summary>
        /// Seeds nine groups with indexes 1 to 9 and matching two-digit titles and codes, but only
        /// when the user has no group at all. All nine are added before a single SaveChanges, so
        /// they are written together.
        /// </summary>
        private void buildDefaultChatGroup(string userId)
        {
            using (var context = new ChatgroupContext())
            {
                var count = context.tbl_chatgroup.Where(t => t.chatgroup_uid == userId).Count();
                // A user who deletes some groups keeps the rest and is not reseeded; seeding
                // happens again only once the count is back to zero.
                if (count == 0)
                {
                    for (int i = 1; i <= 9; i++)
                    {
                        var newEntity = new ChatgroupEntity()
                        {
                            chatgroup_id = getDbUtil().buildNewId(),
                            chatgroup_uid = userId,
                        };
                        string inxStr = i.ToString("D2");
                        newEntity.chatgroup_title = "分组_" + inxStr;
                        newEntity.chatgroup_inx = i;
                        newEntity.chatgroup_code = "CHAT_GROUP_" + inxStr;
                        newEntity.chatgroup_detail = string.Empty;
                        newEntity.chatgroup_updatetime = DateTime.Now;
                        context.Add(newEntity);
                    }
                    context.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Returns all groups of the active user in index order, each carrying its chat set list,
        /// after making sure the default groups exist.
        /// </summary>
        public ChatSetGroupListResponse getChatsetGroupList()
        {
            try
            {
                var response = new ChatSetGroupListResponse();
                string userId = getCurrUser().getActiveCurrUser().curruser_uid;
                buildDefaultChatGroup(userId);
                using (var context = new ChatgroupContext())
                {
                    var infoList = new List<ChatSetGroupInfoObj>();
                    var groupList = context.tbl_chatgroup.AsNoTracking().Where(t => t.chatgroup_uid == userId).OrderBy(t => t.chatgroup_inx).ToList();
                    if (groupList.Count > 0)
                    {
                        foreach (var item in groupList)
                        {
                            var objInfo = new ChatSetGroupInfoObj();
                            long groupId = item.chatgroup_id;
                            objInfo.chatsetgroup_id = groupId.ToString();
                            objInfo.chatsetgroup_title = item.chatgroup_title;
                            objInfo.chatsetgroup_inx = item.chatgroup_inx;
                            objInfo.chatsetgroup_code = item.chatgroup_code;
                            objInfo.chatsetgroup_detail = item.chatgroup_detail;
                            // Each group costs one more query through getGroupChatsetList, made
                            // with the same uid as the group list.
                            objInfo.chatsetitems = getGroupChatsetList(groupId, userId);
                            infoList.Add(objInfo);
                        }
                    }
                    response.success = true;
                    response.items = infoList;
                }
                return response;
            }
            catch(Exception ex)
            {
                QiLog.error(ex, "Get group list error!");
                return new ChatSetGroupListResponse { success = false, message = "Get group list error!" };
            }
        }

        /// <summary>
        /// Builds group combo options whose value is the group id and whose text is the two-digit
        /// index, a colon and the title, such as "03:Work". With isAddNum the current chat set
        /// count and QiGlobal.MAX_CHAT_NUM are appended, as in "03:Work (4/N) " where N is that
        /// limit.
        /// </summary>
        public List<ComboOption> getGroupComboOptions(bool isAddNum = false)
        {
            try
            {
                var list = new List<ComboOption>();
                string userId = getCurrUser().getActiveCurrUser().curruser_uid;
                buildDefaultChatGroup(userId);
                using (var context = new ChatgroupContext())
                {
                    var groupList = context.tbl_chatgroup.AsNoTracking().Where(t => t.chatgroup_uid == userId)
                        .OrderBy(t => t.chatgroup_inx).ToList();
                    if (groupList.Count > 0)
                    {
                        foreach (var item in groupList)
                        {
                            var comItem = new ComboOption();
                            string inx= item.chatgroup_inx.ToString("D2");
                            comItem.Value = item.chatgroup_id.ToString();
                            string label = inx + ":" + item.chatgroup_title;
                            if (isAddNum)
                            {
                                // This count query runs once per group, and only when isAddNum is
                                // set.
                                int numChatset=getGroupChatsetNums(item.chatgroup_id);
                                label = label + string.Format(@" ({0}/{1}) ", 
                                    numChatset.ToString(),QiGlobal.MAX_CHAT_NUM.ToString());
                            }
                            comItem.Text = label;
                            list.Add(comItem);
                        }
                    }
                }
                return list;
            }
            catch(Exception ex) 
            {
                QiLog.error(ex, "getGroupComboOptions() error!");
                return new List<ComboOption>();
            }
        }

        /// <summary>
        /// Deletes a group of the active user and, only if that DELETE removed a row, every chat
        /// set of the user that pointed at it, then schedules a statistics refresh.
        /// </summary>
        public BoolResponse delChatSetGroupInfo(string groupId)
        {
            try
            {
                var response = new BoolResponse();
                string userId = getCurrUser().getActiveCurrUser().curruser_uid;
                using (var context = new ChatgroupContext())
                {
                    int result= context.tbl_chatgroup.Where(t => t.chatgroup_id == long.Parse(groupId)
                    && t.chatgroup_uid == userId)
                    .ExecuteDelete();
                    if (result > 0)
                    {
                        response.result = true;
                        // The chat set delete runs in a second context and commits on its own; if
                        // it throws, the group is already gone and the catch returns a failure
                        // response.
                        using (var delContext = new ChatsetContext())
                        {
                            delContext.tbl_chatset.Where(t => t.chatset_groupid == long.Parse(groupId)
                            && t.chatset_uid == userId).ExecuteDelete();
                        }
                        ChatsetTaskService.ScheduleStatisticsRefresh();
                    }
                }
                return response;
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "delChatSetGroupInfo(" + groupId + ") error!");
                return new BoolResponse { result = false, message = "删除失败，请重试！如重复出现，可联系在线客服。" };
            }
        }

        /// <summary>
        /// Lists the groups a chat set can be moved to: every group of the active user except the
        /// one the chat set is in, ordered by index. If no chat set has this id, success stays at
        /// its default and groupstore is not assigned.
        /// </summary>
        public ChatSetGroupComboStoreResponse getChatSetChgGroupStore(string chatsetId)
        {
            try
            {
                var response = new ChatSetGroupComboStoreResponse();
                string userId = getCurrUser().getActiveCurrUser().curruser_uid;
                using (var context=new ChatsetContext())
                {
                    var chatset=context.tbl_chatset.Find(long.Parse(chatsetId));
                    if(chatset!=null)
                    {
                        long groupId= chatset.chatset_groupid;
                        var list = new List<ChatSetGroupComboStoreItem>();
                        using (var groupcontext=new ChatgroupContext())
                        {
                            var dataList=groupcontext.tbl_chatgroup.AsNoTracking().Where(t=>t.chatgroup_id != groupId
                            && t.chatgroup_uid==userId).OrderBy(t=>t.chatgroup_inx).ToList();
                            foreach (var item in dataList)
                            {
                                var comItem = new ChatSetGroupComboStoreItem();
                                comItem.value = item.chatgroup_id.ToString();
                                comItem.text = item.chatgroup_title;
                                list.Add(comItem);
                            }
                            response.success = true;
                            response.groupstore = list;
                        }
                    }
                }
                return response;
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "getChatSetChgGroupStore("+ chatsetId + ") error!");
                return new ChatSetGroupComboStoreResponse { success = false, message = "获取列表失败，请重试！如重复出现，可联系在线客服。" };
            }
        }

        /// <summary>
        /// Moves a chat set to another group by rewriting chatset_groupid and the update time; the
        /// chat set is found by primary key and the target id is parsed but not looked up. Both ids
        /// must parse as long, or the catch returns a failure.
        /// </summary>
        public BoolResponse saveChatSetChgGroupInfo(string chatsetId, string newGroupId)
        {
            try
            {
                var response = new BoolResponse();
                string userId = getCurrUser().getActiveCurrUser().curruser_uid;
                using (var context = new ChatsetContext())
                {
                    var chatset = context.tbl_chatset.Find(long.Parse(chatsetId));
                    if (chatset != null)
                    {
                        chatset.chatset_groupid = long.Parse(newGroupId);
                        chatset.chatset_updatetime = DateTime.Now;
                        context.Update(chatset);
                        if (context.SaveChanges() > 0)
                        {
                            response.result = true;
                        }
                    }
                }
                return response;
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "saveChatSetChgGroupInfo(" + chatsetId + ","+newGroupId+") error!");
                return new BoolResponse { result = false, message = "变更分组失败，请重试！如重复出现，可联系在线客服。" };
            }
        }

        /// <summary>
        /// Counts the active user's groups; any error, including no active user, is logged and
        /// reported as 0.
        /// </summary>
        public int getGroupNums()
        {
            try
            {
                int num = 0;
                string userId = getCurrUser().getActiveCurrUser().curruser_uid;
                using (var context=new ChatgroupContext())
                {
                    num = context.tbl_chatgroup.Where(t => t.chatgroup_uid == userId).Count();
                }

                return num;
            }
            catch(Exception ex) 
            {
                QiLog.error(ex, "getGroupNums() error,return 0.");
                return 0;
            }
        }

        /// <summary>
        /// Counts the active user's chat sets in one group, custom web entries included;
        /// saveChatSetInfo and getGroupComboOptions compare this number with QiGlobal.MAX_CHAT_NUM.
        /// Errors are logged and return 0.
        /// </summary>
        public int getGroupChatsetNums(long groupId)
        {
            try
            {
                int num = 0;
                string userId = getCurrUser().getActiveCurrUser().curruser_uid;
                using (var context=new ChatsetContext())
                {
                    num = context.tbl_chatset.AsNoTracking().Where(t => t.chatset_uid == userId
                    && t.chatset_groupid == groupId).Count();
                }
                return num;
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "getGroupNums() error,return 0.");
                return 0;
            }
        }

        /// <summary>
        /// Returns id and title pairs for the active user's chat sets of one type, ordered by id; a
        /// type with no rows gives an empty list, and as there is no catch here, database errors
        /// reach the caller.
        /// </summary>
        public List<chatsetTreeNodeItem> getTreeNodes(string chatType)
        {
            var data = new List<chatsetTreeNodeItem>();
            string userId = getCurrUser().getActiveCurrUser().curruser_uid;
            using (var context = new ChatsetContext())
            {
                var dataList = context.tbl_chatset.AsNoTracking().Where(t => t.chatset_uid == userId
                && t.chatset_type == chatType).OrderBy(t=>t.chatset_id).ToList();
                if (dataList.Count>0)
                {
                    foreach (var item in dataList)
                    {
                        var itemInfo = new chatsetTreeNodeItem();
                        itemInfo.id = item.chatset_id;
                        itemInfo.name = item.chatset_title;
                        data.Add(itemInfo);
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Fills in an account id on the user's regular chat sets that have none: it asks the
        /// platform API for the member's platform list and writes the first entry's account id to
        /// all such rows in one bulk update. An empty userId returns at once, and the API is called
        /// only when at least one row needs the value.
        /// </summary>
        public static async Task packAccountId(string userId)
        {
            if (string.IsNullOrEmpty(userId))
            {
                return;
            }
            QiLog.info("packAccountId userId:" + userId);
            try
            {
                using (var context = new ChatsetContext())
                {
                    // 检查是否存在匹配条件的记录
                    bool hasRecord = await context.tbl_chatset
                        .AnyAsync(t => t.chatset_uid == userId && t.chatset_iscustom == false && string.IsNullOrEmpty(t.chatset_accountid));

                    if (!hasRecord)
                    {
                        return; // 直接退出，不进行后续操作
                    }
                    QiLog.info("packAccountId start!");
                    var platformApi = new Api.Platform.PlatformApi();
                    var info = new Api.Platform.GetMemberPlatformRequest
                    {
                        userid = userId
                    };
                    // A null response, success not true, an empty list or a blank first account id
                    // each end the method without writing; only items[0] is used, even when the
                    // member has several accounts.
                    var resp = await platformApi.getMemberPlatformList(info);
                    if (resp != null && resp.success == true)
                    {
                        if (resp.items != null && resp.items.Count > 0)
                        {
                            var accountInfo = resp.items[0];
                            string accountId = accountInfo.accountid;
                            if (string.IsNullOrWhiteSpace(accountId))
                            {
                                return; // 如果 accountId 为空，直接退出
                            }
                            // The UPDATE repeats the filter of the existence check, so rows that
                            // received an account id in the meantime are left alone; the affected
                            // row count is logged.
                            int v = await context.tbl_chatset
                                   .Where(t => t.chatset_uid == userId && t.chatset_iscustom == false && string.IsNullOrEmpty(t.chatset_accountid))
                                   .ExecuteUpdateAsync(s => s.SetProperty(b => b.chatset_accountid, accountId));
                            QiLog.info($"SQLite 更新执行完毕。影响行数: {v}，用户ID: {userId}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions inside the try, from the database or from the API call, are logged
                // here and not rethrown.
                QiLog.error(ex, "packAccountId 异常: " + userId);
            }
        }

        /// <summary>
        /// Reports how many non-custom chat sets the active user has per chat type to the server
        /// and returns the API's result, or false when no user is active, the active user changed
        /// part-way, or anything throws.
        /// </summary>
        public async Task<bool> countChatset()
        {
            // The wait sits outside the try, so the finally releases the semaphore only after it
            // was actually acquired.
            await StatisticsGate.WaitAsync();
            try
            {
                string userId = getCurrUser().getActiveCurrUser()?.curruser_uid;
                if (string.IsNullOrWhiteSpace(userId))
                    return false;

                using (var context = new ChatsetContext())
                {
                    // GroupBy and Count become one grouped query with one item per chatset_type
                    // and its count; a user without regular chat sets sends an empty list.
                    List<Api.ChatSet.CountChatsetItem> items = await context.tbl_chatset
                        .AsNoTracking()
                        .Where(t => t.chatset_uid == userId && !t.chatset_iscustom)
                        .GroupBy(t => t.chatset_type)
                        .Select(g => new Api.ChatSet.CountChatsetItem
                        {
                            chattype = g.Key,
                            num = g.Count()
                        })
                        .ToListAsync();

                    // The active user is read again after the awaited query; if another user
                    // became active meanwhile, the counts belong to the old user and are not sent.
                    if (getCurrUser().getActiveCurrUser()?.curruser_uid != userId)
                        return false;

                    var request = new Api.ChatSet.CountChatsetRequest
                    {
                        userid = userId,
                        list = items
                    };

                    var api = new Api.ChatSet.ChatSetApi();
                    BoolResponse response = await api.countChatSet(request);
                    // A refused save is logged at info level with the server's message and
                    // reported as false without throwing.
                    if (!response.result)
                        QiLog.info("Application statistics were not saved: " + response.message);
                    return response.result;
                }
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "Configured application statistics report failed.");
                return false;
            }
            finally
            {
                StatisticsGate.Release();
            }
        }
    }
}
