/*
 * Describes a user's chat group with a sort position, title, code and detail text;
 * ChatsetEntity.chatset_groupid is a BIGINT like chatgroup_id.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZenraTix.Models.Data.Entity
{
    /// <summary>
    /// 聊天分组
    /// </summary>
    internal class ChatgroupEntity
    {
        [Key]
        [Column(TypeName = "BIGINT")]
        [Description("ID")]
        public long chatgroup_id { get; set; }
        [Column(TypeName = "NVARCHAR2(64)")]
        [Description("当前用户ID")]
        public string chatgroup_uid { get; set; } = string.Empty;
        /// <summary>
        /// Plain int order value; nothing here makes it unique per user, so two groups can share a
        /// position.
        /// </summary>
        [Description("排序")]
        public int chatgroup_inx { get; set; }
        [Column(TypeName = "NVARCHAR2(120)")]
        [Description("分组标题")]
        public string chatgroup_title { get; set; } = string.Empty;
        [Description("编码")]
        public string chatgroup_code { get; set; } = string.Empty;
        [Description("分组描述")]
        public string chatgroup_detail { get; set; } = string.Empty;
        /// <summary>
        /// Local time at construction by default.
        /// </summary>
        [Description("更新时间")]
        public DateTime chatgroup_updatetime { get; set; } = DateTime.Now;
    }
}
