/*
 * Integer rectangles and string-keyed tiles for a map layout, with half-open point tests and
 * insets clamped so sizes never go negative.
 */
namespace TidyTank;

public readonly record struct MapRect(int X, int Y, int W, int H)
{
    public int Area => W * H;
    public bool IsEmpty => W <= 0 || H <= 0;
    public int MaxX => X + W;
    public int MaxY => Y + H;

    /// <summary>
    /// Half-open: a point exactly on MaxX or MaxY is outside, so two rectangles that share an edge
    /// never both contain it.
    /// </summary>
    public bool Contains(double px, double py) => px >= X && px < MaxX && py >= Y && py < MaxY;

    /// <summary>
    /// Negative margins count as zero, and width and height floor at zero; for example, W=10 with
    /// left=6 and right=6 gives width 0, not -2.
    /// </summary>
    public MapRect Inset(int top, int left, int bottom, int right) =>
        new(X + Math.Max(0, left), Y + Math.Max(0, top),
            Math.Max(0, W - Math.Max(0, left) - Math.Max(0, right)),
            Math.Max(0, H - Math.Max(0, top) - Math.Max(0, bottom)));
}

public readonly record struct MapTile(string Id, MapRect Rect);
