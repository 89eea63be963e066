using System.Globalization;

namespace TidyTank;

/// <summary>
/// File sizes the way the results list shows them: decimal units (/1000) with
/// KB, MB, GB, TB. Under 1000 in whole bytes; otherwise the first unit where the
/// value is under 1000, or TB for anything larger. One decimal for GB and TB
/// and for values under 100.
/// </summary>
public static class FinderSize
{
    public static string Format(long bytes)
    {
        // Negative sizes show as 0 B.
        var value = (double)(bytes < 0 ? 0 : bytes);

        if (value < 1000)
        {
            return $"{(long)value} B";
        }

        // Decimal steps: 1,500 → 1.5 KB, 250,000 → 250 KB, 3,200,000,000 → 3.2 GB.
        string[] units = ["KB", "MB", "GB", "TB"];
        foreach (var unit in units)
        {
            value /= 1000;
            // TB is the last unit, so 5,000 TB shows as 5000.0 TB instead of moving further.
            if (value < 1000 || unit == "TB")
            {
                // Under 100 keeps a decimal (45.3 MB); 100–999 KB or MB rounds to whole (512 MB).
                var format = unit is "GB" or "TB" || value < 100 ? "{0:0.0} {1}" : "{0:0} {1}";
                return string.Format(CultureInfo.InvariantCulture, format, value, unit);
            }
        }

        // Never reached, because the TB step always returns.
        return string.Format(CultureInfo.InvariantCulture, "{0:0.0} TB", value);
    }
}
