// Stand-in for the WebView2 runtime written from ZenraTix's callers: the event arguments, enums,
// deferral and script result the project reads.

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId)
    {
        Uri = uri;
        NavigationId = navigationId;
    }

    public string Uri { get; }
    public ulong NavigationId { get; }
    public bool Cancel { get; set; }
}

public class CoreWebView2SourceChangedEventArgs : EventArgs
{
    internal CoreWebView2SourceChangedEventArgs() { }
}

public class CoreWebView2ContentLoadingEventArgs : EventArgs
{
    internal CoreWebView2ContentLoadingEventArgs(ulong navigationId) => NavigationId = navigationId;
    public ulong NavigationId { get; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(ulong navigationId, bool isSuccess)
    {
        NavigationId = navigationId;
        IsSuccess = isSuccess;
    }

    public ulong NavigationId { get; }
    public bool IsSuccess { get; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson)
    {
        Source = source;
        WebMessageAsJson = webMessageAsJson;
    }

    /// <summary>The URL of the page that posted the message.</summary>
    public string Source { get; }
    public string WebMessageAsJson { get; }
}

public class CoreWebView2Deferral
{
    internal CoreWebView2Deferral() { }

    public void Complete() { }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;

    public string Uri { get; }
    public bool Handled { get; set; }
    public CoreWebView2? NewWindow { get; set; }

    public CoreWebView2Deferral GetDeferral() => new();
}

public enum CoreWebView2ProcessFailedKind
{
    BrowserProcessExited,
    RenderProcessExited,
}

public enum CoreWebView2ProcessFailedReason
{
}

public class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind, CoreWebView2ProcessFailedReason reason,
        int exitCode, string processDescription)
    {
        ProcessFailedKind = kind;
        Reason = reason;
        ExitCode = exitCode;
        ProcessDescription = processDescription;
    }

    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    public CoreWebView2ProcessFailedReason Reason { get; }
    public int ExitCode { get; }
    public string ProcessDescription { get; }
}

public class CoreWebView2WebResourceRequest
{
    internal CoreWebView2WebResourceRequest(string uri) => Uri = uri;
    public string Uri { get; }
}

public class CoreWebView2WebResourceResponseView
{
    internal CoreWebView2WebResourceResponseView(int statusCode) => StatusCode = statusCode;
    public int StatusCode { get; }
}

public class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebResourceResponseReceivedEventArgs(string uri, int statusCode)
    {
        Request = new CoreWebView2WebResourceRequest(uri);
        Response = new CoreWebView2WebResourceResponseView(statusCode);
    }

    public CoreWebView2WebResourceRequest Request { get; }
    public CoreWebView2WebResourceResponseView Response { get; }
}

public class CoreWebView2ScriptException
{
    internal CoreWebView2ScriptException(string name, string message)
    {
        Name = name;
        Message = message;
    }

    public string Name { get; }
    public string Message { get; }
}

public class CoreWebView2ExecuteScriptResult
{
    internal CoreWebView2ExecuteScriptResult(string resultAsJson, CoreWebView2ScriptException? exception)
    {
        ResultAsJson = resultAsJson;
        Exception = exception;
    }

    public bool Succeeded => Exception is null;
    public string ResultAsJson { get; }
    public CoreWebView2ScriptException? Exception { get; }
}

public class CoreWebView2Settings
{
    internal CoreWebView2Settings() { }
    public bool AreDevToolsEnabled { get; set; } = true;
}
