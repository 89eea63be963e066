using System.Collections.Generic;
using System.IO;
using System;

namespace TidyTank;

/// <summary>Chooses the fastest correct route to the Python reference engine.</summary>
public static class PythonLaunch
{
    public const string EngineExeName = "tidytank-engine.exe";
    public const string NoEngineNote = "The fast scanner is not in this build, so Python scans alone.";

    /// <summary>
    /// One-shot dry-run report run. The engine note is always empty because this route never looks
    /// for the fast scanner.
    /// </summary>
    public static ProcessLaunch Create(string? pythonExecutable, string? home)
    {
        var (exe, args) = Executable(pythonExecutable);
        args.Add("--dry-run");
        args.Add("--json");
        args.Add("--no-color");
        args.Add("--include-private");
        // The guard runs after every flag is added, so it sees the final argument list.
        DryRunGuard.EnsurePython(args);
        var env = new Dictionary<string, string?>
        {
            ["PYTHONUTF8"] = "1",
            ["PYTHONIOENCODING"] = "utf-8",
        };
        if (!string.IsNullOrWhiteSpace(home))
        {
            env["TIDYTANK_HOME"] = home;
        }

        return new ProcessLaunch(exe, args, env, "");
    }

    public static ProcessLaunch Engine(string? pythonExecutable, string? home, string? appDirectory = null)
    {
        var (exe, args) = Executable(pythonExecutable);
        args.Add("engine");
        DryRunGuard.Ensure(args);
        // PYTHONUNBUFFERED makes each response line reach the reader as soon as it is written, not
        // when a buffer fills.
        var env = new Dictionary<string, string?>
        {
            ["PYTHONUTF8"] = "1",
            ["PYTHONIOENCODING"] = "utf-8",
            ["PYTHONUNBUFFERED"] = "1",
            // Deleting stays off, even if someone starts the engine
            // directly for testing.
            ["TIDYTANK_ENGINE_ALLOW_DELETE"] = "0",
        };
        if (!string.IsNullOrWhiteSpace(home))
        {
            env["TIDYTANK_HOME"] = home;
        }

        // UseRustScanner adds its variables to env, so env must exist before this call. Its result
        // becomes the engine note.
        return new ProcessLaunch(exe, args, env, UseRustScanner(env, appDirectory));
    }

    public static ProcessLaunch Apply(string? pythonExecutable, string? home, bool dryRun, string? appDirectory = null)
    {
        var (exe, args) = Executable(pythonExecutable);
        args.Add("apply");
        args.Add("--json");
        args.Add("--progress");
        if (dryRun)
        {
            args.Add("--dry-run");
        }
        // The guard is given dryRun as well as the arguments, so it sees whether --dry-run was
        // meant to be present.
        DryRunGuard.EnsureApply(args, dryRun);
        var env = new Dictionary<string, string?>
        {
            ["PYTHONUTF8"] = "1",
            ["PYTHONIOENCODING"] = "utf-8",
        };
        if (!string.IsNullOrWhiteSpace(home))
        {
            env["TIDYTANK_HOME"] = home;
        }
        return new ProcessLaunch(exe, args, env, UseRustScanner(env, appDirectory));
    }

    /// <param name="appDirectory">
    /// Where the single-file app is running from. AppContext.BaseDirectory
    /// is used only when this is not given, because for a single-file app
    /// it need not be the directory of the .exe.
    /// </param>
    private static string UseRustScanner(Dictionary<string, string?> env, string? appDirectory)
    {
        // An explicit appDirectory wins over AppContext.BaseDirectory.
        var exe = Path.Combine(appDirectory ?? AppContext.BaseDirectory, EngineExeName);
        if (!File.Exists(exe))
        {
            // Reported, not just logged: Python CAN'T stream a scan (its
            // scan waits until finished), so finding the wrong engine
            // decides whether the screen comes alive.
            return NoEngineNote;
        }

        // Both variables are set only when the executable exists, so Python never gets a path that
        // is not there.
        env["TIDYTANK_ENGINE"] = "rust";
        env["TIDYTANK_ENGINE_BIN"] = exe;
        return "";
    }

    /// <summary>
    /// The Python runtime bundled beside the app, or null when none is
    /// bundled (as in a source checkout). A bundled runtime is what makes the
    /// app standalone on a machine that has never been set up.
    /// </summary>
    public static string? BundledPython()
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "python", "python.exe");
        return File.Exists(exe) ? exe : null;
    }

    /// <summary>
    /// Returns a new list on each call, so each caller can append its own arguments.
    /// </summary>
    static (string Executable, List<string> Args) Executable(string? pythonExecutable)
    {
        var args = new List<string>();
        var exe = pythonExecutable;
        // Precedence: an explicit executable, then a Python runtime bundled
        // beside the app, then TIDYTANK_PYTHON, then the platform launcher
        // (`py -3` on Windows, python3 elsewhere).
        if (string.IsNullOrWhiteSpace(exe))
        {
            exe = BundledPython();
        }
        if (string.IsNullOrWhiteSpace(exe))
        {
            exe = Environment.GetEnvironmentVariable("TIDYTANK_PYTHON");
        }
        if (string.IsNullOrWhiteSpace(exe))
        {
            if (OperatingSystem.IsWindows())
            {
                exe = "py";
                // "-3" is an argument to the launcher and must come before "-m".
                args.Add("-3");
            }
            else
            {
                exe = "python3";
            }
        }
        // The module comes after any interpreter flag, so arguments the caller appends go to
        // tidytank, not to Python.
        args.Add("-m");
        args.Add("tidytank");
        return (exe, args);
    }
}
