namespace TidyTank;

/// <summary>One path inside a grouped tank row.</summary>
public sealed record TankMember(string Name, string Path, long Bytes);
