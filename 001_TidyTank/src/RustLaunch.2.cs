namespace TidyTank;

/// <summary>Launcher for the tidytank-engine binary.</summary>
public static class RustLaunch
{
	/// <summary>Scan argv: `tidytank-engine scan --jsonl --root HOME --home HOME`.</summary>
	public static ProcessLaunch ScanJsonl(string? binary, string? root)
	{
		var exe = binary;
		if (string.IsNullOrWhiteSpace(exe))
			exe = System.Environment.GetEnvironmentVariable("TIDYTANK_ENGINE_BIN");
		if (string.IsNullOrWhiteSpace(exe))
			exe = "tidytank-engine";

		// The same folder is passed as both --root and --home; with no profile folder it falls
		// back to the current directory ".".
		var home = root;
		if (string.IsNullOrWhiteSpace(home))
			home = System.Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		if (string.IsNullOrWhiteSpace(home))
			home = ".";

		IReadOnlyList<string> args = ["scan", "--jsonl", "--root", home, "--home", home];
		// Checked on the finished argv before the launch is returned.
		DryRunGuard.Ensure(args);
		return new ProcessLaunch(exe, args, new Dictionary<string, string>());
	}
}
