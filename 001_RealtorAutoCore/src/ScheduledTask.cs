namespace RealtorAuto.Core;

/// <summary>
/// One scheduled action of a plan.
/// </summary>
public sealed record ScheduledTask(
    Guid Id, Guid PlanId, ActionKind Kind, string GroupId, Guid? PostId,
    string State, DateTimeOffset NotBefore, string? Error,
    Guid? IntentId, int JitterSeconds, bool ReshareAfterDelete)
{
    /// <summary>
    /// True for a DeleteListing task that reshares after the delete.
    /// </summary>
    public bool IsMarketplaceRenewal => Kind == ActionKind.DeleteListing && ReshareAfterDelete;

    /// <summary>
    /// True when this task may be retried even in state not_submitted.
    /// </summary>
    public bool CanRetryNotSubmitted { get; init; }
}
