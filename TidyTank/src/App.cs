using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;

namespace TidyTank;

/// <summary>
/// WinUI entry point.
/// </summary>
public partial class App : Application
{
    private Window? _window;

    public App()
    {
        InitializeComponent();
        // Opened before the crash handler is attached so that handler's writes can reach the log.
        StartDebugLog();
        // An unhandled exception here means a blank window with no diagnosis.
        // Writing the reason always; the log when one is open.
        UnhandledException += (_, e) =>
        {
            DebugLog.Write("crash", $"App.UnhandledException handled={e.Handled} message={e.Message}");
            if (e.Exception is not null)
            {
                DebugLog.Error("crash", e.Exception);
            }

            // Flushed before the file write, since the process may end right after this handler.
            DebugLog.Flush();
            try
            {
                // Overwritten on each crash, so the file holds only the latest reason. The empty
                // catch keeps the handler itself from throwing.
                File.WriteAllText(
                    Path.Combine(Path.GetTempPath(), "tidytank-start-error.txt"),
                    e.Exception?.ToString() ?? e.Message);
            }
            catch
            {
            }
        };
    }

    /// <summary>
    /// Opens the debug log when one is wanted.
    /// </summary>
    private static void StartDebugLog()
    {
        // A failure partway leaves the hooks attached so far in place and the rest missing.
        try
        {
            string[] args = Environment.GetCommandLineArgs();
            // When no log is wanted, none of the hooks below are attached, so task and
            // first-chance failures go unrecorded.
            if (!DebugLog.Wanted(args, Environment.GetEnvironmentVariable, AppContext.BaseDirectory))
            {
                return;
            }

            string folder = DebugLog.ChooseFolder(Environment.GetEnvironmentVariable);
            var assembly = typeof(App).Assembly.GetName();
            DebugLog.Start(folder, string.Join(
                Environment.NewLine,
                "Tidy Tank debug log",
                $"version   {assembly.Version}",
                $"os        {RuntimeInformation.OSDescription}",
                $"arch      os={RuntimeInformation.OSArchitecture} process={RuntimeInformation.ProcessArchitecture}",
                $".net      {Environment.Version}",
                $"exe       {Environment.ProcessPath}",
                $"args      {string.Join(' ', args.Skip(1))}",
                $"culture   {System.Globalization.CultureInfo.CurrentCulture.Name}",
                $"screens   dpi-aware, see size lines below"));

            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                DebugLog.Write("crash", $"AppDomain.UnhandledException terminating={e.IsTerminating} {e.ExceptionObject}");
                DebugLog.Flush();
            };

            // A fire-and-forget task's failure is otherwise lost; name it.
            TaskScheduler.UnobservedTaskException += (_, e) => DebugLog.Error("crash-task", e.Exception);

            // First-chance exceptions a run swallows somewhere, named by type and message. They
            // do not kill the app, but they are the trail to an intermittent failure.
            AppDomain.CurrentDomain.FirstChanceException += (_, e) =>
            {
                // Cancellation is an ordinary way to stop work, so it stays out of the trail of
                // swallowed errors.
                if (e.Exception is not OperationCanceledException)
                {
                    DebugLog.Write("first-chance", $"{e.Exception.GetType().Name}: {e.Exception.Message}");
                }
            };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => DebugLog.Stop();
        }
        catch
        {
            // A failed log never blocks the app.
        }
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        LaunchOptions options = LaunchOptions.Parse(Environment.GetCommandLineArgs(), null);
        DebugLog.Write("app", $"launched mock={options.Mock} engine={options.Engine}");
        _window = new MainWindow(options);
        _window.Activate();
    }
}
