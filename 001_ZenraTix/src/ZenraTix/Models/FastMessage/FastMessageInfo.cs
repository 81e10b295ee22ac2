namespace ZenraTix.Models.FastMessage
{
    /// <summary>
    /// 快捷话术详情（编辑页）
    /// </summary>
    public class FastMessageInfo
    {
        public long message_id { get; set; }
        public string message_uid { get; set; } = string.Empty;
        /// <summary>拼音助记码</summary>
        public string message_code { get; set; } = string.Empty;
        /// <summary>斜杠快捷码</summary>
        public string message_shortcut { get; set; } = string.Empty;
        /// <summary>公司通用编码</summary>
        public string message_share_code { get; set; } = string.Empty;
        /// <summary>personal / company</summary>
        public string message_scope { get; set; } = "personal";
        public string message_title { get; set; } = string.Empty;
        public string message_text { get; set; } = string.Empty;
        public string message_group { get; set; } = string.Empty;
        public string message_language { get; set; } = string.Empty;
        public string message_keywords { get; set; } = string.Empty;
        public string message_activity_code { get; set; } = string.Empty;
        public int message_priority { get; set; }
        public bool message_enabled { get; set; } = true;
        public DateTime message_updated_at { get; set; }
        public bool rule_enabled { get; set; }
        public string rule_terms { get; set; } = string.Empty;
        public string rule_trigger_language { get; set; } = string.Empty;
        public string rule_platform { get; set; } = string.Empty;
        public string rule_match_mode { get; set; } = "contains";
        public int rule_cooldown { get; set; }
    }
}
