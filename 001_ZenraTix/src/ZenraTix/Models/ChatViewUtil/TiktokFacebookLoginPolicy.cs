/*
 * Decides, for a TikTok chat hosted in WebView2, which new-window requests during a Facebook login
 * open as a popup, when a Facebook close-window URL ends that login, and where to return
 * afterwards. Every URL check goes through an HTTPS parse that rejects embedded user info, plus a
 * host match that accepts the domain itself or any subdomain.
 */
namespace ZenraTix.Models.ChatViewUtil;

internal static class TiktokFacebookLoginPolicy
{
    public const string DefaultReturnUrl = "https://www.tiktok.com/";

    public static bool IsTiktokPage(string url)
    {
        return TryGetHttpsUri(url, out Uri uri) && IsDomain(uri.Host, "tiktok.com");
    }

    public static bool ShouldUsePopup(bool isTiktokChat, string openerUrl, string targetUrl)
    {
        if (!isTiktokChat)
        {
            return false;
        }

        // window.open(href, "_blank", "noopener,noreferrer") omits a URL.
        // WebView2 exposes that omitted initial URL as about:blank.
        if (string.IsNullOrWhiteSpace(targetUrl) ||
            targetUrl.Equals("about:blank", StringComparison.OrdinalIgnoreCase))
        {
            return IsTiktokPage(openerUrl);
        }

        // Targets that are not HTTPS, such as http or javascript URLs, never get a popup.
        if (!TryGetHttpsUri(targetUrl, out Uri targetUri))
        {
            return false;
        }

        string targetPath = targetUri.AbsolutePath.TrimEnd('/');
        if (IsDomain(targetUri.Host, "facebook.com"))
        {
            return System.Text.RegularExpressions.Regex.IsMatch(
                       targetPath,
                       @"^/(?:v\d+\.\d+/)?dialog/oauth$",
                       System.Text.RegularExpressions.RegexOptions.IgnoreCase) ||
                   targetPath.Equals("/dialog/close_window", StringComparison.OrdinalIgnoreCase) ||
                   targetPath.Equals("/login.php", StringComparison.OrdinalIgnoreCase) ||
                   targetPath.Equals("/login", StringComparison.OrdinalIgnoreCase);
        }

        // The authorize route is a prefix match, so deeper paths under it also open as popups;
        // "/login/facebook" must match exactly.
        return IsDomain(targetUri.Host, "tiktok.com") &&
               (targetPath.Equals("/login/facebook", StringComparison.OrdinalIgnoreCase) ||
                targetPath.StartsWith("/passport/web/auth/authorize",
                                      StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsCloseCallback(string url)
    {
        if (!TryGetHttpsUri(url, out Uri uri) ||
            !IsDomain(uri.Host, "facebook.com") ||
            !uri.AbsolutePath.TrimEnd('/').Equals(
                "/dialog/close_window",
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        foreach (string pair in uri.Query.TrimStart('?').Split(
                     '&',
                     StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parameter = pair.Split('=', 2);
            if (parameter.Length != 2)
            {
                continue;
            }

            try
            {
                if (!Uri.UnescapeDataString(parameter[0]).Equals(
                        "redirect_domain",
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string domain = Uri.UnescapeDataString(parameter[1]);
                // CheckHostName must report a DNS name, so an IP address or a malformed value
                // fails even before the domain match.
                return Uri.CheckHostName(domain) == UriHostNameType.Dns &&
                       IsDomain(domain, "tiktok.com");
            }
            catch (UriFormatException)
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the previous page unless it is not an HTTPS TikTok page or is itself a login route;
    /// in both of those cases the default home URL is returned. The Uri constructor cannot throw
    /// here because IsTiktokPage has already parsed the same string.
    /// </summary>
    public static string GetReturnUrl(string previousUrl)
    {
        if (!IsTiktokPage(previousUrl))
        {
            return DefaultReturnUrl;
        }

        var previousUri = new Uri(previousUrl);
        string previousPath = previousUri.AbsolutePath.TrimEnd('/');
        if (previousPath.Equals("/login/facebook", StringComparison.OrdinalIgnoreCase) ||
            previousPath.StartsWith("/passport/web/auth/authorize", StringComparison.OrdinalIgnoreCase))
        {
            return DefaultReturnUrl;
        }

        return previousUrl;
    }

    private static bool TryGetHttpsUri(string url, out Uri uri)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out uri) &&
               uri.Scheme == Uri.UriSchemeHttps &&
               string.IsNullOrEmpty(uri.UserInfo);
    }

    /// <summary>
    /// The leading dot is required, so "m.tiktok.com" matches and "nottiktok.com" does not.
    /// </summary>
    private static bool IsDomain(string host, string domain)
    {
        return host.Equals(domain, StringComparison.OrdinalIgnoreCase) ||
               host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
    }
}
