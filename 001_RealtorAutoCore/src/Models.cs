/*
 * Immutable records: a cover layout pairs a photo hash with one of three style strings, a
 * suggestion returns a style and remaining count, and sharing wraps public facts and base64
 * photos, answering with a code and expiry.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RealtorAuto.Core;

public sealed record CoverLayout(string PhotoSha256, string Style)
{
    public const string PhotoFirst = "photo";
    public const string FullPhoto = "full";
    public const string Header = "header";

    /// <summary>
    /// Uses ordinal, case-sensitive equality against the three constants, so "Photo" or " photo"
    /// returns false.
    /// </summary>
    public static bool IsStyle(string style) =>
        style == PhotoFirst || style == FullPhoto || style == Header;
}

public sealed record AiCoverLayoutRequest(
    string Ticket,
    string ImageBase64,
    string RequestId);

public sealed record AiCoverLayoutResult(
    string InputHash,
    string Style,
    int Remaining);

public sealed record CleanPhoto(string FileName, string Base64);

public sealed record CleanSharePackage(PublicProperty Facts, CleanPhoto[] Photos);

/// <summary>
/// SingleUse defaults to true when a caller omits it, and RecipientPeerCode may be null.
/// </summary>
public sealed record ShareCreateRequest(
    string Ticket,
    Guid VersionId,
    CleanSharePackage Package,
    string? RecipientPeerCode,
    bool SingleUse = true);
public sealed record ShareReceipt(string Code, DateTimeOffset ExpiresAt);

public sealed record SharePreview(
    string Code,
    PublicProperty Facts,
    string[] PhotoBase64,
    DateTimeOffset ExpiresAt);

public sealed record ShareAcceptRequest(string Ticket);
