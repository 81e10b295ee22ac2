using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(ZenraTix.Tests.TestApp))]
// One App and one dispatcher for the run, as in the program: its process-wide services keep DispatcherTimers.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenraTix.Tests;

/// <summary>The app under test: ZenraTix's own App (theme, resources) on the headless platform,
/// with the app's data folder in a fresh temporary directory.</summary>
public static class TestApp
{
    public static readonly string DataRoot = Directory.CreateTempSubdirectory("zenratix-tests-").FullName;

    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", DataRoot);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
