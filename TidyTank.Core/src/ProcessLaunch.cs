/*
 * Carries a file name, arguments, environment variables and an optional note, unchanged, as one
 * record.
 */
namespace TidyTank;

public sealed record ProcessLaunch(
    string FileName,
    IReadOnlyList<string> Arguments,
    IReadOnlyDictionary<string, string?> Environment,
    string EngineNote = "");
