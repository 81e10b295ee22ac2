using Avalonia;
using Velopack;
using Velopack.Locators;
using ZenraTix.Models;

namespace ZenraTix;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        BuildVelopackApp().Run();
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

    /// <summary>
    /// 未经 Velopack 安装而直接运行(本机开发、测试)且设置了更新源(ZENRATIX_UPDATE_URL)时，以本版本号作为已安装版本，
    /// 在线升级和退出时的更新检查照常读取该更新源。
    /// </summary>
    internal static VelopackApp BuildVelopackApp()
    {
        var velopack = VelopackApp.Build();
        if (Environment.GetEnvironmentVariable("ZENRATIX_UPDATE_URL") is { Length: > 0 }
            && VelopackLocator.CreateDefaultForPlatform().CurrentlyInstalledVersion == null)
        {
            velopack.SetLocator(new TestVelopackLocator(QiGlobal.APP_NAME, QiGlobal.APP_VER,
                Path.Combine(Path.GetTempPath(), QiGlobal.APP_NAME + "-velopack")));
        }
        return velopack;
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
