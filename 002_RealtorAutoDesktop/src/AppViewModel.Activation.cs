/*
 * Turns a synced field draft into a formal property, activates a property for scheduled postings
 * within the member's plan limits, and captures a portal review before preparing a listing draft
 * plan. Conversion re-syncs with the cloud and goes ahead only when the cached copy, the cloud
 * copy and the version expected before the sync all agree. Activation may wait for a cleanup
 * restart, or record a waiting request when the region or cover photo is missing. Otherwise it
 * builds marketing assets, prepares a publication snapshot and passes that snapshot to the
 * scheduler. Every step works through the shared Store and the stop token.
 */
using System.IO;
using RealtorAuto.Core;
using RealtorAuto.Automation;

namespace RealtorAuto.Desktop;

public sealed partial class AppViewModel : Notify, IDisposable
{
    public async Task<PortalDraftPlan> PrepareRakuyaDraftFrozenAsync((PropertyDraft Item, PortalRakuyaInventoryItem? Source, PortalRakuyaAccount Alias, int? Layout) input,
        PortalEntrustment entrustment, string? existingId, bool preserveOriginal = false)
    {
        var journal = new PortalDrafts(Store);
        // The review is captured at the current time, its progress shown as status messages, before the
        // journal call, so the prepared plan is built from this captured review.
        var review = await new RealtorAuto.Automation.PortalRakuyaReviewPreparation(Store).CaptureAsync(
            input.Item.Facts,
            input.Source,
            input.Alias,
            input.Layout,
            DateTimeOffset.UtcNow,
            message => Message = message,
            stop.Token,
            preserveOriginal);
        return journal.Prepare(
            input.Item.Id,
            new PortalIdentity(PropertyPortal.Rakuya, input.Alias.Alias),
            entrustment,
            DateTimeOffset.UtcNow,
            existingId,
            input.Layout,
            review,
            false);
    }

    public async Task ConvertFieldDraftAsync(Guid id)
    {
        var member = FieldMember();
        var document = FieldCache.Get(member, id) ?? throw new InvalidOperationException("找不到這筆現場草稿，請重新同步。");
        // A pending local edit should raise the version by one once it syncs: version 4 with a
        // pending edit requires 5 from the cloud.
        var required = document.Version + (document.Pending ? 1 : 0);
        var cloudDocuments = await SyncFieldDraftsAsync(true);
        // The member can change during the awaited sync; stopping here keeps one member's draft
        // out of another member's properties.
        if (FieldMember() != member) throw new InvalidOperationException("會員已切換，這次未轉成正式物件。");
        // A null result means the sync could not reach the cloud, so the newest data cannot be
        // confirmed.
        if (cloudDocuments == null)
            throw new InvalidOperationException(
                "草稿已保存在本機。暫時無法向雲端確認最新資料，請在連線恢復後再轉成正式物件。");
        var cloudDocument = cloudDocuments.SingleOrDefault(item => item.Id == id)
                             ?? throw new InvalidOperationException(
                                 "雲端未回傳這筆草稿。請重新同步並確認草稿後再轉成正式物件。");

        // The cache is read again because the sync may have updated it or flagged a conflict.
        var cached = FieldCache.Get(member, id)
                      ?? throw new InvalidOperationException("找不到這筆現場草稿，請重新同步。");
        if (cached.Pending || cached.ConflictJson != null)
            throw new InvalidOperationException("請先完成草稿同步及修改衝突處理。");
        var issues = FieldSchema.AdvertisingIssues(cloudDocument);
        if (issues.Length > 0) throw new InvalidOperationException(string.Join("\n", issues));
        // Both the cloud version and the cached version must match what was expected; any newer
        // edit that arrived during the sync makes them differ.
        if (cloudDocument.Version != required || cached.Version != cloudDocument.Version)
            throw new InvalidOperationException($"這筆草稿剛有更新。請開啟草稿重新核對最新資料，再按「儲存並轉成正式物件」。");

        // Only undeleted advertising photos are kept, with the cover first and the rest in order:
        // a cover at order 2 with others at 1 and 3 gives 2, 1, 3.
        var originals = cloudDocument.Photos.Where(p => !p.Deleted && p.Purpose == FieldPhotoPurpose.Advertisement)
            .OrderByDescending(p => p.Cover).ThenBy(p => p.Order).Select(p => FieldCache.Media(member, cloudDocument.Id, p.Id)).ToArray();
        // Each photo path must already exist locally before anything is saved.
        if (originals.Any(p => p == null || !File.Exists(p)))
            throw new InvalidOperationException("廣告照片還沒完整下載到這台電腦，請等同步完成。");
        if (originals.Length > 30)
            throw new InvalidOperationException(
                "既有廣告流程最多30張照片；請先調整廣告用途的張數，其他照片可保留為內部紀錄。");
        var existing = Store.GetProperties(true).FirstOrDefault(item => item.Id == cloudDocument.Id);
        // Fields of an existing property are carried over; only facts and original photos are
        // replaced.
        var property = (existing ?? new PropertyDraft { Id = cloudDocument.Id }) with
        {
            Facts = FieldSchema.PublicFacts(cloudDocument), OriginalPhotos = originals.Select(p => p!).ToArray()
        };
        var edited = false;
        if (existing == null)
        {
            Store.PromoteFieldProperty(property);
        }
        else
        {
            edited = Store.SaveEditedProperty(property, existing);
        }
        // The list must be refreshed first, because Single throws if the new property is not yet
        // in Properties.
        RefreshLocal(); SelectedProperty = Properties.Single(item => item.Id == cloudDocument.Id);
        RefreshFieldRows(); ShowFieldDrafts = false;
        Message = edited
            ? "已儲存正式物件的修改。原排程已停止，要用新資料刊登時請再勾選啟用。"
            : "已儲存為正式物件，現在可在物件清單查看。啟用和刊登由你另外決定。";
    }

    public async Task<string> EnablePropertyAsync(Guid propertyId, string? requestedBy = null)
    {
        var member = cloud.Member ?? throw new InvalidOperationException("請先登入會員。");
        if (requestedBy == null)
        {
            var cleanup = new PropertyCleanup(Store);
            if (cleanup.HasStoppedRequest(propertyId, member.Id)
                && cleanup.RequestRestartAfterCleanup(propertyId, member.Id, DateTimeOffset.UtcNow))
                return "已安排清理完成後自動啟用。舊刊登仍待確認，物件目前停用。";
        }
        // The count covers properties already enabled: with a limit of 3 and 3 enabled, the call
        // throws.
        if (member.MaxProperties is int limit && new PropertyAutomation(Store).EnabledIds().Count >= limit)
            throw new InvalidOperationException($"目前方案最多啟用 {limit} 筆物件。");

        // When the property is open in the editor on a direct call, the editor is saved first so
        // unsaved changes are included.
        var draft = requestedBy == null && SelectedProperty?.Id == propertyId
            ? SaveEditor(false)
            : Store.GetProperty(propertyId);
        if (FacebookUrls.IsListing(draft.Facts.SourceUrl))
        {
            // For a listing source URL, missing facts are filled from the imported title, price
            // and features, and a blank region is derived from the address or title.
            var imported = MarketplaceImportFacts.Read(draft.Facts.ListingTitle, draft.Facts.PriceYuan,
                draft.Facts.Features, draft.Facts.SourceUrl, "");
            var facts = imported == null ? draft.Facts : MarketplaceImportFacts.FillMissing(draft.Facts, imported);
            if (string.IsNullOrWhiteSpace(facts.Region))
                facts = facts with { Region = MarketplaceImportFacts.City(facts.Address, facts.Title) };
            // The property is saved only when the filled facts hash differently from the current
            // ones.
            if (DataJson.Hash(facts) != DataJson.Hash(draft.Facts))
            {
                var previous = draft;
                draft = draft with { Facts = facts };
                Store.SaveEditedProperty(draft, previous);
            }
            if (draft.Facts.Region.Length == 0 || draft.OriginalPhotos.Length == 0)
            {
                var missing = string.Join("、", new[]
                {
                    draft.Facts.Region.Length == 0 ? "縣市" : null,
                    draft.OriginalPhotos.Length == 0 ? "首圖" : null
                }.OfType<string>());
                var waiting = $"已勾選，等待補齊{missing}。工作台會從原刊登補查，也可以在「房屋資料與照片」直接填寫。";
                // A direct call records a new activation request; a requested call only updates
                // the waiting description.
                if (requestedBy == null)
                    Store.RequestActivation(draft.Id, member.Id, waiting, DateTimeOffset.UtcNow);
                else
                    Store.DescribeRequestedActivation(draft.Id, member.Id, waiting);
                return waiting;
            }
        }
        if (draft.Archived)
        {
            draft = draft with { Archived = false };
            Store.SaveProperty(draft);
        }

        // Assets are built off the UI thread, and cancellation is checked again before the
        // snapshot is prepared.
        var assets = await Task.Run(() => MarketingMedia.Generate(draft, Store.GetBrand(), Path.Combine(Store.Workspace, "rendered")), stop.Token);
        stop.Token.ThrowIfCancellationRequested();
        var snapshot = new PublicationService(Store).Prepare(draft.Id, DateTimeOffset.UtcNow, assets.Photos);
        if (SelectedProperty?.Id == draft.Id) VersionDetails = Versions(draft.Id);
        var socialRotation = InstagramRotationEnabled || ThreadsRotationEnabled;
        var result = new PropertyAutomation(Store).Enable(snapshot.Id, DateTimeOffset.UtcNow, member.MaxProperties,
            member.MaxFacebookAccounts, socialRotation, SocialJournal().MemberKey, requestedBy);
        // With no scheduled accounts, only the social rotation message is shown.
        return result.Accounts.Length == 0
            ? "物件已啟用。開啟的 Instagram／Threads 會依序輪播。"
            : $"物件已啟用。已安排 {result.Listings} 筆 Marketplace 刊登、{result.Shares} 筆社團分享。"
              + (result.WaitingGroups.Length == 0 ? "" : $"另有 {result.WaitingGroups.Length} 個社團正在等候已入會帳號。")
              + (TimelineRotationEnabled ? " 已加入個人動態牆輪播。" : "")
              + (socialRotation ? " 也已列入 Instagram／Threads 輪播。" : "");
    }
}
