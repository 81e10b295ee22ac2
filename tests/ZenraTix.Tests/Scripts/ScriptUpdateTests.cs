using System.Text.Json;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using AldeVik.Core.Models;
using ZenraTix.Models;
using ZenraTix.Server;
using ZenraTix.Tests.Translation;
using ZenraTix.TransControls.Chat;
using ZenraTix.TransControls.LoadScript;
using ZenraTix.TransControls.MassSender;

namespace ZenraTix.Tests.Scripts;

public class ScriptUpdateTests : IDisposable
{
    /// <summary>Later tests get the scripts the server holds and an empty cache again.</summary>
    public void Dispose()
    {
        ScriptBucket.Publish(ScriptBucket.Held);
        ClearCache();
    }

    private static string CacheDirectory => R2ScriptCacheService.getCacheDirectory();

    private static string? CachedVersion()
    {
        var path = Path.Combine(CacheDirectory, "manifest.json");
        return File.Exists(path)
            ? JsonSerializer.Deserialize<ReleaseManifest>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))?.Version
            : null;
    }

    private static void ClearCache()
    {
        foreach (var dir in new[] { CacheDirectory, CacheDirectory + ".last-known-good" })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    private static Dictionary<string, string> HeldWith(string name, string text) =>
        new(ScriptBucket.Held) { [name] = text };

    [AvaloniaFact]
    public async Task UpdateScriptsFetchesTheServerScriptsIntoTheCache()
    {
        ClearCache();
        var release = ScriptBucket.Publish(ScriptBucket.Held);

        var window = new LoadScriptWindow();
        window.Show();
        ((LoadScriptViewModel)window.DataContext!).ExecuteOkCommand.Execute(null);

        await TestUi.Until(() => CachedVersion() == release.Version, 30);
        Assert.Equal(ScriptBucket.Held["WhatsApp"], ScriptHelper.getScript(21, ""));
        Assert.Equal(ScriptBucket.Held["WhatsAppGuard"], ScriptHelper.getWhatsAppGuardScript());
        Assert.Equal(ScriptBucket.Held["Badoo"], ScriptHelper.getScript(51, ""));
    }

    /// <summary>An artifact whose bytes differ from the manifest (same length, other hash; or other length) is
    /// refused: the update fails and the last good release stays in the cache.</summary>
    [AvaloniaFact]
    public async Task TamperedArtifactIsRefusedAndTheLastGoodCacheKept()
    {
        var good = ScriptBucket.Publish(HeldWith("WhatsApp", "// good " + Guid.NewGuid()));
        await ScriptHelper.loadScriptAsync(true);
        Assert.Equal(good.Version, CachedVersion());

        foreach (var tamper in new Func<string, string>[] { c => (c[0] == 'A' ? "B" : "A") + c[1..], c => c + "AAAA" })
        {
            var bad = ZenraTixServer.Publish(HeldWith("WhatsApp", "// changed " + Guid.NewGuid()));
            var artifact = bad.Artifacts.Single(a => a.Name == "WhatsApp");
            artifact.Ciphertext = tamper(artifact.Ciphertext);
            ScriptBucket.Store.Write(d => { d.Scripts.Release = bad; });

            Assert.False(await ScriptHelper.loadScriptAsync(true));
            Assert.Equal(good.Version, CachedVersion());
            Assert.StartsWith("// good ", ScriptHelper.getScript(21, ""));
        }

        var next = ScriptBucket.Publish(HeldWith("WhatsApp", "// next " + Guid.NewGuid()));
        Assert.True(await ScriptHelper.loadScriptAsync(true));
        Assert.Equal(next.Version, CachedVersion());
        Assert.True(File.Exists(Path.Combine(CacheDirectory + ".last-known-good", "manifest.json")));
    }

    [AvaloniaFact]
    public async Task MassSenderModuleComesFromTheCacheWhenTheReleaseHasIt()
    {
        ClearCache();
        var embedded = await MassSenderScriptLoader.LoadAsync("whatsapp");
        Assert.Equal(ScriptBucket.Held["WhatsAppMassSender"], embedded);

        var released = "// release module\n" + embedded;
        ScriptBucket.Publish(HeldWith("WhatsAppMassSender", released));
        await ScriptHelper.loadScriptAsync(true);
        Assert.Equal(released, await MassSenderScriptLoader.LoadAsync("whatsapp"));

        File.AppendAllText(Path.Combine(CacheDirectory, "WhatsAppMassSender.script"), "AAAA");
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => MassSenderScriptLoader.LoadAsync("whatsapp"));
        Assert.Contains("密文校验失败", error.Message);
    }

    /// <summary>The mass-sender module the page runs must declare the API version the client speaks.</summary>
    [AvaloniaFact]
    public async Task MassSenderModuleOfAnotherApiVersionIsRefused()
    {
        var tab = await ChatTab.OpenAsync("whatsapp", browser => browser.PageResponder = script =>
            script.Contains("['__IQUARETIA_WHATSAPP_MASS_SENDER__'].apiVersion", StringComparison.Ordinal) ? "2" : null);
        var group = (ChatGroupViewModel)tab.Window.GetVisualDescendants().OfType<ChatGroupView>().Single().DataContext!;
        var sender = new MassSenderViewModel(group);
        await TestUi.Until(() => sender.TabItems.Count == 1);
        sender.TabItems[0].IsSelected = true;

        await sender.FetchContactsCommand.ExecuteAsync(null);

        await TestUi.Until(() => sender.LogText.Contains("WhatsApp 群发脚本接口版本不兼容，请更新脚本。", StringComparison.Ordinal));
        Assert.Empty(sender.ContactItems);
    }
}
