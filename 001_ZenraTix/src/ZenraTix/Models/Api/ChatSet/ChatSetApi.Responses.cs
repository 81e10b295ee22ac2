/*
 * Response shapes that ChatSetApi deserializes from chat-set endpoint replies, or builds itself
 * with success false and a message when a call fails. String properties start empty and list
 * properties start as empty lists, so a field absent from the reply stays empty rather than null.
 * One list endpoint returns summary rows (ChatSetListObj) and another returns full ChatSetObj
 * records. Group replies either stand alone or carry their chat sets in chatsetitems.
 */
using ZenraTix.Models.ChatSet;

namespace ZenraTix.Models.Api.ChatSet
{
    public class ChatSetSaveResponse
    {
        /// <summary>
        /// ChatSetApi's own failure responses set only this flag and the message, so chatsetid
        /// stays empty there.
        /// </summary>
        public bool success { get; set; }
        public string chatsetid { get; set; } = string.Empty;
        public string message { get; set; } = string.Empty;
    }

    public class ChatSetListResponse
    {
        public bool success { get; set; }
        public string message { get; set; } = string.Empty;
        public List<ChatSetListObj> list { get; set; } = new List<ChatSetListObj>();

    }

    /// <summary>
    /// Every column arrives as a string, including the flag-like isgroup, isopen and useproxy
    /// fields and the update time, so parse them where a typed value is needed.
    /// </summary>
    public class ChatSetListObj
    {
        public string chatset_id { get; set; } = string.Empty;
        public string chatset_uid { get; set; } = string.Empty;
        public string chatset_title { get; set; } = string.Empty;
        public string chatset_type { get; set; } = string.Empty;
        public string chatset_isgroup { get; set; } = string.Empty;
        public string chatset_isopen { get; set; } = string.Empty;
        public string chatset_useproxy { get; set; } = string.Empty;
        public string chatset_updatetime { get; set; } = string.Empty;
    }

    /// <summary>
    /// Same envelope as ChatSetListResponse, but each entry is a full ChatSetObj instead of a
    /// ChatSetListObj row.
    /// </summary>
    public class ChatSetNavListResponse
    {
        public bool success { get; set; }
        public string message { get; set; } = string.Empty;
        public List<ChatSetObj> list { get; set; } = new List<ChatSetObj>();
    }

    public class ChatSetInfoResponse
    {
        public bool success { get; set; }
        public string message { get; set; } = string.Empty;
        /// <summary>
        /// Pre-built empty object, so info is non-null when the reply omits it and when ChatSetApi
        /// builds a failure response.
        /// </summary>
        public ChatSetObj info { get; set; } = new ChatSetObj();
    }

    public class ChatSetNewTitleResponse
    {
        public bool success { get; set; }
        public string message { get; set; } = string.Empty;
        public string title { get; set; } = string.Empty;
    }

    public class ChatSetGroupNewInfoResponse
    {
        public bool success { get; set; }
        public string message { get; set; } = string.Empty;
        /// <summary>
        /// Suggested title and index for a new group; newindex stays 0 if the reply omits it.
        /// </summary>
        public string newtitle { get; set; } = string.Empty;
        public int newindex { get; set; }
    }

    public class ChatSetGroupSaveResponse
    {
        public bool success { get; set; }
        public string message { get; set; } = string.Empty;
        public string groupid { get; set; } = string.Empty;
    }

    public class ChatSetGroupListResponse
    {
        public bool success { get; set; }
        public string message { get; set; } = string.Empty;
        public List<ChatSetGroupInfoObj> items { get; set; } = new List<ChatSetGroupInfoObj>();
    }

    /// <summary>
    /// Unlike the other group types here, the id is a long, and a missing id deserializes to 0.
    /// </summary>
    public class ChatSetGroupSaveInfo
    {
        public long chatsetgroup_id { get; set; }
        public string chatsetgroup_title { get; set; } = string.Empty;
        public string chatsetgroup_detail { get; set; } = string.Empty;
        public int chatsetgroup_inx { get; set; }
    }

    public class ChatSetGroupInfoObj
    {
        public string chatsetgroup_id { get; set; } = string.Empty;
        public string chatsetgroup_title { get; set; } = string.Empty;
        public string chatsetgroup_code { get; set; } = string.Empty;
        public string chatsetgroup_detail { get; set; } = string.Empty;
        public int chatsetgroup_inx { get; set; }
        /// <summary>
        /// Chat sets belonging to this group, so the group list endpoint can return groups and
        /// their members in one reply.
        /// </summary>
        public List<ChatSetObj> chatsetitems { get; set; } = new List<ChatSetObj>();
    }

    public class ChatSetGroupInfoResponse
    {
        public bool success { get; set; }
        public string message { get; set; } = string.Empty;
        public string chatsetgroup_id { get; set; } = string.Empty;
        public string chatsetgroup_title { get; set; } = string.Empty;
        public string chatsetgroup_code { get; set; } = string.Empty;
        public string chatsetgroup_detail { get; set; } = string.Empty;
        public int chatsetgroup_inx { get; set; }
    }

    /// <summary>
    /// Same group fields as ChatSetGroupInfoResponse, plus the group's chat sets in chatsetitems.
    /// </summary>
    public class ChatSetGroupAllInfoResponse
    {
        public bool success { get; set; }
        public string message { get; set; } = string.Empty;
        public string chatsetgroup_id { get; set; } = string.Empty;
        public string chatsetgroup_title { get; set; } = string.Empty;
        public string chatsetgroup_code { get; set; } = string.Empty;
        public string chatsetgroup_detail { get; set; } = string.Empty;
        public int chatsetgroup_inx { get; set; }
        public List<ChatSetObj> chatsetitems { get; set; } = new List<ChatSetObj>();
    }

    public class ChatSetGroupComboStoreResponse
    {
        public bool success { get; set; }
        public string message { get; set; } = string.Empty;
        public List<ChatSetGroupComboStoreItem> groupstore { get; set; } = new List<ChatSetGroupComboStoreItem>();
    }

    /// <summary>
    /// A value/text pair as listed by getChatsetGroupChgStore.
    /// </summary>
    public class ChatSetGroupComboStoreItem
    {
        public string value { get; set; } = string.Empty;
        public string text { get; set; } = string.Empty;
    }
}
