/*
 * Stops automation by raising AccountVerificationException whenever a page shows a Facebook login,
 * security check, identity confirmation, lock or restriction, and confirms that the signed-in
 * account matches the stored one. CheckPageAsync inspects one page's URL and visible content.
 * VerifyAsync clears the session's verified id, checks every page, reads the identity from the
 * identity page, has the store match it, rechecks the work page, and only then records the numeric
 * id. ReadCurrentIdentityAsync pairs the canonical /me profile URL with the c_user cookie, reading
 * the cookie before and after to catch an account switch mid-read.
 */
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

public sealed class HardStopGuard(BrowserSession session)
{
    /// <summary>
    /// Throws on the first blocking condition found and returns normally only when none is visible;
    /// readOfficialGroupNotice lets a group-only restriction on /account_status/ through.
    /// </summary>
    public static async Task CheckPageAsync(IPage page, bool readOfficialGroupNotice = false)
    {
        Uri current;
        // A URL that FacebookUrls.Parse rejects becomes a failure that does not require the person
        // (requiresPerson defaults to false).
        try { current = FacebookUrls.Parse(page.Url); }
        catch (ArgumentException) { throw Fail("目前作業頁面不是受信任的 Facebook HTTPS 網址。"); }
        // The first path segment must be followed by '/', '.' or the end, so "/login.php" and
        // "/checkpoint/x" match while "/loginx" does not.
        if (Regex.IsMatch(current.AbsolutePath, "^/(?:login|checkpoint|two_step_verification|recover|authentication)(?:[/.]|$)", RegexOptions.IgnoreCase)) throw Fail("Facebook 要求登入或完成安全驗證。", true);
        var blockers = page.Locator("input[name='email'], input[name='pass'], input[name='approvals_code'], input[autocomplete='one-time-code'], iframe[src*='recaptcha'], iframe[src*='hcaptcha'], [data-testid='captcha']");
        // Any single visible login field, one-time-code box or captcha frame is enough to stop.
        for (var i = 0; i < await blockers.CountAsync(); i++)
            if (await blockers.Nth(i).IsVisibleAsync()) throw Fail("Facebook 要求登入或完成安全驗證。", true);
        // Matches a heading with one of these exact names, or an identity button inside a dialog;
        // Names anchors the whole accessible name.
        var identityMarkers = page.GetByRole(AriaRole.Heading, new()
        {
            NameRegex = FacebookUi.Names("Confirm your identity", "確認你的身分", "確認你的身分以繼續")
        }).Or(page.GetByRole(AriaRole.Dialog)
                .GetByRole(AriaRole.Button, new LocatorGetByRoleOptions
                {
                    NameRegex = FacebookUi.Names("Confirm your identity", "確認你的身分", "Verify identity", "驗證身分")
                }));
        if (await identityMarkers.Filter(new() { Visible = true }).CountAsync() > 0)
        {
            throw Fail("Facebook 要求確認你的身分。", true);
        }
        // Lock text is matched anywhere visible, even inside posts, unlike the overuse and
        // restriction checks below.
        var locked = await page.GetByText(new Regex("你的帳號已被鎖住|你的帳號已遭停用|暫時被封鎖|Your account has been locked|Your account has been disabled", RegexOptions.IgnoreCase))
                               .Filter(new() { Visible = true }).CountAsync() > 0;
        // Elements outside articles, so a post that quotes a restriction message does not trigger
        // a stop.
        var outsidePosts = page.Locator(":not(article,article *,[role=article],[role=article] *)");
        // Overuse needs both the heading and the message visible outside posts; && skips the
        // message query when no heading is found.
        var overuse = await page.GetByText(OveruseHeading).And(outsidePosts).Filter(new() { Visible = true }).CountAsync() > 0
            && await page.GetByText(OveruseMessage).And(outsidePosts).Filter(new() { Visible = true }).CountAsync() > 0;
        var limited = await page.GetByText(FeatureRestriction)
                               .And(outsidePosts)
                               .Filter(new() { Visible = true }).CountAsync() > 0;
        // A restriction is cleared only when the flag is set, the path is exactly
        // "/account_status/", and the probe reports an active group restriction.
        if (limited && readOfficialGroupNotice && current.AbsolutePath == "/account_status/"
            && await FacebookRecoveryProbe.ReadActiveGroupRestrictionAsync(page, "") is not null)
        {
            limited = false;
        }
        // A visible appeal or review button or link makes any lock or restriction a failure that
        // needs the person, taking precedence over the plain messages below.
        if (locked || limited || overuse)
        {
            var appeal = FacebookUi.Names("提出申訴", "要求審查", "申請複查", "Appeal", "Request review");
            var entry = page.GetByRole(AriaRole.Button, new() { NameRegex = appeal })
                           .Or(page.GetByRole(AriaRole.Link, new() { NameRegex = appeal }));
            if (await entry.Filter(new() { Visible = true }).CountAsync() > 0)
                throw Fail("Facebook 已限制這個帳號，並提供本人申訴或複查的入口。", true);
        }
        // When several conditions hold, overuse is reported first, then limited, then locked; none
        // of these three requires the person.
        if (overuse) throw Fail("Facebook 顯示因過度使用而暫時功能受限。已停止操作，等待 Facebook 解除限制。");
        if (limited) throw Fail("Facebook 顯示帳號功能受限，已暫停自動操作。請查看 Facebook 的限制通知。");
        if (locked) throw Fail("Facebook 顯示帳號已被鎖住、停用或暫時封鎖。");
        // Last check matches identity text anywhere as a substring, not just in a heading or
        // dialog button, and does not require the person.
        if (await page.GetByText(new Regex("Confirm your identity|確認你的身分", RegexOptions.IgnoreCase)).Filter(new() { Visible = true }).CountAsync() > 0)
            throw Fail("Facebook 要求確認你的身分。");

        // Attaches the account id that BrowserSession.AccountIdOf derives from this page.
        AccountVerificationException Fail(string message, bool requiresPerson = false)
            => new(message, BrowserSession.AccountIdOf(page), requiresPerson);
    }

    /// <summary>
    /// The public overload never honours an official group restriction notice.
    /// </summary>
    public Task VerifyAsync(CancellationToken ct) => VerifyAsync(ct, false);

    internal async Task VerifyAsync(CancellationToken ct, bool readOfficialGroupNotice)
    {
        // Cleared first so that any exception or cancellation below leaves the session unverified;
        // it is set again only at the end.
        session.VerifiedFacebookUserId = null;
        ct.ThrowIfCancellationRequested();
        await session.CheckPagesAsync();
        await CheckPageAsync(session.WorkPage, readOfficialGroupNotice);
        FacebookProfileIdentity identity;
        try
        {
            identity = await ReadCurrentIdentityAsync(session.IdentityPage, ct);
        }
        catch (PlaywrightException exception)
            when (session.IdentityPage.IsClosed
                || session.WorkPage.IsClosed
                || exception.Message.Contains("Target page, context or browser has been closed", StringComparison.OrdinalIgnoreCase))
        {
            // Closed pages, or a closed-target message, become a user-facing stop; other
            // PlaywrightExceptions that match neither filter propagate unchanged.
            throw new NeedsUserException("核對 Facebook 帳號時，專用瀏覽器分頁已關閉。");
        }
        catch (PlaywrightException exception)
            when (exception.Message.Contains("net::ERR_ABORTED", StringComparison.OrdinalIgnoreCase))
        {
            throw new NeedsUserException("核對 Facebook 帳號時，頁面載入中斷。");
        }
        try
        {
            session.Store.VerifyFacebookAccount(session.Account.Id, identity);
        }
        catch (InvalidOperationException exception)
        {
            // The store's mismatch message is kept, and the person is required only when it
            // contains the switch-back-to-original-account phrase.
            throw new AccountVerificationException(
                exception.Message,
                session.Account.Id,
                exception.Message.Contains("請切回原帳號"));
        }
        // Rechecked because the work page may have changed while the identity page loaded /me.
        await CheckPageAsync(session.WorkPage, readOfficialGroupNotice);
        await session.WorkPage.BringToFrontAsync();
        ct.ThrowIfCancellationRequested();
        // Reached only when every check passed and nothing was cancelled.
        session.VerifiedFacebookUserId = identity.NumericId;
    }

    internal static async Task<FacebookProfileIdentity> ReadCurrentIdentityAsync(
        IPage page, CancellationToken ct)
    {
        // The cookie is read on both sides of the /me navigation; differing values mean the
        // account changed during the read.
        var before = await ReadNumericIdAsync(page.Context);
        var url = await ReadCurrentProfileAsync(page, ct);
        var after = await ReadNumericIdAsync(page.Context);
        if (before != after)
            throw new NeedsUserException("讀取期間 Facebook 帳號已切換，請重新讀取。");
        try
        {
            // The identity constructor may reject the pair with InvalidOperationException, which
            // is reported as needing the user.
            return new FacebookProfileIdentity(url, before);
        }
        catch (InvalidOperationException exception)
        {
            throw new NeedsUserException(exception.Message);
        }
    }

    internal static async Task<string> ReadNumericIdAsync(IBrowserContext context)
    {
        // Distinct lets duplicate cookies with the same value count once; exactly one non-empty,
        // all-ASCII-digit value is accepted, so "123" passes while "12a" or two different ids
        // fail.
        var ids = (await context.CookiesAsync(["https://www.facebook.com"]))
            .Where(x => x.Name == "c_user").Select(x => x.Value).Distinct().ToArray();
        if (ids.Length != 1 || string.IsNullOrEmpty(ids[0]) || !ids[0].All(char.IsAsciiDigit))
            throw new NeedsUserException("尚未確認登入的 Facebook 帳號，請完成登入後重新讀取。");
        return ids[0];
    }

    public static async Task<string> ReadCurrentProfileAsync(IPage profilePage, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Waits only for DOMContentLoaded; the CheckPageAsync call that follows catches a redirect
        // to login or checkpoint.
        await profilePage.GotoAsync("https://www.facebook.com/me",
            new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
        await CheckPageAsync(profilePage);
        var canonical = profilePage.Locator("link[rel='canonical']");
        var ogUrl = profilePage.Locator("meta[property='og:url']");
        // Prefers the canonical link, then og:url, each only when exactly one such element exists,
        // and finally the page URL after redirects.
        var url = await canonical.CountAsync() == 1
            ? await canonical.GetAttributeAsync("href") : null;
        url ??= await ogUrl.CountAsync() == 1
            ? await ogUrl.GetAttributeAsync("content") : null;
        url ??= profilePage.Url;
        ct.ThrowIfCancellationRequested();
        // TryProfile yields null for any URL that FacebookUrls.CanonicalProfile rejects.
        return TryProfile(url) ?? throw new NeedsUserException(
            "尚未從 Facebook /me 取得明確的個人檔案身分，請先完成登入與安全驗證。");
    }

    static string? TryProfile(string url)
    {
        try { return FacebookUrls.CanonicalProfile(url); }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Anchored to the whole text, so only a short heading with optional trailing punctuation
    /// matches.
    /// </summary>
    static readonly Regex OveruseHeading = new("^(?:你暫時遭到封鎖|您暫時遭到封鎖|you(?:['’]re| are) temporarily blocked)[。.!！]?$", RegexOptions.IgnoreCase);
    static readonly Regex OveruseMessage = new("(?:你|您)過度使用了這項功能|(?:你|您)已被暫時停用此功能|misusing this feature by going too fast", RegexOptions.IgnoreCase);
    /// <summary>
    /// Unanchored alternatives in Chinese and English, so any visible element outside posts
    /// containing one of these phrases marks the account limited.
    /// </summary>
    static readonly Regex FeatureRestriction = new("你操作得太快|(?:你|您)的操作太過頻繁|限制你進行某些活動|限制(?:你|您)使用此功能的次數|你暫時無法使用|你目前無法使用這項功能|(?:你|您)的(?: Facebook)?\\s*帳[號戶](?:目前|暫時|已暫時|已)?(?:受到限制|受到部分限制|遭到限制|被限制|受限)|(?:你|您)(?:目前|暫時)(?:無法|不能)(?:在社團(?:中)?(?:分享|發文|發佈|發布)|分享到社團)|your (?:facebook )?account (?:is|has been) (?:temporarily )?restricted|you (?:temporarily )?(?:can['’]t|cannot) (?:post|share) (?:in|to) groups|(?:你|您)(?:已無法|不能再|目前無法|暫時無法|無法再)使用\\s*Marketplace|你的\\s*Marketplace\\s*(?:存取權|使用權|功能)(?:已|受到|遭到)?(?:限制|移除|暫停)|going too fast|limit how often you|temporarily restricted|you(?:'re| are) temporarily blocked|you (?:can no longer|can['’]t|cannot) (?:use|access) marketplace|(?:your )?(?:access to marketplace|marketplace access) (?:is|has been) (?:restricted|suspended|removed)", RegexOptions.IgnoreCase);
}
