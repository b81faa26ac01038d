namespace RealtorAuto.Core;

/// <summary>Ticket-authenticated request for one portrait call.</summary>
public sealed record PortraitRequest(string Ticket, string ImageBase64, string RequestId);

/// <summary>Returned PNG plus the remaining portrait quota.</summary>
public sealed record PortraitResult(string PngBase64, int PointsRemaining);

/// <summary>Aggregate AI limits and usage counts.</summary>
public sealed record AiUsage(
    int CopyLimit,
    int CopyUsed,
    int PortraitLimit,
    int PortraitUsed,
    DateTimeOffset ResetsAt,
    bool TemporarilyLimited);

/// <summary>Portrait-only allowance without any copy-generation field.</summary>
public sealed record AiPhotoUsage(
    int Limit,
    int Used,
    DateTimeOffset ResetsAt,
    bool TemporarilyLimited);
