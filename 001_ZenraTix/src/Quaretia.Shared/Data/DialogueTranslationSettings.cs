/*
 * Works out which language pair a conversation's own translation setting should use, and stores
 * each setting as a separate JSON file. Resolve merges a saved preference, older separate language
 * values and the global pair into one result. Read and Write find the file through GetPath, which
 * hashes the user, chat and page IDs. Both take one shared lock.
 */
using System.IO;
using System.Text.Json;

namespace Quaretia.Shared.Data;

/// <summary>
/// 表示某个独立窗口聊天记录翻译选项的偏好设置。
/// </summary>
/// <param name="Enabled">启用后会使用本对象中的语言；否则回退到全局设置。</param>
/// <param name="SelfLanguage">展示方的母语。</param>
/// <param name="TargetLanguage">翻译目标语言。</param>
public sealed record IndependentTranslationPreference(bool Enabled, string SelfLanguage, string TargetLanguage)
{
    /// <summary>
    /// 当偏好包含可用于翻译引擎的两种不同的真实语言时返回真。
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(SelfLanguage) && !string.IsNullOrWhiteSpace(TargetLanguage) && SelfLanguage != "1000" && TargetLanguage != "1000" && SelfLanguage != TargetLanguage;
}

/// <summary>
/// 调用翻译引擎时使用的输入与输出语言。
/// </summary>
/// <param name="DraftSelfLanguage">偏好中保存的自我语言原值。</param>
/// <param name="DraftTargetLanguage">偏好中保存的目标语言原值。</param>
public sealed record ResolvedIndependentTranslation(bool Enabled, string SelfLanguage, string TargetLanguage, string DraftSelfLanguage, string DraftTargetLanguage)
{
}

/// <summary>
/// 解析完整偏好、兼容旧配置并读写逐会话的偏好文件。
/// </summary>
public static class IndependentTranslationPreferences
{
    /// <summary>
    /// Shared by Read and Write, so threads in this process never read a file while it is being
    /// replaced.
    /// </summary>
    private static readonly object FileLock = new();

    /// <summary>
    /// 解析运行时应实际使用的选项。
    /// </summary>
    /// <param name="preference">完整的逐条记录偏好，新格式优先生效。</param>
    public static ResolvedIndependentTranslation Resolve(string globalSelf, string globalTarget, string? legacySelf, string? legacyTarget, IndependentTranslationPreference? preference)
    {
        // Without a saved preference, the legacy pair counts as enabled only when both legacy
        // values exist. For example, legacy "en"/"ja" gives en→ja, while "en" with no target gives
        // a disabled "en"/globalTarget source.
        var source = preference ?? new IndependentTranslationPreference(legacySelf is not null && legacyTarget is not null, legacySelf ?? globalSelf, legacyTarget ?? globalTarget);
        // An enabled but invalid source, such as two identical languages or the value "1000",
        // falls back to the global pair.
        var enabled = source.Enabled && source.IsValid;
        // The draft fields keep the source's own values even when the global pair is used.
        return new(enabled, enabled ? source.SelfLanguage : globalSelf, enabled ? source.TargetLanguage : globalTarget, source.SelfLanguage, source.TargetLanguage);
    }

    /// <summary>
    /// 按当前用户、应用和会话 ID 读取偏好。
    /// </summary>
    public static IndependentTranslationPreference? Read(string root, string userId, string chatId, string pageId)
    {
        var path = GetPath(root, userId, chatId, pageId);
        // A missing file gives null, but a file whose JSON deserializes to null throws
        // InvalidDataException.
        lock (FileLock) return !File.Exists(path) ? null : JsonSerializer.Deserialize<IndependentTranslationPreference>(File.ReadAllText(path)) ?? throw new InvalidDataException("Independent translation setting is empty");
    }

    /// <summary>
    /// 通过临时 JSON 文件的重命名一次性替换旧偏好。
    /// </summary>
    /// <param name="preference">新的完整偏好。</param>
    public static void Write(string root, string userId, string chatId, string pageId, IndependentTranslationPreference preference)
    {
        var path = GetPath(root, userId, chatId, pageId);
        lock (FileLock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, JsonSerializer.Serialize(preference));
                // The overwriting move replaces the old file in one step, so a reader sees either
                // the old content or the new content.
                File.Move(temporary, path, true);
            }
            finally
            {
                // The temporary file still exists only if writing or moving failed, and this
                // removes it.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }

    private static string GetPath(string root, string userId, string chatId, string pageId)
    {
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(chatId) || string.IsNullOrWhiteSpace(pageId))
            throw new ArgumentException("Independent translation requires a user, application and conversation");
        // Serializing the IDs as a JSON array keeps their boundaries, so ("ab","c") and ("a","bc")
        // hash differently.
        var raw = JsonSerializer.Serialize(new[] { userId, chatId, pageId });
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw)));
        // The hex hash becomes the file name, so characters in the IDs never reach the path.
        return Path.Combine(root, "independent-translation", hash + ".json");
    }
}
