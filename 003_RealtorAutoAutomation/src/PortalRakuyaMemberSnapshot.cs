/*
 * Holds a member snapshot of the account's email and point count.
 */
namespace RealtorAuto.Automation;

public sealed record PortalRakuyaMemberSnapshot(string Email, int Points);
