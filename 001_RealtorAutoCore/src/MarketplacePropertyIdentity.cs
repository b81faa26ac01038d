/*
 * Finds the one stock draft that an incoming marketplace listing repeats. Each candidate must
 * first pass hard filters: same kind, compatible address key, region and road, and agreeing floor,
 * land area, layout, completion date and building area; a same title with a different price also
 * rejects it. Candidates that pass are accepted either by strict combinations of title, price,
 * wording, address, floor and area, or by weaker concrete evidence backed by matching photo
 * difference hashes. Find throws MarketplaceImportAmbiguousException when several candidates
 * match, or when one is similar but lacks proof. Otherwise it returns the sole match or null.
 * Fingerprints are cached by path for one scan.
 */
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace RealtorAuto.Core;

/// <summary>
/// Thrown by Find when no single inventory item can be picked; the message is fixed.
/// </summary>
public sealed class MarketplaceImportAmbiguousException() : InvalidOperationException(
    "有可能相同的庫存物件，資料不足以唯一辨識，本次略過。");

/// <summary>Deliberately conservative replica identity: ambiguity skips
/// instead of guessing a match.</summary>
internal static class MarketplacePropertyIdentity
{
    /// <summary>
    /// Normalises for comparison: NFKC, 臺 to 台, uppercase, letters and digits only, so "臺北市 中山區"
    /// becomes "台北市中山區".
    /// </summary>
    private static string Text(string value) => new(value
        .Normalize(NormalizationForm.FormKC)
        .Replace('臺', '台')
        .ToUpperInvariant()
        .Where(char.IsLetterOrDigit)
        .ToArray());

    /// <summary>
    /// Keeps only the part before the first slash, turns 地下 into B, and strips 樓, 層, 第, whitespace
    /// and a trailing F. Range marks become "-", so "第3至5層" gives "3-5" and "地下1樓" gives "B1".
    /// </summary>
    private static string Floor(string value) => Regex.Replace(
        PropertyAddress.Clean(value).Split('/', '／')[0].Replace("地下", "B"), "[樓層第\\s]|F(?=\\W|$)", "")
        .Replace("至", "-").Replace("~", "-").Replace("～", "-")
        .Replace('－', '-').Replace('–', '-').Replace('—', '-');

    public static PropertyDraft? Find(PropertyDraft incoming, IEnumerable<PropertyDraft> inventory)
    {
        PublicProperty facts = incoming.Facts;
        string? address = PropertyAddress.Key(facts);
        decimal? incomingBuilding = facts.BuildingPing ?? MarketplaceImportFacts.RegisteredBuildingArea(facts.Features);
        var confirmed = new List<PropertyDraft>();
        // Set when a candidate shares the address, title or full unit but lacks photo
        // corroboration. Any such case makes the whole scan ambiguous, even if another candidate
        // was confirmed.
        bool coveredDeactivatedDuplicate = false;
        // Compute each photo hash once per scan.
        var fingerprints = new Dictionary<string, PhotoFingerprint?>(StringComparer.OrdinalIgnoreCase);
        foreach (PropertyDraft candidate in inventory) {
            PublicProperty saved = candidate.Facts;
            if (facts.Kind != saved.Kind) continue;
            string? savedAddress = PropertyAddress.Key(saved);
            // A missing address key on either side does not reject a candidate; only two different
            // keys do.
            if (address != null && savedAddress != null && address != savedAddress) continue;
            // The regions only need one to contain the other, so "台北市中山區" and "中山區" are
            // compatible.
            if (facts.Region.Length > 0 && saved.Region.Length > 0 &&
                !Text(facts.Region).Contains(Text(saved.Region)) &&
                !Text(saved.Region).Contains(Text(facts.Region))) continue;
            // Takes the shortest run without administrative characters that ends in 大道, 路 or 街,
            // plus an optional 段. Roads are then matched by prefix, so "中山北路" and "中山北路2段" are
            // compatible.
            var saleRoad = Regex.Match(PropertyAddress.Clean(facts.Address), "[^縣市區鄉鎮里村]+?(?:大道|路|街)(?:\\d+段)?").Value;
            var savedRoad = Regex.Match(PropertyAddress.Clean(saved.Address), "[^縣市區鄉鎮里村]+?(?:大道|路|街)(?:\\d+段)?").Value;
            if (saleRoad.Length > 0 && savedRoad.Length > 0 && saleRoad != savedRoad &&
                !saleRoad.StartsWith(savedRoad, StringComparison.Ordinal) &&
                !savedRoad.StartsWith(saleRoad, StringComparison.Ordinal)) continue;
            bool sameTitle = Text(facts.Title) == Text(saved.Title);
            bool samePrice = facts.PriceYuan == saved.PriceYuan;
            // The same title at a different price counts as another item.
            if (sameTitle && !samePrice) continue;
            bool sameAddress = address != null && address == savedAddress;
            bool sameFullAddress = facts.Address.Length > 0 && saved.Address.Length > 0 &&
                PropertyAddress.AddressWithRegion(facts) == PropertyAddress.AddressWithRegion(saved);
            string saleFloor = Floor(facts.Floor), savedFloor = Floor(saved.Floor);
            // If both state a floor, they must agree. If either omits the floor,
            // title/price/address/metrics still identify the listing; otherwise a
            // slightly shortened mobile copy could duplicate the same inventory.
            if (saleFloor.Length > 0 && savedFloor.Length > 0 && saleFloor != savedFloor) continue;
            bool sameFloor = saleFloor.Length > 0 && saleFloor == savedFloor;
            // Land areas are compared only when both are present, and they must be exactly equal.
            if (facts.LandPing is not null && saved.LandPing is not null &&
                facts.LandPing != saved.LandPing) continue;
            if (facts.Layout.Length > 0 && saved.Layout.Length > 0 && Text(facts.Layout) != Text(saved.Layout)) continue;
            string? completionDate = facts.AdditionalFacts.GetValueOrDefault("建築完成日期");
            string? savedCompletionDate = saved.AdditionalFacts.GetValueOrDefault("建築完成日期");
            if (!string.IsNullOrEmpty(completionDate) && !string.IsNullOrEmpty(savedCompletionDate) &&
                completionDate != savedCompletionDate) continue;
            decimal? savedBuilding = saved.BuildingPing ?? MarketplaceImportFacts.RegisteredBuildingArea(saved.Features);
            // Contradictory floor area proves another unit; never update by address alone.
            bool contradictoryArea = incomingBuilding is > 0 && savedBuilding is > 0 && incomingBuilding != savedBuilding;
            if (contradictoryArea) continue;
            // Conversely, equal floor area is a semi-strict signal:
            // it may merge only with exact wording or a concrete corroborating
            // address/unit/floor/price identity below; never by area alone.
            bool sameArea = incomingBuilding is > 0 && incomingBuilding == savedBuilding;
            // Requires at least 24 trimmed characters in the incoming features, so short stock
            // phrases cannot make two listings look identical.
            bool sameWording = facts.Features.Trim().Length >= 24 &&
                MarketplaceListingDescription.Compact(facts.Features)
                    == MarketplaceListingDescription.Compact(saved.Features);
            if (sameTitle && samePrice && sameWording &&
                (sameArea || sameFloor || facts.Layout.Length > 0 && saved.Layout.Length > 0)) {
                confirmed.Add(candidate);
                continue;
            }
            // The unit counts as pinned down when the address key names a room or floor, the
            // floors agree, or both listings use the townhouse template.
            bool unitCorroboration = sameAddress && ((address!.Contains('室') || address.Contains('樓')) ||
                sameFloor || (facts.Template == PropertyTemplate.Townhouse &&
                    saved.Template == PropertyTemplate.Townhouse));
            if ((sameAddress && (sameTitle && (unitCorroboration || sameArea) || sameArea && sameFloor)) ||
                (sameTitle && sameFullAddress && sameArea && (samePrice || sameFloor))) {
                confirmed.Add(candidate);
                continue;
            }
            bool sameFullUnit = sameFullAddress && sameFloor && sameArea;
            bool concrete = sameAddress || sameTitle || samePrice || sameFullUnit;
            if (!concrete) continue;
            // Photos corroborate weak matches rather than defining a match alone:
            // they never replace floor-area, wording, or address/unit identity.
            int corroboration = CommonPhotos(incoming.OriginalPhotos, candidate.OriginalPhotos, fingerprints);
            // Two matched photos need a title, full address or price match. One photo needs title
            // and price plus full address or area. For example, a candidate with only the same
            // price and two matching photos is confirmed, while one with only the same title and
            // one photo marks the scan ambiguous.
            bool corroborated = corroboration >= 2 && (sameTitle || sameFullAddress || samePrice) ||
                corroboration >= 1 && sameTitle && (sameFullAddress || sameArea) && samePrice;
            if (corroborated) confirmed.Add(candidate);
            else if (sameAddress || sameTitle || sameFullUnit) coveredDeactivatedDuplicate = true;
        }
        // Throws rather than guessing between several matches.
        if (confirmed.Count > 1 || coveredDeactivatedDuplicate) throw new MarketplaceImportAmbiguousException();
        return confirmed.SingleOrDefault();
    }

    /// <summary>
    /// Returns 0, 1 or 2: the number of distinct one-to-one photo pairs found, stopping at two
    /// because no caller threshold needs more.
    /// </summary>
    private static int CommonPhotos(
        string[] first, string[] second, IDictionary<string, PhotoFingerprint?> cache)
    {
        if (first.Length == 0 || second.Length == 0) return 0;
        // A null result is cached too, so unreadable images are not decoded again in the same
        // scan.
        PhotoFingerprint? fingerprint(string path) => cache.TryGetValue(path, out var existing)
            ? existing : cache[path] = Fingerprint(path);
        var remaining = second.Select(fingerprint).OfType<PhotoFingerprint>().Distinct().ToList();
        var matchedFirst = new List<PhotoFingerprint>();
        // Greedy one-to-one: never let one dense cover photo count for two.
        foreach (PhotoFingerprint photo in first.Select(fingerprint).OfType<PhotoFingerprint>()) {
            // A photo that resembles one already matched is skipped, so near-copies in the first
            // list cannot count twice.
            if (matchedFirst.Any(photo.Similar)) continue;
            int preserved = remaining.FindIndex(photo.Similar);
            if (preserved < 0) continue;
            remaining.RemoveAt(preserved);
            matchedFirst.Add(photo);
            if (matchedFirst.Count == 2) break;
        }
        return matchedFirst.Count;
    }

    private readonly record struct PhotoFingerprint(ulong Across, ulong Down)
    {
        /// <summary>
        /// Photos are similar when the Hamming distance over all 128 bits is at most 8.
        /// </summary>
        public bool Similar(PhotoFingerprint other) =>
            BitOperations.PopCount(Across ^ other.Across) +
            BitOperations.PopCount(Down ^ other.Down) <= 8;
    }

    private static PhotoFingerprint? Fingerprint(string path)
    {
        try {
            using var codec = SKCodec.Create(path);
            // Images over 60 million pixels are refused before decoding; casting to long keeps the
            // multiplication from overflowing int.
            if (codec is null || (long)codec.Info.Width * codec.Info.Height > 60_000_000) return null;
            // Asks the codec for a size near one eighth scale, so large photos decode cheaply.
            var size = codec.GetScaledDimensions(0.125f);
            using var raw = new SKBitmap(new SKImageInfo(
                size.Width, size.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
            if (codec.GetPixels(raw.Info, raw.GetPixels()) != SKCodecResult.Success) return null;
            using var tiny = new SKBitmap(9, 9, isOpaque: false);
            using var canvas = new SKCanvas(tiny);
            canvas.DrawBitmap(raw, new SKRect(0, 0, 9, 9), new SKSamplingOptions(SKFilterMode.Linear));
            // Integer luminance with weights 0.3, 0.6 and 0.1 for red, green and blue.
            int[] luma = tiny.Pixels
                .Select(p => (3 * p.Red + 6 * p.Green + p.Blue) / 10).ToArray();
            // Low-contrast images are given no fingerprint, so flat or blank photos cannot match
            // one another.
            if (luma.Max() - luma.Min() < 45) return null;
            ulong across = 0, down = 0;
            // Each of the 64 cells in the top-left 8×8 block sets one bit in each hash: Across
            // when the cell is brighter than its right neighbour, and Down when it is brighter
            // than the cell below.
            for (int row = 0; row < 8; row++) for (int column = 0; column < 8; column++) {
                int index = row * 9 + column; ulong bit = 1UL << (row * 8 + column);
                if (luma[index] > luma[index + 1]) across |= bit;
                if (luma[index] > luma[index + 9]) down |= bit;
            }
            return new(across, down);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }
}
