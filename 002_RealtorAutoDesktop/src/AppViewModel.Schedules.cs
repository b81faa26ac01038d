/*
 * Keeps the listing schedule rows in step with the property drafts and switches listings on or
 * off, one at a time or in bulk, and it manages linked social accounts, posting history, checks on
 * unclear posts and rotation settings. Enabling first waits on the shared commands gate and for
 * member authorization. Each row's outcome is then read back from the store and queued activation
 * notes instead of trusting the call. Social state belongs to one server and member pair, and
 * SyncSocialIdentity clears it and reloads rotation settings when that pair changes. Posting
 * history merges the local journal with server jobs.
 */
using Microsoft.Data.Sqlite;
using RealtorAuto.Automation;
using RealtorAuto.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using QRCoder;
using Velopack;
namespace RealtorAuto.Desktop;

public sealed partial class AppViewModel : Notify, IDisposable
{
    /// <summary>
    /// Updates PropertyRows in place so that row i holds Properties[i]. It drops rows whose draft
    /// is gone and inserts or moves rows into position. It then syncs each row's on state and its
    /// rotation note. Options and the view refresh only when a row was added, removed, moved or
    /// given a new draft object.
    /// </summary>
    void RefreshPropertyRows(HashSet<Guid> enabled)
    {
        var owner = cloud.Member?.Id ?? "";
        var rotationNotes = Store.ActivationNotes(owner, false);
        var queuedNotes = Store.ActivationNotes(owner, true);
        var selectedId = SelectedProperty?.Id;
        var changed = false;
        // The flag stays set while rows are removed, inserted or moved, and the finally block
        // clears it even if a step throws.
        refreshingPropertyRows = true;
        try
        {
            // ToArray takes a snapshot first, because removing items while enumerating the live
            // collection would throw.
            foreach (var obsolete in PropertyRows.Where(r => !Properties.Any(p => p.Id == r.Draft.Id)).ToArray()) { PropertyRows.Remove(obsolete); changed = true; }
            for (var i = 0; i < Properties.Count; i++)
            {
                var draft = Properties[i];
                var row = PropertyRows.FirstOrDefault(r => r.Draft.Id == draft.Id);
                // Example: with Properties [A,B] and rows [B], step 0 inserts A at 0 to give
                // [A,B], and step 1 finds B already at index 1.
                if (row is null) { row = new(draft, ToggleProperty); PropertyRows.Insert(i, row); changed = true; }
                else if (PropertyRows.IndexOf(row) != i) { PropertyRows.Move(PropertyRows.IndexOf(row), i); changed = true; }
                // A new draft instance with the same Id still counts as a change, so options and
                // the view get refreshed.
                changed |= !ReferenceEquals(row.Draft, draft);
                // A listing with a queued activation note shows as on even before it is actually
                // enabled.
                row.Sync(draft, enabled.Contains(draft.Id) || queuedNotes.ContainsKey(draft.Id), rotationNotes.GetValueOrDefault(draft.Id));
            }
            if (changed)
            {
                UpdatePropertyOptions(false);
                visiblePropertyRows?.Refresh();
            }
        }
        finally { refreshingPropertyRows = false; }
        // Selection is restored after the flag is cleared. It is also restored when the selected
        // row no longer matches the id captured at the start.
        if (changed || selectedPropertyRow?.Draft.Id != selectedId) RestoreVisiblePropertySelection(selectedId);
    }
    /// <summary>
    /// Callback handed to each row. The guards re-check state because the row may have been removed
    /// or filtered out since it was shown.
    /// </summary>
    async void ToggleProperty(PropertyScheduleRow row, bool enable)
    {
        if (!CanChangeIndividualProperties || !row.CanToggle || !PropertyRows.Contains(row) || !MatchesPropertyFilters(row)) return;
        await ChangePropertySchedulesAsync([row], enable, false);
    }
    /// <summary>
    /// The current on set combines store-enabled ids with queued notes. Rows are chosen from the
    /// visible list only where their state differs from the target, and Sale-template rows are left
    /// out when enabling.
    /// </summary>
    async Task ChangeAllPropertiesAsync(bool enable)
    {
        if (!CanChangeAllProperties) return;
        var active = new PropertyAutomation(Store).EnabledIds();
        active.UnionWith(Store.ActivationNotes(cloud.Member?.Id ?? "", true).Keys);
        var rows = VisiblePropertyRows.Cast<PropertyScheduleRow>()
            .Where(row => active.Contains(row.Draft.Id) != enable &&
                          (!enable || row.Draft.Facts.Template != PropertyTemplate.Land))
            .ToArray();
        if (rows.Length == 0) { PropertyScheduleStatus = Message = enable ? "目前沒有需要啟用的物件。" : "目前沒有已啟用的物件。"; return; }
        // While the bulk run lasts, individual toggles report as unavailable. The finally block
        // restores them and raises the notifications again.
        changingAllProperties = true;
        Changed(nameof(CanChangeIndividualProperties)); Changed(nameof(CanManageSelectedProperty));
        try
        {
            await ChangePropertySchedulesAsync(rows, enable, true);
        }
        finally
        {
            changingAllProperties = false;
            Changed(nameof(CanChangeIndividualProperties)); Changed(nameof(CanChangeAllProperties)); Changed(nameof(CanManageSelectedProperty));
        }
    }
    /// <summary>
    /// Shared by single and bulk changes. Enabling holds the commands gate and authorizes once
    /// before looping, while disabling runs without the gate. Each row is finished with its real
    /// state, and an error is kept per row so the rest still run.
    /// </summary>
    async Task ChangePropertySchedulesAsync(PropertyScheduleRow[] rows, bool enable, bool bulk)
    {
        var automation = new PropertyAutomation(Store);
        var verb = enable ? "啟用" : "取消啟用";
        foreach (var row in rows) row.BeginChange();
        Changed(nameof(CanChangeAllProperties)); Changed(nameof(CanManageSelectedProperty));
        var acquired = false;
        var completed = 0;
        var waiting = 0;
        try
        {
            // Only rows that report Busy after BeginChange are processed. The others still count
            // in rows.Length, so the summary reports them as unfinished.
            var pending = rows.Where(row => row.Busy).ToArray();
            if (enable && pending.Length > 0)
            {
                // The wait is started before IsCompleted is checked, so the waiting display
                // appears only in bulk mode and only when the gate is actually held elsewhere.
                var waitForScan = commands.WaitAsync(stop.Token);
                if (!waitForScan.IsCompleted && bulk)
                {
                    EnableAllPropertiesCommand.SetWaiting(true);
                    var jobName = ScanGroupsCommand.IsRunning && !ScanGroupsCommand.IsWaiting ? "社團掃描" : "上一項操作";
                    PropertyScheduleStatus = $"正在等候{jobName}完成，接著會啟用 {pending.Length} 筆物件。";
                    foreach (var row in pending) row.ShowProgress("等候" + jobName + "完成…");
                }
                await waitForScan;
                // Marks that the gate is held so finally releases it exactly once. If the wait is
                // cancelled, this stays false and nothing is released.
                acquired = true;
                if (bulk)
                {
                    EnableAllPropertiesCommand.SetWaiting(false);
                    PropertyScheduleStatus = "正在確認會員資格…";
                    foreach (var row in pending) row.ShowProgress("等候依序啟用…");
                }
                foregroundWorking = true;
                RefreshMonster(Store.GetWorkerState().Paused);
                // Authorization runs once for the whole batch, after the gate is held.
                await cloud.AuthorizeAsync(Store, stop.Token);
            }
            for (var index = 0; index < pending.Length; index++)
            {
                var row = pending[index];
                SetForegroundActivity($"正在{verb}「{row.Title}」（{index + 1}/{pending.Length}）");
                if (bulk) PropertyScheduleStatus = $"第 {index + 1}/{pending.Length} 筆，正在{verb}「{row.Title}」" + (enable ? "並準備刊登資料…" : "…");
                if (enable) row.ShowProgress("正在準備刊登資料…");
                // A bulk disable runs synchronous store calls, so yielding at Background priority
                // lets progress text render between rows.
                if (bulk && !enable) await Dispatcher.Yield(DispatcherPriority.Background);
                // Cancellation escapes to the outer catch, which finishes every row still Busy
                // with the error text.
                stop.Token.ThrowIfCancellationRequested();
                string error = null;
                try
                {
                    if (enable)
                    {
                        Message = await EnablePropertyAsync(row.Draft.Id);
                    }
                    else { automation.Disable(row.Draft.Id); Message = "已取消啟用。尚未開始的工作已取消，已刊登的內容會保留。"; }
                }
                catch (Exception ex) when (ex is not OperationCanceledException) { error = verb + "未完成：" + PlainMessage.ForUser(ex.Message); Message = error; }
                // Example: an enable returns but the listing is only queued for data. Then actual
                // is false and aiQueued is true, so waiting goes up by one, the row shows as on,
                // and it is not counted as completed.
                var actual = automation.EnabledIds().Contains(row.Draft.Id);
                var aiQueued = Store.ActivationNotes(cloud.Member?.Id ?? "", true).ContainsKey(row.Draft.Id);
                if (aiQueued && !actual) waiting++;
                row.Finish(actual || aiQueued, error);
                // For a disable, actual false equals enable false, so the row counts as completed.
                if (actual == enable) completed++;
            }
            // Example: 5 rows with 3 completed and 1 waiting gives a note that 1 row is
            // unfinished.
            if (bulk) Message = $"這次{verb} {completed} 筆，目前共啟用 {automation.EnabledIds().Count} 筆。" +
                (waiting > 0 ? $"另有 {waiting} 筆等候自動補資料。" : "") +
                (rows.Length > completed + waiting ? $"有 {rows.Length - completed - waiting} 筆未完成，原因顯示在物件名稱下方。" : "");
            // A one-row bulk run that failed shows the row's title and its own status instead of
            // the totals.
            if (bulk && rows.Length == 1 && rows[0].HasError) Message = "「" + rows[0].Title + "」" + rows[0].Status;
            if (enable && completed > 0 && Store.GetWorkerState().Paused) Message += " 目前工作已暫停。要開始，請到「首頁」按繼續。";
            if (bulk) PropertyScheduleStatus = Message;
        }
        catch (Exception ex)
        {
            var text = verb + "未完成：" + (ex is OperationCanceledException ? "操作已停止。" : PlainMessage.ForUser(ex.Message));
            Message = text; if (bulk) PropertyScheduleStatus = text;
            var active = automation.EnabledIds();
            // Rows still Busy are finished with their stored enabled state, so the display matches
            // the store after a failure.
            foreach (var row in rows.Where(row => row.Busy)) row.Finish(active.Contains(row.Draft.Id), text);
        }
        finally
        {
            SetForegroundActivity(null);
            if (acquired) { foregroundWorking = false; commands.Release(); }
            // RefreshLocal runs after any disable, and after an enable only if the gate was
            // acquired.
            if (acquired || !enable) RefreshLocal();
            Changed(nameof(CanChangeAllProperties)); Changed(nameof(CanManageSelectedProperty));
        }
    }
    public ObservableCollection<SocialAccountRow> SocialAccounts { get; } = new();
    public ActionCommand ConnectInstagramCommand { get; private set; }
    public ActionCommand ConnectThreadsCommand { get; private set; }
    public ActionCommand RefreshSocialAccountsCommand { get; private set; }
    /// <summary>
    /// The key joins the server base URL and the member id. An unchanged key is a no-op. A new key
    /// clears accounts, history, posting history and the selection, then reloads rotation settings.
    /// </summary>
    void SyncSocialIdentity()
    {
        var identity = cloud.BaseUrl + "|" + cloud.Member?.Id;
        if (socialMemberKey == identity) return;
        SocialAccounts.Clear(); SocialHistory.Clear();
        socialPostingHistory = [];
        SelectedSocialJob = null;
        socialMemberKey = identity;
        LoadRotationSettings();
    }
    void InitializeSocialCommands()
    {
        InitializeSocialPublishCommands();
        InitializeSocialPostCommands();
        ConnectInstagramCommand = Command(() => ConnectSocialPlatformAsync(SocialPlatform.Instagram));
        ConnectThreadsCommand = Command(() => ConnectSocialPlatformAsync(SocialPlatform.Threads));
        // Needs a login token, and replaces the account list as a whole with the server's answer.
        RefreshSocialAccountsCommand = Command(async () =>
        {
            if (cloud.Token is null) throw new InvalidOperationException("請先登入貼文怪獸會員。");
            var accounts = await cloud.RequestAsync<SocialConnectionStatus[]>(
                "api/social/connections", null, stop.Token);
            Replace(SocialAccounts, accounts.Select(status => new SocialAccountRow(status)));
            Message = "已更新平台連接狀態。輪播開關在「物件 → IG／Threads」。";
        });
    }

    public ObservableCollection<SocialHistoryRow> SocialHistory { get; } = new();
    public SocialHistoryRow SelectedSocialJob
    {
        get => selectedSocialJob;
        set { if (!Set(ref selectedSocialJob, value)) return; Changed(nameof(ShowSocialPostLink)); Changed(nameof(ShowSocialRecovery)); }
    }
    /// <summary>
    /// A link is offered only for a published job that has a post URL.
    /// </summary>
    public bool ShowSocialPostLink =>
        SelectedSocialJob?.Job is { State: SocialJobState.Verified, PostUrl: not null };
    public bool ShowSocialRecovery => SelectedSocialJob?.Job?.State is
        SocialJobState.Unknown or SocialJobState.Failed;
    public ActionCommand ReconcileSocialPostCommand { get; private set; }
    public ActionCommand OpenSocialPostCommand { get; private set; }
    /// <summary>
    /// The journal is scoped to workspace, server and member, and building it throws when no member
    /// is signed in.
    /// </summary>
    SocialLocalJournal SocialJournal() => new(
        Store.Workspace,
        cloud.BaseUrl,
        cloud.Member?.Id ?? throw new InvalidOperationException("請先登入會員。"));
    /// <summary>
    /// Checks before posting. It throws on cancellation, once 30 minutes have passed since created,
    /// when closing or paused, or when queued work was cancelled until a future time and this job
    /// was created before that time.
    /// </summary>
    void RequireSocialWork(DateTimeOffset created)
    {
        stop.Token.ThrowIfCancellationRequested();
        if (created.AddMinutes(30) <= DateTimeOffset.UtcNow)
            throw new InvalidOperationException("這筆發布已超過 30 分鐘，請查看發布紀錄。");
        if (closing || Store.GetWorkerState().Paused)
            throw new InvalidOperationException("電腦已暫停，這次不會開始發文。請先到「首頁」查看停止原因。");
        using var connection = Store.Open();
        using var control = LocalStore.Command(connection, null,
            "SELECT cancel_until FROM QueueControl WHERE id=1");
        // The check applies only when the scalar is a long. A missing row or a NULL value leaves
        // it out. Example: created at 10:00, cancel_until later the same day, now 12:00, so the
        // work is blocked.
        if (control.ExecuteScalar() is long until
            && LocalStore.At(until) > DateTimeOffset.UtcNow
            && created < LocalStore.At(until))
            throw new InvalidOperationException("你已取消今天尚未開始的工作，輪播將在下一天接續。");
    }
    void InitializeSocialPublishCommands()
    {
        // A failed job with no PostId needs the user to supply the original post URL, which is
        // made canonical against the job's platform and username. Other jobs send null. The
        // server's result is written into the local journal entry if there is one, and then
        // history is reloaded.
        ReconcileSocialPostCommand = Command(async () =>
        {
            var row = SelectedSocialJob ?? throw new InvalidOperationException("請先選一筆紀錄。");
            var selected = row.Job ?? throw new InvalidOperationException("已保留原發布紀錄，等待服務回應。");
            string checkedUrl = null;
            if (selected.State == SocialJobState.Failed && selected.PostId is null)
            {
                var postUrl = AskForOriginalSocialPost(selected);
                // Closing the dialog sends nothing.
                if (postUrl is null) return;
                checkedUrl = SocialUrls.Canonical(
                    selected.Platform, postUrl, selected.Username);
            }
            var result = await cloud.RequestAsync<SocialJobInfo>(
                $"api/social/jobs/{selected.Id}/reconcile",
                new SocialReconcileRequest(checkedUrl), stop.Token);
            if (row.Local is { } local)
                SocialJournal().Save(local with { Job = result });
            await RefreshSocialHistoryAsync();
            Message = result.Message ?? result.StateLabel;
        });
        // Opens a link only for a published job whose URL is absolute https, has no user info, and
        // has a host matching the platform. Any non-Instagram platform is checked against the
        // Threads hosts.
        OpenSocialPostCommand = Command(() =>
        {
            var job = SelectedSocialJob?.Job ?? throw new InvalidOperationException("請先選一筆已確認成功的紀錄。");
            if (job is not
                {
                    State: SocialJobState.Verified,
                    PostUrl: { } raw
                } ||
                !Uri.TryCreate(raw, UriKind.Absolute, out var postUri) ||
                postUri.Scheme != Uri.UriSchemeHttps ||
                postUri.UserInfo.Length != 0 ||
                job.Platform == SocialPlatform.Instagram &&
                postUri.Host is not ("www.instagram.com" or "instagram.com") ||
                job.Platform != SocialPlatform.Instagram &&
                postUri.Host is not ("www.threads.com" or "threads.com"
                                     or "www.threads.net" or "threads.net"))
                throw new InvalidOperationException("目前還沒有已確認成功的平台貼文網址。");
            Open(postUri.AbsoluteUri);
            return Task.CompletedTask;
        });
    }
    /// <summary>
    /// The username goes into a profile URL, so only letters, digits, underscore and dot are
    /// accepted, 1 to 64 of them. "a.b_1" passes, while "a/b" throws.
    /// </summary>
    static string AskForOriginalSocialPost(SocialJobInfo job)
    {
        if (!System.Text.RegularExpressions.Regex.IsMatch(
                job.Username, @"\A[A-Za-z0-9_.]{1,64}\z"))
            throw new InvalidDataException("原發布帳號格式不符。");
        var dialog = new Window
        {
            Title = "查證原貼文",
            Width = 540,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Application.Current.MainWindow
        };
        var panel = new StackPanel { Margin = new(18) };
        var open = new Button
        {
            Content = "開啟 @" + job.Username,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        open.Click += (_, _) => Open(job.Platform == SocialPlatform.Instagram
            ? $"https://www.instagram.com/{job.Username}/"
            : $"https://www.threads.com/@{job.Username}");
        panel.Children.Add(open);
        panel.Children.Add(new TextBlock
        {
            Text = "找到該篇貼文後，貼上貼文網址。",
            Margin = new(0, 8, 0, 4)
        });
        var input = new TextBox { MaxLength = 400 };
        panel.Children.Add(input);
        var confirm = new Button
        {
            Content = "查證結果",
            IsDefault = true,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Blank input keeps the dialog open. Closing the window another way yields null.
        confirm.Click += (_, _) =>
        { if (!string.IsNullOrWhiteSpace(input.Text)) dialog.DialogResult = true; };
        panel.Children.Add(confirm);
        dialog.Content = panel;
        return dialog.ShowDialog() == true ? input.Text.Trim() : null;
    }
    /// <summary>
    /// Matches each local entry to a server job by RequestId or job Id, falling back to its stored
    /// job, and saves the entry when the match differs. Server jobs with no local entry become
    /// server-only rows. Posting history keeps one job per platform and PostId.
    /// </summary>
    async Task RefreshSocialHistoryAsync(CancellationToken? cancellation = null)
    {
        var journal = SocialJournal();
        var serverInfo = await cloud.RequestAsync<SocialJobInfo[]>(
            "api/social/jobs", null, cancellation ?? stop.Token);
        var locals = journal.All();
        var rows = new List<SocialHistoryRow>();
        foreach (var local in locals)
        {
            var matched = serverInfo.FirstOrDefault(j =>
                j.RequestId == local.RequestId ||
                j.Id == local.Job?.Id) ?? local.Job;
            if (matched is not null && local.Job != matched)
            {
                local.Match(matched);
                journal.Save(local with { Job = matched });
            }
            rows.Add(new SocialHistoryRow(local, matched));
        }
        rows.AddRange(serverInfo
            .Where(j => !locals.Any(d => d.RequestId == j.RequestId ||
                                         d.Job?.Id == j.Id))
            .Select(j => new SocialHistoryRow(null, j)));
        socialPostingHistory = rows.Select(row => row.Job)
            .OfType<SocialJobInfo>()
            .Where(j => j.PostId is not null)
            .DistinctBy(j => (j.Platform, j.PostId))
            .ToArray();
        // Rows with no job sort by their local creation time, and only the newest 100 are shown.
        Replace(SocialHistory, rows
            .OrderByDescending(row => row.Job?.CreatedAt ?? row.Local.CreatedAt)
            .Take(100));
        // Achievements are recorded for every row that has a job, not only the 100 shown.
        var achievements = new Achievements(Store);
        foreach (var job in rows.Select(row => row.Job).OfType<SocialJobInfo>())
            achievements.RecordSocialPost(job);
    }
    public bool InstagramRotationEnabled
    {
        get => rotationSettings.Instagram;
        set => SetRotation(SocialPlatform.Instagram, value);
    }
    public bool ThreadsRotationEnabled
    {
        get => rotationSettings.Threads;
        set => SetRotation(SocialPlatform.Threads, value);
    }
    public bool TimelineRotationEnabled
    {
        // Timeline setting null means on, while signed out it always reads false.
        get => IsMemberSignedIn && rotationSettings.Timeline != false;
        set
        {
            if (IsMemberSignedIn && TimelineRotationEnabled != value)
                PersistRotationSettings(rotationSettings with { Timeline = value },
                    nameof(TimelineRotationEnabled), "個人動態牆", value);
        }
    }
    void LoadRotationSettings()
    {
        // When signed out, Instagram and Threads are off and Timeline is null.
        rotationSettings = cloud.Member is null
            ? new(false, false, null)
            : SocialJournal().ReadRotationSettings();
        Changed(nameof(InstagramRotationEnabled));
        Changed(nameof(ThreadsRotationEnabled));
        Changed(nameof(TimelineRotationEnabled));
    }
    void SetRotation(SocialPlatform platform, bool enabled)
    {
        // An unchanged value does nothing, and any platform other than Instagram updates the
        // Threads setting.
        if (rotationSettings.IsEnabled(platform) == enabled) return;
        var updated = platform == SocialPlatform.Instagram
            ? rotationSettings with { Instagram = enabled }
            : rotationSettings with { Threads = enabled };
        PersistRotationSettings(updated,
            platform == SocialPlatform.Instagram ? nameof(InstagramRotationEnabled) : nameof(ThreadsRotationEnabled),
            platform.ToString(), enabled);
    }
}
