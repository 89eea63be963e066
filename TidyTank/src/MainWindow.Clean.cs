using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace TidyTank;

/// <summary>What starts a clean: ticking a row, the row's menu, and the confirm sheet.</summary>
public sealed partial class MainWindow
{
    /// <summary>Ticks or unticks a row; an Ask row first shows what it holds.</summary>
    private void Toggle(string id)
    {
        switch (Session.TryToggle(id))
        {
            case ToggleIntent.NeedsCheck:
                if (Session.All.FirstOrDefault(row => row.Id == id) is { } row) _ = CheckFirstAsync(row);
                break;
            case ToggleIntent.Ticked or ToggleIntent.Unticked:
                Paint(PaintParts.Ticks, false);
                break;
        }
    }

    /// <summary>The row's menu moves its whole group at once: tick its Safe rows, or untick them all. It never deletes.</summary>
    private MenuFlyout BuildRowContextMenu(TankRow row)
    {
        var item = new MenuFlyoutItem();
        var menu = new MenuFlyout();
        menu.Items.Add(item);
        List<TankRow> Group() => Session.All.Where(r => string.Equals(r.GroupId, row.GroupId, StringComparison.OrdinalIgnoreCase)).ToList();
        menu.Opening += (_, _) => item.Text = Tooltips.GroupTick(Group().Any(r => r.Ticked));
        item.Click += (_, _) =>
        {
            var group = Group();
            bool anyTicked = group.Any(r => r.Ticked);
            foreach (var r in group.Where(r => anyTicked ? r.Ticked : r.Tier == SafetyTier.Safe && !r.Ticked))
                Session.TryToggle(r.Id);
            Paint(PaintParts.Ticks, false);
        };
        return menu;
    }

    /// <summary>Opens the confirm sheet for the rows that can be sent; with none, the session says so.</summary>
    private void Clean_Click(object sender, RoutedEventArgs e)
    {
        if (_cleaning) return;
        bool dryRun = _options.DryRun || _options.Mock;
        _pending = Session.All.Where(CleanConfirmation.CanSend).ToList();
        if (_pending.Count == 0)
        {
            // Nothing to send: the session's own gate sets its 'Nothing ticked yet' status.
            Session.TryConfirm("", dryRun);
            return;
        }
        _needsCount = CleanConfirmation.NeedsTypedCount(_pending, dryRun, _quickDelete);
        _keys.Clear();
        ConfirmBox.Text = "";
        ConfirmBox.Visibility = _needsCount ? Visibility.Visible : Visibility.Collapsed;
        string items = _pending.Count == 1 ? "1 item" : $"{_pending.Count} items";
        ConfirmAsk.Text = _needsCount ? $"Type {Session.ConfirmToken} to clean these {items}."
            : dryRun ? $"Dry run: nothing is deleted. These {items} would go." : $"These {items} will go.";
        ConfirmLines.Text = string.Join("\n", Session.TickedLines());
        ConfirmSplit.Text = CleanConfirmation.SplitLine(_pending);
        ConfirmGo.IsEnabled = TypedEnough;
        QuickDeleteCard.Visibility = Visibility.Collapsed;
        CleanProgressCard.Visibility = Visibility.Collapsed;
        DoneCard.Visibility = Visibility.Collapsed;
        ConfirmCard.Visibility = Visibility.Visible;
        SheetDim.Visibility = Visibility.Visible;
        if (_needsCount) ConfirmBox.Focus(FocusState.Programmatic);
    }
}
