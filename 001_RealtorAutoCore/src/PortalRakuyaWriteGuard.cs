/*
 * Immutable records holding hashes and timestamps of save-input evidence, and a resolution linking
 * that evidence to a plan.
 */
namespace RealtorAuto.Core;

public sealed record PortalSaveInputEvidence(
    string OriginalReceiptSha256,
    string ProofSha256,
    string SourceHash,
    string ContentHash,
    DateTimeOffset SubmittedAt,
    DateTimeOffset? ContinuedAt,
    DateTimeOffset ReviewedAt);

public sealed record PortalSaveInputResolution(
    Guid Id,
    Guid PlanId,
    PortalSaveInputEvidence Evidence);
