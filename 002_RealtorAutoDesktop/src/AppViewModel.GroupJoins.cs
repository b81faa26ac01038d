/*
 * Runs the catalog group-join workflow and builds the dashboard's share receipts. Ticked catalog
 * rows become queued join requests. A background loop claims one request at a time, hands it to
 * GroupJoinService and, when nothing is queued, rechecks one pending request. User-started checks
 * run the same service for ticked groups, or open a browser for one group. The flags
 * manualBrowserBusy, catalogWorkerBusy and browserBusy keep the loop and manual checks from
 * driving the browser together: the loop skips its passes during a manual check, and a manual
 * check waits for a running pass to finish.
 */
using RealtorAuto.Automation;
using RealtorAuto.Core;
using Microsoft.Playwright;
using System.IO.Packaging;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using Velopack;
using Microsoft.Win32;
using QRCoder;
using SkiaSharp;
using System.Security.Principal;
using System.Windows;
using System.Windows.Input;
using Application = System.Windows.Application;

namespace RealtorAuto.Desktop;

public sealed partial class AppViewModel : Notify, IDisposable
{
    // Rebuilding CatalogGroupChoice here would drop association and per-group account work.
    private void RefreshCatalogMemberships()
    {
        if (catalogRows.Count == 0) return;
        var memberships = new GroupMemberships(Store);
        // Maps each group id to every (account name, membership) pair across all accounts, so each
        // row takes its entries in one lookup; a group with no entries yields an empty sequence
        // rather than an error.
        var byGroup = Accounts.SelectMany(a => memberships.All(a.Id)
            .Select(m => (a.DisplayName, m))).ToLookup(entry => entry.m.GroupId);
        foreach (CatalogGroupChoice row in catalogRows)
        {
            var matching = byGroup[row.Group.Id];
            // Counts entries per state label, so two pending accounts and one joined account give
            // two "label count" parts joined by the ideographic comma.
            string status = string.Join("、", matching
                .GroupBy(e => GroupMemberships.Label(e.m.State))
                .Select(g => $"{g.Key} {g.Count()}"));
            // An empty status means no account has a record for this group, so the not-yet-checked
            // text is shown instead.
            row.Status = status.Length == 0 ? "尚未查詢" : status;
            row.Detail = string.Join(Environment.NewLine, matching.Select(e =>
                $"{e.DisplayName} · {GroupMemberships.Label(e.m.State)} · {e.m.Note}"));
        }
        var queue = new CatalogJoinQueue(Store);
        // Cleared first, so the summary stays empty when no member is signed in.
        CatalogQueueSummary = "";
        if (cloud.Member is { Id: var memberId })
        {
            int waiting = queue.Count(memberId, "Queued"), running = queue.Count(memberId, "Running");
            var (paused, reason) = Store.GetWorkerState();
            // A worker note appears only when something is waiting or running. When paused, a
            // reason that parses as a Facebook account pause sends the user to the home page;
            // otherwise the stored reason, or a default text, is shown.
            string workerNote = waiting == 0 && running == 0 ? ""
                : paused
                    ? " · 已暫停：" + (FacebookAccountPause.Read(reason) is not null
                        ? "請到首頁選擇帳號，查看 Facebook 提示"
                        : reason ?? "使用者暫停")
                : running > 0 ? " · 正在向 Facebook 核對或申請" : " · 等候下一個可執行時段";
            // The held count is appended only when it is nonzero.
            int held = queue.Count(memberId, "AccountHeld");
            CatalogQueueSummary = $"等待處理 {waiting} 筆 · 處理中 {running} 筆 · 需確認 {queue.Count(memberId, "Attention")} 筆"
                + (held == 0 ? "" : $" · 帳號受限 {held} 筆") + workerNote;
        }
        Changed(nameof(CatalogQueueSummary));
    }

    // The worker is the only thing that turns a queued request into Facebook work.
    private async Task QueueCatalogJoinsAsync()
    {
        string[] ids = [.. catalogRows.Where(row => row.Selected).Select(row => row.Group.Id)];
        if (ids.Length == 0) throw new InvalidOperationException("請先勾選要加入的社團。");
        // Authorization runs before cloud.Member is read, so the owner id is the authorized
        // member's.
        await cloud.AuthorizeAsync(Store, stop.Token);
        string owner = cloud.Member?.Id ?? throw new InvalidOperationException("請先登入會員。");
        int queued = new CatalogJoinQueue(Store).Enqueue(owner, ids);
        CatalogStatus = Message = $"已為所有已登錄帳號新增 {queued} 筆入會排程。"
            + (Store.GetWorkerState().Paused ? "目前工作已暫停，恢復後會接著處理。" : "工作台會依序處理。");
    }

    private async Task<bool> RunNextCatalogJoinAsync()
    {
        // Returning false tells the loop nothing was claimed, which lets it try a pending readback
        // instead.
        if (cloud.Member is not { Active: true } member || closing) return false;
        var queue = new CatalogJoinQueue(Store);
        // A null claim means no request is due at this time.
        CatalogJoinWork? work = queue.Claim(member.Id, DateTimeOffset.UtcNow);
        if (work is null) return false;
        MyGroup? group = BundledGroupCatalog.Groups.FirstOrDefault(item => item.Id == work.GroupId);
        // Stays true unless the readback after a successful run shows pending approval or joined;
        // finally passes it to Finish on every path, including the paths that deferred.
        bool attention = true;
        using CancellationTokenSource operation = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        // Published while this request runs and cleared in finally.
        catalogCancellation = operation;
        try
        {
            // A group that is no longer in the catalog goes to the general catch, which reports
            // it, and is finished with attention.
            if (group is null) throw new InvalidOperationException("這個社團已移出內建清單。");
            await cloud.AuthorizeAsync(Store, operation.Token);
            // Rechecked after the awaited authorization because the state may have changed
            // meanwhile. Returning true after deferring counts the pass as handled, so the loop
            // does not go on to a readback.
            if (cloud.Member?.Id != member.Id || Store.GetWorkerState().Paused
                || Store.IsFacebookAccountHeld(work.Account.Id) || StopDispatch || manualBrowserBusy)
            {
                queue.Defer(member.Id, work);
                return true;
            }
            CatalogStatus = $"{work.Account.DisplayName} · 正在查詢「{group.Name}」的入會狀態。";
            await GroupJoinService.RunAsync(Store, work.Account, new[] { group }, true,
                null, operation.Token, background: false);
            GroupMembership? result = new GroupMemberships(Store).Get(work.Account.Id, group.Id);
            // Only pending approval or joined counts as settled; a missing record also needs
            // attention.
            attention = result?.State is not (MembershipState.Pending or MembershipState.Joined);
            CatalogStatus = $"{work.Account.DisplayName} · {group.Name} · {GroupMemberships.Label(result?.State)}";
        }
        catch (BrowserWorkerBusyException)
        {
            queue.Defer(member.Id, work);
        }
        catch (JoinDeferredException exception)
        {
            queue.Defer(member.Id, work);
            CatalogStatus = exception.Message;
        }
        catch (OperationCanceledException)
        {
            queue.Defer(member.Id, work);
            throw;
        }
        catch (Exception exception)
        {
            CatalogStatus = $"{work.Account.DisplayName} · {group?.Name} · {PlainMessage.ForUser(exception.Message)}";
            // One account's suspended session should not resume its whole queue every pass.
            if (exception is AccountVerificationException suspected)
            {
                // Pausing the worker stops every later pass until it is resumed. The request is
                // deferred only when no membership was recorded, or when the state is Unknown and
                // needs no reconciliation.
                Store.SetPaused(true, suspected.PauseReason);
                var result = new GroupMemberships(Store).Get(work.Account.Id, work.GroupId);
                if (result is null || result is { RequiresReconciliation: false, State: MembershipState.Unknown })
                    queue.Defer(member.Id, work);
            }
        }
        finally
        {
            // Runs after Defer as well, so every claimed request is finished exactly once per
            // attempt.
            queue.Finish(member.Id, work, attention);
            catalogCancellation = null;
        }
        return true;
    }

    private async Task CatalogWorkerLoopAsync()
    {
        while (!StopDispatch)
        {
            try
            {
                // A pass runs only when no manual check is active, no membership hold applies, the
                // worker is not paused and the scheduler is not cancelled. Taking and releasing
                // the lock at once only probes whether it is free.
                if (!manualBrowserBusy && MembershipHold(DateTimeOffset.UtcNow) is null && !Store.GetWorkerState().Paused
                    && new SchedulerQueue(Store).CancelledUntil(DateTimeOffset.UtcNow) is null)
                {
                    // If the integrated browser owns the worker lock, we just wait for the
                    // next poll.
                    using (BrowserSession.AcquireWorkerLock(Store)) { }
                    // Makes CheckCatalogAsync wait for this pass; finally resets it even when the
                    // pass throws.
                    catalogWorkerBusy = true;
                    if (!await RunNextCatalogJoinAsync() && !StopDispatch && !manualBrowserBusy)
                        await CheckPendingJoinAsync();
                }
            }
            catch (OperationCanceledException) when (StopDispatch)
            {
                break;
            }
            catch (OperationCanceledException)
            {
                CatalogStatus = "入會查詢暫時中斷，稍後接續。";
            }
            catch (BrowserWorkerBusyException)
            {
                // A browser command owns the shared worker right now. This
                // queue itself can safely wait without resuming background
                // Facebook automation in a second visible browser window.
            }
            catch (AccountVerificationException exception)
            {
                // A verification failure pauses the worker, so later passes skip all work until it
                // is resumed.
                Store.SetPaused(true, exception.PauseReason);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                CatalogStatus = PlainMessage.ForUser(exception.Message);
            }
            finally
            {
                catalogWorkerBusy = false;
            }
            try
            {
                // Waits two seconds between passes; stop.Token cuts the wait short.
                await Task.Delay(2_000, stop.Token);
            }
            catch (OperationCanceledException) when (StopDispatch)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Rechecks at most one pending request per call. Calls are throttled to one every 30 seconds
    /// overall, and each account-and-group pair to one every 10 minutes. Returns true when it acted
    /// or stopped early.
    /// </summary>
    private async Task<bool> CheckPendingJoinAsync()
    {
        var now = DateTimeOffset.UtcNow;
        if (now < nextJoinReadback || cloud.Member is not { Active: true } member) return false;
        nextJoinReadback = now.AddSeconds(30);
        GroupMemberships journal = new(Store);
        foreach (FacebookAccount account in Store.GetRunnableFacebookAccounts())
        {
            // Pairs never checked read as the default DateTimeOffset, so they are due at once.
            GroupMembership? membership = journal.All(account.Id).FirstOrDefault(m =>
                m.RequiresReconciliation && m.State == MembershipState.Pending
                && joinReadbacks.GetValueOrDefault((account.Id, m.GroupId)) <= now);
            if (membership is null) continue;
            MyGroup? group = BundledGroupCatalog.Groups.FirstOrDefault(g => g.Id == membership.GroupId);
            if (group is null) continue;
            // Set before the run, so a failed check also waits 10 minutes; only a busy browser
            // undoes it.
            joinReadbacks[(account.Id, membership.GroupId)] = now.AddMinutes(10);
            await cloud.AuthorizeAsync(Store, stop.Token);
            // Nothing runs if the authorization await left the worker paused or stopping.
            if (Store.GetWorkerState().Paused || StopDispatch) return true;
            try
            {
                await GroupJoinService.RunAsync(Store, account, [group], false,
                    null, stop.Token, background: false);
                new CatalogJoinQueue(Store).ClearResolved(member.Id, account.Id);
                CatalogStatus = $"{account.DisplayName} · {group.Name} · {GroupMemberships.Label(journal.Get(account.Id, group.Id)?.State)}";
            }
            catch (AccountVerificationException) { throw; }
            catch (BrowserWorkerBusyException)
            {
                // With the browser busy, the pair and the global timer are reset so the next pass
                // retries at once.
                joinReadbacks.Remove((account.Id, membership.GroupId));
                nextJoinReadback = now;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                CatalogStatus = PlainMessage.ForUser(exception.Message);
            }
            return true;
        }
        return false;
    }

    private async Task CheckCatalogAsync(bool manual)
    {
        // Manual mode takes only the current group and opens it for accounts whose state needs
        // action or is pending. Otherwise every ticked group is checked for every account.
        MyGroup[] groups = manual
            ? [(CurrentCatalogGroup ?? throw new InvalidOperationException("請先點選要處理的社團。")).Group]
            : [.. catalogRows.Where(r => r.Selected).Select(r => r.Group)];
        if (groups.Length == 0) throw new InvalidOperationException("請勾選要查詢的社團。");
        var accounts = Store.GetAccounts(false);
        if (accounts.Count == 0) throw new InvalidOperationException("請先到「我的」連接 Facebook 帳號。");
        // Setting manualBrowserBusy first stops new loop passes. The polling wait below, every 250
        // ms and cancellable, lets a running pass or browser command finish.
        manualBrowserBusy = true; CatalogBusy = true; Changed(nameof(IsRunning));
        using CancellationTokenSource operation = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        try
        {
            List<string> outcomes = [];
            while (browserBusy || catalogWorkerBusy)
            {
                operation.Token.ThrowIfCancellationRequested();
                await Task.Delay(250, operation.Token);
            }
            // Assigned after the wait, so it refers to this operation and not to the loop's.
            catalogCancellation = operation;
            var memberships = new GroupMemberships(Store);
            foreach (FacebookAccount account in accounts)
            {
                // In manual mode, accounts whose state is neither ActionRequired nor Pending are
                // skipped.
                if (manual && memberships.Get(account.Id, groups[0].Id)?.State is not
                    (MembershipState.NeedsManual or MembershipState.Pending)) continue;
                var reporter = new Progress<GroupJoinProgress>(p =>
                    CatalogStatus = account.DisplayName + " · " + p.Message);
                if (manual)
                    await GroupJoinService.OpenManualAsync(Store, account, groups[0], reporter, operation.Token);
                else
                    await GroupJoinService.RunAsync(Store, account, groups, false, reporter,
                        operation.Token, background: false);
                // An empty owner id is used when no member is signed in.
                new CatalogJoinQueue(Store).ClearResolved(cloud.Member?.Id ?? "", account.Id);
                outcomes.Add(account.DisplayName);
            }
            CatalogStatus = outcomes.Count > 0 ? "已核對 " + string.Join("、", outcomes) + " 的入會狀態。"
                : "目前沒有需要手動處理入會問題的帳號。";
        }
        finally { catalogCancellation = null; CatalogBusy = false; manualBrowserBusy = false; Changed(nameof(IsRunning)); }
    }

    public PausedSharePicker[] PickerPauses { get; private set; } = [];
    public string CleanupActivity { get => cleanupActivity; private set => Set(ref cleanupActivity, value); }
    /// <summary>
    /// Falls back to the raw account id when no slot holds that account.
    /// </summary>
    private string CleanupAccountName(string id) => FacebookAccountSlots.FirstOrDefault(slot => slot.Account?.Id == id)?.Label ?? id;

    public string CurrentActivity { get => currentActivity; private set => Set(ref currentActivity, value); }
    private void SetForegroundActivity(string text)
    {
        // Stored, then the dashboard clock is refreshed at once with the current time.
        foregroundActivity = text;
        RefreshDashboardClock(DateTimeOffset.UtcNow);
    }

    public string ShareBatchCountdown { get => shareBatchCountdown; private set => Set(ref shareBatchCountdown, value); }
    public int TodayGroupShares { get => todayGroupShares; private set => Set(ref todayGroupShares, value); }
    public string[] TodayShareDetails { get; private set; } = [];
    public string LatestShareSend
    {
        get
        {
            string? latest = TodayShareDetails.FirstOrDefault();
            // The first detail line is shown as the latest send.
            return latest is null ? "今天尚無送出紀錄" : "最近送出\u3000" + latest;
        }
    }

    private void RefreshShareReceipts(DateTimeOffset now)
    {
        (DateTimeOffset start, DateTimeOffset end) = TaiwanClock.DayRange(now);
        // Within the same Taiwan day, reads happen at most every 5 seconds; for example, a call at
        // 10:00:03 after a read at 10:00:00 returns early. A new day changes start and forces a
        // read.
        if (start == shareReceiptDay && now < nextShareReceiptRead) return;
        GroupShareSendBatch[] sendBatches = new ActionLedger(Store).GroupShareSendBatches(start, end);
        string[] details = [.. sendBatches.Select(b =>
        {
            // Converts the click time to Taiwan time and adds the account label, group count and
            // title, separated by ideographic spaces; a short reason goes in fullwidth
            // parentheses.
            string text = $"{TimeZoneInfo.ConvertTime(b.ClickedAt, TaiwanClock.Zone):HH:mm:ss}\u3000{CleanupAccountName(b.AccountId)}\u3000{b.GroupCount} 個社團\u3000{b.Title}";
            string? reason = b.ShortReason;
            return text + (reason is null ? "" : $"（{reason}）");
        })];
        // Sums the group counts of all batches, so batches of 3 and 5 groups give 8.
        TodayGroupShares = sendBatches.Sum(b => b.GroupCount);
        // Change notifications fire only when the lines differ, so an unchanged list is not
        // rebound every 5 seconds.
        if (!details.SequenceEqual(TodayShareDetails))
        {
            TodayShareDetails = details;
            Changed(nameof(TodayShareDetails));
            Changed(nameof(LatestShareSend));
        }
        // Records the day and the next read time that the early return at the top checks.
        shareReceiptDay = start;
        nextShareReceiptRead = now.AddSeconds(5);
    }

    public string DailyShareQuota { get => dailyShareQuota; private set => Set(ref dailyShareQuota, value); }
    public string DailyShareUsage { get => dailyShareUsage; private set => Set(ref dailyShareUsage, value); }
    public int JoinedGroups { get => joinedGroups; private set => Set(ref joinedGroups, value); }
    public int SavedProperties { get => savedProperties; private set => Set(ref savedProperties, value); }
    public int EnabledPropertyCount { get => enabledPropertyCount; private set => Set(ref enabledPropertyCount, value); }
    public string PostingClock { get => postingClock; private set => Set(ref postingClock, value); }
    public string PostingDetail { get => postingDetail; private set => Set(ref postingDetail, value); }
}
