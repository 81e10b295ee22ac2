using Avalonia;
using Velopack;
using ZenraTix.Models;

namespace ZenraTix;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build().Run();
        QiLog.init();
        QiUtil.CleanOldVelopackPackages();
        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            QiLog.error(ex, "程序异常退出");
            throw;
        }
        finally
        {
            Serilog.Log.CloseAndFlush();
        }
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
