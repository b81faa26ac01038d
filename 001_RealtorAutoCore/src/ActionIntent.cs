/*
 * Holds one planned marketplace action for a property and account, plus its submission outcome.
 * The receipt checks are computed from Kind, SubmittedAt, State and the evidence fields, and never
 * from stored flags.
 */
namespace RealtorAuto.Core;

/// <summary>The intent lifecycle — the deterministic retry/dedup key.</summary>
public sealed record ActionIntent(
    Guid Id,
    Guid PropertyId,
    string AccountId,
    ActionKind Kind,
    string? GroupId,         // null for listing-level actions
    Guid SnapshotId,
    Guid PlanId,
    IntentState State = IntentState.Pending,
    DateTimeOffset CreatedAt = default,
    DateTimeOffset? SubmittedAt = null,
    string? EvidenceUrl = null,
    string? ExternalId = null,   // e.g., marketplace listing id once live
    string? Error = null)
{
    /// <summary>
    /// Whether the item is waiting for its concrete marketplace receipt before
    /// any unrelated follow-up mutation is invoked.
    /// </summary>
    public bool AwaitingListingReceipt =>
        Kind == ActionKind.Publish &&
        SubmittedAt.HasValue &&
        (State == IntentState.Unknown ||
         (State == IntentState.Failed && EvidenceUrl is null && ExternalId is null));

    /// <summary>
    /// Whether a submitted listing deletion is still waiting for its
    /// marketplace receipt.
    /// </summary>
    public bool AwaitingDeletionReceipt =>
        Kind == ActionKind.DeleteListing &&
        SubmittedAt.HasValue &&
        State == IntentState.Unknown;

    /// <summary>
    /// True for a submitted listing creation that is Unknown, or Failed with no evidence URL and no
    /// external id, and for a submitted deletion that is Unknown. A Failed creation that has an
    /// ExternalId returns false.
    /// </summary>
    public bool AwaitingMarketplaceReceipt =>
        AwaitingListingReceipt || AwaitingDeletionReceipt;
}
