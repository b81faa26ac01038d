/*
 * The queued dispatch path: one due task at a time, claimed on the queue, run in a background
 * browser session of the plan's account, then completed, or moved to NeedsUser with the worker
 * paused when the worker stops on something a person must look at.
 */
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

public sealed partial class AutomationScheduler
{
    /// <summary>
    /// Runs the first due task of <paramref name="queue"/> whose kind has a worker here: a check of
    /// an imported listing or the deletion of a group post. Busy means another dispatch or browser
    /// holds the worker; Idle means nothing due could be claimed.
    /// </summary>
    public async Task<DispatchOutcome> DispatchNextAsync(CancellationToken ct, WorkQueue queue)
    {
        if (!await single.WaitAsync(0, ct)) return DispatchOutcome.Busy;
        try
        {
            var tasks = new SchedulerQueue(store);
            var task = tasks.DueTasks(DateTimeOffset.UtcNow, queue)
                .FirstOrDefault(t => t.Kind is ActionKind.VerifyImportedListing or ActionKind.DeleteGroupPost);
            if (task is null) return DispatchOutcome.Idle;
            await authorize(ct);
            var publications = new PublicationService(store);
            var plan = publications.GetPlan(task.PlanId);
            var post = task.Kind == ActionKind.DeleteGroupPost
                ? new ActionLedger(store).GetGroupPosts().Single(p => p.Id == task.PostId) : null;
            BrowserSession browser;
            try { browser = await BrowserSession.OpenAsync(store, store.GetAccount(plan.AccountId), background: true, ct); }
            catch (BrowserWorkerBusyException) { return DispatchOutcome.Busy; }
            await using (browser)
            {
                if (!tasks.Claim(task)) return DispatchOutcome.Idle;
                postingChanged?.Invoke(task);
                var worker = new FacebookWorker(store, browser, task.Id, task.JitterSeconds, batchSelected: batchSelected);
                try
                {
                    if (post is null) await worker.VerifyImportedListingAsync(plan, publications.GetSnapshot(plan.SnapshotId), ct);
                    else await worker.DeleteGroupPostAsync(plan, post, ct);
                    tasks.Complete(tasks.GetTask(task.Id));
                }
                catch (NeedsUserException ex)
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
