/*
 * Carries one set of init-only values, fixed once an instance is built, giving scan progress,
 * space figures, the rows and which row is selected.
 */
using Microsoft.UI.Xaml.Controls;

namespace TidyTank;

/// <summary>Everything MainWindow reads to paint the Tank page.</summary>
internal sealed class TankPicture
{
    public bool FolderMode { get; init; }
    public bool Dark { get; init; }
    public bool IsExpanded { get; init; }
    public bool Scanning { get; init; }
    public double ScanPercent { get; init; }
    public long Free { get; init; }
    public long Total { get; init; }
    public long Ticked { get; init; }
    public long Found { get; init; }
    public string ScanPlace { get; init; } = "";
    public string? SelectedRowId { get; init; }
    /// <summary>
    /// Defaults to an empty array so a picture built without rows can be enumerated without a null
    /// check.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<TankRow> Rows { get; init; }
        = System.Array.Empty<TankRow>();
    /// <summary>
    /// Optional; when set, it builds a context menu for a given row.
    /// </summary>
    public System.Func<TankRow, MenuFlyout>? ContextMenuBuilder { get; init; }
}
