/*
 * Runs background Facebook work and the routine check of posted receipts for a single account at a
 * time. RunOneAsync and DispatchNextAsync both lead into the queued dispatch path.
 * CheckDueReceiptsAsync works separately: it tests the shared browser file lock, picks one due
 * receipt, authorizes, and opens a background session for that account. It then re-reads the
 * receipt's current state and either checks a selected group share or reconciles a listing
 * receipt. The account pause and hold are checked both before and after the browser opens, and
 * failures are recorded on the queue where they apply.
 */
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

/// <summary>
/// Dispatches due Facebook work one at a time and runs the routine receipt checks.
/// </summary>
public sealed partial class AutomationScheduler
{
    private readonly LocalStore store;
    /// <summary>
    /// Awaited before every receipt check, ahead of the pause and hold checks.
    /// </summary>
    private readonly Func<CancellationToken, Task> authorize;
    private readonly Action<ScheduledTask>? postingChanged;
    private readonly Action<int>? batchSelected;
    /// <summary>
    /// One slot, so at most one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim single = new(1, 1);

    public AutomationScheduler(LocalStore store, Func<CancellationToken, Task> authorize,
        Action<ScheduledTask>? postingChanged = null, Action<int>? batchSelected = null)
    {
        this.store = store;
        this.authorize = authorize;
        this.postingChanged = postingChanged;
        this.batchSelected = batchSelected;
    }

    /// <summary>Runs one dispatch pass of background Facebook work.</summary>
    public async Task<bool> RunOneAsync(CancellationToken ct) =>
        await DispatchNextAsync(ct) is DispatchOutcome.Handled or DispatchOutcome.ShareSubmitted
            or DispatchOutcome.ShareSkipped;

    /// <summary>
    /// The dispatch path; <paramref name="cleanupOnly"/> limits it to the cleanup queue.
    /// </summary>
    public Task<DispatchOutcome> DispatchNextAsync(CancellationToken ct,
        bool cleanupOnly = false) =>
        DispatchNextAsync(ct, cleanupOnly ? WorkQueue.Cleanup : WorkQueue.All);

    /// <summary>
    /// Distinguishes expected Facebook navigation/rendering interruptions from genuine
    /// faults. CDP close errors arrive as "已關閉：…" / "has been closed", and failed
    /// navigations contain "net::ERR_…".
    /// </summary>
    public static bool IsTransient(string? reason) =>
        reason is not null && (reason.Contains("已關閉") || reason.Contains("載入中斷")
           || reason.Contains("Timeout", StringComparison.OrdinalIgnoreCase)
           || reason.Contains("net::ERR_", StringComparison.OrdinalIgnoreCase)
           || reason.Contains("has been closed", StringComparison.OrdinalIgnoreCase));

    // Routine receipt check. It deliberately does not take the serialized dispatch lock.
    // It re-reads the exact current committed receipt after opening the browser.
    public async Task<bool> CheckDueReceiptsAsync(CancellationToken ct,
        Action<ActionIntent?>? checking = null)
    {
        try
        {
            // Takes the file lock and releases it at once. If another session owns the profile,
            // this returns false before any receipt is selected.
            using (BrowserSession.AcquireWorkerLock(store)) { }
        }
        catch (BrowserWorkerBusyException) { return false; }
        var queue = new SchedulerQueue(store);
        var now = DateTimeOffset.UtcNow;
        // Selected share checks win: a listing receipt is only claimed when no share check is due.
        var receipt = queue.NextSelectedShareCheck(now) ?? queue.ClaimListingReceipt(now);
        if (receipt is null) return false;
        await authorize(ct);
        // A paused worker or a held account stops the check before any browser is launched.
        if (store.GetWorkerState().Paused || store.IsFacebookAccountHeld(receipt.AccountId))
            return false;
        ActionIntent current;
        try
        {
            // Only enumerate through the exact connected account context once ordinary
            // or selected work for that account is actually due to be inspected.
            checking?.Invoke(receipt);
            await using var browser = await BrowserSession.OpenAsync(
                store, store.GetAccount(receipt.AccountId), background: true, ct);
            var worker = new FacebookWorker(store, browser);
            ct.ThrowIfCancellationRequested();
            // Single throws InvalidOperationException when the intent is gone or duplicated. The
            // exception filter below catches it, so the method still returns true.
            current = new ActionLedger(store).GetIntents(receipt.AccountId)
                .Single(i => i.Id == receipt.Id);
            // Repeated after the browser has opened, because the pause or hold can change while
            // the launch is running.
            if (store.GetWorkerState().Paused || store.IsFacebookAccountHeld(receipt.AccountId))
                return false;
            if (receipt.Kind == ActionKind.Share)
            {
                // Only a Verified share whose check has been started on the queue goes on to the
                // page check.
                if (current.State != IntentState.Verified ||
                    !queue.BeginSelectedShareCheck(current.Id, DateTimeOffset.UtcNow))
                    return false;
                var result = await worker.CheckSelectedGroupPostAsync(current, ct);
                // A verified post records its URL. Any other result records the pending-review
                // marker.
                queue.FinishSelectedShareCheck(current.Id,
                    result.State == PostState.Verified ? result.PostUrl! : "社團審核中");
            }
            else
            {
                // A listing receipt is only reconciled while it is still waiting for its receipt.
                // Otherwise nothing is opened for work.
                if (!current.AwaitingListingReceipt) return false;
                await worker.ReconcileAsync(current, ct, true);
                // Called only after ReconcileAsync returns normally.
                queue.Recover();
            }
        }
        catch (AccountVerificationException ex)
        {
            // A changed account records the message on a share check and then rethrows, so the
            // caller sees the account problem. The finally block still clears the checking
            // callback.
            if (receipt.Kind == ActionKind.Share)
                queue.FinishSelectedShareCheck(receipt.Id, ex.Message);
            throw;
        }
        catch (BrowserWorkerBusyException) { return false; }
        catch (Exception ex) when (ex is NeedsUserException or TimeoutException
            or Microsoft.Playwright.PlaywrightException or IOException
            or InvalidOperationException)
        {
            // This probe is intentionally short-lived.
            ct.ThrowIfCancellationRequested();
            // Share checks record the failure text. A failed listing receipt records nothing and
            // is not retried here.
            if (receipt.Kind == ActionKind.Share)
                queue.FinishSelectedShareCheck(receipt.Id, ex.Message);
        }
        finally { checking?.Invoke(null); }
        // True means a receipt was taken up, even when its check failed in one of the handled
        // ways.
        return true;
    }
}
