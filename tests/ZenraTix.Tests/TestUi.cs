using System.Reflection;
using Avalonia;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Web.WebView2.Core;
using ZenraTix.TransControls.Browser;

namespace ZenraTix.Tests;

/// <summary>Waiting for the headless UI, and starting a chat tab's browser there.</summary>
internal static class TestUi
{
    /// <summary>Runs the UI loop until <paramref name="probe"/> gives a value (or true); throws TimeoutException after <paramref name="seconds"/>.</summary>
    public static async Task<T> Until<T>(Func<T?> probe, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var value = probe();
            if (value is not null && value is not false) return value;
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in " + seconds + " s");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// The headless platform makes no native windows, so NativeControlHost never asks the chat tab's browser host
    /// (under <paramref name="root"/>) for its child window: give the host a handle and start its own initialization,
    /// as CreateNativeControlCore does on a desktop. <paramref name="created"/> sees the new browser before the project does.
    /// </summary>
    public static async Task<CoreWebView2> StartBrowserAsync(Visual root, Action<CoreWebView2>? created = null)
    {
        var host = await Until(() => root.GetVisualDescendants().OfType<ChatWebview2Host>().FirstOrDefault());
        var core = typeof(ChatWebview2Host).GetField("_coreWebView2", BindingFlags.Instance | BindingFlags.NonPublic)!;
        if (core.GetValue(host) == null)
        {
            CoreWebView2.Created += created;
            try
            {
                typeof(ChatWebview2Host).GetField("_hwnd", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(host, (nint)1);
                typeof(ChatWebview2Host).GetMethod("QueueInitialization", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(host, null);
                await Until(() => core.GetValue(host) != null);
            }
            finally { CoreWebView2.Created -= created; }
        }
        return (CoreWebView2)core.GetValue(host)!;
    }
}
