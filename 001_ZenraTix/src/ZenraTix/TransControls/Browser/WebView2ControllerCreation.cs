/*
 * Creates a controller only while isCurrent holds, returning null if that check fails before or
 * after creation.
 */
using System;
using System.Threading.Tasks;

namespace ZenraTix.TransControls.Browser;

internal static class WebView2ControllerCreation
{
    internal static async Task<T?> CreateAsync<T>(Func<Task<T>> create, Func<bool> isCurrent, Action<T> close)
        where T : class
    {
        if (!isCurrent())
            return null;

        var controller = await create();
        // The await can outlast the caller's state, so a controller that turns stale meanwhile is
        // closed, not returned.
        if (isCurrent())
            return controller;

        try
        {
            close(controller);
        }
        catch
        {
            // Ignore close races on stale controller objects.
        }

        return null;
    }
}
