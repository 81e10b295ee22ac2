using Avalonia.Headless.XUnit;

namespace ZenraTix.Tests.Translation;

public class PageTranslationTests
{
    [AvaloniaFact]
    public async Task Explore()
    {
        var tab = await ChatTab.OpenAsync();
        var zh = await tab.CallAsync<string>("getTransMessage", "你好", 0);
        var en = await tab.CallAsync<string>("getTransMessage", "Hello there", 0);
        var again = await tab.CallAsync<string>("getTransMessage", "Hello there", 0);
        var outgoing = await tab.CallAsync<string>("getTransMessage", "你好吗", 2);
        var batch = await tab.CallAsync<string>("getBatchTransMessageList", "[{\"inx\":1,\"sendtype\":\"0\",\"sourceText\":\"one\"},{\"inx\":2,\"sendtype\":\"0\",\"sourceText\":\"two\"},{\"inx\":3,\"sendtype\":\"1\",\"sourceText\":\"three\"}]");
        Assert.Fail($"zh={zh}|en={en}|again={again}|out={outgoing}|batch={batch}|scripts={tab.Browser.ExecutedScripts.Count}");
    }
}
