/*
 * Turns a stored property and its original photos into a publication snapshot, then moves a
 * posting plan through create, confirm and start. Prepare copies each photo into a media folder
 * named by content hash through FreezePhoto. It adds a PropertyVersion only when the
 * facts-and-photos hash changes, and it reuses any snapshot whose content hash already exists.
 * CreatePlan, ConfirmPlan and StartPlan run in that order, with 30 minutes allowed between steps.
 * CreatePlan and ConfirmPlan call VerifyCurrent, and StartPlan does so only on its first start, to
 * check that the property, version, brand and frozen photos still match. All state lives in the
 * LocalStore database and its workspace media directory.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;

namespace RealtorAuto.Core;

public sealed class PublicationService
{
    private readonly LocalStore Store;
    public PublicationService(LocalStore store) { Store = store; }

    /// <summary>
    /// Validation and photo copying happen before the transaction opens, so the property and brand
    /// are read again inside it and compared by hash with these first reads. Any edit made while
    /// photos were being copied then aborts the call instead of producing a snapshot from mixed
    /// data.
    /// </summary>
    public PublicationSnapshot Prepare(Guid propertyId, DateTimeOffset now, IReadOnlyList<string>? renderedPhotos = null)
    {
        var p = Store.GetProperty(propertyId);
        p.Facts.RequireSupportedProperty();
        p.Facts.Validate(allowMissingRegion: false);
        if (p.Archived) throw new InvalidOperationException("請到物件列表核對資料並勾選「啟用」，再安排刊登。");
        var b = Store.GetBrand(); b.Validate();
        if (p.OriginalPhotos.Length == 0) throw new InvalidOperationException("至少需要一張物件照片。");
        var photos = p.OriginalPhotos.Select(FreezePhoto).ToArray();
        // The limit applies to the frozen originals together (50 MB is 52,428,800 bytes), while
        // FreezePhoto separately caps each file at 20 MB.
        if (photos.Sum(x => x.Size) > 50L * 1024 * 1024) throw new InvalidOperationException("物件照片總大小超過 50 MB。");
        var hash = VersionHash(p.Facts, photos);
        using var db = Store.Open();
        using var tx = db.BeginTransaction();
        var current = LocalStore.ReadJson<PropertyDraft>(db, tx, "SELECT data_json FROM Properties WHERE id=$id", ("$id", propertyId.ToString()));
        var latestBrand = LocalStore.ReadJson<BrandProfile>(db, tx, "SELECT data_json FROM BrandProfile WHERE id=1");
        if (current == null || current.Archived || DataJson.Hash(current) != DataJson.Hash(p) || DataJson.Hash(latestBrand) != DataJson.Hash(b))
            throw new InvalidOperationException("準備期間資料已變更，請重新預覽。");
        var latestVersion = LocalStore.ReadJson<PropertyVersion>(db, tx, "SELECT data_json FROM PropertyVersions WHERE property_id=$id ORDER BY number DESC LIMIT 1", ("$id", propertyId.ToString()));
        var version = latestVersion;
        // A null latestVersion also differs from hash, so the first Prepare for a property creates
        // version number 1.
        if (latestVersion?.ContentHash != hash)
        {
            decimal? prev = null, change = null;
            // A price drop is recorded only when both versions are sales and the price fell
            // strictly. For example, 1000 to 950 gives prev 50 and change 50 / 1000 * 100 = 5.00.
            if (latestVersion is not null && latestVersion.Facts.Kind == p.Facts.Kind && p.Facts.Kind == PropertyKind.Sale && latestVersion.Facts.SalePriceWan > p.Facts.SalePriceWan)
            {
                prev = latestVersion.Facts.SalePriceWan - p.Facts.SalePriceWan;
                // The null-forgiving operator holds because a lifted comparison with a null price
                // is false, so this branch is never entered when either price is null.
                change = decimal.Round(prev.Value / latestVersion.Facts.SalePriceWan!.Value * 100, 2);
            }
            version = new PropertyVersion(Guid.NewGuid(), propertyId, (latestVersion?.Number ?? 0) + 1, hash, p.Facts, photos, now, prev, change);
            LocalStore.Execute(db, tx, "INSERT INTO PropertyVersions VALUES($id,$p,$n,$hash,$at,$json)",
                ("$id", version.Id.ToString()), ("$p", propertyId.ToString()), ("$n", version.Number), ("$hash", hash), ("$at", LocalStore.Ms(now)), ("$json", DataJson.Serialize(version)));
        }
        // Supplied rendered photos replace the originals entirely, and each is frozen too. In both
        // cases only the first 10 are kept.
        var outputPhotos = renderedPhotos is null ? photos.Take(10).ToArray() : renderedPhotos.Take(10).Select(FreezePhoto).ToArray();
        if (outputPhotos.Length == 0) throw new InvalidOperationException("發布照片不可為空。");
        var rendered = MarketplaceListingDescription.Render(p.Facts, b);
        // The hash covers the version id, brand, photo hashes and sizes, and rendered text, but
        // not now. Repeating Prepare on unchanged inputs therefore finds the same row and returns
        // it with its original timestamp.
        var contentHash = DataJson.Hash(new
        {
            Version = version.Id,
            Brand = b,
            Photos = outputPhotos.Select(x => new { x.Sha256, x.Size }),
            GroupShareText = rendered
        });
        var existing = LocalStore.ReadJson<PublicationSnapshot>(db, tx, "SELECT data_json FROM PublicationSnapshots WHERE content_hash=$hash", ("$hash", contentHash));
        var snap = existing ?? new PublicationSnapshot(Guid.NewGuid(), version.Id, propertyId, contentHash, p.Facts.ListingTitle, p.Facts.PriceYuan, rendered, p.Facts.Region, outputPhotos, b, now, rendered);
        if (existing == null) LocalStore.Execute(db, tx, "INSERT INTO PublicationSnapshots VALUES($id,$v,$p,$hash,$at,$json)",
            ("$id", snap.Id.ToString()), ("$v", version.Id.ToString()), ("$p", propertyId.ToString()), ("$hash", contentHash), ("$at", LocalStore.Ms(now)), ("$json", DataJson.Serialize(snap)));
        // Committing makes the version insert and the snapshot insert land together. An exception
        // before this point disposes the transaction and rolls both back.
        tx.Commit(); return snap;
    }

    /// <summary>
    /// Photos are stored as media/&lt;SHA-256 hex&gt;.&lt;ext&gt;, so identical content shares one
    /// file whatever its source path. Convert.ToHexString yields uppercase hex, which VerifyPhoto
    /// compares ordinally.
    /// </summary>
    public PhotoFile FreezePhoto(string source)
    {
        var info = new FileInfo(source);
        // Empty files and files over 20,971,520 bytes are rejected before any bytes are read.
        if (!info.Exists || info.Length > 20 * 1024 * 1024 || info.Length == 0) throw new InvalidDataException("照片不存在或超過 20 MB。");
        return FreezePhoto(File.ReadAllBytes(source));
    }
    /// <summary>Freezes photo bytes already in memory, under the same size and header checks.</summary>
    public PhotoFile FreezePhoto(byte[] bytes)
    {
        if (bytes.Length > 20 * 1024 * 1024 || bytes.Length == 0) throw new InvalidDataException("照片不存在或超過 20 MB。");
        var png = bytes.AsSpan().StartsWith(new byte[] { 0x89, 0x50, 0x4e, 0x47, 13, 10, 26, 10 });
        var jpg = bytes.Length > 3 && bytes[0] == 0xff && bytes[1] == 0xd8 && bytes[2] == 0xff;
        // Files are accepted only when their leading bytes pass one of the two header checks.
        if (!png && !jpg) throw new InvalidDataException("只接受 JPEG 或 PNG 照片。");
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        var dir = Path.Combine(Store.Workspace, "media");
        Directory.CreateDirectory(dir);
        var target = Path.Combine(dir, hash + (png ? ".png" : ".jpg"));
        if (!File.Exists(target))
        {
            // Writing to a uniquely named temp file and then moving it means the target name never
            // points at a partially written file.
            var temp = Path.Combine(dir, Guid.NewGuid() + ".tmp");
            try
            {
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.WriteThrough))
                {
                    output.Write(bytes);
                    output.Flush(flushToDisk: true);
                }
                // File.Move without overwrite throws if the target already exists. When another
                // writer created it first, the same hash implies the same content, so the
                // exception is ignored.
                try { File.Move(temp, target); }
                catch (IOException) when (File.Exists(target)) { /* a peer won the race */ }
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        var photo = new PhotoFile(target, hash, bytes.LongLength);
        // Reading the stored copy back catches an existing target whose bytes no longer match its
        // name, because that case skipped the write above.
        VerifyPhoto(photo);
        return photo;
    }
    /// <summary>
    /// Photo order is part of the hash, so reordering the same photos produces a new version.
    /// </summary>
    public static string VersionHash(PublicProperty facts, IEnumerable<PhotoFile> photos)
        => DataJson.Hash(new { Facts = facts, Photos = photos.Select(x => new { x.Sha256, x.Size }).ToArray() });
    public static void VerifyPhoto(PhotoFile photo)
    {
        using var stream = File.OpenRead(photo.Path);
        // The length is compared first, so a truncated copy fails without being hashed.
        if (stream.Length != photo.Size || !string.Equals(Convert.ToHexString(SHA256.HashData(stream)), photo.Sha256, StringComparison.Ordinal))
            throw new InvalidDataException("固定照片副本校驗失敗，請重新準備發布。");
    }
    public PublicationSnapshot GetSnapshot(Guid id)
    {
        using var db = Store.Open();
        return LocalStore.ReadJson<PublicationSnapshot>(db, null, "SELECT data_json FROM PublicationSnapshots WHERE id=$id", ("$id", id.ToString())) ?? throw new KeyNotFoundException("找不到這次已確認的貼文內容，請重新預覽。");
    }
    public PropertyVersion GetVersion(Guid id)
    {
        using var db = Store.Open();
        return LocalStore.ReadJson<PropertyVersion>(db, null, "SELECT data_json FROM PropertyVersions WHERE id=$id", ("$id", id.ToString())) ?? throw new KeyNotFoundException("找不到版本。");
    }
    public PublicationPlan CreatePlan(Guid snapshotId, string accountId, string[] groupIds, DateTimeOffset now)
    {
        var snapshot = GetSnapshot(snapshotId); VerifyCurrent(snapshot);
        if (!Store.GetAccounts(false).Any(a => a.Id == accountId)) throw new InvalidOperationException("此 Facebook 帳號已移除，請重新連接。");
        using (var db = Store.Open())
        using (var duplicate = LocalStore.Command(db, null,
            "SELECT snapshot_id FROM MarketplaceListings WHERE property_id=$p AND account_id=$a AND state NOT IN ('Deleted','SellerAbsent')",
            ("$p", snapshot.PropertyId.ToString()), ("$a", accountId)))
        {
            // Only a live listing for the same property and account that points at a different
            // snapshot blocks the plan. A second plan for the same snapshot is allowed.
            if (duplicate.ExecuteScalar() is string existingSnapshot && existingSnapshot != snapshot.Id.ToString())
                throw new InvalidOperationException("這筆物件已有使用舊資料的 Marketplace 刊登。若要改用新價格或新照片，請先到「物件」的「成交／下架」處理舊社團貼文與原刊登，再重新預覽。軟體不會把新草稿直接套到舊刊登。");
        }
        // Duplicates and more than 80 groups are rejected, but an empty group list passes.
        if (groupIds.Distinct().Count() != groupIds.Length || groupIds.Length > 80) throw new ArgumentException("社團不得重複，單物件每日最多 80 個社團。");
        foreach (var g in groupIds) if (!Store.IsGroupEnabled(accountId, g)) throw new ArgumentException("不可排入此帳號已停用的社團。");
        // A plan starts with no confirmation time and must pass through ConfirmPlan before
        // StartPlan accepts it.
        var plan = new PublicationPlan(Guid.NewGuid(), snapshotId, accountId, groupIds, now, null);
        using var dbInsert = Store.Open();
        LocalStore.Execute(dbInsert, null, "INSERT INTO PublicationPlans(id,snapshot_id,account_id,created_at,data_json) VALUES($id,$s,$a,$at,$json)",
            ("$id", plan.Id.ToString()), ("$s", snapshotId.ToString()), ("$a", accountId), ("$at", LocalStore.Ms(now)), ("$json", DataJson.Serialize(plan)));
        return plan;
    }
    /// <summary>
    /// Returns only plans that are not cancelled and have been both confirmed and started, keyed by
    /// plan id.
    /// </summary>
    public Dictionary<Guid, PublicationPlan> ActiveSharePlans(Guid snapshotId, string accountId)
    {
        using var db = Store.Open();
        using var cmd = LocalStore.Command(db, null, """
SELECT data_json FROM PublicationPlans WHERE snapshot_id=$snapshot AND account_id=$account
  AND cancelled=0 AND confirmed_at IS NOT NULL AND started_at IS NOT NULL
""",
            ("$snapshot", snapshotId.ToString()), ("$account", accountId));
        using var reader = cmd.ExecuteReader();
        var result = new Dictionary<Guid, PublicationPlan>();
        while (reader.Read())
        {
            var plan = DataJson.Deserialize<PublicationPlan>(reader.GetString(0));
            result.Add(plan.Id, plan);
        }
        return result;
    }
    public PublicationPlan GetPlan(Guid id)
    {
        using var db = Store.Open();
        return LocalStore.ReadJson<PublicationPlan>(db, null, "SELECT data_json FROM PublicationPlans WHERE id=$id AND cancelled=0", ("$id", id.ToString())) ?? throw new InvalidOperationException("計畫不存在或已取消。");
    }
    public void ConfirmPlan(Guid id, DateTimeOffset now)
    {
        // The window runs from CreatedAt to CreatedAt + 30 minutes. A plan created at 10:00 is
        // rejected at 10:31, and so is a clock reading earlier than 10:00.
        var p = GetPlan(id); if (p.ConfirmedAt != null || now < p.CreatedAt || now - p.CreatedAt > TimeSpan.FromMinutes(30)) throw new InvalidOperationException("預覽已確認或已超過 30 分鐘，請建立新預覽。");
        VerifyCurrent(GetSnapshot(p.SnapshotId));
        var confirmed = p with { ConfirmedAt = now };
        using var db = Store.Open();
        // The conditional update changes zero rows if the plan was confirmed or cancelled after
        // GetPlan read it, so exactly one caller can confirm.
        if (LocalStore.Execute(db, null, "UPDATE PublicationPlans SET confirmed_at=$at,data_json=$json WHERE id=$id AND confirmed_at IS NULL AND cancelled=0",
            ("$at", LocalStore.Ms(now)), ("$json", DataJson.Serialize(confirmed)), ("$id", id.ToString())) != 1) throw new InvalidOperationException("計畫狀態已變更。");
    }
    public void StartPlan(Guid id, DateTimeOffset now)
    {
        // started_at is read inside the transaction. A null scalar means no uncancelled row
        // exists, while DBNull means the plan has not started yet.
        var p = GetPlan(id); if (p.ConfirmedAt is null) throw new InvalidOperationException("請先在桌面確認預覽。");
        using var db = Store.Open();
        using var tx = db.BeginTransaction();
        using var cmd = LocalStore.Command(db, tx, "SELECT started_at FROM PublicationPlans WHERE id=$id AND cancelled=0", ("$id", id.ToString()));
        var value = cmd.ExecuteScalar();
        if (value is null) throw new InvalidOperationException("計畫已取消。");
        if (value is DBNull && (now < p.ConfirmedAt || now - p.ConfirmedAt > TimeSpan.FromMinutes(30))) throw new InvalidOperationException("確認後超過 30 分鐘尚未開始，請重新預覽。");
        // A plan that has already started passes straight to the commit unchanged, so repeated
        // starts are harmless and skip the time window.
        if (value is DBNull)
        { VerifyCurrent(GetSnapshot(p.SnapshotId)); LocalStore.Execute(db, tx, "UPDATE PublicationPlans SET started_at=$at WHERE id=$id", ("$at", LocalStore.Ms(now)), ("$id", id.ToString())); }
        tx.Commit();
    }
    /// <summary>
    /// Rebuilds the version hash from the current facts and freshly frozen originals, and compares
    /// it with the snapshot's version.
    /// </summary>
    public void VerifyCurrent(PublicationSnapshot snapshot)
    {
        var p = Store.GetProperty(snapshot.PropertyId);
        p.Facts.RequireSupportedProperty();
        if (p.Archived) throw new InvalidOperationException("物件已封存。");
        var version = GetVersion(snapshot.VersionId);
        version.Facts.RequireSupportedProperty();
        // Freezing the originals again also copies any photo whose media file is missing back into
        // the media folder.
        var currentPhotos = p.OriginalPhotos.Select(FreezePhoto).ToArray();
        var unchanged = VersionHash(p.Facts, currentPhotos) == version.ContentHash;
        // When only the facts differ and the photo sequence matches, the facts_hash stored for
        // this snapshot with enabled automation can still accept the change. With no such row, the
        // scalar is null and the check fails.
        if (!unchanged && currentPhotos.Select(p => p.Sha256).SequenceEqual(version.OriginalPhotos.Select(p => p.Sha256)))
        {
            using var db = Store.Open();
            using var material = LocalStore.Command(db, null,
                "SELECT facts_hash FROM EnrichedActiveDraft e JOIN PropertyAutomation a ON a.snapshot_id=e.snapshot_id AND a.enabled=1 WHERE e.snapshot_id=$s",
                ("$s", snapshot.Id.ToString()));
            unchanged = material.ExecuteScalar() as string == DataJson.Hash(p.Facts);
        }
        if (!unchanged || DataJson.Hash(Store.GetBrand()) != DataJson.Hash(snapshot.Brand)) throw new InvalidOperationException("物件、價格、照片或品牌已改變，請重新預覽確認。");
        // Each frozen snapshot photo must still exist with its recorded size and hash.
        foreach (var photo in snapshot.Photos) VerifyPhoto(photo);
    }
}
