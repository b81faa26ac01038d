/*
 * Keeps the photos read during a Rakuya listing review as frozen, content-addressed copies in the
 * workspace's media folder, so the review can later prove that the same bytes are still there.
 * ReadPhotoAsync downloads one portal photo without redirects or cookies, up to 20 MiB.
 */
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

public sealed class PortalRakuyaReviewPreparation(LocalStore store)
{
    /// <summary>Stores the bytes through PublicationService.FreezePhoto, which accepts only JPEG or PNG.</summary>
    public PhotoFile Freeze(byte[] bytes) => new PublicationService(store).FreezePhoto(bytes);

    /// <summary>Returns null for a non-2xx answer or a body over 20 MiB.</summary>
    public static async Task<byte[]?> ReadPhotoAsync(Uri uri, CancellationToken ct)
    {
        using var response = await PortalCreationBrowser.Photos.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 20L * 1024 * 1024) return null;
        var bytes = await response.Content.ReadAsByteArrayAsync(ct);
        return bytes.Length <= 20L * 1024 * 1024 ? bytes : null;
    }
}
