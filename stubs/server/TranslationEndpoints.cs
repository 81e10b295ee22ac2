// Stand-in for the vendor's ZenraTix backend server (not available), written from the client's calls.
// Translation (TransApi: clienttrans/translate, clienttrans/batchtranslate). No translation engine can be had
// here: the "translation" is the source text marked with the target language's name, e.g. "[英语] 你好", so
// every result traces to its input. The caller's own translation account must be named; the balance is not
// touched (the client never reads it back from these calls).
namespace ZenraTix.Server;

internal sealed class TransReq
{
    public string platform { get; set; } = "";
    public string userId { get; set; } = "";
    public string accountId { get; set; } = "";
    public string sourceLang { get; set; } = "";
    public string targetLang { get; set; } = "";
    public string sourceTxt { get; set; } = "";
}

internal sealed class TransBatchItem
{
    public int inx { get; set; }
    public string sendtype { get; set; } = "";
    public string sourceText { get; set; } = "";
}

internal sealed class TransBatchReq
{
    public string platform { get; set; } = "";
    public string userId { get; set; } = "";
    public string accountId { get; set; } = "";
    public string sourceLang { get; set; } = "";
    public string targetLang { get; set; } = "";
    public List<TransBatchItem>? sourceTxtList { get; set; }
}

public static partial class ZenraTixServer
{
    static void MapTranslation(WebApplication app, ServerStore store)
    {
        Auth<TransReq>(app, store, "/clienttrans/translate", false, (r, me, _, d) =>
        {
            if (TransRefusal(d, me, r.platform, r.userId, r.accountId, r.sourceLang, r.targetLang) is { } refused)
                return new { success = false, message = refused, targetText = "" };
            if (string.IsNullOrWhiteSpace(r.sourceTxt)) return new { success = false, message = "翻译内容不能为空!", targetText = "" };
            return new { success = true, message = "ok", targetText = MarkTranslation(r.targetLang, r.sourceTxt) };
        });

        Auth<TransBatchReq>(app, store, "/clienttrans/batchtranslate", false, (r, me, _, d) =>
        {
            var empty = new List<object>();
            if (TransRefusal(d, me, r.platform, r.userId, r.accountId, r.sourceLang, r.targetLang) is { } refused)
                return new { success = false, message = refused, targetTextList = empty };
            var items = r.sourceTxtList ?? [];
            if (items.Count == 0 || items.Any(i => string.IsNullOrWhiteSpace(i?.sourceText)))
                return new { success = false, message = "翻译内容不能为空!", targetTextList = empty };
            return new
            {
                success = true, message = "ok",
                targetTextList = items.Select(i => (object)new { i.inx, i.sourceText, targetText = MarkTranslation(r.targetLang, i.sourceText) }).ToList(),
            };
        });
    }

    /// <summary>Why the caller may not translate with this account and these languages, or null.</summary>
    private static string? TransRefusal(ServerData d, UserRecord me, string? platform, string? userId, string? accountId, string? sourceLang, string? targetLang)
    {
        var acc = ServerStore.Root(d, me)?.Account;
        if (S(userId) != me.Id) return "无权使用该账号翻译!";
        if (acc == null || acc.AccountId != S(accountId)) return "翻译账户不存在!";
        if (!string.Equals(S(platform), acc.PlatCode, StringComparison.OrdinalIgnoreCase)) return "翻译接口不正确!";
        if (!Languages.Any(l => l.code == S(sourceLang))) return "原文语言不正确!";
        if (S(targetLang) == "1000" || !Languages.Any(l => l.code == S(targetLang))) return "目标语言不正确!";
        return null;
    }

    /// <summary>The stand-in's translation: the text marked with the target language.</summary>
    public static string MarkTranslation(string targetLang, string text) =>
        $"[{Languages.First(l => l.code == targetLang.Trim()).text}] {text}";
}
