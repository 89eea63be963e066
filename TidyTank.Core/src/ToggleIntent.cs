/*
 * Outcome values for a toggle request and for an Escape press.
 */
namespace TidyTank;

public enum ToggleIntent { Refused, Ticked, Unticked, NeedsCheck }

public enum EscapeAction { None, CancelScan, CloseSheet, ClearSearch, FoldMap }
