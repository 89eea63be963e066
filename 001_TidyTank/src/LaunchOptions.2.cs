namespace TidyTank;

/// <summary>Parsed command-line launch options. Kept testable outside WPF.</summary>
public sealed record LaunchOptions(
	bool Mock,
	string Engine,
	string? EnginePath,
	string? Fixture,
	string? Root,
	bool Help,
	bool RejectedLiveFlag,
	bool DryRun,
	string? SnapshotDir)
{
	public const string HelpText = """
		Tidy Tank
		  TidyTank.exe                 scan, then clean after you type the count
		  TidyTank.exe --dry-run       scan and confirm, but delete nothing
		  TidyTank.exe --mock          sample data, no backend
		  --root PATH                  home or folder to scan
		  --engine-path PATH           python or tidytank-engine binary
		  --snapshot DIR               only with --mock and TIDYTANK_CAPTURE=1

		--yes and --live are ignored. A clean still needs the typed count.
		Report-only and Blocked rows are never sent.
		""";

	public static LaunchOptions Parse(IReadOnlyList<string> args)
	{
		// A first argument not starting with '-' is treated as the program path and dropped;
		// options after it are kept.
		var list = new List<string>(args);
		if (list.Count > 0 && !list[0].StartsWith('-'))
			list.RemoveAt(0);

		bool mock = false, help = false, unsafeFlag = false, dryRun = false;
		var engine = "python";
		string? enginePath = null, fixture = null, root = null, snapshot = null;

		for (int i = 0; i < list.Count; i++)
		{
			switch (list[i])
			{
				case "--mock": mock = true; break;
				case "--dry-run": dryRun = true; break;
				case "--help" or "-h" or "/?":
					help = true; break;
				// These flags only set RejectedLiveFlag; none of them turns on deletion.
				case "--live" or "--yes" or "--allow-delete":
					unsafeFlag = true; break;
				// A value-taking option at the end of the list gets "" from Next; for --engine
				// that falls back to "python" below.
				case "--engine": engine = Next(list, ref i); break;
				case "--engine-path": enginePath = Next(list, ref i); break;
				case "--fixture": fixture = Next(list, ref i); break;
				case "--root": root = Next(list, ref i); break;
				case "--snapshot": snapshot = Next(list, ref i); break;
				// Unknown arguments are ignored, so a typo never fails the parse.
				default:
					if (list[i].StartsWith("--engine=", StringComparison.Ordinal))
						engine = list[i]["--engine=".Length..];
					break;
			}
		}

		// Covers both "--engine" with no value and "--engine=" with an empty suffix.
		if (string.IsNullOrWhiteSpace(engine))
			engine = "python";

		return new LaunchOptions(mock, engine, enginePath, fixture, root, help, unsafeFlag,
			dryRun, snapshot);
	}

	/// <summary>True when capture is explicitly enabled for mock testing.</summary>
	public bool AllowsCapture =>
		Mock && !string.IsNullOrWhiteSpace(SnapshotDir)
		     && string.Equals(Environment.GetEnvironmentVariable("TIDYTANK_CAPTURE"), "1", StringComparison.Ordinal);

	/// <summary>
	/// Returns "" instead of throwing when the value is missing, and only advances the index when a
	/// value exists.
	/// </summary>
	private static string Next(List<string> args, ref int index)
	{
		if (index + 1 >= args.Count) return "";
		index++;
		return args[index];
	}
}
