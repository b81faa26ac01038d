/*
 * Records for the portal account's posting inventory, parking options, uploaded photos and a
 * created listing's readback; only the photo record holds logic, turning a portal image address
 * into an asset path.
 */
namespace RealtorAuto.Core;

public sealed record PortalCreationInventory(
    PortalIdentity Identity,
    string AccountWitness,
    int Points,
    PortalCreationItem[] Items,
    DateTimeOffset CheckedAt);

public sealed record Portal591ParkingChoices(
    bool? AreaIncluded,
    bool? PriceIncluded,
    string? ParkingType = null);

public sealed record Portal591CreationPhoto(
    long FileId,
    string SourceHash,
    string ThumbnailUrl,
    string DisplayHash)
{
    public const string ThumbnailSuffix = "!198x142.water2.jpg";

    /// <summary>
    /// Yields null unless value is a default-port https address on one of two image hosts, without
    /// user info, query or fragment, whose path starts with /house/ and ends with suffix; it then
    /// strips the suffix, so "/house/x!198x142.water2.jpg" with ThumbnailSuffix gives "/house/x".
    /// </summary>
    public static string? AssetPath(string? value, string suffix)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) ||
            uri.Scheme != "https" || !uri.IsDefaultPort ||
            uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
            uri.Host is not ("img1.591.com.tw" or "img2.591.com.tw") ||
            !uri.AbsolutePath.StartsWith("/house/", StringComparison.Ordinal) ||
            !uri.AbsolutePath.EndsWith(suffix, StringComparison.Ordinal)) return null;
        return uri.AbsolutePath[..^suffix.Length];
    }
}

public sealed record PortalCreationReadback(
    string Id,
    string Title,
    long PriceYuan,
    string Address,
    string Description,
    PhotoFile[] Photos,
    decimal? BuildingPing = null,
    bool? BuyerPaysFee = null,
    int? LayoutPhotoCount = null,
    Portal591ParkingChoices? Parking = null,
    string[]? DisplayPhotoUrls = null,
    string? Direction591 = null);
