using System.Text.Json;
using System.ComponentModel;

namespace TidyTank;

/// <summary>The split of the disk the way the tank shows it: what is used,
/// what the Cleaner has ticked, and what is free.</summary>
public readonly record struct TideParts(double Used, double Clean, double Fresh, string Description)
{
    public static TideParts From(long? total, long? free, long ticked, long listed)
    {
        long used;
        long clean;
        long fresh;
        string description;
        if (total is > 0 && free is { } freeBytes)
        {
            // Free space is kept within 0..total, and ticked bytes are capped at the space in use.
            // With total 100, free 30 and ticked 80, this gives fresh 30, clean 70 and used 0.
            fresh = Math.Clamp(freeBytes, 0L, total.Value);
            var spent = total.Value - fresh;
            clean = Math.Clamp(Math.Max(0L, ticked), 0L, spent);
            used = Math.Max(0L, spent - clean);
            description = $"Tide line. Clean the tank {FinderSize.Format(clean)}. Free space {FinderSize.Format(fresh)}. The rest {FinderSize.Format(used)}.";
        }
        else
        {
            // No disk size: both parts come from the Cleaner's list.
            clean = Math.Max(0L, ticked);
            // When listed is below ticked, used stays at 0.
            used = Math.Max(0L, listed - clean);
            fresh = 0;
            if (used == 0 && clean == 0)
            {
                // Setting fresh to 1 keeps the three parts from all being zero.
                fresh = 1;
                description = "Tide line. No disk size yet.";
            }
            else
            {
                description = $"Tide line. Clean the tank {FinderSize.Format(clean)}. The rest of the list {FinderSize.Format(used)}.";
            }
        }
        return new TideParts(used, clean, fresh, description);
    }
}
