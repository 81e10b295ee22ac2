/*
 * Stores a user's quick message, made of a code, a title and text, keyed by a long ID.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZenraTix.Models.Data.Entity
{
    /// <summary>
    /// 快捷信息
    /// </summary>
    internal class FastMessageEntity
    {
        [Key]
        [Column(TypeName = "BIGINT")]
        [Description("ID")]
        public long message_id { get; set; }
        /// <summary>
        /// Unlike most entities here, these string columns have no declared type or length, and the
        /// class has no timestamp.
        /// </summary>
        [Description("当前用户ID")]
        public string message_uid { get; set; } = string.Empty;
        [Description("信息Code")]
        public string message_code { get; set; } = string.Empty;
        [Description("信息标题")]
        public string message_title { get; set; } = string.Empty;
        [Description("信息内容")]
        public string message_text { get; set; } = string.Empty;
    }
}
