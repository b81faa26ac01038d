/*
 * Builds tag filter choices and matches listings against them, runs and verifies personal Facebook
 * timeline posts, and clears IG/Threads posts of withdrawn properties through the cloud service.
 * It also wires the update check, theme, draft adoption and platform connection commands. Timeline
 * work reaches RunTimelineAsync either from the commands or from the daily rotation. That method
 * opens a browser session, hands the action to FacebookTimelineWorker, and then reloads
 * TimelineHistory. The daily rotation takes the shared commands semaphore without waiting, while
 * social cleanup is serialized by socialCleanupLock. Both observe the stop token.
 */
using RealtorAuto.Automation;
using RealtorAuto.Core;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace RealtorAuto.Desktop;

public sealed partial class AppViewModel : Notify, IDisposable
{
    /// <summary>
    /// Puts first at the front and expands every tag string on '、', trimming parts and dropping
    /// empty ones; a blank tag becomes the "未分類" label. The parts are then de-duplicated and sorted
    /// by current culture. For example, ["甲、乙", "", " 乙"] gives first followed by 甲, 乙 and 未分類 in
    /// culture order. first is not de-duplicated against the parts.
    /// </summary>
    internal static string[] TagChoices(IEnumerable<string> tags, string first) =>
        [first, .. tags.SelectMany(t => string.IsNullOrWhiteSpace(t) ? ["未分類"] : t.Split('、', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Distinct().OrderBy(t => t, StringComparer.CurrentCulture)];

    /// <summary>
    /// The all-label matches every tag and "未分類" matches a blank tag. Otherwise the tag is split on
    /// '、' and trimmed, and the filter must equal one part exactly, so "店面、 住宅" matches "住宅" but
    /// not "住".
    /// </summary>
    internal static bool TagMatches(string tag, string filter, string allLabel) => filter == allLabel ||
        (filter == "未分類" && string.IsNullOrWhiteSpace(tag)) ||
        tag.Split('、', StringSplitOptions.TrimEntries).Contains(filter);

    /// <summary>
    /// The backfill runs only when the preview dialog is confirmed; closing it just reports that
    /// nothing was continued or saved.
    /// </summary>
    private async Task IdentifyCurrent591Async(bool rebuildUnsavedPhotos)
    {
        var window = new PortalDraftPreviewWindow(Capture591ContinuationSelection(), true, rebuildUnsavedPhotos, false, false)
        { Owner = Application.Current.MainWindow };
        if (window.ShowDialog() != true) { Message = "已關閉重新核對，沒有接續或儲存網站。"; return; }
        await Run591BackfillAsync(false, DateTimeOffset.UtcNow, rebuildUnsavedPhotos);
    }

    /// <summary>
    /// Serialized by socialCleanupLock. It asks the cloud for job ids up to the pending cutoff,
    /// then runs each deletion with a fresh authorization. The outcome is recorded against the same
    /// cutoff.
    /// </summary>
    private async Task ProcessSocialCleanupAsync(string member, Guid property)
    {
        await socialCleanupLock.WaitAsync(stop.Token);
        try
        {
            var cleanup = new PropertyCleanup(Store);
            var cutoff = cleanup.PendingCutoff(member, property);
            // Returning here still releases the lock and raises the status change in the finally
            // block, but records no result.
            if (cutoff is null || cloud.Member?.Id != member) return;
            var path = $"api/social/properties/{property}/cleanup";
            var errors = new HashSet<string>();
            var retry = false;
            try
            {
                // The cutoff goes out as Unix milliseconds, so a cutoff 1.5 seconds after the
                // epoch becomes through=1500.
                foreach (var id in await cloud.RequestAsync<Guid[]>(path + "?through=" + cutoff.Value.ToUnixTimeMilliseconds(), null, stop.Token))
                {
                    try
                    {
                        var ticket = await cloud.AuthorizeAsync(Store, stop.Token);
                        // If the authorized member has changed mid-run, the loop stops without
                        // recording a result, leaving the cleanup pending.
                        if (ticket.Member.Id != member) return;
                        var job = await cloud.RequestAsync<SocialJobInfo>($"{path}/{id}", new SocialExecutionRequest(ticket.Token), stop.Token);
                        // A job still deleting is not an error on its own, but it marks the
                        // cleanup for retry.
                        if (job.DeletedAt is null && job.DeletionStartedAt is not null) retry = true;
                        // A job counts as done when it has a deletion time or the platform reports
                        // the post missing. Since errors is a set, identical platform messages
                        // appear only once.
                        if (job.DeletedAt is null && job.State != SocialJobState.Cancelled)
                            errors.Add($"{job.Platform} 的刪除結果待確認。");
                    }
                    catch (HttpRequestException)
                    {
                        retry = true;
                        errors.Add("連線中斷，稍後會接續處理。");
                        // A connection loss ends the loop so the remaining ids wait for the retry,
                        // whereas an InvalidOperationException only skips that one id.
                        break;
                    }
                    catch (InvalidOperationException ex) { errors.Add(PlainMessage.ForUser(ex.Message)); }
                }
            }
            catch (HttpRequestException)
            {
                retry = true;
                errors.Add("暫時連不到雲端，稍後會接續處理。");
            }
            catch (InvalidOperationException ex) { errors.Add(PlainMessage.ForUser(ex.Message)); }
            // Only an empty error set yields the all-cleared message. Otherwise the collected
            // reasons are appended to the not-finished message.
            cleanup.SocialResult(member, property, cutoff.Value, retry, errors.Count == 0
                ? "IG／Threads 的原發布紀錄已全部核對並清理。"
                : "IG／Threads 尚未清完。" + string.Join(" ", errors));
        }
        finally
        {
            socialCleanupLock.Release();
            Changed(nameof(CleanupStatus));
            Changed(nameof(CanRequestCleanupRestart));
        }
    }

    private void RefreshTimeline(TimelineAction[] history = null)
    {
        var selected = SelectedTimeline?.Id;
        // Reverses the journal order and keeps at most 100 entries.
        Replace(TimelineHistory, (history ?? new TimelinePosts(Store).All()).Reverse().Take(100));
        // Restores the selection by Id; if that action dropped out of the list, the selection
        // becomes null.
        SelectedTimeline = TimelineHistory.FirstOrDefault(action => action.Id == selected);
    }

    private void InitializeTimelineCommands()
    {
        ReconcileTimelineCommand = Command(async () =>
        {
            var item = SelectedTimeline ?? throw new InvalidOperationException("請先選擇一筆要查證的紀錄。");
            try { await RunTimelineAsync(item, true); }
            catch (NeedsUserException) when (item.Kind == TimelineActionKind.Publish && item.PostUrl is null)
            {
                var url = AskTimelinePostUrl(item);
                // Cancelling the dialog ends quietly, without the success message.
                if (url is null) return;
                await RunTimelineAsync(item, true, url);
            }
            Message = "已查證原貼文。";
        });
        // A post made by hand uses the publication the property is enabled with, on the selected
        // Facebook account, and is sent only after its preview is confirmed.
        PublishTimelineCommand = Command(async () =>
        {
            var property = SelectedProperty ?? throw new InvalidOperationException("請先選擇物件。");
            var account = SelectedAccount ?? throw new InvalidOperationException("請先選擇 Facebook 帳號。");
            if (!new PropertyAutomation(Store).EnabledSnapshots(SocialJournal().MemberKey).TryGetValue(property.Id, out var snapshotId))
                throw new InvalidOperationException("請先啟用這筆物件，再發到個人動態牆。");
            var item = new TimelinePosts(Store).Prepare(snapshotId, account.Id, DateTimeOffset.UtcNow);
            RefreshTimeline();
            var preview = new TimelinePreviewWindow(item, new PublicationService(Store).GetSnapshot(snapshotId)) { Owner = Application.Current.MainWindow };
            if (preview.ShowDialog() != true) { Message = "已關閉預覽，沒有發到個人動態牆。"; return; }
            await RunTimelineAsync(item, false);
        });
        OpenTimelineCommand = Command(() =>
        {
            var item = SelectedTimeline ?? throw new InvalidOperationException("請先選擇一筆紀錄。");
            if (item.PostUrl is null) throw new InvalidOperationException("目前沒有可查看的原貼文網址。");
            Open(TimelinePosts.CanonicalPost(item.PostUrl, item.ProfileUrl));
            return Task.CompletedTask;
        });
    }

    public ObservableCollection<TimelineAction> TimelineHistory { get; }
    public TimelineAction SelectedTimeline
    {
        get => selectedTimeline;
        // The dependent visibility flags are re-raised only when the selection actually changed.
        set { if (Set(ref selectedTimeline, value)) { Changed(nameof(ShowTimelinePostLink)); Changed(nameof(ShowTimelineRecovery)); } }
    }
    public bool ShowTimelinePostLink => SelectedTimeline is { State: IntentState.Verified, PostUrl: not null };
    public bool ShowTimelineRecovery => SelectedTimeline?.State == IntentState.Failed;
    public ActionCommand PublishTimelineCommand { get; private set; }
    public ActionCommand ReconcileTimelineCommand { get; private set; }
    public ActionCommand OpenTimelineCommand { get; private set; }
    private async Task RunDailyTimelineRotationAsync(DateTimeOffset now)
    {
        // Wait(0) is last in the chain, so the semaphore is acquired only after all other checks
        // pass and never blocks. Any early return here therefore needs no Release. The hour check
        // uses the Taiwan zone: hour 8 returns, while 9 and later continue.
        if (!TimelineRotationEnabled || !CanRunRotation(now) || !commands.Wait(0)) return;
        try
        {
            var journal = new TimelinePosts(Store);
            var next = journal.NextRotation(now, SocialJournal().MemberKey, rotationSettings.Timeline == true);
            // A null result means the journal has no rotation due now.
            if (next is null) return;
            RequireSocialWork(now);
            await cloud.AuthorizeAsync(Store, stop.Token);
            // Rechecked after the await because rotation may have been switched off while
            // authorizing.
            if (!TimelineRotationEnabled) return;
            var action = journal.PrepareRotation(next.Value.Item1, next.Value.Item2, DateTimeOffset.UtcNow);
            try { await RunTimelineAsync(action, false); }
            catch (Exception ex) when (journal.Get(action.Id).State is null) { journal.Failed(action.Id, ex.Message); throw; }
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or IOException or HttpRequestException)
        {
            Message = "個人動態牆輪播暫停。" + ex.Message;
        }
        finally { commands.Release(); }
    }

    /// <summary>
    /// A rotation runs only for an active, signed-in member on the device it is bound to, from 09:00
    /// Taiwan time.
    /// </summary>
    private bool CanRunRotation(DateTimeOffset now) => cloud.Token is not null && cloud.Member?.Active == true &&
        cloud.Binding?.Id is not null && cloud.Binding.Id == cloud.Member.DeviceBindingId &&
        TimeZoneInfo.ConvertTime(now, TaiwanClock.Zone).Hour >= 9;

    private async Task RunTimelineAsync(TimelineAction item, bool reconcile, string knownUrl = null)
    {
        manualBrowserBusy = true; Changed(nameof(IsRunning));
        Message = reconcile ? "正在查證原貼文…" : "正在準備個人動態牆輪播…";
        SetBackgroundWork(Message);
        try
        {
            await cloud.AuthorizeAsync(Store, stop.Token);
            if (!reconcile && item.DailyRotation) EnsureTimelineRotationReady();
            await using var session = await BrowserSession.OpenAsync(Store,
                Store.GetAccount(item.AccountId), item.DailyRotation && !reconcile, stop.Token);
            var worker = new FacebookTimelineWorker(Store, session);
            if (reconcile) await worker.ReconcileAsync(item.Id, knownUrl, AuthorizeTimelineExecutionAsync, stop.Token);
            else
            {
                await worker.ExecuteAsync(item.Id, AuthorizeTimelineExecutionAsync, stop.Token,
                    item.DailyRotation ? EnsureTimelineRotationReady : null);
                Message = "個人動態牆貼文已確認發布。";
            }
        }
        finally
        {
            SetBackgroundWork(null);
            // The timeline is refreshed even on failure, so the journal state the worker wrote is
            // shown.
            manualBrowserBusy = false; RefreshTimeline(); Changed(nameof(IsRunning));
        }
    }

    /// <summary>
    /// Returns null when the dialog is closed without confirming. Otherwise it returns the trimmed
    /// input canonicalized against the action's profile.
    /// </summary>
    private static string AskTimelinePostUrl(TimelineAction item)
    {
        var owner = Application.Current.MainWindow;
        var window = new Window
        {
            Title = "查證原貼文", Owner = owner, Width = 500, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var panel = new StackPanel { Margin = new(20) };
        var open = new Button
        {
            Content = "開啟原 Facebook 帳號", HorizontalAlignment = HorizontalAlignment.Left
        };
        open.Click += (_, _) => Open(FacebookUrls.CanonicalProfile(item.ProfileUrl));
        panel.Children.Add(open);
        panel.Children.Add(new TextBlock { Text = "找到該篇貼文後，貼上網址。", Margin = new(0, 8, 0, 4) });
        var input = new TextBox { MaxLength = 400 };
        panel.Children.Add(input);
        var ok = new Button
        {
            Content = "查證結果", IsDefault = true, HorizontalAlignment = HorizontalAlignment.Left
        };
        // Blank input keeps the dialog open; IsDefault lets Enter trigger the same check.
        ok.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(input.Text)) window.DialogResult = true; };
        panel.Children.Add(ok);
        window.Content = panel;
        return window.ShowDialog() == true
            ? TimelinePosts.CanonicalPost(input.Text.Trim(), item.ProfileUrl)
            : null;
    }

    /// <summary>
    /// These handlers do their work synchronously and return a completed task to fit the async
    /// command signature.
    /// </summary>
    private Task RefreshAsync()
    {
        RefreshLocal();
        ReloadClientLogs();
        return Task.CompletedTask;
    }
    private Task ToggleThemeAsync()
    {
        ApplyTheme(!dark, true);
        return Task.CompletedTask;
    }
    private Task CheckUpdateAsync()
    {
        return Feedback.RunAsync("正在檢查有沒有新版，請稍候…", async report =>
        {
            try
            {
                UpdateStatus = Message = "正在檢查有沒有新版，請稍候…";
                // Progress text goes to UpdateStatus, Message and the feedback reporter together.
                // A found version is recorded against today so UpdateNotice can be set from it.
                var result = await updater.CheckAsync(value => { UpdateStatus = Message = value; report(value); }, version =>
                    UpdateNotice = dailyUpdates.Record(DateTime.Today, version), true);
                UpdateStatus = result;
                // A downloaded update overrides any notice set during the check.
                if (updater.Ready) UpdateNotice = "新版已下載，請到「我的」→「程式更新」重新開啟並更新程式。";
                Message = UpdateStatus;
                return new OperationFeedbackResult(updater.LastCheckSucceeded, UpdateStatus);
            }
            catch (Exception ex)
            {
                // The user-facing status is set before rethrowing so that Feedback.RunAsync still
                // sees the failure.
                UpdateStatus = "檢查或下載更新未完成：" + PlainMessage.ForUser(ex.Message);
                throw;
            }
        }, stop.Token);
    }
    private async Task InstallUpdateAsync()
    {
        // Installing requires an update already downloaded by CheckUpdateAsync.
        if (!updater.Ready) throw new InvalidOperationException("請先按「檢查並下載新版」，下載完成後再更新。");
        await RestartForUpdateAsync(updater.Restart);
    }
    /// <summary>
    /// The flag picks between changing all property types (true) and marking changed properties as
    /// seen (false). Errors are shown with their raw message.
    /// </summary>
    private Task ChangeAllPropertyTypesAsync() => ChangeAllPropertiesAsync(true);
    private void OnChangeAllPropertyTypesError(Exception ex) => Message = ex.Message;
    private Task MarkChangedAllPropertiesAsSeenAsync() => ChangeAllPropertiesAsync(false);
    private void OnMarkChangedPropertiesError(Exception ex) => Message = ex.Message;
    private async Task AuthorizeCurrentSocialExecutionAsync(CancellationToken ct) => await cloud.AuthorizeAsync(Store, ct);

    /// <summary>
    /// A null receipt or an unlisted kind passes null, which clears the background status just as
    /// RunTimelineAsync's finally block does.
    /// </summary>
    private void BeginSocialExecution(ActionIntent receipt) => SetBackgroundWork(receipt?.Kind switch
    {
        ActionKind.Publish => "正在向 Facebook 核對 Marketplace 刊登。",
        ActionKind.Share => "正在確認指定實測的社團貼文。",
        ActionKind.DeleteListing or ActionKind.DeleteGroupPost => "正在向 Facebook 核對刪除結果。",
        _ => null
    });

    /// <summary>
    /// Requires a selected field draft and passes only its document id.
    /// </summary>
    private Task AdoptSelectedFieldDraftAsync() => ConvertFieldDraftAsync((SelectedFieldDraft ?? throw new InvalidOperationException("請先從清單選一筆現場草稿。")).Document.Id);

    private Task ConnectSocialPlatformAsync(SocialPlatform platform)
    {
        var member = cloud.Member ?? throw new InvalidOperationException("請先用會員信箱登入貼文怪獸。");
        // The platform goes into the query as its enum name, and the member id is URL-escaped.
        Open(cloud.BaseUrl + "social.html?platform=" + platform + "&member=" + Uri.EscapeDataString(member.Id));
        Message = "已開啟平台連接頁。請在瀏覽器以 " + member.Email + " 登入，再核對要使用的平台帳號。";
        return Task.CompletedTask;
    }

    private void EnsureTimelineRotationReady()
    {
        // Serves both as a precheck and as the worker callback, so switching rotation off stops a
        // run in progress.
        if (!TimelineRotationEnabled) throw new PropertyDisabledException();
    }

    private async Task AuthorizeTimelineExecutionAsync(CancellationToken ct) => await cloud.AuthorizeAsync(Store, ct);

    /// <summary>
    /// Holds a building type, a PNG encoded as Base64 text, and a remaining count.
    /// </summary>
    private sealed record CoverIllustration(string BuildingType, string PngBase64, int Remaining);
}
