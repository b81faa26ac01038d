/*
 * Decides whether a paused posting account may resume by reading the site's status, restriction,
 * seller-dashboard and listing pages, without submitting anything. CheckAsync opens a recovery
 * browser session and hands InspectAsync an identity check, a still-bound check and a
 * share-availability probe. InspectAsync then walks the pages in a fixed order, and any mismatch
 * in URL, identity or expected text ends in Inconclusive rather than Healthy.
 * CheckPausedSharePickerAsync is a separate path that reopens a held group-share picker and
 * resumes the queue entry only when a visible group checkbox appears. Both paths compare the live
 * numeric user id against the session's verified id.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

/// <summary>
/// Read-only evidence path for deciding whether a paused Facebook account may
/// resume. Goto must not move from the restriction landing.
/// </summary>
public static class FacebookRecoveryProbe
{
    /// <summary>
    /// Shared with ReadActiveGroupRestrictionAsync, which demands this exact path with its trailing
    /// slash; OnTravelingPath ignores the trailing slash.
    /// </summary>
    internal const string StatusPath = "/account_status/";
    private const string SellerPath = "/marketplace/you/dashboard/";

    /// <summary>
    /// The whole text must be the label, an optional colon and a lone zero. "needs attention: 0"
    /// matches, but "needs attention: 10" fails because the 1 sits where only whitespace or the
    /// zero may appear.
    /// </summary>
    private static readonly Regex NoSellerAlerts = new(@"^\s*(?:需要特別留意|needs attention)\s*[:：]?\s*0\s*$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Unanchored, so either phrasing anywhere in a matched text node counts as the lifted notice.
    /// </summary>
    private static readonly Regex Lifted = new(
        @"(?:你|您)的(?:所有|全部)功能限制(?:已全部|均已|已)解除|all (?:of )?your (?:account )?restrictions have been lifted",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Singleline lets the negative lookahead scan the whole button name after the prefix. "You
    /// can't use groups until …" matches, while "You can't use groups · expired …" is rejected as
    /// an ended restriction. The prefix must be followed by whitespace or the end of the name.
    /// </summary>
    private static readonly Regex ActiveGroupRestriction = new(
        @"^(?:[你您]無法使用社團|You (?:can't|cannot) use groups)(?!.*(?:已於|已過期|ended on|expired))(?:\s|$)",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);


    /// <summary>
    /// Anchored at both ends, so a longer sentence such as "No restrictions apply to groups" does
    /// not count as the all-clear.
    /// </summary>
    private static readonly Regex StatusHealthy = new(
        @"^(?:你的帳號看起來沒問題[！!。]?|你沒有任何限制|沒有任何限制|Your account looks good[.!]?|No restrictions)$",
        RegexOptions.IgnoreCase);

    internal static async Task<FacebookCheck?> ReadActiveGroupRestrictionAsync(
        IPage page, string name)
    {
        // A redirect or a non-status page returns null, meaning "no restriction seen here", rather
        // than reading notices from an unrelated page.
        if (!Uri.TryCreate(page.Url, UriKind.Absolute, out var landing) ||
            landing.Scheme != "https" ||
            landing.Host is not ("www.facebook.com" or "facebook.com") ||
            landing.AbsolutePath != StatusPath)
        {
            return null;
        }
        // Searching only inside the main landmark keeps navigation or side-panel buttons from
        // being read as an account notice.
        var notices = page.GetByRole(AriaRole.Main)
            .GetByRole(AriaRole.Button, new() { NameRegex = ActiveGroupRestriction });
        var notice = notices.Filter(new() { Visible = true }).First;
        if (await notice.CountAsync() == 0) return null;
        // Collapsing whitespace turns a multi-line button name into one line for the detail text.
        var detail = Regex.Replace((await notice.InnerTextAsync()).Trim(), @"\s+", " ");
        // The third argument is the same cause text that InspectAsync compares the pause reason
        // against to choose its group-restriction branch.
        return new(FacebookCheckResult.Restricted,
            $"{name} · {detail}",
            "Facebook 帳號狀態顯示社團功能受限，正在等待官方解除。");
    }

    /// <summary>
    /// A paused group-share picker can be re-read only after the original
    /// target identity and the original listing-card selector both pass.
    /// </summary>
    public static async Task<bool> CheckPausedSharePickerAsync(
        LocalStore store, FacebookAccount account, long pausedAt, CancellationToken ct)
    {
        var queue = new SchedulerQueue(store);
        await using var session = await BrowserSession.OpenAsync(store, account, true, ct);
        PublicationSnapshot publication;
        // With no eligible listing to reopen, the check stops with a user-facing exception instead
        // of guessing at availability.
        var source = queue.PickerCheckSource(account.Id, pausedAt)
            ?? throw new NeedsUserException("目前沒有可供檢查的已啟用 Marketplace 刊登。");
        var guard = new HardStopGuard(session);
        publication = new PublicationService(store).GetSnapshot(source.SnapshotId);
        var seller = await MarketplaceGroupBatch.OpenSellerAsync(
            session, publication, source.ListingUrl, ct, true);
        // The guard runs after the seller page opens and before the picker is opened, so a changed
        // account stops the flow before the share dialog.
        await guard.VerifyAsync(ct);
        var dialog = await MarketplaceGroupBatch.OpenPickerAsync(
            session, seller, FacebookUrls.ListingId(source.ListingUrl), true);
        await HardStopGuard.CheckPageAsync(session.WorkPage);
        // A null verified id is treated like a mismatch, so the picker is never trusted without a
        // known original account.
        var original = session.VerifiedFacebookUserId;
        if (original is null ||
            await HardStopGuard.ReadNumericIdAsync(session.Context) != original)
        {
            throw new AccountVerificationException(
                "請切回原帳號，再確認社團選單。", account.Id, true);
        }

        // Restriction may have ended while the scope challenge remained.
        // Do not resume until Facebook presents a visible group checkbox.
        var choices = dialog.GetByRole(AriaRole.Checkbox)
            .Filter(new() { Visible = true });
        // Short-circuit order matters: ResumeCheckedPicker is called only after the dialog is
        // visible and at least one visible checkbox exists.
        return await dialog.IsVisibleAsync() && await choices.CountAsync() > 0 &&
            queue.ResumeCheckedPicker(account.Id, pausedAt);
    }

    /// <summary>
    /// Checks Facebook's own account surfaces without using its vague busy
    /// wording as a verdict. Refreshes must stay on the same restriction/status
    /// URL before the verification heading or all-clear copy is trusted.
    /// </summary>
    public static async Task<FacebookCheck> CheckAsync(
        LocalStore store, FacebookAccount account, FacebookAccountPause pause, CancellationToken ct)
    {
        await using var session = await BrowserSession.OpenForRecoveryAsync(store, account, ct);
        var guard = new HardStopGuard(session);
        // The saved profile name is preferred, and the account's display name is used when no card
        // loads.
        var name = FacebookProfileCard.Load(store, account)?.Name ?? account.DisplayName;
        // The identity callback passes true to the guard for status-page checks; the share probe
        // below calls the guard without it.
        return await InspectAsync(
            session.WorkPage, name, pause, token => guard.VerifyAsync(token, true), ct,
            async token =>
            {
                var queue = new FacebookRecoveryQueue(store, account.Id);
                var encoded = FacebookAccountPause.Encode(account.Id, pause.Reason);
                var held = queue.HeldShareSource(encoded);
                // The probe returns null when there is no held share work, and false when work is
                // held but no source listing can be reopened. InspectAsync maps these two results
                // differently.
                if (held is null)
                    return queue.HasHeldShareWork(encoded) ? false : null;
                var publication = new PublicationService(store).GetSnapshot(held.Value.SnapshotId);
                var dialog = await MarketplaceGroupBatch.OpenAsync(
                    session, publication, held.Value.ListingUrl, token);
                await HardStopGuard.CheckPageAsync(session.WorkPage);
                // Only enabled, unchecked group boxes are counted as evidence that sharing is open
                // again.
                var locked = dialog.GetByRole(AriaRole.Checkbox,
                    new() { Disabled = false, Checked = false });
                var boxes = locked.Filter(new() { Visible = true });
                var count = await boxes.CountAsync();
                var available = count > 0;
                // A checkbox appearing on another account must never unpause
                // the held batch. The target check catches a failed switch even
                // if Facebook briefly shows a checking state.
                await guard.VerifyAsync(token);
                // The count is taken before and after the identity check, and the dialog must
                // still be visible, so boxes seen only before a failed account switch cannot
                // return true.
                return available && await dialog.IsVisibleAsync() && await boxes.CountAsync() > 0;
            },
            async () =>
            {
                var original = session.VerifiedFacebookUserId;
                return original is not null &&
                    await HardStopGuard.ReadNumericIdAsync(session.Context) == original;
            });
    }

    internal static async Task<FacebookCheck> InspectAsync(
        IPage page,
        string name,
        FacebookAccountPause pause,
        Func<CancellationToken, Task> verifyIdentity,
        CancellationToken ct,
        Func<CancellationToken, Task<bool?>>? checkShareAvailability = null,
        Func<Task<bool>>? stillBound = null)
    {
        // step names the current stage and is prefixed to restriction messages built in the
        // AccountVerificationException handler.
        var step = "帳號狀態";
        try
        {
            // Fail closed at safe points before Facebook can start another
            // navigation.
            async Task<bool> Goto(string path)
            {
                ct.ThrowIfCancellationRequested();
                // Waiting only for DOMContentLoaded with an 18-second cap keeps each hop bounded.
                // The boolean result reports whether the page actually stayed on the requested
                // path.
                await page.GotoAsync("https://www.facebook.com" + path,
                    new() { WaitUntil = WaitUntilState.DOMContentLoaded, Timeout = 18_000 });
                return OnTravelingPath(path);
            }

            // This accepts https on either of the two hosts and ignores one trailing slash, so
            // "/account_status" and "/account_status/" both match. A subdomain such as
            // m.facebook.com fails.
            bool OnTravelingPath(string path) =>
                Uri.TryCreate(page.Url, UriKind.Absolute, out var current) &&
                current.Scheme == "https" &&
                current.Host is "www.facebook.com" or "facebook.com" &&
                current.AbsolutePath.TrimEnd('/') == path.TrimEnd('/');

            // This polls every 450 ms for up to 10 seconds, which is about 22 checks, and the
            // do-while always checks at least once. It returns false as soon as the page leaves
            // the path, without waiting out the timer.
            async Task<bool> WaitFor(string path, ILocator positive)
            {
                var end = Stopwatch.StartNew();
                do
                {
                    ct.ThrowIfCancellationRequested();
                    await HardStopGuard.CheckPageAsync(page);
                    if (!OnTravelingPath(path)) return false;
                    if (await VisibleAsync(positive)) return true;
                    await Task.Delay(450, ct);
                } while (end.Elapsed < TimeSpan.FromSeconds(10));
                return false;
            }

            if (!await Goto(StatusPath))
            {
                // A convenient edge redirect is not proof that Facebook's wall
                // is open. Keep checking without changing or clearing the pause.
                await HardStopGuard.CheckPageAsync(page);
                return Inconclusive();
            }
            // The status page is checked with the extra flag before the identity check, and
            // nothing on the page is read until both pass.
            await HardStopGuard.CheckPageAsync(page, true);
            await verifyIdentity(ct);

            var groupRestricted = await ReadActiveGroupRestrictionAsync(page, name);
            if (groupRestricted is not null) return groupRestricted;

            // The all-clear copy is distinct from the restriction landing. A
            // group restriction cause clears only on that copy.
            if (pause.Reason ==
                "Facebook 帳號狀態顯示社團功能受限，正在等待官方解除。")
            {
                // This branch returns Healthy only on an exact all-clear text inside main. Any
                // other content, including the lifted copy, yields Inconclusive.
                var goneHealthy = await VisibleAsync(page.GetByRole(AriaRole.Main)
                    .GetByText(StatusHealthy));
                // A healthy status page does not prove the original account is
                // still bound.
                if (goneHealthy && stillBound is not null)
                    goneHealthy = await stillBound();
                return goneHealthy
                    ? new FacebookCheck(FacebookCheckResult.Healthy,
                        name + " 的帳號狀態已顯示沒有任何限制。", null)
                    : Inconclusive();
            }

            // This is recorded now, while still on the status page, because the later navigation
            // leaves it.
            var restrictionsLifted = await VisibleAsync(page.GetByText(Lifted));

            // An active Marketplace/group block outranks the all-clear copy.
            step = "Marketplace 功能限制內頁";
            var marketplace = await MarketplaceAccountStatus.ReadAsync(
                page, name, ct, null, stillBound);
            if (marketplace.Result == FacebookCheckResult.Restricted) return marketplace;
            // A bounded parser miss is retryable evidence only. Never let it,
            // or an adjacent unmodelled layout, mint a dashboard-only release.
            await HardStopGuard.CheckPageAsync(page);
            // Only Healthy continues. Inconclusive or any other marketplace result is returned
            // unchanged.
            if (marketplace.Result != FacebookCheckResult.Healthy) return marketplace;

            // The all-clear heading can linger while navigating. Do not clear a
            // retained restriction pause until the seller dashboard's zero-alert
            // state and account identity both survive refresh.
            step = "賣家主控板";
            // The Goto result is ignored here because WaitFor rechecks the path on every poll.
            await Goto(SellerPath);
            var zero = page.GetByRole(AriaRole.Link,
                    new() { NameRegex = NoSellerAlerts })
                .Or(page.GetByText(NoSellerAlerts))
                .Or(page.GetByRole(AriaRole.Button,
                    new() { NameRegex = NoSellerAlerts }));
            if (!await WaitFor(SellerPath, zero)) return Inconclusive();
            await verifyIdentity(ct);
            // Re-reading the path and the zero count after the identity check makes sure both
            // survived it, not just the first sighting.
            if (!OnTravelingPath(SellerPath) || !await VisibleAsync(zero)) return Inconclusive();

            // Causes that mention a restriction stay paused until Facebook
            // shows the lifted copy.
            var baseline = pause.Reason == "Facebook 顯示因過度使用而暫時功能受限。已停止操作，等待 Facebook 解除限制。";
            // The overuse cause and the Marketplace-permission cause skip this keyword test. Any
            // other cause naming a restriction, temporary block or appeal stays Restricted until
            // the lifted copy was seen on the status page.
            if (!baseline && pause.Reason != "Facebook 的 Marketplace 權限內頁顯示功能受限。")
            {
                var seller = pause.Reason.Contains("功能受限", StringComparison.Ordinal)
                    || pause.Reason.Contains("暫時封鎖", StringComparison.Ordinal)
                    || pause.Reason.Contains("申訴或複查", StringComparison.Ordinal);
                if (seller && !restrictionsLifted)
                    return new FacebookCheck(FacebookCheckResult.Restricted,
                        "上次操作遇到功能限制，正在等候 Facebook 確認解除。", null);
            }
            // Causes that FacebookAccountPause.Read cannot parse, and the untrusted-URL cause,
            // never auto-release.
            if (FacebookAccountPause.Read(pause.Reason) is null
                || pause.Reason == "目前作業頁面不是受信任的 Facebook HTTPS 網址。")
            {
                // Old unstructured causes and interruption diagnostics remain
                // manual; they cannot borrow a broad auto-release.
                return Inconclusive();
            }
            // Only the overuse cause requires the listings page and, unless the lifted copy was
            // seen, the share-availability probe.
            if (baseline)
            {
                step = "賣家商品清單";
                await Goto("/marketplace/you/selling/");
                var grid = page.GetByRole(AriaRole.Heading,
                    new() { NameRegex = FacebookUi.Names("你的商品", "你的刊登內容", "Your listings") });
                if (!await WaitFor("/marketplace/you/selling/", grid)) return Inconclusive();
                if (stillBound is not null && !await stillBound())
                    return Inconclusive();
                // Move through the original listings view and the
                // identity-checked group manager. This is a passive
                // availability count, not a submitted publication.
                if (!restrictionsLifted)
                {
                    if (checkShareAvailability is null) return Inconclusive();
                    step = "原刊登的「在更多地方上架」";
                    var available = await checkShareAvailability(ct);
                    // The probe's result maps to a verdict: true means Healthy, false means
                    // Inconclusive, and null means no held share work exists, so the dashboard
                    // evidence alone is reported Healthy.
                    return available switch
                    {
                        true => new(FacebookCheckResult.Healthy,
                            "已核對原帳號與物件，Facebook 已開放社團分享選單。", null),
                        false => new(FacebookCheckResult.Inconclusive,
                            "帳號狀態正常，尚未確認原物件的社團分享功能可用。", null),
                        _ => new(FacebookCheckResult.Healthy,
                            "已核對此帳號的 Marketplace 完整使用權限與賣家後台。", null)
                    };
                }
            }
            return new FacebookCheck(FacebookCheckResult.Healthy,
                "已核對帳號身分、Marketplace 功能限制內頁與賣家主控板。", null);
        }
        // The marketplace parser owns the precise reason. A transient miss must
        // remain visible and must never clear a pause or force ban language.
        catch (SharePickerThrottleException t)
        {
            return new(FacebookCheckResult.Inconclusive,
                "Marketplace 內頁顯示完整權限。" + t.Message, null);
        }
        catch (SharePickerUnavailableException)
        {
            return new(FacebookCheckResult.Inconclusive,
                "Marketplace 內頁顯示完整權限，本次未能開啟原刊登的社團選單。", null);
        }
        // A wrong/logged-out account is actionable, not ban evidence.
        catch (AccountVerificationException id)
        {
            // Person-required failures become NeedsPerson. The exact overuse message, or any
            // message naming a restriction or temporary block, becomes Restricted tagged with the
            // stage. Every other identity failure is Inconclusive.
            return id.RequiresPerson
                ? new(FacebookCheckResult.NeedsPerson, id.Message, null)
                : id.Message == "Facebook 顯示因過度使用而暫時功能受限。已停止操作，等待 Facebook 解除限制。"
                    ? new(FacebookCheckResult.Restricted,
                        step + "：Facebook 對這次操作顯示了明確的暫時封鎖提示。", id.Message)
                : id.Message.Contains("功能受限") || id.Message.Contains("暫時封鎖")
                    ? new(FacebookCheckResult.Restricted, step + "：" + id.Message, id.Message)
                    : Inconclusive();
        }
    }

    /// <summary>
    /// Counting visible matches avoids the exception a strict single-element visibility check would
    /// throw when several elements match.
    /// </summary>
    private static async Task<bool> VisibleAsync(ILocator locator) =>
        await locator.Filter(new() { Visible = true }).CountAsync() > 0;

    /// <summary>
    /// One shared retry verdict, so every uncertain exit reports the same text and leaves the pause
    /// in place.
    /// </summary>
    private static FacebookCheck Inconclusive() => new(FacebookCheckResult.Inconclusive,
        "目前還無法核對 Facebook 狀態，工作台稍後會自動再查。", null);
}
