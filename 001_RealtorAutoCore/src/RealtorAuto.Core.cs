/*
 * Imports shared listing drafts into a local store, writes their photos to a new per-import folder
 * and can merge only the price or only the content into a matching existing listing. It also
 * builds outgoing share packages by dropping private-named extra fields and re-encoding the chosen
 * source photos as JPEG under size caps. For social posting, it keeps a per-server, per-member
 * folder of drafts, daily-rotation entries and rotation settings, each written to a temporary file
 * that is then moved into place. A repeated receipt key returns the stored import before any
 * validation runs.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace RealtorAuto.Core;

/// 載入分享草稿。
public static class ShareImportService
{
    /// 合併只允許定位字面完全相同的同一物件。
    public static bool CanMerge(PublicProperty incoming, PublicProperty current)
    {
        // A kind mismatch or a land template on either side always refuses a merge, whatever the
        // source or address.
        if (incoming.Kind != current.Kind || incoming.Template == PropertyTemplate.Land ||
            current.Template == PropertyTemplate.Land)
        {
            return false;
        }
        return Uri.TryCreate(incoming.SourceUrl, UriKind.Absolute, out var a) &&
               Uri.TryCreate(current.SourceUrl, UriKind.Absolute, out var b)
            ? Uri.Compare(a, b, UriComponents.HttpRequestUrl, UriFormat.SafeUnescaped,
                StringComparison.OrdinalIgnoreCase) == 0
            : !string.IsNullOrWhiteSpace(incoming.Address) && incoming.Address == current.Address &&
              incoming.Title == current.Title;
    }

    public static Guid Import(LocalStore store, string receiptKey, SharePreview preview,
        string selection, PropertyDraft? current)
    {
        // The stored id comes back even if this call asks for a different selection or sends
        // different photos.
        if (store.FindShareImport(receiptKey) is { } existing) return existing;
        preview.Facts.RequireSupportedProperty();
        if (selection is not ("All" or "Price" or "Content"))
        {
            throw new ArgumentException("請選擇接收方式。");
        }
        // "All" needs no current draft, but "Price" and "Content" need one that passes CanMerge.
        // This is also what makes the null-forgiving uses of current below hold.
        if (selection != "All" && (current is null || !CanMerge(preview.Facts, current.Facts)))
        {
            throw new InvalidOperationException("只可對同來源、相同售租類型的物件採納價格或內容。");
        }
        if (selection == "Price")
        {
            // A price merge keeps every other field of the current draft and takes no photos, so
            // no folder is created.
            var priced = current! with
            {
                Facts = current.Facts with
                {
                    SalePriceWan = preview.Facts.SalePriceWan,
                    MonthlyRent = preview.Facts.MonthlyRent
                }
            };
            return store.SaveShareImport(receiptKey, priced);
        }
        var count = preview.PhotoBase64.Length;
        // An empty photo array is rejected here, along with any array of more than 30 photos.
        if (count is < 1 or > 30) throw new InvalidDataException("分享照片必須為 1–30 張。");
        var folder = Path.Combine(store.Workspace, "received", Guid.NewGuid().ToString());
        Directory.CreateDirectory(folder);
        var files = new List<string>();
        long total = 0;
        try
        {
            foreach (var encoded in preview.PhotoBase64)
            {
                // This checks the encoded text before decoding it. A 20 MiB photo becomes about
                // 26.7 MiB of base64 (4/3 growth), so any photo within the decoded limit passes
                // this cheaper check.
                if (encoded.Length > 28 * 1024 * 1024) throw new InvalidDataException("單張照片超過 20 MB。");
                var data = Convert.FromBase64String(encoded);
                total += data.Length;
                // The 24-byte minimum also keeps the header reads below inside the array. The 50
                // MiB total counts all photos decoded so far.
                if (data.Length is < 24 or > 20 * 1024 * 1024 || total > 50L * 1024 * 1024)
                {
                    throw new InvalidDataException("分享照片超過大小上限。");
                }
                // The header test picks the file extension, and a buffer that fails both header
                // checks is rejected.
                var png = data.AsSpan().StartsWith(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
                if (!png && (data[0] != 255 || data[1] != 216 || data[2] != 255))
                {
                    throw new InvalidDataException("分享照片只接受 PNG／JPEG。");
                }
                var path = Path.Combine(folder, files.Count + (png ? ".png" : ".jpg"));
                File.WriteAllBytes(path, data);
                // The file is decoded before its path is recorded, so a decode that throws falls
                // into the cleanup below.
                using var decoded = MarketingMedia.ReadPhoto(path);
                files.Add(path);
            }
            // "Content" takes everything from the preview except the current prices, while "All"
            // takes the preview as is.
            PublicProperty facts = selection switch
            {
                "Content" => preview.Facts with
                {
                    SalePriceWan = current!.Facts.SalePriceWan,
                    MonthlyRent = current.Facts.MonthlyRent
                },
                _ => preview.Facts
            };
            // Unlike a price merge, this builds a new draft holding only facts and the received
            // photos.
            var draft = new PropertyDraft { Facts = facts, OriginalPhotos = files.ToArray() };
            return store.SaveShareImport(receiptKey, draft);
        }
        catch
        {
            // This also runs when saving the import fails. Files are removed first because the
            // folder is deleted non-recursively.
            foreach (var file in Directory.EnumerateFiles(folder)) File.Delete(file);
            Directory.Delete(folder);
            throw;
        }
    }
}

/// 分享檔只允許公開屋況與來源原圖。
public static class SharePackageBuilder
{
    /// 預設先排除底價與屋主／排程／備註等私密欄位；使用者仍需明確選照片。
    public static bool IsPrivateField(string name) => Regex.IsMatch(name,
        "底價|屋主|私密|私人|帶看|備註|排程|密碼|Cookie", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static CleanSharePackage Create(PropertyVersion version, IEnumerable<PhotoFile> selected)
    {
        version.Facts.RequireSupportedProperty();
        var pictures = selected.ToArray();
        if (pictures.Length is < 1 or > 30) throw new ArgumentException("請選擇 1–30 張來源原圖。");
        // Only extra fact keys matching the private-name pattern are dropped, and the version
        // itself is left unchanged.
        var facts = version.Facts with
        {
            AdditionalFacts = version.Facts.AdditionalFacts
                .Where(p => !IsPrivateField(p.Key))
                .ToDictionary(p => p.Key, p => p.Value)
        };
        facts.Validate(allowMissingRegion: false);
        var photos = new List<CleanPhoto>();
        long total = 0;
        foreach (var photo in pictures)
        {
            // Each selected photo must belong to this version's original photos.
            if (!version.OriginalPhotos.Contains(photo)) throw new InvalidDataException("分享照片必須來自選定的固定版本。");
            PublicationService.VerifyPhoto(photo);
            using var decoded = MarketingMedia.ReadPhoto(photo.Path);
            using var image = SKImage.FromBitmap(decoded);
            // The size caps below apply to the re-encoded JPEG output, not to the source file
            // size.
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, 95);
            var bytes = data.ToArray();
            total += bytes.Length;
            if (bytes.Length > 20 * 1024 * 1024 || total > 50L * 1024 * 1024)
            {
                throw new InvalidDataException("分享原圖單張最多 20 MB、合計最多 50 MB。");
            }
            photos.Add(new CleanPhoto("original.jpg", Convert.ToBase64String(bytes)));
        }
        return new CleanSharePackage(facts, photos.ToArray());
    }
}

/// <summary>
/// RotationSnapshotId is left out of the JSON when it is null, and StreetOnly when it is false.
/// </summary>
public sealed record SocialLocalDraft(Guid RequestId, SocialPlatform Platform, Guid PropertyId, string Title,
    long PriceYuan, string Caption, string Disclosure, PhotoFile[] Photos, string Username, string ProfileUrl,
    DateTimeOffset CreatedAt, SocialJobInfo? Job = null, bool Cancelled = false, bool DailyRotation = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? RotationSnapshotId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool StreetOnly = false)
{
    /// <summary>
    /// The request does not carry Username, ProfileUrl or RotationSnapshotId.
    /// </summary>
    public SocialPrepareRequest Upload(string ticket) => new(ticket, RequestId, Platform, PropertyId, Title,
        PriceYuan, Caption, Disclosure, Photos.Select(SocialMedia.Upload).ToArray(), CreatedAt, DailyRotation,
        StreetOnly);

    public void Match(SocialJobInfo job)
    {
        // This rebuilds the request with an empty ticket, empty photo payloads and both flags
        // false, only to recompute the content hash. DailyRotation is therefore checked directly
        // in the comparison below.
        var upload = new SocialPrepareRequest("", RequestId, Platform, PropertyId, Title, PriceYuan, Caption,
            Disclosure, Photos.Select(p => new SocialUploadPhoto(p.Sha256, "")).ToArray(), CreatedAt, false, false);
        // The method returns nothing on a match and throws on any difference. Photo hashes are
        // compared in order after upper-casing the local ones.
        if (job.RequestId != RequestId || job.Platform != Platform || job.PropertyId != PropertyId ||
            job.Title != Title || job.PriceYuan != PriceYuan || job.Caption != Caption || job.Disclosure != Disclosure ||
            job.Username != Username || job.ProfileUrl != ProfileUrl || job.DailyRotation != DailyRotation ||
            !SocialContent.MatchesHash(upload, job.ContentHash) ||
            !job.PhotoHashes.SequenceEqual(Photos.Select(p => p.Sha256.ToUpperInvariant())))
            throw new InvalidDataException("服務回傳的內容與實際預覽不同，沒有確認發布；請查看這次紀錄。");
    }
}

/// 只保存非機密的草稿與請求編號；精確照片檔、送出結果與恢復狀態同時落地。
public sealed class SocialLocalJournal
{
    private readonly string directory;

    public string MemberKey { get; }

    public SocialLocalJournal(string workspace, string server, string memberId)
    {
        MemberKey = DataJson.Hash(new { Server = new Uri(server).AbsoluteUri, Member = memberId });
        directory = Path.Combine(Path.GetFullPath(workspace), "social-publishing", MemberKey);
    }

    public void Save(SocialLocalDraft draft)
    {
        if (draft.RequestId == Guid.Empty) throw new ArgumentException("發布紀錄編號無效。");
        Directory.CreateDirectory(directory);
        // The "N" format gives 32 hex digits without hyphens, so each request id maps to exactly
        // one file.
        var path = Path.Combine(directory, draft.RequestId.ToString("N") + ".json");
        // 以暫存檔加搬移取代直接覆寫。
        var temporary = path + ".tmp";
        // A failed write leaves only the temporary file, which the "*.json" filter in All ignores.
        File.WriteAllText(temporary, DataJson.Serialize(draft));
        File.Move(temporary, path, overwrite: true);
    }

    public SocialLocalDraft[] All()
    {
        if (!Directory.Exists(directory)) return Array.Empty<SocialLocalDraft>();
        // Only top-level files are read, so rotation and settings subfolders are never mixed into
        // the drafts. Results are sorted newest first.
        return Directory.EnumerateFiles(directory, "*.json")
            .Select(p => DataJson.Deserialize<SocialLocalDraft>(File.ReadAllText(p)))
            .OrderByDescending(d => d.CreatedAt).ToArray();
    }

    /// <summary>
    /// A draft whose job is Submitted or Unknown blocks at any age. Otherwise a draft blocks only
    /// for 30 minutes unless its job is Verified, Rejected or ErrorPage. For example, a draft with
    /// no job created at 10:00 still blocks at 10:20 but not at 10:31.
    /// </summary>
    public bool Pending(SocialPlatform platform, Guid propertyId, string username, DateTimeOffset now) =>
        All().Any(d => d.Platform == platform && d.PropertyId == propertyId && d.Username == username &&
            !d.Cancelled && (d.Job?.State is SocialJobState.Submitted or SocialJobState.Unknown ||
                (d.CreatedAt.AddMinutes(30) > now && d.Job?.State is not (SocialJobState.Verified or SocialJobState.Failed
                    or SocialJobState.Cancelled))));

    /// 獨立於發布紀錄。
    public SocialRotationEntry[] RotationEntries()
    {
        var folder = Path.Combine(directory, "daily-rotation");
        return Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*.json")
                .Select(path => DataJson.Deserialize<SocialRotationEntry>(File.ReadAllText(path))).ToArray()
            : Array.Empty<SocialRotationEntry>();
    }

    /// <summary>
    /// There is one file per platform and property, so saving again replaces the earlier entry.
    /// </summary>
    private string RotationPath(SocialPlatform platform, Guid propertyId) =>
        Path.Combine(directory, "daily-rotation", $"{platform}-{propertyId:N}.json");

    public void SaveRotation(SocialRotationEntry entry)
    {
        var path = RotationPath(entry.Content.Platform, entry.Content.PropertyId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, DataJson.Serialize(entry));
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// If the entry file is absent, this does nothing.
    /// </summary>
    public void RemoveRotation(SocialPlatform platform, Guid propertyId)
    {
        var path = RotationPath(platform, propertyId);
        if (File.Exists(path)) File.Delete(path);
    }

    public SocialRotationSettings ReadRotationSettings()
    {
        var path = Path.Combine(directory, "settings", "daily-rotation.json");
        return File.Exists(path)
            ? DataJson.Deserialize<SocialRotationSettings>(File.ReadAllText(path))
            : new SocialRotationSettings(false, false, null);
    }

    public void SaveRotationSettings(SocialRotationSettings settings)
    {
        var folder = Path.Combine(directory, "settings");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "daily-rotation.json");
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, DataJson.Serialize(settings));
        File.Move(temporary, path, overwrite: true);
    }
}
