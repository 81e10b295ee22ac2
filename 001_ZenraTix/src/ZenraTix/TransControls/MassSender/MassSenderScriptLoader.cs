/*
 * Finds the mass-sender script for a chat type and returns its text, preferring the locally cached
 * release and falling back to the copy embedded in the assembly. LoadAsync maps the chat type
 * through TryGetSpec, asks the cache service to refresh, then checks the cached manifest, the
 * artifact's byte length and both hashes before returning the decoded text. When there is no
 * manifest, or the manifest lists no artifact for this module, control goes to the embedded
 * resource. Any inconsistency in a listed artifact throws instead of falling back.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using ZenraTix.Models;
using ZenraTix.Models.Api.Script;
using AldeVik.Core.Integrity;
using AldeVik.Core.Models;

namespace ZenraTix.TransControls.MassSender
{
    internal static class MassSenderScriptLoader
    {
        public const int ExpectedApiVersion = 1;
        private static readonly JsonSerializerOptions ManifestJsonOptions = new(JsonSerializerDefaults.Web);
        /// <summary>
        /// By their values, the arguments line up with ChatType, PlatformName, an identifier not
        /// read here, ArtifactName, ArtifactFileName and BuiltinResource as LoadAsync uses them.
        /// </summary>
        private static readonly MassSenderModuleSpec WhatsApp = new(
            "whatsapp",
            "WhatsApp",
            "__IQUARETIA_WHATSAPP_MASS_SENDER__",
            "WhatsAppMassSender",
            "WhatsAppMassSender.script",
            "ZenraTix.Scripts.WhatsAppMassSender.js");
        private static readonly MassSenderModuleSpec Telegram = new(
            "telegram_a",
            "Telegram",
            "__IQUARETIA_TELEGRAM_MASS_SENDER__",
            "TelegramMassSender",
            "TelegramMassSender.script",
            "ZenraTix.Scripts.TelegramMassSender.js");
        private static readonly MassSenderModuleSpec Messenger = new(
            "messenger",
            "Messenger",
            "__IQUARETIA_MESSENGER_MASS_SENDER__",
            "MessengerMassSender",
            "MessengerMassSender.script",
            "ZenraTix.Scripts.MessengerMassSender.js");
        private static readonly MassSenderModuleSpec Instagram = new(
            "instagram",
            "Instagram",
            "__IQUARETIA_INSTAGRAM_MASS_SENDER__",
            "InstagramMassSender",
            "InstagramMassSender.script",
            "ZenraTix.Scripts.InstagramMassSender.js");

        /// <summary>
        /// 返回该聊天类型对应的群发模块规格。facebook 群按 Messenger API 处理。
        /// </summary>
        public static bool TryGetSpec(string chatType, [NotNullWhen(true)] out MassSenderModuleSpec? spec)
        {
            // This check ignores case, but the switch below is case-sensitive, so "FACEBOOK" maps
            // to Messenger while "WhatsApp" returns false.
            if (string.Equals(chatType, "facebook", StringComparison.OrdinalIgnoreCase))
            {
                spec = Messenger;
                return true;
            }

            spec = chatType switch
            {
                "whatsapp" => WhatsApp,
                "telegram_a" => Telegram,
                "messenger" => Messenger,
                "instagram" => Instagram,
                _ => null
            };
            return spec is not null;
        }

        /// <summary>
        /// 兼容入口：保留 WhatsApp 专用调用形式。
        /// </summary>
        public static Task<string> LoadWhatsAppAsync(CancellationToken ct = default)
            => LoadAsync("whatsapp", ct);

        public static async Task<string> LoadAsync(string chatType, CancellationToken ct = default)
        {
            if (!TryGetSpec(chatType, out var spec))
                throw new NotSupportedException($"未注册群发模块: {chatType}");

            // The refresh gets no token, so ct only cancels the wait and the update may keep
            // running after cancellation; its result is used only in the log lines.
            var refreshed = await R2ScriptCacheService.UpdateCacheAsync(false, default).WaitAsync(ct);

            var cacheDirectory = Path.Combine(QiUtil.getAppRootPath(), QiGlobal.SCRIPTDIR);
            var manifestPath = Path.Combine(cacheDirectory, "manifest.json");
            // Without a manifest file, the cached script is never considered and the embedded one
            // is returned.
            if (File.Exists(manifestPath))
            {
                await using var manifestStream = File.OpenRead(manifestPath);
                var manifest = await JsonSerializer.DeserializeAsync<ReleaseManifest>(
                    manifestStream, ManifestJsonOptions, ct)
                    ?? throw new InvalidDataException($"{spec.PlatformName} 群发脚本清单为空，请重新更新脚本。");
                // A manifest for another schema or channel, or one with no version or no artifact
                // list, is rejected outright instead of being skipped.
                if (manifest.SchemaVersion != 1
                    || !string.Equals(
                        manifest.Environment,
                        QiGlobal.SCRIPT_CHANNEL,
                        StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrWhiteSpace(manifest.Version)
                    || manifest.Artifacts is null)
                {
                    throw new InvalidDataException($"{spec.PlatformName} 群发脚本清单格式或版本无效，请重新更新脚本。");
                }

                // Matching on either name or file name catches an entry that only half matches, so
                // the next check can reject it instead of ignoring it.
                var massSenderArtifacts = manifest.Artifacts.Where(item =>
                        string.Equals(item.Name, spec.ArtifactName, StringComparison.Ordinal)
                        || string.Equals(item.Url, spec.ArtifactFileName, StringComparison.Ordinal))
                    .ToArray();
                // Zero matches means this release does not ship the module, and control drops to
                // the embedded resource. Exactly one fully matching entry is required: two
                // entries, or one with the right name but a different file name, throw.
                if (massSenderArtifacts.Length != 0)
                {
                    if (massSenderArtifacts.Length != 1
                        || massSenderArtifacts[0].Name != spec.ArtifactName
                        || massSenderArtifacts[0].Url != spec.ArtifactFileName)
                    {
                        throw new InvalidDataException($"{spec.PlatformName} 群发脚本名称与清单不一致，请重新更新脚本。");
                    }

                    var artifact = massSenderArtifacts[0];

                    var cachedPath = Path.Combine(cacheDirectory, spec.ArtifactFileName);
                    if (!File.Exists(cachedPath))
                        throw new FileNotFoundException(
                            $"脚本清单已声明 {spec.PlatformName} 群发模块，但本地脚本缺失。",
                            cachedPath);

                    var ciphertext = await File.ReadAllBytesAsync(cachedPath, ct);
                    // The length is compared first, then the SHA-256 hex of the bytes, with case
                    // ignored; both must equal the manifest values.
                    if (ciphertext.Length != artifact.CiphertextBytes
                        || !string.Equals(
                            Sha256Hasher.ComputeHex(ciphertext),
                            artifact.CiphertextSha256,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException($"{spec.PlatformName} 群发脚本密文校验失败，请重新更新脚本。");
                    }

                    // The file bytes are read as UTF-8 text and passed to ScriptUtil.Decode with
                    // the artifact name; the result must be non-blank and must match the
                    // manifest's plaintext hash.
                    var base64Script = Encoding.UTF8.GetString(ciphertext);
                    var id = ScriptUtil.Decode(base64Script, spec.ArtifactName);
                    if (string.IsNullOrWhiteSpace(id)
                        || !string.Equals(
                            Sha256Hasher.ComputeHex(id),
                            artifact.PlaintextSha256,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException($"{spec.PlatformName} 群发脚本解密或源码校验失败，请重新更新脚本。");
                    }

                    QiLog.info($"[MassSender/script] platform={spec.ChatType}, source=cache, release={manifest.Version}, refreshed={refreshed}");
                    return id;
                }
            }

            // ── 内嵌 fallback ──————————————————————————————————
            using var resource = typeof(MassSenderScriptLoader).Assembly.GetManifestResourceStream(spec.BuiltinResource)
                                ?? throw new InvalidDataException($"客户端缺少内置 {spec.PlatformName} 群发模块，请更新客户端。");
            using var reader = new StreamReader(resource, Encoding.UTF8);
            var fallback = await reader.ReadToEndAsync(ct);
            if (string.IsNullOrWhiteSpace(fallback))
                throw new InvalidDataException($"客户端内置 {spec.PlatformName} 群发模块为空，请更新客户端。");

            QiLog.info($"[MassSender/script] platform={spec.ChatType}, source=builtin, refreshed={refreshed}, reason=artifact-not-cached");
            return fallback;
        }
    }
}
