namespace RealtorAuto.Automation;

/// <summary>Member facts read from 591's own pages, used to compare before and after reading the listings.</summary>
public sealed record Portal591MemberSnapshot(string BrokerId, int Points, int OpenCount, int ClosedCount);
