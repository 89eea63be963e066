namespace TidyTank;

/// <summary>The parts of the window a paint can redraw; a tick changes the totals, the list, the map and the inspector.</summary>
[Flags]
internal enum PaintParts
{
    None = 0,
    Theme = 1,
    Totals = 2,
    Scan = 4,
    Map = 8,
    List = 16,
    Inspector = 32,
    Ticks = Totals | List | Map | Inspector,
    All = Theme | Totals | Scan | Map | List | Inspector,
}
