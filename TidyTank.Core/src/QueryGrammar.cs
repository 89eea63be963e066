/*
 * Filters rows against a whitespace-separated query, and a row passes only if every token matches.
 * A token with no colon, or with a leading colon, is a case-insensitive substring search over the
 * display label, label, path and category. Other tokens are split into a lowercased key and a
 * value, and dispatched to size, age, extension, path, kind or group tests. Size and age values
 * share TrySplit for an optional comparison operator and Compare for the test.
 */
using System.Globalization;

namespace TidyTank;

/// <summary>
/// Shared filter grammar for the full TUI and native table. All terms must
/// match. `size:`/`age:`/`ext:` are the query-language extension.
/// </summary>
public static class QueryGrammar
{
	/// <summary>
	/// An empty or whitespace query matches every row; splitting with a null separator breaks on
	/// any whitespace.
	/// </summary>
	public static bool Matches(TankRow row, string? query)
	{
		if (string.IsNullOrWhiteSpace(query))
			return true;
		foreach (var part in query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
		{
			if (!MatchToken(row, part))
				return false;
		}
		return true;
	}

	private static bool MatchToken(TankRow row, string token)
	{
		var colon = token.IndexOf(':');
		// A colon at index 0 also lands here, so ":foo" is searched literally.
		if (colon <= 0)
			return Contains(row.DisplayLabel, token) || Contains(row.Label, token)
				|| Contains(row.Path, token) || Contains(row.Category, token);

		var key = token[..colon].ToLowerInvariant();
		var value = token[(colon + 1)..];

		// An unknown key searches label and path for the whole token, so "foo:bar" looks for
		// "foo:bar".
		return key switch
		{
			"size" => MatchSize(row.Realistic, value),
			"age" => MatchAge(row.IdleDays, value),
			"ext" => MatchExt(row, value),
			"path" => Contains(row.Path, value),
			"kind" => Contains(row.Kind, value) || Contains(row.Category, value)
				|| Contains(row.Label, value),
			"group" => row.GroupId.Contains(value, StringComparison.OrdinalIgnoreCase)
				|| row.GroupLabel.Contains(value, StringComparison.OrdinalIgnoreCase),
			_ => Contains(row.Label, token) || Contains(row.Path, token),
		};
	}

	private static bool MatchSize(long realistic, string expr)
	{
		// For example, "size:>1.5g" gives op ">" and 1.5e9 bytes.
		if (!TrySplit(expr, out var op, out var rest) || !TryParseSize(rest, out var need))
			return false;
		return Compare(realistic, op, need);
	}

	private static bool MatchAge(double? idleDays, string expr)
	{
		// Rows with no idle days never match an age term; the trailing "d" is optional, so "30d"
		// equals "30".
		if (idleDays == null || !TrySplit(expr, out var op, out var rest))
			return false;
		rest = rest.Trim();
		if (rest.EndsWith("d", StringComparison.OrdinalIgnoreCase))
			rest = rest[..^1];
		if (!double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out var days))
			return false;
		return Compare(idleDays.Value, op, days);
	}

	private static bool MatchExt(TankRow row, string ext)
	{
		ext = ext.Trim().TrimStart('.');
		if (ext.Length == 0)
			return false;
		// The dot must follow the last slash or backslash and must not be the final character, so
		// "a.b/file" and "file." have no extension.
		var path = string.IsNullOrEmpty(row.Path) ? row.Label : row.Path;
		var sep = Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\'));
		var dot = path.LastIndexOf('.');
		if (dot < 0 || dot < sep || dot == path.Length - 1)
			return false;
		return path[(dot + 1)..].Equals(ext, StringComparison.OrdinalIgnoreCase);
	}

	private static bool TrySplit(string expr, out string op, out string rest)
	{
		expr = expr.Trim();
		if (expr.StartsWith(">=", StringComparison.Ordinal))
		{
			op = ">=";
			rest = expr[2..];
			return true;
		}
		if (expr.StartsWith("<=", StringComparison.Ordinal))
		{
			op = "<=";
			rest = expr[2..];
			return true;
		}
		if (expr.StartsWith('>'))
		{
			op = ">";
			rest = expr[1..];
			return true;
		}
		if (expr.StartsWith('<'))
		{
			op = "<";
			rest = expr[1..];
			return true;
		}
		// Without an operator, ">=" is assumed; an empty value fails.
		op = ">=";
		rest = expr;
		return rest.Length > 0;
	}

	private static bool TryParseSize(string text, out long bytes)
	{
		bytes = 0;
		text = text.Trim();
		var i = 0;
		// Units are decimal: "2.5 MB" gives n=2.5, unit "mb", scale 1e6 and 2500000 bytes.
		while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.'))
			i++;
		if (i == 0 || !double.TryParse(text[..i], NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
			return false;
		var unit = text[i..].Trim().ToLowerInvariant();
		var scale = unit switch
		{
			"" or "b" => 1d,
			"kb" or "k" => 1e3,
			"mb" or "m" => 1e6,
			"gb" or "g" => 1e9,
			"tb" or "t" => 1e12,
			_ => -1d,
		};
		if (scale < 0)
			return false;
		bytes = (long)(n * scale);
		return true;
	}

	private static bool Compare(double left, string op, double right) => op switch
	{
		">" => left > right,
		">=" => left >= right,
		"<" => left < right,
		"<=" => left <= right,
		_ => false,
	};

	/// <summary>
	/// An empty needle never matches, and a null haystack counts as empty.
	/// </summary>
	private static bool Contains(string? haystack, string needle) =>
		!string.IsNullOrEmpty(needle) && (haystack ?? "").Contains(needle, StringComparison.OrdinalIgnoreCase);
}
