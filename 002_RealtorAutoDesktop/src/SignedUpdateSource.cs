/*
 * Acts as the Velopack update source and accepts a release feed only after its RSA signature
 * checks out. GetReleaseFeed downloads the feed and its signature, verifies them with the PEM
 * public key, checks every asset and keeps the result in verified. DownloadReleaseEntry accepts
 * only entries found in that stored feed, so it must follow a successful GetReleaseFeed. Package
 * downloads are capped at the signed size as they stream, hashed after writing, and deleted on any
 * failure.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Velopack;
using Velopack.Sources;

namespace RealtorAuto.Desktop;

/// <summary>讀取與 release 靜態頁同一組公開金鑰驗證過的簽章更新清單。</summary>
public sealed class SignedUpdateSource : IUpdateSource
{
    private string publicKey;
    private readonly HttpClient http;
    private readonly Uri root;
    private VelopackAssetFeed? verified;
    public SignedUpdateSource(string url, string publicKey)
    {
        this.publicKey = publicKey;
        // The 4 MiB cap bounds the buffered reads of the feed and its signature.
        http = new HttpClient { Timeout = TimeSpan.FromMinutes(5), MaxResponseContentBufferSize = 4 * 1024 * 1024 };
        // The trailing slash makes relative names resolve inside the last path segment instead of
        // replacing it.
        root = new Uri(url.TrimEnd('/') + "/");
    }
    public async Task<VelopackAssetFeed> GetReleaseFeed(Velopack.Logging.IVelopackLogger logger, string? appId, string? channel, Guid? stagingId, VelopackAsset? latestLocalRelease)
    {
        // Only HTTPS without user info is accepted, with no channel or the "win" channel.
        if (root.Scheme != "https" || root.UserInfo.Length > 0 || (channel is not null and not "win"))
            throw new InvalidOperationException("更新來源必須使用 HTTPS 正式通道。");
        var data = await http.GetByteArrayAsync(new Uri(root, "releases.win.json"));
        var sig = await http.GetByteArrayAsync(new Uri(root, "releases.win.json.sig"));
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKey.AsSpan());
        // The signature covers the raw bytes, so the JSON is parsed only after it verifies.
        if (!rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new CryptographicException("更新清單簽章無效，未下載更新。");
        var text = Encoding.UTF8.GetString(data);
        verified = VelopackAssetFeed.FromJson(text);
        // Each asset must be a bare file name with a 64-character SHA-256 hex string and a size
        // between 1 byte and 1 GiB.
        foreach (var asset in verified.Assets)
            if (Path.GetFileName(asset.FileName) != asset.FileName || asset.FileName.Contains('\\') ||
                asset.FileName.Contains('/') || asset.SHA256?.Length != 64 || asset.Size <= 0 ||
                asset.Size > 1024L * 1024L * 1024L)
                throw new InvalidDataException("簽章更新清單包含無效檔案。");
        return verified;
    }
    public async Task DownloadReleaseEntry(Velopack.Logging.IVelopackLogger logger, VelopackAsset releaseEntry, string localFile, Action<int>? progress, CancellationToken cancelToken)
    {
        // Name, hash and size must all match a verified asset. If more than one asset matches,
        // SingleOrDefault throws.
        var expected = verified?.Assets.SingleOrDefault(a => a.FileName == releaseEntry.FileName &&
            a.SHA256 == releaseEntry.SHA256 && a.Size == releaseEntry.Size) ??
            throw new CryptographicException("更新檔不在已驗證的簽章清單中。");
        using var response = await http.GetAsync(new Uri(root, expected.FileName), HttpCompletionOption.ResponseHeadersRead, cancelToken);
        response.EnsureSuccessStatusCode();
        // Any failure from here, including cancellation or a hash mismatch, deletes the partial
        // file before rethrowing.
        try
        {
            await using var input = await response.Content.ReadAsStreamAsync(cancelToken);
            await using (var output = new FileStream(localFile, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[1024 * 80]; long total = 0;
                for (int count; (count = await input.ReadAsync(buffer, cancelToken)) > 0;)
                {
                    // Stops as soon as the stream exceeds the signed size instead of writing past
                    // it.
                    total += count; if (total > expected.Size) throw new InvalidDataException("更新檔大小超出簽章清單。");
                    await output.WriteAsync(buffer.AsMemory(0, count), cancelToken);
                    // Integer percentage: 40 MiB of 80 MiB gives 50.
                    progress?.Invoke((int)(total * 100 / expected.Size));
                }
                if (total != expected.Size) throw new InvalidDataException("更新檔下載不完整。");
            }
            // Reopens the file after the writer is disposed, so the hash covers exactly what was
            // flushed to disk.
            await using var check = File.OpenRead(localFile);
            // ToHexString returns uppercase, so the comparison ignores case.
            if (!Convert.ToHexString(await SHA256.HashDataAsync(check, cancelToken)).Equals(expected.SHA256, StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException("更新包 SHA-256 與簽章不符。");
        }
        catch { if (File.Exists(localFile)) File.Delete(localFile); throw; }
    }
}
