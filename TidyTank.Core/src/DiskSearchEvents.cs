/*
 * Records for disk-search data: DiskHit is one parsed result row with its display text, and the
 * sealed DiskSearchEvent subtypes are parsed engine events that consumers switch on by type.
 */
using System.Globalization;

namespace TidyTank;

/// <summary>One row in the streaming feed. Works for both files and folders.</summary>
public sealed record DiskHit(
    string Path,
    string Name,
    bool IsFolder,
    long Bytes,
    long Files,
    DateTimeOffset? Modified,
    string Kind,
    string Ext)
{
    public string SizeText => FinderSize.Format(Bytes);

    public string Detail
    {
        get
        {
            // Files show only their path.
            if (!IsFolder) return Path;
            // Invariant grouping, so 2345 files in C:\Tank reads "2,345 files · C:\Tank".
            var n = Files == 1 ? "1 file" : string.Format(CultureInfo.InvariantCulture, "{0:N0} files", Files);
            return $"{n} · {Path}";
        }
    }
}

/// <summary>Tagged-union equivalent. Consumers switch on the
/// concrete record type.</summary>
public abstract record DiskSearchEvent;

public sealed record DiskIndexProgress(
    string Root,
    long Files,
    long Folders,
    long Bytes,
    string Place) : DiskSearchEvent;

/// <summary>
/// BigFiles is filled from the ready event's "files" count.
/// </summary>
public sealed record DiskIndexReady(
    string Root,
    long BigFiles,
    long Folders,
    bool Partial,
    double ElapsedSeconds) : DiskSearchEvent;

public sealed record DiskIndexFailed(string Root, string Error) : DiskSearchEvent;

public sealed record DiskResults(
    string Id,
    string Query,
    IReadOnlyList<DiskHit> Hits,
    long Matched,
    bool Partial,
    bool Stale,
    bool TooShort) : DiskSearchEvent;

/// <summary>
/// Id is null when no request is tied to it, such as the engine exiting, so it applies to whatever
/// search is showing.
/// </summary>
public sealed record DiskSearchError(
    string Id,
    string Message,
    bool Locked) : DiskSearchEvent;
