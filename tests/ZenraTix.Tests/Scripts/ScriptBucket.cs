using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Builder;
using ZenraTix.Server;

namespace ZenraTix.Tests.Scripts;

/// <summary>The script release bucket: a second server stand-in listening on HTTPS (the loader accepts only an
/// HTTPS manifest), with the client's manifest setting pointed at it. Its self-signed certificate is trusted the
/// way README tells a user to trust it: SSL_CERT_DIR names the folder the server writes it to.</summary>
internal static class ScriptBucket
{
    private static readonly string DataFile = Path.Combine(TestApp.DataRoot, "bucket", "server.json");

    [ModuleInitializer]
    internal static void TrustBucket()
    {
        // OpenSSL reads the process environment itself, which Environment.SetEnvironmentVariable does not change.
        var value = DataFile + ".certs" + Path.PathSeparator + "/etc/ssl/certs";
        Environment.SetEnvironmentVariable("SSL_CERT_DIR", value);
        if (!OperatingSystem.IsWindows()) setenv("SSL_CERT_DIR", value, 1);
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    private static readonly Lazy<WebApplication> Instance = new(() =>
    {
        var app = ZenraTixServer.Create("https://127.0.0.1:0", DataFile);
        app.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("ZENRATIX_SCRIPT_MANIFEST_URL", app.Urls.First().TrimEnd('/') + ZenraTixServer.ScriptReleasePath + "manifest.json");
        return app;
    });

    public static ServerStore Store => Instance.Value.Store();

    /// <summary>The scripts the server holds and publishes at start.</summary>
    public static IReadOnlyDictionary<string, string> Held => ZenraTixServer.HeldScripts();

    /// <summary>Publishes a new release of <paramref name="scripts"/> and returns it.</summary>
    public static ScriptRelease Publish(IReadOnlyDictionary<string, string> scripts)
    {
        var release = ZenraTixServer.Publish(scripts);
        Store.Write(d => { d.Scripts.Release = release; });
        return release;
    }
}
