/*
 * Stores and queries per-user customer notes in tbl_comment, plus a per-chat-set on/off switch in
 * tbl_commentchatset, each method opening its own short-lived Entity Framework context. WhatsApp
 * lookups first ask WhatsAppCommentIdentity whether the contact context carries a stable identity.
 * If it does, WhatsAppCommentIdentityStore resolves it to a note id; if not, a case-insensitive
 * match on the legacy title is used. Both routes end in getCommentInfo or a blank CommentInfo
 * carrying binding and conflict flags. saveCommentInfo re-checks those flags inside one SQLite
 * transaction shared with the identity store, writes the row, binds the identity and then commits,
 * while search and Excel export run the same filtered query, paged and unpaged.
 */
using Avalonia.Collections;
using DocumentFormat.OpenXml.Office2010.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Quaretia.Shared.Comments;
using Quaretia.Shared.Data;
using ZenraTix.Models.ChatSet;
using ZenraTix.Models.Data;
using ZenraTix.Models.Data.Context;
using ZenraTix.Models.Data.Entity;

namespace ZenraTix.Models.Comment
{
    partial class CommentHelper
    {
        public CommentHelper()
        {

        }

        public bool updateDisplayName(string userId, string userCode, long chatsetId, string displayName)
        {
            return false;
        }

        //获取备注信息
        public CommentInfo getCommentInfo(string userId, Int64 commentId)
        {
            // When no row matches, the returned object has none of the fields below set, so
            // callers such as getWhatsAppCommentInfo tell "not found" by an id of zero or less.
            CommentInfo getInfo = new CommentInfo();
            using (CommentContext ctxt = new CommentContext())
            {
                // Matching on comment_uid as well as comment_id means a note owned by another user
                // is not returned even when its id is known. AsNoTracking fits because nothing
                // here is saved.
                CommentEntity getEntity = (from t in ctxt.tbl_comment.AsNoTracking() where t.comment_uid == userId && t.comment_id == commentId select t).FirstOrDefault();
                if (getEntity != null)
                {
                    getInfo.id = getEntity.comment_id;
                    getInfo.uid = getEntity.comment_uid;
                    getInfo.chatset = getEntity.comment_chatset;
                    getInfo.chatsetname = getEntity.comment_chatsetname;
                    getInfo.usercode = getEntity.comment_usercode;
                    getInfo.displayname=getEntity.comment_displayname; 
                    getInfo.name = getEntity.comment_name;
                    getInfo.phone = getEntity.comment_phone;
                    getInfo.status = getEntity.comment_status;
                    getInfo.tags = getEntity.comment_tags;
                    getInfo.desc = getEntity.comment_desc;
                    // Uses a 24-hour clock, so 2:05:09 pm is written as 14:05:09 after the
                    // year-month-day part.
                    getInfo.updatetime = (getEntity.comment_updatetime).ToString("yyyy-MM-dd HH:mm:ss");
                    // Opens its own identity store on the SQLite path, separate from this context,
                    // to report whether an identity is already bound to this note.
                    getInfo.whatsappisbound = new WhatsAppCommentIdentityStore(QiUtil.getSqlitePath).HasBoundComment(userId, getEntity.comment_chatset, getEntity.comment_id);
                }

                return getInfo;
            }
        }
        //保存备注信息
        public bool saveCommentInfo(CommentInfo saveInfo)
        {
            // A conflict flag set when the note was loaded blocks the save before anything is
            // opened or written.
            if (saveInfo.whatsappconflict)
            {
                return false;
            }

            using (CommentContext saveCtxt = new CommentContext())
            {
                // The checks, the row write and the identity binding all run in this one
                // transaction. Each early return leaves the using block without Commit, so the
                // transaction is disposed and nothing written inside it is kept.
                using (IDbContextTransaction transaction = saveCtxt.Database.BeginTransaction())
                {
                    // The raw SqliteConnection and SqliteTransaction go to the store so its reads
                    // and writes join the same transaction as the entity changes. The casts assume
                    // the context runs on SQLite.
                    var connection = (SqliteConnection)saveCtxt.Database.GetDbConnection();
                    var sqliteTransaction = (SqliteTransaction)transaction.GetDbTransaction();
                    var store = new WhatsAppCommentIdentityStore(QiUtil.getSqlitePath);
                    // This flag picks the rule set for the rest of the method: identity resolution
                    // and binding when true, legacy usercode and account checks when false.
                    var hasStableWhatsAppContext = WhatsAppCommentIdentity.HasStableIdentity(saveInfo.whatsappcontext);
                    if (hasStableWhatsAppContext)
                    {
                        var resolution = store.Resolve(
                            connection,
                            sqliteTransaction,
                            saveInfo.uid,
                            saveInfo.chatset,
                            saveInfo.whatsappcontext,
                            allowLegacy: true);
                        // GetValueOrDefault turns "no match" into 0, so a new note (id 0) passes
                        // only when the identity resolves to nothing. An existing note passes only
                        // when the identity points at that same row. Example: the identity
                        // resolves to 42 while saveInfo.id is 0, so the save is refused and a
                        // second note for one contact is not created.
                        if (resolution.HasConflict || resolution.CommentId.GetValueOrDefault() != saveInfo.id)
                        {
                            return false;
                        }
                    }

                    // An id of zero or less means create. Find returns a tracked entity, so the
                    // field changes below are written by SaveChanges.
                    var saveEntity = saveInfo.id > 0
                        ? saveCtxt.tbl_comment.Find(saveInfo.id)
                        : null;

                    // A positive id whose row no longer exists is refused rather than recreated
                    // under a new id.
                    if (saveInfo.id > 0 && saveEntity == null)
                    {
                        return false;
                    }

                    // An existing row must belong to the same user and chat set as the incoming
                    // info.
                    if (saveEntity != null && (saveEntity.comment_uid != saveInfo.uid || saveEntity.comment_chatset != saveInfo.chatset))
                    {
                        return false;
                    }

                    // In legacy mode, editing an existing note needs either whatsappmanagededit or
                    // the store confirming that the legacy account key may reach this note. New
                    // notes skip this check because saveEntity is still null.
                    if (!hasStableWhatsAppContext &&
                        saveEntity != null &&
                        !saveInfo.whatsappmanagededit &&
                        !store.CanAccessLegacyComment(
                            connection,
                            sqliteTransaction,
                            saveInfo.uid,
                            saveInfo.chatset,
                            saveInfo.id,
                            saveInfo.whatsapplegacyaccount))
                    {
                        return false;
                    }

                    if (saveEntity == null)
                    {
                        // A new note takes its usercode from the context's LegacyTitle in stable
                        // mode and from the input otherwise. A blank value refuses creation.
                        var savedUserCode = hasStableWhatsAppContext
                            ? saveInfo.whatsappcontext.LegacyTitle
                            : saveInfo.usercode;
                        if (string.IsNullOrWhiteSpace(savedUserCode))
                        {
                            return false;
                        }

                        // The id comes from DbUtil().buildNewId(), not from the database. The chat
                        // set name is set only here; later renames go through updateChatsetName.
                        saveEntity = new CommentEntity
                        {
                            comment_id = new DbUtil().buildNewId(),
                            comment_uid = saveInfo.uid,
                            comment_chatset = saveInfo.chatset,
                            comment_chatsetname = saveInfo.chatsetname,
                            comment_usercode = savedUserCode
                        };
                        saveCtxt.tbl_comment.Add(saveEntity);
                    }
                    else if (!hasStableWhatsAppContext &&
                        !store.HasBoundComment(
                            connection,
                            sqliteTransaction,
                            saveInfo.uid,
                            saveInfo.chatset,
                            saveInfo.id))
                    {
                        // In legacy mode an existing note's usercode is overwritten only when the
                        // store reports no identity bound to it. A bound note keeps its stored
                        // usercode.
                        saveEntity.comment_usercode = saveInfo.usercode;
                    }

                    // Surrounding whitespace is trimmed and a null display name is stored as an
                    // empty string.
                    saveEntity.comment_displayname = saveInfo.displayname?.Trim() ?? string.Empty;
                    saveEntity.comment_name = saveInfo.name;
                    saveEntity.comment_phone = saveInfo.phone;
                    saveEntity.comment_tags = saveInfo.tags;
                    saveEntity.comment_desc = saveInfo.desc;
                    saveEntity.comment_status = saveInfo.status;
                    // Local time; search and export compare their date ranges against this value.
                    saveEntity.comment_updatetime = DateTime.Now;

                    // This writes the note row inside the transaction before the identity is bound
                    // to its id.
                    saveCtxt.SaveChanges();
                    if (hasStableWhatsAppContext)
                    {
                        try
                        {
                            // A binding failure reported as InvalidOperationException becomes
                            // false. Because Commit is not reached, the note row written above is
                            // discarded as well.
                            store.BindToComment(
                                connection,
                                sqliteTransaction,
                                saveInfo.uid,
                                saveInfo.chatset,
                                saveInfo.whatsappcontext,
                                saveEntity.comment_id);
                        }
                        catch (InvalidOperationException)
                        {
                            return false;
                        }
                    }
                    // Commits only after the write and the binding have both succeeded.
                    transaction.Commit();

                    // Writes results back to the caller's object: the id (new or kept), the stored
                    // usercode and the trimmed display name, so a later save of the same object
                    // updates instead of creating. whatsappisbound becomes true after a
                    // stable-mode save and otherwise keeps its prior value; whatsappneedsbinding
                    // is cleared either way.
                    saveInfo.id = saveEntity.comment_id;
                    saveInfo.usercode = saveEntity.comment_usercode;
                    saveInfo.displayname = saveEntity.comment_displayname;
                    saveInfo.whatsappisbound = hasStableWhatsAppContext || saveInfo.whatsappisbound;
                    saveInfo.whatsappneedsbinding = false;
                    return true;
                }
            }
        }

        /// <summary>
        /// Builds a CommentInfo for a WhatsApp contact. Unstable contexts go to the legacy title
        /// lookup. Stable ones are resolved by the store on its own connection, outside any
        /// transaction. A match loads the stored note. No match gives a blank note prefilled with
        /// user, chat set, the chat set title from ChatSetHelper, the legacy title as usercode, and
        /// that title as phone when QiUtil.isInterPhoneNumber accepts it.
        /// </summary>
        public CommentInfo getWhatsAppCommentInfo(
            string userId,
            long chatsetId,
            Quaretia.Shared.Comments.WhatsAppCommentContext whatsappContext)
        {
            if (!WhatsAppCommentIdentity.HasStableIdentity(whatsappContext))
            {
                return getWhatsAppLegacyCommentInfo(
                    userId,
                    chatsetId,
                    whatsappContext.LegacyTitle,
                    whatsappContext.AccountKey);
            }

            var store = new WhatsAppCommentIdentityStore(QiUtil.getSqlitePath);
            var resolution = store.Resolve(userId, chatsetId, whatsappContext, allowLegacy: true);
            var getInfo = resolution.CommentId.HasValue
                ? getCommentInfo(userId, resolution.CommentId.Value)
                : new CommentInfo
                {
                    uid = userId,
                    chatset = chatsetId,
                    chatsetname = new ChatSetHelper().getChatSetTitle(chatsetId),
                    usercode = whatsappContext.LegacyTitle,
                    phone = QiUtil.isInterPhoneNumber(whatsappContext.LegacyTitle)
                        ? whatsappContext.LegacyTitle
                        : string.Empty
                };

            // Copies the four context fields into a new object, so later changes to the caller's
            // context do not alter the returned info. saveCommentInfo resolves from this copy
            // again when saving.
            getInfo.whatsappcontext = new Quaretia.Shared.Comments.WhatsAppCommentContext
            {
                AccountKey = whatsappContext.AccountKey,
                ContactKey = whatsappContext.ContactKey,
                DisplayName = whatsappContext.DisplayName,
                LegacyTitle = whatsappContext.LegacyTitle
            };
            // saveCommentInfo refuses to save while whatsappconflict is set.
            getInfo.whatsappneedsbinding = resolution.NeedsBinding;
            getInfo.whatsappisbound = resolution.IsBound;
            getInfo.whatsappconflict = resolution.HasConflict;
            // The contact's display name only fills in unsaved notes; a stored note keeps its own
            // display name.
            if (getInfo.id <= 0 && !string.IsNullOrWhiteSpace(whatsappContext.DisplayName))
            {
                getInfo.displayname = whatsappContext.DisplayName.Trim();
            }

            return getInfo;
        }

        /// <summary>
        /// Returns JSON for a WhatsApp contact. Unstable contexts use the legacy JSON path.
        /// Otherwise buildCommentJson receives the info and whether an existing, conflict-free note
        /// was found.
        /// </summary>
        public string getWhatsAppCommentJson(
            string userId,
            long chatsetId,
            Quaretia.Shared.Comments.WhatsAppCommentContext whatsappContext)
        {
            if (!WhatsAppCommentIdentity.HasStableIdentity(whatsappContext))
            {
                return getWhatsAppLegacyCommentJson(
                    userId,
                    chatsetId,
                    whatsappContext.LegacyTitle,
                    whatsappContext.AccountKey);
            }

            var info = getWhatsAppCommentInfo(userId, chatsetId, whatsappContext);
            return buildCommentJson(info, info.id > 0 && !info.whatsappconflict);
        }

        /// <summary>
        /// Finds a note by legacy title and flags ambiguity, so that saveCommentInfo will refuse
        /// writes that could land on the wrong note.
        /// </summary>
        public CommentInfo getWhatsAppLegacyCommentInfo(string userId, long chatsetId, string title, string nativeAccountKey = "")
        {
            using (CommentContext ctxt = new CommentContext())
            {
                // 缺少显式绑定时不能静默猜备注对象。昵称、备注名和电话号码都不是稳定联系人身份，
                // 会话创建时间也不能作为联系人创建时间。只有候选唯一且当前 webview 真源仍匹配时，
                // 才使用该唯一旧记录；否则保持一次性非稳定上下文，不显示、不创建。
                var candidateIds = ctxt.tbl_comment.AsNoTracking()
                    .Where(t => t.comment_uid == userId && t.comment_chatset == chatsetId && t.comment_usercode.ToLower() == title.ToLower())
                    .Select(t => t.comment_id)
                    .Take(2)
                    .ToList();
                // Take(2) is enough to tell none, one or several matches, and the title is
                // compared lowercased on both sides. Example: two notes titled "Ann" and "ANN"
                // give a count of 2, so a blank info with whatsappconflict true is returned. A
                // single match loads that note.
                var getInfo = candidateIds.Count == 1
                    ? getCommentInfo(userId, candidateIds[0])
                    : new CommentInfo
                    {
                        uid = userId,
                        chatset = chatsetId,
                        usercode = title,
                        chatsetname = new ChatSetHelper().getChatSetTitle(chatsetId),
                        phone = QiUtil.isInterPhoneNumber(title) ? title : string.Empty,
                        whatsappconflict = candidateIds.Count > 1
                    };
                // Kept on the info so saveCommentInfo can pass it to CanAccessLegacyComment.
                getInfo.whatsapplegacyaccount = nativeAccountKey;

                // A unique match is still flagged as a conflict when the store denies this account
                // key access to the note.
                if (getInfo.id > 0)
                {
                    var store = new WhatsAppCommentIdentityStore(QiUtil.getSqlitePath);
                    if (!store.CanAccessLegacyComment(userId, chatsetId, getInfo.id, nativeAccountKey))
                    {
                        getInfo.whatsappconflict = true;
                    }
                }

                return getInfo;
            }
        }

        public string getWhatsAppLegacyCommentJson(string userId, long chatsetId, string title, string nativeAccountKey = "")
        {
            // Only a unique, permitted match returns note JSON, via getCommentJson looked up again
            // by title. Every other case serializes a default CommentJsonObj.
            var info = getWhatsAppLegacyCommentInfo(userId, chatsetId, title, nativeAccountKey);
            if (info.id > 0 && !info.whatsappconflict)
            {
                return getCommentJson(userId, title, chatsetId);
            }

            return Newtonsoft.Json.JsonConvert.SerializeObject(new CommentJsonObj());
        }

        //获取客服状态枚举
        private string getStatusText(int status)
        {
            // Maps a stored status number to its display text through CustomerFollowUpStatuses.
            return CustomerFollowUpStatuses.GetText(status);
        }
        //获取客服状态集合
        public List<ComboOption> getStatusOptions()
        {
            // Values are written with the invariant culture so their text is the same under any
            // user locale.
            return CustomerFollowUpStatuses.All.Select(status => new ComboOption
            {
                Value = status.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Text = status.Text
            }).ToList();
        }
        //获取多选客服状态集合
        public List<ComboOption> getCheckboxStatusOptions()
        {
            // The multi-select list uses the same options as the single-select list.
            return getStatusOptions();
        }
        //获取查询
        public CommentSearchResult getSearchResult(CommentSearchInfo searchInfo)
        {   
            // Any exception, including a null searchKey failing at ToLower, is logged and yields
            // an empty CommentSearchResult.
            try
            {
                CommentSearchResult searchResult = new CommentSearchResult();
                using (CommentContext ctxt = new CommentContext())
                {
                    string uId = searchInfo.uId; 
                    bool isAll = searchInfo.isAll;
                    int searchStatus = searchInfo.status;
                    string searchKey = searchInfo.searchKey.ToLower();
                    var qry = ctxt.tbl_comment.AsNoTracking().Where(t => t.comment_uid == uId);
                    // When isAll is false, an empty chat set list applies no chat set filter, so
                    // every chat set is searched.
                    if (!isAll)
                    {
                        List<Int64> searchChatsSetIds = searchInfo.commenItems;
                        if (searchChatsSetIds.Count > 0)
                        {
                            qry = qry.Where(t => searchChatsSetIds.Contains(t.comment_chatset));
                        }
                    }

                    var startTime = searchInfo.startDay;
                    var endTime = searchInfo.endDay;
                    // The range applies only when the end is strictly after the start, and both
                    // bounds are inclusive. Equal or reversed bounds mean no time filter.
                    if (endTime > startTime)
                    {
                        qry = qry.Where(t => t.comment_updatetime >= startTime && t.comment_updatetime <= endTime);
                    }
                    // A status of zero or less means any status.
                    if (searchStatus > 0)
                    {
                        qry = qry.Where(t => t.comment_status == searchStatus);
                    }

                    if (!string.IsNullOrEmpty(searchKey))
                    {
                        // Case-insensitive substring match over usercode, display name, name and
                        // phone; a hit in any one keeps the row.
                        qry = qry.Where(t => t.comment_usercode.ToLower().Contains(searchKey) || t.comment_displayname.ToLower().Contains(searchKey)
                        || t.comment_name.ToLower().Contains(searchKey) || t.comment_phone.ToLower().Contains(searchKey));
                    }

                    int currPage = searchInfo.currPage;
                    // Forcing at least 1 keeps the page count division below from dividing by
                    // zero.
                    int pageSize = Math.Max(1, searchInfo.pageSize);
                    int count = qry.Count();
                    // Example: 45 matches with pageSize 20 give 2.25, rounded up to 3 pages. 0
                    // matches give 0, raised to 1 so the clamp below has a valid range.
                    int countPage = (int)Math.Ceiling((decimal)count / pageSize);
                    if (countPage <= 1)
                    {
                        countPage = 1;
                    }
                    // Out-of-range pages are pulled into range. Asking for page 5 of 3 gives page
                    // 3, skip 40, returning the last 5 of 45 items.
                    currPage = Math.Clamp(currPage, 1, countPage);
                    int skip = (currPage - 1) * pageSize;
                    // Ordering by id after update time keeps rows with equal times in a fixed
                    // order across pages.
                    qry = qry.OrderByDescending(t => t.comment_updatetime).ThenByDescending(t => t.comment_id);
                    List<CommentEntity> result = qry.Skip(skip).Take(pageSize).ToList();
                    List<CommentSearchItem> searchItems = new List<CommentSearchItem>();
                    if (result.Count > 0)
                    {
                        foreach (CommentEntity item in result)
                        {
                            CommentSearchItem searchItem = new CommentSearchItem();
                            searchItem.comment_id = item.comment_id.ToString();
                            searchItem.comment_chatset = item.comment_chatset.ToString();
                            searchItem.comment_chatsetname = item.comment_chatsetname;
                            searchItem.comment_usercode = item.comment_usercode;
                            searchItem.comment_displayname = item.comment_displayname;
                            searchItem.comment_name = item.comment_name;
                            searchItem.comment_phone = item.comment_phone;
                            searchItem.comment_tags = item.comment_tags;
                            string statusText = getStatusText(item.comment_status);
                            searchItem.comment_status = statusText;
                            searchItem.comment_id = item.comment_id.ToString();
                            searchItem.comment_updatetime = item.comment_updatetime.ToString("yyyy-MM-dd HH:mm:ss");
                            searchItems.Add(searchItem);
                        }
                    }
                    // count is the total number of matches, not the number of items on this page.
                    searchResult.count = count;
                    searchResult.currPage = currPage;
                    searchResult.countPage = countPage;
                    searchResult.items = searchItems;
                }
                return searchResult;
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "getSearchResult is error!");
                return new CommentSearchResult();
            }
        }
        //删除备注
        public bool delComments(List<Int64> ids)
        {
            // Returns true when at least one row was removed. ExecuteDelete runs one DELETE in the
            // database without loading entities, and an empty id list removes nothing and returns
            // false.
            bool flag = false;
            using (CommentContext dCtxt = new CommentContext())
            {
                // 删除
                int delResult = dCtxt.tbl_comment.Where(t => ids.Contains(t.comment_id)).ExecuteDelete();
                if (delResult > 0)
                {
                    flag = true;
                }
            }
            return flag;
        }

        //导出Excel
        public void exportExcel(CommentExportInfo exportInfo, string excelFilePath)
        {
            // Errors are logged and swallowed, so the caller gets no signal that the file was not
            // written.
            try
            {
                MemoryStream memoryStream = new MemoryStream();
                CommentSearchResult searchResult = new CommentSearchResult();
                using (CommentContext ctxt = new CommentContext())
                {
                    string uId = exportInfo.uId;
                    bool isAll = exportInfo.isAll;
                    // Unlike search, status is a multi-select list here; an empty list applies no
                    // status filter.
                    List<int> exportStatusItems = exportInfo.statusItems;
                    string exportSearchKey = exportInfo.searchKey.ToLower();
                    var qry = ctxt.tbl_comment.AsNoTracking().Where(t => t.comment_uid == uId);
                    if (!isAll)
                    {
                        List<Int64> exportChatsSetIds = exportInfo.commenItems;
                        if (exportChatsSetIds.Count > 0)
                        {
                            qry = qry.Where(t => exportChatsSetIds.Contains(t.comment_chatset));
                        }
                    }

                    // Widens the range to whole minutes. Example: a start of 09:15:42 becomes
                    // 09:15:00, and an end of 10:30:05 becomes 10:30:59.
                    var startTime = DateTime.Parse(exportInfo.startTime.ToString("yyyy-MM-dd HH:mm:00"));
                    var endTime = DateTime.Parse(exportInfo.endTime.ToString("yyyy-MM-dd HH:mm:59"));
                    if (endTime > startTime)
                    {
                        qry = qry.Where(t => t.comment_updatetime >= startTime && t.comment_updatetime <= endTime);
                    }
                    if (exportStatusItems.Count > 0)
                    {
                        qry = qry.Where(t => exportStatusItems.Contains(t.comment_status));
                    }
                    if (!string.IsNullOrEmpty(exportSearchKey))
                    {
                        qry = qry.Where(t => t.comment_usercode.ToLower().Contains(exportSearchKey) || t.comment_displayname.ToLower().Contains(exportSearchKey)
                        || t.comment_name.ToLower().Contains(exportSearchKey) || t.comment_phone.ToLower().Contains(exportSearchKey));
                    }
                    // No paging: every match is exported, newest update first.
                    qry = qry.OrderByDescending(t => t.comment_updatetime);

                    List<CommentEntity> dataResult = qry.ToList();
                    // The timestamped name stays on the DataTable; WriteExcelFile always names the
                    // sheet "Sheet1".
                    string sheetName = "备注导出_" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    DataTable newTable = new DataTable(sheetName);
                    // When nothing matches, no file is created.
                    if (dataResult.Count > 0)
                    {
                        newTable.Columns.Add("序号", typeof(int));
                        newTable.Columns.Add("昵称/用户标识", typeof(string));
                        newTable.Columns.Add("备注名", typeof(string));
                        newTable.Columns.Add("聊天窗口", typeof(string));
                        newTable.Columns.Add("电话号码", typeof(string));
                        newTable.Columns.Add("标签", typeof(string));
                        newTable.Columns.Add("当前状态", typeof(string));
                        newTable.Columns.Add("描述", typeof(string));
                        newTable.Columns.Add("更新时间", typeof(DateTime));
                        int index = 1;

                        foreach (CommentEntity item in dataResult)
                        {
                            // The identity column uses CommentSearchItem.comment_identity_display
                            // built from usercode and display name. Each text field gets a
                            // trailing space, so a null field becomes a single space.
                            string nameShow = (new CommentSearchItem { comment_usercode = item.comment_usercode, comment_displayname = item.comment_displayname }).comment_identity_display + " ";
                            string commentName = item.comment_name + " ";
                            string chatsetname = item.comment_chatsetname + " ";
                            string comment_phone = item.comment_phone + " ";
                            string tags = item.comment_tags + " ";
                            string statusText = getStatusText(item.comment_status);
                            string comment_desc = item.comment_desc + " ";
                            DateTime updatetime = item.comment_updatetime;
                            // Values follow the column order declared above, and index numbers the
                            // rows from 1.
                            newTable.Rows.Add(index, nameShow, commentName, chatsetname, comment_phone, tags, statusText, comment_desc, updatetime);
                            index += 1;
                        }
                        WriteExcelFile(excelFilePath, newTable);
                    }
                }
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "exportExcel is error,return null!");
                return;
            }
        }

        /// <summary>
        /// Writes the table as a single-sheet workbook: a header row of column names, then one row
        /// per data row. Every cell is stored as string text, so the number and date columns become
        /// text through ToString in the current culture. Failures are logged and return false.
        /// </summary>
        private bool WriteExcelFile(string excelSavePath, DataTable table)
        {
            try
            {
                using SpreadsheetDocument document = SpreadsheetDocument.Create(excelSavePath, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook);
                // The worksheet part is linked into the workbook through a Sheet entry that holds
                // its relationship id; a worksheet part without that entry is not listed as a
                // sheet.
                WorkbookPart workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();
                WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                SheetData sheetData = new SheetData();
                worksheetPart.Worksheet = new Worksheet(sheetData);
                Sheets sheets = workbookPart.Workbook.AppendChild(new Sheets());
                Sheet sheet = new Sheet() { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = 1, Name = "Sheet1" };
                sheets.Append(sheet);
                Row headerRow = new Row();
                // Header names are kept so each data row is read by column name in the same order
                // as the header.
                List<string> columns = [];
                foreach (DataColumn column in table.Columns)
                {
                    columns.Add(column.ColumnName);
                    Cell cell = new Cell { DataType = CellValues.String, CellValue = new CellValue(column.ColumnName) };
                    headerRow.AppendChild(cell);
                }
                sheetData.AppendChild(headerRow);
                foreach (DataRow dsrow in table.Rows)
                {
                    Row newRow = new Row();
                    foreach (String col in columns)
                    {
                        Cell cell = new Cell { DataType = CellValues.String, CellValue = new CellValue(dsrow[col].ToString()) };
                        newRow.AppendChild(cell);
                    }
                    sheetData.AppendChild(newRow);
                }
                // The using declaration disposes the document when the method returns, which
                // writes the package to excelSavePath.
                workbookPart.Workbook.Save();
                return true;
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "WriteExcelFile is error!");
                return false;
            }
        }

        //更新备注
        public void updateChatsetName(long chatSetId, string uId, string newChatsetTitle)
        {   
                // Runs one UPDATE that renames the stored chat set name on every note of this user
                // in that chat set. Notes store the name themselves, and saveCommentInfo sets it
                // only at creation.
                using (CommentContext ctxt = new CommentContext())
                {
                    var updateResult = ctxt.tbl_comment.Where(t => t.comment_chatset == chatSetId && t.comment_uid == uId)
                      .ExecuteUpdate(setters => setters.SetProperty(s => s.comment_chatsetname, newChatsetTitle));
                }
        }

        //是否开启备注
        public bool setChatsetIsOpen(Int64 chatsetId, string uId, bool isOpen)
        {
            // Upsert of the open switch: open is stored as 1, closed as 0. Returns true when
            // SaveChanges reports at least one affected row.
            bool flag = false;
            using (CommentChatsetContext upCtxt = new CommentChatsetContext())
            {
                int openValue = 0;
                if (isOpen)
                {
                    openValue = Convert.ToInt32(true);
                }
                var saveEntity = upCtxt.tbl_commentchatset.Where(t => t.commentchatset_id == chatsetId && t.commentchatset_uid == uId).FirstOrDefault();
                if (saveEntity != null)
                {
                    saveEntity.commentchatset_isopen = openValue;
                    // Update marks every property as modified, so the row is written and true is
                    // returned even when the stored value was already the same.
                    upCtxt.tbl_commentchatset.Update(saveEntity);
                    if (upCtxt.SaveChanges()>0)
                    {
                        flag = true;
                    }
                }
                else
                {
                    CommentChatsetEntity newEntity = new CommentChatsetEntity();
                    newEntity.commentchatset_id = chatsetId;
                    newEntity.commentchatset_uid = uId;
                    newEntity.commentchatset_isopen = openValue;
                    upCtxt.tbl_commentchatset.Add(newEntity);
                    if (upCtxt.SaveChanges() > 0)
                    {
                        flag = true;
                    }
                }
            }
            return flag;
        }

        public bool getChatsetIsOpen(Int64 chatsetId, string uId)
        {
            // Defaults to open. Only a stored 0 means closed, and any other value counts as open.
            bool isOpen = true;
            using (CommentChatsetContext upCtxt = new CommentChatsetContext())
            {
                var saveEntity = upCtxt.tbl_commentchatset.AsNoTracking().Where(t => t.commentchatset_id == chatsetId && t.commentchatset_uid == uId).FirstOrDefault();
                if (saveEntity != null)
                {
                    if (saveEntity.commentchatset_isopen == 0)
                    {
                        isOpen = false;
                    }
                }
                else
                {
                    // Reading has a side effect: a missing row is inserted as open (1), so the
                    // next call finds an explicit row.
                    CommentChatsetEntity newEntity = new CommentChatsetEntity();
                    newEntity.commentchatset_id = chatsetId;
                    newEntity.commentchatset_uid = uId;
                    newEntity.commentchatset_isopen = Convert.ToInt64(true);
                    upCtxt.tbl_commentchatset.Add(newEntity);
                    upCtxt.SaveChanges();
                }
            }

            return isOpen;
        }

    }
}
