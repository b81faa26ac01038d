/*
 * Holds values read back after a step: member email, times, field values and photo source URLs.
 */
namespace RealtorAuto.Core;

public sealed record PortalRakuyaStepReadback(
    string? ExistingId, string MemberEmail, DateTimeOffset StartedAt, DateTimeOffset CheckedAt,
    Dictionary<string, string> Values, string[] HousingSourceUrls, string[] LayoutSourceUrls);
