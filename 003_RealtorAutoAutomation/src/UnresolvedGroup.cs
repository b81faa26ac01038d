namespace RealtorAuto.Automation;

/// <summary>
/// A group identified by its display name and URL.
/// </summary>
/// <param name="Name">The group's display name.</param>
/// <param name="Url">The group's URL.</param>
public sealed record UnresolvedGroup(string Name, string Url);
