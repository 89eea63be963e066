namespace TidyTank;

public readonly record struct MapTile(string Id, MapRect Rect);

public static class Treemap
{
    public static IReadOnlyList<MapTile> Layout(IReadOnlyList<(string Id, long Size)> items, MapRect frame)
    {
        // An empty frame yields no tiles, whatever the items are.
        if (frame.IsEmpty) return Array.Empty<MapTile>();

        // Items of size zero or less get no tile. Equal sizes are ordered by id, so the same input
        // always lays out the same way.
        var row = items.Where(static item => item.Size > 0)
            .OrderByDescending(static item => item.Size)
            .ThenBy(static item => item.Id, StringComparer.Ordinal)
            .ToList();
        if (row.Count == 0) return Array.Empty<MapTile>();

        var total = row.Sum(static item => (double) item.Size);
        // The total is summed as double, so a huge total cannot overflow long. A non-finite total
        // gives no layout at all.
        if (total <= 0 || double.IsInfinity(total) || double.IsNaN(total)) return Array.Empty<MapTile>();

        // Squarified treemap: the items stay in descending order, each is
        // packed into the current strip while that can only make the worst
        // aspect ratio better, the strip is cut off the rectangle, and the
        // rest is packed into what is left of it. Cut from the long side,
        // that is how the squares get made.
        var scale = frame.Area / total;
        // For example, a 100 by 50 frame with 1000 bytes in all gives a scale of 5, so a 200-byte
        // item gets an area of 1000.
        var areas = row.Select(item => item.Size * scale).ToArray();
        var tiles = new List<MapTile>();
        var rest = frame;
        var start = 0;

        while (start < row.Count && !rest.IsEmpty)
        {
            // Worst measures against the short side, since the strip is laid along it.
            var w = Math.Min(rest.W, rest.H);
            var end = start + 1;
            var worst = Worst(areas, start, end, w);

            while (end < row.Count)
            {
                var next = Worst(areas, start, end + 1, w);
                // The strip stops growing at the first item that would make its worst ratio worse.
                if (next > worst) break;
                worst = next;
                end++;
            }

            // The last strip is cut with the whole remaining area, so it fills the rest exactly.
            if (end == row.Count)
            {
                tiles.AddRange(Cut(row, areas, start, end, rest, rest.Area));
                break;
            }

            double rowArea = 0;
            for (var i = start; i < end; i++) rowArea += areas[i];
            tiles.AddRange(Cut(row, areas, start, end, rest, rowArea));

            var thickness = StripThickness(rowArea, rest);
            rest = rest.W >= rest.H
                ? new MapRect(rest.X + thickness, rest.Y, rest.W - thickness, rest.H)
                : new MapRect(rest.X, rest.Y + thickness, rest.W, rest.H - thickness);
            start = end;
        }

        // Rounding can leave a tile with zero length, and such tiles are dropped.
        return tiles.Where(static tile => !tile.Rect.IsEmpty).ToList();
    }

    // The tile under a point, or none.
    public static MapTile? Hit(IReadOnlyList<MapTile> tiles, double x, double y)
    {
        // Tiles are tested in list order, and the first tile that contains the point wins.
        foreach (var tile in tiles)
        {
            var rect = tile.Rect;
            if (rect.Contains(x, y)) return tile;
        }

        return null;
    }

    /// <summary>
    /// For example, a strip area of 1000 on a side of 50 is 20 thick. The result is at least 1 and
    /// at most the full depth of rest.
    /// </summary>
    private static int StripThickness(double rowArea, MapRect rest)
    {
        var alongRow = rest.W >= rest.H;
        var side = alongRow ? rest.H : rest.W;
        var across = alongRow ? rest.W : rest.H;
        if (side <= 0) return across;

        var thickness = rowArea / side;
        if (double.IsNaN(thickness) || double.IsInfinity(thickness)) return across;
        return Math.Min(across, Math.Max(1, (int) Math.Round(thickness)));
    }

    private static List<MapTile> Cut(
        List<(string Id, long Size)> row,
        double[] areas,
        int start,
        int end,
        MapRect rest,
        double rowArea)
    {
        var alongRow = rest.W >= rest.H;
        var thickness = StripThickness(rowArea, rest);
        var side = alongRow ? rest.H : rest.W;

        double sum = 0;
        for (var i = start; i < end; i++) sum += areas[i];
        var tiles = new List<MapTile>();
        if (sum <= 0 || side <= 0) return tiles;

        double cut = 0;
        var boundary = 0;
        for (var i = start; i < end; i++)
        {
            cut += areas[i];
            // The last item takes whatever is left, so rounding never
            // leaves a sliver of the parent uncovered.
            var next = i == end - 1
                ? side
                : Math.Min(side, (int) Math.Round(cut / sum * side));
            var length = Math.Max(0, next - boundary);

            var rect = alongRow
                ? new MapRect(rest.X, rest.Y + boundary, thickness, length)
                : new MapRect(rest.X + boundary, rest.Y, length, thickness);
            tiles.Add(new MapTile(row[i].Id, rect));
            boundary = next;
        }

        return tiles;
    }

    /// <summary>
    /// This is the worst aspect ratio of a strip along the given side. Two areas of 4 on a side of
    /// 2 give a strip 4 thick, each tile 4 by 1, so the result is 4. An empty or non-positive strip
    /// counts as infinitely bad.
    /// </summary>
    private static double Worst(double[] areas, int start, int end, double side)
    {
        double sum = 0, largest = 0;
        var smallest = double.PositiveInfinity;
        for (var i = start; i < end; i++)
        {
            var area = areas[i];
            sum += area;
            if (area > largest) largest = area;
            if (area < smallest) smallest = area;
        }
        if (sum <= 0 || side <= 0 || smallest <= 0) return double.PositiveInfinity;

        var side2 = side * side;
        var sum2 = sum * sum;
        return Math.Max(side2 * largest / sum2, sum2 / (side2 * smallest));
    }
}
