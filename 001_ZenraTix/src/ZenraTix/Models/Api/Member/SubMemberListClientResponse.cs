/*
 * Paged list of sub-members. The envelope defaults to one page, zero items and an empty list, and
 * each row holds mostly string fields.
 */
namespace ZenraTix.Models.Api.Member
{
    public class SubMemberListClientResponse
    {
        public int code { get; set; }
        public string message { get; set; } = "ok";
        public string type { get; set; } = "success";
        public int totalpage { get; set; } = 1;
        public int totalitems { get; set; }
        public List<SubMemberListClientItem> items { get; set; } = new List<SubMemberListClientItem>();
    }

    public class SubMemberListClientItem
    {
        public string user_id { get; set; } = string.Empty;
        public string user_name { get; set; } = string.Empty;
        public string user_realname { get; set; } = string.Empty;
        public string user_sex { get; set; } = string.Empty;
        /// <summary>
        /// The limit flag and character allowance arrive as strings here, unlike the int and
        /// decimal in EditSubUserClientInfo.
        /// </summary>
        public string user_islimit { get; set; } = string.Empty;
        public string user_limitchars { get; set; } = string.Empty;
        public bool receive_balance_reminder { get; set; }
        /// <summary>
        /// This default text is fixed and does not follow receive_balance_reminder, so the reply
        /// must supply both for them to agree.
        /// </summary>
        public string receive_balance_reminder_text { get; set; } = "不接收";
        public long balance_reminder_version { get; set; }
        public string user_remark { get; set; } = string.Empty;
        public string user_status { get; set; } = string.Empty;
        public string user_regday { get; set; } = string.Empty;
        public string user_lasttime { get; set; } = string.Empty;
    }
}
