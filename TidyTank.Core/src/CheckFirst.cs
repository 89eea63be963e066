namespace TidyTank;

/// <summary>
/// The wording of the consent step an Ask row needs before it can be ticked: what the row holds,
/// what happens when it goes and how it comes back. In a dry run it says that nothing is deleted.
/// </summary>
public sealed record CheckFirst(string Title, string Body, string Name, IReadOnlyList<string> Lines, string Why, string Clean, string Keep)
{
    public static CheckFirst For(TankRow row, bool dryRun)
    {
        var body = dryRun
            ? $"{Tooltips.Badge(row)} This is a dry run: nothing will be deleted, whatever you tick."
            : $"{Tooltips.Badge(row)} {row.WhatHappens}".TrimEnd();
        // What goes: each member with its size, or else the row's own path and size.
        IReadOnlyList<string> lines = row.Members.Count > 0
            ? row.Members.Select(member => $"{FinderSize.Format(member.Bytes),10}  {(member.Path.Length > 0 ? member.Path : member.Name)}").ToList()
            : [$"{FinderSize.Format(row.Realistic),10}  {row.Path}"];
        var why = string.Join(" ", new[] { row.What, row.HowBack.Length > 0 ? "It comes back: " + row.HowBack : "" }.Where(text => text.Length > 0));
        return new CheckFirst(
            Title: "Look before ticking",
            Body: body,
            Name: row.DisplayLabel,
            Lines: lines,
            Why: why,
            Clean: dryRun ? "Tick it for the dry run" : "Tick it for cleaning",
            Keep: "Keep it");
    }
}
