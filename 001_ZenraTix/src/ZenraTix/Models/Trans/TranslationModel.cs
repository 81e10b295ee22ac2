/*
 * Data-only types for single and batch translation requests, batch items, chat log entries and
 * cached translations, plus static holders for the member platform list. String properties default
 * to empty and lists to empty lists, so a new instance carries no null strings or lists.
 */
namespace ZenraTix.Models.Trans;

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using CommunityToolkit.Mvvm.Input;


using ZenraTix.Models.Data;

using ZenraTix.Models.Data.Entity;



public class TransSourceInfo
{
    public string userid { get; set; } = string.Empty;

    public string accountid { get; set; } = string.Empty;

    public string platform { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to -1 rather than 0.
    /// </summary>
    public int messagetype { get; set; } = -1;

    public string sourceLang { get; set; } = string.Empty;

    public string targetLang { get; set; } = string.Empty;

    public string sourceText { get; set; } = string.Empty;

    public string chatid { get; set; } = string.Empty;

    public string pageid { get; set; } = string.Empty;

    public string messageid { get; set; } = string.Empty;
}


public class TransSourceHtmlSplitObj
{
    public bool isHtml { get; set; }

    public string sourceText { get; set; } = string.Empty;

    public List<string> htmlList { get; set; } = [];
}

/// <summary>
/// Process-wide static state shared by every caller: the platform list, an init flag and a
/// timestamp.
/// </summary>
public static class TransPlatformListObj
{
    public static bool IsInit { get; set; } = false;
    /// <summary>
    /// Starts as DateTime.Now taken when the type is initialized.
    /// </summary>
    public static DateTime GetTime { get; set; } = DateTime.Now;

    public static List<ZenraTix.Models.Api.Platform.MemberPlatformInfo> items { get; set; } = [];
}

/// <summary>
/// Pairs a platform-language response with the local time this object was created.
/// </summary>
public class TransMemberPlatformLangObj
{
    public DateTime GetTime { get; set; } = DateTime.Now;

    public ZenraTix.Models.Api.Platform.GetMemberPlatformLangResponse result { get; set; } = new();
}


/// <summary>
/// Batch form of TransSourceInfo: the same routing fields, but a list of items in place of one
/// text, and no message type.
/// </summary>
public class TransBatchSourceInfo
{
    public string userid { get; set; } = string.Empty;

    public string accountid { get; set; } = string.Empty;

    public string platform { get; set; } = string.Empty;

    public string sourceLang { get; set; } = string.Empty;

    public string targetLang { get; set; } = string.Empty;

    public List<BatchTransMessageRequestItem> sourceItems { get; set; } = [];

    public string chatid { get; set; } = string.Empty;

    public string pageid { get; set; } = string.Empty;

    public string messageid { get; set; } = string.Empty;
}

public class BatchTransMessageRequestItem
{
    public int inx { get; set; }

    public string sendtype { get; set; } = string.Empty;

    public string sourceText { get; set; } = string.Empty;
}

/// <summary>
/// Carries the same inx field as BatchTransMessageRequestItem, along with the source and target
/// text.
/// </summary>
public class BatchTransMessageResponseItem
{
    public int inx { get; set; }

    public string sourceText { get; set; } = string.Empty;

    public string targetText { get; set; } = string.Empty;
}

public class ChatLogItemObj
{
    public int chattype { get; set; }

    public string userId { get; set; } = string.Empty;

    public string chatId { get; set; } = string.Empty;

    public string pageId { get; set; } = string.Empty;

    public string sourceText { get; set; } = string.Empty;

    public string targetText { get; set; } = string.Empty;
}

public class ChatCacheItemObj
{
    public string userId { get; set; } = string.Empty;

    public string platform { get; set; } = string.Empty;

    public string sourceLang { get; set; } = string.Empty;

    public string targetLang { get; set; } = string.Empty;

    public string sourceText { get; set; } = string.Empty;

    public string targetText { get; set; } = string.Empty;
}
