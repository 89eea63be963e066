namespace TidyTank;

/// <summary>File name, argv and environment for an engine process.</summary>
public sealed record ProcessLaunch(
	string FileName,
	IReadOnlyList<string> Arguments,
	IReadOnlyDictionary<string, string> Environment);
