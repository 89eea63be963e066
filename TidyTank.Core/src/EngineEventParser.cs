using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace TidyTank;

/// <summary>
/// One JSONL line from the engine, kept as the raw object with a declared
/// version and type. Unknown fields stay in <see cref="Body"/> untouched; the
/// fields a consumer depends on are read with a safe default.
/// </summary>
public sealed class EngineEvent
{
    public const string Hello = "hello";
    public const string Progress = "progress";
    public const string First = "first";
    public const string Done = "done";
    public const string Ready = "ready";
    public const string Error = "error";
    public const string Volume = "volume";
    public const string Item = "item";
    public const string Sizes = "sizes";
    public const string Files = "files";
    public const string Preview = "preview";

    public EngineEvent(int version, string type, JsonElement body)
    {
        Version = version;
        Type = type;
        Body = body;
    }

    /// 1 is the current contract version.
    public int Version { get; }

    /// <summary>
    /// The line's type (documented event names, or anything unrecognised).
    /// Always <see cref="string.IsNullOrWhiteSpace"/>-checked by the parser, so
    /// never empty here.
    /// </summary>
    public string Type { get; }

    /// The full line object, to read a documented or newer field off directly.
    public JsonElement Body { get; }
}

/// <summary>
/// Not JSON, not version 1, or no type — the one error the reader throws rather
/// than swallowing, so a broken producer is visible.
/// </summary>
public sealed class ProtocolParseException : Exception
{
    public ProtocolParseException(string message) : base(message)
    {
    }

    public ProtocolParseException(string message, Exception inner) : base(message, inner)
    {
    }
}

public static class EngineEventParser
{
    /// <param name="line">One stdout line.</param>
    /// <exception cref="ProtocolParseException">
    /// Not JSON, not an object, unsupported version, or no type.
    /// </exception>
    public static EngineEvent Parse(string line)
    {
        // Only JsonException is wrapped; other failures from the parser pass through unchanged.
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(line);
        }
        catch (JsonException e)
        {
            throw new ProtocolParseException("Not JSON.", e);
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new ProtocolParseException("Each line must be a JSON object.");
            }

            // A missing or null v is treated as version 1.
            var version = 1;
            if (root.TryGetProperty("v", out var v) && v.ValueKind != JsonValueKind.Null)
            {
                if (!TryVersion(v, out version))
                {
                    throw new ProtocolParseException("The v field is not a number.");
                }
                // Only version 1 is accepted; anything else is a hard error, not an ignored line.
                if (version != 1)
                {
                    throw new ProtocolParseException($"Unsupported protocol version {version}.");
                }
            }

            // `event` is accepted as a synonym for `type`.
            var type = JsonRead.String(root, "type") ?? JsonRead.String(root, "event");
            // A non-string type such as a number is turned into its JSON text by JsonRead.String,
            // so it passes this check.
            if (string.IsNullOrWhiteSpace(type))
            {
                throw new ProtocolParseException("A line needs a type.");
            }

            // Cloned because the document is disposed on leaving this block and the event outlives
            // it.
            return new EngineEvent(version, type, root.Clone());
        }
    }

    /// <summary>
    /// All events in a whole transcript/capture: blank lines skipped, the first
    /// bad line rethrown with its number so a broken fixture points at a line.
    /// </summary>
    public static IReadOnlyList<EngineEvent> ParseStream(string text)
    {
        var events = new List<EngineEvent>();
        using var reader = new StringReader(text);

        var number = 0;
        // Numbers count every line, blank ones included, so the reported number matches the line
        // in the file.
        while (reader.ReadLine() is { } line)
        {
            number++;
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }
            try
            {
                events.Add(Parse(line));
            }
            catch (ProtocolParseException e)
            {
                // Only protocol errors get the line prefix; the first bad line aborts the whole
                // stream with no partial result.
                throw new ProtocolParseException($"Line {number}: {e.Message}", e);
            }
        }

        return events;
    }

    /// An `error` line.
    public static EngineEvent Error(string message) =>
        Parse(JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["v"] = 1,
            ["type"] = EngineEvent.Error,
            ["error"] = message,
        }));

    /// v is an integer; also take whole floats like 1.0 and numeric strings like
    /// "1". Fractional values like 2.9 are not versions → false.
    private static bool TryVersion(JsonElement value, out int version)
    {
        version = 0;
        if (value.ValueKind == JsonValueKind.Number)
        {
            if (value.TryGetInt32(out version))
            {
                return true;
            }
            // Takes whole doubles in the int range, e.g. 1.0 → 1 or 1e0 → 1; 2.9 fails the floor
            // test and negatives are refused.
            if (value.TryGetDouble(out var d) &&
                d >= 0 && d <= int.MaxValue && double.Floor(d) == d)
            {
                version = (int)d;
                return true;
            }
            return false;
        }
        // A numeric string such as "-3" parses here and is then refused by the version check.
        return value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out version);
    }
}
