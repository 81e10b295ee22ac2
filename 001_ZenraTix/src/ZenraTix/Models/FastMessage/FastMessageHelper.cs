using Microsoft.EntityFrameworkCore;
using Quaretia.Shared.QuickReplies;
using ZenraTix.Models.Data;
using ZenraTix.Models.Data.Context;
using ZenraTix.Models.Data.Entity;
using ZenraTix.TransControls.Chat;

namespace ZenraTix.Models.FastMessage
{
    /// <summary>
    /// 快捷话术(tbl_message)数据操作
    /// </summary>
    internal class FastMessageHelper
    {
        private DbUtil? _dbUtil;
        private Curruser _currUser = new Curruser();

        private Curruser getCurrUser()
        {
            if (_currUser == null)
            {
                _currUser = new Curruser();
            }
            return _currUser;
        }

        private DbUtil getDbUtil()
        {
            if (_dbUtil == null)
            {
                _dbUtil = new DbUtil();
            }
            return _dbUtil;
        }

        //获取单条信息
        public FastMessageInfo getInfo(long messageId)
        {
            using (var context = new FastMessageContext())
            {
                var entity = context.tbl_message.AsNoTracking().FirstOrDefault(t => t.message_id == messageId);
                if (entity == null)
                {
                    return null;
                }
                return new FastMessageInfo
                {
                    message_id = entity.message_id,
                    message_uid = entity.message_uid,
                    message_code = entity.message_code,
                    message_title = entity.message_title,
                    message_text = entity.message_text
                };
            }
        }

        //验证标题和编码是否重复
        public bool validFastInfo(FastMessageInfo info)
        {
            var title = (info.message_title ?? string.Empty).Trim().ToLower();
            var code = (info.message_code ?? string.Empty).Trim().ToLower();
            using (var context = new FastMessageContext())
            {
                int isExist = context.tbl_message.AsNoTracking().Count(t =>
                    t.message_uid == info.message_uid
                    && t.message_id != info.message_id
                    && (t.message_title.Trim().ToLower() == title
                        || (code != "" && t.message_code.Trim().ToLower() == code)));
                return isExist == 0;
            }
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
                using (var context = new FastMessageContext())
                {
                    if (info.message_id > 0)
                    {
                        var entity = context.tbl_message.FirstOrDefault(t =>
                            t.message_id == info.message_id && t.message_uid == info.message_uid);
                        if (entity == null)
                        {
                            return false;
                        }
                        entity.message_code = info.message_code;
                        entity.message_title = info.message_title;
                        entity.message_text = info.message_text;
                    }
                    else
                    {
                        info.message_id = getDbUtil().buildNewId();
                        context.tbl_message.Add(new FastMessageEntity
                        {
                            message_id = info.message_id,
                            message_uid = info.message_uid,
                            message_code = info.message_code,
                            message_title = info.message_title,
                            message_text = info.message_text
                        });
                    }
                    return context.SaveChanges() > 0;
                }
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
            using (var context = new FastMessageContext())
            {
                var query = context.tbl_message.AsNoTracking().Where(t => t.message_uid == req.message_uid);
                var key = (req.searchkey ?? string.Empty).Trim();
                if (key.Length > 0)
                {
                    query = query.Where(t => t.message_title.Contains(key)
                        || t.message_code.Contains(key.ToUpper())
                        || t.message_text.Contains(key));
                }
                int total = query.Count();
                result.totalpage = Math.Max(1, (int)Math.Ceiling((double)total / pageSize));
                var pageNo = Math.Clamp(req.pageno, 1, result.totalpage);
                result.items = query.OrderBy(t => t.message_code).ThenBy(t => t.message_id)
                    .Skip((pageNo - 1) * pageSize).Take(pageSize)
                    .Select(t => new FastMessageItemInfo
                    {
                        message_id = t.message_id,
                        message_name = t.message_title,
                        pinyin_first_letter = t.message_code
                    }).ToList();
            }
            return result;
        }

        //删除
        public bool delInfo(List<long> ids, string uid)
        {
            try
            {
                using (var context = new FastMessageContext())
                {
                    var rows = context.tbl_message.Where(t => ids.Contains(t.message_id) && t.message_uid == uid).ToList();
                    if (rows.Count == 0)
                    {
                        return false;
                    }
                    context.tbl_message.RemoveRange(rows);
                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "删除快捷话术失败");
                return false;
            }
        }

        //导入Excel（标题、内容两列）
        public bool loadExcel(string path, string uid)
        {
            var preview = QuickReplyWorkbook.Preview(path);
            if (!preview.CanImport)
            {
                return false;
            }
            foreach (var reply in preview.Replies)
            {
                var info = new FastMessageInfo
                {
                    message_uid = uid,
                    message_code = QiUtil.getPinyinFirst(reply.Title, 10).ToUpperInvariant(),
                    message_title = reply.Title,
                    message_text = reply.Text
                };
                if (validFastInfo(info) && !saveFastInfo(info))
                {
                    return false;
                }
            }
            return true;
        }

        //聊天页快捷发送列表
        public IEnumerable<FastSendOutItem> getOutItems()
        {
            var uid = getCurrUser().getActiveCurrUser()?.curruser_uid ?? string.Empty;
            using (var context = new FastMessageContext())
            {
                return context.tbl_message.AsNoTracking().Where(t => t.message_uid == uid)
                    .OrderBy(t => t.message_code)
                    .Select(t => new FastSendOutItem
                    {
                        Pinyin = t.message_code,
                        Title = t.message_title,
                        Text = t.message_text
                    }).ToList();
            }
        }
    }
}
