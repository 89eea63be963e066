/*
 * Turns command-line arguments and environment variables into one immutable set of launch
 * settings. Parse copies the argument list and drops a leading non-flag entry. It then walks the
 * rest once, setting locals, and resolves autoscan from the two flags, TIDYTANK_AUTOSCAN and the
 * snapshot directory. The environment lookup can be injected, and Parse and SystemDrive use it,
 * but AllowsCapture always reads the process environment.
 */
namespace TidyTank;

/// <summary>
/// Command-line arguments. A leading argument that is not a flag is skipped.
/// </summary>
public sealed record LaunchOptions(
    bool Mock,
    string Engine,
    string? EnginePath,
    string? Fixture,
    string? Root,
    bool Help,
    bool RejectedLiveFlag,
    bool DryRun,
    string? SnapshotDir,
    bool Autoscan = false) {
    /// <summary>The usage text.</summary>
    public const string HelpText = """
        Tidy Tank
          TidyTank.exe                 scan, then clean after you type the count
          TidyTank.exe --dry-run       scan and confirm, but delete nothing
          TidyTank.exe --mock          sample data, no backend
          --root PATH                  home or folder to scan
          --engine-path PATH           python or tidytank-engine binary
          --snapshot DIR               only with --mock and TIDYTANK_CAPTURE=1
          --autoscan                   scan as soon as the window opens (or TIDYTANK_AUTOSCAN=1)
          --no-autoscan                always wait for Start scan (the default)

        --yes and --live are ignored. A clean still needs the typed count.
        Report-only and Blocked rows are never sent.
        """;

    /// <summary>
    /// With no lookup given, variables come from Environment.GetEnvironmentVariable.
    /// </summary>
    public static LaunchOptions Parse(IReadOnlyList<string> args, Func<string, string?>? environment = null) {
        environment ??= Environment.GetEnvironmentVariable;

        var arguments = new List<string>(args);
        // The caller's list is copied first, so it is left untouched. For example ["app.exe",
        // "--mock"] becomes ["--mock"], while ["--mock", "x"] keeps both.
        if (arguments.Count > 0 && !arguments[0].StartsWith('-')) {
            arguments.RemoveAt(0);
        }

        bool mock = false, help = false, rejected = false, dryRun = false;
        string engine = "python";
        string? fixture = null, root = null, enginePath = null, snapshotDir = null;
        bool? autoscanFlag = null;
        bool noAutoscan = false;

        // Unknown arguments are ignored, and a repeated option keeps its last value. --live, --yes
        // and --allow-delete only set RejectedLiveFlag and turn nothing on.
        for (int i = 0; i < arguments.Count; i++) {
            switch (arguments[i]) {
                case "--mock": mock = true; break;
                case "--dry-run": dryRun = true; break;
                case "--help": case "-h": case "/?": help = true; break;
                case "--live": case "--yes": case "--allow-delete": rejected = true; break;
                // Next takes the following argument even if it is a flag, so "--engine --mock"
                // sets the engine to "--mock" and mock stays false.
                case "--engine": engine = Next(arguments, ref i); break;
                case var flag when flag.StartsWith("--engine=", StringComparison.Ordinal):
                    engine = flag["--engine=".Length..];
                    break;
                case "--engine-path": enginePath = Next(arguments, ref i); break;
                case "--fixture": fixture = Next(arguments, ref i); break;
                case "--root": root = Next(arguments, ref i); break;
                case "--snapshot": snapshotDir = Next(arguments, ref i); break;
                case "--autoscan": autoscanFlag = true; break;
                case "--no-autoscan": noAutoscan = true; break;
                default: break;
            }
        }

        // A trailing "--engine" or an empty "--engine=" leaves the engine empty, which falls back
        // to python here.
        if (string.IsNullOrWhiteSpace(engine)) {
            engine = "python";
        }

        return new LaunchOptions(mock, engine, enginePath, fixture, root, help, rejected, dryRun, snapshotDir,
            ResolveAutoscan(noAutoscan, autoscanFlag, snapshotDir, environment("TIDYTANK_AUTOSCAN")));
    }

    // --no-autoscan wins over an environment opt-in. No flag at all: the environment,
    // then a snapshot run scans on its own.
    private static bool ResolveAutoscan(bool noAutoscan, bool? flag, string? snapshot, string? env) {
        if (noAutoscan) {
            return false;
        }
        if (flag == true) {
            return true;
        }
        // Once the variable is set, only "1" or "true" (trimmed, any case) enable autoscan. Any
        // other value, including "0" or empty, returns false before the snapshot rule is reached.
        if (env is not null) {
            var v = env.Trim();
            return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
        return snapshot is not null;
    }

    public static string SystemDrive(Func<string, string?>? environment = null) {
        // A missing or blank value gives "C:". Otherwise the value is trimmed, so " D: " becomes
        // "D:".
        string? drive = (environment is null ? Environment.GetEnvironmentVariable("SystemDrive") : environment("SystemDrive"));
        return string.IsNullOrWhiteSpace(drive) ? "C:" : drive.Trim();
    }

    /// <summary>
    /// Needs mock mode, a non-blank snapshot directory and TIDYTANK_CAPTURE exactly "1".
    /// </summary>
    public bool AllowsCapture =>
        Mock && !string.IsNullOrWhiteSpace(SnapshotDir) &&
        string.Equals(Environment.GetEnvironmentVariable("TIDYTANK_CAPTURE"), "1", StringComparison.Ordinal);

    private static string Next(List<string> args, ref int index) {
        // At the end of the list the index is not advanced and the option gets "".
        if (index + 1 >= args.Count) {
            return "";
        }
        index++;
        return args[index];
    }
}
