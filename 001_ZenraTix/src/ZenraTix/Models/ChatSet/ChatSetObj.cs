using System;

namespace ZenraTix.Models.ChatSet
{
    /// <summary>
    /// 应用(聊天窗口)设置信息
    /// </summary>
    public class ChatSetObj
    {
        public string chatset_id { get; set; } = string.Empty;
        public string chatset_uid { get; set; } = string.Empty;
        public string chatset_groupid { get; set; } = string.Empty;
        public bool chatset_iscustom { get; set; }
        public string chatset_title { get; set; } = string.Empty;
        public string chatset_url { get; set; } = string.Empty;
        public string chatset_type { get; set; } = string.Empty;
        public bool chatset_isgrouptrans { get; set; }
        public bool chatset_iscomment { get; set; }
        public bool chatset_archive_trans { get; set; }
        public bool chatset_archive_notify { get; set; }
        public bool chatset_isopen { get; set; }
        public string chatset_accountid { get; set; } = string.Empty;
        public string chatset_platform { get; set; } = string.Empty;
        public string chatset_selflang { get; set; } = string.Empty;
        public string chatset_selfcolor { get; set; } = string.Empty;
        public string chatset_targetlang { get; set; } = string.Empty;
        public string chatset_targetcolor { get; set; } = string.Empty;
        public bool chatset_isproxy { get; set; }
        public string chatset_proxytype { get; set; } = "http";
        public string chatset_proxyhost { get; set; } = string.Empty;
        public string chatset_proxyport { get; set; } = string.Empty;
        public string chatset_proxyusername { get; set; } = string.Empty;
        public string chatset_proxypassword { get; set; } = string.Empty;
        public DateTime chatset_updatetime { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// 应用基础信息(新增/修改)
    /// </summary>
    public class ChatSetBaseObj
    {
        public string chatset_id { get; set; } = string.Empty;
        public string chatset_uid { get; set; } = string.Empty;
        public long chatset_groupid { get; set; }
        public string chatset_title { get; set; } = string.Empty;
        public string chatset_type { get; set; } = string.Empty;
        public bool chatset_isopen { get; set; }
        public bool chatset_isgrouptrans { get; set; }
        public bool chatset_archive_trans { get; set; }
        public bool chatset_archive_notify { get; set; }
        public string chatset_accountid { get; set; } = string.Empty;
        public string chatset_platform { get; set; } = string.Empty;
        public string chatset_selflang { get; set; } = string.Empty;
        public string chatset_selfcolor { get; set; } = string.Empty;
        public string chatset_targetlang { get; set; } = string.Empty;
        public string chatset_targetcolor { get; set; } = string.Empty;
        public bool chatset_isproxy { get; set; }
        public string chatset_proxytype { get; set; } = "http";
        public string chatset_proxyhost { get; set; } = string.Empty;
        public string chatset_proxyport { get; set; } = string.Empty;
        public string chatset_proxyusername { get; set; } = string.Empty;
        public string chatset_proxypassword { get; set; } = string.Empty;
    }

    /// <summary>
    /// 批量添加应用的设置
    /// </summary>
    public class ChatSetAddObj
    {
        public long GroupId { get; set; }
        public int AddNum { get; set; } = 1;
        public string ChatType { get; set; } = string.Empty;
        /// <summary>翻译接口(账号ID)</summary>
        public string Platform { get; set; } = string.Empty;
        public bool IsOpenTrans { get; set; }
        public bool IsGroupTrans { get; set; }
        public string SelfLang { get; set; } = string.Empty;
        public string SelfColor { get; set; } = string.Empty;
        public string TargetLang { get; set; } = string.Empty;
        public string TargetColor { get; set; } = string.Empty;
        public bool IsProxy { get; set; }
        public string ProxyType { get; set; } = "http";
        public string ProxyHost { get; set; } = string.Empty;
        public string ProxyPort { get; set; } = string.Empty;
        public string ProxyUsername { get; set; } = string.Empty;
        public string ProxyPassword { get; set; } = string.Empty;
    }

    /// <summary>
    /// 应用独立代理设置
    /// </summary>
    public class ChatSetProxyObj
    {
        public string chatset_id { get; set; } = string.Empty;
        public bool chatset_isproxy { get; set; }
        public string chatset_proxytype { get; set; } = "http";
        public string chatset_proxyhost { get; set; } = string.Empty;
        public string chatset_proxyport { get; set; } = string.Empty;
        public string chatset_proxyusername { get; set; } = string.Empty;
        public string chatset_proxypassword { get; set; } = string.Empty;
    }

    /// <summary>
    /// 应用默认语言设置
    /// </summary>
    public class ChatSetLangObj
    {
        public string chatset_id { get; set; } = string.Empty;
        public string chatset_title { get; set; } = string.Empty;
        public string chatset_selflang { get; set; } = string.Empty;
        public string chatset_selfcolor { get; set; } = string.Empty;
        public string chatset_targetlang { get; set; } = string.Empty;
        public string chatset_targetcolor { get; set; } = string.Empty;
    }

    /// <summary>
    /// 应用树节点
    /// </summary>
    public class chatsetTreeNodeItem
    {
        public long id { get; set; }
        public string name { get; set; } = string.Empty;
    }
}
