/*
 * Handles three parts of the app's view model: the joined-groups tab, the company logo workflow
 * and the scheduled marketplace inspection. ReloadGroups rebuilds the filter choices, the group
 * rows and the publish list for the viewed account from the store and ledgers. The logo commands
 * move through a fixed order: choose an image, remove its background only if it has none, then
 * adopt the cutout into the brand draft. TransparentLogo checks the image at each of these steps.
 * The inspection takes the shared commands semaphore without waiting, so it never runs alongside
 * another command.
 */
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

public sealed partial class AppViewModel : Notify, IDisposable
{
    /// <summary>
    /// If the viewed account no longer exists, switches to the first account, or to null when there
    /// are none. A null account yields empty joined, enabled and first-attempt sets, so the rows
    /// come out empty.
    /// </summary>
    void ReloadGroups()
    {
        if (Accounts.All(x => x.Id != viewedGroupAccountId))
        {
            GroupChangeStatus = "";
            viewedGroupAccountId = Accounts.FirstOrDefault()?.Id;
            Changed(nameof(ViewedGroupAccountId));
        }
        var accountId = viewedGroupAccountId;
        var groups = Store.GetGroups();
        var memberships = new GroupMemberships(Store);
        // Only memberships that are confirmed or pending count as joined.
        var joined = accountId is null ? [] : memberships.All(accountId)
            .Where(x => x.State is MembershipState.Joined or MembershipState.Pending).Select(x => x.GroupId).ToHashSet();
        var forAccount = groups.Where(x => joined.Contains(x.Id)).ToArray();
        var regions = Options(forAccount.Select(x => x.RegionTag), "全部地區");
        var types = Options(forAccount.Select(x => x.PropertyTypeTag), "全部類型");
        // Falls back to index 0, which is the "all" label that Options receives, when the current
        // filter value disappears after a reload.
        if (!regions.Contains(filterRegion)) filterRegion = regions[0];
        if (!types.Contains(filterType)) filterType = types[0];
        UpdateFilterOptions(MyGroupRegions, regions);
        UpdateFilterOptions(MyGroupTypes, types);
        Changed(nameof(FilterRegion)); Changed(nameof(FilterType));
        var enabled = accountId is null ? [] : Store.EnabledGroupIds(accountId);
        var ledger = new ActionLedger(Store);
        // Groups the share intents by group id so each row can count how many of its attempts
        // were verified.
        var intents = ledger.GetIntents(accountId).Where(x => x.Kind == ActionKind.Share && x.GroupId != null)
            .ToLookup(x => x.GroupId!);
        var posts = ledger.GetGroupPosts().ToLookup(x => x.GroupId);
        var firstAttempts = accountId is null
            ? new Dictionary<string, DateTimeOffset>()
            : memberships.FirstJoinAttempts(accountId);
        // A missing Groups set, or an account absent from the scan map, means no group is treated
        // as joined at the first scan.
        firstGroupScans.TryGetValue(accountId ?? "", out var firstScan);
        var rows = forAccount
            .Where(group => (filterRegion == "全部地區" || group.RegionTag == filterRegion) &&
                (filterType == "全部類型" || group.PropertyTypeTag == filterType))
            .Select(group =>
            {
                var matching = intents[group.Id].ToArray();
                var sent = posts[group.Id].ToArray();
                var firstApplication = firstAttempts.TryGetValue(group.Id, out var appliedAt);
                // A group counts as joined at the first scan only if that scan saw it and either
                // no join was ever attempted or the scan began before the first attempt. For
                // example, a scan at 10:00 and a first attempt at 11:00 gives the first-scan
                // label; an attempt at 09:00 gives the application label.
                var firstGroup = firstScan.Groups?.Contains(group.Id) is true &&
                    (!firstApplication || firstScan.StartedAt < appliedAt);
                var state = firstGroup ? "首次掃描已加入"
                    : firstApplication ? "有入會申請紀錄" : "已確認加入";
                // The counters read as succeeded/total. For example, three intents with two
                // succeeded shows "2/3", and no intents shows "—". Posts count confirmed
                // deliveries in the same way.
                return new GroupRow(group with { Enabled = enabled.Contains(group.Id) },
                    matching.Length == 0 ? "—" : $"{matching.Count(x => x.State == IntentState.Verified)}/{matching.Length}",
                    sent.Length == 0 ? "—" : $"{sent.Count(x => x.State == PostState.Verified)}/{sent.Length}",
                    state);
            }).ToList();
        Replace(Groups, rows);
        // The summary counts every joined group but only the rows that pass the filters, so the
        // two totals differ whenever a filter is active.
        MyGroupsSummary = $"已加入 {forAccount.Length} 個 · 目前顯示 {rows.Count} 個 · 顯示中已啟用 {rows.Count(row => row.Group.Enabled)} 個";
        Changed(nameof(MyGroupsSummary));
        var publishIds = SelectedAccount is null ? [] : Store.EnabledGroupIds(SelectedAccount.Id);
        var publishable = groups.Where(x => publishIds.Contains(x.Id)).ToArray();
        // Rebuilds the publish list only when its groups change, and keeps earlier checkbox
        // choices by group id.
        if (!PublishGroups.Select(x => x.Group)
            .SequenceEqual(publishable))
        {
            var selected = PublishGroups.Where(x => x.Selected).Select(x => x.Group.Id).ToHashSet();
            PublishGroups.Clear();
            foreach (var group in publishable)
                PublishGroups.Add(new GroupSelection(group) { Selected = selected.Contains(group.Id) });
        }
    }
    /// <summary>
    /// The "all" label first, then each tag once in order, split on 、 as TagMatches reads them, and
    /// 未分類 last when a group has no tag.
    /// </summary>
    static string[] Options(IEnumerable<string> tags, string allLabel)
    {
        var list = tags.ToArray();
        var named = list.SelectMany(tag => tag.Split('、', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            .Distinct().Order(StringComparer.Ordinal);
        return [allLabel, .. named, .. list.Any(string.IsNullOrWhiteSpace) ? new[] { "未分類" } : []];
    }
    static void UpdateFilterOptions(ObservableCollection<string> current, string[] options)
    {
        // 每次群組分頁重新整理都會經過這裡；內容相同時不重建清單，
        // 避免開啟中的篩選下拉框被強制關閉。
        if (current.SequenceEqual(options)) return;
        // First drops the entries that are no longer offered, keeping the relative order of the
        // rest.
        for (var i = current.Count - 1; i >= 0; i--)
            if (!options.Contains(current[i])) current.RemoveAt(i);
        // Then inserts the missing options at their target index. For example, current [A,B,C] and
        // options [A,C,D] becomes [A,C] after removal, then D is inserted at index 2.
        for (var i = 0; i < options.Length; i++)
            if (i >= current.Count || current[i] != options[i]) current.Insert(i, options[i]);
    }
    public BitmapSource? OriginalLogo { get => originalLogo; private set => Set(ref originalLogo, value); }
    public BitmapSource? CutoutLogo { get => cutoutLogo; private set => Set(ref cutoutLogo, value); }
    public string? LogoStatus { get => logoStatus; private set => Set(ref logoStatus, value); }
    public ActionCommand RemoveLogoBackgroundCommand { get; private set; } = null!;
    public ActionCommand AdoptLogoCommand { get; private set; } = null!;
    static bool TransparentLogo(string path)
    {
        using var bitmap = MarketingMedia.ReadPhoto(path);
        // Needs both a fully transparent pixel and a nearly opaque one (alpha 240 or more), so an
        // image that is entirely transparent does not count as a logo.
        return bitmap.Pixels.Any(pixel => pixel.Alpha == 0) &&
            bitmap.Pixels.Any(pixel => pixel.Alpha > 239);
    }
    void InitializeLogoCommands()
    {
        ChooseLogoCommand = Command(() =>
        {
            var selected = ChooseImage();
            if (selected is null) return Task.CompletedTask;
            originalLogoPath = SaveBrandImage(selected);
            OriginalLogo = Picture(originalLogoPath, 0);
            // An already transparent logo becomes the cutout and goes into the draft at once.
            // Otherwise the cutout is cleared and the draft keeps its previous logo until
            // adoption.
            cutoutLogoPath = TransparentLogo(originalLogoPath) ? originalLogoPath : null;
            CutoutLogo = cutoutLogoPath is null ? null : Picture(cutoutLogoPath, 0);
            if (cutoutLogoPath is not null) SetBrandDraft(brandDraft! with { LogoPath = cutoutLogoPath });
            LogoStatus = Message = cutoutLogoPath is null
                ? "這張 Logo 還有底色。請按「幫 Logo 去除背景」，核對結果後採用；原先的 Logo 會保留到你採用新圖。"
                : "這張 Logo 已有透明背景，可直接使用，不計去背張數。請儲存整份刊登資料。";
            return Task.CompletedTask;
        });
        RemoveLogoBackgroundCommand = Command(async () =>
        {
            var path = originalLogoPath ?? throw new InvalidOperationException("請先選擇公司 Logo 圖片。");
            // Checks again before calling the paid service, so a transparent logo never uses up
            // quota.
            if (TransparentLogo(path))
            {
                LogoStatus = Message = "這張 Logo 已有透明背景，可直接使用，不需要再次去背。";
                return;
            }
            var ticket = await cloud!.AuthorizeAsync(Store, stop.Token);
            // The request id is kept in a sidecar file next to the image, so a retry for the same
            // file sends the same id. The id is validated before it is written for the first time.
            var requestFile = path + ".logo-request.json";
            string requestId;
            if (File.Exists(requestFile))
                requestId = DataJson.Deserialize<string>(await File.ReadAllTextAsync(requestFile, stop.Token));
            else
            {
                requestId = Guid.NewGuid().ToString();
            }
            if (!Guid.TryParse(requestId, out _))
                throw new InvalidDataException("Logo 去背紀錄無效，請重新選圖。");
            if (!File.Exists(requestFile))
                await File.WriteAllTextAsync(requestFile, DataJson.Serialize(requestId), stop.Token);
            var response = await cloud.RequestAsync<PortraitResult>("api/ai/logo", new PortraitRequest(ticket.Token,
                Convert.ToBase64String(await File.ReadAllBytesAsync(path, stop.Token)), requestId), stop.Token);
            var bytes = Convert.FromBase64String(response.PngBase64);
            // Names the result by the SHA-256 of its PNG bytes, so identical results share one
            // file and an existing file is not rewritten.
            var outputHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
            var output = Path.Combine(Store.Workspace, "brand", outputHash + ".png");
            if (!File.Exists(output)) await File.WriteAllBytesAsync(output, bytes, stop.Token);
            // The cutout path is set only after the returned file proves transparent, so a bad
            // result leaves the previous cutout in place.
            if (!TransparentLogo(output))
                throw new InvalidDataException("Logo 去背結果沒有透明背景，請保留原圖並聯絡客服。");
            cutoutLogoPath = output;
            CutoutLogo = Picture(output, 0);
            // Refreshes the member data so the displayed quota matches the remaining count the
            // service reported.
            await cloud.RefreshMemberAsync(stop.Token);
            RefreshMember();
            LogoStatus = Message = $"Logo 去背完成。本期還可去背 {response.PointsRemaining} 張（Logo 與形象照共用）。請核對文字、圖案與顏色，確認正確後按「使用這張去背 Logo」，再儲存整份刊登資料。";
        });
        AdoptLogoCommand = Command(() =>
        {
            // Re-reads the file from disk, because the cutout path could point at a file that
            // changed after it was chosen.
            if (cutoutLogoPath is null || !TransparentLogo(cutoutLogoPath))
                throw new InvalidOperationException("請先選取透明 Logo，或完成 Logo 去背。");
            SetBrandDraft(brandDraft! with { LogoPath = cutoutLogoPath });
            LogoStatus = Message = "已選用這張透明 Logo。請儲存整份刊登資料，之後套圖可重複使用，不另計張數。";
            return Task.CompletedTask;
        });
    }
    async Task RunMarketplaceInspectionAsync(DateTimeOffset now)
    {
        // 雲端帳號與裝置綁定為自動化硬性前提。未登入或正在處理其他操作時
        // 不嘗試授權。
        if (cloud!.Token is null || cloud.Member is not { Active: true } member ||
            cloud.Binding is not { } binding || binding.Id != member.DeviceBindingId ||
            !commands.Wait(0)) return;
        try
        {
            var inspection = new MarketplaceInspection(Store);
            if (!inspection.WorkAllowed(now)) return;
            var account = inspection.Next(now);
            if (account is null) return;
            var ticket = await cloud.AuthorizeAsync(Store, stop.Token);
            await using var browser = await Automation.BrowserSession.OpenAsync(Store, account, true, stop.Token);
            var startedAt = DateTimeOffset.UtcNow;
            // TryStart gets the timestamp that Finish later receives, which ties the two calls to
            // the same run.
            if (!inspection.TryStart(account.Id, startedAt)) return;
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            // dayEnd is the end of the day that contains startedAt, as computed by TaiwanClock.
            var dayEnd = TaiwanClock.DayRange(startedAt).End;
            // The worker also calls this, so the message is posted back through the Dispatcher.
            // For example, 1 day 2 hours 30 minutes remaining shows as 1, 2 and 30 in the text.
            Action status = () =>
            {
                var remaining = dayEnd - DateTimeOffset.UtcNow;
                var text = remaining <= TimeSpan.Zero
                    ? "正在收尾；這是今天最後一個帳號，完成後會回到 1:00 PM–9:00 PM。"
                    : $"目前巡查 {account.DisplayName}；今天集合剩餘 {remaining.Days} 日 {remaining.Hours} 小時 {remaining.Minutes} 分，可讓電腦與瀏覽器保持開啟。";
                System.Windows.Application.Current.Dispatcher.Invoke(() => Message = text);
            };
            status();
            try
            {
                await new Automation.MarketplaceRelistWorker(browser).ExecuteAsync(async token =>
                    await cloud.ReportMarketplaceRelistResultAsync(new MarketplaceRelistExecution(ticket.Token,
                        account.Id, DateTimeOffset.UtcNow), Store, token),
                    deadline.Token, status);
                // Finish is reached only when the worker completes without throwing.
                inspection.Finish(account.Id, startedAt, DateTimeOffset.UtcNow);
            }
            catch (Automation.AccountVerificationException ex)
            {
                // A verification failure pauses the store with the account id and reason encoded.
                // Finish is skipped, and the listed exception types below are swallowed so the
                // scheduler keeps running.
                Store.SetPaused(true, FacebookAccountPause.Encode(account.Id, ex.Message));
            }
        }
        catch (Exception ex) when (ex is
            Automation.NeedsUserException or Microsoft.Playwright.PlaywrightException or
            TimeoutException or Microsoft.Data.Sqlite.SqliteException or IOException or InvalidOperationException or
            HttpRequestException or ArgumentException or OperationCanceledException) { }
        finally { commands.Release(); }
    }
    public ActionCommand PreviewMarketplaceBudgetCommand { get; private set; } = null!;
}
