/*
 * Records one lead event from a chat: the main and operating accounts, translation account and
 * chat setting it came from, the fan's key, name, phone and username, the event type, source,
 * client-side ID and raw JSON, plus integer flags and three timestamps.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZenraTix.Models.Data.Entity
{
    /// <summary>
    /// 线索事件
    /// </summary>
    internal class LeadEventEntity
    {
        /// <summary>
        /// A string key is not generated by EF Core convention, so each event needs an ID of up to
        /// 96 characters before it is saved.
        /// </summary>
        [Key]
        [Column(TypeName = "NVARCHAR2(96)")]
        [Description("事件ID")]
        public string leadevent_id { get; set; } = string.Empty;

        [Column(TypeName = "NVARCHAR2(64)")]
        [Description("主账号ID")]
        public string leadevent_mainuid { get; set; } = string.Empty;

        [Column(TypeName = "NVARCHAR2(64)")]
        [Description("操作账号ID")]
        public string leadevent_uid { get; set; } = string.Empty;

        [Column(TypeName = "NVARCHAR2(64)")]
        [Description("翻译账号ID")]
        public string leadevent_accountid { get; set; } = string.Empty;

        [Column(TypeName = "NVARCHAR2(64)")]
        [Description("聊天配置ID")]
        public string leadevent_chatid { get; set; } = string.Empty;

        [Column(TypeName = "NVARCHAR2(128)")]
        [Description("聊天配置标题")]
        public string leadevent_chattitle { get; set; } = string.Empty;

        [Column(TypeName = "NVARCHAR2(30)")]
        [Description("聊天平台")]
        public string leadevent_platform { get; set; } = string.Empty;

        [Column(TypeName = "NVARCHAR2(256)")]
        [Description("粉丝唯一键")]
        public string leadevent_fankey { get; set; } = string.Empty;

        [Column(TypeName = "NVARCHAR2(256)")]
        [Description("粉丝名称")]
        public string leadevent_fanname { get; set; } = string.Empty;

        [Column(TypeName = "NVARCHAR2(64)")]
        [Description("粉丝手机号")]
        public string leadevent_fanphone { get; set; } = string.Empty;

        [Column(TypeName = "NVARCHAR2(128)")]
        [Description("粉丝用户名")]
        public string leadevent_fanusername { get; set; } = string.Empty;

        [Column(TypeName = "NVARCHAR2(30)")]
        [Description("事件类型")]
        public string leadevent_eventtype { get; set; } = string.Empty;

        [Column(TypeName = "NVARCHAR2(64)")]
        [Description("来源")]
        public string leadevent_source { get; set; } = string.Empty;

        /// <summary>
        /// Same 96-character declared width as leadevent_id, but it is not a key and has no
        /// uniqueness rule here.
        /// </summary>
        [Column(TypeName = "NVARCHAR2(96)")]
        [Description("客户端事件ID")]
        public string leadevent_clienteventid { get; set; } = string.Empty;

        /// <summary>
        /// No declared type or length, so the raw JSON payload has no width limit in the mapping.
        /// </summary>
        [Description("原始JSON")]
        public string leadevent_rawjson { get; set; } = string.Empty;

        /// <summary>
        /// The event, create and update times all start at the same local construction time unless
        /// assigned.
        /// </summary>
        [Description("事件时间")]
        public DateTime leadevent_eventtime { get; set; } = DateTime.Now;

        /// <summary>
        /// The four flags below are ints, not bools, and all start at 0; their other allowed values
        /// are not defined in this class.
        /// </summary>
        [Description("是否群组")]
        public int leadevent_isgroup { get; set; }

        [Description("是否基线")]
        public int leadevent_isbaseline { get; set; }

        [Description("同步状态")]
        public int leadevent_syncstatus { get; set; }

        [Description("是否计数")]
        public int leadevent_iscounted { get; set; }

        [Description("创建时间")]
        public DateTime leadevent_createtime { get; set; } = DateTime.Now;
        [Description("更新时间")]
        public DateTime leadevent_updatetime { get; set; } = DateTime.Now;
    }
}
