using System.Text.Json;

namespace TidyTank;

/// <summary>One event off the engine's JSON Lines output.</summary>
/// <param name="Version">The <c>v</c> field. 1 until the engine says otherwise.</param>
/// <param name="Type">The event name — <c>hello</c>, <c>progress</c>, <c>item</c>, <c>ready</c>.</param>
/// <param name="Body">The whole object, since bodies differ by event type.</param>
public sealed class EngineEvent(int version, string type, JsonElement body) {
    public int Version { get; } = version;
    public string Type { get; } = type;
    public JsonElement Body { get; } = body;

    /// <summary>Event type strings.</summary>
    public const string Hello = "hello", Progress = "progress", First = "first",
        Done = "done", Ready = "ready", Error = "error",
        Volume = "volume", Item = "item", Sizes = "sizes", Files = "files", Preview = "preview";
}

/// <summary>The line was not valid protocol.</summary>
public sealed class ProtocolParseException : Exception {
    public ProtocolParseException(string message) : base(message) {
    }

    public ProtocolParseException(string message, Exception inner) : base(message, inner) {
    }
}

/// <summary>Turns engine output back into events. Line-delimited JSON, so one bad line is a bad line.</summary>
public static class EngineEventParser {
    /// <summary>One event per line. Throws if a line is not an object with a type.</summary>
    public static EngineEvent Parse(string line) {
        try {
            using JsonDocument document = JsonDocument.Parse(line);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) {
                throw new ProtocolParseException("Each line must be a JSON object.");
            }

            int version = 1;
            // A missing or null v counts as version 1. A v that is present must read as exactly 1,
            // so a newer engine fails loudly instead of being half-understood.
            if (root.TryGetProperty("v", out JsonElement versionElement) && versionElement.ValueKind != JsonValueKind.Null) {
                if (!TryVersion(versionElement, out version)) {
                    throw new ProtocolParseException("The v field is not a number.");
                }
                if (version != 1) {
                    throw new ProtocolParseException($"Unsupported protocol version {version}.");
                }
            }

            // Either "type" or "event" names the event, and "type" wins when both are set.
            // JsonRead.String stringifies non-string values, so a numeric type still passes.
            string? type = JsonRead.String(root, "type") ?? JsonRead.String(root, "event");
            if (string.IsNullOrWhiteSpace(type)) {
                throw new ProtocolParseException("A line needs a type.");
            }

            // Clone detaches the body from the document, which is disposed when this method
            // returns.
            return new EngineEvent(version, type, root.Clone());
        }
        catch (JsonException error) {
            // Only JsonException is wrapped. The ProtocolParseExceptions thrown above are not
            // JsonExceptions, so they pass through unchanged.
            throw new ProtocolParseException("Not JSON.", error);
        }
    }

    /// <summary>A whole run: one event per non-empty line. Any bad line is an error.</summary>
    public static IReadOnlyList<EngineEvent> ParseStream(string text) {
        List<EngineEvent> events = [];
        using StringReader reader = new(text);
        int number = 0;
        string? line;
        while ((line = reader.ReadLine()) is not null) {
            number++;
            if (string.IsNullOrWhiteSpace(line)) {
                continue;
            }
            try {
                events.Add(Parse(line));
            }
            catch (ProtocolParseException error) {
                throw new ProtocolParseException($"Line {number}: {error.Message}", error);
            }
        }
        return events;
    }

    /// <summary>An error event carrying the given message.</summary>
    public static EngineEvent Error(string message) =>
        Parse(JsonSerializer.Serialize(new Dictionary<string, object> { ["v"] = 1, ["type"] = EngineEvent.Error, ["error"] = message }));

    private static bool TryVersion(JsonElement value, out int version) {
        version = 0;
        if (value.ValueKind == JsonValueKind.Number) {
            if (value.TryGetInt32(out version)) {
                return true;
            }
            // Whole-valued doubles such as 1.0 count. 1.5 fails because the cast truncates it and
            // the comparison then differs. Negative numbers are rejected.
            if (value.TryGetDouble(out double number) && number >= 0 && number <= int.MaxValue) {
                version = (int)number;
                return version == number;
            }
        }
        // A quoted "1" is also accepted.
        return value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out version);
    }
}
