// Stand-in for the vendor's ZenraTix backend server (not available), written from the client's calls.
// Page scripts. The server holds the plain page scripts in Scripts/*.js (beside the program) and serves them
//  - to ScriptApi: POST clientscript/getscripttext and getscripttext2 {code} -> {success, message, script},
//    the script as Base64 DES text (AldeVik's LegacyDesCipher, the one key client and loader share);
//  - as the script release bucket AldeVik's R2ScriptCacheUpdater reads: GET scripts/release/manifest.json
//    (a ReleaseManifest, environment "production") and GET scripts/release/<Name>.script (the ciphertext).
// A release is published at start when the held scripts differ from the last published one; the published
// artifacts are kept in the data file and served as stored. The loader accepts only an HTTPS manifest, so the
// server also listens on any https:// address given in --urls, with its own self-signed certificate for
// 127.0.0.1/localhost; the certificate's public part is written to <data file>.certs/ for the client to trust
// (SSL_CERT_DIR).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using AldeVik.Core.Cryptography;
using AldeVik.Core.Integrity;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Options;

namespace ZenraTix.Server;

/// <summary>The script side of the server's data: its TLS certificate and the published script release.</summary>
public sealed class ScriptServerData
{
    /// <summary>PKCS#12 (Base64) of the self-signed certificate for the https:// addresses.</summary>
    public string TlsCertificate { get; set; } = "";
    public ScriptRelease? Release { get; set; }
}

public sealed class ScriptRelease
{
    public string Version { get; set; } = "";
    public DateTimeOffset GeneratedAtUtc { get; set; }
    public List<ScriptReleaseArtifact> Artifacts { get; set; } = [];
}

public sealed class ScriptReleaseArtifact
{
    public string Name { get; set; } = "";
    /// <summary>Base64 DES text, served as the artifact's bytes (UTF-8).</summary>
    public string Ciphertext { get; set; } = "";
    public string CiphertextSha256 { get; set; } = "";
    public string PlaintextSha256 { get; set; } = "";
    public long CiphertextBytes { get; set; }
}

internal sealed class ScriptCodeReq { public string code { get; set; } = ""; }

public static partial class ZenraTixServer
{
    public const string ScriptEnvironment = "production";
    public const string ScriptReleasePath = "/scripts/release/";

    /// <summary>The plain scripts the server holds: name (file name without .js) → text. A script that calls a
    /// shared function Scripts/Shared/NAME.js defines (it contains "NAME(") is published with that file in front.</summary>
    public static IReadOnlyDictionary<string, string> HeldScripts()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "Scripts");
        if (!Directory.Exists(folder)) return new Dictionary<string, string>();
        var shared = Directory.Exists(Path.Combine(folder, "Shared"))
            ? Directory.GetFiles(Path.Combine(folder, "Shared"), "*.js").ToDictionary(f => Path.GetFileNameWithoutExtension(f)!, f => File.ReadAllText(f, Encoding.UTF8))
            : [];
        return Directory.GetFiles(folder, "*.js").ToDictionary(f => Path.GetFileNameWithoutExtension(f)!, f =>
        {
            var script = File.ReadAllText(f, Encoding.UTF8);
            return string.Concat(shared.Where(s => script.Contains(s.Key + "(", StringComparison.Ordinal)).Select(s => s.Value + "\n")) + script;
        }, StringComparer.Ordinal);
    }

    static void MapScripts(WebApplication app, ServerStore store, string dataFile)
    {
        var held = HeldScripts();
        var certificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(store.Write(d => EnsureScriptData(d, held).TlsCertificate)), null);
        var trust = Path.GetFullPath(dataFile) + ".certs";
        Directory.CreateDirectory(trust);
        File.WriteAllText(Path.Combine(trust, "zenratix-server.pem"), certificate.ExportCertificatePem());
        app.Services.GetRequiredService<IOptions<KestrelServerOptions>>().Value
            .ConfigureHttpsDefaults(https => https.ServerCertificate = certificate);

        foreach (var path in new[] { "/clientscript/getscripttext", "/clientscript/getscripttext2" })
            Auth<ScriptCodeReq>(app, store, path, false, (r, _, _, _) =>
                held.TryGetValue(S(r.code), out var script)
                    ? new { success = true, message = "ok", script = LegacyDesCipher.EncryptToBase64(script) }
                    : new { success = false, message = "脚本不存在!", script = "" });

        app.MapGet(ScriptReleasePath + "manifest.json", () => store.Read(d => d.Scripts.Release is not { } release
            ? Results.NotFound()
            : Results.Json(new
            {
                schemaVersion = 1, environment = ScriptEnvironment, version = release.Version, generatedAtUtc = release.GeneratedAtUtc,
                artifacts = release.Artifacts.Select(a => new
                {
                    name = a.Name, url = a.Name + ".script", ciphertextSha256 = a.CiphertextSha256,
                    plaintextSha256 = a.PlaintextSha256, ciphertextBytes = a.CiphertextBytes,
                }),
            })));

        app.MapGet(ScriptReleasePath + "{file}", (string file) => store.Read(d =>
            d.Scripts.Release?.Artifacts.FirstOrDefault(a => a.Name + ".script" == file) is { } artifact
                ? Results.Bytes(Encoding.UTF8.GetBytes(artifact.Ciphertext), "application/octet-stream")
                : Results.NotFound()));
    }

    /// <summary>Makes the certificate once, and publishes a new release when the held scripts changed.</summary>
    private static ScriptServerData EnsureScriptData(ServerData d, IReadOnlyDictionary<string, string> held)
    {
        var scripts = d.Scripts;
        if (scripts.TlsCertificate == "") scripts.TlsCertificate = Convert.ToBase64String(NewCertificate().Export(X509ContentType.Pkcs12));
        var published = scripts.Release?.Artifacts.ToDictionary(a => a.Name, a => a.PlaintextSha256) ?? [];
        if (held.Count > 0 && (published.Count != held.Count
            || held.Any(h => !published.TryGetValue(h.Key, out var sha) || sha != Sha256Hasher.ComputeHex(h.Value))))
            scripts.Release = Publish(held);
        return scripts;
    }

    /// <summary>A release of <paramref name="held"/>: each script DES-encrypted, with its lengths and hashes.</summary>
    public static ScriptRelease Publish(IReadOnlyDictionary<string, string> held)
    {
        var now = DateTimeOffset.UtcNow;
        var artifacts = held.OrderBy(h => h.Key, StringComparer.Ordinal).Select(h =>
        {
            var ciphertext = LegacyDesCipher.EncryptToBase64(h.Value);
            var bytes = Encoding.UTF8.GetBytes(ciphertext);
            return new ScriptReleaseArtifact
            {
                Name = h.Key, Ciphertext = ciphertext, CiphertextSha256 = Sha256Hasher.ComputeHex(bytes),
                PlaintextSha256 = Sha256Hasher.ComputeHex(h.Value), CiphertextBytes = bytes.Length,
            };
        }).ToList();
        var digest = Sha256Hasher.ComputeHex(string.Join("\n", artifacts.Select(a => a.Name + ":" + a.PlaintextSha256)));
        return new ScriptRelease { Version = now.ToString("yyyyMMdd.HHmmss") + "-" + digest[..8], GeneratedAtUtc = now, Artifacts = artifacts };
    }

    private static X509Certificate2 NewCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=ZenraTix stand-in server", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddIpAddress(IPAddress.IPv6Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
    }
}
