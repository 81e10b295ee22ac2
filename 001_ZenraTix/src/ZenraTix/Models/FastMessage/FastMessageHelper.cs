using Quaretia.Shared.QuickReplies;
using ZenraTix.Models.Data;
using ZenraTix.Models.QuickReplies;
using ZenraTix.TransControls.Chat;

namespace ZenraTix.Models.FastMessage
{
    /// <summary>
    /// 快捷话术数据操作：本地话术库 tbl_local_reply（LocalQuickReplyStore，导入导出与聊天回复框同用此库；
    /// 旧版 tbl_message 由 QuickReplyLibrary.Open 迁入）
    /// </summary>
    internal class FastMessageHelper
    {
        private Curruser _currUser = new Curruser();

        private Curruser getCurrUser()
        {
            if (_currUser == null)
            {
                _currUser = new Curruser();
            }
            return _currUser;
        }

        //获取单条信息
        public FastMessageInfo getInfo(long messageId)
        {
            var uid = QuickReplyLibrary.UserId;
            var store = QuickReplyLibrary.Open();
            var reply = store.List(uid).FirstOrDefault(t => t.Id == messageId);
            if (reply == null)
            {
                return null;
            }
            var rule = store.Rules(uid).FirstOrDefault(t => t.ReplyKey == reply.Key);
            return new FastMessageInfo
            {
                message_id = reply.Id,
                message_uid = uid,
                message_code = reply.Code,
                message_shortcut = reply.Shortcut,
                message_share_code = reply.ShareCode,
                message_scope = reply.Scope,
                message_title = reply.Title,
                message_text = reply.Text,
                message_group = reply.Group,
                message_language = reply.Language,
                message_keywords = reply.Keywords,
                message_activity_code = reply.ActivityCode,
                message_priority = reply.Priority,
                message_enabled = reply.Enabled,
                message_updated_at = reply.UpdatedAtUtc,
                rule_enabled = rule?.Enabled ?? false,
                rule_terms = rule?.Terms ?? string.Empty,
                rule_trigger_language = rule?.TriggerLanguage ?? string.Empty,
                rule_platform = rule?.Platform ?? string.Empty,
                rule_match_mode = rule?.MatchMode ?? "contains",
                rule_cooldown = rule?.CooldownSeconds ?? 0
            };
        }

        //验证同语种下标题、助记码，以及公司话术的共享编码是否重复
        public bool validFastInfo(FastMessageInfo info)
        {
            var title = (info.message_title ?? string.Empty).Trim().ToLower();
            var code = (info.message_code ?? string.Empty).Trim().ToLower();
            var share = info.message_scope == "company" ? (info.message_share_code ?? string.Empty).Trim().ToLower() : string.Empty;
            return !QuickReplyLibrary.Open().List(info.message_uid).Any(t =>
                t.Id != info.message_id
                && ((t.Language == info.message_language
                        && (t.Title.Trim().ToLower() == title || (code != "" && t.Code.Trim().ToLower() == code)))
                    || (share != "" && t.Scope == "company" && t.ShareCode.Trim().ToLower() == share)));
        }

        //保存（新增或修改）
        public bool saveFastInfo(FastMessageInfo info)
        {
            //公司话术由主账号维护
            if (string.Equals(info.message_scope, "company", StringComparison.OrdinalIgnoreCase)
                && getCurrUser().getActiveCurrUser()?.curruser_ischild == true)
            {
                return false;
            }
            try
            {
                var store = QuickReplyLibrary.Open();
                var old = store.List(info.message_uid).FirstOrDefault(t => t.Id == info.message_id);
                if (info.message_id > 0 && old == null)
                {
                    return false;
                }
                var reply = new LocalQuickReply
                {
                    Key = old?.Key ?? Guid.NewGuid().ToString("N"),
                    Title = info.message_title,
                    Group = info.message_group,
                    Code = info.message_code,
                    Shortcut = info.message_shortcut,
                    ShareCode = info.message_share_code,
                    Scope = info.message_scope,
                    Language = info.message_language,
                    Text = info.message_text,
                    Keywords = info.message_keywords,
                    ActivityCode = info.message_activity_code,
                    Priority = info.message_priority,
                    Enabled = info.message_enabled
                };
                //导入按归属合并（公司按共享编码，个人按话术ID），归属或共享编码改了就先删旧行，保留同一话术ID
                if (old != null && (old.Scope != reply.Scope || old.ShareCode != reply.ShareCode))
                {
                    store.Delete(info.message_uid, new[] { old.Id });
                }
                var rules = info.rule_enabled
                    ? new[] { new LocalReplyRule { ReplyKey = reply.Key, Platform = info.rule_platform, TriggerLanguage = info.rule_trigger_language, MatchMode = info.rule_match_mode, Terms = info.rule_terms, CooldownSeconds = info.rule_cooldown } }
                    : Array.Empty<LocalReplyRule>();
                var counts = store.Import(info.message_uid, new[] { reply }, rules, true);
                return counts.Added + counts.Updated > 0;
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "保存快捷话术失败");
                return false;
            }
        }

        //分页列表
        public FastMessageGridInfo getGridInfo(FastMessageGridRequest req)
        {
            var result = new FastMessageGridInfo();
            var pageSize = req.pagesize > 0 ? req.pagesize : 30;
            var query = QuickReplyLibrary.Open().List(req.message_uid).Where(t => req.include_disabled || t.Enabled);
            var key = (req.searchkey ?? string.Empty).Trim();
            if (key.Length > 0)
            {
                query = query.Where(t => t.Title.Contains(key, StringComparison.OrdinalIgnoreCase)
                    || t.Code.Contains(key, StringComparison.OrdinalIgnoreCase)
                    || t.Shortcut.Contains(key, StringComparison.OrdinalIgnoreCase)
                    || t.ShareCode.Contains(key, StringComparison.OrdinalIgnoreCase)
                    || t.Text.Contains(key, StringComparison.OrdinalIgnoreCase));
            }
            var rows = (req.sort_by_share_code ? LocalQuickReplyOrdering.ByShareCode(query) : query.OrderBy(t => t.Code).ThenBy(t => t.Id)).ToList();
            result.totalpage = Math.Max(1, (int)Math.Ceiling((double)rows.Count / pageSize));
            var pageNo = Math.Clamp(req.pageno, 1, result.totalpage);
            result.items = rows.Skip((pageNo - 1) * pageSize).Take(pageSize)
                .Select(t => new FastMessageItemInfo
                {
                    message_id = t.Id,
                    message_name = t.Title,
                    quick_select_code = t.Shortcut,
                    pinyin_first_letter = t.Code,
                    show_channel = t.Scope == "company" ? "是" : "否",
                    company_code = t.ShareCode,
                    language = t.Language,
                    use_status = t.Enabled,
                    mtime = t.UpdatedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                }).ToList();
            return result;
        }

        //删除
        public bool delInfo(List<long> ids, string uid)
        {
            try
            {
                return QuickReplyLibrary.Open().Delete(uid, ids) > 0;
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "删除快捷话术失败");
                return false;
            }
        }

        //导入Excel（快捷话术模板）
        public bool loadExcel(string path, string uid)
        {
            var preview = QuickReplyWorkbook.PreviewTemplateFormat(path, title => QiUtil.getPinyinFirst(title, 10));
            if (preview.Errors.Count > 0 || preview.Replies.Count == 0)
            {
                return false;
            }
            QuickReplyLibrary.Open().Import(uid, preview.Replies, preview.Rules, true);
            return true;
        }

        //聊天页快捷发送列表
        public IEnumerable<FastSendOutItem> getOutItems()
        {
            return QuickReplyLibrary.Open().List(QuickReplyLibrary.UserId).Where(t => t.Enabled)
                .OrderBy(t => t.Code)
                .Select(t => new FastSendOutItem
                {
                    Pinyin = t.Code,
                    Title = t.Title,
                    Text = t.Text
                }).ToList();
        }
    }
}
