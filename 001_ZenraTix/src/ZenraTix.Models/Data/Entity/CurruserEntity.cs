/*
 * Caches a logged-in account: its IDs, name, token, parent link for sub-accounts, member level,
 * expiry and whether it is the active one; unlike the other entities here, it is public.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZenraTix.Models.Data.Entity
{
    /// <summary>
    /// 登录账号缓存
    /// </summary>
    public class CurruserEntity
    {
        [Key]
        [Column(TypeName = "BIGINT")]
        [Description("ID")]
        public long curruser_id { get; set; }
        [Column(TypeName = "NVARCHAR2(128)")]
        [Description("当前用户ID")]
        public string curruser_uid { get; set; } = string.Empty;
        [Column(TypeName = "NVARCHAR2(128)")]
        [Description("当前用户名")]
        public string curruser_uname { get; set; } = string.Empty;
        /// <summary>
        /// Declared up to 320 characters.
        /// </summary>
        [Column(TypeName = "NVARCHAR2(320)")]
        [Description("Token")]
        public string curruser_token { get; set; } = string.Empty;
        [Description("是否为子账号")]
        public bool curruser_ischild { get; set; }
        [Description("父ID")]
        public string curruser_parentid { get; set; } = string.Empty;
        [Description("父用户名")]
        public string curruser_parentname { get; set; } = string.Empty;
        [Description("子会员数量")]
        public int curruser_childrennum { get; set; }
        [Description("会员级别")]
        public string curruser_userlevel { get; set; } = string.Empty;
        [Description("级别名称")]
        public string curruser_levelname { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to the construction moment, so a new object reads as already at its expiry time
        /// until a real value is assigned.
        /// </summary>
        [Description("超时时间")]
        public DateTime curruser_expires { get; set; } = DateTime.Now;
        [Description("创建时间")]
        public DateTime curruser_createtime { get; set; } = DateTime.Now;
        /// <summary>
        /// Nothing in this class stops several rows from being marked active at once.
        /// </summary>
        [Description("是否为当前用户")]
        public bool curruser_isactive { get; set; }

    }
}
