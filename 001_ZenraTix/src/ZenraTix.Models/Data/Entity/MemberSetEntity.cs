/*
 * Holds a user's cache retention and default proxy settings: conversation and translation cache
 * days, plus proxy type, host, port and credentials.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZenraTix.Models.Data.Entity
{
    /// <summary>
    /// 会员缓存设置
    /// </summary>
    internal class MemberSetEntity
    {
        [Key]
        [Column(TypeName = "BIGINT")]
        [Description("ID")]
        public long memberset_id { get; set; }
        [Column(TypeName = "NVARCHAR2(64)")]
        [Description("当前用户ID")]
        public string memberset_uid { get; set; } = string.Empty;
        [Column(TypeName = "NVARCHAR2(64)")]
        [Description("当前用户名")]
        public string memberset_uname { get; set; } = string.Empty;
        /// <summary>
        /// A new object keeps the conversation cache for 7 days and the translation cache for 30
        /// days by default.
        /// </summary>
        [Column(TypeName = "NVARCHAR2(320)")]
        [Description("对话缓存天数")]
        public int memberset_cachedays { get; set; } = 7;
        [Description("翻译缓存天数")]
        public int memberset_trcachedays { get; set; } = 30;
        /// <summary>
        /// Int flag defaulting to 0, while ChatsetEntity's proxy switch is a bool, so callers
        /// compare this one with numbers.
        /// </summary>
        [Description("是否启用代理")]
        public int memberset_isproxy { get; set; }
        /// <summary>
        /// Same proxy defaults as ChatsetEntity: type http and every other proxy field empty.
        /// </summary>
        [Description("代理类理")]
        public string memberset_proxytype { get; set; } = "http";
        [Description("代理主机")]
        public string memberset_proxyhost { get; set; } = string.Empty;
        [Description("代理端口")]
        public string memberset_proxyport { get; set; } = string.Empty;
        [Description("代理用户名")]
        public string memberset_proxyusername { get; set; } = string.Empty;
        [Description("代理密码")]
        public string memberset_proxypassword { get; set; } = string.Empty;
        /// <summary>
        /// Local construction time by default.
        /// </summary>
        [Description("更新时间")]
        public DateTime memberset_updatetime { get; set; } = DateTime.Now;
    }
}
