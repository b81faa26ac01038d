/*
 * Keeps one plan per property, portal and account in SQLite and moves it through Draft, Confirmed,
 * Submitted, NeedsReview, ClosedVerified, CreationVerified or Cancelled. Each transition opens a
 * transaction, rereads every plan, checks the caller's evidence against stored hashes, time
 * windows and the other plans on the same account, and only then writes the new record. It
 * supports three flows: editing an existing closed listing (Prepare, Confirm, Begin,
 * VerifyClosed), creating a new sale listing (BeginCreation, RecordCreationSave, then
 * VerifyCreation or ResetUnsentCreation), and Rakuya edits. A Rakuya edit is logged step by step
 * as before and after evidence files and is accepted only after two persistence reads. An
 * interrupted Submitted plan becomes NeedsReview instead of resuming. A stalled Sale591 save can
 * resume only through a registered resolution that is consumed once.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace RealtorAuto.Core;

public sealed partial class PortalDrafts {
    /// <summary>
    /// Supplies connections, property and brand reads, and the workspace folder that holds rendered
    /// portal photos and the Rakuya step evidence files.
    /// </summary>
    readonly LocalStore store;
    /// <summary>
    /// A blank address never matches. Any other address is compared through the closed-address
    /// keys, so different floor and room spellings in a portal readback still count as the same
    /// address.
    /// </summary>
    public static bool MatchesCreationAddress(PublicProperty facts, string address) =>
        !string.IsNullOrWhiteSpace(address) && SameClosedAddress(facts, address);
    /// <summary>
    /// This is the shared failure for any creation check that cannot be proven. A caller that
    /// catches it should show the stored result and must not start another upload.
    /// </summary>
    static InvalidOperationException CreationUnverified() =>
        new("平台新案、所在區域、原有物件、點數或圖文尚未全部查證。請先查看結果，不要再次上拋。");
    /// <summary>
    /// An inventory counts only if all of these hold: same portal and account as the plan, an
    /// account witness, non-negative points, a check time not in the future and at most two minutes
    /// old, and no item id listed twice. Example: checked at 10:00:00 passes at 10:01:59 and fails
    /// at 10:02:01.
    /// </summary>
    static void VerifyInventory(PortalDraftPlan plan, PortalCreationInventory inventory, DateTimeOffset now) {
        if (inventory.Identity != plan.Identity || string.IsNullOrWhiteSpace(inventory.AccountWitness) ||
            inventory.Points < 0 || inventory.CheckedAt > now || now - inventory.CheckedAt > TimeSpan.FromMinutes(2) ||
            inventory.Items.Select(item => item.Id).Distinct(StringComparer.Ordinal).Count() != inventory.Items.Length) {
            throw CreationUnverified();
        }
    }
    /// <summary>
    /// Moves a confirmed create-new plan to Submitted and freezes the inventory the caller read
    /// before uploading as its baseline. CompareCreationInventory later measures every addition
    /// against this baseline, so it must be read before anything is sent to the portal.
    /// </summary>
    public PortalDraftPlan BeginCreation(Guid id, PortalCreationInventory baseline, DateTimeOffset now) {
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        // All plans are read inside the transaction, so the account check and the write below see
        // the same rows.
        var plans = Read(db, tx);
        var plan = plans.Single(p => p.Id == id);
        if (plan.Entrustment != PortalEntrustment.General)
            throw new InvalidOperationException("新建上拋統一使用一般委託，請重新準備這筆尚未送出的上拋。");
        // A plan that already has an existing id or a submit time cannot start creation again.
        // This stops a repeated request from uploading the listing twice.
        if (!plan.CreateNew || plan.State != PortalDraftState.Confirmed ||
            plan.ExistingId != null || plan.SubmittedAt != null) throw CreationUnverified();
        RequireAvailableCreationAccount(plan, plans);
        VerifyCurrent(plan, now);
        VerifyInventory(plan, baseline, now);
        // Blocks creation when a non-rental listing with the same title is already on the portal.
        // SameCreationTitle also accepts the region-prefixed title form used by Sale591.
        if (baseline.Items.Any(item => !item.Rental && SameCreationTitle(plan, item.Title)))
            throw new InvalidOperationException("平台已有同名物件，請先核對這筆是否已建立。");
        // Write drops LastCreationLookup from the JSON. The baseline therefore lives inside the
        // plan record, while lookups live in their own table.
        var updated = plan with { State = PortalDraftState.Submitted, SubmittedAt = now, CreationBaseline = baseline };
        Write(db, tx, updated);
        tx.Commit();
        return updated;
    }
    /// <summary>
    /// Checks the other plans on the same portal and account. Draft, Confirmed and Cancelled plans
    /// are skipped. Submitted and NeedsReview plans count as pending. ClosedVerified and
    /// CreationVerified plans count as already holding a portal id. On Rakuya any pending plan
    /// blocks. On Sale591 a plan blocks only if it has the same property id or an overlapping
    /// address, and for verified plans the address test ignores unparsed addresses.
    /// </summary>
    public static void RequireAvailableCreationAccount(PortalDraftPlan plan, IEnumerable<PortalDraftPlan> plans) {
        foreach (var other in plans.Where(p => p.Id != plan.Id && p.Identity == plan.Identity)) {
            var pending = other.State is PortalDraftState.Submitted or PortalDraftState.NeedsReview;
            var uncertain = pending || other.State is PortalDraftState.ClosedVerified or PortalDraftState.CreationVerified;
            // 只有完全沒有外部證據的草稿是安全取消的；591／樂屋編號或可能保存的輸入，都是同一草位的查證依據。
            if (!uncertain) continue;
            var concrete = plan.Identity.Portal == PropertyPortal.Sale591
                ? plan.PropertyId == other.PropertyId || Overlapping591Address(plan.Facts, other.Facts, pending)
                : pending;
            if (!concrete) continue;
            var source = pending ? "請先查看該筆上次儲存的結果。" : "這個物件已有平台編號。";
            throw new InvalidOperationException($"「{plan.Facts.Title}」尚未送出。請選回「{other.Facts.Title}」。{source}");
        }
    }
    static bool Overlapping591Address(PublicProperty left, PublicProperty right, bool pending) {
        // Both sides are reduced by ClosedAddressKey. Land, or an address PropertyAddress.Key
        // cannot parse, yields null and falls into the prefix branch below.
        var a = ClosedAddressKey(left);
        var b = ClosedAddressKey(right);
        if (a == null || b == null) {
            // 591 草稿允許暫時留空、不完整或解析不了的地址；若涵蓋層樓尚未確定，
            // 必須按最保守的前綴檢查，不能只因為字串本身是合法地址就視為不同物件。
            if (!pending) return false;
            a = PropertyAddress.AddressWithRegion(left);
            b = PropertyAddress.AddressWithRegion(right);
            return a.StartsWith(b, StringComparison.Ordinal) || b.StartsWith(a, StringComparison.Ordinal);
        }
        // With two keys, equal keys overlap. Otherwise the shorter key must be a prefix of the
        // longer one, and the extra text must begin with a floor (optionally a basement floor). If
        // the shorter key already ends in a floor, the extra text may instead be only a unit
        // number. Example: "…5號" and "…5號3樓" overlap, "…5號3樓" and "…5號3樓之2" overlap, and "…5號" and
        // "…51號" do not.
        if (a == b) return true;
        var (shortAddress, longAddress) = a.Length <= b.Length ? (a, b) : (b, a);
        if (!longAddress.StartsWith(shortAddress, StringComparison.Ordinal)) return false;
        var suffix = longAddress[shortAddress.Length..];
        return Regex.IsMatch(suffix, @"\A(?:地下)?[0-9]+樓") ||
            (shortAddress.EndsWith('樓') && Regex.IsMatch(suffix, @"\A之?[0-9]+(?:室)?\z"));
    }
    /// <summary>
    /// Requires a create-new plan that is Submitted or NeedsReview and has a save start time and a
    /// baseline. The new inventory must be taken after the save started, under the same account
    /// witness. It then counts new ids, new non-rental items whose title and price match the plan,
    /// baseline items that changed or vanished, baseline items whose Area changed, and whether
    /// points moved. CandidateId and CandidateArea are filled only when exactly one new item
    /// matches.
    /// </summary>
    static PortalCreationLookup CompareCreationInventory(PortalDraftPlan plan, PortalCreationInventory after, DateTimeOffset now) {
        if (!plan.CreateNew || plan.State is not PortalDraftState.NeedsReview and not PortalDraftState.Submitted ||
            (plan.CreationSaveStartedAt is not { } savedAt) || plan.CreationBaseline is not { } before ||
            after.CheckedAt < savedAt || after.AccountWitness != before.AccountWitness) throw CreationUnverified();
        VerifyInventory(plan, after, now);
        var known = before.Items.ToDictionary(item => item.Id, StringComparer.Ordinal);
        var added = after.Items.Where(item => !known.ContainsKey(item.Id)).ToArray();
        var candidates = added.Where(item => !item.Rental && SameCreationTitle(plan, item.Title) &&
            item.PriceYuan == plan.Facts.PriceYuan).ToArray();
        var candidate = candidates.Length == 1 ? candidates[0] : null;
        // Records compare by value, so original counts baseline items that came back unchanged.
        // known.Count minus original is then the number of changed or removed items. Example: 10
        // baseline items, 9 unchanged and 1 deleted gives OriginalDifferences 1.
        var original = after.Items.Count(item => known.TryGetValue(item.Id, out var old) && item == old);
        var changed = after.Items.Count(item => known.TryGetValue(item.Id, out var old) && item.Area != old.Area);
        var lookup = new PortalCreationLookup(after.CheckedAt, after.Items.Length, added.Length,
            known.Count - original, changed, before.Points != after.Points, candidates.Length, candidate?.Id, candidate?.Area);
        // Lookups never move backwards. One older than the stored lookup is refused, and one with
        // the same CheckedAt must equal the stored one, so a late portal response cannot replace
        // fresher evidence.
        if (plan.LastCreationLookup != null && (plan.LastCreationLookup.CheckedAt > lookup.CheckedAt ||
            (plan.LastCreationLookup.CheckedAt == lookup.CheckedAt && plan.LastCreationLookup != lookup)))
            throw new InvalidOperationException("庫存核對結果已更新，請使用最新資料。");
        return lookup;
    }
    /// <summary>
    /// Turns a lookup into the one created item or an explanatory exception. Any of these stops it:
    /// no match or several matches, a candidate not yet in the expected area (Closed on Sale591,
    /// Opened elsewhere), changed baseline items, moved points, or extra additions that other
    /// verified plans do not explain.
    /// </summary>
    static PortalCreationItem RequireCreationCandidate(PortalDraftPlan plan, PortalCreationInventory after,
        PortalCreationLookup lookup, IEnumerable<PortalDraftPlan> plans) {
        if (lookup.Matches == 0) {
            var areas = lookup.AreaChanges > 0 ? $" 有 {lookup.AreaChanges} 筆舊物件變更了刊登狀態。" : "";
            throw new InvalidOperationException($"已查過{plan.PortalLabel}全部 {lookup.Total} 筆物件，尚未找到符合這次案名與價格的新編號。{areas}");
        }
        if (lookup.Matches > 1) throw new InvalidOperationException($"有 {lookup.Matches} 筆新編號符合案名與價格，還不能確定是哪一筆。");
        // The Sale591 flow saves the new listing into the closed area and the other portal opens
        // it, so the same Area value cannot be checked for both.
        var expectedArea = plan.Identity.Portal == PropertyPortal.Sale591 ? PortalCreationArea.Closed : PortalCreationArea.Public;
        if (lookup.CandidateArea != expectedArea) throw new InvalidOperationException($"看到可能的新編號 {lookup.CandidateId}，仍需確認是否已存入「{plan.CreationDestination}」。");
        // && binds tighter than ||. This reads as: differences, or moved points, or (more than one
        // addition and the others are not explained). Extra additions are tolerated only when
        // OtherAdditionsVerified accounts for every one of them.
        if (lookup.OriginalDifferences != 0 || lookup.PointsChanged ||
            lookup.Added != 1 && !OtherAdditionsVerified(plan, after, lookup.CandidateId!, plans))
            throw new InvalidOperationException("看到可能的新編號 " + lookup.CandidateId + "，但庫存或點數另有變動，上拋結果仍待查證。");
        return after.Items.Single(item => item.Id == lookup.CandidateId);
    }
    static bool OtherAdditionsVerified(PortalDraftPlan plan, PortalCreationInventory after,
        string? candidateId, IEnumerable<PortalDraftPlan> plans) {
        // Applies only to Sale591. Every new id other than the candidate must be a closed,
        // non-rental listing matching another CreationVerified plan on this account. A match
        // means: id "S" plus that plan's external id, the same price and title, the same account
        // witness, and a save that started no later than this inventory. Example: a verified plan
        // with ExternalId 12345 explains item "S12345". With no other additions, All returns true.
        if (plan.Identity.Portal != PropertyPortal.Sale591) return false;
        // Baseline ids define "new". With candidateId null, as ResetUnsentCreation passes it,
        // every addition must be explained.
        var known = plan.CreationBaseline!.Items.Select(row => row.Id).ToHashSet(StringComparer.Ordinal);
        var verified = plans.Where(p => p.Id != plan.Id && p.Identity == plan.Identity &&
            p.CreateNew && p.State == PortalDraftState.CreationVerified && p.ExternalId != null &&
            p.CreationBaseline?.AccountWitness == after.AccountWitness && p.CreationSaveStartedAt <= after.CheckedAt).ToArray();
        return after.Items.Where(row => row.Id != candidateId && !known.Contains(row.Id)).All(row =>
            !row.Rental && row.Area == PortalCreationArea.Closed && verified.Any(p =>
                row.Id == "S" + p.ExternalId && row.PriceYuan == p.Facts.PriceYuan && SameCreationTitle(p, row.Title)));
    }
    /// <summary>
    /// A stateless check that passes an empty plan list, so it succeeds only when the candidate is
    /// the one and only addition since the baseline.
    /// </summary>
    public static PortalCreationItem FindCreatedListing(PortalDraftPlan plan, PortalCreationInventory after, DateTimeOffset now) =>
        RequireCreationCandidate(plan, after, CompareCreationInventory(plan, after, now), []);
    public PortalCreationItem RecordCreationLookup(Guid id, PortalCreationInventory after, DateTimeOffset now) {
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        var plans = Read(db, tx);
        var plan = plans.Single(p => p.Id == id);
        // The lookup is written and committed before the candidate is demanded. Even when
        // RequireCreationCandidate throws, the counts just seen are kept and guard against older
        // responses.
        var lookup = CompareCreationInventory(plan, after, now);
        WriteCreationLookup(db, tx, id, lookup);
        tx.Commit();
        return RequireCreationCandidate(plan, after, lookup, plans);
    }
    /// <summary>
    /// checked_at is stored as UTC ticks, so evidence read under different time offsets still
    /// compares correctly in the upsert's WHERE clause.
    /// </summary>
    static void WriteCreationLookup(SqliteConnection db, SqliteTransaction tx, Guid id, PortalCreationLookup lookup) {
        // 新查證不會降低既有證據，避免較早的同一案件庫存回應遮住較新的查證結果。
        LocalStore.Execute(db, tx,
            """
            INSERT INTO PortalCreationLookups(plan_id,checked_at,data_json) VALUES($id,$at,$json)
            ON CONFLICT(plan_id) DO UPDATE SET checked_at=excluded.checked_at,data_json=excluded.data_json
            WHERE excluded.checked_at>=PortalCreationLookups.checked_at
            """, ("$id", id.ToString()), ("$at", lookup.CheckedAt.UtcTicks), ("$json", DataJson.Serialize(lookup)));
    }
    /// <summary>
    /// Gives the order photos are shown on the portal: the housing indexes, then the layout index
    /// if there is one; without sections, the stored order. Example: HousingIndexes [1,2,3] with
    /// LayoutIndex 0 gives [1,2,3,0].
    /// </summary>
    public static int[] CreationPhotoOrder(PortalDraftPlan plan) =>
        plan.PhotoSections is { } s ? [.. s.HousingIndexes, .. s.LayoutIndex is { } l ? new[] { l } : []] : [.. Enumerable.Range(0, plan.Photos.Length)];
    /// <summary>
    /// Stamps CreationSaveStartedAt just before the portal save. It also stores the Sale591 choices
    /// that VerifyCreation later compares with the readback. It runs once per submission, because a
    /// second call finds CreationSaveStartedAt already set.
    /// </summary>
    public PortalDraftPlan RecordCreationSave(Guid id, DateTimeOffset now, bool? buyerPaysFee,
        Portal591ParkingChoices? parking = null, Portal591CreationPhoto[]? photos591 = null, string? direction591 = null) {
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        var plan = Read(db, tx).Single(p => p.Id == id);
        if (!plan.CreateNew || plan.State != PortalDraftState.Submitted || plan.SubmittedAt is not { } submitted ||
            plan.CreationBaseline == null || plan.CreationSaveStartedAt != null || now < submitted) throw CreationUnverified();
        VerifyCurrent(plan, now);
        // The direction is accepted only on Sale591, and only when it equals what
        // Portal591Defaults derives from the property's orientation.
        if (direction591 != null &&
            (plan.Identity.Portal != PropertyPortal.Sale591 || direction591 != Portal591Defaults.KnownOrientation(plan.Facts.Orientation)))
            throw new InvalidOperationException("591 的朝向與物件資料不同，請先核對。");
        // buyerPaysFee must be given exactly when the portal is Sale591. When Portal591Defaults
        // can derive a value from the disclosure, the choice must equal it. When it derives
        // nothing, the caller's choice stands.
        if (buyerPaysFee.HasValue != (plan.Identity.Portal == PropertyPortal.Sale591) ||
            (buyerPaysFee is { } selected && Portal591Defaults.BuyerPaysServiceFee(plan.Disclosure) is { } known && known != selected))
            throw new InvalidOperationException("591 的買方服務費與已核對的資料不符，請核對後再儲存。");
        if (parking != null && plan.Identity.Portal != PropertyPortal.Sale591)
            throw new InvalidOperationException("這筆車位核對資料只適用於 591。");
        if (photos591 != null) {
            // 591 會在平台端壓縮左側縮圖並加水印；預覽時只能核對未變的平台媒體 Asset 與先前的曝光順序。
            var order = CreationPhotoOrder(plan);
            var assets = photos591.Select(p => Portal591CreationPhoto.AssetPath(p.ThumbnailUrl, "!198x142.water2.jpg")).ToArray();
            if (plan.Identity.Portal != PropertyPortal.Sale591 || photos591.Length != order.Length ||
                assets.Any(p => p == null) || assets.Distinct(StringComparer.Ordinal).Count() != order.Length ||
                photos591.Select(p => p.FileId).Distinct().Count() != order.Length ||
                photos591.Where((p, i) => p.FileId <= 0 || p.SourceHash != plan.Photos[order[i]].Sha256 ||
                    p.DisplayHash.Length != 64 || !p.DisplayHash.All(char.IsAsciiHexDigit)).Any()) throw CreationUnverified();
        }
        var saved = plan with {
            CreationSaveStartedAt = now, CreationBuyerPaysFee = buyerPaysFee,
            CreationParking = parking, CreationPhotos591 = photos591, CreationDirection591 = direction591
        };
        Write(db, tx, saved);
        tx.Commit();
        return saved;
    }
    /// <summary>
    /// Cancels a NeedsReview creation that never reached the save step. It needs fresh proof that
    /// nothing was saved: the same account witness and points, every baseline item unchanged, and
    /// any extra items explained by other verified creations. Cancelling also frees the partial
    /// unique index, so the property can be prepared again.
    /// </summary>
    public PortalDraftPlan ResetUnsentCreation(Guid id, PortalCreationInventory after, DateTimeOffset now) {
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        var plans = Read(db, tx);
        var plan = plans.Single(p => p.Id == id);
        if (!plan.CreateNew || plan.State != PortalDraftState.NeedsReview || plan.CreationSaveStartedAt != null ||
            plan.SubmittedAt is not { } submitted ||
            plan.CreationBaseline is not { } baseline || after.CheckedAt < submitted) throw CreationUnverified();
        VerifyInventory(plan, after, now);
        // Duplicate ids would make ToDictionary throw, but VerifyInventory has already rejected
        // them.
        var current = after.Items.ToDictionary(row => row.Id, StringComparer.Ordinal);
        // 只有在平台帳號與點數均未變動時，「沒有新增」才足以證明感應中斷沒有保存。
        if (after.AccountWitness != baseline.AccountWitness || after.Points != baseline.Points ||
            baseline.Items.Any(row => !current.TryGetValue(row.Id, out var old) || old != row) ||
                (after.Items.Length != baseline.Items.Length && !OtherAdditionsVerified(plan, after, null, plans)))
            throw CreationUnverified();
        var cancelled = plan with { State = PortalDraftState.Cancelled, Error = null };
        Write(db, tx, cancelled);
        tx.Commit();
        return cancelled;
    }
    /// <summary>
    /// Accepts the readback of a created listing only when the inventory comparison yields one
    /// candidate and every recorded choice reappears. The checks cover direction, layout count,
    /// buyer fee, parking, building ping on Sale591, title, price, address, description, photo
    /// count and each photo. It then records the platform id and marks the plan CreationVerified.
    /// </summary>
    public PortalDraftPlan VerifyCreation(Guid id, PortalCreationInventory after, PortalCreationReadback readback, DateTimeOffset now) {
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        var plans = Read(db, tx);
        var plan = plans.Single(p => p.Id == id);
        var row = RequireCreationCandidate(plan, after, CompareCreationInventory(plan, after, now), plans);
        if (plan.CreationDirection591 is { } direction && readback.Direction591 != direction)
            throw new InvalidOperationException("591 關閉區的朝向與儲存前不同，請查看這次上拋結果。");
        // With a layout index exactly one layout photo must come back. Without one, no layout
        // photo may come back.
        if (plan.PhotoSections?.LayoutIndex != null ? readback.LayoutPhotoCount != 1 : readback.LayoutPhotoCount > 0)
            throw new InvalidOperationException("網站的房屋照片與格局圖分區不符，請查看原上拋結果。");
        if (plan.CreationBuyerPaysFee is { } general &&
            readback.BuyerPaysFee != general)
            throw new InvalidOperationException("591 關閉區的買方服務費與儲存前的選擇不同，請核對原上拋結果。");
        if (plan.CreationParking is { } parking && readback.Parking != parking)
            throw new InvalidOperationException("591 關閉區的車位資料與儲存前不同。請核對坪數是否含車位、售價是否含車位，以及車位類型。");
        if (plan.Identity.Portal == PropertyPortal.Sale591 &&
            plan.Facts.BuildingPing is { } building &&
            readback.BuildingPing != building)
            throw new InvalidOperationException("591 關閉區的權狀坪數還未核對相符，請查看原上拋結果。");
        if (readback.Id != row.Id || Text(readback.Title) != Text(plan.Facts.Title) || readback.PriceYuan != plan.Facts.PriceYuan ||
            !MatchesCreationAddress(plan.Facts, readback.Address) || Text(readback.Description) != Text(plan.Description) ||
            readback.Photos.Length != plan.Photos.Length) throw CreationUnverified();
        // Sale591 inventory ids carry an "S" prefix that is dropped before ExternalId validates
        // and lowercases the id. Example: row "S12345" becomes "12345".
        var platformId = ExternalId(plan.Identity.Portal, plan.Identity.Portal == PropertyPortal.Sale591 && row.Id.StartsWith('S') ? row.Id[1..] : row.Id);
        // The ix_portal_external_id index enforces the same rule. Checking here first turns a
        // clash into the creation error instead of a SQLite constraint failure.
        if (plans.Any(p => p.Id != id && p.Identity == plan.Identity && p.ExternalId == platformId)) throw CreationUnverified();
        VerifyPhotos(plan);
        var order = CreationPhotoOrder(plan);
        // 曝光順序的查證以平台原始快照為準；591 另外比較重編碼後但未變動的展示網址。
        if (plan.CreationPhotos591 is { } render591 && (render591.Length != order.Length || readback.DisplayPhotoUrls?.Length != order.Length))
            throw CreationUnverified();
        // position is the photo's place on the portal, and segmentIndex is its index in
        // plan.Photos. On Sale591 the display asset must match the thumbnail recorded at save
        // time, with both hashes lining up. Elsewhere RequireRakuyaPhotoContent accepts identical
        // files or visually near-identical ones.
        foreach (var (segmentIndex, position) in order.Select((index, position) => (index, position))) {
            PublicationService.VerifyPhoto(readback.Photos[position]);
            if (plan.CreationPhotos591 is { } photos591) {
                var rendered = photos591[position];
                var displayAsset = Portal591CreationPhoto.AssetPath(readback.DisplayPhotoUrls![position], "!198x142.water2.jpg");
                if (displayAsset == null || displayAsset != Portal591CreationPhoto.AssetPath(rendered.ThumbnailUrl, "!198x142.water2.jpg") ||
                    rendered.SourceHash != plan.Photos[segmentIndex].Sha256 || rendered.DisplayHash != readback.Photos[position].Sha256)
                    throw CreationUnverified();
            } else RequireRakuyaPhotoContent(plan.Photos[segmentIndex], readback.Photos[position]);
        }
        var verified = plan with { State = PortalDraftState.CreationVerified, ExternalId = platformId, VerifiedAt = now, Error = null };
        Write(db, tx, verified);
        tx.Commit();
        return verified;
    }
    /// <summary>
    /// Compares titles after whitespace is normalized. On Sale591 a portal title may start with a
    /// prefix: two or three characters ending in 縣 or 市, a dash, and any text up to the first
    /// underscore. That prefix is stripped before comparing.
    /// </summary>
    static bool SameCreationTitle(PortalDraftPlan plan, string value) {
        value = Text(value);
        var title = Text(plan.Facts.Title);
        return value == title || plan.Identity.Portal == PropertyPortal.Sale591 &&
            Regex.Replace(value, @"\A.{2,3}?[縣市]-[^_]+_", "") == title;
    }
    /// <summary>
    /// Loads every plan in insertion order and reattaches its latest lookup from
    /// PortalCreationLookups. Write keeps the lookup out of the plan JSON, so this join is the only
    /// place it is restored.
    /// </summary>
    static PortalDraftPlan[] Read(SqliteConnection db, SqliteTransaction? tx) {
        using var cmd = LocalStore.Command(db, tx,
            """
            SELECT p.data_json,l.data_json FROM PortalDrafts p
            LEFT JOIN PortalCreationLookups l ON l.plan_id=p.id ORDER BY p.rowid
            """);
        using var reader = cmd.ExecuteReader();
        var plans = new List<PortalDraftPlan>();
        while (reader.Read()) {
            var plan = DataJson.Deserialize<PortalDraftPlan>(reader.GetString(0));
            if (!reader.IsDBNull(1))
                plan = plan with { LastCreationLookup = DataJson.Deserialize<PortalCreationLookup>(reader.GetString(1)) };
            plans.Add(plan);
        }
        return plans.ToArray();
    }

    /// <summary>
    /// Creates the tables and indexes if they do not exist, then migrates inline lookups. The
    /// partial unique index allows one non-cancelled plan per property, portal and account. The
    /// second index allows each external id once per portal and account.
    /// </summary>
    public PortalDrafts(LocalStore store) {
        this.store = store;
        using var db = store.Open();
        LocalStore.Execute(db, null,
            """
            CREATE TABLE IF NOT EXISTS PortalDrafts(id TEXT PRIMARY KEY,property_id TEXT NOT NULL REFERENCES Properties(id),
                portal TEXT NOT NULL,account_id TEXT NOT NULL,state TEXT NOT NULL,external_id TEXT,data_json TEXT NOT NULL);
            CREATE UNIQUE INDEX IF NOT EXISTS ix_active_portal_draft ON PortalDrafts(property_id,portal,account_id) WHERE state!='Cancelled';
            CREATE UNIQUE INDEX IF NOT EXISTS ix_portal_external_id ON PortalDrafts(portal,account_id,external_id) WHERE external_id IS NOT NULL;
            CREATE TABLE IF NOT EXISTS PortalCreationLookups(plan_id TEXT PRIMARY KEY REFERENCES PortalDrafts(id) ON DELETE CASCADE,
                checked_at INTEGER NOT NULL, data_json TEXT NOT NULL);
            """);
        MigrateInlineLookups(db);
    }
    static void MigrateInlineLookups(SqliteConnection db) {
        // ExecuteScalar returns null when no row has an inline lookup. That case skips the
        // transaction entirely, and it becomes the usual case once the migration has run.
        using var probe = LocalStore.Command(db, null,
            "SELECT 1 FROM PortalDrafts WHERE json_type(data_json,'$.lastCreationLookup') IS NOT NULL LIMIT 1");
        if (probe.ExecuteScalar() == null) return;
        using var tx = db.BeginTransaction();
        using var cmd = LocalStore.Command(db, tx,
            "SELECT data_json FROM PortalDrafts WHERE json_type(data_json,'$.lastCreationLookup') IS NOT NULL");
        var plans = new List<PortalDraftPlan>();
        // All rows are read and the reader is disposed before any write runs on the same
        // connection.
        using (var reader = cmd.ExecuteReader()) {
            while (reader.Read()) plans.Add(DataJson.Deserialize<PortalDraftPlan>(reader.GetString(0)));
        }
        // Each inline lookup is copied to its table, and the plan is rewritten through Write,
        // which drops the JSON copy.
        foreach (var plan in plans) {
            if (plan.LastCreationLookup != null) WriteCreationLookup(db, tx, plan.Id, plan.LastCreationLookup);
            Write(db, tx, plan);
        }
        tx.Commit();
    }

    /// <summary>
    /// Rejects an undefined portal, and an account id that fails PublicProperty.Require or holds
    /// whitespace or control characters. The id is lowercased, so a caller's identity must pass
    /// through here before it is compared with stored ones.
    /// </summary>
    static PortalIdentity Identity(PortalIdentity identity) {
        if (!Enum.IsDefined(identity.Portal)) throw new ArgumentException("請選擇 591 或樂屋網。");
        PublicProperty.Require(identity.AccountId, "平台帳號", 120);
        if (identity.AccountId.Any(char.IsWhiteSpace) || identity.AccountId.Any(char.IsControl)) throw new ArgumentException("平台帳號格式不正確。");
        return identity with { AccountId = identity.AccountId.ToLowerInvariant() };
    }
    static string ExternalId(PropertyPortal portal, string id) {
        // Sale591 ids are 4 to 20 digits with no leading zero. Rakuya ids are 8 to 40 hexadecimal
        // characters. Lowercasing makes "00ABCDEF" and "00abcdef" the same stored id.
        var pattern = portal == PropertyPortal.Sale591 ? @"\A[1-9][0-9]{3,19}\z" : @"\A[0-9a-fA-F]{8,40}\z";
        if (!Regex.IsMatch(id, pattern, RegexOptions.CultureInvariant)) throw new ArgumentException("平台物件編號格式不正確。");
        return id.ToLowerInvariant();
    }
    /// <summary>
    /// Hashes the draft and brand together with the SHA-256 of every original photo, the logo and
    /// the portrait. Replacing a file's content under the same path therefore changes the hash.
    /// Prepare, VerifyCurrent and the recovery paths all compare against it.
    /// </summary>
    static string SourceHash(PropertyDraft draft, BrandProfile brand) => DataJson.Hash(new {
        draft, brand, photos = draft.OriginalPhotos.Select(FileHash).ToArray(),
        logo = FileHash(brand.LogoPath), portrait = FileHash(brand.PortraitPath)
    });
    /// <summary>
    /// Hashes what the plan publishes. Create-new plans always include the sections and the flag.
    /// Other plans add sections and the Rakuya review only when present, so a plan with neither
    /// hashes the bare content.
    /// </summary>
    static string ContentHash(PortalDraftPlan plan) {
        var content = new {
            plan.Identity, plan.Entrustment, plan.Facts, plan.Description, plan.Disclosure, plan.ExistingId,
            photos = plan.Photos.Select(p => new { p.Sha256, p.Size }).ToArray()
        };
        if (plan.CreateNew) return DataJson.Hash(new { content, plan.PhotoSections, plan.CreateNew });
        return plan.RakuyaReview is null
            ? plan.PhotoSections is null ? DataJson.Hash(content) : DataJson.Hash(new { content, plan.PhotoSections })
            : DataJson.Hash(new { content, plan.PhotoSections, plan.RakuyaReview });
    }
    /// <summary>
    /// The review must be for Rakuya, the member must be connected locally, and the connection must
    /// be no newer than the review's CheckedAt. A later reconnection invalidates the review,
    /// because it may have been read under another member.
    /// </summary>
    void RequireRakuyaReview(PortalIdentity identity, string? existingId, PublicProperty facts,
        string description, PortalRakuyaFrozenReview review, DateTimeOffset now) {
        if (identity.Portal != PropertyPortal.Rakuya) throw new InvalidOperationException("完整樂屋核對資料不能用於其他平台。");
        var account = new PortalRakuyaAccounts(store).Find(identity.AccountId) ??
            throw new InvalidOperationException("請先連接這份預覽的樂屋會員，再建立完整核對。");
        if (account.ConnectedAt > review.CheckedAt) throw new InvalidOperationException("樂屋連接已改變，請重新讀取原物件。");
        review.Require(existingId, account.Email, facts, description, now);
    }
    /// <summary>
    /// Returns the upper-case hex SHA-256 of the file. Files that are empty or over 20 MB are
    /// rejected. A null path yields null.
    /// </summary>
    internal static string FileHash(string? path) {
        if (path == null) return null!;
        using var stream = File.OpenRead(path);
        if (stream.Length > 20 * 1024 * 1024 || stream.Length == 0) throw new InvalidDataException("照片不存在、是空檔或超過 20 MB。");
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }
    /// <summary>
    /// Builds a draft plan or returns the equivalent one already stored. Inputs are normalized
    /// first: review copied, identity lowercased, existing id validated, entrustment forced to
    /// General for creation. Photos are rendered outside any transaction. A transaction then
    /// rechecks the source hash and uniqueness before inserting, so edits made during rendering are
    /// caught.
    /// </summary>
    public PortalDraftPlan Prepare(Guid propertyId, PortalIdentity identity, PortalEntrustment entrustment, DateTimeOffset now, string? existingId = null, int? layoutPhotoIndex = null, PortalRakuyaFrozenReview? rakuyaReview = null, bool createNew = false) {
        // Serializing and deserializing builds a separate object. Later changes to the caller's
        // review cannot alter what is hashed and stored here.
        rakuyaReview = rakuyaReview is null ? null : DataJson.Deserialize<PortalRakuyaFrozenReview>(DataJson.Serialize(rakuyaReview));
        identity = Identity(identity);
        if (createNew) entrustment = PortalEntrustment.General;
        if (!Enum.IsDefined(entrustment)) throw new ArgumentException("請先確認一般或專任委託。");
        if (existingId != null) existingId = ExternalId(identity.Portal, existingId);
        var draft = store.GetProperty(propertyId);
        draft.Facts.RequireSupportedProperty();
        if (createNew && (existingId != null || rakuyaReview != null || draft.Facts.Kind != PropertyKind.Sale))
            throw new InvalidOperationException("新建上拋目前適用出售物件，請從本機物件開始操作。");
        var brand = store.GetBrand();
        draft.Facts.Validate(false);
        brand.Validate();
        // When a creation gives no layout index, PortalPhotoSections chooses one. VerifyCurrent
        // later insists that the property still yields the same choice.
        if (createNew && layoutPhotoIndex == null) layoutPhotoIndex = PortalPhotoSections.LayoutForCreation(draft);
        var allowLayout591 = createNew && identity.Portal == PropertyPortal.Sale591 && layoutPhotoIndex != null;
        var preserve = rakuyaReview?.PreserveOriginal == true;
        // The limit is 30 photos, or 31 when a Sale591 creation has a layout picture. Preserved
        // Rakuya originals skip this count.
        if (!preserve && (draft.OriginalPhotos.Length < 1 || draft.OriginalPhotos.Length > (allowLayout591 ? 31 : 30)))
            throw new InvalidOperationException("請核對照片張數，591 可上傳 30 張房屋照及 1 張格局圖。");
        if (identity.Portal != PropertyPortal.Rakuya && !createNew && layoutPhotoIndex != null)
            throw new InvalidOperationException("591 原案回填請沿用原先核對的照片。");
        if (createNew && layoutPhotoIndex == 0)
            throw new InvalidOperationException("請把一張房屋照片移到第一張作為曝光首圖，再儲存物件。");
        if (preserve && layoutPhotoIndex != null)
            throw new InvalidOperationException("沿用原圖文時，格局圖分區以網站原資料為準。");
        var sourceHash = SourceHash(draft, brand);
        // Private fields are dropped from AdditionalFacts before anything is hashed, rendered or
        // stored.
        var facts = draft.Facts with { AdditionalFacts = draft.Facts.AdditionalFacts.Where(p => !SharePackageBuilder.IsPrivateField(p.Key)).ToDictionary()
        };
        if (createNew && facts.AdditionalFacts.ContainsKey("委託種類")) facts.AdditionalFacts["委託種類"] = "一般委託";
        if (identity.Portal == PropertyPortal.Sale591) facts = Portal591Defaults.Apply(facts, createNew);
        var rakuyaDescription = preserve ? rakuyaReview!.OriginalValues.GetValueOrDefault("description", "") : facts.Description(brand);
        if (rakuyaReview is not null) RequireRakuyaReview(identity, existingId, facts, rakuyaDescription, rakuyaReview, now);
        PortalPhotoSections? sections = preserve
            ? PortalPhotoSections.Create(rakuyaReview!.OriginalHousing.Length + rakuyaReview.OriginalLayouts.Length,
                rakuyaReview.OriginalLayouts.Length == 0 ? null : rakuyaReview.OriginalHousing.Length, PropertyPortal.Rakuya)
            : identity.Portal == PropertyPortal.Rakuya || allowLayout591
            ? PortalPhotoSections.Create(draft.OriginalPhotos.Length, layoutPhotoIndex, identity.Portal) : null;
        // All() reads on its own connection before the transaction. Read is repeated inside the
        // transaction further down to catch a plan inserted in the meantime.
        var existing = All().SingleOrDefault(p => p.PropertyId == propertyId && p.Identity == identity &&
            p.State != PortalDraftState.Cancelled);
        if (existing != null) {
            // The same source, entrustment, existing id and mode means the request repeats an
            // earlier preparation. The sections, the review and, on Sale591, the defaulted facts
            // must then hash the same. Otherwise the old preview must be cancelled first.
            if (existing.SourceHash == sourceHash && existing.Entrustment == entrustment && existing.ExistingId == existingId && existing.CreateNew == createNew) {
                if (DataJson.Hash(existing.PhotoSections) != DataJson.Hash(sections))
                    throw new InvalidOperationException("照片分區與原預覽不同。請先取消尚未送出的舊預覽，再重新核對；已開始的紀錄請先查證。");
                if (DataJson.Hash(existing.RakuyaReview) != DataJson.Hash(rakuyaReview))
                    throw new InvalidOperationException("完整欄位或原照片核對與原預覽不同，請先取消尚未送出的預覽後重新核對；已開始的紀錄只能先查證。");
                if (identity.Portal == PropertyPortal.Sale591 && DataJson.Hash(existing.Facts) != DataJson.Hash(facts))
                    throw new InvalidOperationException("591 固定欄位已更新。請取消這份尚未送出的舊預覽，再重新核對；已開始的紀錄請先查證。");
                VerifyPhotos(existing); return existing;
            }
            throw new InvalidOperationException("這筆物件在此平台已有回填紀錄。請先查看原紀錄；尚未送出的預覽可取消後重做。");
        }
        var tempDraft = draft with { Facts = facts };
        // Preserved Rakuya photos reuse the review's original files. Otherwise MarketingMedia
        // renders into the workspace folder and each result is frozen as a PhotoFile.
        var renders = preserve ? [.. rakuyaReview!.OriginalHousing.Concat(rakuyaReview.OriginalLayouts).Select(photo => photo.File)]
            : MarketingMedia.Generate(tempDraft, brand, Path.Combine(store.Workspace, "portal-rendered"), portalLayoutIndex: createNew ? sections?.LayoutIndex : null).Photos
                .Select(new PublicationService(store).FreezePhoto).ToArray();
        if (preserve) rakuyaReview!.RequirePreservedPhotos(sections!, renders);
        else if (renders.Length != draft.OriginalPhotos.Length || renders.Sum(p => p.Size) > 50L * 1024 * 1024)
            throw new InvalidDataException("照片張數不符或總大小超過 50 MB，請先調整照片。");
        // ContentHash starts empty and is computed from the finished record on the next line,
        // because the hash covers the init-only fields set here.
        var plan = new PortalDraftPlan(Guid.NewGuid(), propertyId, identity, entrustment, facts, rakuyaDescription,
            preserve ? "" : brand.Disclosure, renders, sourceHash, "", now, existingId) { PhotoSections = sections, RakuyaReview = rakuyaReview, CreateNew = createNew };
        plan = plan with { ContentHash = ContentHash(plan) };
        using var db = store.Open(); using var tx = db.BeginTransaction();
        var currentProperty = LocalStore.ReadJson<PropertyDraft>(db, tx, "SELECT data_json FROM Properties WHERE id=$id", ("$id", propertyId.ToString()));
        var currentBrand = LocalStore.ReadJson<BrandProfile>(db, tx, "SELECT data_json FROM BrandProfile WHERE id=1");
        if (currentProperty == null || currentBrand == null || SourceHash(currentProperty, currentBrand) != sourceHash)
            throw new InvalidOperationException("準備途中資料已變更，請重新核對。");
        if (Read(db, tx).Any(p => p.PropertyId == propertyId && p.Identity == identity && p.State != PortalDraftState.Cancelled))
            throw new InvalidOperationException("另一個回填預覽已建立，請使用原紀錄。");
        LocalStore.Execute(db, tx, "INSERT INTO PortalDrafts VALUES($id,$p,$site,$a,$state,NULL,$json)",
            ("$id", plan.Id.ToString()), ("$p", propertyId.ToString()), ("$site", identity.Portal.ToString()), ("$a", identity.AccountId), ("$state", plan.State.ToString()), ("$json", DataJson.Serialize(plan)));
        tx.Commit(); return plan;
    }
    /// <summary>
    /// Checks that a plan is consistent with itself. A Rakuya review must match the portal,
    /// existing id and sections. Sections are allowed on non-Rakuya plans only for creations, and
    /// they must fit the photo count. The recomputed content hash must equal the stored one, and
    /// every photo must pass VerifyPhoto.
    /// </summary>
    static void VerifyPhotos(PortalDraftPlan plan) {
        var review = plan.RakuyaReview;
        if (review is not null) {
            if (plan.Identity.Portal != PropertyPortal.Rakuya || plan.PhotoSections is null || plan.ExistingId != review.ExistingId) throw new InvalidDataException("完整樂屋核對與本次平台、原編號或照片分區不符。");
            review.Verify(); plan.PhotoSections.Validate(plan.Photos.Length, PropertyPortal.Rakuya); review.RequirePreservedPhotos(plan.PhotoSections, plan.Photos);
        }
        if (plan.PhotoSections is not null && plan.Identity.Portal != PropertyPortal.Rakuya && !plan.CreateNew)
            throw new InvalidDataException("照片分區與回填平台不符。");
        plan.PhotoSections?.Validate(plan.Photos.Length, plan.Identity.Portal);
        if (ContentHash(plan) != plan.ContentHash) throw new InvalidDataException("回填預覽內容已改變，請重新準備。");
        foreach (var photo in plan.Photos) PublicationService.VerifyPhoto(photo);
    }
    /// <summary>
    /// Gate used by Confirm and BeginCreation. The plan must be at most 30 minutes old and
    /// consistent, any Rakuya review must still be valid, a creation's layout choice must be
    /// unchanged, and the property, photos and brand must still hash to SourceHash. Example:
    /// prepared at 10:00, it fails at 10:31.
    /// </summary>
    void VerifyCurrent(PortalDraftPlan plan, DateTimeOffset now) {
        plan.Facts.RequireSupportedProperty();
        if (plan.Identity.Portal == PropertyPortal.Rakuya && plan.PhotoSections == null) throw new InvalidOperationException("舊樂屋預覽沒有核對房屋照片及格局圖分區。請取消尚未送出的預覽後重新核對；已開始的紀錄只能先查證。");
        if (now < plan.PreparedAt || now - plan.PreparedAt > TimeSpan.FromMinutes(30))
            throw new InvalidOperationException("預覽超過 30 分鐘，請取消這份尚未送出的預覽後重新核對。");
        VerifyPhotos(plan);
        if (plan.RakuyaReview is { } review) RequireRakuyaReview(plan.Identity, plan.ExistingId, plan.Facts, plan.Description, review, now);
        var property = store.GetProperty(plan.PropertyId);
        // The check runs only when the property now yields a layout index. If it yields none, the
        // stored sections are not compared.
        if (plan.CreateNew && PortalPhotoSections.LayoutForCreation(property) is { } layout &&
            plan.PhotoSections?.LayoutIndex != layout)
            throw new InvalidOperationException("這份上拋預覽的格局圖分區已變更，請重新核對。");
        if (SourceHash(property, store.GetBrand()) != plan.SourceHash)
            throw new InvalidOperationException("物件、照片或品牌已變更，請重新核對回填預覽。");
    }
    /// <summary>
    /// Only a Draft can be confirmed, and only after VerifyCurrent passes inside the same
    /// transaction.
    /// </summary>
    public PortalDraftPlan Confirm(Guid id, DateTimeOffset now) {
        using var db = store.Open(); using var tx = db.BeginTransaction();
        var plan = Read(db, tx).Single(p => p.Id == id);
        if (plan.State != PortalDraftState.Prepared) throw new InvalidOperationException("這份預覽已確認或取消。");
        VerifyCurrent(plan, now);
        var updated = plan with { State = PortalDraftState.Confirmed, ConfirmedAt = now };
        Write(db, tx, updated); tx.Commit(); return updated;
    }
    /// <summary>
    /// Cancels a preview that was never sent: only a Prepared or Confirmed plan with no submit
    /// time. A started plan keeps its record and can only be verified.
    /// </summary>
    public void Cancel(Guid id) {
        using var db = store.Open(); using var tx = db.BeginTransaction();
        var plan = Read(db, tx).Single(p => p.Id == id);
        if (plan.State is not (PortalDraftState.Prepared or PortalDraftState.Confirmed) || plan.SubmittedAt != null)
            throw new InvalidOperationException("這份紀錄已開始送出，不能取消；請改用查證。");
        Write(db, tx, plan with { State = PortalDraftState.Cancelled }); tx.Commit();
    }
    /// <summary>
    /// Moves a confirmed plan that is not a creation to Submitted. It needs a complete inventory
    /// for the same identity, at most 60 seconds old, and no other pending plan on the account.
    /// Matches must agree with the plan: none when there is no existing id, otherwise exactly one
    /// closed match with that id. Rakuya also needs the frozen review and a prewrite check, which
    /// is copied and validated against the plan.
    /// </summary>
    public PortalDraftPlan Begin(Guid id, PortalInventory inventory, DateTimeOffset now, PortalRakuyaWriteCheck? rakuyaPrewrite = null) {
        using var db = store.Open(); using var tx = db.BeginTransaction();
        var plans = Read(db, tx);
        var plan = plans.Single(p => p.Id == id);
        if (plan.CreateNew) throw new InvalidOperationException("這是新建上拋預覽，請使用新建入口。");
        if (plan.State != PortalDraftState.Confirmed || plan.SubmittedAt != null) throw new InvalidOperationException("這筆不能再次送出，請先查看原紀錄。");
        // 樂屋的固定欄位／照片目標只有在預覽時讀取過同一筆會員資料後才有效。
        if (plan.Identity.Portal == PropertyPortal.Rakuya && plan.RakuyaReview == null)
            throw new InvalidOperationException("尚未核對原物件完整欄位及原照片，這份圖文預覽不能開始樂屋回填。");
        if (plan.Identity.Portal == PropertyPortal.Rakuya && rakuyaPrewrite == null)
            throw new InvalidOperationException("請在確認後重新讀取樂屋完整清單、點數、原欄位及照片，再開始回填；只有目標編號的清單不足以送出。");
        if (rakuyaPrewrite != null) {
            if (plan.Identity.Portal != PropertyPortal.Rakuya) throw new InvalidOperationException("樂屋寫入前核對不能用於其他平台。");
            rakuyaPrewrite = DataJson.Deserialize<PortalRakuyaWriteCheck>(DataJson.Serialize(rakuyaPrewrite));
        }
        VerifyCurrent(plan, now);
        rakuyaPrewrite?.Require(plan, now);
        if (Identity(inventory.Identity) != plan.Identity || !inventory.Complete || inventory.CheckedAt > now ||
            now - inventory.CheckedAt > TimeSpan.FromSeconds(60)) throw new InvalidOperationException("請先在正確平台帳號重新完整查重。");
        if (plans.Any(p => p.Id != id && p.Identity == plan.Identity && p.State is PortalDraftState.Submitted or PortalDraftState.NeedsReview))
            throw new InvalidOperationException("此平台帳號有回填結果尚未確認，請先查證。");
        var matches = inventory.Matches;
        if (plan.ExistingId == null ? matches.Length != 0 :
            matches.Length != 1 || ExternalId(plan.Identity.Portal, matches[0].Id) != plan.ExistingId || !matches[0].Closed)
            throw new InvalidOperationException("找到既有物件或狀態不符。請核對原編號與關閉狀態，勿另建副本。");
        if (plan.ExistingId != null && plans.Any(p => p.Id != id && p.Identity == plan.Identity && p.ExternalId == plan.ExistingId))
            throw new InvalidOperationException("這個平台編號已連到另一筆物件，請先核對原紀錄。");
        // ExternalId is set to ExistingId at submit time. Later steps that require ExternalId to
        // equal ExistingId hold from this point.
        var updated = plan with { State = PortalDraftState.Submitted, SubmittedAt = now, ExternalId = plan.ExistingId, RakuyaPrewrite = rakuyaPrewrite };
        Write(db, tx, updated); tx.Commit(); return updated;
    }
    /// <summary>591 編輯頁若在網站啟動前發生附件錯誤、逾時，或在填入欄位後於儲存前離開，不能接續；只有重新核對到的關閉原物件可由相同帳號接續，供人工檢查後再次儲存。</summary>
    public PortalDraftPlan ContinueBeforeSave(Guid id, PortalInventory inventory, PortalNoSaveReadback evidence, DateTimeOffset now) {
        using var db = store.Open(); using var tx = db.BeginTransaction();
        var plans = Read(db, tx);
        var plan = plans.Single(p => p.Id == id);
        // Resuming needs a Sale591 NeedsReview plan for an existing id. The evidence must be for
        // that id and show no photos, no save attempt and an unchanged balance. It must be checked
        // within 60 seconds and reviewed after submission and within 30 minutes. A complete
        // inventory from the last 60 seconds must show that id as the single closed match.
        if (plan.State != PortalDraftState.NeedsReview || plan.Identity.Portal != PropertyPortal.Sale591 ||
            plan.SubmittedAt is not { } submitted || plan.ExistingId == null || plan.ExternalId != plan.ExistingId || now < submitted ||
            Identity(evidence.Identity) != plan.Identity || evidence.Id != plan.ExistingId || evidence.PhotoCount != 0 || !evidence.SaveNeverAttempted ||
            !evidence.BalanceUnchanged || evidence.CheckedAt > now || now - evidence.CheckedAt > TimeSpan.FromSeconds(60) ||
            evidence.ReviewedAt < submitted || evidence.ReviewedAt > now ||
            now - evidence.ReviewedAt > TimeSpan.FromMinutes(30) ||
            Identity(inventory.Identity) != plan.Identity || !inventory.Complete || inventory.CheckedAt > now ||
            now - inventory.CheckedAt > TimeSpan.FromSeconds(60) || inventory.Matches.Length != 1 ||
            inventory.Matches[0].Id != plan.ExistingId || !inventory.Matches[0].Closed)
            throw new InvalidOperationException("只有重新核對、尚未儲存且網站仍無照片的原關閉物件可以接續；其他情況請只查證。");
        plan.Facts.RequireSupportedProperty();
        VerifyPhotos(plan);
        // The property, brand and photos must still hash to the plan's source. Otherwise the
        // content about to be saved is no longer what was reviewed.
        if (SourceHash(store.GetProperty(plan.PropertyId), store.GetBrand()) != plan.SourceHash)
            throw new InvalidOperationException("物件、品牌或照片已改變，不能接續原回填圖文。");
        if (plans.Any(p => p.Id != id && p.Identity == plan.Identity &&
            (p.State is PortalDraftState.Submitted or PortalDraftState.NeedsReview || p.ExternalId == plan.ExistingId)))
            throw new InvalidOperationException("原帳號另有待查證作業或相同編號，這次不接續。");
        // The plan returns to Submitted with ContinuedAt stamped. SubmittedAt is kept, so later
        // evidence windows can start at either time.
        var resumed = plan with { State = PortalDraftState.Submitted, ContinuedAt = now, Error = null };
        Write(db, tx, resumed); tx.Commit(); return resumed;
    }
    /// <summary>
    /// Records the portal id seen during a pending submission that is not a creation. Once an id is
    /// set, only the same id may be recorded again, and repeating it just rewrites the plan.
    /// </summary>
    public PortalDraftPlan ObserveExternalId(Guid id, string externalId) {
        using var db = store.Open(); using var tx = db.BeginTransaction();
        var plan = Read(db, tx).Single(p => p.Id == id);
        externalId = ExternalId(plan.Identity.Portal, externalId);
        if (plan.CreateNew || plan.State is not PortalDraftState.Submitted and not PortalDraftState.NeedsReview || plan.SubmittedAt == null || (plan.ExternalId != null && plan.ExternalId != externalId))
            throw new InvalidOperationException("平台編號不屬於這次待查證回填。");
        if (Read(db, tx).Any(p => p.Id != id && p.Identity == plan.Identity && p.ExternalId == externalId))
            throw new InvalidOperationException("這個平台編號已連到另一筆物件。");
        var updated = plan with { ExternalId = externalId };
        Write(db, tx, updated); tx.Commit(); return updated;
    }
    /// <summary>
    /// Trims the text and collapses each run of whitespace to one space. Title, description and
    /// address comparisons all use it. Example: " A  B\n" becomes "A B".
    /// </summary>
    static string Text(string value) => Regex.Replace(value.Trim(), @"\s+", " ");
    /// <summary>
    /// Land yields no key. If the parsed key has no floor number, the floor field supplies one
    /// when, after NFKC (full-width digits become ASCII), it reads digits, 樓/共, digits, 樓. A
    /// trailing room after the floor is rewritten to the 之 form. Example: "…3樓5室" and "…3樓之5室" both
    /// become "…3樓之5".
    /// </summary>
    static string? ClosedAddressKey(PublicProperty facts) {
        if (facts.Template == PropertyTemplate.Land) return null;
        var key = PropertyAddress.Key(facts);
        if (key == null) return null;
        if (!Regex.IsMatch(key, "[0-9]+樓")) {
            var compact = Regex.Replace(facts.Floor.Normalize(NormalizationForm.FormKC), @"\s+", "");
            var floor = Regex.Match(compact, @"\A(?<floor>[0-9]+)樓/共[0-9]+樓");
            if (floor.Success) key += floor.Groups["floor"].Value + "樓";
        }
        return Regex.Replace(key, "(?<=樓)(?:之)?([0-9]+)室\\z", "之$1");
    }
    /// <summary>
    /// The observed key reuses the plan's facts with only the address swapped, so template and
    /// floor come from the plan. If either key is missing, the whitespace-normalized texts must be
    /// equal.
    /// </summary>
    static bool SameClosedAddress(PublicProperty facts, string actual) {
        var expected = ClosedAddressKey(facts);
        var observed = ClosedAddressKey(facts with { Address = actual });
        if (expected == null || observed == null) return Text(facts.Address) == Text(actual);
        return expected == observed;
    }
    /// <summary>
    /// Marks a plan that is not Rakuya as ClosedVerified from one closed readback. The readback
    /// must match account, id, title, price, address, description, photo count and photo order,
    /// with an unchanged balance. It must be checked after submission and within two minutes.
    /// Calling it again on a ClosedVerified plan keeps the first VerifiedAt. Any save operation for
    /// the plan is completed in the same transaction.
    /// </summary>
    public PortalDraftPlan VerifyClosed(Guid id, PortalClosedReadback evidence, DateTimeOffset now) {
        using var db = store.Open(); using var tx = db.BeginTransaction();
        var plan = Read(db, tx).Single(p => p.Id == id);
        if (plan.Identity.Portal == PropertyPortal.Rakuya)
            throw new InvalidOperationException("樂屋需完整欄位、照片分區及兩次重新開啟核對；這份簡要結果不足以標記存回完成。");
        if ((plan.State is not PortalDraftState.Submitted and not PortalDraftState.NeedsReview and not PortalDraftState.ClosedVerified)
            || plan.SubmittedAt == null || plan.ExternalId == null
            || Identity(evidence.Identity) != plan.Identity || ExternalId(plan.Identity.Portal, evidence.Id) != plan.ExternalId
            || !evidence.Closed || !evidence.BalanceUnchanged
            || !evidence.PhotoOrderVerified || evidence.CheckedAt < plan.SubmittedAt || evidence.CheckedAt > now
            || now - evidence.CheckedAt > TimeSpan.FromMinutes(2) || Text(evidence.Title) != Text(plan.Facts.Title)
            || evidence.PriceYuan != plan.Facts.PriceYuan || !SameClosedAddress(plan.Facts, evidence.Address) || Text(evidence.Description) != Text(plan.Description) || evidence.PhotoCount != plan.Photos.Length)
            throw new InvalidOperationException("帳號、原編號、資料、照片、點數或關閉狀態尚未全部查證，不可標記回填完成。");
        VerifyPhotos(plan);
        var updated = plan with { State = PortalDraftState.ClosedVerified, VerifiedAt = plan.VerifiedAt ?? now, Error = null };
        Write(db, tx, updated); CompleteSaveOperations(db, tx, plan.Id, now); tx.Commit();
        return updated;
    }
    /// <summary>
    /// Moves a pending plan to NeedsReview with the given reason. Started Rakuya steps are marked
    /// NeedsReview as well, so they can only be closed through the recovery branch of
    /// ObserveRakuyaStep.
    /// </summary>
    public void NeedsReview(Guid id, string reason) {
        PublicProperty.Require(reason, "待查證原因", 2000);
        using var db = store.Open(); using var tx = db.BeginTransaction();
        var plan = Read(db, tx).Single(p => p.Id == id);
        if (plan.State is not PortalDraftState.Submitted and not PortalDraftState.NeedsReview) throw new InvalidOperationException("此筆沒有送出中的回填。");
        Write(db, tx, plan with { State = PortalDraftState.NeedsReview, Error = reason, RakuyaSteps = InterruptedRakuyaSteps(plan) });
        tx.Commit();
    }
    /// <summary>
    /// Turns every Submitted plan into NeedsReview and every Running save operation into
    /// NeedsReview, in one transaction. Nothing interrupted is resumed automatically. Returns the
    /// number of plans changed.
    /// </summary>
    public int RecoverInterrupted() {
        using var db = store.Open(); using var tx = db.BeginTransaction();
        var interrupted = Read(db, tx).Where(p => p.State == PortalDraftState.Submitted).ToArray();
        foreach (var plan in interrupted) Write(db, tx, plan with { State = PortalDraftState.NeedsReview, Error = "上次回填中斷，請先查看平台原筆資料。", RakuyaSteps = InterruptedRakuyaSteps(plan) });
        RecoverSaveOperations(db, tx);
        tx.Commit(); return interrupted.Length;
    }
    /// <summary>
    /// state and external_id are copied into columns so the partial unique indexes can see them.
    /// LastCreationLookup is cleared from the JSON because it is stored only in
    /// PortalCreationLookups.
    /// </summary>
    static void Write(SqliteConnection db, SqliteTransaction? tx, PortalDraftPlan plan) => LocalStore.Execute(db, tx, "UPDATE PortalDrafts SET state=$state,external_id=$e,data_json=$json WHERE id=$id",
        ("$state", plan.State.ToString()), ("$e", plan.ExternalId), ("$json", DataJson.Serialize(plan with { LastCreationLookup = null })), ("$id", plan.Id.ToString()));
    public PortalDraftPlan[] All() { using var db = store.Open(); return Read(db, null); }
    public PortalDraftPlan Get(Guid id) => All().Single(p => p.Id == id);
    static InvalidOperationException StepError() => new("樂屋這一步的帳號、原編號、時間、資料或紀錄尚未核對，請先查證；不會重做網站操作。");
    /// <summary>
    /// A Rakuya step needs all of the following. The plan is Submitted or NeedsReview
    /// (ClosedVerified only when allowVerified is set for persistence reads). The prewrite check is
    /// bound to this plan's id, content hash, existing id and member email. The content hash still
    /// recomputes.
    /// </summary>
    void RequireStepPlan(PortalDraftPlan plan, DateTimeOffset now, bool allowVerified = false) {
        if (plan.Identity.Portal != PropertyPortal.Rakuya || plan.RakuyaReview == null || plan.RakuyaPrewrite == null ||
            plan.SubmittedAt == null ||
            plan.State is not PortalDraftState.Submitted and not PortalDraftState.NeedsReview && (!allowVerified || plan.State != PortalDraftState.ClosedVerified) ||
            now < plan.SubmittedAt || plan.ExternalId != plan.ExistingId ||
            plan.RakuyaPrewrite.PlanId != plan.Id || plan.RakuyaPrewrite.ContentHash != plan.ContentHash ||
            plan.RakuyaPrewrite.ExistingId != plan.ExistingId ||
            plan.RakuyaPrewrite.MemberEmail != plan.RakuyaReview.MemberEmail ||
            plan.PhotoSections == null || ContentHash(plan) != plan.ContentHash) throw StepError();
        plan.PhotoSections.Validate(plan.Photos.Length, PropertyPortal.Rakuya);
        plan.RakuyaReview.RequireFieldTargets();
    }
    /// <summary>
    /// A readback must be for the plan's listing and member. It must start no earlier than
    /// earliest, finish after it starts and not after now, and have started within 60 seconds of
    /// now. It must carry 1 to 250 values of bounded size, 1 to 25 housing URLs and at most one
    /// layout URL. All URLs must be distinct and accepted by PhotoUri.
    /// </summary>
    static void RequireStepView(PortalDraftPlan plan, PortalRakuyaStepReadback? view, DateTimeOffset earliest, DateTimeOffset now) {
        if (view == null || view.ExistingId != plan.ExistingId ||
            view.MemberEmail != plan.RakuyaReview!.MemberEmail || view.StartedAt < earliest ||
            view.StartedAt > view.CheckedAt || view.CheckedAt > now || now - view.StartedAt > TimeSpan.FromSeconds(60) ||
            view.Values == null || view.Values.Count is < 1 or > 250 ||
            view.Values.Any(p => string.IsNullOrWhiteSpace(p.Key) || p.Key.Length > 120 || p.Value == null || p.Value.Length > 20000) ||
            view.HousingSourceUrls == null ||
            view.HousingSourceUrls.Length is < 1 or > 25 || view.LayoutSourceUrls == null ||
            view.LayoutSourceUrls.Length > 1) throw StepError();
        var urls = view.HousingSourceUrls.Concat(view.LayoutSourceUrls).ToArray();
        if (urls.Distinct(StringComparer.Ordinal).Count() != urls.Length) throw StepError();
        foreach (var url in urls) PortalRakuyaFrozenReview.PhotoUri(url);
    }
    /// <summary>
    /// Each plan gets its own folder, and each step gets one file per side. The Guids use the "N"
    /// format.
    /// </summary>
    string StepEvidencePath(Guid planId, Guid stepId, bool after) =>
        Path.Combine(store.Workspace, "portal-rakuya-actions", planId.ToString("N"), stepId.ToString("N") + (after ? ".after.json" : ".before.json"));
    static byte[] EvidenceBytes(RakuyaStepFile data) {
        var bytes = Encoding.UTF8.GetBytes(DataJson.Serialize(data));
        if (bytes.Length > 1_000_000) throw StepError();
        return bytes;
    }
    /// <summary>
    /// The file is created with CreateNew and flushed to disk before the step row is written, so an
    /// existing file is never overwritten. If the file already exists, as on a repeated call, its
    /// bytes must equal the new bytes exactly. The returned path, hash and length are stored in the
    /// step.
    /// </summary>
    PortalRakuyaStepEvidence SaveStepEvidence(PortalDraftPlan plan, Guid stepId, PortalRakuyaStepRequest request, bool after, PortalRakuyaStepReadback view, PortalRakuyaUploadMatch? upload) {
        var bytes = EvidenceBytes(new(plan.Id, stepId, plan.ContentHash, request, after, view, upload));
        var path = StepEvidencePath(plan.Id, stepId, after);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try {
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            stream.Write(bytes); stream.Flush(true);
        } catch (IOException) when (File.Exists(path)) {
            if (!ReadStepBytes(new(path, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)), bytes.LongLength), path).AsSpan().SequenceEqual(bytes)) throw StepError();
        }
        return new(path, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)), bytes.LongLength);
    }
    /// <summary>
    /// Reads an evidence file only through its recorded path; the bytes must have the recorded
    /// length and SHA-256 digest.
    /// </summary>
    static byte[] ReadStepBytes(PortalRakuyaStepEvidence evidence, string path) {
        if (evidence.Path != path || !File.Exists(path)) throw StepError();
        var bytes = File.ReadAllBytes(path);
        if (bytes.LongLength != evidence.Size || Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)) != evidence.Sha256) throw StepError();
        return bytes;
    }
    /// <summary>
    /// Reads a step's evidence through its recorded path, hash and length. The data must name the
    /// same plan, step, content hash and side, and carry a request that hashes the same. Malformed
    /// JSON becomes an InvalidOperationException, so callers see one exception type.
    /// </summary>
    RakuyaStepFile ReadStepEvidence(PortalDraftPlan plan, PortalRakuyaStep step, bool after) {
        try {
            var evidence = after ? step.After : step.Before;
            if (evidence == null) throw StepError();
            var data = DataJson.Deserialize<RakuyaStepFile>(Encoding.UTF8.GetString(ReadStepBytes(evidence, StepEvidencePath(plan.Id, step.Id, after))));
            if (data.PlanId != plan.Id || data.StepId != step.Id || data.ContentHash != plan.ContentHash ||
                data.After != after || DataJson.Hash(data.Request) != DataJson.Hash(step.Request)) throw StepError();
            return data;
        } catch (JsonException exception) { throw new InvalidOperationException("樂屋原步驟證據格式已改變，請先查證。", exception); }
    }
    /// <summary>
    /// A step's key is its kind plus its target: field key, original URL or new photo index.
    /// Example: uploading housing photo 3 gives "UploadHousing:3". Steps rejects duplicate keys, so
    /// each target is acted on once per plan.
    /// </summary>
    static string StepKey(PortalRakuyaStepRequest request) =>
        $"{request.Kind}:{request.FieldKey ?? request.OriginalSourceUrl ?? request.NewPhotoIndex?.ToString(CultureInfo.InvariantCulture) ?? ""}";
    /// <summary>
    /// Stored steps must be numbered 1 to n in order, have distinct ids and keys, have defined
    /// enums, and share the plan's content hash. Otherwise every step operation fails.
    /// </summary>
    static PortalRakuyaStep[] Steps(PortalDraftPlan plan) {
        var steps = plan.RakuyaSteps ?? [];
        if (steps.Any(s => s == null || s.Request == null || !Enum.IsDefined(s.Request.Kind) || !Enum.IsDefined(s.State) || s.ContentHash != plan.ContentHash) ||
            !steps.Select(s => s.Sequence).SequenceEqual(Enumerable.Range(1, steps.Length)) || steps.Select(s => s.Id).Distinct().Count() != steps.Length ||
            steps.Select(s => StepKey(s.Request)).Distinct(StringComparer.Ordinal).Count() != steps.Length) throw StepError();
        return steps;
    }
    (string[] housing, string[] layout, Dictionary<string, string> values, DateTimeOffset observedAt) CurrentStepPhotos(PortalDraftPlan plan, PortalRakuyaStep[] steps) {
        // With no steps yet, the expected site state is the prewrite snapshot taken at submit.
        // After that, it is the last step's observed after-readback, which therefore must exist.
        if (steps.Length == 0) return (plan.RakuyaPrewrite!.HousingSourceUrls, plan.RakuyaPrewrite.LayoutSourceUrls, plan.RakuyaPrewrite.OriginalValues, plan.SubmittedAt!.Value);
        var previous = steps[^1]; if (previous.State != PortalRakuyaStepState.Observed) throw StepError();
        var observed = ReadStepEvidence(plan, previous, true).Readback;
        return (observed.HousingSourceUrls, observed.LayoutSourceUrls, observed.Values, observed.CheckedAt);
    }
    /// <summary>
    /// Pairs are sorted by key on both sides, so dictionary order does not matter, but every key
    /// and value must be equal.
    /// </summary>
    static bool SameValues(Dictionary<string, string> left, Dictionary<string, string> right) =>
        left.OrderBy(p => p.Key, StringComparer.Ordinal).SequenceEqual(right.OrderBy(p => p.Key, StringComparer.Ordinal));
    static bool SamePhotos(PortalRakuyaStepReadback view, IEnumerable<string> housing, IEnumerable<string> layouts) =>
        view.HousingSourceUrls.SequenceEqual(housing, StringComparer.Ordinal) && view.LayoutSourceUrls.SequenceEqual(layouts, StringComparer.Ordinal);
    static void RequireFieldRequest(PortalDraftPlan plan, PortalRakuyaStepRequest request) {
        // A field step must name a field that the review marks as changed, whose target differs
        // from the original value. The line_url_fixed field is never edited by a step.
        if (request.Kind != PortalRakuyaStepKind.Field || request.FieldKey == null || request.OriginalSourceUrl != null ||
            request.NewPhotoIndex != null || request.FieldKey is "line_url_fixed" || !plan.RakuyaReview.Fields.Any(f => f.Key == request.FieldKey && f.Changed) ||
            !plan.RakuyaReview.ExpectedValues.TryGetValue(request.FieldKey, out var target) || plan.RakuyaReview.OriginalValues.GetValueOrDefault(request.FieldKey, "") == target) throw StepError();
    }
    static bool IsUpload(PortalRakuyaStepKind kind) => kind is PortalRakuyaStepKind.UploadHousing or PortalRakuyaStepKind.UploadLayout;
    static bool IsRemoval(PortalRakuyaStepKind kind) => kind is PortalRakuyaStepKind.RemoveHousing or PortalRakuyaStepKind.RemoveLayout;
    static bool IsHousing(PortalRakuyaStepKind kind) => kind is PortalRakuyaStepKind.UploadHousing or PortalRakuyaStepKind.RemoveHousing;
    /// <summary>
    /// Before or after the save, the site's values must equal the expected values. When originals
    /// are preserved, only save steps may exist and the photos must equal the original photos in
    /// order. Otherwise each upload must have been observed once per photo index, every plan photo
    /// must be uploaded, and the site order must equal the housing indexes then the layout, mapped
    /// to their uploaded URLs. Any original photo still on the site makes this fail.
    /// </summary>
    void RequireFinalStepView(PortalDraftPlan plan, PortalRakuyaStepReadback view, PortalRakuyaStep[] steps) {
        if (!SameValues(view.Values, plan.RakuyaReview!.ExpectedValues)) throw StepError();
        if (plan.RakuyaReview.PreserveOriginal) {
            if (steps.Any(step => step.Request.Kind != PortalRakuyaStepKind.Save) ||
                !SamePhotos(view, plan.RakuyaReview.OriginalHousing.Select(p => p.SourceUrl), plan.RakuyaReview.OriginalLayouts.Select(p => p.SourceUrl))) throw StepError();
            VerifyPhotos(plan); return;
        }
        var uploads = new Dictionary<int, string>();
        foreach (var step in steps.Where(s => IsUpload(s.Request.Kind))) {
            if (step.State != PortalRakuyaStepState.Observed) throw StepError();
            var match = ReadStepEvidence(plan, step, true).Upload;
            if (match == null || !uploads.TryAdd(step.Request.NewPhotoIndex!.Value, match.SourceUrl)) throw StepError();
        }
        var sections = plan.PhotoSections!;
        if (uploads.Count != plan.Photos.Length || sections.HousingIndexes.Any(i => !uploads.ContainsKey(i)) ||
            sections.LayoutIndex is int layoutIndex && !uploads.ContainsKey(layoutIndex) ||
            !SamePhotos(view, sections.HousingIndexes.Select(i => uploads[i]), sections.LayoutIndex is int layout ? [uploads[layout]] : [])) throw StepError();
        VerifyPhotos(plan); plan.RakuyaReview.Verify();
    }
    /// <summary>
    /// Validates a proposed step against the current site view. A removal needs the original photo
    /// still present, and may not remove the last housing photo. An upload needs an index in the
    /// right section and room left: at most 25 housing photos and one layout. A save needs the
    /// final view already in place.
    /// </summary>
    void RequireActionRequest(PortalDraftPlan plan, PortalRakuyaStepRequest request, PortalRakuyaStepReadback before, PortalRakuyaStep[] steps) {
        if (!Enum.IsDefined(request.Kind)) throw StepError();
        if (plan.RakuyaReview!.PreserveOriginal && request.Kind != PortalRakuyaStepKind.Save) throw StepError();
        if (request.Kind == PortalRakuyaStepKind.Field) {
            RequireFieldRequest(plan, request);
            // A field already at its target is refused, so no step is spent on an edit that would
            // change nothing.
            if (before.Values.GetValueOrDefault(request.FieldKey!) == plan.RakuyaReview.ExpectedValues[request.FieldKey!]) throw new InvalidOperationException("這個欄位已符合預覽，不需要再送出相同操作。");
            return;
        }
        if (request.FieldKey != null) throw StepError();
        if (IsRemoval(request.Kind)) {
            if (request.NewPhotoIndex != null || request.OriginalSourceUrl == null) throw StepError();
            var housing = IsHousing(request.Kind); var photo = (housing ? plan.RakuyaReview.OriginalHousing : plan.RakuyaReview.OriginalLayouts).SingleOrDefault(p => p.SourceUrl == request.OriginalSourceUrl) ?? throw StepError();
            var current = housing ? before.HousingSourceUrls : before.LayoutSourceUrls;
            if (!current.Contains(photo.SourceUrl, StringComparer.Ordinal) || (housing && current.Length <= 1)) throw StepError();
            PublicationService.VerifyPhoto(photo.File); return;
        }
        if (IsUpload(request.Kind)) {
            if (request.OriginalSourceUrl != null || request.NewPhotoIndex is not int approved || approved < 0 || approved >= plan.Photos.Length) throw StepError();
            var matches = IsHousing(request.Kind) ? plan.PhotoSections!.HousingIndexes.Contains(approved) : plan.PhotoSections!.LayoutIndex == approved;
            if (!matches || (IsHousing(request.Kind) ? before.HousingSourceUrls.Length >= 25 : before.LayoutSourceUrls.Length >= 1)) throw StepError();
            PublicationService.VerifyPhoto(plan.Photos[approved]); return;
        }
        if (request.Kind != PortalRakuyaStepKind.Save || request.OriginalSourceUrl != null || request.NewPhotoIndex != null) throw StepError();
        RequireFinalStepView(plan, before, steps);
    }
    /// <summary>
    /// The after-view must show exactly the requested change and nothing else. A field step leaves
    /// photos alone and reaches its target. Removals and uploads leave all values untouched. A
    /// removal drops exactly that URL from its own section.
    /// </summary>
    void RequireActionObservation(PortalDraftPlan plan, PortalRakuyaStep step, PortalRakuyaStepReadback before, PortalRakuyaStepReadback after, PortalRakuyaUploadMatch? upload, PortalRakuyaStep[] steps) {
        var request = step.Request;
        if (request.Kind == PortalRakuyaStepKind.Field) {
            RequireFieldRequest(plan, request);
            if (upload != null || !SamePhotos(after, before.HousingSourceUrls, before.LayoutSourceUrls) ||
                after.Values.GetValueOrDefault(request.FieldKey!) != plan.RakuyaReview.ExpectedValues[request.FieldKey!]) throw StepError(); return;
        }
        if (!SameValues(after.Values, before.Values)) throw StepError();
        if (IsRemoval(request.Kind)) {
            // 真正刪除照片會立即驗證；若只剩最後的儲存操作，再由預覽資料、原圖及建立步驟重新驗證。
            if (upload != null || !SamePhotos(after,
                IsHousing(request.Kind) ? before.HousingSourceUrls.Where(s => s != request.OriginalSourceUrl) : before.HousingSourceUrls,
                IsHousing(request.Kind) ? before.LayoutSourceUrls : before.LayoutSourceUrls.Where(s => s != request.OriginalSourceUrl))) throw StepError(); return;
        }
        if (IsUpload(request.Kind)) {
            // For an upload, the file name and size must equal the approved photo. Exactly one new
            // URL must appear in the chosen section, not present before and not one of the
            // originals, with the other URLs in their old order. The other section must stay
            // unchanged.
            var expected = plan.Photos[request.NewPhotoIndex!.Value]; PublicationService.VerifyPhoto(expected);
            var beforeUrls = IsHousing(request.Kind) ? before.HousingSourceUrls : before.LayoutSourceUrls;
            var afterUrls = IsHousing(request.Kind) ? after.HousingSourceUrls : after.LayoutSourceUrls;
            if (upload == null || upload.FileName != Path.GetFileName(expected.Path) || upload.Size != expected.Size ||
                afterUrls.Length != beforeUrls.Length + 1 || beforeUrls.Contains(upload.SourceUrl, StringComparer.Ordinal) ||
                plan.RakuyaReview.OriginalHousing.Concat(plan.RakuyaReview.OriginalLayouts).Any(p => p.SourceUrl == upload.SourceUrl) ||
                !afterUrls.Where(s => s != upload.SourceUrl).SequenceEqual(beforeUrls, StringComparer.Ordinal) ||
                afterUrls.Count(s => s == upload.SourceUrl) != 1 || !(IsHousing(request.Kind) ?
                after.LayoutSourceUrls.SequenceEqual(before.LayoutSourceUrls, StringComparer.Ordinal) : after.HousingSourceUrls.SequenceEqual(before.HousingSourceUrls, StringComparer.Ordinal))) throw StepError(); return;
        }
        if (request.Kind != PortalRakuyaStepKind.Save || upload != null || !SamePhotos(after, before.HousingSourceUrls, before.LayoutSourceUrls)) throw StepError();
        RequireFinalStepView(plan, after, steps);
    }
    /// <summary>
    /// Records the intent to act on the site before acting. Every earlier step must be observed, no
    /// save may exist yet, and the same target may not repeat. The before-view must equal the
    /// expected current state. The evidence file is written first and the Started step appended
    /// afterwards. If the commit fails, the file stays but nothing references it.
    /// </summary>
    public PortalRakuyaStep BeginRakuyaStep(Guid planId, PortalRakuyaStepRequest request, PortalRakuyaStepReadback before, DateTimeOffset now) {
        if (request == null || before == null) throw StepError();
        // The round trip gives a separate copy, so the view that is checked and saved cannot be
        // changed by the caller afterwards.
        before = DataJson.Deserialize<PortalRakuyaStepReadback>(DataJson.Serialize(before));
        using var db = store.Open(); using var tx = db.BeginTransaction();
        var plan = Read(db, tx).Single(p => p.Id == planId);
        RequireStepPlan(plan, now); var steps = Steps(plan);
        if (plan.State != PortalDraftState.Submitted || steps.Any(s => s.State != PortalRakuyaStepState.Observed) ||
            steps.Any(s => s.Request.Kind == PortalRakuyaStepKind.Save || StepKey(s.Request) == StepKey(request))) throw StepError();
        var current = CurrentStepPhotos(plan, steps); RequireStepView(plan, before, current.observedAt, now);
        if (!SamePhotos(before, current.housing, current.layout) || !SameValues(before.Values, current.values)) throw StepError();
        RequireActionRequest(plan, request, before, steps);
        var stepId = Guid.NewGuid();
        var evidence = SaveStepEvidence(plan, stepId, request, false, before, null);
        var step = new PortalRakuyaStep(stepId, steps.Length + 1, plan.ContentHash, request, now, PortalRakuyaStepState.Started, evidence);
        Write(db, tx, plan with { RakuyaSteps = [.. steps, step] }); tx.Commit(); return step;
    }
    /// <summary>
    /// Valid only for a Save step. The heading must equal the exact success text, and the id taken
    /// from the URL must equal the existing id. The acknowledgement must be observed no earlier
    /// than the step's start, no later than now, and within 60 seconds of the start.
    /// </summary>
    static void RequireRakuyaSaveAcknowledgement(PortalDraftPlan plan, PortalRakuyaStep step, PortalRakuyaSaveAcknowledgement acknowledgement, DateTimeOffset now) {
        if (step.Request.Kind != PortalRakuyaStepKind.Save || acknowledgement.Heading != "物件資訊修改成功！" ||
            PortalRakuyaSaveAcknowledgement.CompletionId(acknowledgement.Url) != plan.ExistingId ||
            acknowledgement.ObservedAt < step.StartedAt || acknowledgement.ObservedAt > now ||
            acknowledgement.ObservedAt - step.StartedAt > TimeSpan.FromSeconds(60)) throw StepError();
    }
    /// <summary>
    /// Attaches one acknowledgement to the latest Started save step. The stored member email is
    /// rechecked against the review, and the before-evidence file is reread so a missing or altered
    /// file stops it.
    /// </summary>
    public void AcknowledgeRakuyaSave(Guid planId, Guid stepId, PortalRakuyaSaveAcknowledgement acknowledgement, DateTimeOffset now) {
        using var db = store.Open(); using var tx = db.BeginTransaction();
        var plan = Read(db, tx).Single(p => p.Id == planId);
        RequireStepPlan(plan, now);
        var steps = Steps(plan);
        if (plan.State != PortalDraftState.Submitted || steps.Length == 0 || steps[^1].Id != stepId ||
            steps[^1].State != PortalRakuyaStepState.Started || steps[^1].SaveAcknowledgement != null) throw StepError();
        var latest = steps[^1];
        RequireRakuyaSaveAcknowledgement(plan, latest, acknowledgement, now);
        var account = LocalStore.ReadJson<PortalRakuyaAccount>(db, tx, "SELECT data_json FROM PortalRakuyaAccounts WHERE alias=$a",
            ("$a", plan.Identity.AccountId));
        if (account?.Email != plan.RakuyaReview!.MemberEmail) throw StepError();
        ReadStepEvidence(plan, latest, false);
        steps[^1] = latest with { SaveAcknowledgement = acknowledgement };
        Write(db, tx, plan with { RakuyaSteps = steps }); tx.Commit();
    }
    /// <summary>
    /// Confirms a started step from the after-view. If the step is already Observed, the call is
    /// repeatable: the new view and upload must produce exactly the saved bytes. The recovery
    /// branch applies to a NeedsReview plan and step whose after file was written before the
    /// interruption. There the file must equal these bytes, and the time window is measured at
    /// after.CheckedAt instead of now.
    /// </summary>
    public PortalRakuyaStep ObserveRakuyaStep(Guid planId, Guid stepId, PortalRakuyaStepReadback after, DateTimeOffset now, PortalRakuyaUploadMatch? upload = null) {
        if (after == null) throw StepError();
        after = DataJson.Deserialize<PortalRakuyaStepReadback>(DataJson.Serialize(after));
        using var db = store.Open(); using var tx = db.BeginTransaction();
        var plan = Read(db, tx).Single(p => p.Id == planId);
        RequireStepPlan(plan, now);
        var steps = Steps(plan);
        var step = steps.SingleOrDefault(s => s.Id == stepId) ?? throw StepError();
        var stepBefore = ReadStepEvidence(plan, step, false).Readback;
        if (step.State == PortalRakuyaStepState.Observed) {
            var saved = ReadStepEvidence(plan, step, true);
            if (!EvidenceBytes(saved).AsSpan().SequenceEqual(EvidenceBytes(saved with { Readback = after, Upload = upload }))) throw StepError();
            return step;
        }
        PortalRakuyaStepEvidence? recoveredAfter = null;
        var afterPath = StepEvidencePath(plan.Id, step.Id, true);
        if (plan.State == PortalDraftState.NeedsReview && step.State == PortalRakuyaStepState.NeedsReview && File.Exists(afterPath)) {
            var bytes = EvidenceBytes(new(plan.Id, step.Id, plan.ContentHash, step.Request, true, after, upload));
            recoveredAfter = new(afterPath, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)), bytes.LongLength);
            if (!ReadStepBytes(recoveredAfter, afterPath).AsSpan().SequenceEqual(bytes) || after.CheckedAt > now) throw StepError();
            RequireStepView(plan, after, step.StartedAt, after.CheckedAt);
        } else RequireStepView(plan, after, step.StartedAt, now);
        RequireActionObservation(plan, step, stepBefore, after, upload, steps);
        // Only the last step can move to Observed. Earlier steps are either already Observed and
        // returned above, or the plan is inconsistent.
        if (step != steps[^1]) throw StepError();
        var evidence = recoveredAfter ?? SaveStepEvidence(plan, step.Id, step.Request, true, after, upload);
        var updated = step with { State = PortalRakuyaStepState.Observed, After = evidence, ObservedAt = now };
        Write(db, tx, plan with { RakuyaSteps = steps.Select(s => s.Id == step.Id ? updated : s).ToArray() }); tx.Commit();
        return updated;
    }
    /// <summary>
    /// Returns the latest observed after-readback, so the caller can plan the next step from the
    /// state the plan expects. Both evidence files of the last step are read back.
    /// </summary>
    public PortalRakuyaStepReadback RakuyaStepView(Guid planId, Guid stepId, DateTimeOffset now) {
        var plan = Get(planId); RequireStepPlan(plan, now); var steps = Steps(plan);
        if (steps.Length == 0 || steps[^1].Id != stepId || steps.Any(s => s.State != PortalRakuyaStepState.Observed)) throw StepError();
        var latest = steps[^1]; ReadStepEvidence(plan, latest, false);
        return ReadStepEvidence(plan, latest, true).Readback;
    }
    /// <summary>
    /// Started steps become NeedsReview. Observed steps are kept as they are.
    /// </summary>
    static PortalRakuyaStep[]? InterruptedRakuyaSteps(PortalDraftPlan plan) => plan.RakuyaSteps?.Select(s => s.State == PortalRakuyaStepState.Started ?
        s with { State = PortalRakuyaStepState.NeedsReview } : s).ToArray();
    static InvalidOperationException PersistenceError() => new("樂屋儲存後的兩次完整讀回、帳號、照片、點數或其他刊登尚未全部查證；不會重新儲存。");
    /// <summary>
    /// The JSON written for each evidence side, tying a readback to its plan, step, content hash
    /// and request.
    /// </summary>
    sealed record RakuyaStepFile(Guid PlanId, Guid StepId, string ContentHash, PortalRakuyaStepRequest Request,
        bool After, PortalRakuyaStepReadback Readback, PortalRakuyaUploadMatch? Upload);
    /// <summary>
    /// The save must be the last step and the only one, and every earlier step must be observed.
    /// The before-view of the save must already be final. A stored acknowledgement is rechecked,
    /// and the member email is rechecked in the database. The target carries the expected values
    /// and photo URLs that the persistence reads must reproduce.
    /// </summary>
    PortalRakuyaPersistenceTarget PersistenceTarget(PortalDraftPlan plan, SqliteConnection db, SqliteTransaction tx, DateTimeOffset now) {
        RequireStepPlan(plan, now, true);
        var steps = Steps(plan);
        if (steps.Length == 0 || steps[^1].Request.Kind != PortalRakuyaStepKind.Save || steps.Count(s => s.Request.Kind == PortalRakuyaStepKind.Save) != 1 ||
            steps[..^1].Any(s => s.State != PortalRakuyaStepState.Observed)) throw PersistenceError();
        var latest = steps[^1];
        var observed = ReadStepEvidence(plan, latest, false).Readback;
        RequireFinalStepView(plan, observed, steps);
        if (latest.SaveAcknowledgement is { } acknowledgement) RequireRakuyaSaveAcknowledgement(plan, latest, acknowledgement, now);
        var account = LocalStore.ReadJson<PortalRakuyaAccount>(db, tx, "SELECT data_json FROM PortalRakuyaAccounts WHERE alias=$a", ("$a", plan.Identity.AccountId));
        if (account?.Email != plan.RakuyaReview!.MemberEmail) throw PersistenceError();
        return new(plan.Id, plan.ContentHash, latest.Id, plan.ExistingId!, plan.RakuyaReview.MemberEmail,
            latest.ObservedAt ?? latest.StartedAt, new(plan.RakuyaReview.ExpectedValues), [.. observed.HousingSourceUrls], [.. observed.LayoutSourceUrls]);
    }
    public PortalRakuyaPersistenceTarget RakuyaPersistenceTarget(Guid id, DateTimeOffset now) {
        using var db = store.Open(); using var tx = db.BeginTransaction();
        var plan = Read(db, tx).Single(p => p.Id == id);
        return PersistenceTarget(plan, db, tx, now);
    }
    /// <summary>
    /// Any missing or non-string value fails the persistence check instead of being treated as
    /// empty.
    /// </summary>
    static string ItemText(Dictionary<string, JsonElement> item, string key) =>
        item.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : throw PersistenceError();
    static long ItemPrice(Dictionary<string, JsonElement> item) => item["priceYuan"].TryGetInt64(out var price) && price > 0
        ? price : throw PersistenceError();
    /// <summary>
    /// Accepts only an https URL with the expected host, default port, no user info or fragment,
    /// and the exact path. The query must be exactly ehid followed by 8 to 40 hex characters equal
    /// to id once lowercased. Returns the URL rebuilt in canonical form.
    /// </summary>
    static string PersistenceItemUrl(string value, string id, bool edit) {
        var host = edit ? "member.rakuya.com.tw" : "www.rakuya.com.tw";
        var path = edit ? "/sell/post/edit" : "/sell_item/info";
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Host != host ||
            !uri.IsDefaultPort || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 || uri.AbsolutePath != path) throw PersistenceError();
        var completion = Regex.Match(uri.Query, @"\A\?ehid=(?<id>[0-9a-fA-F]{8,40})\z", RegexOptions.CultureInvariant);
        if (!completion.Success || completion.Groups["id"].Value.ToLowerInvariant() != id) throw PersistenceError();
        return "https://" + host + path + "?ehid=" + id;
    }
    /// <summary>
    /// Canonical hashes the account fields and each listing with listing ids and field names
    /// sorted. Two reads with the same content compare equal whatever their JSON order.
    /// </summary>
    sealed record PersistenceInventory(string Email, int Points, string OperatorName, Dictionary<string, Dictionary<string, JsonElement>> Items) {
        public string Canonical => DataJson.Hash(new { Email, Points, OperatorName, Items = Items.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => new { Id = p.Key, Fields = p.Value.OrderBy(f => f.Key, StringComparer.Ordinal).ToDictionary() }).ToArray() });
    }
    /// <summary>
    /// Parses inventory JSON into its account fields and listings keyed by id. Malformed JSON, a
    /// missing field or a repeated listing id fails the persistence check.
    /// </summary>
    static PersistenceInventory ReadPersistenceInventory(string json) {
        try {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement; var items = new Dictionary<string, Dictionary<string, JsonElement>>(StringComparer.Ordinal);
            foreach (var item in root.GetProperty("items").EnumerateArray()) {
                var fields = item.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone(), StringComparer.Ordinal);
                if (!items.TryAdd(ItemText(fields, "id"), fields)) throw PersistenceError();
            }
            var operatorName = root.TryGetProperty("operatorName", out var name) && name.ValueKind == JsonValueKind.String ? name.GetString()! : "";
            return new(root.GetProperty("email").GetString() ?? throw PersistenceError(), root.GetProperty("points").GetInt32(), operatorName, items);
        } catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException or FormatException) {
            throw PersistenceError();
        }
    }
    /// <summary>
    /// A persistence photo must come from the Rakuya image site and its downloaded file must still
    /// match its recorded digest and size.
    /// </summary>
    static void VerifyPersistencePhoto(PortalRakuyaReviewPhoto photo) {
        if (photo?.File == null) throw PersistenceError();
        try { PortalRakuyaFrozenReview.PhotoUri(photo.SourceUrl); PublicationService.VerifyPhoto(photo.File); }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or IOException) { throw PersistenceError(); }
    }
    /// <summary>
    /// The member, points, operator and set of listing ids must be unchanged. Every other listing
    /// must be identical field by field. The edited listing must still be Closed, match the plan's
    /// title and price, and keep its id, address and both URLs. The seller may differ only when
    /// originals are not preserved, and then it must equal the expected contact_name.
    /// </summary>
    static void RequirePersistenceInventory(PortalDraftPlan plan, PortalDrafts.PersistenceInventory original, PortalDrafts.PersistenceInventory current) {
        if (current.Email != original.Email || current.Points != original.Points || current.OperatorName != original.OperatorName ||
            !current.Items.Keys.Order(StringComparer.Ordinal).SequenceEqual(original.Items.Keys.Order(StringComparer.Ordinal)) ||
            !current.Items.ContainsKey(plan.ExistingId!)) throw PersistenceError();
        foreach (var (id, row) in original.Items) {
            var actual = current.Items[id];
            if (id != plan.ExistingId) {
                if (DataJson.Hash(row.OrderBy(p => p.Key, StringComparer.Ordinal).ToDictionary()) !=
                    DataJson.Hash(actual.OrderBy(p => p.Key, StringComparer.Ordinal).ToDictionary())) throw PersistenceError();
                continue;
            }
            // 內部儲存值必須仍是 Closed，且每個保留內容的 rakuya 欄位都必須與儲存前精確一致。
            if (ItemText(actual, "state") != "Closed" || Text(ItemText(actual, "title")) != Text(plan.Facts.Title) ||
                ItemPrice(actual) != plan.Facts.PriceYuan || new[] { "id", "address", "publicUrl", "editUrl" }
                    .Any(k => ItemText(actual, k) != ItemText(row, k)) ||
                ItemText(actual, "seller") != ItemText(row, "seller") && (plan.RakuyaReview!.PreserveOriginal ||
                    ItemText(actual, "seller") != plan.RakuyaReview.ExpectedValues.GetValueOrDefault("contact_name"))) throw PersistenceError();
            if (plan.RakuyaReview!.PreserveOriginal && ItemText(actual, "attributes") != ItemText(row, "attributes")) throw PersistenceError();
        }
    }
    /// <summary>
    /// Each pass must list photos in exactly the target's URL order. The files together must stay
    /// within 100 MB. Each photo must match the plan photo at the same section position:
    /// byte-identical when originals are preserved, visually equal otherwise.
    /// </summary>
    void RequirePersistencePhotos(PortalDraftPlan plan, PortalRakuyaPersistencePass pass, PortalRakuyaPersistenceTarget target) {
        if (pass.HousingPhotos == null || pass.LayoutPhotos == null || pass.HousingPhotos.Length != target.HousingSources.Length ||
            pass.LayoutPhotos.Length != target.LayoutSources.Length ||
            !pass.HousingPhotos.Select(p => p?.SourceUrl).SequenceEqual(target.HousingSources, StringComparer.Ordinal) ||
            !pass.LayoutPhotos.Select(p => p?.SourceUrl).SequenceEqual(target.LayoutSources, StringComparer.Ordinal)) throw PersistenceError();
        long total = 0; var photos = pass.HousingPhotos.Concat(pass.LayoutPhotos).ToArray();
        var expectedIndexes = plan.PhotoSections!.HousingIndexes.Concat(plan.PhotoSections.LayoutIndex is { } layout ? [layout] : []).ToArray();
        if (photos.Length != expectedIndexes.Length) throw PersistenceError();
        for (var i = 0; i < photos.Length; i++) {
            var source = photos[i]; VerifyPersistencePhoto(source); total += source.File.Size;
            if (total > 100L * 1024 * 1024) throw PersistenceError();
            var expected = plan.Photos[expectedIndexes[i]];
            if (plan.RakuyaReview!.PreserveOriginal) {
                if (source.File.Sha256 != expected.Sha256 || source.File.Size != expected.Size) throw PersistenceError();
            } else RequireRakuyaPhotoContent(expected, source.File);
        }
    }
    /// <summary>
    /// Needs two reads with distinct non-empty ids. If the plan is already ClosedVerified, the
    /// proof must hash the same as the stored one and the photos are rechecked, so repeating the
    /// call is harmless. A preserved-original save without an acknowledgement stores the proof but
    /// stays NeedsReview.
    /// </summary>
    public PortalDraftPlan VerifyRakuyaClosed(Guid id, PortalRakuyaPersistenceProof proof, DateTimeOffset now) {
        if (proof == null) throw PersistenceError(); proof = DataJson.Deserialize<PortalRakuyaPersistenceProof>(DataJson.Serialize(proof));
        using var db = store.Open(); using var tx = db.BeginTransaction();
        var plan = Read(db, tx).Single(p => p.Id == id); var target = PersistenceTarget(plan, db, tx, now);
        if (proof.PlanId != plan.Id || proof.ContentHash != plan.ContentHash || proof.SaveStepId != target.SaveStepId ||
            proof.Reads == null || proof.Reads.Length != 2 || proof.Reads.Any(p => p == null || p.ReadId == Guid.Empty) ||
            proof.Reads[0].ReadId == proof.Reads[1].ReadId) throw PersistenceError();
        if (plan.State == PortalDraftState.ClosedVerified) {
            if (plan.RakuyaPersistence == null || DataJson.Hash(plan.RakuyaPersistence) != DataJson.Hash(proof)) throw PersistenceError();
            foreach (var pass in proof.Reads) RequirePersistencePhotos(plan, pass, target);
            return plan;
        }
        var steps = Steps(plan); var save = steps[^1].SaveAcknowledgement; var originalInventory = ReadPersistenceInventory(plan.RakuyaReview!.InventoryJson);
        // notBefore starts at the acknowledgement time, or the save attempt time, and moves to
        // each read's CheckedAt. The second read must therefore start after the first finished.
        string? before = null; var notBefore = save?.ObservedAt ?? target.SaveAttemptAt;
        foreach (var pass in proof.Reads) {
            if (pass.StartedAt < notBefore || pass.CheckedAt < pass.StartedAt || pass.CheckedAt > now ||
                pass.Editor == null || pass.Editor.StartedAt < pass.StartedAt || pass.Editor.CheckedAt > pass.CheckedAt) throw PersistenceError();
            // 無論後續何時查證，網站目前值都必須再次等於預覽值；不是編輯器的歷史值。
            RequireStepView(plan, pass.Editor, pass.StartedAt, pass.Editor.CheckedAt); RequireFinalStepView(plan, pass.Editor, Steps(plan));
            var inventoryBefore = ReadPersistenceInventory(pass.BeforeInventoryJson);
            var inventoryAfter = ReadPersistenceInventory(pass.AfterInventoryJson);
            RequirePersistenceInventory(plan, originalInventory, inventoryBefore);
            RequirePersistenceInventory(plan, originalInventory, inventoryAfter);
            // Within a pass the inventory must not change. Across passes, the second pass's
            // before-inventory must equal the first pass's after-inventory.
            if (inventoryBefore.Canonical != inventoryAfter.Canonical || before != null && before != inventoryBefore.Canonical) throw PersistenceError();
            RequirePersistencePhotos(plan, pass, target);
            notBefore = pass.CheckedAt;
            before = inventoryAfter.Canonical;
        }
        // The first read must have started within 30 minutes of now, and the second must have
        // finished within two minutes.
        if (now - proof.Reads[0].StartedAt > TimeSpan.FromMinutes(30) || now - proof.Reads[1].CheckedAt > TimeSpan.FromMinutes(2))
            throw PersistenceError();
        var firstPhotos = proof.Reads[0].HousingPhotos!.Concat(proof.Reads[0].LayoutPhotos!);
        var secondPhotos = proof.Reads[1].HousingPhotos!.Concat(proof.Reads[1].LayoutPhotos!);
        // Both reads already matched the target's photo count, so Zip pairs every photo. The two
        // downloads of each photo must be identical.
        if (firstPhotos.Zip(secondPhotos).Any(p => p.First.File.Sha256 != p.Second.File.Sha256 || p.First.File.Size != p.Second.File.Size)) throw PersistenceError();
        var updated = plan.RakuyaReview.PreserveOriginal && save == null ? plan with { State = PortalDraftState.NeedsReview,
            Error = "兩次讀回的原圖文、照片及點數均一致，仍需樂屋的儲存成功回報確認。請保留原紀錄，不要再次儲存。",
            RakuyaPersistence = proof } : plan with { State = PortalDraftState.ClosedVerified, VerifiedAt = now, Error = null, RakuyaPersistence = proof };
        Write(db, tx, updated); tx.Commit(); return updated;
    }
    /// <summary>
    /// Identical hash and size pass at once. Otherwise both images are decoded, and the download
    /// must be at least min(original, 160) wide and min(original, 90) high, with an aspect ratio
    /// within 1%. Both are then reduced to 64×64 colour cells and compared.
    /// </summary>
    static void RequireRakuyaPhotoContent(PhotoFile approved, PhotoFile downloaded) {
        PublicationService.VerifyPhoto(approved);
        if (approved.Sha256 == downloaded.Sha256 && approved.Size == downloaded.Size) return;
        static SkiaSharp.SKColor[] Sample(SkiaSharp.SKBitmap bitmap) {
            var source = bitmap.Pixels; var result = new SkiaSharp.SKColor[64 * 64];
            for (var x = 0; x < 64; x++) for (var y = 0; y < 64; y++) {
                // Cell (x, y) averages source columns from y*W/64 to (y+1)*W/64 and rows from
                // x*H/64 to (x+1)*H/64, taking at least one pixel. Example: width 1280 gives 20
                // columns per cell, and width 32 reuses each column for two cells.
                var x0 = y * bitmap.Width / 64; var x1 = Math.Max(x0 + 1, (y + 1) * bitmap.Width / 64);
                var y0 = x * bitmap.Height / 64; var y1 = Math.Max(y0 + 1, (x + 1) * bitmap.Height / 64);
                long r = 0, g = 0, b = 0, count = 0;
                for (var row = y0; row < y1; row++) for (var column = x0; column < x1; column++) {
                    // Alpha is composited over white, so a fully transparent pixel counts as 255
                    // in every channel.
                    var source2 = source[row * bitmap.Width + column]; r += (source2.Red * source2.Alpha + 255 * (255 - source2.Alpha)) / 255;
                    g += (source2.Green * source2.Alpha + 255 * (255 - source2.Alpha)) / 255;
                    b += (source2.Blue * source2.Alpha + 255 * (255 - source2.Alpha)) / 255; count++;
                }
                result[x * 64 + y] = new((byte)(r / count), (byte)(g / count), (byte)(b / count));
            }
            return result;
        }
        using var original = MarketingMedia.ReadPhoto(approved.Path);
        using var downloadedBitmap = MarketingMedia.ReadPhoto(downloaded.Path);
        if (downloadedBitmap.Width < Math.Min(original.Width, 160) || downloadedBitmap.Height < Math.Min(original.Height, 90) ||
            Math.Abs((double)downloadedBitmap.Width / downloadedBitmap.Height / ((double)original.Width / original.Height) - 1) > 0.01) throw PersistenceError();
        var expected = Sample(original); var actual = Sample(downloadedBitmap);
        double difference = 0, squared = 0; var regions = new double[64];
        for (var i = 0; i < expected.Length; i++) {
            var a = expected[i]; var b = actual[i];
            var channels = new[] { Math.Abs(a.Red - b.Red), Math.Abs(a.Green - b.Green), Math.Abs(a.Blue - b.Blue) };
            // i/64 is the cell row and i%64 the cell column, so each region is an 8×8 block of
            // cells. Example: i = 593 is row 9, column 17, which is region 1*8 + 2 = 10.
            var region = i / 64 / 8 * 8 + i % 64 / 8;
            foreach (var value in channels) { difference += value; squared += (long)value * value; regions[region] += value; }
        }
        // Fails when the mean channel difference exceeds 3, the RMS exceeds 8, or any region's
        // mean exceeds 8. A region's sum covers 64 cells × 3 channels = 192 values. Example: every
        // channel off by 4 fails the first test.
        if (difference / (64 * 64 * 3) > 3 || Math.Sqrt(squared / (64 * 64 * 3)) > 8 || regions.Any(t => t / 192 > 8))
            throw PersistenceError();
    }
    /// <summary>
    /// Lets a caller check that the property, brand and photos are unchanged before assembling
    /// resolution evidence.
    /// </summary>
    public void ValidateSaveResolutionSource(Guid planId) => ValidateRecoverySource(Get(planId));
    /// <summary>
    /// Records once per plan the reviewed proof that the original Sale591 save input was accounted
    /// for. The evidence must repeat the plan's submit and continue times and hashes. It must be
    /// reviewed after the latest submission or continuation and no later than now, with two
    /// 64-character hex hashes. Registering identical evidence again returns the stored record, and
    /// different evidence is refused.
    /// </summary>
    public PortalSaveInputResolution RegisterSaveInputResolution(Guid planId, PortalSaveInputEvidence evidence, DateTimeOffset now) {
        using var db = store.Open(); using var tx = db.BeginTransaction();
        var plan = Read(db, tx).Single(p => p.Id == planId);
        if (plan.Identity.Portal != PropertyPortal.Sale591 || plan.State != PortalDraftState.NeedsReview ||
            plan.ExistingId == null || plan.ExternalId != plan.ExistingId || plan.SubmittedAt != evidence.SubmittedAt ||
            evidence.ContinuedAt != plan.ContinuedAt || evidence.SourceHash != plan.SourceHash || evidence.ContentHash != plan.ContentHash ||
            evidence.ReviewedAt < (plan.ContinuedAt ?? plan.SubmittedAt) || evidence.ReviewedAt > now ||
            !Sha(evidence.OriginalReceiptSha256) || !Sha(evidence.ProofSha256)) throw new InvalidOperationException("原儲存輸入的證明與這筆作業不符，仍只能查證。");
        // The recovery tables are created on first use, so readers elsewhere check that they exist
        // before querying.
        ValidateRecoverySource(plan); EnsureSaveRecoveryTables(db, tx);
        var existing = LocalStore.ReadJson<PortalSaveInputResolution>(db, tx, "SELECT data_json FROM PortalSaveResolutions WHERE plan_id=$p", ("$p", planId.ToString()));
        if (existing != null) {
            if (existing.Evidence != evidence) throw new InvalidOperationException("原結果處理紀錄不可覆寫，請先查看原接續紀錄。");
            tx.Commit(); return existing;
        }
        var resolution = new PortalSaveInputResolution(Guid.NewGuid(), planId, evidence);
        LocalStore.Execute(db, tx, "INSERT INTO PortalSaveResolutions VALUES($id,$p,$json)",
            ("$id", resolution.Id.ToString()), ("$p", planId.ToString()), ("$json", DataJson.Serialize(resolution)));
        tx.Commit(); return resolution;
    }
    public PortalSaveInputResolution? GetSaveInputResolution(Guid planId) {
        using var db = store.Open();
        // Returns null when the table has not been created, which means no resolution was ever
        // registered.
        return SaveRecoveryTableExists(db, null, "PortalSaveResolutions")
            ? LocalStore.ReadJson<PortalSaveInputResolution>(db, null, "SELECT data_json FROM PortalSaveResolutions WHERE plan_id=$p", ("$p", planId.ToString()))
            : null;
    }
    public PortalSaveOperation? GetSaveOperation(Guid planId) {
        using var db = store.Open(); return SaveRecoveryTableExists(db, null, "PortalSaveOperations")
            ? LocalStore.ReadJson<PortalSaveOperation>(db, null, "SELECT data_json FROM PortalSaveOperations WHERE plan_id=$p", ("$p", planId.ToString())) : null;
    }
    /// <summary>
    /// A one-time transition for a registered resolution. The plan must still match the resolution,
    /// with hashes compared case-insensitively. There must be fresh proof that the editor is
    /// unchanged and unsaved, with no photos and an unchanged balance. The preview must be reviewed
    /// after the resolution, and an inventory must show one closed match. It inserts a Running
    /// operation and returns the plan to Submitted.
    /// </summary>
    public PortalSaveOperation ConsumeSaveInputResolution(Guid resolutionId, string originalReceiptSha256, string proofSha256,
        PortalSaveRecoveryReadback evidence, DateTimeOffset now) {
        using var db = store.Open(); using var tx = db.BeginTransaction();
        // Both recovery tables are created together, so if PortalSaveResolutions exists, the
        // PortalSaveOperations query below can run.
        if (!SaveRecoveryTableExists(db, tx, "PortalSaveResolutions")) throw new InvalidOperationException("尚未有已查明的原儲存結果，不能接續。");
        var resolution = LocalStore.ReadJson<PortalSaveInputResolution>(db, tx, "SELECT data_json FROM PortalSaveResolutions WHERE id=$id", ("$id", resolutionId.ToString())) ?? throw new InvalidOperationException("找不到原結果處理紀錄。");
        var plans = Read(db, tx); var plan = plans.Single(p => p.Id == resolution.PlanId);
        var current = evidence.Inventory; var accepted = resolution.Evidence;
        if (plan.State != PortalDraftState.NeedsReview || plan.Identity.Portal != PropertyPortal.Sale591 || plan.ExistingId == null ||
            plan.ExternalId != plan.ExistingId || plan.SubmittedAt != accepted.SubmittedAt || plan.ContinuedAt != accepted.ContinuedAt ||
            plan.ContentHash != accepted.ContentHash || plan.SourceHash != accepted.SourceHash ||
            !string.Equals(originalReceiptSha256, accepted.OriginalReceiptSha256, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(proofSha256, accepted.ProofSha256, StringComparison.OrdinalIgnoreCase) || accepted.ReviewedAt > now ||
            !evidence.BalanceUnchanged || !evidence.SameUnappliedEditor || evidence.PhotoCount != 0 ||
            evidence.CheckedAt < (accepted.ContinuedAt ?? accepted.SubmittedAt) || evidence.CheckedAt > now || now - evidence.CheckedAt > TimeSpan.FromSeconds(60) ||
            evidence.PreviewReviewedAt < accepted.ReviewedAt || evidence.PreviewReviewedAt > now || now - evidence.PreviewReviewedAt > TimeSpan.FromMinutes(30) ||
            Identity(current.Identity) != plan.Identity || !current.Complete || current.CheckedAt > now ||
            now - current.CheckedAt > TimeSpan.FromSeconds(60) || current.Matches.Length != 1 ||
            current.Matches[0].Id != plan.ExistingId || !current.Matches[0].Closed) throw new InvalidOperationException("原證明、重新核對圖文或網站資料不符，這次不接續。");
        // Any operation already linked to this resolution or plan blocks a second run. The UNIQUE
        // columns enforce the same rule in the database.
        if (LocalStore.ReadJson<PortalSaveOperation>(db, tx, "SELECT data_json FROM PortalSaveOperations WHERE resolution_id=$id OR plan_id=$p",
            ("$id", resolutionId.ToString()), ("$p", plan.Id.ToString())) != null) throw new InvalidOperationException("這筆接續已開始，只能查證結果，不能再執行一次。");
        if (plans.Any(p => p.Id != plan.Id && p.Identity == plan.Identity && (p.State is PortalDraftState.Submitted or PortalDraftState.NeedsReview || p.ExternalId == plan.ExistingId)))
            throw new InvalidOperationException("原帳號另有待查證作業或相同編號，這次不接續。");
        ValidateRecoverySource(plan);
        var operation = new PortalSaveOperation(Guid.NewGuid(), plan.Id, resolution.Id, now, PortalSaveOperationState.Running, null, null);
        LocalStore.Execute(db, tx, "INSERT INTO PortalSaveOperations VALUES($id,$p,$r,$state,$json)",
            ("$id", operation.Id.ToString()), ("$p", plan.Id.ToString()), ("$r", resolution.Id.ToString()), ("$state", operation.State.ToString()), ("$json", DataJson.Serialize(operation)));
        Write(db, tx, plan with { State = PortalDraftState.Submitted, Error = null });
        tx.Commit(); return operation;
    }
    /// <summary>
    /// verified=true is accepted only after VerifyClosed has made the plan ClosedVerified, and it
    /// marks the operation Verified. verified=false cannot overwrite a verified result. It stores
    /// the reason on the operation, and moves the plan to NeedsReview only if the plan is still
    /// pending.
    /// </summary>
    public void FinishSaveOperation(Guid operationId, bool verified, string? error, DateTimeOffset now) {
        using var db = store.Open(); using var tx = db.BeginTransaction();
        if (!SaveRecoveryTableExists(db, tx, "PortalSaveOperations")) throw new InvalidOperationException("找不到接續紀錄。");
        var operation = LocalStore.ReadJson<PortalSaveOperation>(db, tx, "SELECT data_json FROM PortalSaveOperations WHERE id=$id", ("$id", operationId.ToString())) ?? throw new InvalidOperationException("找不到接續紀錄。");
        var plan = Read(db, tx).Single(p => p.Id == operation.PlanId);
        if (now < operation.StartedAt || (verified && plan.State != PortalDraftState.ClosedVerified) ||
            (!verified && (operation.State == PortalSaveOperationState.Verified || plan.State == PortalDraftState.ClosedVerified)))
            throw new InvalidOperationException("接續結果尚未全部查證，不可標記成功或改寫已查證結果。");
        if (verified) { CompleteSaveOperations(db, tx, plan.Id, now); tx.Commit(); return; }
        // A blank error gets the default message. A long one is cut to 1900 characters. Example: a
        // 2500-character error keeps its first 1900.
        var reason = string.IsNullOrWhiteSpace(error) ? "接續結果未確認，請只查證原筆資料。" : error[..Math.Min(error.Length, 1900)];
        WriteSaveOperation(db, tx, operation with { State = PortalSaveOperationState.NeedsReview, Error = reason });
        if (plan.State is PortalDraftState.Submitted or PortalDraftState.NeedsReview) Write(db, tx, plan with { State = PortalDraftState.NeedsReview, Error = reason });
        tx.Commit();
    }
    void ValidateRecoverySource(PortalDraftPlan plan) {
        VerifyPhotos(plan);
        if (SourceHash(store.GetProperty(plan.PropertyId), store.GetBrand()) != plan.SourceHash)
            throw new InvalidOperationException("原物件、品牌或照片已變動，不能接續原圖文。");
    }
    static bool Sha(string value) => Regex.IsMatch(value, @"\A[0-9a-fA-F]{64}\z");
    static bool SaveRecoveryTableExists(SqliteConnection db, SqliteTransaction? tx, string name) {
        using var cmd = LocalStore.Command(db, tx, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$n", ("$n", name));
        // A name is counted as an existing table only when exactly one sqlite_master row of type
        // table has it.
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
    }
    /// <summary>
    /// The UNIQUE plan_id and resolution_id columns mean at most one resolution and one operation
    /// per plan, and each resolution is consumed by one operation.
    /// </summary>
    static void EnsureSaveRecoveryTables(SqliteConnection db, SqliteTransaction? tx) => LocalStore.Execute(db, tx,
        """
        CREATE TABLE IF NOT EXISTS PortalSaveResolutions(id TEXT PRIMARY KEY,plan_id TEXT NOT NULL UNIQUE REFERENCES PortalDrafts(id),data_json TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS PortalSaveOperations(id TEXT PRIMARY KEY,plan_id TEXT NOT NULL UNIQUE REFERENCES PortalDrafts(id),resolution_id TEXT NOT NULL UNIQUE REFERENCES PortalSaveResolutions(id),state TEXT NOT NULL,data_json TEXT NOT NULL);
        """);
    static void WriteSaveOperation(SqliteConnection db, SqliteTransaction? tx, PortalSaveOperation operation) => LocalStore.Execute(db, tx,
        "UPDATE PortalSaveOperations SET state=$state,data_json=$json WHERE id=$id", ("$state", operation.State.ToString()), ("$json", DataJson.Serialize(operation)), ("$id", operation.Id.ToString()));
    /// <summary>
    /// Does nothing when the table is absent or the plan has no operation. An operation that is
    /// already Verified keeps its first FinishedAt.
    /// </summary>
    static void CompleteSaveOperations(SqliteConnection db, SqliteTransaction? tx, Guid planId, DateTimeOffset now) {
        if (!SaveRecoveryTableExists(db, tx, "PortalSaveOperations")) return;
        var operation = LocalStore.ReadJson<PortalSaveOperation>(db, tx, "SELECT data_json FROM PortalSaveOperations WHERE plan_id=$p", ("$p", planId.ToString()));
        if (operation != null && operation.State != PortalSaveOperationState.Verified) WriteSaveOperation(db, tx, operation with { State = PortalSaveOperationState.Verified, FinishedAt = now, Error = null });
    }
    static void RecoverSaveOperations(SqliteConnection db, SqliteTransaction? tx) {
        if (!SaveRecoveryTableExists(db, tx, "PortalSaveOperations")) return;
        using var cmd = LocalStore.Command(db, tx, "SELECT data_json FROM PortalSaveOperations WHERE state='Running'");
        using var reader = cmd.ExecuteReader();
        var running = new List<PortalSaveOperation>();
        while (reader.Read()) running.Add(DataJson.Deserialize<PortalSaveOperation>(reader.GetString(0)));
        // Rows are collected and the reader is closed before any UPDATE runs on the same
        // connection.
        reader.Close();
        foreach (var operation in running) WriteSaveOperation(db, tx, operation with { State = PortalSaveOperationState.NeedsReview, Error = "上次接續中斷，請只查證原筆結果。" });
    }
    internal static string Html(string value) => System.Net.WebUtility.HtmlEncode(value);
    /// <summary>
    /// Inlines each photo file as a base64 data URI so the review HTML needs no other files. A .png
    /// extension gives an image/png URI, and any other extension gives image/jpeg. Labels are
    /// HTML-encoded and numbered from 1.
    /// </summary>
    internal static string ReviewPhotoFigures(PortalRakuyaReviewPhoto[] photos, string label) => string.Concat(photos.Select((p, i) =>
        $"<figure><img alt=\"{Html(label)} {i + 1}\" src=\"data:image/{(Path.GetExtension(p.File.Path) == ".png" ? "png" : "jpeg")};base64,{Convert.ToBase64String(File.ReadAllBytes(p.File.Path))}\"><figcaption>{Html(label)} {i + 1}</figcaption></figure>"));
}
