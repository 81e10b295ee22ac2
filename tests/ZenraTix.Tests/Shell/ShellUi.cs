using Avalonia.Controls;
using Avalonia.Interactivity;
using SukiUI.Dialogs;
using ZenraTix.ViewModels;

namespace ZenraTix.Tests.Shell;

/// <summary>What a user sees and clicks: the windows the program opened, dialog buttons, waiting for the UI.</summary>
internal static class ShellUi
{
    private static readonly List<Window> Opened = [];

    static ShellUi() =>
        Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => { lock (Opened) Opened.Add(window); });

    /// <summary>Starts recording opened windows; returns the ones opened so far (to tell new ones apart).</summary>
    public static int Mark() { lock (Opened) return Opened.Count; }

    /// <summary>The visible windows of type T opened after <paramref name="mark"/>.</summary>
    public static List<T> OpenedSince<T>(int mark) where T : Window
    {
        lock (Opened) return Opened.Skip(mark).OfType<T>().Where(w => w.IsVisible).ToList();
    }

    /// <summary>Clicks the dialog's action button whose text starts with <paramref name="text"/>.</summary>
    public static void Click(ISukiDialog? dialog, string text)
    {
        var button = Assert.IsType<SukiDialog>(dialog).ActionButtons.OfType<Button>()
            .Single(b => (b.Content as string ?? "").Trim().StartsWith(text, StringComparison.Ordinal));
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    public static string? Text(ISukiDialog? dialog) => Assert.IsType<SukiDialog>(dialog).Content as string;

    /// <summary>Logs in through the client's MemberApi and opens the main window, as the login window does.</summary>
    public static async Task<MainWindow> OpenMainWindow(string name, string password)
    {
        await TestServer.LoginAsync(name, password);
        var main = new MainWindow();
        main.Show();
        return main;
    }

    /// <summary>Closes the main window the way 立即退出 does (services and timers stopped).</summary>
    public static void CloseMainWindow(MainWindow main)
    {
        if (!main.IsVisible) return;
        main.ConfirmExit();
        ((MainWindowViewModel)main.DataContext!).PrepareForExit();
        main.Close();
    }
}
