using System.Globalization;
using System.Text.Json;

namespace TidyTank;

/// <summary>
/// Tolerant field reads for engine JSON. Every field is optional and lenient, so an
/// engine that omits or renames one costs the screen that number, not the whole run.
/// </summary>
public static class JsonRead {
    /// <summary>
    /// An explicit JSON null counts as absent, so every reader below falls back as if the field
    /// were missing.
    /// </summary>
    public static bool Has(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out JsonElement value)
        && value.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined;

    public static string? String(JsonElement obj, string name) {
        if (!Has(obj, name)) {
            return null;
        }
        JsonElement value = obj.GetProperty(name);
        // Non-string values come back as text: the number 42 becomes "42", and objects and arrays
        // return their raw JSON.
        return value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
    }

    public static bool TryInt64(JsonElement obj, string name, out long number) {
        number = 0;
        if (!Has(obj, name)) {
            return false;
        }
        JsonElement value = obj.GetProperty(name);
        switch (value.ValueKind) {
            case JsonValueKind.Number when value.TryGetInt64(out number):
                return true;
            // A number that does not fit Int64 or has a fraction is truncated toward zero, e.g.
            // 12.9 reads as 12.
            case JsonValueKind.Number when value.TryGetDouble(out double raw):
                number = (long)raw;
                return true;
            // Strings must be plain integers in invariant culture. "12.5" or "1,000" fail, and the
            // field reads as absent.
            case JsonValueKind.String when long.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number):
                return true;
        }
        return false;
    }

    public static long Int64(JsonElement obj, string name, long fallback = 0) =>
        TryInt64(obj, name, out long value) ? value : fallback;

    public static long? NullableInt64(JsonElement obj, string name) =>
        TryInt64(obj, name, out long value) ? value : null;

    public static double? NullableDouble(JsonElement obj, string name) {
        if (!Has(obj, name)) {
            return null;
        }
        JsonElement value = obj.GetProperty(name);
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out double number)) {
            return number;
        }
        if (value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number)) {
            return number;
        }
        return null;
    }

    public static bool Bool(JsonElement obj, string name, bool fallback = false) {
        if (!Has(obj, name)) {
            return fallback;
        }
        JsonElement value = obj.GetProperty(name);
        // Only true/false literals and the strings "true"/"false" in any case count. 0, 1 and
        // other strings give the fallback.
        return value.ValueKind switch {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(value.GetString(), out bool raw) => raw,
            _ => fallback,
        };
    }

    /// <summary>
    /// A missing or non-array field yields an empty sequence rather than throwing. This is an
    /// iterator, so the checks run on first enumeration.
    /// </summary>
    public static IEnumerable<JsonElement> Array(JsonElement obj, string name) {
        if (!Has(obj, name)) {
            yield break;
        }
        JsonElement value = obj.GetProperty(name);
        if (value.ValueKind != JsonValueKind.Array) {
            yield break;
        }
        foreach (JsonElement item in value.EnumerateArray()) {
            yield return item;
        }
    }
}
