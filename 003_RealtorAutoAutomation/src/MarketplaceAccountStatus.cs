/*
 * Reads one account's Marketplace access status from the account-status pages and spots the
 * temporary overuse block dialog. ReadAsync reads the detail page directly if it is already open;
 * otherwise, from /account_status, it clicks the profile link that matches the name, then the
 * Marketplace link, and then reads the detail. When the profile link does not appear and a session
 * check is supplied, it can go straight to /marketplace/status instead. Any ambiguity, wrong URL
 * or timeout gives an Inconclusive result rather than a guess.
 */
using System.Text.RegularExpressions;
using Microsoft.Playwright;

namespace RealtorAuto.Automation;

/// <summary>Human account-status feature restrictions revealed only at exact /marketplace/status.</summary>
internal static class MarketplaceAccountStatus
{
    /// <summary>
    /// Base address used to resolve a relative profile href into an absolute URL before it is
    /// checked.
    /// </summary>
    internal const string Overview = "https://www.facebook.com/account_status/";
    // Facebook 封鎖對話框：過度使用時暫停此功能的提示。
    internal static ILocator BlockDialog(IPage page)
    {
        // The two chained filters must both match the same visible dialog, one on the blocked
        // wording and one on the overuse wording, so an unrelated dialog that mentions only one of
        // them is ignored.
        ILocator dialogs = page.GetByRole(AriaRole.Dialog);
        return dialogs.Filter(new LocatorFilterOptions
        {
            HasTextRegex = new Regex(
                "你暫時遭到封鎖|您暫時遭到封鎖|temporarily blocked",
                RegexOptions.IgnoreCase)
        }).Filter(new LocatorFilterOptions
        {
            HasTextRegex = new Regex(
                "過度使用了這項功能|已被暫時停用此功能|going too fast",
                RegexOptions.IgnoreCase),
            Visible = true
        });
    }
    /// <summary>
    /// Shared by the detail read and the fallback path, so both report an overuse block with the
    /// same Restricted result.
    /// </summary>
    internal static FacebookCheck Overuse(string name) => new(
        FacebookCheckResult.Restricted,
        $"{name}：Facebook 顯示因過度使用暫時封鎖此功能。",
        "Facebook 顯示因過度使用而暫時功能受限。已停止操作，等待 Facebook 解除限制。");

    /// <summary>
    /// Anchored at both ends, so only an element whose whole text is the full-access sentence
    /// matches, with at most one trailing punctuation mark.
    /// </summary>
    static readonly Regex Full = new(
        @"^(?:(?:你|您)(?:擁有|有)\s*Marketplace\s*的完整使用權限|You have full access to Marketplace)[。.!！]?$",
        RegexOptions.IgnoreCase);
    /// <summary>
    /// Unanchored, so the restriction wording can sit inside longer text; .{0,8} allows up to eight
    /// characters between the Marketplace term and the restriction word.
    /// </summary>
    static readonly Regex Limited = new(
        @"(?:無法|不能|不得)(?:再)?(?:使用|存取)\s*Marketplace|Marketplace\s*(?:功能|使用權限|存取權).{0,8}(?:受限|受到限制|停用|被移除)|(?:you (?:can['’]t|cannot|can no longer) (?:use|access) marketplace)|access to marketplace (?:has been|is) (?:restricted|removed|suspended)",
        RegexOptions.IgnoreCase);

    internal static bool OnDetail(IPage page)
    {
        const string path = "/marketplace/status";
        Uri uri;
        return Uri.TryCreate(page.Url, UriKind.Absolute, out uri)
            && uri.Scheme == "https" && uri.IsDefaultPort && uri.UserInfo.Length == 0
            && uri.Host is "www.facebook.com" or "facebook.com"
            && uri.AbsolutePath.TrimEnd('/') == path;
    }
    internal static async Task<FacebookCheck> ReadAsync(
        IPage page, string name, CancellationToken ct, Func<string, bool>? matchesId = null,
        Func<Task<bool>>? verifyBoundSession = null)
    {
        var unknown = new FacebookCheck(FacebookCheckResult.Inconclusive,
            "尚未讀到此帳號的 Marketplace 功能限制明細。");
        // A blank name could not be matched against the exact profile or owner text.
        if (string.IsNullOrWhiteSpace(name)) return unknown;
        var visible = new LocatorFilterOptions { Visible = true };
        ILocator main = page.GetByRole(AriaRole.Main);
        ILocator Link(string selector, string label)
        {
            // Matches a visible link that holds the exact label somewhere inside it, or a link
            // whose own text is exactly the label.
            ILocator clickable = page.Locator(selector);
            ILocator text = page.GetByText(label, new PageGetByTextOptions { Exact = true });
            return clickable.Filter(new LocatorFilterOptions { Has = text })
                .Or(clickable.And(text)).Filter(visible);
        }
        ILocator profile = Link("a[href*='/profile_status/']", name);
        async Task<FacebookCheck> ReadDetailAsync()
        {
            // The search is limited to main only when exactly one visible main exists; otherwise
            // the whole body is searched.
            ILocator contentRoot = await main.Filter(visible).CountAsync() == 1 ? main : page.Locator("body");
            ILocator owner = contentRoot.GetByText(name, new LocatorGetByTextOptions { Exact = true }).Filter(visible);
            ILocator dialog = BlockDialog(page);
            // Leaves out text in navigation and articles, so wording in menus or posts is not read
            // as this account's status.
            ILocator outsideNav = page.Locator(":not(nav, nav *, [role=navigation], [role=navigation] *, article, article *)");
            ILocator blocked = contentRoot.GetByText(Limited).And(outsideNav).Filter(visible);
            ILocator full = contentRoot.GetByText(Full).And(outsideNav).Filter(visible);
            // If none of the three shows up within 6.5 s, this throws a timeout, which the outer
            // catch turns into unknown.
            await dialog.Or(blocked).Or(full).First.WaitForAsync(
                new() { Timeout = 6_500 }).WaitAsync(ct);
            // The URL is checked again after the wait, since the page may have navigated away.
            if (!OnDetail(page)) return unknown;
            // A block dialog wins over any status text. Below it, the owner name must appear
            // exactly once, a restriction outranks full access, and full access must match exactly
            // one element.
            if (await dialog.CountAsync() > 0) return Overuse(name);
            if (await owner.And(outsideNav).CountAsync() != 1) return unknown;
            if (await blocked.CountAsync() > 0)
                return new FacebookCheck(FacebookCheckResult.Restricted,
                    $"{name} 的 Marketplace 內頁顯示功能受限。",
                    "Facebook 的 Marketplace 權限內頁顯示功能受限。");
            if (await full.CountAsync() == 1)
                return new FacebookCheck(FacebookCheckResult.Healthy,
                    $"{name} 的 Marketplace 內頁顯示完整使用權限。");
            return unknown;
        }
        Task SpacedAsync(ILocator row, string path) =>
            FacebookClick.SpacedAsync(() => Task.WhenAll(page.WaitForURLAsync(url => At(url, path),
                new PageWaitForURLOptions { Timeout = 12_000, WaitUntil = WaitUntilState.DOMContentLoaded }).WaitAsync(ct),
                row.ClickAsync(new() { Timeout = 5_000 })), ct);
        try
        {
            if (OnDetail(page)) return await ReadDetailAsync();
            if (!At(page.Url, "/account_status")) return unknown;
            try
            {
                // A timeout here goes to the fallback only when a session check exists and the
                // page is still on /account_status; otherwise the outer catch handles it.
                await profile.First.WaitForAsync(new()
                {
                    Timeout = 8_000
                }).WaitAsync(ct);
            }
            catch (TimeoutException) when (verifyBoundSession is not null &&
                                            At(page.Url, "/account_status"))
            {
                await HardStopGuard.CheckPageAsync(page, false);
                if (await BlockDialog(page).CountAsync() > 0) return Overuse(name);
                // The direct navigation is made only after the session check passes.
                if (!await verifyBoundSession())
                    return unknown;
                await page.GotoAsync("https://www.facebook.com/marketplace/status", new()
                { WaitUntil = WaitUntilState.DOMContentLoaded, Timeout = 18_000 }).WaitAsync(ct);
                await HardStopGuard.CheckPageAsync(page, false);
                if (!OnDetail(page)) return unknown;
                return await ReadDetailAsync();
            }
            if (await profile.CountAsync() != 1) return unknown;
            string? profileHref = await profile.GetAttributeAsync("href");
            Uri profileUrl;
            // For example, "/profile_status/123/" becomes path "/profile_status/123".
            if (profileHref is null || !Uri.TryCreate(new Uri(Overview), profileHref, out profileUrl))
                return unknown;
            string path = profileUrl.AbsolutePath.TrimEnd('/');
            // The id segment is the third element after the split (["", "profile_status", "123"]
            // gives "123"); only an explicit false from matchesId rejects, and a null matchesId
            // skips the check.
            if (!Regex.IsMatch(path, @"^/profile_status/[0-9]+$") ||
                !At(profileUrl.AbsoluteUri, path) || matchesId?.Invoke(path.Split('/')[2]) == false)
                return unknown;
            await SpacedAsync(profile, path);
            ILocator feature = Link("a[href*='/marketplace/status']", "Marketplace");
            await feature.First.WaitForAsync(new() { Timeout = 8_000 }).WaitAsync(ct);
            // Exactly one Marketplace link is required, and the page must still be on the profile
            // path that was clicked.
            if (await feature.CountAsync() != 1 || !At(page.Url, path)) return unknown;
            string? featureHref = await feature.GetAttributeAsync("href");
            Uri featureUrl;
            if (featureHref is null || !Uri.TryCreate(profileUrl, featureHref, out featureUrl) ||
                !At(featureUrl.AbsoluteUri, "/marketplace/status")) return unknown;
            await SpacedAsync(feature, "/marketplace/status");
            return await ReadDetailAsync();
        }
        catch (Exception exception) when (exception is TimeoutException or PlaywrightException)
        {
            // Cancellation is raised as an exception instead of being reported as unknown; other
            // timeouts and Playwright errors fall through to unknown.
            ct.ThrowIfCancellationRequested();
        }
        return unknown;
    }
    static bool At(string address, string path)
    {
        Uri? uri;
        bool facebook = Uri.TryCreate(address, UriKind.Absolute, out uri) &&
            uri.Scheme == "https" && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Host is "www.facebook.com" or "facebook.com";
        return facebook && uri!.AbsolutePath.TrimEnd('/') == path;
    }
}
