using System.Text.Json;
using ZenraTix.Models.Api.Member;
using ZenraTix.Models.Data.Context;
using ZenraTix.Models.Data.Entity;

namespace ZenraTix.Models.Data
{
    /// <summary>
    /// 当前登录用户(tbl_curruser)及记住密码数据操作
    /// </summary>
    internal class Curruser
    {
        private const string RemindFileName = "remind.json";
        private const string RemindKey = "ZenraTix.RemindLogin";
        private static readonly object _sync = new object();
        private static CurruserEntity? _activeUser;

        /// <summary>
        /// 当前活动用户（有缓存）
        /// </summary>
        public CurruserEntity? getActiveCurrUser()
        {
            lock (_sync)
            {
                if (_activeUser == null)
                {
                    using CurruserContext db = new CurruserContext();
                    _activeUser = db.tbl_curruser.Where(t => t.curruser_isactive)
                        .OrderByDescending(t => t.curruser_id).FirstOrDefault();
                }
                return _activeUser;
            }
        }

        /// <summary>
        /// 登录成功后保存为当前用户，其它记录取消激活
        /// </summary>
        public bool setActiveCurrUser(AuthInfo info)
        {
            lock (_sync)
            {
                using CurruserContext db = new CurruserContext();
                foreach (var row in db.tbl_curruser.Where(t => t.curruser_isactive))
                {
                    row.curruser_isactive = false;
                }
                var entity = new CurruserEntity
                {
                    curruser_id = new DbUtil().buildNewId(),
                    curruser_uid = info.userid,
                    curruser_uname = info.username,
                    curruser_token = info.token,
                    curruser_ischild = info.ischild,
                    curruser_parentid = info.parendid,
                    curruser_parentname = info.parentname,
                    curruser_childrennum = info.childrennum,
                    curruser_userlevel = info.userlevel,
                    curruser_levelname = info.userlevelname,
                    curruser_expires = info.expires,
                    curruser_createtime = DateTime.Now,
                    curruser_isactive = true
                };
                db.Add(entity);
                bool ret = db.SaveChanges() > 0;
                _activeUser = entity;
                return ret;
            }
        }

        /// <summary>
        /// 退出登录时清除缓存
        /// </summary>
        public void clearCachedCurruser()
        {
            lock (_sync)
            {
                _activeUser = null;
            }
        }

        /// <summary>
        /// 读取记住的登录信息
        /// </summary>
        public RemindLoginInfo? getRemindInfo()
        {
            try
            {
                string path = Path.Combine(QiUtil.getAppRootPath(), RemindFileName);
                if (!File.Exists(path))
                {
                    return null;
                }
                var info = JsonSerializer.Deserialize<RemindLoginInfo>(File.ReadAllText(path));
                if (info != null && !string.IsNullOrEmpty(info.password))
                {
                    info.password = AesUtil.Decrypt(info.password, RemindKey);
                }
                return info;
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "读取记住密码失败");
                return null;
            }
        }

        /// <summary>
        /// 保存记住的登录信息（密码AES加密；不记住时只保留用户名）
        /// </summary>
        public void setRemindInfo(bool isRemind, string username, string password)
        {
            var info = new RemindLoginInfo
            {
                isremind = isRemind,
                username = username,
                password = isRemind ? AesUtil.Encrypt(password, RemindKey) : string.Empty
            };
            File.WriteAllText(Path.Combine(QiUtil.getAppRootPath(), RemindFileName), JsonSerializer.Serialize(info));
        }
    }
}
