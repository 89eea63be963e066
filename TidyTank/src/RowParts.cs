namespace TidyTank;

/// <summary>The row chrome recycling reads per realised row.</summary>
internal sealed record RowParts(
    string Id,
    Microsoft.UI.Xaml.Controls.TextBlock Branch,
    Microsoft.UI.Xaml.Controls.TextBlock Name,
    Microsoft.UI.Xaml.Controls.TextBlock SelectedName);
