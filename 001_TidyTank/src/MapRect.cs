using System;

namespace TidyTank
{
    /// <summary>
    /// A plain rectangle for the disk map. Lives in Core so the maths can be
    /// measured without a UI.
    /// </summary>
    /// <param name="X">Left edge.</param>
    /// <param name="Y">Top edge.</param>
    /// <param name="W">Width. Negative or zero means empty.</param>
    /// <param name="H">Height. Negative or zero means empty.</param>
    public readonly record struct MapRect(int X, int Y, int W, int H)
    {
        /// <summary>Width times height, or zero for a sliver.</summary>
        public int Area => W * H;

        /// <summary>True when there is no drawable space.</summary>
        public bool IsEmpty => W <= 0 || H <= 0;

        /// <summary>Right edge in pixels.</summary>
        public int MaxX => X + W;

        /// <summary>Bottom edge in pixels.</summary>
        public int MaxY => Y + H;

        /// <summary>Whether a point falls inside the rectangle.</summary>
        public bool Contains(double px, double py) =>
            px >= X && px < MaxX && py >= Y && py < MaxY;

        /// <summary>
        /// Shrinks on each side without going negative.
        /// </summary>
        /// <param name="top">Pixels off the top.</param>
        /// <param name="left">Pixels off the left.</param>
        /// <param name="bottom">Pixels off the bottom.</param>
        /// <param name="right">Pixels off the right.</param>
        /// <returns>The interior, possibly empty.</returns>
        public MapRect Inset(int top, int left, int bottom, int right) =>
            new(
                X + Math.Max(0, left),
                Y + Math.Max(0, top),
                Math.Max(0, W - Math.Max(0, left) - Math.Max(0, right)),
                Math.Max(0, H - Math.Max(0, top) - Math.Max(0, bottom)));
    }
}
