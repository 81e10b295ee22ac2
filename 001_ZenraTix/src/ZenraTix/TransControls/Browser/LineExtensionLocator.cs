using System;
using System.IO;
using System.Linq;

namespace ZenraTix.TransControls.Browser;

/// <summary>
/// 查找随客户端发布的 LINE 扩展目录（TrFiles/Extensions/&lt;扩展ID&gt;[/&lt;版本&gt;]）
/// </summary>
internal static class LineExtensionLocator
{
    private const string ExtensionId = "ophjlpahpchlmihnnnihgmmeilfjmjjc";

    /// <summary>
    /// 返回包含 manifest.json 和 index.html 的扩展目录，找不到时返回 null
    /// </summary>
    public static string? ResolvePath()
    {
        foreach (var root in new[] { AppContext.BaseDirectory, Environment.CurrentDirectory }.Distinct())
        {
            var folder = Path.Combine(root, "TrFiles", "Extensions", ExtensionId);
            if (!Directory.Exists(folder))
            {
                continue;
            }

            var candidates = new[] { folder }
                .Concat(Directory.GetDirectories(folder).OrderByDescending(path => path, StringComparer.Ordinal));
            foreach (var candidate in candidates)
            {
                if (File.Exists(Path.Combine(candidate, "manifest.json")) &&
                    File.Exists(Path.Combine(candidate, "index.html")))
                {
                    return candidate;
                }
            }
        }

        return null;
    }
}
