using System.Text.Json;
using Avalonia.Headless.XUnit;
using Microsoft.EntityFrameworkCore;
using ZenraTix.Models.Data.Context;
using ZenraTix.Models.Trans;

namespace ZenraTix.Tests.Translation;

/// <summary>The page hands message text to the client through the host object QuaretiaObject of a WhatsApp tab
/// (self language Chinese, customer English) and shows what comes back.</summary>
public class PageTranslationTests
{
    private static List<BatchTransMessageResponseItem> Batch(string? json) =>
        JsonSerializer.Deserialize<List<BatchTransMessageResponseItem>>(json ?? "[]")!;

    private static string BatchRequest(params (int Inx, string Type, string Text)[] items) =>
        JsonSerializer.Serialize(items.Select(i => new { inx = i.Inx, sendtype = i.Type, sourceText = i.Text }));

    [AvaloniaFact]
    public async Task PageGetsTheTranslationsOfIncomingAndOutgoingMessages()
    {
        var tab = await ChatTab.OpenAsync();

        Assert.Equal("[中文(简体)] Hello there", await tab.CallAsync<string>("getTransMessage", "Hello there", 0));
        Assert.Equal("[英语] 你好吗", await tab.CallAsync<string>("getTransMessage", "你好吗", 2));
        var batch = Batch(await tab.CallAsync<string>("getBatchTransMessageList",
            BatchRequest((1, "0", "one"), (2, "0", "two"), (3, "1", "three"))));
        Assert.Equal(["1:[中文(简体)] one", "2:[中文(简体)] two", "3:[中文(简体)] three"],
            batch.OrderBy(i => i.inx).Select(i => i.inx + ":" + i.targetText));
    }

    /// <summary>Once translated, an incoming message comes back from the chat log and an outgoing one from the
    /// translation cache (its use counted), even when the server no longer answers.</summary>
    [AvaloniaFact]
    public async Task RepeatedMessagesComeFromTheChatLogAndTheCache()
    {
        var tab = await ChatTab.OpenAsync();
        var incoming = await tab.CallAsync<string>("getTransMessage", "See you tomorrow", 0);
        var outgoing = await tab.CallAsync<string>("getTransMessage", "明天见", 2);
        TestServer.Store.Write(d => d.Tokens.Clear());

        Assert.Equal(incoming, await tab.CallAsync<string>("getTransMessage", "See you tomorrow", 0));
        Assert.Equal(outgoing, await tab.CallAsync<string>("getTransMessage", "明天见", 2));
        using var cache = new ChatCacheContext();
        Assert.Equal(1, cache.tbl_chatcache.AsNoTracking().Single(c => c.chatcache_source == "明天见").chatcache_times);
    }

    /// <summary>Text already in the language it would be translated into is not sent to the server: "--".</summary>
    [AvaloniaFact]
    public async Task TextAlreadyInTheOtherLanguageIsMarkedSameLanguage()
    {
        var tab = await ChatTab.OpenAsync();
        TestServer.Store.Write(d => d.Tokens.Clear());

        Assert.Equal("--", await tab.CallAsync<string>("getTransMessage", "Good morning", 2));
        Assert.Equal("--", await tab.CallAsync<string>("getTransMessage", "早上好", 0));
        Assert.Equal("--", Batch(await tab.CallAsync<string>("getBatchTransMessageList", BatchRequest((7, "0", "晚安")))).Single().targetText);
    }

    /// <summary>When the server refuses, the page gets the server's message in place of the translation, and the reply
    /// box keeps the draft without sending anything.</summary>
    [AvaloniaFact]
    public async Task FailureMessageIsShownInPlaceOfTheTranslation()
    {
        var tab = await ChatTab.OpenAsync();
        TestServer.Store.Write(d => d.Tokens.Clear());

        Assert.Equal(ZenraTix.Server.ZenraTixServer.ExpiredMessage, await tab.CallAsync<string>("getTransMessage", "Where is my order", 0));

        if (!tab.ViewModel.IsReplyPanelOpen) tab.ViewModel.ToggleReplyPanelCommand.Execute(null); // 面板开关按账号外的偏好保存
        tab.ViewModel.OutSendMessage = "订单已发货";
        await tab.ViewModel.FastSendOutEventCommand.ExecuteAsync(null);
        Assert.Equal("翻译失败，未发送原文。", tab.ViewModel.ReplyAssistantStatus);
        Assert.Equal("订单已发货", tab.ViewModel.OutSendMessage);
        Assert.Empty(tab.SentToPage());
    }

    /// <summary>An archived chat is translated only when the window's archive translation is on, and only for the
    /// policy revision the page read: otherwise "--" (single) or "[]" (batch); the old single-message call also
    /// answers "--" once the page has bound its open chat as archived.</summary>
    [AvaloniaFact]
    public async Task ArchivedChatsAreTranslatedOnlyWhenTheWindowAllowsIt()
    {
        var tab = await ChatTab.OpenAsync();
        const string peer = "wa:jid:8613800000001@c.us";
        async Task<int> Revision() => JsonDocument.Parse((await tab.CallAsync<string>("getArchivePolicy"))!).RootElement.GetProperty("revision").GetInt32();

        var revision = await Revision();
        Assert.Equal("--", await tab.CallAsync<string>("getArchiveTransMessage", "Hi there", 0, peer, revision));
        Assert.Equal("[]", await tab.CallAsync<string>("getArchiveBatchTransMessageList", BatchRequest((1, "0", "Hi there")), peer, revision));
        await tab.CallAsync<object>("setArchivedChatState", peer, "archived");
        Assert.True(await tab.CallAsync<bool>("setArchivePeerContext", peer, await tab.CallAsync<string>("getArchivePageId")));
        Assert.Equal("--", await tab.CallAsync<string>("getTransMessage", "Hi there", 0));

        tab.ViewModel.TranslateArchived = true;
        tab.ViewModel.ArchiveTranslationChangeEventCommand.Execute(null);
        var current = await Revision();
        Assert.Equal("[中文(简体)] Hi there", await tab.CallAsync<string>("getArchiveTransMessage", "Hi there", 0, peer, current));
        Assert.Equal("[中文(简体)] Bye", Batch(await tab.CallAsync<string>("getArchiveBatchTransMessageList", BatchRequest((1, "0", "Bye")), peer, current)).Single().targetText);
        Assert.Equal("--", await tab.CallAsync<string>("getArchiveTransMessage", "Hi there", 0, peer, revision));
    }
}
