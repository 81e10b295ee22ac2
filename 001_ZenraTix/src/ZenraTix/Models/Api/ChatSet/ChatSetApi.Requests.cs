/*
 * Request bodies for the chat-set endpoints. ChatSetApi serializes each one with Newtonsoft.Json
 * and posts it as JSON. Property names become the JSON keys exactly as written, so renaming a
 * property changes the field the server receives. A default set here goes out on the wire whenever
 * the caller leaves that property alone.
 */
namespace ZenraTix.Models.Api.ChatSet
{
    public class ChatSetSaveRequest
    {
        public string userid { get; set; }
        public ZenraTix.Models.ChatSet.ChatSetObj saveinfo { get; set; }
    }

    public class ChatSetInfoRequest
    {
        public string userid { get; set; }
        public string chatsetid { get; set; }
    }

    public class ChatSetListRequest
    {
        public string userid { get; set; }
    }

    public class ChatSetDelRequest
    {
        public string userid { get; set; }
        public string chatsetid { get; set; }
    }

    public class ChatSetNewTitleRequest
    {
        public string userid { get; set; }
        public string chatset_type { get; set; }
    }

    public class ChatSetGroupNewInfoRequest
    {
        public string userid { get; set; }
    }

    public class ChatSetGroupInfoRequest
    {
        public string userid { get; set; }
        /// <summary>
        /// Starts as an empty group with index 1 rather than null, so an unfilled request still
        /// serializes a saveinfo object.
        /// </summary>
        public ChatSetGroupObj saveinfo { get; set; } = new ChatSetGroupObj();
    }

    public class ChatSetGroupObj
    {
        public string chatsetgroup_id { get; set; } = string.Empty;
        public string chatsetgroup_uid { get; set; } = string.Empty;
        public string chatsetgroup_title { get; set; } = string.Empty;
        public int chatsetgroup_inx { get; set; } = 1;
    }

    public class DelChatSetGroupInfoRequest
    {
        public string userid { get; set; }
        public string groupid { get; set; } = string.Empty;
    }

    public class ChatSetGroupListRequest
    {
        public string userid { get; set; }
    }

    public class GetChatSetGroupInfoRequest
    {
        public string userid { get; set; }
        public string groupid { get; set; } = string.Empty;
    }

    public class GetChatsetChgGroupComboxStoreRequest
    {
        public string userid { get; set; }
        public string chatsetid { get; set; } = string.Empty;
    }

    public class SaveChatsetChgGroupRequest
    {
        public string userid { get; set; }
        public string chatsetid { get; set; } = string.Empty;
        public string newgroupid { get; set; } = string.Empty;
    }

    public class CountChatsetRequest
    {
        public string userid { get; set; } = string.Empty;
        /// <summary>
        /// This product code is sent unless the caller sets another one.
        /// </summary>
        public string product_code { get; set; } = "zenratix";
        /// <summary>
        /// Has no initializer, so it serializes as null unless the caller assigns a list.
        /// </summary>
        public List<CountChatsetItem> list { get; set; }
    }

    public class CountChatsetItem
    {
        public string chattype { get; set; } = string.Empty;
        /// <summary>
        /// Each item counts as one unless num is set.
        /// </summary>
        public int num { get; set; } = 1;
    }
}
