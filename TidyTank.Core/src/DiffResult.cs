namespace TidyTank;

/// <summary>What it took to turn one list into another.</summary>
/// <param name="Updated">Items that survived, with their values refreshed.</param>
/// <param name="Moved">Items that survived but changed place.</param>
/// <param name="Inserted">Items added from the new list.</param>
/// <param name="Removed">Items dropped.</param>
/// <param name="Replaced">
/// True when the whole list was replaced in one notification, because the
/// change was bigger than <see cref="ListDiff.MaxOps"/> or the new list named
/// one key twice. In that case <see cref="Updated"/> is zero.
/// </param>
public readonly record struct DiffResult(int Updated, int Moved, int Inserted, int Removed, bool Replaced);
