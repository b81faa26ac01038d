/*
 * The queued dispatch path: one due task at a time, claimed on the queue (a share batch claims its
 * own tasks when sent), run in a background browser session of the plan's account (a cleanup
 * deletion in its own visible one), then completed, or moved to NeedsUser with the worker paused
 * when the worker stops on something a person must look at or on a browser error.
 */
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

public sealed partial class AutomationScheduler
{
    /// <summary>
    /// Runs the first due task of <paramref name="queue"/>: a Marketplace listing to publish, a batch
    /// of group shares, a listing or group post to delete, or a check of an imported listing. Busy
    /// means another dispatch or browser holds the worker; Idle means nothing due could be claimed.
    /// </summary>
    public async Task<DispatchOutcome> DispatchNextAsync(CancellationToken ct, WorkQueue queue)
    {
        if (!await single.WaitAsync(0, ct)) return DispatchOutcome.Busy;
        try
        {
            var tasks = new SchedulerQueue(store);
            var task = tasks.DueTasks(DateTimeOffset.UtcNow, queue).FirstOrDefault();
            if (task is null) return DispatchOutcome.Idle;
            await authorize(ct);
            var publications = new PublicationService(store);
            var plan = publications.GetPlan(task.PlanId);
            var snapshot = publications.GetSnapshot(plan.SnapshotId);
            var post = task.Kind == ActionKind.DeleteGroupPost
                ? new ActionLedger(store).GetGroupPosts().Single(p => p.Id == task.PostId) : null;
            // A ready cleanup deletion runs in its own visible session even while the worker is
            // paused or the account held; all other work waits for both to clear.
            var cleanup = task.Kind == ActionKind.DeleteListing && new PropertyCleanup(store).Target(task.Id) is not null;
            if (!cleanup && (store.GetWorkerState().Paused || store.IsFacebookAccountHeld(plan.AccountId))) return DispatchOutcome.Idle;
            var account = store.GetAccount(plan.AccountId);
            BrowserSession browser;
            try
            {
                browser = cleanup ? await BrowserSession.OpenForCleanupAsync(store, account, task, ct)
                    : await BrowserSession.OpenAsync(store, account, background: true, ct);
            }
            catch (BrowserWorkerBusyException) { return DispatchOutcome.Busy; }
            await using (browser)
            {
                // A share batch claims its own tasks when it is sent.
                if (task.Kind != ActionKind.Share && !tasks.Claim(task)) return DispatchOutcome.Idle;
                postingChanged?.Invoke(task);
                var worker = new FacebookWorker(store, browser, task.Id, task.JitterSeconds, batchSelected: batchSelected);
                try
                {
                    if (task.Kind == ActionKind.Share)
                        return await worker.ShareBatchAsync(plan, snapshot, ct) ? DispatchOutcome.ShareSubmitted : DispatchOutcome.ShareSkipped;
                    if (task.Kind is ActionKind.Publish or ActionKind.DeleteListing)
                    {
                        if (task.Kind == ActionKind.DeleteListing) await worker.DeleteListingAsync(plan, snapshot, task.IsMarketplaceRenewal, ct);
                        else if (!await worker.PublishAsync(plan, snapshot, ct))
                        {
                            tasks.SetState(task.Id, "Done", "已核對並沿用原 Marketplace 刊登。");
                            return DispatchOutcome.Handled;
                        }
                        // Completes a verified result and leaves a pending one awaiting review.
                        tasks.Recover();
                    }
                    else
                    {
                        if (post is null) await worker.VerifyImportedListingAsync(plan, snapshot, ct);
                        else await worker.DeleteGroupPostAsync(plan, post, ct);
                        tasks.Complete(tasks.GetTask(task.Id));
                    }
                }
                catch (Exception ex) when (ex is NeedsUserException or Microsoft.Playwright.PlaywrightException or System.TimeoutException)
                {
                    tasks.PauseAfterFailure(task.Id, ex.Message, (ex as AccountVerificationException)?.PauseReason);
                }
                finally { postingChanged?.Invoke(tasks.GetTask(task.Id)); }
                return DispatchOutcome.Handled;
            }
        }
        finally { single.Release(); }
    }
}
