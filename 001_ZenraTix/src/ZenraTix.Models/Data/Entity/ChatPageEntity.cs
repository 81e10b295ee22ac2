/*
 * Holds per-page translation settings: for a user, chat setting and page ID, it records which
 * translation account, platform, own language and other-side language apply.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZenraTix.Models.Data.Entity
{
    /// <summary>
    /// 聊天Page
    /// </summary>
    internal class ChatPageEntity
    {
        [Key]
        [Column(TypeName = "BIGINT")]
        [Description("ID")]
        public long chatpage_id { get; set; }
        /// <summary>
        /// uid, chatid and pageid use the same types and lengths as the matching ChatLogEntity
        /// columns, so log rows and page rows can be joined on them.
        /// </summary>
        [Column(TypeName = "NVARCHAR2(64)")]
        [Description("当前用户ID")]
        public string chatpage_uid { get; set; } = string.Empty;
        [Column(TypeName = "NVARCHAR2(64)")]
        [Description("聊天设置ID")]
        public string chatpage_chatid { get; set; } = string.Empty;
        [Column(TypeName = "NVARCHAR2(300)")]
        [Description("页面ID")]
        public string chatpage_pageid { get; set; } = string.Empty;
        [Description("翻译会员ID")]
        public string chatpage_accountid { get; set; } = string.Empty;
        [Description("翻译平台代码")]
        public string chatpage_platform { get; set; } = string.Empty;
        [Description("本方语言")]
        public string chatpage_selflang { get; set; } = string.Empty;
        [Description("对方语言")]
        public string chatpage_targetlang { get; set; } = string.Empty;
        /// <summary>
        /// Starts at local construction time.
        /// </summary>
        [Description("更新时间")]
        public DateTime chatpage_updatetime { get; set; } = DateTime.Now;
    }
}
