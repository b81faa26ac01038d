/*
 * Immutable record of one lookup's result, with value equality over all nine positional members.
 */

namespace RealtorAuto.Core;

public sealed record PortalCreationLookup(
    DateTimeOffset CheckedAt,
    int Total,
    int Added,
    int OriginalDifferences,
    int AreaChanges,
    bool PointsChanged,
    int Matches,
    string? CandidateId,
    PortalCreationArea? CandidateArea);
