/*
 * Instagram and Threads posts of the main view model: a post by hand for the selected property,
 * approving or removing a property's daily-rotation content, the daily rotation itself, and
 * withdrawing a personal timeline post. Every post is built from the property's enabled
 * publication, confirmed in SocialPreviewWindow, saved in the local journal and sent to the member
 * service's social jobs under a fresh execution ticket.
 */
using System.Windows;
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

public sealed partial class AppViewModel
{
    public ActionCommand PublishInstagramCommand { get; private set; }
    public ActionCommand PublishThreadsCommand { get; private set; }
    public ActionCommand ApproveInstagramRotationCommand { get; private set; }
    public ActionCommand ApproveThreadsRotationCommand { get; private set; }
    public ActionCommand RemoveInstagramRotationCommand { get; private set; }
    public ActionCommand RemoveThreadsRotationCommand { get; private set; }
    public ActionCommand TrashTimelineCommand { get; private set; }
    public ActionCommand DeleteTimelineCommand { get; private set; }

    void InitializeSocialPostCommands()
    {
        PublishInstagramCommand = Command(() => PublishSocialAsync(SocialPlatform.Instagram, false));
        PublishThreadsCommand = Command(() => PublishSocialAsync(SocialPlatform.Threads, false));
        ApproveInstagramRotationCommand = Command(() => PublishSocialAsync(SocialPlatform.Instagram, true));
        ApproveThreadsRotationCommand = Command(() => PublishSocialAsync(SocialPlatform.Threads, true));
        RemoveInstagramRotationCommand = Command(() => RemoveSocialRotation(SocialPlatform.Instagram));
        RemoveThreadsRotationCommand = Command(() => RemoveSocialRotation(SocialPlatform.Threads));
        TrashTimelineCommand = Command(() => WithdrawTimelineAsync(false));
        DeleteTimelineCommand = Command(() => WithdrawTimelineAsync(true));
    }

    /// <summary>The connected, usable account of the platform, from the last connection refresh.</summary>
    SocialConnectionStatus? SocialAccount(SocialPlatform platform) => SocialAccounts.Select(row => row.Status)
        .FirstOrDefault(status => status.Platform == platform && status.Configured && !status.NeedsReconnect);

    /// <summary>
    /// By hand the confirmed draft is sent at once; for the daily rotation it is saved as the
    /// property's approved rotation content, which the rotation sends when its turn comes.
    /// </summary>
    async Task PublishSocialAsync(SocialPlatform platform, bool dailyRotation)
    {
        var property = SelectedProperty ?? throw new InvalidOperationException("請先選擇物件。");
        var account = SocialAccount(platform) ?? throw new InvalidOperationException($"請先在「我的」連接 {platform}。");
        var journal = SocialJournal();
        if (!new PropertyAutomation(Store).EnabledSnapshots(journal.MemberKey).TryGetValue(property.Id, out var snapshotId))
            throw new InvalidOperationException($"請先啟用這筆物件，再發到 {platform}。");
        var publications = new PublicationService(Store);
        var snapshot = publications.GetSnapshot(snapshotId);
        var draft = PrepareRotationDraft(publications, snapshot, platform, account) with
        {
            RequestId = Guid.NewGuid(), DailyRotation = dailyRotation, RotationSnapshotId = dailyRotation ? snapshotId : null
        };
        var preview = new SocialPreviewWindow(draft, editable: true, dailyRotation) { Owner = Application.Current.MainWindow };
        if (preview.ShowDialog() != true || preview.Result is not { } confirmed) { Message = $"已關閉預覽，沒有發到 {platform}。"; return; }
        if (!dailyRotation) { await SendSocialAsync(confirmed); return; }
        if (!SocialStreetAddress.CanReuseCaption(confirmed.Title, confirmed.Caption, confirmed.Disclosure, publications.GetVersion(snapshot.VersionId).Facts))
            throw new InvalidOperationException("輪播文案的地址只能公開到路名，請移除門牌、樓層等細節後再加入。");
        journal.SaveRotation(new SocialRotationEntry(confirmed, SocialRotation.Fingerprint(property, snapshot.Brand), DateTimeOffset.UtcNow));
        Message = $"已加入 {platform} 每日輪播。";
    }

    Task RemoveSocialRotation(SocialPlatform platform)
    {
        var property = SelectedProperty ?? throw new InvalidOperationException("請先選擇物件。");
        SocialJournal().RemoveRotation(platform, property.Id);
        Message = $"已把這筆物件移出 {platform} 每日輪播。";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends a confirmed draft: the journal records it before the request, so a lost answer still
    /// blocks a second send, and the service's job is matched against the draft before it is kept.
    /// </summary>
    async Task SendSocialAsync(SocialLocalDraft draft)
    {
        RequireSocialWork(draft.CreatedAt);
        var journal = SocialJournal();
        if (journal.Pending(draft.Platform, draft.PropertyId, draft.Username, DateTimeOffset.UtcNow))
            throw new InvalidOperationException("這筆物件在此帳號已有發布尚未完成，請先查看發布紀錄，不要重送。");
        var ticket = await cloud.AuthorizeAsync(Store, stop.Token);
        var request = draft.Upload(ticket.Token);
        SocialContent.Validate(request);
        journal.Save(draft);
        var job = await cloud.RequestAsync<SocialJobInfo>("api/social/jobs", request, stop.Token);
        draft.Match(job);
        journal.Save(draft with { Job = job });
        await RefreshSocialHistoryAsync();
        Message = job.Message ?? job.StateLabel;
    }

    /// <summary>
    /// Once a Taiwan day per platform, from 09:00, under the same member, device and command checks
    /// as the timeline rotation: the approved content whose property was posted longest ago goes
    /// out, as long as it still matches the property's enabled publication.
    /// </summary>
    private async Task RunDailySocialRotationAsync(DateTimeOffset now)
    {
        if (!(rotationSettings.Instagram || rotationSettings.Threads) || !CanRunRotation(now) || !commands.Wait(0)) return;
        try
        {
            var journal = SocialJournal();
            var today = TaiwanClock.DayRange(now).Start;
            var enabled = new PropertyAutomation(Store).EnabledSnapshots(journal.MemberKey);
            var publications = new PublicationService(Store);
            foreach (var platform in new[] { SocialPlatform.Instagram, SocialPlatform.Threads }.Where(rotationSettings.IsEnabled))
            {
                if (SocialAccount(platform) is not { } account || journal.All().Any(draft =>
                        draft.DailyRotation && draft.Platform == platform && !draft.Cancelled && draft.CreatedAt >= today)) continue;
                var eligible = journal.RotationEntries().Where(entry => enabled.TryGetValue(entry.Content.PropertyId, out var snapshotId)
                    && ApprovedRotationContent([entry], Store.GetProperty(entry.Content.PropertyId), publications.GetSnapshot(snapshotId),
                        platform, account.Username, account.ProfileUrl) is not null);
                if (SocialRotation.Next(eligible, socialPostingHistory ?? []) is not { } next) continue;
                var snapshot = publications.GetSnapshot(enabled[next.Content.PropertyId]);
                var draft = next.Content with
                {
                    RequestId = Guid.NewGuid(), CreatedAt = DateTimeOffset.UtcNow, Job = null, Cancelled = false,
                    DailyRotation = true, RotationSnapshotId = snapshot.Id
                };
                if (!CanContinueRotation(draft) || !CanUseApprovedPhotos(next.Content,
                        PrepareRotationDraft(publications, snapshot, platform, account), publications.GetVersion(snapshot.VersionId).OriginalPhotos))
                    continue;
                await SendSocialAsync(draft);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or IOException or HttpRequestException or ArgumentException)
        {
            Message = "IG／Threads 輪播暫停。" + ex.Message;
        }
        finally { commands.Release(); }
    }

    /// <summary>Withdraws the selected verified timeline post, to the trash or for good.</summary>
    async Task WithdrawTimelineAsync(bool permanent)
    {
        var item = SelectedTimeline ?? throw new InvalidOperationException("請先選擇一筆已發布的個人貼文。");
        if (MessageBox.Show(permanent ? "確定要永久刪除這篇個人貼文？" : "確定要把這篇個人貼文移到垃圾桶？", "撤回個人貼文",
                MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        var removal = new TimelinePosts(Store).PrepareRemoval(item.Id, DateTimeOffset.UtcNow, permanent);
        RefreshTimeline();
        await RunTimelineAsync(removal, false);
        Message = permanent ? "已刪除這篇個人貼文。" : "已把這篇個人貼文移到垃圾桶。";
    }
}
