using Avalonia.Headless.XUnit;
using ZenraTix.Tests.Translation;

namespace ZenraTix.Tests.Scripts;

public class ScriptInjectionTests
{
    /// <summary>A new WhatsApp tab navigates; once the page is a logged-in WhatsApp, the host injects the send guard,
    /// the archive policy and the WhatsApp script (fetched from the server, decoded) with the embedded customer and
    /// lead runtimes, then finds the script's globals.</summary>
    [AvaloniaFact]
    public async Task OpeningAWhatsAppTabInjectsItsScripts()
    {
        var injected = false;
        var tab = await ChatTab.OpenAsync("whatsapp", browser => browser.PageResponder = script =>
        {
            if (script.Contains("iQuaretiaPageTranslator(", StringComparison.Ordinal))
            {
                injected = script.Contains("__IQUARETIA_LEAD_CAPTURE__", StringComparison.Ordinal);
                return null;
            }
            if (script.Contains("document.getElementById('pane-side')", StringComparison.Ordinal)) return "true";
            return injected && script.Contains("window[\"__IQUARETIA_WHATSAPP_LOADED__\"] === true", StringComparison.Ordinal) ? "true" : null;
        });

        await TestUi.Until(() => injected);
        var scripts = tab.Browser.ExecutedScripts;
        var main = scripts.Single(s => s.Contains("iQuaretiaPageTranslator(", StringComparison.Ordinal));
        Assert.Contains(ZenraTix.Server.ZenraTixServer.HeldScripts()["WhatsApp"], main);
        foreach (var runtime in new[] { "__IQUARETIA_WHATSAPP_CONTACT_IDENTITY__", "QuaretiaFollowUpReminder", "__IQUARETIA_WHATSAPP_FOLLOW_UP__",
                     "__IQUARETIA_CUSTOMER_OPERATIONS__", "__IQUARETIA_CUSTOMER_NATIVE_MESSAGES__", "__IQUARETIA_LEAD_CAPTURE__" })
            Assert.Contains(runtime, main);
        Assert.Contains(scripts, s => s.Contains("__IQUARETIA_ARCHIVE_POLICY__ = runtime", StringComparison.Ordinal)
            && s.Contains("__IQUARETIA_ARCHIVE_PLATFORM_STATE__", StringComparison.Ordinal));
        Assert.Contains(scripts, s => s.Contains("__IQUARETIA_WHATSAPP_SEND_GUARD__", StringComparison.Ordinal)
            || s.Contains("iQuaretiaSendGuard(", StringComparison.Ordinal));
        await TestUi.Until(() => tab.Browser.ExecutedScripts.Count(s => s.Contains("rebind();", StringComparison.Ordinal)) > 0);
    }
}
