/*
 * Reply shapes for reading one sub-member and for a token's expiry. The sub-member reply wraps its
 * record in a code/message/type envelope. The envelope's defaults already read as success, so only
 * the values the server sends can signal a failure.
 */
namespace ZenraTix.Models.Api.Member
{
    public class SubMemberInfoClientResponse
    {
        public int code { get; set; }
        public string message { get; set; } = "ok";
        public string type { get; set; } = "success";
        public EditSubUserClientInfo result { get; set; } = new EditSubUserClientInfo();
    }

    public class EditSubUserClientInfo
    {
        public string user_id { get; set; } = string.Empty;
        public string user_name { get; set; } = string.Empty;
        public string user_realname { get; set; } = string.Empty;
        public string user_sex { get; set; } = string.Empty;
        public int user_islimit { get; set; }
        /// <summary>
        /// Typed here as int and decimal, while the list item type carries the same two fields as
        /// strings.
        /// </summary>
        public decimal user_limitchars { get; set; }
        public string user_status { get; set; } = string.Empty;
        public string user_regday { get; set; } = string.Empty;
        public string user_lasttime { get; set; } = string.Empty;
        public string user_remark { get; set; } = string.Empty;
        public bool receive_balance_reminder { get; set; }
        public long balance_reminder_version { get; set; }
    }

    public class TokenExpireResponse
    {
        public bool success { get; set; } = true;
        public string message { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to the local time at construction rather than to DateTime.MinValue.
        /// </summary>
        public DateTime expireTime { get; set; } = DateTime.Now;
        public bool isExpired { get; set; }
        public int remainSeconds { get; set; }
        public int remainMinutes { get; set; }
    }
}
