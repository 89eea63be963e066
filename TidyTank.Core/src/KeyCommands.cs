namespace TidyTank;

/// <summary>What a key press in the workspace means.</summary>
public enum KeyCommand { None, MoveUp, MoveDown, Fold, Unfold, Tick, OpenClean, ToggleMap, Scope, Find, Rescan, Escape }

/// <summary>
/// Key presses resolved to workspace commands. Plain keys count only while focus is
/// list-side, never inside the search box.
/// </summary>
public static class KeyCommands {
    public static KeyCommand Resolve(string key, bool ctrl, bool textFocused) {
        // Ctrl chords are resolved before the text-focus check, so Ctrl+F and Ctrl+R work from the
        // search box. Ctrl+Back opens the clean only when focus is list-side.
        if (ctrl) {
            return key switch {
                "F" => KeyCommand.Find,
                "R" => KeyCommand.Rescan,
                "Back" when !textFocused => KeyCommand.OpenClean,
                _ => KeyCommand.None,
            };
        }

        // Esc is resolved before the text-focus check so it still reaches the Escape priority from
        // inside the search box.
        if (key == "Escape") {
            return KeyCommand.Escape;
        }
        if (textFocused) {
            return KeyCommand.None;
        }
        // Any digit key maps to Scope here. Digit tells which one.
        if (Digit(key) is not null) {
            return KeyCommand.Scope;
        }
        return key switch {
            "Up" => KeyCommand.MoveUp,
            "Down" => KeyCommand.MoveDown,
            "Left" => KeyCommand.Fold,
            "Right" => KeyCommand.Unfold,
            "Space" => KeyCommand.Tick,
            "Enter" => KeyCommand.OpenClean,
            "M" => KeyCommand.ToggleMap,
            _ => KeyCommand.None,
        };
    }

    /// <summary>Digit 0-6 from either the top row (Number1) or the keypad (NumberPad1).</summary>
    public static char? Digit(string key) {
        foreach (string prefix in new[] { "NumberPad", "Number" }) {
            // The length check ties each prefix to one key length, so "NumberPad1" never matches
            // the "Number" prefix and "Number10" matches neither.
            if (key.Length == prefix.Length + 1 && key.StartsWith(prefix, StringComparison.Ordinal)) {
                char last = key[^1];
                if (last is >= '0' and <= '6') {
                    return key[^1];
                }
            }
        }
        return null;
    }

    /// <summary>
    /// What one Esc means. A running scan is cancelled before anything else is considered.
    /// </summary>
    public static EscapeAction Escape(bool scanning, bool sheetOpen, bool hasSearch, bool mapExpanded) {
        // The checks run in priority order: scan, sheet, search, map. Each Esc undoes only the
        // first one that applies.
        if (scanning) {
            return EscapeAction.CancelScan;
        }
        if (sheetOpen) {
            return EscapeAction.CloseSheet;
        }
        if (hasSearch) {
            return EscapeAction.ClearSearch;
        }
        return mapExpanded ? EscapeAction.FoldMap : EscapeAction.None;
    }

    /// <summary>The key hints and what each one does.</summary>
    public static IReadOnlyList<(string Key, string Action)> Hints { get; } = [
        ("↑↓", "move"), ("Space", "tick"), ("M", "map"), ("Esc", "cancel"), ("Ctrl+R", "rescan"),
    ];
}
