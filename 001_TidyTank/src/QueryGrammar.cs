using System;
using System.Globalization;

namespace TidyTank;

/// <summary>
/// Shared operators/groups/sizes filter (DESIGN 4.4). Every token must match.
/// Keeping this in the core library means the WinUI and macOS UIs cannot drift.
/// </summary>
public static class QueryGrammar
{
    /// <summary>
    /// An empty or whitespace query matches every row. Otherwise tokens are split on whitespace and
    /// every one must match.
    /// </summary>
    public static bool Matches(TankRow row, string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        foreach (var token in query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!MatchToken(row, token))
            {
                return false;
            }
        }

        return true;
    }

    static bool MatchToken(TankRow row, string token)
    {
        var colon = token.IndexOf(':');
        // No colon, or a leading colon as in ":tmp", means the whole token is plain text.
        if (colon <= 0)
        {
            return Contains(row.DisplayLabel, token) || Contains(row.Label, token) || Contains(row.Path, token) || Contains(row.Category, token);
        }

        // The key is case-insensitive. An unknown key, e.g. "c:\temp", searches label and path for
        // the whole token.
        var key = token[..colon].ToLowerInvariant();
        var value = token[(colon + 1)..];
        return key switch
        {
            "size" => MatchSize(row.Realistic, value),
            "age" => MatchAge(row.IdleDays, value),
            "ext" => MatchExt(row, value),
            "path" => Contains(row.Path, value),
            "kind" => Contains(row.Kind, value) || Contains(row.Category, value) || Contains(row.Label, value),
            "group" => row.GroupId.Contains(value, StringComparison.OrdinalIgnoreCase) || row.GroupLabel.Contains(value, StringComparison.OrdinalIgnoreCase),
            _ => Contains(row.Label, token) || Contains(row.Path, token),
        };
    }

    /// <summary>
    /// Size filters compare against the realistic reclaim, not the listed size.
    /// </summary>
    static bool MatchSize(long realistic, string expr)
    {
        if (!TrySplit(expr, out var op, out var rest) || !TryParseSize(rest, out var bytes))
        {
            return false;
        }
        return Compare(realistic, op, bytes);
    }

    static bool MatchAge(double? idleDays, string expr)
    {
        // Rows without idle days never match an age filter.
        if (idleDays is null || !TrySplit(expr, out var op, out var rest))
        {
            return false;
        }
        rest = rest.Trim();
        // An optional "d" suffix is accepted, so "age:>30d" means more than 30 days.
        if (rest.EndsWith("d", StringComparison.OrdinalIgnoreCase))
        {
            rest = rest[..^1];
        }
        if (!double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out var days))
        {
            return false;
        }
        return Compare(idleDays.Value, op, days);
    }

    static bool MatchExt(TankRow row, string ext)
    {
        ext = ext.Trim().TrimStart('.');
        if (ext.Length == 0)
        {
            return false;
        }
        // The path is used, or the label when the path is empty. The dot must come after the last
        // separator and must not be the final character, so "dir.v2/file" has no extension.
        var candidate = string.IsNullOrEmpty(row.Path) ? row.Label : row.Path;
        var sep = Math.Max(candidate.LastIndexOf('/'), candidate.LastIndexOf('\\'));
        var dot = candidate.LastIndexOf('.');
        if (dot < 0 || dot < sep || dot == candidate.Length - 1)
        {
            return false;
        }
        return candidate[(dot + 1)..].Equals(ext, StringComparison.OrdinalIgnoreCase);
    }

    static bool TrySplit(string expr, out string op, out string rest)
    {
        expr = expr.Trim();
        // Two-character operators are checked first, so ">=5" is not read as ">" followed by "=5".
        foreach (var candidate in new[] { ">=", "<=", ">", "<" })
        {
            if (expr.StartsWith(candidate, StringComparison.Ordinal))
            {
                op = candidate;
                rest = expr[candidate.Length..];
                return true;
            }
        }
        // No operator means at least, so "size:1g" matches 1e9 bytes or more. An empty value
        // fails.
        op = ">=";
        rest = expr;
        return rest.Length > 0;
    }

    static bool TryParseSize(string text, out long bytes)
    {
        bytes = 0;
        text = text.Trim();
        var i = 0;
        while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.'))
        {
            i++;
        }
        if (i == 0)
        {
            return false;
        }
        if (!double.TryParse(text[..i], NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            return false;
        }
        var unit = text[i..].Trim().ToLowerInvariant();
        // Units are decimal, e.g. "1.5gb" is 1,500,000,000 bytes.
        double scale = unit switch
        {
            "" or "b" => 1,
            "k" or "kb" => 1e3,
            "m" or "mb" => 1e6,
            "g" or "gb" => 1e9,
            "t" or "tb" => 1e12,
            _ => -1,
        };
        if (scale < 0)
        {
            return false;
        }
        // The cast drops any fractional byte.
        bytes = (long)(number * scale);
        return true;
    }

    static bool Compare(double left, string op, double right) => op switch
    {
        ">" => left > right,
        ">=" => left >= right,
        "<" => left < right,
        "<=" => left <= right,
        _ => false,
    };

    /// <summary>
    /// An empty needle never matches. A null haystack is treated as empty.
    /// </summary>
    static bool Contains(string haystack, string needle) =>
        !string.IsNullOrEmpty(needle) && (haystack ?? "").Contains(needle, StringComparison.OrdinalIgnoreCase);
}
