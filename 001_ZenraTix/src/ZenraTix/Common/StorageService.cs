/*
 * Finds the platform storage provider that file pickers need, trying the desktop lifetime's main
 * window first and then the single-view lifetime's main view, and offers two shared file-type
 * filters for those pickers.
 */
using System.Diagnostics.CodeAnalysis;

using Avalonia;
using Avalonia.Platform.Storage;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace ZenraTix.Common;

internal static class StorageService
{
    public static IStorageProvider? GetStorageProvider()
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            && desktop.MainWindow is { } window)
        {
            return window.StorageProvider;
        }

        // Single-view platforms supply a control rather than a window, so the provider comes from
        // that control's top level, which can be null while the view is detached.
        if (Application.Current?.ApplicationLifetime is ISingleViewApplicationLifetime single
            && single.MainView is { } control)
        {
            var topLevel = TopLevel.GetTopLevel(control);
            return topLevel?.StorageProvider;
        }

        return null;
    }
    
    public static FilePickerFileType All { get; } = new("All")
    {
        Patterns = ["*.*"],
        MimeTypes = ["*/*"]
    };

    public static FilePickerFileType Json { get; } = new("Json")
    {
        Patterns = ["*.json"],
        AppleUniformTypeIdentifiers = ["public.json"],
        MimeTypes = ["application/json"]
    };
}
