/*
 * Data holders for a member's profile and its accounts. String properties start empty, so fields
 * absent from deserialized JSON read as empty text rather than null.
 */
namespace ZenraTix.Models.Api.Member
{
    public class MemberClientInfoInfo
    {
        public string user_id { get; set; } = string.Empty;
        public string user_name { get; set; } = string.Empty;
        public string user_realname { get; set; } = string.Empty;
        public string user_mobile { get; set; } = string.Empty;
        public string user_email { get; set; } = string.Empty;
        public string user_sex { get; set; } = string.Empty;
        /// <summary>
        /// Numeric code, paired with user_validtypeText for its display text; the code is 0 when
        /// absent.
        /// </summary>
        public int user_validtype { get; set; }
        public string user_validtypeText { get; set; } = string.Empty;
        public string user_referee { get; set; } = string.Empty;
        public string user_regday { get; set; } = string.Empty;
        /// <summary>
        /// Level, discount, scores and beans are kept as strings, so they must be parsed before any
        /// arithmetic.
        /// </summary>
        public string user_level { get; set; } = string.Empty;
        public string user_discount { get; set; } = string.Empty;
        public string user_scores { get; set; } = string.Empty;
        public string user_beans { get; set; } = string.Empty;
        public string user_status { get; set; } = string.Empty;
        public string user_lasttime { get; set; } = string.Empty;
        public string user_remark { get; set; } = string.Empty;
    }

    public class MemberClientAccountInfo
    {
        public string id { get; set; } = string.Empty;
        /// <summary>
        /// type and status are integer codes, each with a text companion (typetext and statustext);
        /// both are 0 when unset.
        /// </summary>
        public int type { get; set; }
        public string platcode { get; set; } = string.Empty;
        public string platform { get; set; } = string.Empty;
        public string typetext { get; set; } = string.Empty;
        public string chars { get; set; } = string.Empty;
        public string expiry { get; set; } = string.Empty;
        public int status { get; set; }
        public string statustext { get; set; } = string.Empty;
    }
}
