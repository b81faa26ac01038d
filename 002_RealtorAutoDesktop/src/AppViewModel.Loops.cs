/*
 * Drives the workstation's main view model: user commands, startup recovery, three background
 * loops (worker, monitor, catalog) and an update watcher, all sharing the Store, the cloud client
 * and the stop cancellation source. InitializeAsync recovers interrupted queue, membership,
 * catalog and timeline state, refreshes local and member views, then starts the loops. The monitor
 * loop runs social cleanup, pushes field drafts and runs a heartbeat/poll cycle that applies phone
 * commands and acknowledges each one. RefreshLocal rebuilds bound collections and labels from the
 * Store and forces an early heartbeat when the summary or the needs-user text changes. Both the
 * update restart and shutdown wait for the loops before going on.
 */
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Playwright;
using RealtorAuto.Automation;
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

public sealed partial class AppViewModel : Notify, IDisposable
{
    /// <summary>
    /// Wraps an action so foregroundWorking is true while it runs and the monster view is refreshed
    /// with the current pause flag. The finally block clears the flag and reruns RefreshLocal even
    /// when the action throws. Errors become Message, and an OperationCanceledException shows the
    /// stopped-operation text instead of the exception message.
    /// </summary>
    private ActionCommand Command(Func<Task> action)
    {
        return new ActionCommand(async () =>
        {
            try
            {
                foregroundWorking = true;
                RefreshMonster(Store.GetWorkerState().Paused);
                await action();
            }
            finally
            {
                foregroundWorking = false;
                RefreshLocal();
            }
        }, ex => Message = ex is OperationCanceledException ? "操作已停止。" : ex.Message, commands, stop.Token);
    }

    public async Task InitializeAsync()
    {
        try
        {
            // The recovery steps run inside the disposable lock returned by AcquireWorkerLock. The
            // lock is released before previous group scans are imported.
            using (BrowserSession.AcquireWorkerLock(Store))
            {
                SchedulerQueue queue = new(Store);
                queue.Recover();
                queue.RecoverLegacyReceiptPause();
                // Only AutoPost tasks that can still retry as not submitted and whose stored error
                // IsTransient are rescheduled, each at the current time.
                foreach (ScheduledTask task in queue.ActiveTasks().Where(t => t.Kind == ActionKind.Publish && t.CanRetryNotSubmitted && AutomationScheduler.IsTransient(t.Error)))
                {
                    queue.RetryInterruptedPublish(task, DateTimeOffset.UtcNow);
                }
                new GroupMemberships(Store).RecoverInterrupted();
                new CatalogJoinQueue(Store).Recover();
                new TimelinePosts(Store).RecoverInterrupted();
                RecoverPortalBackfill();
            }
            ImportPreviousGroupScans();
            RefreshLocal();
            Message = "資料已讀取完成。請在「物件」核對資料，再勾選啟用，自動安排多帳號刊登與分享。";
            // Member status and social history are fetched only when a cloud token exists;
            // otherwise only local data is shown.
            if (cloud.Token is not null)
            {
                await cloud.RefreshMemberAsync(stop.Token);
                RefreshMember();
                await RefreshSocialHistoryAsync();
            }
        }
        catch (Exception ex)
        {
            // A failure in recovery or in the cloud refresh is reported here but does not stop the
            // loops below from starting.
            Message = ex.Message + " 本機資料仍可閱讀及匯出。";
        }
        // The loop tasks are kept so RestartForUpdateAsync and StopAsync can await them. The
        // update watcher is not kept and ends through stop.Token.
        workerLoop = WorkerLoopAsync();
        monitorLoop = MonitorLoopAsync();
        catalogLoop = CatalogWorkerLoopAsync();
        _ = WatchUpdatesAsync(stop.Token);
    }

    /// <summary>
    /// Wakes every minute and checks only when dailyUpdates.IsDue(today) and no update is being
    /// prepared. Revision is captured before the await; if it changed meanwhile, the result is
    /// discarded. UpdateNotice and UpdateStatus are overwritten only while updater is not Ready, so
    /// an install-ready message stays on screen.
    /// </summary>
    private async Task WatchUpdatesAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            DateTime today = DateTime.Today;
            if (!PreparingUpdate && dailyUpdates.IsDue(today))
            {
                int revision = dailyUpdates.Revision;
                try
                {
                    string? available = null;
                    UpdateService probe = new();
                    string result = await probe.CheckAsync(progress: null,
                        found: version => available = version, download: false);
                    if (token.IsCancellationRequested) break;
                    if (revision == dailyUpdates.Revision)
                    {
                        // A successful probe records the version it found, which is null when none
                        // was offered. A failed probe keeps the previously known Available
                        // version.
                        string notice = dailyUpdates.Record(today, probe.LastCheckSucceeded ? available : dailyUpdates.Available);
                        if (!updater.Ready)
                        {
                            UpdateNotice = notice;
                            UpdateStatus = result;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!token.IsCancellationRequested && revision == dailyUpdates.Revision)
                    {
                        // On an exception, today is still recorded with the previously known
                        // version, and the status tells the user to retry by hand.
                        dailyUpdates.Record(today, dailyUpdates.Available);
                        if (!updater.Ready)
                        {
                            UpdateStatus = "背景檢查更新未完成，可手動重試。" + PlainMessage.ForUser(ex.Message);
                        }
                    }
                }
            }
            try { await Task.Delay(TimeSpan.FromMinutes(1), token); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Polls every 500 ms and exits once PreparingUpdate is set or stop is cancelled. An exception
    /// raised after stop is cancelled is not caught, so it ends this task; StopAsync ignores
    /// OperationCanceledException from it.
    /// </summary>
    private async Task MonitorLoopAsync()
    {
        while (!PreparingUpdate && !stop.IsCancellationRequested)
        {
            MemberStatus? currentCleanup = cloud.Member;
            if (currentCleanup is not null && DateTimeOffset.UtcNow >= nextCleanupCheck)
            {
                // The next cleanup check is set before processing, so a pass that throws also
                // waits two minutes before retrying.
                nextCleanupCheck = DateTimeOffset.UtcNow.AddMinutes(2);
                try
                {
                    IReadOnlyList<Guid> cleanupTasks = new PropertyCleanup(Store).Pending(currentCleanup.Id);
                    foreach (Guid task in cleanupTasks)
                    {
                        // Cleanup tasks run one at a time; update preparation breaks out between
                        // tasks.
                        if (PreparingUpdate) break;
                        await ProcessSocialCleanupAsync(currentCleanup.Id, task);
                    }
                }
                catch (Exception ex) when (!stop.IsCancellationRequested)
                {
                    Message = PlainMessage.ForUser(ex.Message);
                }
            }
            if (!PreparingUpdate && cloud.Token is not null && cloud.Member is not null && DateTimeOffset.UtcNow >= nextFieldSync)
                await SyncFieldDraftsAsync(waitForCurrent: false);
            // nextHeartbeat holds Unix milliseconds and is read with Interlocked because
            // RefreshLocal resets it to 0 to force an immediate heartbeat.
            if (!PreparingUpdate && cloud.Token is not null && cloud.Binding is { } binding && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() >= Interlocked.Read(ref nextHeartbeat))
            {
                try
                {
                    RefreshShareReceipts(DateTimeOffset.UtcNow);
                    await cloud.RequestAsync<object>("api/device/heartbeat", CurrentHeartbeat(binding), stop.Token);
                    // Each polled command runs in its own try, so one failing command becomes an
                    // "未執行：" result and the rest still run and are acknowledged.
                    RemoteCommand[] commands = await cloud.RequestAsync<RemoteCommand[]>("api/device/poll", binding, stop.Token);
                    foreach (RemoteCommand command in commands)
                    {
                        string result;
                        try
                        {
                            // A command name that matches none of these branches does nothing but
                            // is still acknowledged as confirmed.
                            if (command.Command == "Pause") Store.SetPaused(true, "使用者暫停");
                            else if (command.Command == "CancelPending") new SchedulerQueue(Store).CancelToday(command.CreatedAt);
                            else if (command.Command == "Resume")
                            {
                                // Resume is refused while a Facebook account pause record exists,
                                // or while something needs the user and the Facebook recovery
                                // panel is not shown. Otherwise the device re-authorizes with the
                                // cloud before the queue resumes.
                                if (FacebookAccountPause.Read(Store.GetWorkerState().Reason) is not null)
                                    throw new InvalidOperationException("電腦會在 Facebook 查證通過後自動恢復。");
                                if (!ShowFacebookRecovery && !string.IsNullOrWhiteSpace(NeedsUser))
                                    throw new InvalidOperationException("請先回到電腦，完成畫面提示需要你處理的事情。");
                                await cloud.AuthorizeAsync(Store, stop.Token);
                                new SchedulerQueue(Store).Resume();
                            }
                            result = "電腦已確認";
                        }
                        catch (Exception ex) { result = "未執行：" + ex.Message; }
                        await cloud.RequestAsync<object>($"api/device/commands/{command.Id}/ack", new CommandAck(binding.Id, binding.Secret, result), stop.Token);
                    }
                    RefreshLocal();
                    // A second heartbeat after any command lets the phone see the new pause state
                    // without waiting 30 seconds.
                    if (commands.Length > 0)
                        await cloud.RequestAsync<object>("api/device/heartbeat", CurrentHeartbeat(binding), stop.Token);
                    // A status still starting with the sync-paused prefix means an earlier cycle
                    // failed, so this successful cycle calls UpdateQr.
                    if (PhoneStatus.StartsWith("手機同步暫停", StringComparison.Ordinal)) UpdateQr();
                }
                catch (Exception ex) when (!stop.IsCancellationRequested) { PhoneStatus = "手機同步暫停：" + ex.Message; }
                // The next heartbeat is set 30 seconds ahead after success or failure, so failures
                // retry at that spacing.
                Interlocked.Exchange(ref nextHeartbeat, DateTimeOffset.UtcNow.AddSeconds(30).ToUnixTimeMilliseconds());
            }
            try { await Task.Delay(500, stop.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Activity text takes the first match: manual browser work, then browserBusy, then a
    /// membership hold message, then idle. A blank NeedsUser is sent as null. Monster data is sent
    /// only when MonsterProgress exists, and its badge figure counts unlocked badges only.
    /// </summary>
    private Heartbeat CurrentHeartbeat(DeviceBinding binding) =>
        new(binding.Id, binding.Secret, Summary, Store.GetWorkerState().Paused,
            string.IsNullOrWhiteSpace(NeedsUser) ? null : NeedsUser,
            needsUserAt,
            manualBrowserBusy
                ? "正在處理你確認的工作"
                : browserBusy ? "執行中"
                : MembershipHold(DateTimeOffset.UtcNow) ?? "待命",
            MonsterProgress is { } mp ? new(MonsterState, mp.Level, mp.Xp, mp.Badges.Count(b => b.Unlocked), ReducedMotion, MonsterColor, mp.TotalPosts) : null,
            new(CurrentActivity, TodayGroupShares, JoinedGroups, SavedProperties, EnabledPropertyCount));

    private void RefreshLocal()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        SchedulerQueue local = new(Store);
        DashboardSummary nextSummary = local.Summary(now);
        // Social history entries whose job state is Unknown are added to the queue's Unknown count, e.g.
        // 2 from the queue plus 3 from history gives 5.
        nextSummary = nextSummary with { Unknown = nextSummary.Unknown + SocialHistory.Count(h => h.Job?.State == SocialJobState.Unknown) };
        // Summary is compared by value; only a change resets nextHeartbeat so the monitor loop
        // sends one on its next tick.
        if (Summary != nextSummary)
        {
            Summary = nextSummary;
            Interlocked.Exchange(ref nextHeartbeat, 0);
        }
        IReadOnlyList<ScheduledTask> tasks = local.ActiveTasks();
        (bool paused, string reason) = Store.GetWorkerState();
        WorkerLabel = browserBusy
            ? "執行目前單一動作"
            : paused ? "已暫停" : "待命";
        Replace(Properties, Store.GetProperties(true));
        Replace(Accounts, Store.GetAccounts());
        RefreshFacebookAccountSlots();
        string recoveryNeed = RefreshFacebookRecovery(paused ? reason : null);
        // The pause reason is used only when paused without a Facebook pause; otherwise the
        // Facebook recovery text is used. needsUserAt is stamped when the text becomes non-empty
        // and cleared when it becomes empty.
        string need = paused && facebookPause is null ? PlainMessage.ForPause(true, reason, tasks) : recoveryNeed;
        if (need != NeedsUser)
        {
            NeedsUser = need;
            needsUserAt = string.IsNullOrEmpty(need) ? null : DateTimeOffset.UtcNow;
            Interlocked.Exchange(ref nextHeartbeat, 0);
        }
        HashSet<Guid> enabled = new PropertyAutomation(Store).EnabledIds();
        RefreshPropertyRows(enabled);
        ActionLedger actions = new(Store);
        Replace(Intents, actions.GetIntents().OrderByDescending(i => i.CreatedAt));
        Replace(Tasks, tasks);
        ReloadGroups();
        // Keeps the selected account by Id across reloads, falling back to the first account, or
        // null when there are none.
        SelectedAccount = Accounts.FirstOrDefault(a => a.Id == SelectedAccount?.Id) ?? Accounts.FirstOrDefault();
        RefreshCatalogMemberships();
        TimelineAction[] timeline = new TimelinePosts(Store).All();
        Changed(nameof(CleanupStatus)); Changed(nameof(CanRequestCleanupRestart)); Changed(nameof(PendingCleanup)); RefreshMember(); RefreshTimeline(timeline); RefreshPortalHistory(); Refresh591FieldCheck(); RefreshRakuyaComparison(); RefreshMonster(paused); RefreshDashboard(now, paused, enabled);
    }

    /// <summary>
    /// Compares DataJson hashes of old and new contents and returns early on a match, so bound
    /// views get no Clear/Add notifications for an unchanged list.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        T[] replacement = source.ToArray();
        if (DataJson.Hash(target) == DataJson.Hash(replacement)) return;
        target.Clear();
        foreach (T item in replacement) target.Add(item);
    }

    private void RefreshMember()
    {
        SyncSocialIdentity();
        RefreshFieldRows();
        MemberStatus? s = cloud.Member;
        // Plan "Pro" shows the monthly label and any other plan the trial label. Expiry is checked
        // before Active, so an expired but active member shows as expired.
        MemberLabel = s is null ? "尚未登入會員" : ((s.Plan == "Pro" ? "月費會員" : "免費試用") + (s.ValidUntil <= DateTimeOffset.UtcNow ? " · 已到期" : s.Active ? " · 使用中" : " · 已停用"));
        Changed(nameof(IsMemberSignedIn)); Changed(nameof(TrialRemaining)); Changed(nameof(MemberDetails)); Changed(nameof(DeviceDetails)); Changed(nameof(SignedInMemberEmail)); Changed(nameof(MemberBillingLabel)); Changed(nameof(FacebookCapacity));
    }

    /// <summary>
    /// keys and colors are paired by index, so both arrays must keep the same length and order.
    /// SuccessBrush is set separately from the same dark flag. With persist false the theme is
    /// applied without saving preferences.
    /// </summary>
    private void ApplyTheme(bool value, bool persist = true)
    {
        dark = value;
        string[] colors = value ? ["#101D2A", "#1B2D3E", "#E8F2FA", "#B8CFDF", "#387BA6", "#2B4C64", "#375268", "#FFB6AB"] : ["#F3F7FB", "#FFFFFF", "#20354B", "#526D80", "#387BA6", "#D9EBF6", "#D3E0E9", "#AD3434"];
        string[] keys = ["PageBrush", "CardBrush", "InkBrush", "MutedBrush", "AccentBrush", "SoftBrush", "LineBrush", "ErrorBrush"];
        for (int i = 0; i < keys.Length; i++)
            Application.Current.Resources[keys[i]] = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(colors[i]));
        Application.Current.Resources["SuccessBrush"] = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(dark ? "#83E4AA" : "#176A3D"));
        if (persist)
        {
            preferences = preferences with { Dark = value };
            preferences.Save();
        }
    }

    /// <summary>
    /// Checks only when adding. Without a member the property limit is 5, so with 5 enabled
    /// properties adding a sixth throws. A member whose MaxProperties is null has no property
    /// limit. The group limit falls back to 100 when there is no member. Any other resource name
    /// never throws.
    /// </summary>
    private void RequireMemberCapacity(string resource, bool adding)
    {
        MemberStatus? member = cloud.Member;
        if (!adding) return;
        int? maximum = member is null ? 5 : member.MaxProperties;
        if (resource == "Property" && maximum is { } propertyLimit && new PropertyAutomation(Store).EnabledIds().Count >= propertyLimit ||
            resource == "Group" && Store.GetGroups().Count(g => g.Enabled) >= (member?.MaxGroups ?? 100))
            throw new InvalidOperationException("已達會員方案額度，請先取消其他物件的啟用、移除多餘帳號或停用社團。");
    }

    /// <summary>
    /// OnLoad caching reads the whole stream during EndInit, so the file can be closed on return.
    /// Freeze makes the image usable from other threads. A decodePixelWidth of 0 keeps the full
    /// width.
    /// </summary>
    internal static System.Windows.Media.Imaging.BitmapSource Picture(string path, int decodePixelWidth = 0)
    {
        using FileStream stream = File.OpenRead(path);
        System.Windows.Media.Imaging.BitmapImage image = new();
        image.BeginInit();
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = decodePixelWidth;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// UseShellExecute opens the path with the program Windows associates with it.
    /// </summary>
    internal static void Open(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

    /// <summary>
    /// Ignored while closing or when an update is already being prepared. All three loops are
    /// awaited, with an unstarted one counted as done, then any manual browser work is polled every
    /// 50 ms. applyAndExit runs only if no close was requested meanwhile. A failure is rethrown
    /// wrapped with the user-facing status.
    /// </summary>
    internal async Task RestartForUpdateAsync(Action applyAndExit)
    {
        if (closing || PreparingUpdate) return;
        PreparingUpdate = true;
        UpdateStatus = Message = "正在等目前的工作完成，接著會自動重開並更新。";
        try
        {
            await Task.WhenAll(workerLoop ?? Task.CompletedTask,
                monitorLoop ?? Task.CompletedTask,
                catalogLoop ?? Task.CompletedTask);
            while (!closing && manualBrowserBusy) await Task.Delay(50);
            if (!closing) applyAndExit();
        }
        catch (Exception ex)
        {
            UpdateStatus = Message = "更新未能重開，工作台會依原來的狀態繼續。";
            throw new InvalidOperationException(UpdateStatus + PlainMessage.ForUser(ex.Message), ex);
        }
        finally
        {
            PreparingUpdate = false;
            // If a wait is cancelled while the process stays open, ordinary
            // workers must still start again instead of making automation a
            // pause button. A successful install exits before this runs.
            if (!closing && workerLoop?.IsCompleted == true) workerLoop = WorkerLoopAsync();
            // Restart monitoring independently from the worker; otherwise a
            // heartbeat/remote-command fault would also retire the foreground
            // action queue that owns profile and Facebook sessions.
            if (!closing && monitorLoop?.IsCompleted == true) monitorLoop = MonitorLoopAsync();
            // The catalog loop is restarted on the same rule as the other two loops.
            if (!closing && catalogLoop?.IsCompleted == true) catalogLoop = CatalogWorkerLoopAsync();
        }
    }

    /// <summary>
    /// Cancels catalog work and pauses the Store, but leaves stop uncancelled so the worker can
    /// finish its current single action.
    /// </summary>
    public void RequestClose()
    {
        closing = true;
        catalogCancellation?.Cancel();
        Store.PauseForShutdown();
        Message = "正在完成目前單一動作並關閉瀏覽器…";
    }

    /// <summary>
    /// The worker is awaited before stop is cancelled so its current action completes. Only then
    /// are the catalog and monitor loops awaited, and finally any manual browser work.
    /// </summary>
    public async Task StopAsync()
    {
        RequestClose();
        if (workerLoop is not null) await workerLoop;
        stop.Cancel();
        if (catalogLoop is not null) await catalogLoop;
        if (monitorLoop is not null)
            try { await monitorLoop; } catch (OperationCanceledException) { }
        while (manualBrowserBusy) await Task.Delay(50);
    }

    /// <summary>
    /// The disposed flag makes repeated calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        stop.Dispose(); cloud.Dispose(); commands.Dispose();
    }

    public ObservableCollection<CatalogGroupChoice> CatalogGroups { get; } = [];
    public IReadOnlyList<string> CatalogRegions { get; }
    public IReadOnlyList<string> CatalogTypes { get; }
    /// <summary>
    /// Each catalog filter setter refilters only when the value actually changed.
    /// </summary>
    public string CatalogName { get => catalogName; set { if (Set(ref catalogName, value)) FilterCatalog(); } }
    public string CatalogRegion { get => catalogRegion; set { if (Set(ref catalogRegion, value)) FilterCatalog(); } }
    public string CatalogType { get => catalogType; set { if (Set(ref catalogType, value)) FilterCatalog(); } }
    public string CatalogStatus { get => catalogStatus; private set => Set(ref catalogStatus, value); }
    public bool CatalogBusy { get => catalogBusy; private set { if (Set(ref catalogBusy, value)) Changed(nameof(CatalogIdle)); } }
    public bool CatalogIdle => !CatalogBusy;
    /// <summary>
    /// Built-in and selected counts cover all rows, including rows hidden by the current filter.
    /// </summary>
    public string CatalogSelection => $"內建 {catalogRows.Count:N0} 個 · 顯示 {CatalogGroups.Count:N0} 個 · 已勾選 {catalogRows.Count(r => r.Selected):N0} 個（含篩選外勾選）";
    public CatalogGroupChoice? CurrentCatalogGroup
    {
        get => currentCatalogGroup;
        set => Set(ref currentCatalogGroup, value);
    }
    public ActionCommand SelectCatalogCommand { get; private set; } = null!;
    public ActionCommand ClearCatalogCommand { get; private set; } = null!;
    public ActionCommand CheckCatalogCommand { get; private set; } = null!;
    public ActionCommand JoinCatalogCommand { get; private set; } = null!;
    public ActionCommand ManualCatalogCommand { get; private set; } = null!;
    public ActionCommand StopCatalogCommand { get; private set; } = null!;
    private void InitializeCatalogCommands()
    {
        // Each row gets a callback that raises CatalogSelection changes, so ticking a row updates
        // the summary.
        catalogRows.AddRange(BundledGroupCatalog.Groups.Select(g => new CatalogGroupChoice(g, () => Changed(nameof(CatalogSelection)))));
        SelectCatalogCommand = Command(() =>
        {
            // Select-all ticks only the rows visible under the filter, while clear-all unticks
            // every row.
            foreach (CatalogGroupChoice row in CatalogGroups) row.Selected = true;
            return Task.CompletedTask;
        });
        ClearCatalogCommand = Command(() =>
        {
            foreach (CatalogGroupChoice row in catalogRows) row.Selected = false;
            return Task.CompletedTask;
        });
        CheckCatalogCommand = Command(() => CheckCatalogAsync(false));
        JoinCatalogCommand = Command(QueueCatalogJoinsAsync);
        ManualCatalogCommand = Command(() => CheckCatalogAsync(true));
        // Built directly rather than through Command, so it neither sets foregroundWorking nor
        // calls RefreshLocal. It cancels waiting joins for the signed-in member (0 when none) and
        // cancels a running catalog check only while CatalogBusy.
        StopCatalogCommand = new(
            () =>
            {
                int removed = cloud.Member is { } member
                    ? new CatalogJoinQueue(Store).CancelWaiting(member.Id)
                    : 0;
                if (CatalogBusy) catalogCancellation?.Cancel();
                CatalogStatus = $"已取消 {removed} 筆尚未開始的入會排程。";
                RefreshCatalogMemberships();
                return Task.CompletedTask;
            }, ex => Message = ex.Message);
        FilterCatalog();
    }
    private void FilterCatalog()
    {
        // The all-regions and all-types choices become empty strings, which are passed to Matches
        // as the region and type filters.
        string region = CatalogRegion == "全部地區" ? "" : CatalogRegion;
        string type = CatalogType == "全部類型" ? "" : CatalogType;
        var visible = catalogRows.Where(r => BundledGroupCatalog.Matches(r.Group, CatalogName, region, type)).ToArray();
        CatalogGroups.Clear();
        foreach (var row in visible) CatalogGroups.Add(row);
        Changed(nameof(CatalogSelection));
    }
    public string CatalogQueueSummary { get; private set; } = "";
}
