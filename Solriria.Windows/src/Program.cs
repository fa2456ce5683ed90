using Avalonia;
using Solriria.UI;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace Solriria.Windows;
internal static class Program
{
    public static bool Demo, Pinned;
    [STAThread]
    static int Main(string[] args)
    {
        // Self-test runs before the single-instance check, so it works while the island is already
        // running.
        if (args.Contains("--selftest") || Environment.GetEnvironmentVariable("SOLRIRIA_SELFTEST") == "1")
            return WinSelfTest.Run();
        Demo = args.Contains("--demo") || Environment.GetEnvironmentVariable("SOLRIRIA_DEMO") == "1";
        Pinned = args.Contains("--open") || Environment.GetEnvironmentVariable("SOLRIRIA_OPEN") == "1";
        // Single instance; launching again opens the island.
        using var first = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\Solriria.Island.Open", out bool created);
        if (!created)
        {
            // A later launch only signals the running instance and exits without starting any UI.
            first.Set();
            return 0;
        }
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Write("crash: " + e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) => { Log.Write("task: " + e.Exception.GetBaseException().Message); e.SetObserved(); };
        Log.Write($"start {typeof(Program).Assembly.GetName().Version} on {Environment.OSVersion}");
        try { Thread.CurrentThread.Name = "Solriria UI"; } catch { }
        Log.Write($"ui thread {Native.GetCurrentThreadId()} (\"Solriria UI\")");
        // The handle stays open until Main returns, which keeps this process as the first
        // instance.
        App.OpenSignal = first;
        // With explicit shutdown, closing the island leaves the process running until Shutdown is
        // called.
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, global::Avalonia.Controls.ShutdownMode.OnExplicitShutdown);
        Log.Write("quit");
        return 0;
    }
    public static AppBuilder BuildAvaloniaApp()
    {
        var o = new global::Avalonia.Win32PlatformOptions
        {
            CompositionMode = [global::Avalonia.Win32CompositionMode.RedirectionSurface],
            ShouldRenderOnUIThread = true,
        };
        return AppBuilder.Configure<App>().UsePlatformDetect()
            .With(o)
            .LogToTrace();
    }
}
internal sealed class App : Avalonia.Application
{
    public static EventWaitHandle? OpenSignal; // raised by a second launch
    IslandHost? host;
    public override void Initialize()
    {
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Light;
        Styles.Add(new global::Avalonia.Themes.Fluent.FluentTheme());
    }
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d)
        {
            host = new IslandHost(d);
            host.Start();
            var sig = OpenSignal;
            if (sig is not null)
                new Thread(() =>
                {
                    // The event is auto-reset, so each second launch wakes this loop exactly once.
                    // Open is posted because the island must be touched on the UI thread.
                    while (sig.WaitOne())
                        Avalonia.Threading.Dispatcher.UIThread.Post(() => host.Open(null));
                })
                { IsBackground = true, Name = "Solriria reopen" }.Start();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
