// Stand-in for the WebView2 runtime written from ZenraTix's callers: cookies kept in memory, one jar
// per user data folder for the life of the process.
namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Cookie
{
    private DateTime _expires;

    internal CoreWebView2Cookie(string name, string value, string domain, string path)
    {
        Name = name;
        Value = value;
        Domain = domain;
        Path = string.IsNullOrEmpty(path) ? "/" : path;
    }

    public string Name { get; }
    public string Value { get; set; }
    public string Domain { get; }
    public string Path { get; }

    /// <summary>A cookie is a session cookie until an expiry is set.</summary>
    public bool IsSession { get; private set; } = true;

    public DateTime Expires
    {
        get => _expires;
        set
        {
            _expires = value;
            IsSession = false;
        }
    }

    internal CoreWebView2Cookie Copy()
    {
        var copy = new CoreWebView2Cookie(Name, Value, Domain, Path);
        if (!IsSession) copy.Expires = Expires;
        return copy;
    }

    internal bool SameKey(CoreWebView2Cookie other) =>
        Name == other.Name
        && string.Equals(Domain, other.Domain, StringComparison.OrdinalIgnoreCase)
        && Path == other.Path;
}

public class CoreWebView2CookieManager
{
    private readonly List<CoreWebView2Cookie> _cookies = new();

    internal CoreWebView2CookieManager() { }

    /// <summary>Test hook: a snapshot of every cookie in the jar.</summary>
    public IReadOnlyList<CoreWebView2Cookie> Cookies
    {
        get { lock (_cookies) return _cookies.Select(c => c.Copy()).ToList(); }
    }

    public CoreWebView2Cookie CopyCookie(CoreWebView2Cookie cookieParam) => cookieParam.Copy();

    /// <summary>The cookies a request to <paramref name="uri"/> would carry; all of them when it is empty.</summary>
    public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string? uri)
    {
        Uri? target = null;
        if (!string.IsNullOrEmpty(uri) && !Uri.TryCreate(uri, UriKind.Absolute, out target))
            throw new ArgumentException("Not an absolute URI.", nameof(uri));
        var now = DateTime.UtcNow;
        lock (_cookies)
        {
            _cookies.RemoveAll(c => !c.IsSession && c.Expires.ToUniversalTime() <= now);
            return Task.FromResult(_cookies
                .Where(c => target is null || Matches(c, target))
                .Select(c => c.Copy())
                .ToList());
        }
    }

    public void AddOrUpdateCookie(CoreWebView2Cookie cookie)
    {
        lock (_cookies)
        {
            _cookies.RemoveAll(c => c.SameKey(cookie));
            _cookies.Add(cookie.Copy());
        }
    }

    private static bool Matches(CoreWebView2Cookie cookie, Uri target)
    {
        var domain = cookie.Domain.TrimStart('.');
        var hostMatches = target.Host.Equals(domain, StringComparison.OrdinalIgnoreCase)
            || target.Host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
        return hostMatches && target.AbsolutePath.StartsWith(cookie.Path, StringComparison.Ordinal);
    }
}
