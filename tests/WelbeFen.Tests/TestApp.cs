using Avalonia;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using WelbeFen;
using WelbeFen.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelbeFen.Tests;

/// <summary>The program's App, headless; LastRemotePort's file goes to a fresh folder per test.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // The stand-in printer runs in the test process, on the same thread pool as the program's
        // blocking reads: enough threads keep it answering at once, as a device would.
        ThreadPool.SetMinThreads(64, 64);
        return AppBuilder.Configure<App>().UseReactiveUI().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    /// <summary>Points the application data folder (XDG_CONFIG_HOME) at a new empty folder.</summary>
    public static string FreshConfigHome()
    {
        string dir = Directory.CreateTempSubdirectory("welbefen-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        return dir;
    }

    public static async Task WaitUntil(Func<bool> condition, int timeoutMs = 30000)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > timeoutMs)
                throw new TimeoutException("condition not met in time");
            await Task.Delay(50);
        }
    }
}
