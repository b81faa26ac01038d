/*
 * Holds the exception for a deferred join, whose message shows the resume time in Taiwan's zone,
 * and one account's membership record for a group.
 */
namespace RealtorAuto.Core;

public sealed class JoinDeferredException(DateTimeOffset next)
    : InvalidOperationException($"入會排程最早於 {TimeZoneInfo.ConvertTime(next, TaiwanClock.Zone):MM/dd HH:mm:ss} 接續。");

public sealed record GroupMembership(
    string AccountId,
    string GroupId,
    MembershipState State,
    DateTimeOffset UpdatedAt,
    Guid? AttemptId,
    string Note,
    bool RequiresReconciliation = false);
