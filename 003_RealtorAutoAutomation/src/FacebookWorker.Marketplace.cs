/*
 * The queued Marketplace steps of FacebookWorker: publishing a snapshot as a listing, sending the
 * plan's due shares as one "在更多地方上架" batch, and deleting the plan's listing. Each follows the
 * ledger's intent order: begin the intent, act, mark it submitted just before the click that sends,
 * read the result back and record it; any failure marks the intent failed (or unknown once sent).
 */
using System.Globalization;
using Microsoft.Playwright;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

public sealed partial class FacebookWorker
{
    /// <summary>
    /// Publishes the snapshot as a new Marketplace listing. A similar listing already on the seller
    /// page is imported and used instead, and false is returned with nothing sent.
    /// </summary>
    internal async Task<bool> PublishAsync(PublicationPlan plan, PublicationSnapshot snapshot, CancellationToken ct)
    {
        if (session.Account.Id != plan.AccountId) throw new InvalidOperationException("作業帳號不符。");
        if (await MarketplaceSellerLookup.FindExistingBeforePublishAsync(session, snapshot, ct) is { } existing)
        {
            store.UseImportedListing(null, plan, snapshot, existing, DateTimeOffset.UtcNow);
            return false;
        }
        var page = session.WorkPage;
        var intent = ledger.Begin(plan, snapshot, ActionKind.Publish, null, DateTimeOffset.UtcNow, jitterSeconds, taskId);
        var submitted = false;
        try
        {
            await page.GotoAsync("https://www.facebook.com/marketplace/create/item", new() { WaitUntil = WaitUntilState.DOMContentLoaded });
            await guard.VerifyAsync(ct);
            var upload = page.Locator("input[type=file][accept*='image']");
            if (await upload.CountAsync() != 1) throw new NeedsUserException("無法唯一辨識 Marketplace 的照片上傳欄，尚未發佈。");
            await upload.SetInputFilesAsync(snapshot.Photos.Select(p => p.Path));
            await FacebookUi.FillAsync(page, snapshot.Title, "標題", "Title");
            await FacebookUi.FillAsync(page, snapshot.PriceYuan.ToString(CultureInfo.InvariantCulture), "價格", "Price");
            await MarketplaceLocation.SelectAsync(page, snapshot.Region, ct);
            await EnsureDetailsVisibleAsync(page);
            var description = await FacebookUi.UniqueVisibleAsync(DescriptionField(page), "說明欄位");
            await description.FillAsync(snapshot.Description);
            if (!SameFormDescription(await description.InputValueAsync(), snapshot.Description))
                throw new NeedsUserException("Marketplace 說明欄位與確認的內容不同，尚未發佈。");
            await FacebookUi.TryClickAsync(page, "下一步", "Next");
            var publish = await FacebookUi.UniqueVisibleAsync(page.GetByRole(AriaRole.Button,
                new() { NameRegex = FacebookUi.Names("發佈", "發布", "Publish") }), "Marketplace 發佈按鈕");
            await guard.VerifyAsync(ct);
            // Submitted before the click: an interruption after it leaves the intent unknown, to be
            // checked, never sent again.
            ledger.MarkSubmitted(intent.Id, DateTimeOffset.UtcNow);
            submitted = true;
            await FacebookClick.ClickFacebookAsync(publish);
            ledger.RecordSendClicks([intent.Id], DateTimeOffset.UtcNow);
            var current = ledger.GetIntents(plan.AccountId).Single(i => i.Id == intent.Id);
            var (url, state) = await ReadSubmittedListingAsync(current, ct);
            await SaveEvidenceAsync(intent.Id, url, state.ToString(), ct);
            ledger.RecordListing(current, url, state, DateTimeOffset.UtcNow);
            return true;
        }
        catch (Exception error)
        {
            var message = submitted && error is PlaywrightException or System.TimeoutException
                ? "剛才可能已送出，但還沒找到可確認的 Marketplace 刊登網址。請先到 Facebook 查看結果，軟體不會直接重送。" : error.Message;
            FailIntent(intent.Id, error, message);
            if (message != error.Message) throw new NeedsUserException(message);
            throw;
        }
    }

    /// <summary>
    /// Sends the due shares of this snapshot and account as one batch from the verified listing's
    /// seller drawer. Returns false, with those shares deferred, when the listing is not verified
    /// yet, the quota is used up, or the picker offers nothing to tick.
    /// </summary>
    internal async Task<bool> ShareBatchAsync(PublicationPlan plan, PublicationSnapshot snapshot, CancellationToken ct)
    {
        if (session.Account.Id != plan.AccountId) throw new InvalidOperationException("作業帳號不符。");
        var now = DateTimeOffset.UtcNow;
        var queue = new SchedulerQueue(store);
        var plans = publications.ActiveSharePlans(snapshot.Id, plan.AccountId);
        var due = queue.DueTasks(now, WorkQueue.Scheduled)
            .Where(t => t.Kind == ActionKind.Share && plans.ContainsKey(t.PlanId)).DistinctBy(t => t.GroupId).ToArray();
        bool Skip(string reason, DateTimeOffset until)
        {
            queue.DeferQueuedShares(due.Select(t => t.Id), reason, until);
            return false;
        }
        // Shares wait for a verified listing of this snapshot.
        if (!new PropertyAutomation(store).ListingReadyForShare(snapshot, plan.AccountId)
            || ledger.GetListing(snapshot.PropertyId, plan.AccountId) is not (var listingId, var listingUrl, "Verified"))
            return Skip("等待 Marketplace 刊登查證後再分享。", now.AddMinutes(10));
        if (ledger.CheckNativeBatchQuota(snapshot.PropertyId, plan.AccountId, now) is { Allowed: false } quota)
            return Skip(quota.Reason, quota.EarliestAt);
        var history = new NativePickerHistory(store, now);
        var known = store.GetGroups();
        var candidates = due.Where(t => history.Available(t.GroupId, snapshot.PropertyId, t.JitterSeconds))
            .Select(t => store.GetGroup(t.GroupId)).ToArray();
        var target = ledger.NativeBatchTarget(snapshot.PropertyId, plan.AccountId, candidates.Length, now, out var roundRemaining);
        if (target == 0) return Skip("社團分享間隔或本輪額度未到，稍後再分享。", now.AddMinutes(10));
        ILocator picker;
        string[] prior;
        try
        {
            var seller = await MarketplaceGroupBatch.OpenSellerAsync(session, snapshot, listingUrl, ct);
            prior = (await MarketplaceGroupBatch.ReadPlacesAsync(seller, listingId)).Rows.Select(r => r.PostId).ToArray();
            picker = await MarketplaceGroupBatch.OpenPickerAsync(session, seller, listingId, checkingPicker: false);
        }
        catch (SharePickerUnavailableException unavailable)
        {
            return Skip(unavailable.Message, (unavailable as SharePickerThrottleException)?.Until ?? now + SchedulerQueue.PickerRetryInterval);
        }
        MarketplaceGroupBatch.PickerSummary summary = null!;
        var chosen = await MarketplaceGroupBatch.ChooseAsync(picker, candidates, known, target, ct,
            observed: report => summary = report, priority: group => history.UsesToday(group.Id));
        var reason = PickerExclusionSummary.Build(summary, known.Where(g => g.Enabled).Select(g => g.Id).ToHashSet(),
            id => due.Any(t => t.GroupId == id), candidates.Select(g => g.Id).ToHashSet(),
            id => history.DailyLimitReached(id, snapshot.PropertyId), roundRemaining).Reason;
        NativePickerHistory.Record(store, plan.AccountId, listingId, now, summary.ReachedEnd, summary.NamesHash, summary.VisibleGroupIds, summary.SearchVisible);
        queue.RecordPickerResult(plan.AccountId, listingId, candidates.Length, summary.Offered, summary.Matched,
            summary.ExcludedByQuota, summary.Checked, reason, now);
        queue.RecordCompletedPicker(plan.AccountId, listingId);
        batchSelected?.Invoke(chosen.Length);
        if (chosen.Length == 0)
        {
            await session.WorkPage.Keyboard.PressAsync("Escape");
            return Skip(reason, now.AddMinutes(10));
        }
        var submit = await MarketplaceGroupBatch.ReadyButtonAsync(picker);
        await MarketplaceGroupBatch.VerifySelectionAsync(picker, chosen.Select(store.GetGroup).ToArray(), ct, known);
        await guard.VerifyAsync(ct);
        var ids = ledger.SubmitShareBatch(plan, snapshot, listingId, chosen.Select(id => due.First(t => t.GroupId == id)).ToArray(),
            DateTimeOffset.UtcNow, prior, shortReason: reason);
        await FacebookClick.ClickFacebookAsync(submit);
        ledger.RecordSendClicks(ids, DateTimeOffset.UtcNow);
        return true;
    }

    /// <summary>
    /// Deletes the task's bound Marketplace listing: with every group place for a cleanup target,
    /// the Marketplace place alone otherwise (a renewal). When Facebook reports nothing, the
    /// listing is reopened, and one that no longer opens at its address is recorded deleted.
    /// </summary>
    internal async Task DeleteListingAsync(PublicationPlan plan, PublicationSnapshot snapshot, bool renewal, CancellationToken ct)
    {
        if (session.Account.Id != plan.AccountId || taskId is not { } task) throw new InvalidOperationException("作業帳號不符。");
        var cleanup = new PropertyCleanup(store);
        if (cleanup.DeletionsPaused) throw new NeedsUserException("已暫停 Facebook 刪除。");
        var listingId = cleanup.BoundListing(task) ?? throw new NeedsUserException("原清理目標已變更，已保留原刊登。");
        var target = cleanup.Target(task);
        var whole = target is not null;
        var url = target ?? $"https://www.facebook.com/marketplace/item/{listingId}/";
        var sellerTitle = store.ImportedSellerTitle(listingId) ?? snapshot.Title;
        var page = session.WorkPage;
        await page.GotoAsync(url, new() { WaitUntil = WaitUntilState.DOMContentLoaded });
        await guard.VerifyAsync(ct);
        if (TryListing(page.Url) != TryListing(url)) throw new NeedsUserException("Facebook 顯示的商品編號與原刊登不同。");
        var intent = ledger.Begin(plan, snapshot, ActionKind.DeleteListing, null, DateTimeOffset.UtcNow, jitterSeconds, taskId);
        try
        {
            await OpenDeletionMenuAsync(await FacebookUi.UniqueVisibleAsync(page.GetByRole(AriaRole.Button,
                new() { NameRegex = FacebookUi.Names("更多", "更多選項", "More", "More options") }), "原刊登的更多選項"),
                "刪除商品", "刪除刊登", "Delete listing", "Delete");
            var dialog = await FacebookUi.UniqueVisibleAsync(page.GetByRole(AriaRole.Dialog), "刪除刊登視窗");
            var deletion = new FacebookDeletionDialog(dialog, listingId, whole, sellerTitle, snapshot.Title, snapshot.PriceYuan,
                async () => TryListing(page.Url) == TryListing(url), renewal);
            var selected = await deletion.SelectAsync();
            var confirm = await FacebookUi.UniqueVisibleAsync(dialog.GetByRole(AriaRole.Button,
                new() { NameRegex = FacebookUi.Names("刪除", "Delete") }), "確認刪除刊登");
            var receipt = "";
            var accepted = await FacebookDeletionDialog.SubmitAsync(dialog, confirm, url, selected, async () =>
            {
                await guard.VerifyAsync(ct);
                await deletion.VerifyAsync(selected);
                ledger.SubmitDeletion(intent, listingId, url, whole, selected, DateTimeOffset.UtcNow);
            }, ct, 8000, message => receipt = message, () => deletion.ContinueSaleQuestionAsync(() => guard.VerifyAsync(ct)));
            await MarketplaceDeleteFeedback.CompleteAsync(page, page.GetByRole(AriaRole.Dialog).Filter(new() { Visible = true }).First,
                sellerTitle, snapshot.PriceYuan, ct);
            ledger.FinishDeletion(intent, accepted, accepted.Length != 0 ? "Facebook 已回報刪除所選位置。" + receipt : "已送出，Facebook 尚未明確回報刪除。", DateTimeOffset.UtcNow);
            if (accepted.Any(place => place.GroupId is null)) return;
            await page.GotoAsync(url, new() { WaitUntil = WaitUntilState.DOMContentLoaded });
            await guard.VerifyAsync(ct);
            if (TryListing(page.Url) == TryListing(url)) throw new NeedsUserException(SchedulerQueue.ReceiptMessage(ActionKind.DeleteListing));
            ledger.RecordListingDeleted(ledger.GetIntents(plan.AccountId).Single(i => i.Id == intent.Id), url, DateTimeOffset.UtcNow);
        }
        catch (Exception error)
        {
            FailIntent(intent.Id, error);
            throw;
        }
    }

    /// <summary>
    /// Marks the intent failed (unknown once sent) with the message, the error's own by default; an
    /// account verification failure also pauses the store with the encoded account reason.
    /// </summary>
    private void FailIntent(Guid intentId, Exception error, string? message = null)
    {
        ledger.Fail(intentId, message ?? error.Message, error is AccountVerificationException);
        if (error is AccountVerificationException) store.SetPaused(true, FacebookAccountPause.Encode(session.Account.Id, error.Message));
    }
}
