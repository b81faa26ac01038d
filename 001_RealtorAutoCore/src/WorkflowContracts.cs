/*
 * Records pair one listing save, keyed by plan, content hash and save step, with its expected
 * values and photo sources, and collect repeated readback passes as proof for that save.
 */
namespace RealtorAuto.Core;

public sealed record PortalRakuyaPersistenceTarget(
    Guid PlanId,
    string ContentHash,
    Guid SaveStepId,
    string ExistingId,
    string MemberEmail,
    DateTimeOffset SaveAttemptAt,
    Dictionary<string, string> ExpectedValues,
    string[] HousingSources,
    string[] LayoutSources);

/// <summary>
/// Each pass brackets its editor and photo reads between inventory JSON taken before and after.
/// </summary>
public sealed record PortalRakuyaPersistencePass(
    Guid ReadId,
    DateTimeOffset StartedAt,
    DateTimeOffset CheckedAt,
    string BeforeInventoryJson,
    PortalRakuyaStepReadback Editor,
    PortalRakuyaReviewPhoto[] HousingPhotos,
    PortalRakuyaReviewPhoto[] LayoutPhotos,
    string AfterInventoryJson);

/// <summary>
/// Holds the same three keys as the target record, so the two records match on them.
/// </summary>
public sealed record PortalRakuyaPersistenceProof(
    Guid PlanId,
    string ContentHash,
    Guid SaveStepId,
    PortalRakuyaPersistencePass[] Reads);
