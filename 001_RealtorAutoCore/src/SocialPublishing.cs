/*
 * Immutable records passed around the publishing code: account profiles and posts, connection
 * state and requests, and photo payloads in the form SocialMedia.Upload produces.
 */
namespace RealtorAuto.Core;

public sealed record SocialProfile(string UserId, string Username, string ProfileUrl);
public sealed record SocialPost(string Id, string Url, string Text, string OwnerId, string Username, DateTimeOffset PlatformAt, int PhotoCount);
public sealed record SocialConnectionStatus(SocialPlatform Platform, bool Configured, string Username, string ProfileUrl, DateTimeOffset? ExpiresAt, bool NeedsReconnect, string Message);
public sealed record SocialConnectRequest(SocialPlatform Platform, string ExpectedUsername, bool RequestDeletion = false);
/// <summary>
/// Decode compares Sha256 case-insensitively.
/// </summary>
public sealed record SocialUploadPhoto(string Sha256, string JpegBase64);
/// <summary>
/// What the cloud takes to prepare a post: the local draft with its upload ticket and photo payloads.
/// </summary>
public sealed record SocialPrepareRequest(string Ticket, Guid RequestId, SocialPlatform Platform, Guid PropertyId,
    string Title, long PriceYuan, string Caption, string Disclosure, SocialUploadPhoto[] Photos,
    DateTimeOffset? PreviewedAt, bool DailyRotation = false, bool StreetOnly = false);
