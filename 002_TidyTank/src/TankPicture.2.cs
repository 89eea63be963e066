using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace TidyTank;

internal sealed class TankPicture
{
    public bool Dark { get; init; }
    public bool IsExpanded { get; init; }
    public bool Scanning { get; init; }
    public string ScanPlace { get; init; } = "";
    public double ScanPercent { get; init; }
    public long Free { get; init; }
    public long Total { get; init; }
    public long Ticked { get; init; }
    public long Found { get; init; }
    public string? SelectedRowId { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null, so a view built without rows still has a list
    /// to enumerate.
    /// </summary>
    public IReadOnlyList<TankRow> Rows { get; init; } = Array.Empty<TankRow>();
    /// <summary>
    /// When null, rows get no context menu; otherwise it is called per row.
    /// </summary>
    public Func<TankRow, MenuFlyout>? ContextMenuBuilder { get; init; }
}
