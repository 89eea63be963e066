using System;
using System.Collections.Generic;
using System.Linq;

namespace TidyTank;

/// <summary>
/// A treemap is a LAYOUT: it answers where things go and leaves all drawing to the view. Area is proportional to size.
/// </summary>
public static class Treemap
{
    /// <summary>
    /// Squarified layout. The algorithm is deterministic by construction: ties are broken by name, a zero-size item is left
    /// out rather than drawn as a speck, and a strip closes when the worst aspect ratio stops improving.
    /// </summary>
    public static IReadOnlyList<MapTile> Layout(
        IReadOnlyList<(string Name, long Size)> items,
        MapRect frame)
    {
        // An empty frame has no room for any tile, so nothing is laid out whatever the items.
        if (frame.IsEmpty)
        {
            return Array.Empty<MapTile>();
        }
        // Items of size zero or less are dropped, and ordinal name order breaks size ties so equal
        // inputs always give the same layout.
        var row = items.Where(i => i.Size > 0)
            .OrderByDescending(i => i.Size)
            .ThenBy(i => i.Name, StringComparer.Ordinal)
            .ToList();
        if (row.Count == 0)
        {
            return Array.Empty<MapTile>();
        }
        // Summing as double avoids long overflow when many large sizes are added.
        double total = row.Sum(i => (double)i.Size);
        if (total <= 0 || double.IsInfinity(total) || double.IsNaN(total))
        {
            return Array.Empty<MapTile>();
        }
        // Converts bytes to pixel area, e.g. a 100x50 frame and 400 bytes total give 12.5 pixels
        // per byte.
        double scale = frame.Area / total;
        var areas = row.Select(i => i.Size * scale).ToArray();

        var placed = new List<MapTile>();
        MapRect rest = frame;
        int start = 0;
        while (start < row.Count && !rest.IsEmpty)
        {
            // Strips are laid along the short side of what remains, which keeps tiles closer to
            // square.
            double side = Math.Min(rest.W, rest.H);
            int end = start + 1;
            double worst = Worst(areas, start, end, side);
            while (end < row.Count)
            {
                double next = Worst(areas, start, end + 1, side);
                // The strip closes as soon as adding one more item would make its worst aspect
                // ratio larger.
                if (next > worst)
                {
                    break;
                }
                worst = next;
                end++;
            }
            // The last strip takes the whole remaining rectangle, so rounding never leaves an
            // unfilled margin.
            if (end == row.Count)
            {
                placed.AddRange(Cut(row, areas, start, end, rest, rest.Area));
                break;
            }
            double rowArea = 0;
            for (int i = start; i < end; i++)
            {
                rowArea += areas[i];
            }
            placed.AddRange(Cut(row, areas, start, end, rest, rowArea));
            // The same rounded thickness is used here as inside Cut, so the next strip starts
            // exactly where this one's tiles end.
            int thickness = StripThickness(rowArea, rest);
            rest = rest.W >= rest.H
                ? new MapRect(rest.X + thickness, rest.Y, rest.W - thickness, rest.H)
                : new MapRect(rest.X, rest.Y + thickness, rest.W, rest.H - thickness);
            start = end;
        }
        // Anything left over (a zero-thickness sliver of frame) simply has no tile.
        return placed.Where(t => !t.Rect.IsEmpty).ToList();
    }

    /// <summary>
    /// Worst-aspect formula of the squarified layout. The smallest and largest area are taken from the areas themselves.
    /// </summary>
    private static double Worst(double[] areas, int start, int end, double side)
    {
        double sum = 0, rmax = 0, rmin = double.PositiveInfinity;
        for (int i = start; i < end; i++)
        {
            double a = areas[i];
            sum += a;
            if (a > rmax) rmax = a;
            if (a < rmin) rmin = a;
        }
        // A degenerate strip scores as infinitely bad, so it is never preferred over a valid one.
        if (sum <= 0 || side <= 0 || rmin <= 0)
        {
            return double.PositiveInfinity;
        }
        double s2 = side * side, t2 = sum * sum;
        return Math.Max(s2 * rmax / t2, t2 / (s2 * rmin));
    }

    /// <summary>How thick a strip of the given area is along the short side. Rounded, then clamped to what is left.</summary>
    private static int StripThickness(double rowArea, MapRect rest)
    {
        bool portrait = rest.W >= rest.H;
        int shortSide = portrait ? rest.H : rest.W;
        int longSide = portrait ? rest.W : rest.H;
        if (shortSide <= 0)
        {
            // With no short side left the strip consumes everything, which empties the rest and
            // ends the loop.
            return longSide;
        }
        double t = rowArea / shortSide;
        if (double.IsNaN(t) || double.IsInfinity(t))
        {
            return longSide;
        }
        // At least one pixel thick so the loop always advances, and never thicker than the space
        // left.
        return Math.Min(longSide, Math.Max(1, (int)Math.Round(t)));
    }

    /// <summary>
    /// Cells along the strip's length, apportioned by FRACTION from the true sizes. Rounding deviations therefore do not
    /// compound across the strip — the last tile always ends exactly at the frame edge.
    /// </summary>
    private static List<MapTile> Cut(
        List<(string Name, long Size)> row, double[] areas, int start, int end, MapRect rest, double rowArea)
    {
        bool portrait = rest.W >= rest.H;
        int thickness = StripThickness(rowArea, rest);
        int shortSide = portrait ? rest.H : rest.W;
        double area = 0;
        for (int i = start; i < end; i++)
        {
            area += areas[i];
        }
        var tiles = new List<MapTile>();
        if (area <= 0 || shortSide <= 0)
        {
            return tiles;
        }
        double prefix = 0;
        int edge = 0;
        for (int i = start; i < end; i++)
        {
            prefix += areas[i];
            // Each boundary comes from the running fraction, e.g. areas 3 and 1 over 80 pixels
            // give edges 60 and 80.
            int far = i == end - 1 ? shortSide : Math.Min(shortSide, (int)Math.Round(prefix / area * shortSide));
            // Rounding can put two boundaries together, giving a zero-width cell that the caller
            // filters out.
            int cells = Math.Max(0, far - edge);
            var rect = portrait
                ? new MapRect(rest.X, rest.Y + edge, thickness, cells)
                : new MapRect(rest.X + edge, rest.Y, cells, thickness);
            tiles.Add(new MapTile(row[i].Name, rect));
            edge = far;
        }
        return tiles;
    }

    /// <summary>
    /// Returns the first tile containing the point, or null when none does.
    /// </summary>
    public static MapTile? Hit(IReadOnlyList<MapTile> tiles, double x, double y)
    {
        foreach (var tile in tiles)
        {
            if (tile.Rect.Contains(x, y))
            {
                return tile;
            }
        }
        return null;
    }
}
