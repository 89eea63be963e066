/*
 * Keeps a set of group identifiers in a JSON object's "open_groups" array at a path the caller
 * gives, with a default under the local application data folder. Loading returns null for a
 * missing, unreadable or misshaped file, so callers fall back to their own default. Saving writes
 * a temporary file and then moves it over the target.
 */
using System.IO;
using System.Text.Json;

namespace TidyTank;

// Remembers which groups the user left open, in a small JSON file under
// the local application data folder.
public sealed class UiStateStore
{
    public UiStateStore(string path)
    {
        Path = path;
    }

    public string Path { get; }

    public static string DefaultPath(Func<string, string?>? environment = null)
    {
        // The injected lookup lets a caller supply LOCALAPPDATA; a blank or missing value falls
        // back to the special folder, giving <root>/TidyTank/ui.json.
        var root = environment is null ? Environment.GetEnvironmentVariable("LOCALAPPDATA") : environment("LOCALAPPDATA");
        if (string.IsNullOrWhiteSpace(root)) root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return System.IO.Path.Combine(root, "TidyTank", "ui.json");
    }

    public IReadOnlySet<string>? LoadOpenGroups()
    {
        try
        {
            if (!File.Exists(Path)) return null;
            using var document = JsonDocument.Parse(File.ReadAllText(Path));
            // Anything other than an object holding an array under open_groups counts as no saved
            // state, not as an empty set.
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("open_groups", out var groups) ||
                groups.ValueKind != JsonValueKind.Array) return null;
            // Non-string entries and empty strings are dropped, and the case-insensitive set folds
            // "Logs" and "logs" into one entry.
            return groups.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString()!)
                .Where(id => id.Length > 0)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only these three exception types are caught; any other still propagates.
            return null;
        }
    }

    public void SaveOpenGroups(IEnumerable<string> groups)
    {
        try
        {
            // Sorting after the case-insensitive de-duplication gives the same file content for
            // the same set, whatever order the groups arrive in.
            var clean = groups.Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            // If the write to the sibling temp file fails, the earlier ui.json is left untouched.
            var temp = Path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(new Dictionary<string, object?> { ["open_groups"] = clean }));
            File.Move(temp, Path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A failed save is only logged, so the open groups are simply not remembered.
            DebugLog.Write("ui", "couldn't save ui.json: " + exception.Message);
        }
    }
}
