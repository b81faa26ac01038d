/*
 * Drives a Playwright browser session on one account to read a group's about-page description and
 * rules, and to inspect and request group membership, recording each step in a membership journal
 * kept in the local store. GroupGuidanceReader opens the group by numeric id and confirms its
 * single visible heading. It then resolves the slug from the URL it landed on and reads the rule
 * and description sections of the about page with in-page script. GroupJoinService.ProcessAsync
 * inspects a group and records what it saw. It sends a request only when applying, when the group
 * reads as not joined, when no earlier attempt awaits reconciliation, and once the journal's
 * pacing time has passed. RunAsync processes a batch in one session, and OpenManualAsync hands the
 * page to the user and then re-inspects without applying.
 */
using RealtorAuto.Core;
using Microsoft.Playwright;

namespace RealtorAuto.Automation;

/// <summary>
/// Membership stays null for the per-group counter line that RunAsync reports before processing
/// each group.
/// </summary>
public sealed record GroupJoinProgress(string GroupId, string Message, GroupMembership? Membership = null);
public sealed record MembershipObservation(MembershipState State, string Note);
/// <summary>
/// RunAsync throws this to stop an applying batch, carrying the note of the group that needs the
/// user's attention.
/// </summary>
public sealed class GroupJoinAttentionException(string message) : InvalidOperationException(message);

public static class GroupGuidanceReader
{
    /// <summary>
    /// Returns the group URL, name, text, read time, profile URL and verified user id. It throws
    /// NeedsUserException when the heading is not unique, the slug cannot be matched, the page
    /// drifts to another path, no text is found, or the user id is unverified.
    /// </summary>
    public static async Task<GroupGuidanceSource> ReadAsync(LocalStore store, FacebookAccount account, string url, CancellationToken ct)
    {
        // The URL is rejected before any browser opens unless a numeric id can be taken from it.
        var id = FacebookUrls.GroupId(url) ?? throw new ArgumentException("請貼上含數字 ID 的 Facebook 社團網址。");
        var browser = await BrowserSession.OpenAsync(store, account, ct).ConfigureAwait(false);
        try
        {
            var page = browser.WorkPage;
            var guard = new HardStopGuard(browser);
            await page.GotoAsync($"https://www.facebook.com/groups/{id}/", new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded }).ConfigureAwait(false);
            await guard.VerifyAsync(ct).ConfigureAwait(false);
            var heading = page.Locator("h1:visible");
            await heading.First.WaitForAsync(new() { Timeout = 10_000 }).ConfigureAwait(false);
            // Exactly one visible h1 is required, so the name read next cannot come from a second
            // heading.
            if (await heading.CountAsync().ConfigureAwait(false) != 1) throw new NeedsUserException("無法唯一核對社團名稱，請到 Facebook 查看。");
            var name = (await heading.InnerTextAsync().ConfigureAwait(false)).Trim();
            // The empty fields are unused here; this record only feeds header verification.
            var group = new MyGroup(id, name, $"https://www.facebook.com/groups/{id}/", "", "", false);
            await new GroupMembershipBrowser(page).VerifyGroupHeaderAsync(group).ConfigureAwait(false);
            var canonical = FacebookUrls.Parse(page.Url);
            // Facebook may redirect the numeric id to a slug, so the slug is taken from the URL
            // actually loaded. For example, /groups/abc.def/ yields abc.def, while
            // /groups/abc/posts/1 fails the match and stops the read.
            var slug = System.Text.RegularExpressions.Regex.Match(canonical.AbsolutePath, "^/groups/([A-Za-z0-9._-]+)/?$");
            if (!slug.Success) throw new NeedsUserException("社團網址尚未確認，未讀取版規。");
            await page.GotoAsync($"https://www.facebook.com/groups/{slug.Groups[1].Value}/about/", new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded }).ConfigureAwait(false);
            await guard.VerifyAsync(ct).ConfigureAwait(false);
            // The about page must show a heading whose accessible name exactly equals the name
            // read on the main page.
            var page2 = page.GetByRole(AriaRole.Heading, new() { Name = name, Exact = true });
            await page2.WaitForAsync(new() { Timeout = 10_000 }).ConfigureAwait(false);
            // The path is compared ordinally after trimming a trailing slash, so a redirect
            // elsewhere or a case change in the slug stops the read.
            if (!new Uri(page.Url).AbsolutePath.TrimEnd('/').Equals($"/groups/{slug.Groups[1].Value}/about", StringComparison.Ordinal))
                throw new NeedsUserException("Facebook 已離開指定社團，未讀取其他頁面。");
            await new GroupMembershipBrowser(page).VerifyGroupHeaderAsync(group).ConfigureAwait(false);
            var text = await ReadSectionsAsync(page).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(text)) throw new NeedsUserException("Facebook 目前沒有顯示可讀的介紹或版規。可在下方自行貼上原文；未使用 AI 次數。");
            // Over-long text is rejected rather than cut, so partial rules are never returned as
            // if complete.
            if (text.Length > 16000) throw new InvalidDataException("社團原文超過 16,000 字，請挑選要整理的段落貼上，不會截斷後當成完整版規。");
            await guard.VerifyAsync(ct).ConfigureAwait(false);
            return new(group.Url, name, text, DateTimeOffset.UtcNow, account.ProfileUrl, browser.VerifiedFacebookUserId ?? throw new NeedsUserException("帳號身分尚未查證。"));
        }
        finally { if (browser is not null) await browser.DisposeAsync().ConfigureAwait(false); }
    }
    /// <summary>
    /// For each visible h2 in the main region whose whole title matches one of the listed titles
    /// (case-insensitive), the script climbs at most 40 ancestors. It stops at main or body, at a
    /// block holding a feed, article, log or dialog, or at one containing any other visible
    /// heading. It keeps the first ancestor whose text is more than 30 characters longer than the
    /// title. Duplicates are dropped and the sections are joined with blank lines, and an empty
    /// string results when nothing matches.
    /// </summary>
    public static Task<string> ReadSectionsAsync(IPage page) => page.EvaluateAsync<string>("""
() => {
  const visible=e=>e.getClientRects().length>0;
  const headings=[...document.querySelectorAll('[role=main] h2,main h2')].filter(visible);
  const sections=[];
  for(const h of headings){
    const title=h.innerText.trim();
    if(!/^(管理員建立的社團規則|社團規則|Group rules|Group rules from the admins|關於這個社團|About this group)$/i.test(title))continue;
    for(let p=h,i=0;p&&i<40;p=p.parentElement,i++){
      if(p.matches('[role=main],main,body')||p.querySelector('[role=feed],[role=article],[role=log],[role=dialog]'))break;
      const other=[...p.querySelectorAll('h1,h2,h3,[role=heading]')].filter(e=>visible(e)&&e!==h&&!h.contains(e));
      if(other.length)break;
      const text=(p.innerText||'').trim();
      if(text.length>title.length+30){sections.push(text);break;}
    }
  }
  return [...new Set(sections)].join('\n\n');
}
""");
}

public sealed class GroupJoinService(LocalStore store, FacebookAccount account, IGroupMembershipBrowser browser, TimeProvider? clock = null)
{
    /// <summary>
    /// All journal timestamps come from this provider, so a test clock controls pacing.
    /// </summary>
    private readonly TimeProvider time = clock ?? TimeProvider.System;

    public async Task<GroupMembership> ProcessAsync(MyGroup group, bool apply, IProgress<GroupJoinProgress>? progress, CancellationToken ct)
    {
        var journal = new GroupMemberships(store);
        // The prior entry is read before Observe overwrites it, because the reconciliation checks
        // below depend on it.
        var prior = journal.Get(account.Id, group.Id);
        var observed = await browser.InspectAsync(group, ct).ConfigureAwait(false);
        // An unresolved earlier attempt is not recorded as merely blocked; it stays ambiguous
        // because its outcome still cannot be checked.
        if (prior?.RequiresReconciliation == true && observed.State == MembershipState.Unavailable)
            observed = new(MembershipState.Unknown, "先前入會結果仍無法查明；目前社團無法存取，不能重送。");
        var membership = journal.Observe(account.Id, group, observed.State, observed.Note, time.GetUtcNow());
        progress?.Report(new(group.Id, membership.Note, membership));
        // Inspection alone ends here; Member, Pending, Banned or any other state never triggers a
        // request.
        if (!apply || observed.State != MembershipState.NotMember) return membership;
        // A prior unresolved attempt that now reads NotMember is only recorded, so one run never
        // both reconciles and resends.
        if (prior?.RequiresReconciliation == true)
        {
            membership = journal.Observe(account.Id, group, MembershipState.NotMember, "已重新查證目前未加入；本次只查證，請再次勾選申請才會送出。", time.GetUtcNow());
            progress?.Report(new(group.Id, membership.Note, membership));
            return membership;
        }
        var earliest = journal.EarliestNextAttempt(account.Id, time.GetUtcNow());
        // Pacing is per account; a deferred group throws before anything is begun in the journal.
        if (time.GetUtcNow() < earliest) throw new JoinDeferredException(earliest);
        ct.ThrowIfCancellationRequested();
        // The attempt is journaled before the click, so a crash mid-send leaves a record that
        // later runs see.
        var attemptId = journal.Begin(account.Id, group, time.GetUtcNow());
        try
        {
            progress?.Report(new(group.Id, $"正在申請：{group.Name}", journal.Get(account.Id, group.Id)));
            var submitted = await browser.RequestAsync(group, ct).ConfigureAwait(false);
            journal.DispatchFinished(account.Id, attemptId, time.GetUtcNow());
            if (submitted is not null)
                membership = journal.Observe(account.Id, group, submitted.State, submitted.Note, time.GetUtcNow());
            else
            {
                // A null result means the click gave no clear answer, so the group is
                // re-inspected. Only Pending or Member is accepted; for example, NotMember after a
                // click becomes AmbiguousResult and is not resent.
                var inspected = await browser.InspectAsync(group, ct).ConfigureAwait(false);
                var settled = inspected.State is MembershipState.Pending or MembershipState.Joined;
                membership = journal.Observe(account.Id, group, settled ? inspected.State : MembershipState.Unknown, settled ? inspected.Note : "已點選入會但未取得明確結果，請查詢狀態；不會自動重送。", time.GetUtcNow());
            }
            progress?.Report(new(group.Id, membership.Note, membership));
            return membership;
        }
        catch
        {
            // Any failure, cancellation included, closes the attempt and marks it ambiguous before
            // rethrowing, so nothing is retried blindly.
            journal.DispatchFinished(account.Id, attemptId, time.GetUtcNow());
            membership = journal.Observe(account.Id, group, MembershipState.Unknown, "入會送出過程中斷，結果未明；請先查詢狀態，不會自動重送。", time.GetUtcNow());
            progress?.Report(new(group.Id, membership.Note, membership));
            throw;
        }
    }

    public static async Task RunAsync(LocalStore store, FacebookAccount account, MyGroup[] groups, bool apply, IProgress<GroupJoinProgress>? progress, CancellationToken ct, bool background = false)
    {
        var session = await BrowserSession.OpenAsync(store, account, background, ct).ConfigureAwait(false);
        try
        {
            // Interrupted journal entries are recovered before any group is inspected.
            new GroupMemberships(store).RecoverInterrupted();
            await session.WorkPage.GotoAsync("https://www.facebook.com/groups/", new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded }).ConfigureAwait(false);
            await new HardStopGuard(session).VerifyAsync(ct).ConfigureAwait(false);
            // Cancelling closes the browser context so pending Playwright calls end instead of
            // hanging.
            using var cancellation = ct.Register(() => session.Context.CloseAsync());
            // The guard runs as a delegate, with a fresh guard built for each check.
            var service = new GroupJoinService(store, account, new GroupMembershipBrowser(session.WorkPage, token => new HardStopGuard(session).VerifyAsync(token)));
            for (var i = 0; i < groups.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                await session.CheckPagesAsync().ConfigureAwait(false);
                progress?.Report(new(groups[i].Id, $"{i + 1}/{groups.Length} · {groups[i].Name}"));
                var result = await service.ProcessAsync(groups[i], apply, progress, ct).ConfigureAwait(false);
                // Only applying batches stop on Banned or AmbiguousResult, and the remaining
                // groups are left unprocessed.
                if (apply && result.State is MembershipState.Unavailable or MembershipState.Unknown)
                    throw new GroupJoinAttentionException(result.Note);
            }
        }
        finally { await session.DisposeAsync().ConfigureAwait(false); }
    }

    public static async Task OpenManualAsync(LocalStore store, FacebookAccount account, MyGroup group, IProgress<GroupJoinProgress>? progress, CancellationToken ct)
    {
        var session = await BrowserSession.OpenAsync(store, account, ct).ConfigureAwait(false);
        try
        {
            new GroupMemberships(store).RecoverInterrupted();
            await session.WorkPage.GotoAsync(group.Url, new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded }).ConfigureAwait(false);
            await new HardStopGuard(session).VerifyAsync(ct).ConfigureAwait(false);
            // The readback is recorded after the guard passes and before the page is handed to the
            // user.
            new GroupMemberships(store).BeginManualReadback(account.Id, group, DateTimeOffset.UtcNow);
            progress?.Report(new(group.Id, "請在 Facebook 自行處理入會問題或規則；完成後關閉此瀏覽器視窗，程式會重新查證。"));
            await session.WorkPage.BringToFrontAsync().ConfigureAwait(false);
            // Polls every 300 ms until the user closes the page or cancels.
            while (!session.WorkPage.IsClosed) { ct.ThrowIfCancellationRequested(); await Task.Delay(300, ct).ConfigureAwait(false); }
        }
        finally { await session.DisposeAsync().ConfigureAwait(false); }
        var journal = new GroupMemberships(store);
        // Runs after the session is disposed; any open attempt on this group is closed before
        // re-checking.
        if (journal.Get(account.Id, group.Id)?.AttemptId is { } attempt) journal.DispatchFinished(account.Id, attempt, DateTimeOffset.UtcNow);
        // apply is false, so this re-inspection in a new session can never send a request.
        await RunAsync(store, account, [group], false, progress, ct).ConfigureAwait(false);
    }
}
