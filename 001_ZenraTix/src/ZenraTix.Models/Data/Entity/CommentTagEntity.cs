/*
 * Stores a tag value with its owning user ID and last update time.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZenraTix.Models.Data.Entity
{
    /// <summary>
    /// 用户TAG
    /// </summary>
    internal class CommentTagEntity
    {
        /// <summary>
        /// This is the only key, so the table can hold at most one row per user ID.
        /// </summary>
        [Key]
        [Column(TypeName = "NVARCHAR2(128)")]
        [Description("当前用户ID")]
        public string tag_uid { get; set; } = string.Empty;
        /// <summary>
        /// Up to 80 characters by declared type.
        /// </summary>
        [Column(TypeName = "NVARCHAR2(80)")]
        [Description("Tag值")]
        public string tag_value { get; set; } = string.Empty;
        [Description("最后更新时间")]
        public DateTime tag_updatetime { get; set; } = DateTime.Now;
    }
}
