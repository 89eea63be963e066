/*
 * Builds the launch for the native scanner's JSONL scan. The binary comes from the argument, then
 * TIDYTANK_ENGINE_BIN, then a bare "tidytank-engine". The scan folder comes from the argument,
 * then the user profile, then ".", and it is passed as both root and home. DryRunGuard checks the
 * arguments before launch, which adds no environment variables and an empty note.
 */
using System;
using System.Collections.Generic;

namespace TidyTank;

public static class RustLaunch
{
    public static ProcessLaunch ScanJsonl(string? binary, string? root)
    {
        var exe = binary;
        if (string.IsNullOrWhiteSpace(exe))
        {
            exe = Environment.GetEnvironmentVariable("TIDYTANK_ENGINE_BIN");
        }
        if (string.IsNullOrWhiteSpace(exe))
        {
            exe = "tidytank-engine";
        }
        var scanRoot = string.IsNullOrWhiteSpace(root)
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : root;
        if (string.IsNullOrWhiteSpace(scanRoot))
        {
            scanRoot = ".";
        }
        IReadOnlyList<string> args = ["scan", "--jsonl", "--root", scanRoot, "--home", scanRoot];
        DryRunGuard.Ensure(args);
        return new ProcessLaunch(exe, args, new Dictionary<string, string?>(), "");
    }
}
