/*
 * Defines one cached translation row: a source text with its platform, language pair and result,
 * owned by a user ID and exposed by ChatCacheContext as tbl_chatcache.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZenraTix.Models.Data.Entity
{
    /// <summary>
    /// 聊天缓存
    /// </summary>
    internal class ChatCacheEntity
    {
        [Key]
        [Column(TypeName = "BIGINT")]
        [Description("ID")]
        public long chatcache_id { get; set; }
        /// <summary>
        /// SQLite does not enforce the 64 in this declared type; the declared type only gives the
        /// column text affinity.
        /// </summary>
        [Column(TypeName = "NVARCHAR2(64)")]
        [Description("当前用户ID")]
        public string chatcache_uid { get; set; } = string.Empty;
        [Description("翻译平台代码")]
        public string chatcache_platform { get; set; } = string.Empty;
        [Description("源语言")]
        public string chatcache_sourcelang { get; set; } = string.Empty;
        [Description("目标语言")]
        public string chatcache_targetlang { get; set; } = string.Empty;
        [Description("源文本")]
        public string chatcache_source { get; set; } = string.Empty;
        [Description("目标文本")]
        public int chatcache_times { get; set; }
        [Description("目标文本")]
        public string chatcache_target { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to local time when the object is constructed, not when it is saved.
        /// </summary>
        [Description("更新时间")]
        public DateTime chatcache_updatetime { get; set; } = DateTime.Now;
    }
}
