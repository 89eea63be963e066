namespace TidyTank;

/// <summary>Builds command lines for `python -m tidytank`.</summary>
public static class PythonLaunch
{
	/// <summary>JSON scan argv. Uses the app-bundled Python when present.</summary>
	public static ProcessLaunch Create(string? pythonExecutable, string? home)
	{
		// Each call gets a fresh list, so adding flags here never changes another launch.
		var (exe, args) = Executable(pythonExecutable);
		args.Add("--dry-run");
		args.Add("--json");
		args.Add("--no-color");
		args.Add("--include-private");
		// Runs after every flag is added, so the guard sees the complete argv.
		DryRunGuard.EnsurePython(args);

		// Forces UTF-8 so the JSON report on stdout decodes the same on every locale.
		var env = new Dictionary<string, string>
		{
			["PYTHONUTF8"] = "1",
			["PYTHONIOENCODING"] = "utf-8",
		};
		if (!string.IsNullOrWhiteSpace(home))
			env["TIDYTANK_HOME"] = home!;

		return new ProcessLaunch(exe, args, env);
	}

	/// <summary>
	/// `tidytank apply --json`; `--dry-run` is added when `dryRun` is true.
	/// </summary>
	public static ProcessLaunch Apply(string? pythonExecutable, string? home, bool dryRun)
	{
		var (exe, args) = Executable(pythonExecutable);
		args.Add("apply");
		args.Add("--json");
		// "--dry-run" comes after "apply" so it is read as an apply option.
		if (dryRun) args.Add("--dry-run");
		DryRunGuard.EnsureApply(args, dryRun);

		var env = new Dictionary<string, string>
		{
			["PYTHONUTF8"] = "1",
			["PYTHONIOENCODING"] = "utf-8",
		};
		if (!string.IsNullOrWhiteSpace(home))
			env["TIDYTANK_HOME"] = home!;

		return new ProcessLaunch(exe, args, env);
	}

	/// <summary>Path to python.exe in the app runtime folder, or null if absent.</summary>
	public static string? BundledPython()
	{
		var candidate = Path.Combine(AppContext.BaseDirectory, "python", "python.exe");
		return File.Exists(candidate) ? candidate : null;
	}

	/// <summary>
	/// Lookup order: explicit path, bundled python.exe, TIDYTANK_PYTHON, then "py -3" on Windows or
	/// "python3" elsewhere.
	/// </summary>
	private static (string FileName, List<string> Args) Executable(string? pythonExecutable)
	{
		var args = new List<string>();
		var exe = pythonExecutable;
		if (string.IsNullOrWhiteSpace(exe))
			exe = BundledPython();
		if (string.IsNullOrWhiteSpace(exe))
			exe = System.Environment.GetEnvironmentVariable("TIDYTANK_PYTHON");
		if (string.IsNullOrWhiteSpace(exe))
		{
			if (OperatingSystem.IsWindows())
			{
				exe = "py";
				args.Add("-3");
			}
			else
				exe = "python3";
		}
		// "-m tidytank" always follows any launcher flag such as "-3".
		args.Add("-m");
		args.Add("tidytank");
		return (exe, args);
	}
}
