using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace TidyTank;

/// <summary>
/// Small lenient accessors over System.Text.Json so consumers can read
/// whichever fields are present. Missing, wrong-typed or null reads as
/// "unknown": the fallback, or null.
/// </summary>
public static class JsonRead
{
    /// True when the named member exists and isn't null.
    public static bool Has(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object &&
        obj.TryGetProperty(name, out var member) &&
        member.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined);

    /// The member's text, if it has a usable one; null otherwise.
    public static string? String(JsonElement obj, string name)
    {
        if (!Has(obj, name))
        {
            return null;
        }

        var member = obj.GetProperty(name);
        // Non-string values come back as their raw JSON text, so 42 reads as "42" and an object as
        // its JSON.
        return member.ValueKind == JsonValueKind.String ? member.GetString() : member.ToString();
    }

    /// Parse an integer field, accepting a JSON number or a numeric string.
    public static bool TryInt64(JsonElement obj, string name, out long number)
    {
        number = 0;
        if (!Has(obj, name))
        {
            return false;
        }

        var member = obj.GetProperty(name);
        if (member.ValueKind == JsonValueKind.Number)
        {
            if (member.TryGetInt64(out number))
            {
                return true;
            }
            // Fractions are truncated toward zero (3.9 → 3), and numbers too large for long are
            // cast without a range check.
            if (member.TryGetDouble(out var floating))
            {
                number = (long)floating;
                return true;
            }
            return false;
        }

        // Numeric strings are read with invariant culture, so separators are not accepted.
        if (member.ValueKind == JsonValueKind.String &&
            long.TryParse(member.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
        {
            return true;
        }

        return false;
    }

    /// For callers that do not distinguish "missing" from "zero".
    public static long Int64(JsonElement obj, string name, long fallback = 0) =>
        TryInt64(obj, name, out var number) ? number : fallback;

    /// For callers that need to tell a missing number from zero.
    public static long? NullableInt64(JsonElement obj, string name) =>
        TryInt64(obj, name, out var number) ? number : null;

    /// A JSON number or a numeric string.
    public static double? NullableDouble(JsonElement obj, string name)
    {
        if (!Has(obj, name))
        {
            return null;
        }

        var member = obj.GetProperty(name);
        // Numbers are read with invariant culture, so "1.5" reads the same under any locale.
        if (member.ValueKind == JsonValueKind.Number && member.TryGetDouble(out var number))
        {
            return number;
        }
        // engine may emit numbers as strings
        if (member.ValueKind == JsonValueKind.String &&
            double.TryParse(member.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            return parsed;
        }

        return null;
    }

    public static bool Bool(JsonElement obj, string name, bool fallback = false)
    {
        if (!Has(obj, name))
        {
            return fallback;
        }

        var member = obj.GetProperty(name);
        return member.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            // engine may emit booleans as strings
            JsonValueKind.String when bool.TryParse(member.GetString(), out var parsed) => parsed,
            _ => fallback,
        };
    }

    /// An array's elements, flattened to empty for a missing, null, or non-array member.
    public static IEnumerable<JsonElement> Array(JsonElement obj, string name)
    {
        if (!Has(obj, name))
        {
            yield break;
        }

        var member = obj.GetProperty(name);
        if (member.ValueKind != JsonValueKind.Array)
        {
            yield break;
        }

        foreach (var element in member.EnumerateArray())
        {
            yield return element;
        }
    }
}
