// Stand-in for the WebView2 runtime written from ZenraTix's callers: the browser itself. There is no
// engine: navigation raises the usual events, scripts are recorded and answered by a page responder a
// test may set, host objects are kept, and a test can act as the page (post web messages, call host
// objects).
using System.Reflection;
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2
{
    private readonly object _gate = new();
    private readonly List<string> _navigations = new();
    private readonly Stack<string> _back = new();
    private readonly List<string> _executedScripts = new();
    private readonly Dictionary<string, object> _hostObjects = new(StringComparer.Ordinal);
    private readonly List<(string Method, string ParametersAsJson)> _devToolsCalls = new();
    private Task _queue = Task.CompletedTask;
    private Task _lastNavigation = Task.CompletedTask;
    private ulong _navigationId;
    private volatile bool _closed;

    internal CoreWebView2(CoreWebView2Environment environment)
    {
        Environment = environment;
        Created?.Invoke(this);
    }

    // ---- The surface the project uses ----------------------------------------------------------

    internal CoreWebView2Environment Environment { get; }
    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2Profile Profile => Environment.Profile;
    public CoreWebView2CookieManager CookieManager => Environment.Profile.CookieManager;

    /// <summary>The current page URL; "about:blank" until the first navigation.</summary>
    public string Source { get; private set; } = "about:blank";
    public string DocumentTitle { get; private set; } = string.Empty;
    public bool CanGoBack { get { lock (_gate) return _back.Count > 0; } }

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;
    public event EventHandler<CoreWebView2ContentLoadingEventArgs>? ContentLoading;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<object>? DocumentTitleChanged;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    // The project listens for these; with no page and no browser process nothing raises them.
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested { add { } remove { } }
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed { add { } remove { } }
    public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs>? WebResourceResponseReceived { add { } remove { } }
    public event EventHandler<object>? WindowCloseRequested { add { } remove { } }

    /// <summary>
    /// Loads <paramref name="uri"/>: after returning, raises NavigationStarting, SourceChanged,
    /// ContentLoading and NavigationCompleted in that order, posted to the caller's
    /// SynchronizationContext (the UI thread) or, without one, run in order on the thread pool.
    /// A handler that sets Cancel stops it (NavigationCompleted then reports IsSuccess false).
    /// </summary>
    public void Navigate(string uri)
    {
        ThrowIfClosed();
        if (!Uri.TryCreate(uri, UriKind.Absolute, out _))
            throw new ArgumentException("Navigate needs an absolute URI.", nameof(uri));
        lock (_gate) _navigations.Add(uri);
        StartNavigation(uri, reload: false, pushHistory: true);
    }

    public void Reload()
    {
        ThrowIfClosed();
        StartNavigation(Source, reload: true, pushHistory: false);
    }

    public void GoBack()
    {
        ThrowIfClosed();
        string target;
        lock (_gate)
        {
            if (_back.Count == 0) return;
            target = _back.Pop();
        }
        StartNavigation(target, reload: false, pushHistory: false);
    }

    /// <summary>Records the script and answers with <see cref="PageResponder"/>, else "null".</summary>
    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        ThrowIfClosed();
        return Task.FromResult(RunScript(javaScript).ResultAsJson);
    }

    /// <summary>As <see cref="ExecuteScriptAsync"/>; a responder that throws gives a failed result.</summary>
    public Task<CoreWebView2ExecuteScriptResult> ExecuteScriptWithResultAsync(string javaScript)
    {
        ThrowIfClosed();
        return Task.FromResult(RunScript(javaScript));
    }

    public void AddHostObjectToScript(string name, object rawObject)
    {
        ThrowIfClosed();
        ArgumentNullException.ThrowIfNull(rawObject);
        lock (_gate) _hostObjects[name] = rawObject;
    }

    /// <summary>Recorded in <see cref="DevToolsCalls"/>; answers "{}".</summary>
    public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
    {
        ThrowIfClosed();
        lock (_gate) _devToolsCalls.Add((methodName, parametersAsJson));
        return Task.FromResult("{}");
    }

    /// <summary>There is no DevTools window to open.</summary>
    public void OpenDevToolsWindow() => ThrowIfClosed();

    // ---- Test hooks: what the project did -------------------------------------------------------

    /// <summary>Raised for each new browser, before the project sees it (a test may set its responders here).</summary>
    public static event Action<CoreWebView2>? Created;

    /// <summary>Plays the page for scripts: given the script, returns its result as JSON, or null for "null".</summary>
    public Func<string, string?>? PageResponder { get; set; }

    public IReadOnlyList<string> Navigations { get { lock (_gate) return _navigations.ToList(); } }
    public IReadOnlyList<string> ExecutedScripts { get { lock (_gate) return _executedScripts.ToList(); } }
    public IReadOnlyList<(string Method, string ParametersAsJson)> DevToolsCalls { get { lock (_gate) return _devToolsCalls.ToList(); } }

    public bool TryGetHostObject(string name, out object? hostObject)
    {
        lock (_gate)
        {
            var found = _hostObjects.TryGetValue(name, out var value);
            hostObject = value;
            return found;
        }
    }

    /// <summary>Completes when the navigation events of the latest Navigate/Reload/GoBack have been raised.</summary>
    public Task WhenNavigatedAsync() { lock (_gate) return _lastNavigation; }

    // ---- Test hooks: acting as the page ---------------------------------------------------------

    /// <summary>The page calls chrome.webview.postMessage with a value given as JSON; raised synchronously.</summary>
    public void PostWebMessageFromPage(string webMessageAsJson, string? source = null)
    {
        using (JsonDocument.Parse(webMessageAsJson)) { }
        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(source ?? Source, webMessageAsJson));
    }

    /// <summary>
    /// The page calls a method of a host object (chrome.webview.hostObjects.NAME.method(...)).
    /// Arguments are converted to the parameter types; a returned Task is awaited and its result given.
    /// </summary>
    public async Task<object?> CallHostObjectAsync(string name, string method, params object?[] args)
    {
        if (!TryGetHostObject(name, out var target) || target is null)
            throw new KeyNotFoundException($"No host object named '{name}'.");
        var candidates = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .Where(m => m.Name == method && m.GetParameters().Length == args.Length).ToList();
        if (candidates.Count == 0)
            throw new MissingMethodException(target.GetType().FullName, method);
        var info = candidates[0];
        var converted = info.GetParameters()
            .Select((p, i) => args[i] is null || p.ParameterType.IsInstanceOfType(args[i])
                ? args[i]
                : Convert.ChangeType(args[i], Nullable.GetUnderlyingType(p.ParameterType) ?? p.ParameterType))
            .ToArray();
        var result = info.Invoke(target, converted);
        if (result is not Task task) return result;
        await task.ConfigureAwait(false);
        var type = task.GetType();
        return type.IsGenericType && type.GetGenericArguments()[0].Name != "VoidTaskResult"
            ? type.GetProperty("Result")!.GetValue(task)
            : null;
    }

    // ---- Internals ------------------------------------------------------------------------------

    internal void MarkClosed() => _closed = true;

    private void ThrowIfClosed()
    {
        if (_closed) throw new ObjectDisposedException(nameof(CoreWebView2), "The WebView2 controller is closed.");
    }

    private CoreWebView2ExecuteScriptResult RunScript(string javaScript)
    {
        lock (_gate) _executedScripts.Add(javaScript);
        try
        {
            return new CoreWebView2ExecuteScriptResult(PageResponder?.Invoke(javaScript) ?? "null", null);
        }
        catch (Exception ex)
        {
            return new CoreWebView2ExecuteScriptResult("null", new CoreWebView2ScriptException(ex.GetType().Name, ex.Message));
        }
    }

    private void StartNavigation(string uri, bool reload, bool pushHistory)
    {
        var id = Interlocked.Increment(ref _navigationId);
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void Run()
        {
            try { RunNavigation(uri, id, reload, pushHistory); }
            finally { done.TrySetResult(); }
        }

        var context = SynchronizationContext.Current;
        lock (_gate)
        {
            _lastNavigation = done.Task;
            if (context is not null)
                context.Post(_ => Run(), null);
            else
                _queue = _queue.ContinueWith(_ => Run(), CancellationToken.None,
                    TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    private void RunNavigation(string uri, ulong id, bool reload, bool pushHistory)
    {
        if (_closed) return;
        var starting = new CoreWebView2NavigationStartingEventArgs(uri, id);
        NavigationStarting?.Invoke(this, starting);
        if (_closed) return;
        if (starting.Cancel)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(id, false));
            return;
        }

        if (!reload)
        {
            lock (_gate)
            {
                if (pushHistory && Source != "about:blank") _back.Push(Source);
                Source = uri;
            }
            SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
            if (_closed) return;
        }

        ContentLoading?.Invoke(this, new CoreWebView2ContentLoadingEventArgs(id));
        if (_closed) return;
        if (DocumentTitle != uri)
        {
            DocumentTitle = uri;
            DocumentTitleChanged?.Invoke(this, EventArgs.Empty);
            if (_closed) return;
        }
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(id, true));
    }
}
