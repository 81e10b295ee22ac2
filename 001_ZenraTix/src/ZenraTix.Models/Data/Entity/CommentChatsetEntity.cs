/*
 * Keeps one switch per chat setting for whether user notes are open, keyed by the chat setting's
 * id.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZenraTix.Models.Data.Entity
{
    /// <summary>
    /// 用户备注
    /// </summary>
    internal class CommentChatsetEntity
    {
        [Key]
        [Column(TypeName = "BIGINT")]
        [Description("ChatsetID")]
        public long commentchatset_id { get; set; }
        [Column(TypeName = "NVARCHAR2(128)")]
        [Description("当前用户ID")]
        public string commentchatset_uid { get; set; } = string.Empty;
        /// <summary>
        /// Declared TINYINT but held as long, so callers compare it with numbers rather than
        /// booleans.
        /// </summary>
        [Column(TypeName = "TINYINT")]
        [Description("是否打开备注")]
        public long commentchatset_isopen { get; set; }
    }
}
