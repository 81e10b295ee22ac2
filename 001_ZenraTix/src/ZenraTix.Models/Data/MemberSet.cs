/*
 * Reads and writes per-account settings rows (cache days and proxy settings), opening a new
 * MemberSetContext for each call. Adding a row stamps a new id, the active user's uid and name,
 * and the current time; saving only refreshes the time before updating. Both lookups insert a
 * default row when the account has none, then return the row with the largest id, or a new blank
 * entity if the query still finds nothing.
 */
using Microsoft.EntityFrameworkCore;
using Serilog;
using System;
using System.Linq;
using System.Text.Json;
using ZenraTix.Models.Data;
using ZenraTix.Models.Data.Context;
using ZenraTix.Models.Data.Entity;

namespace ZenraTix.Models.Data
{
    /// <summary>
    /// Curruser数据操作
    /// </summary>
    internal class MemberSet
    {
        private DbUtil _dbUtil;
        private Curruser _currUser;

        public MemberSet()
        {
            _dbUtil = new DbUtil();
            _currUser = new Curruser();
        }

        /// <summary>
        /// Recreates the helper only if the field has been set to null, since the constructor
        /// already fills it.
        /// </summary>
        private DbUtil getDbUtil()
        {
            if (_dbUtil == null)
            {
                _dbUtil = new DbUtil();
            }
            return _dbUtil;
        }
        private Curruser getCurruser()
        {
            if (_currUser == null)
            {
                _currUser = new Curruser();
            }
            return _currUser;
        }
        /// <summary>
        /// 添加
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public bool addMemberSet(MemberSetEntity entity)
        {
            bool ret = false;
            // These three values overwrite whatever the caller put in the entity, so the row
            // always belongs to the active user at the time of the call.
            entity.memberset_id = this.getDbUtil().buildNewId();
            entity.memberset_uid = this.getCurruser().getActiveCurrUser().curruser_uid;
            entity.memberset_uname = this.getCurruser().getActiveCurrUser().curruser_uname;
            entity.memberset_updatetime = DateTime.Now;
            using (MemberSetContext db = new MemberSetContext())
            {
                db.Add(entity);
                // SaveChanges returns the number of written entries, so any positive count counts
                // as success.
                if (db.SaveChanges() > 0)
                {
                    ret = true;
                }
            }
            return ret;
        }
        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public bool saveMemberSet(MemberSetEntity entity)
        {
            bool ret = false;
            // Only the timestamp is set here; Update relies on the caller's entity already
            // carrying its id as the key.
            entity.memberset_updatetime = DateTime.Now;
            using (MemberSetContext db = new MemberSetContext())
            {
                db.Update(entity);
                if (db.SaveChanges() > 0)
                {
                    ret = true; ;
                }
            }
            return ret;
        }

        /// <summary>
        /// 当前用户最新配置记录
        /// </summary>
        /// <returns></returns>
        public MemberSetEntity getMembersetInfo()
        {
            MemberSetEntity ret = new MemberSetEntity();
            using (MemberSetContext db = new MemberSetContext())
            {

                // The query is deferred, so Count and the later FirstOrDefault each run it against
                // the database, and the second run sees any row inserted in between through
                // another context.
                var res = db.tbl_memberset.Where(t => t.memberset_uid == this.getCurruser().getActiveCurrUser().curruser_uid);

                if (res.Count() == 0)
                {
                    MemberSetEntity entity = new MemberSetEntity();
                    // Defaults are 7 cache days, 30 trcache days, proxy off with type "http", and
                    // empty host, port and credentials.
                    entity.memberset_cachedays = 7;
                    entity.memberset_trcachedays = 30;
                    entity.memberset_isproxy = 0;
                    entity.memberset_proxytype = "http";
                    entity.memberset_proxyhost = "";
                    entity.memberset_proxyport = "";
                    entity.memberset_proxyusername = "";
                    entity.memberset_proxypassword = "";
                    this.addMemberSet(entity);
                }

                // The largest memberset_id is taken as the latest record.
                var info = res.OrderByDescending(t => t.memberset_id).FirstOrDefault();
                if (info != null)
                {
                    ret = info;
                }
            }
            // If nothing is found, for example because the insert failed, the caller gets a new
            // blank entity rather than null.
            return ret;
        }

        /// <summary>
        /// 获取当前账号配置信息
        /// </summary>
        /// <param name="uid">当前账号</param>
        /// <returns></returns>
        public MemberSetEntity getMembersetInfo(string uid)
        {
            MemberSetEntity ret = new MemberSetEntity();
            using (MemberSetContext db = new MemberSetContext())
            {

                var res = db.tbl_memberset.Where(t => t.memberset_uid == uid);

                if (res.Count() == 0)
                {
                    MemberSetEntity entity = new MemberSetEntity();
                    entity.memberset_cachedays = 7;
                    entity.memberset_trcachedays = 30;
                    entity.memberset_isproxy = 0;
                    entity.memberset_proxytype = "http";
                    entity.memberset_proxyhost = "";
                    entity.memberset_proxyport = "";
                    entity.memberset_proxyusername = "";
                    entity.memberset_proxypassword = "";
                    // addMemberSet stamps the active user's uid, so when that differs from uid the
                    // row is reassigned and saved; e.g. active user "A" and uid "B" inserts under
                    // "A", then updates to "B".
                    if (this.addMemberSet(entity) && entity.memberset_uid != uid)
                    {
                        entity.memberset_uid = uid;
                        this.saveMemberSet(entity);
                    }
                }

                // Re-running the deferred query here picks up the row just written for uid.
                var info = res.OrderByDescending(t => t.memberset_id).FirstOrDefault();
                if (info != null)
                {
                    ret = info;
                }
            }
            return ret;
        }


    }
}
