/*
 * Keeps the photos read during a Rakuya listing review as frozen, content-addressed copies in the
 * workspace's media folder, so the review can later prove that the same bytes are still there.
 * ReadPhotoAsync downloads one portal photo without redirects or cookies, up to 20 MiB. CaptureAsync
 * reads a closed listing again and freezes it as the review a Rakuya draft plan is prepared from.
 */
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

public sealed class PortalRakuyaReviewPreparation(LocalStore store)
{
    /// <summary>Stores the bytes through PublicationService.FreezePhoto, which accepts only JPEG or PNG.</summary>
    public PhotoFile Freeze(byte[] bytes) => new PublicationService(store).FreezePhoto(bytes);

    /// <summary>
    /// Reads the closed listing <paramref name="source"/>, as the inventory listed it, again through
    /// the account's session (inventory, editor twice, inventory again; a changed listing stops it), builds the fields to fill from the
    /// property and brand, and freezes every original housing and layout photo. With the original
    /// preserved, the expected values are the original ones and no row is marked changed; otherwise
    /// the built fields must be ready. The layout choice itself is applied by PortalDrafts.Prepare.
    /// </summary>
    public async Task<PortalRakuyaFrozenReview> CaptureAsync(PublicProperty facts, PortalRakuyaInventoryItem? source, PortalRakuyaAccount account,
        int? layoutPhotoIndex, DateTimeOffset now, Action<string> progress, CancellationToken ct, bool preserveOriginal = false)
    {
        if (source is null) throw new NeedsUserException("請先讀取要回填的樂屋原關閉物件。");
        var reader = await PortalRakuyaSession.OpenAsync(store, account.Alias, ct);
        var original = await PortalRakuyaOriginalRead.ReadAsync(reader, account.Email, source, progress, ct);
        var fields = PortalRakuyaFields.Build(facts, store.GetBrand(), account.Email, original.Editor);
        if (!preserveOriginal && !fields.Ready) throw new NeedsUserException(string.Join("\n", fields.Issues));
        progress("正在固定樂屋原照片…");
        async Task<PortalRakuyaReviewPhoto[]> Photos(IEnumerable<string> urls)
        {
            var photos = new List<PortalRakuyaReviewPhoto>();
            foreach (var url in urls)
            {
                var bytes = await ReadPhotoAsync(PortalRakuyaFrozenReview.PhotoUri(url), ct)
                    ?? throw new NeedsUserException("樂屋原照片無法完整下載，這次不建立預覽。");
                photos.Add(new(url, Freeze(bytes)));
            }
            return [.. photos];
        }
        var expected = preserveOriginal ? new Dictionary<string, string>(original.Editor.Values) : fields.Values;
        var rows = fields.Rows.Select(row => preserveOriginal
            ? new PortalRakuyaReviewField(row.Key, row.Label, row.Original, row.Original, row.Note, false)
            : new PortalRakuyaReviewField(row.Key, row.Label, row.Original, row.Proposed, row.Note, row.Changed)).ToArray();
        return new PortalRakuyaFrozenReview(source.Id, account.Email, original.CheckedAt, DataJson.Serialize(original.After),
            new Dictionary<string, string>(original.Editor.Values), expected, rows,
            await Photos(original.Editor.PhotoUrls), await Photos(original.Editor.LayoutPhotoUrls),
            [.. fields.Notes, .. preserveOriginal ? fields.Issues : []], preserveOriginal);
    }

    /// <summary>Returns null for a non-2xx answer or a body over 20 MiB.</summary>
    public static async Task<byte[]?> ReadPhotoAsync(Uri uri, CancellationToken ct)
    {
        using var response = await PortalCreationBrowser.Photos.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 20L * 1024 * 1024) return null;
        var bytes = await response.Content.ReadAsByteArrayAsync(ct);
        return bytes.Length <= 20L * 1024 * 1024 ? bytes : null;
    }
}
