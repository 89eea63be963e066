namespace TidyTank;

/// <summary>
/// default(SafetyTier) is Safe, the first member.
/// </summary>
public enum SafetyTier { Safe, Ask, Report, Blocked }

public enum ToggleIntent { Refused, Ticked, Unticked, NeedsCheck }

public enum EscapeAction { None, CancelScan, CloseSheet, ClearSearch, FoldMap }

public enum KeyCommand { None, Find, Rescan, Escape, MoveUp, MoveDown, Fold, Unfold, Tick, OpenClean, ToggleMap, Scope }
