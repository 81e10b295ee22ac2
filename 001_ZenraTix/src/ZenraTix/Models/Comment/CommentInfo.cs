namespace ZenraTix.Models.Comment;

using System;
using System.Collections.Generic;
using Quaretia.Shared.Comments;

/// <summary>
/// 备注信息
/// </summary>
public class CommentInfo {
    /// <summary>
    /// 备注id
    /// </summary>
    public long id { get; set; }

    /// <summary>
    /// 账号id
    /// </summary>
    public long chatset { get; set; }

    /// <summary>
    /// 用户id
    /// </summary>
    public string uid { get; set; } = string.Empty;

    /// <summary>
    /// 账号名称
    /// </summary>
    public string chatsetname { get; set; } = string.Empty;

    /// <summary>
    /// 对方编号:WhatsApp 渠道下可为手机号或原始标识，其它渠道为用户账号
    /// </summary>
    public string usercode { get; set; } = string.Empty;

    /// <summary>
    /// 对方显示名
    /// </summary>
    public string displayname { get; set; } = string.Empty;

    /// <summary>
    /// WhatsApp 的 user 账号标识
    /// </summary>
    public string whatsapplegacyaccount { get; set; } = string.Empty;

    /// <summary>
    /// WhatsApp 结构化上下文（非 WhatsApp 渠道为 null）
    /// </summary>
    public WhatsAppCommentContext? whatsappcontext { get; set; }

    /// <summary>
    /// 昵称
    /// </summary>
    public string name { get; set; } = string.Empty;

    /// <summary>
    /// 手机号码
    /// </summary>
    public string phone { get; set; } = string.Empty;

    /// <summary>
    /// 标签JSON字符串
    /// </summary>
    public string tags { get; set; } = string.Empty;

    /// <summary>
    /// 备注内容
    /// </summary>
    public string desc { get; set; } = string.Empty;

    /// <summary>
    /// 更新时间
    /// </summary>
    public string updatetime { get; set; } = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// 是否需要绑定 WhatsApp user。
    /// </summary>
    public bool whatsappneedsbinding { get; set; }

    /// <summary>
    /// 是否已绑定 WhatsApp user。
    /// </summary>
    public bool whatsappisbound { get; set; }

    /// <summary>
    /// 绑定冲突或异常（仅 WhatsApp）。
    /// </summary>
    public bool whatsappconflict { get; set; }

    /// <summary>
    /// 是否由客户端管理编辑（仅 WhatsApp）。
    /// </summary>
    public bool whatsappmanagededit { get; set; }

    /// <summary>
    /// 状态
    /// </summary>
    public int status { get; set; }
}

/// <summary>
/// 备注json结构
/// </summary>
public class CommentJsonObj {
    /// <summary>
    /// 是否成功
    /// </summary>
    public bool success { get; set; }

    /// <summary>
    /// 备注信息
    /// </summary>
    public CommentJsonInfo info { get; set; } = new CommentJsonInfo();
}

/// <summary>
/// 备注信息json
/// </summary>
public class CommentJsonInfo {
    /// <summary>
    /// 备注名称
    /// </summary>
    public string commentName { get; set; } = string.Empty;

    /// <summary>
    /// 备注状态
    /// </summary>
    public string commentStatus { get; set; } = string.Empty;

    /// <summary>
    /// 备注标签集合
    /// </summary>
    public List<string> tags { get; set; } = new List<string>();
}


/// <summary>
/// 备注查询条件
/// </summary>
public class CommentSearchInfo {
    /// <summary>
    /// 当前翻阅页
    /// </summary>
    public int currPage { get; set; }

    /// <summary>
    /// 每页数量
    /// </summary>
    public int pageSize { get; set; }

    /// <summary>
    /// 账号ID
    /// </summary>
    public string? uId { get; set; }

    /// <summary>
    /// 是否查询全部账号
    /// </summary>
    public bool isAll { get; set; }

    /// <summary>
    /// 备注ID
    /// </summary>
    public List<long>? commenItems { get; set; }

    /// <summary>
    /// 开始时间
    /// </summary>
    public DateTime startDay { get; set; }

    /// <summary>
    /// 结束时间
    /// </summary>
    public DateTime endDay { get; set; }

    /// <summary>
    /// 状态
    /// </summary>
    public int status { get; set; }

    /// <summary>
    /// 模糊查询搜索（null 或空白表示未设置）
    /// </summary>
    public string? searchKey { get; set; }
}

/// <summary>
/// 查询结果
/// </summary>
public class CommentSearchResult {
    /// <summary>
    /// 总数
    /// </summary>
    public int count { get; set; }

    /// <summary>
    /// 总页数
    /// </summary>
    public int countPage { get; set; }

    /// <summary>
    /// 当前页翻阅
    /// </summary>
    public int currPage { get; set; }

    /// <summary>
    /// 结果集
    /// </summary>
    public List<CommentSearchItem> items { get; set; } = new List<CommentSearchItem>();
}

/// <summary>
/// 查询结果的item
/// </summary>
public class CommentSearchItem {
    /// <summary>
    /// 备注ID
    /// </summary>
    public string comment_id { get; set; } = string.Empty;

    /// <summary>
    /// 账号ID
    /// </summary>
    public string comment_chatset { get; set; } = string.Empty;

    /// <summary>
    /// 账号名称
    /// </summary>
    public string comment_chatsetname { get; set; } = string.Empty;

    /// <summary>
    /// 对方账号
    /// </summary>
    public string comment_usercode { get; set; } = string.Empty; // 对方账户

    /// <summary>
    /// 对方名称
    /// </summary>
    public string comment_displayname { get; set; } = string.Empty; // 对方名称

    /// <summary>
    /// 编辑名称
    /// </summary>
    public string comment_name { get; set; } = string.Empty;     // 编辑名称

    /// <summary>
    /// 手机号码
    /// </summary>
    public string comment_phone { get; set; } = string.Empty;    // 手机号码

    /// <summary>
    /// 状态
    /// </summary>
    public string comment_status { get; set; } = string.Empty;    // 状态

    /// <summary>
    /// 标签
    /// </summary>
    public string comment_tags { get; set; } = string.Empty; // 标签

    /// <summary>
    /// 标签更新日期
    /// </summary>
    public string comment_updatetime { get; set; } = string.Empty;   // 更新日期

    /// <summary>将账号字段按「对方账户（对方名称）」拼接；无展示名时仅显示账号。</summary>
    public string comment_identity_display {
        get {
            if (!string.IsNullOrWhiteSpace(comment_displayname)
                && !string.Equals(comment_usercode, comment_displayname, StringComparison.Ordinal)) {
                return comment_usercode + "（" + comment_displayname + "）";
            }
            return comment_usercode;
        }
    }
}

/// <summary>
/// 备注导出excel
/// </summary>
public class CommentExportInfo {
    /// <summary>
    /// 账号ID（null 或空白表示未设置）
    /// </summary>
    public string? uId {get;set;}

    /// <summary>
    /// 是否全部账号
    /// </summary>
    public bool isAll {get;set;}

    /// <summary>
    /// 备注ID集合
    /// </summary>
    public List<long>? commenItems {get;set;}

    /// <summary>
    /// 开始时间
    /// </summary>
    public DateTime startTime {get;set;}

    /// <summary>
    /// 结束时间
    /// </summary>
    public DateTime endTime {get;set;}

    /// <summary>
    /// 状态集合
    /// </summary>
    public List<int>? statusItems {get;set;}

    /// <summary>
    /// 关键词
    /// </summary>
    public string? searchKey {get;set;}

}
