using System;

namespace ZenraTix.Models.ChatViewUtil;

/// <summary>
/// LINE 登录成功后把网关的会话 Cookie（lct）改为持久 Cookie，重启客户端后无需重新登录。
/// </summary>
internal static class LineSessionPersistencePolicy
{
    private const string GatewayHost = "line-chrome-gw.line-apps.com";
    private static readonly TimeSpan PersistentLifetime = TimeSpan.FromDays(30);

    /// <summary>
    /// 需要持久化的 Cookie 返回过期时间（UTC），否则返回 null。
    /// </summary>
    public static DateTime? GetPersistentExpiry(string name, string domain, bool isSession, DateTime utcNow)
    {
        if (!isSession || !string.Equals(name, "lct", StringComparison.Ordinal))
        {
            return null;
        }

        var host = (domain ?? string.Empty).TrimStart('.');
        if (!string.Equals(host, GatewayHost, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return utcNow.Add(PersistentLifetime);
    }
}
