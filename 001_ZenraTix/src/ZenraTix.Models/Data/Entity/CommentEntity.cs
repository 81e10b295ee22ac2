/*
 * Holds one user note about a contact in a chat window: the owning user, the chat setting's id and
 * name, and the contact's code, display name, note name, phone, tags, description and status.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZenraTix.Models.Data.Entity
{
    /// <summary>
    /// 用户备注
    /// </summary>
    internal class CommentEntity
    {
        [Key]
        [Column(TypeName = "BIGINT")]
        [Description("ID")]
        public long comment_id { get; set; }
        [Column(TypeName = "NVARCHAR2(128)")]
        [Description("当前用户ID")]
        public string comment_uid { get; set; } = string.Empty;
        /// <summary>
        /// BIGINT like ChatsetEntity.chatset_id, while comment_chatsetname stores the window name
        /// as its own text.
        /// </summary>
        [Column(TypeName = "BIGINT")]
        [Description("聊天窗口ID")]
        public long comment_chatset { get; set; }
        [Column(TypeName = "NVARCHAR2(128)")]
        [Description("聊天窗口名称")]
        public string comment_chatsetname { get; set; } = string.Empty;
        [Column(TypeName = "NVARCHAR2(128)")]
        [Description("用 编号/用户ID")]
        public string comment_usercode { get; set; } = string.Empty;
        [Column(TypeName = "NVARCHAR2(256)")]
        [Description("平台昵称（仅用于显示）")]
        public string comment_displayname { get; set; } = string.Empty;
        [Column(TypeName = "NVARCHAR2(128)")]
        [Description("用户备注名")]
        public string comment_name { get; set; } = string.Empty;
        [Column(TypeName = "NVARCHAR2(32)")]
        [Description("用户电话")]
        public string comment_phone { get; set; } = string.Empty;
        /// <summary>
        /// All tags share one text column with a declared length of 320; how they are separated is
        /// not fixed here.
        /// </summary>
        [Column(TypeName = "NVARCHAR2(320)")]
        [Description("用户标签")]
        public string comment_tags { get; set; } = string.Empty;
        [Column(TypeName = "NVARCHAR2(1200)")] 
        [Description("备注描述")]
        public string comment_desc { get; set; } = string.Empty;
        /// <summary>
        /// Plain int; this class defines no meaning for its values.
        /// </summary>
        [Description("用户状态")]
        public int comment_status { get; set; }
 
        /// <summary>
        /// Local construction time by default.
        /// </summary>
        [Description("最后更新时间")]
        public DateTime comment_updatetime { get; set; } = DateTime.Now;

    }
}
