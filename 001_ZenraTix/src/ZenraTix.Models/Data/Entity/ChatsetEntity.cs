/*
 * Stores one chat window's settings: owner, group and sort order, title, platform and type,
 * optional custom browser URL, languages and colours, feature toggles and proxy details.
 * CommentEntity.comment_chatset and CommentChatsetEntity's key are BIGINT columns typed to match
 * its id.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZenraTix.Models.Data.Entity
{
    /// <summary>
    /// 聊天设置
    /// </summary>
    internal class ChatsetEntity
    {
        [Key]
        [Column(TypeName = "BIGINT")]
        [Description("ID")]
        public long chatset_id { get; set; }
        [Column(TypeName = "NVARCHAR2(64)")]
        [Description("当前用户ID")]
        public string chatset_uid { get; set; } = string.Empty;
        [Column(TypeName = "BOOL")]
        [Description("是否自定义浏览器")]
        public bool chatset_iscustom { get; set; }
        /// <summary>
        /// BIGINT like ChatgroupEntity.chatgroup_id; a new object holds 0 until a group is
        /// assigned.
        /// </summary>
        [Column(TypeName = "BIGINT")]
        [Description("聊天分组ID")]
        public long chatset_groupid { get; set; }
        [Description("会员ID")]
        public string chatset_accountid { get; set; } = string.Empty;
        [Description("排序")]
        public int chatset_inx { get; set; }
        [Column(TypeName = "NVARCHAR2(120)")]
        [Description("聊天标题")]
        public string chatset_title { get; set; } = string.Empty;
        [Description("翻译平台")]
        public string chatset_platform { get; set; } = string.Empty;
        /// <summary>
        /// Empty string by default, so a setting without a custom browser saves an empty URL rather
        /// than null.
        /// </summary>
        [Column(TypeName = "NVARCHAR2(320)")]
        [Description("自定义浏览器URL")]
        public string chatset_url { get; set; } = string.Empty;
        [Column(TypeName = "NVARCHAR2(30)")]
        [Description("聊天类型")]
        public string chatset_type { get; set; } = string.Empty;
        [Column(TypeName = "BOOL")]
        [Description("是否默认打开翻译")]
        public bool chatset_isopen { get; set; }
        [Description("本方语言")]
        public string chatset_selflang { get; set; } = string.Empty;
        [Description("本方（发送）颜色")]
        public string chatset_selfcolor { get; set; } = string.Empty;
        [Description("对方语言")]
        public string chatset_targetlang { get; set; } = string.Empty;
        [Description("对方（接收）颜色")]
        public string chatset_targetcolor { get; set; } = string.Empty;
        [Column(TypeName = "BOOL")]
        [Description("分组是否翻译 false：分组不翻译 true：分组翻译")]
        public bool chatset_isgrouptrans { get; set; }
        [Column(TypeName = "BOOL")]
        [Description("备注是否打开 false：不的开 true：已打开")]
        public bool chatset_iscomment { get; set; }
        /// <summary>
        /// These two flags carry no Description; like the other BOOL columns they default to false.
        /// </summary>
        [Column(TypeName = "BOOL")]
        public bool chatset_archive_trans { get; set; }
        [Column(TypeName = "BOOL")]
        public bool chatset_archive_notify { get; set; }
        [Description("是否使用代理")]
        public bool chatset_isproxy { get; set; }
        /// <summary>
        /// New objects start with proxy type http and an empty host, port and credentials, and
        /// chatset_isproxy is false by default.
        /// </summary>
        [Description("代理类型")]
        public string chatset_proxytype { get; set; } = "http";
        [Description("代理地址")]
        public string chatset_proxyhost { get; set; } = string.Empty;
        /// <summary>
        /// The port is kept as a string, so any numeric check or parse is left to the caller.
        /// </summary>
        [Description("代理接口")]
        public string chatset_proxyport { get; set; } = string.Empty;
        [Description("代理用户名")]
        public string chatset_proxyusername { get; set; } = string.Empty;
        [Description("代理密码")]
        public string chatset_proxypassword { get; set; } = string.Empty;
        /// <summary>
        /// Local construction time by default.
        /// </summary>
        [Description("更新时间")]
        public DateTime chatset_updatetime { get; set; } = DateTime.Now;
    }
}
