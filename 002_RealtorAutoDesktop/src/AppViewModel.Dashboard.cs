/*
 * Turns stored scheduler, ledger and Facebook-hold data into the dashboard's bindable text:
 * accounts that need personal action, per-account hold summaries, the daily share quota, queued
 * counts, and the current activity and countdown. RefreshDashboard reads the store and caches
 * fields such as postingPaused, cancelledUntil, shareCooldownUntil, nextPosting and the queued
 * counts. RefreshFacebookRecovery fills recoveryProgress and AccountHoldSummary.
 * RefreshDashboardClock reads only those cached values to render the activity and clock text, so
 * it stays current only as far as those two refreshes have run. SetDashboardPosting and
 * SetBackgroundWork record the running job and re-render through the clock at once.
 */
using System.Collections.ObjectModel;
using System.Windows;
using RealtorAuto.Automation;
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

public sealed partial class AppViewModel : Notify, IDisposable {
    public string RecoveryStatus {
        get => recoveryStatus;
        private set => Set(ref recoveryStatus, value);
    }
    public string AccountHoldSummary { get => accountHoldSummary; private set => Set(ref accountHoldSummary, value); }

    /// <summary>
    /// Computed from the collection, so it raises no notification of its own;
    /// RefreshFacebookRecovery calls Changed for it and PauseTitle whenever the pause or the
    /// account list changes.
    /// </summary>
    public bool ShowFacebookRecovery => RecoveryAccounts.Count > 0;
    public string PauseTitle => ShowFacebookRecovery ? "Facebook 帳號需要本人處理" : "工作已暫停";
    public ObservableCollection<FacebookRecoveryAccount> RecoveryAccounts { get; }
    public ActionCommand OpenFacebookStatusCommand { get; private set; }
    public string RecoveryInstruction => RecoveryAccounts.Count == 0
        ? "請到「我的 → Facebook 帳號」確認要使用的帳號。若要連接帳號，請點未登錄的圓圈。"
        : "請點下方帳號，在 Facebook 完成畫面上的步驟後關閉視窗，工作台會自動再查。";

    /// <summary>
    /// Parses the stored pause and reads the recovery queues. It sets recoveryProgress and
    /// AccountHoldSummary, rebuilds RecoveryAccounts, and returns one "name：note" line per slot
    /// account needing personal action, or an empty string when there are none.
    /// </summary>
    string? RefreshFacebookRecovery(string? stored) {
        var issue = FacebookAccountPause.Read(stored);
        // The account-independent queue state is read only while a pause exists; otherwise state
        // stays null and every state?.… below yields null.
        var state = issue is null ? null : new FacebookRecoveryQueue(Store, null).State();
        var changed = issue != facebookPause || recoveryHumanId != state?.HumanAccount;
        recoveryProgress = issue is null ? null : FacebookRecoveryQueue.DisplayNote(state?.Note) ?? "已暫停 Facebook 工作，等候背景查證。";
        // For an over-use restriction with a future check time, the generic note is replaced by
        // the account's slot label and that time shown in Taiwan time.
        if (issue?.Reason == "Facebook 顯示因過度使用而暫時功能受限。已停止操作，等待 Facebook 解除限制。" && state?.NextAt > DateTimeOffset.UtcNow)
            recoveryProgress = $"{FacebookAccountSlots.FirstOrDefault(s => s.Account?.Id == issue.AccountId)?.Label ?? "Facebook 帳號"} 的工作已暫停，下次自動確認時間為 {TimeZoneInfo.ConvertTime(state!.NextAt, TaiwanClock.Zone):MM/dd HH:mm}（台灣時間）。";
        if (changed) {
            facebookPause = issue;
            recoveryHumanId = state?.HumanAccount;
            // A new pause or a new human account discards the previous recovery status message.
            RecoveryStatus = "";
            Changed(nameof(ShowFacebookRecovery));
            Changed(nameof(PauseTitle));
        }
        var holds = Store.GetFacebookHolds();
        var human = new Dictionary<string, string>();
        // The global queue's human account is entered first; the loop below may overwrite it with
        // that account's own queue note.
        if (recoveryHumanId is not null)
            human[recoveryHumanId] = state?.Note ?? "請查看 Facebook 的提示。";
        var summary = new List<string>();
        // Each held account gets its own queue state. The name falls back to the raw id when no
        // slot matches. A past NextAt reads as waiting for verification, and a confirmed
        // restriction is reported as removed from the schedule rather than paused.
        foreach (var (id, reason) in holds) {
            var info = new FacebookRecoveryQueue(Store, id).State();
            var name = FacebookAccountSlots.FirstOrDefault(s => s.Account?.Id == id)?.Label ?? id;
            if (info.HumanAccount == id)
                human[id] = info.Note ?? "請查看 Facebook 的提示。";
            var next = TimeZoneInfo.ConvertTime(info.NextAt, TaiwanClock.Zone);
            var note = FacebookRecoveryQueue.DisplayNote(info.Note);
            var nextText = info.NextAt > DateTimeOffset.UtcNow ? $"最早 {next:MM/dd HH:mm:ss} 自動確認。" : "等待查證帳號狀態。";
            var status = FacebookAccountPause.Read(reason)?.IsConfirmedRestriction == true ? "已退出排程" : "已暫停";
            summary.Add($"{name} 的 Facebook 任務{status}。{note} {(info.HumanAccount == id ? "請查看帳號狀態。" : "")}{nextText}");
        }
        AccountHoldSummary = string.Join(Environment.NewLine, summary);
        // Only accounts present in a slot are offered, in slot order, so a held id with no slot
        // appears in the summary but not as a clickable account.
        var recovery = FacebookAccountSlots
            .Where(s => s.Account is not null && human.ContainsKey(s.Account.Id))
            .Select(s => new FacebookRecoveryAccount(s.Account!.Id, s.Label)).ToArray();
        // The collection is rebuilt only when its contents differ, so unchanged refreshes cause no
        // Clear/Add churn in bound views.
        if (!RecoveryAccounts.SequenceEqual(recovery)) {
            RecoveryAccounts.Clear();
            foreach (var account in recovery)
                RecoveryAccounts.Add(account);
            changed = true;
        }
        if (changed) {
            Changed(nameof(RecoveryInstruction));
            Changed(nameof(ShowFacebookRecovery));
            Changed(nameof(PauseTitle));
        }
        // Every id here has a human entry, because recovery was filtered with ContainsKey.
        return string.Join(Environment.NewLine, recovery.Select(account =>
            account.Name + "：" + human[account.Id]));
    }

    void RefreshDashboard(DateTimeOffset now, bool paused, HashSet<Guid> enabled) {
        RefreshShareReceipts(now);
        var humanIds = Accounts.Select(a => a.Id).ToArray();
        // Each account allows 900 shares a day, so three accounts give a ceiling of 2,700.
        var accountCeiling = humanIds.Length * 900;
        var remainingToday = ActionLedger.RemainingShareQuota(Intents, humanIds, now).Values.Sum();
        DailyShareQuota = $"每日社團分享總額度 {accountCeiling:N0} 次";
        DailyShareUsage = $"{humanIds.Length} 個帳號 × {900} 次　今日剩餘額度 {remainingToday:N0} 次";
        JoinedGroups = new GroupMemberships(Store).JoinedGroupCount();
        SavedProperties = Properties.Count;
        // Counts properties that are not archived, do not use the LandBuilding template, and whose
        // id is in the enabled set.
        EnabledPropertyCount = Properties.Count(p => !p.Archived && p.Facts.Template != PropertyTemplate.Land && enabled.Contains(p.Id));
        CleanupActivity = cloud.Member is { } member
            ? new PropertyCleanup(Store).PendingListingStatus(member.Id, null, CleanupAccountName, true)
            : "";
        postingPaused = paused;
        var slots = new SchedulerQueue(Store);
        cancelledUntil = slots.CancelledUntil(now);
        shareCooldownUntil = new ActionLedger(Store).ShareCooldownUntil(now);
        var heldPlans = slots.PlansOnAccountHold();
        var pausedPickers = slots.PausedSharePickers();
        var throttles = slots.PickerThrottles(now);
        // Accounts under a Facebook hold are left out of picker pauses because they are already
        // reported through AccountHoldSummary.
        var restricted = Store.GetFacebookHolds().Select(h => h.AccountId).ToHashSet();
        var pauses = Accounts
            .Where(a => (pausedPickers.ContainsKey(a.Id) || throttles.ContainsKey(a.Id)) && !restricted.Contains(a.Id))
            .Select(a => new PausedSharePicker(
                a.Id,
                pausedPickers.GetValueOrDefault(a.Id),
                CleanupAccountName(a.Id),
                throttles.TryGetValue(a.Id, out var reopenAt) ? reopenAt : null))
            .ToArray();
        // The array is replaced and announced only when its elements differ.
        if (!PickerPauses.AsSpan().SequenceEqual(pauses)) {
            PickerPauses = pauses;
            Changed(nameof(PickerPauses));
        }
        // Tasks of plans held on an account are skipped, so they neither count as queued nor
        // become nextPosting.
        var queuedTasks = Tasks.Where(task => !heldPlans.Contains(task.PlanId)
            && task.State == "Queued"
            && task.Kind is ActionKind.Share or ActionKind.Publish or ActionKind.VerifyImportedListing).ToArray();
        queuedShares = queuedTasks.Count(task => task.Kind == ActionKind.Share);
        queuedListings = queuedTasks.Count(task => task.Kind == ActionKind.Publish);
        var pickerWaits = slots.ActiveSharePickerWaits(now);
        pickerWaitingReason = queuedShares == 0 ? null : NativePickerHistory.WaitingDescription(Store, now);
        // A share whose picker reopens at or after its NotBefore is shown at the reopen time with
        // a marker error that RefreshDashboardClock matches later. For example, NotBefore 10:00
        // with reopen 10:05 becomes 10:05; a reopen at 09:55 leaves 10:00. MinBy gives null when
        // nothing is queued.
        nextPosting = queuedTasks
            .Select(task => task.Kind == ActionKind.Share && pickerWaits.TryGetValue(task.PlanId, out var reopenAt) && reopenAt >= task.NotBefore
                ? task with { NotBefore = reopenAt, Error = "稍後再開啟 Facebook 社團分享選單。" }
                : task)
            .MinBy(task => task.NotBefore);
        RefreshDashboardClock(now);
    }

    void SetDashboardPosting(ScheduledTask? task) {
        // When a running share ends, the cooldown is re-read so the batch countdown starts without
        // waiting for the next full refresh.
        if (task is null && activePosting?.Kind == ActionKind.Share)
            shareCooldownUntil = new ActionLedger(Store).ShareCooldownUntil(DateTimeOffset.UtcNow);
        activePosting = task;
        postingTarget = null;
        shareBatchCount = null;
        if (task is not null) {
            var publications = new PublicationService(Store);
            // If the plan or snapshot lookup throws InvalidOperationException, postingTarget stays
            // null and the activity line simply has no title suffix.
            try {
                var plan = publications.GetPlan(task.PlanId);
                postingTarget = publications.GetSnapshot(plan.SnapshotId).Title;
            } catch (InvalidOperationException) {
            }
        }
        RefreshDashboardClock(DateTimeOffset.UtcNow);
        // The state moves to Working only from Idle or Completed; any other state is kept.
        if (task is not null && MonsterState is "Idle" or "Completed") MonsterState = "Working";
    }

    void SetBackgroundWork(string? description) {
        activeBackgroundWork = description;
        RefreshDashboardClock(DateTimeOffset.UtcNow);
        if (description is not null && MonsterState is "Idle" or "Completed") MonsterState = "Working";
    }

    internal void RefreshDashboardClock(DateTimeOffset now) {
        RefreshShareReceipts(now);
        // With no cooldown the wait is zero. Rounding up means 61.2 s shows as 62, displayed
        // "01:02".
        var shareWait = (shareCooldownUntil ?? now) - now;
        var shareWaitSeconds = Math.Ceiling(shareWait.TotalSeconds);
        var hold = MembershipHold(now);
        // A membership hold hides the share countdown.
        ShareBatchCountdown = shareWaitSeconds > 0 && hold is null
            ? $"下一批社團分享倒數　{(int)shareWaitSeconds / 60:00}:{(int)shareWaitSeconds % 60:00}"
            : "";
        // Foreground activity wins over background work, which wins over the running job. With
        // nothing running, the first matching case is used in this order: membership hold, pause,
        // cancelled day, share cooldown, future schedule, busy browser, picker wait, due job,
        // account holds, idle.
        CurrentActivity = foregroundActivity ?? activeBackgroundWork ?? activePosting?.Kind switch {
            ActionKind.Publish => "正在建立 Marketplace 刊登",
            ActionKind.VerifyImportedListing => "正在核對匯入物件的原 Marketplace 刊登",
            ActionKind.Share when shareBatchCount is { } count => $"正在透過「在更多地方上架」送出這批 {count} 個社團",
            ActionKind.Share => "正在「在更多地方上架」挑選這批社團",
            ActionKind.DeleteListing => "正在刪除 Marketplace 刊登",
            ActionKind.DeleteGroupPost => "正在刪除社團貼文",
            _ => hold is not null ? $"{hold}，自動刊登與分享尚未執行"
                : postingPaused ? recoveryProgress ?? "工作已暫停"
                : cancelledUntil is { } cancelled && cancelled > now ? "今天尚未開始的排程已取消"
                : shareWaitSeconds > 0 && nextPosting?.Kind == ActionKind.Share ? ShareBatchCountdown
                : nextPosting is { } scheduled && scheduled.NotBefore > now
                    ? $"下筆排程最早於 {TimeZoneInfo.ConvertTime(scheduled.NotBefore, TaiwanClock.Zone):HH:mm:ss} 執行"
                    : dispatchWaitingForBrowser && nextPosting is not null ? "瀏覽器使用中，等候接手下一筆排程"
                    : nextPosting is { Kind: ActionKind.Share } && pickerWaitingReason is not null ? pickerWaitingReason
                    : nextPosting is not null ? "等候工作台執行下一筆已到期排程"
                    : AccountHoldSummary.Length > 0 ? "等候工作台確認帳號狀態，目前沒有其他可執行的刊登或分享"
                    : "待命，目前沒有刊登或分享工作"
        };
        if (activePosting is not null && foregroundActivity is null && activeBackgroundWork is null && postingTarget is not null)
            CurrentActivity += " · " + postingTarget;
        // The clock panel follows a similar precedence and returns at the first case that applies.
        if (activePosting is not null) {
            PostingClock = "執行中";
            PostingDetail = CurrentActivity;
            return;
        }
        if (activeBackgroundWork is not null) {
            PostingClock = "處理中";
            PostingDetail = activeBackgroundWork;
            return;
        }
        if (hold is not null) {
            PostingClock = hold;
            // Without a cloud token the user is asked to log in; otherwise the membership is
            // rechecked automatically.
            var action = cloud.Token is null ? "請到「我的」登入會員。" : "工作台會自動重新確認會員資格。";
            PostingDetail = $"待執行的 Marketplace 刊登 {queuedListings:N0} 筆、社團分享 {queuedShares:N0} 筆。{action}";
            return;
        }
        if (postingPaused) {
            PostingClock = "已暫停";
            PostingDetail = recoveryProgress ?? "繼續工作後，程式會依排程接著處理。";
            return;
        }
        if (cancelledUntil is { } cancelAt && cancelAt > now) {
            PostingClock = "今天已取消";
            PostingDetail = $"下一次可安排刊登與社團分享的時間為 {TimeZoneInfo.ConvertTime(cancelAt, TaiwanClock.Zone):MM/dd HH:mm}（台灣時間）。";
            return;
        }
        // A cooldown shows as the batch interval only when the next job is a share; other job
        // kinds fall through to their own countdown.
        if (shareWaitSeconds > 0 && nextPosting?.Kind == ActionKind.Share) {
            PostingClock = "批次間隔";
            PostingDetail = "上一批已送出，滿 30 秒後繼續分享。";
            return;
        }
        if (nextPosting is null) {
            if (AccountHoldSummary.Length > 0) {
                PostingClock = "等待帳號確認";
                PostingDetail = AccountHoldSummary;
                return;
            }
            PostingClock = "無待執行工作";
            PostingDetail = "有新的刊登或轉發排程時，會顯示在這裡。";
            return;
        }
        var kind = nextPosting.Kind == ActionKind.Share ? "社團轉發"
            : nextPosting.Kind == ActionKind.VerifyImportedListing ? "原刊登核對"
            : "Marketplace 刊登";
        // Rounded up, so 0.4 s left still counts down as one second, and only zero or less is
        // treated as due.
        var remaining = (long)Math.Ceiling((nextPosting.NotBefore - now).TotalSeconds);
        if (remaining <= 0) {
            PostingClock = dispatchWaitingForBrowser ? "等候瀏覽器" : "等待執行";
            PostingDetail = $"已排入{kind}。{(dispatchWaitingForBrowser ? "目前的瀏覽器工作結束後會自動接手。" : "工作台會依帳號、物件與社團的設定處理。")}";
            return;
        }
        var displayedTime = TimeZoneInfo.ConvertTime(nextPosting.NotBefore, TaiwanClock.Zone);
        // For example, 3,725 s shows "01:02:05" and 125 s shows "02:05".
        PostingClock = remaining >= 3_600
            ? $"{remaining / 3_600:00}:{remaining / 60 % 60:00}:{remaining % 60:00}"
            : $"{remaining / 60:00}:{remaining % 60:00}";
        // The marker error set in RefreshDashboard selects the picker retry message instead of the
        // generic next-run text.
        PostingDetail = nextPosting.Error == "稍後再開啟 Facebook 社團分享選單。"
            ? $"等待 Facebook 社團分享選單，下次最早在 {displayedTime:HH:mm:ss} 再試。"
            : $"距離下一筆{kind}最早可執行時間 · {displayedTime:MM/dd HH:mm:ss}";
    }
}
