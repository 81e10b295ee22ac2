/*
 * Records one chat message per row, tying a user, chat setting and page ID to a direction flag and
 * the two text values chatlog_source and chatlog_target.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZenraTix.Models.Data.Entity
{
    /// <summary>
    /// 聊天记录
    /// </summary>
    internal class ChatLogEntity
    {
        [Key]
        [Column(TypeName = "BIGINT")]
        [Description("ID")]
        public long chatlog_id { get; set; }
        [Column(TypeName = "NVARCHAR2(64)")]
        [Description("当前用户ID")]
        public string chatlog_uid { get; set; } = string.Empty;
        [Column(TypeName = "NVARCHAR2(64)")]
        [Description("聊天设置ID")]
        public string chatlog_chatid { get; set; } = string.Empty;
        [Column(TypeName = "NVARCHAR2(300)")]
        [Description("页面ID")]
        public string chatlog_pageid { get; set; } = string.Empty;
        /// <summary>
        /// Stored as TINYINT but held as int; nothing here limits it to the 0 and 1 values the
        /// description lists.
        /// </summary>
        [Column(TypeName = "TINYINT")]
        [Description("类型 0：接收 1：发送")]
        public int chatlog_type { get; set; }
        [Description("源语言")]
        public string chatlog_source { get; set; } = string.Empty;
        [Description("翻译语言")]
        public string chatlog_target { get; set; } = string.Empty;
        /// <summary>
        /// Set to local construction time unless the caller assigns it.
        /// </summary>
        [Description("创建时间")]
        public DateTime chatlog_createtime { get; set; } = DateTime.Now;
    }
}
