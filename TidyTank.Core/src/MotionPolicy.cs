namespace TidyTank;

/// <summary>
/// Decides whether and how long to animate.
///
/// <para>
/// <c>animationsEnabled</c> is a function rather than a value on purpose: the OS
/// setting is read where it is and handed down, so this class holds no registry
/// knowledge at all, and a test can flip it without mocking.
/// </para>
/// </summary>
public sealed class MotionPolicy(Func<bool> animationsEnabled)
{
    /// <summary>
    /// The longest any animation may run.
    /// </summary>
    public static readonly TimeSpan Longest = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Read on each call, so a settings change takes effect with the next animation.
    /// </summary>
    public bool ShouldAnimate() => animationsEnabled();

    /// <summary>
    /// Example: 400 ms gives 250 ms and 100 ms stays 100 ms. When animations are off, the result is
    /// always zero.
    /// </summary>
    public TimeSpan Duration(TimeSpan wanted) => ShouldAnimate() ? (wanted < Longest ? wanted : Longest) : TimeSpan.Zero;
}
