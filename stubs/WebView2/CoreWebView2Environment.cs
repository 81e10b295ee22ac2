// Stand-in for the WebView2 runtime written from ZenraTix's callers: the environment, its options,
// the profile and its browser extensions. Nothing here needs Windows; any window handle is accepted.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2EnvironmentOptions
{
    public string AdditionalBrowserArguments { get; set; } = string.Empty;

    /// <summary>Needed before <see cref="CoreWebView2Profile.AddBrowserExtensionAsync"/> can install an extension.</summary>
    public bool AreBrowserExtensionsEnabled { get; set; }
}

public class CoreWebView2Environment
{
    // One profile (cookies, extensions) per user data folder, kept for the life of the process,
    // the way the real browser keeps them on disk.
    private static readonly ConcurrentDictionary<string, ProfileStore> s_stores = new(StringComparer.Ordinal);

    private CoreWebView2Environment(string? userDataFolder, CoreWebView2EnvironmentOptions? options)
    {
        Options = options;
        Profile = new CoreWebView2Profile(this, string.IsNullOrEmpty(userDataFolder)
            ? new ProfileStore()
            : s_stores.GetOrAdd(Path.GetFullPath(userDataFolder), _ => new ProfileStore()));
    }

    internal CoreWebView2EnvironmentOptions? Options { get; }
    internal CoreWebView2Profile Profile { get; }

    public static async Task<CoreWebView2Environment> CreateAsync(
        string? browserExecutableFolder = null,
        string? userDataFolder = null,
        CoreWebView2EnvironmentOptions? options = null)
    {
        await Task.Yield();
        if (!string.IsNullOrEmpty(userDataFolder))
            Directory.CreateDirectory(userDataFolder);
        return new CoreWebView2Environment(userDataFolder, options);
    }

    public async Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr parentWindow)
    {
        await Task.Yield();
        return new CoreWebView2Controller(this, parentWindow);
    }
}

internal sealed class ProfileStore
{
    public readonly List<CoreWebView2BrowserExtension> Extensions = new();
    public readonly CoreWebView2CookieManager CookieManager = new();
}

public class CoreWebView2Profile
{
    private readonly CoreWebView2Environment _environment;
    private readonly ProfileStore _store;
    private List<CoreWebView2BrowserExtension> _extensions => _store.Extensions;
    private object _gate => _store;

    internal CoreWebView2Profile(CoreWebView2Environment environment, ProfileStore store)
    {
        _environment = environment;
        _store = store;
    }

    internal CoreWebView2CookieManager CookieManager => _store.CookieManager;

    public Task<IReadOnlyList<CoreWebView2BrowserExtension>> GetBrowserExtensionsAsync()
    {
        lock (_gate)
            return Task.FromResult<IReadOnlyList<CoreWebView2BrowserExtension>>(_extensions.ToList());
    }

    /// <summary>
    /// Installs an unpacked extension folder (it must hold manifest.json). The id is Chrome's:
    /// from the manifest "key" when present; otherwise the folder (or its parent) name when that is
    /// already an extension id (32 letters a-p); otherwise derived from the folder path.
    /// </summary>
    public Task<CoreWebView2BrowserExtension> AddBrowserExtensionAsync(string extensionFolderPath)
    {
        if (_environment.Options?.AreBrowserExtensionsEnabled != true)
            throw new InvalidOperationException("Browser extensions are not enabled for this environment (CoreWebView2EnvironmentOptions.AreBrowserExtensionsEnabled).");
        var folder = Path.GetFullPath(extensionFolderPath);
        var manifestPath = Path.Combine(folder, "manifest.json");
        if (!File.Exists(manifestPath))
            throw new FileNotFoundException("The extension folder has no manifest.json.", manifestPath);

        string? key = null;
        using (var manifest = JsonDocument.Parse(File.ReadAllText(manifestPath)))
        {
            if (manifest.RootElement.TryGetProperty("key", out var k) && k.ValueKind == JsonValueKind.String)
                key = k.GetString();
        }

        var id = key is not null ? IdFromBytes(Convert.FromBase64String(key))
            : IsExtensionId(Path.GetFileName(folder)) ? Path.GetFileName(folder)
            : IsExtensionId(Path.GetFileName(Path.GetDirectoryName(folder))) ? Path.GetFileName(Path.GetDirectoryName(folder))!
            : IdFromBytes(System.Text.Encoding.UTF8.GetBytes(folder));

        lock (_gate)
        {
            _extensions.RemoveAll(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
            var extension = new CoreWebView2BrowserExtension(id);
            _extensions.Add(extension);
            return Task.FromResult(extension);
        }
    }

    private static bool IsExtensionId(string? name) =>
        name is { Length: 32 } && name.All(c => c is >= 'a' and <= 'p');

    private static string IdFromBytes(byte[] data)
    {
        var hash = SHA256.HashData(data);
        var id = new char[32];
        for (var i = 0; i < 16; i++)
        {
            id[2 * i] = (char)('a' + (hash[i] >> 4));
            id[2 * i + 1] = (char)('a' + (hash[i] & 0xF));
        }
        return new string(id);
    }
}

public class CoreWebView2BrowserExtension
{
    internal CoreWebView2BrowserExtension(string id) => Id = id;

    public string Id { get; }
    public bool IsEnabled { get; private set; } = true;

    public Task EnableAsync(bool isEnabled)
    {
        IsEnabled = isEnabled;
        return Task.CompletedTask;
    }
}
