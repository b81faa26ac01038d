namespace RealtorAuto.Core;

/// <summary>The per-group state — duplicate-post prevention and scheduled removal.</summary>
public sealed record GroupPost(
    Guid Id,
    Guid PropertyId,
    Guid SnapshotId,
    string AccountId,
    string GroupId,
    string? ListingId,        // marketplace listing id once known
    string? ListingUrl,
    string? PostUrl,
    PostState State = PostState.Pending,
    DateTimeOffset? PublishedVerifiedAt = null,
    DateTimeOffset? ExpireAt = null,
    DateTimeOffset? LastCheckedAt = null);
/// <summary>Client updates and inquiries.</summary>
public sealed record ClientLog(
    Guid Id,
    Guid PropertyId,
    DateTimeOffset At,
    string? Source,
    string? Status,
    string? PublicFeedback,
    string? NextStep,
    string? PrivateNotes);
