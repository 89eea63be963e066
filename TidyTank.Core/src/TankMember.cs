namespace TidyTank;

/// <summary>
/// One concrete file inside a merged row's expanded detail.
/// </summary>
public sealed record TankMember(string Name, string Path, long Bytes);
