namespace TidyTank;

/// A map the way the platform expects one to work: a single left-click on a
/// tile selects it, and a double-click opens it. Hit testing is arithmetic
/// over the rectangles the layout already computed.
public sealed class MapClicks
{
    /// <summary>
    /// The tile under the last press. A release counts only if it lands on the same tile.
    /// </summary>
    private string? _pressed;
    private string? _lastId;
    private DateTime _lastAt;

    /// Two clicks on the same tile further apart than this are two single
    /// clicks.
    public static readonly TimeSpan DoubleWindow = TimeSpan.FromMilliseconds(500);

    /// A rectangle and the tile a press on it names. The left and top edges
    /// are inside, the right and bottom edges are not.
    public readonly record struct Box(string Id, double X, double Y, double W, double H);

    /// The first box holding the point, or null off every tile's rectangle.
    public static string? Hit(IEnumerable<Box> boxes, double x, double y)
    {
        foreach (var box in boxes)
        {
            // Half-open edges give a point on a shared edge to exactly one tile. Where boxes
            // overlap, the first one wins.
            if (x >= box.X && x < box.X + box.W && y >= box.Y && y < box.Y + box.H)
                return box.Id;
        }
        return null;
    }

    public void Press(string? id) => _pressed = id;

    /// <summary>
    /// The press ending, with where it ended; a release off the tile it
    /// started on is no click. A second click on the same tile within
    /// <see cref="DoubleWindow"/> of the previous one is a double-click.
    /// </summary>
    public (string? Id, bool Double) Release(string? id, DateTime now)
    {
        var pressed = _pressed;
        // Cleared on every release, so a second release without a new press is no click.
        _pressed = null;
        // A failed click leaves the double-click state untouched.
        if (id is null || !string.Equals(id, pressed, StringComparison.Ordinal)) return (null, false);

        var second = string.Equals(_lastId, id, StringComparison.Ordinal) && now - _lastAt <= DoubleWindow;
        // Clearing after a double means a quick third click starts a new pair instead of making
        // another double.
        _lastId = second ? null : id;
        _lastAt = now;
        return (id, second);
    }
}
