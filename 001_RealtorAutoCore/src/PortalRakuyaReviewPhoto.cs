namespace RealtorAuto.Core;

public sealed record PortalRakuyaReviewPhoto(
    string SourceUrl,
    PhotoFile File);
