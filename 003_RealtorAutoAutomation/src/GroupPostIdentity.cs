/*
 * Checks, inside a live Playwright page, that a group post or marketplace card belongs to the
 * confirmed member before it is acted on, and fills share text with a read-back check.
 * CardPointsToOwnedListingAsync gathers listing or product ids from visible links. It requires the
 * edit links and the owner-profile links to name only the given listing. FindAsync narrows the
 * search to one visible innermost dialog or the body, then waits for the title or an unavailable
 * notice. It keeps only cards that carry the post actions menu, a link to the member and the
 * price, and exactly one must remain. GroupShareComposer fills the single visible editable textbox
 * and compares what it reads back.
 */
using Microsoft.Playwright;
using RealtorAuto.Core;
using System.Text.RegularExpressions;

namespace RealtorAuto.Automation;

public static class GroupPostIdentity
{
    /// <summary>
    /// Returns true only when both id sets equal {listingId}. For example, edit links with ids 5
    /// and 7 give {5,7}, which fails against {5}. With no edit link the set is empty, which also
    /// fails. A null userId returns false before the page is queried.
    /// </summary>
    public static async Task<bool> CardPointsToOwnedListingAsync(IPage page, string listingId, string userId)
    {
        if (userId is null) return false;

        HashSet<string> editIds = new(StringComparer.Ordinal),
                        ownerListingIds = new(StringComparer.Ordinal);
        ILocator links = page.Locator("a[href]");
        for (int i = 0; i < await links.CountAsync(); i++)
        {
            ILocator link = links.Nth(i);
            if (!await link.IsVisibleAsync()) continue;
            string? href = await link.GetAttributeAsync("href");
            if (string.IsNullOrWhiteSpace(href)) continue;
            Uri? url;
            // Relative hrefs are resolved against the page URL, and a link the parser rejects with
            // ArgumentException is skipped.
            try { url = FacebookUrls.Parse(new Uri(new Uri(page.Url), href).AbsoluteUri); }
            catch (ArgumentException) { continue; }
            // The id must be a whole query parameter made only of digits: "?a=1&listing_id=42"
            // yields 42, while "?xlisting_id=42" does not match.
            Match id = Regex.Match(url.Query,
                @"(?:^|[?&])(?:listing_id|product_id)=(\d+)(?:&|$)");
            if (!id.Success) continue;
            // Trailing slashes are trimmed so "/marketplace/edit/" counts the same as
            // "/marketplace/edit".
            if (url.AbsolutePath.TrimEnd('/') == "/marketplace/edit")
                editIds.Add(id.Groups[1].Value);
            if (url.AbsolutePath.TrimEnd('/') ==
                $"/marketplace/profile/{userId}")
                ownerListingIds.Add(id.Groups[1].Value);
        }
        return editIds.SetEquals(new[] { listingId })
            && ownerListingIds.SetEquals(new[] { listingId });
    }

    /// <summary>
    /// Forwards with memberProfile null, which turns off the member-profile page check and the
    /// fallback of matching by profile link.
    /// </summary>
    public static Task<ILocator> FindAsync(
        IPage page, string groupId, string? userId,
        string title, long priceYuan, CancellationToken ct,
        int titleWaitMs = 60_000)
        => FindAsync(page, groupId, userId, title, priceYuan, ct,
            titleWaitMs, null);

    internal static async Task<ILocator> FindAsync(
        IPage page, string groupId, string? userId,
        string title, long priceYuan, CancellationToken ct,
        int titleWaitMs, string? memberProfile)
    {
        // Without a confirmed user nothing on the page is inspected.
        if (userId is null)
            throw new NeedsUserException("尚未確認 Facebook 本人身分，禁止處理貼文。");
        // In member-profile mode the current page must be this member's page inside this group.
        if (memberProfile is not null
            && FacebookUrls.Parse(page.Url).AbsolutePath.TrimEnd('/')
                != $"/groups/{groupId}/user/{userId}")
            throw new NeedsUserException("未開啟原帳號在指定社團的個人頁。",
                ShareReadbackIssue.MemberPostNotVisible);
        // Visible dialogs that hold no nested dialog of their own.
        ILocator posts = page.GetByRole(AriaRole.Dialog)
            .Filter(new LocatorFilterOptions
            {
                HasNot = page.GetByRole(AriaRole.Dialog)
            });
        List<ILocator> dialogs = [];
        for (int i = 0; i < await posts.CountAsync(); i++)
        {
            ILocator candidate = posts.Nth(i);
            if (await candidate.IsVisibleAsync()) dialogs.Add(candidate);
        }
        // Two visible innermost dialogs make the target ambiguous, so the search stops instead of
        // picking one.
        if (dialogs.Count > 1)
            throw new NeedsUserException(
                "有多個開啟的貼文視窗，請先確認畫面。");
        // No dialog (e.g. the post opened as a page): search the whole page.
        ILocator scope = dialogs.SingleOrDefault() ?? page.Locator("body");

        // Facebook draws normalised title text with combining marks
        // ("Zuo̍-chē-kha̍k"), which no longer byte-matches the string
        // we typed. Try the decomposed form as well.
        ILocator text = scope.GetByText(
            FacebookUi.Names([
                title,
                title.Normalize(System.Text.NormalizationForm.FormD)])
        ).Filter(new LocatorFilterOptions { Visible = true });
        // The "content unavailable" notice, only within the chosen scope
        // and only next to a visible link back to the feed.
        ILocator gone = scope.Filter(new LocatorFilterOptions
        {
            Has = page.GetByText(FacebookUi.Names([
                "前往動態消息", "Go to Feed", "Go to News Feed"]))
                .Filter(new LocatorFilterOptions { Visible = true })
        }).GetByText(FacebookUi.Names([
            "目前無法查看此內容",
            "此內容目前無法顯示",
            "This content isn't available right now",
            "This content isn't available at the moment"])
        ).Filter(new LocatorFilterOptions { Visible = true });
        try
        {
            await text.Or(gone).First
                .WaitForAsync(new LocatorWaitForOptions
                {
                    State = WaitForSelectorState.Visible,
                    Timeout = titleWaitMs
                });
        }
        catch (TimeoutException ex)
        {
            // The page goes to HardStopGuard before either exception. Member-profile mode reports
            // wrong navigation rather than a title timeout.
            await HardStopGuard.CheckPageAsync(page);
            if (memberProfile is not null)
                throw new NeedsUserException(
                    "社團個人頁尚未顯示物件。", ShareReadbackIssue.MemberPostNotVisible);
            throw new GroupPostTitleTimeoutException(ex);
        }
        ct.ThrowIfCancellationRequested();
        // The unavailable notice is reported only when no title text matched. If a title is also
        // present, matching continues.
        if (await text.CountAsync() == 0
            && await gone.First.IsVisibleAsync())
            throw new NeedsUserException(
                "Facebook 顯示「目前無法查看此內容」，暫時無法核對這篇社團貼文。",
                ShareReadbackIssue.ContentUnavailable);

        List<ILocator> matches = [];
        for (int i = 0; i < await text.CountAsync(); i++)
        {
            // Only a visible matched title can identify the post.
            if (!await text.Nth(i).IsVisibleAsync()) continue;
            // The nearest ancestor holding the post's own "…" Actions menu.
            ILocator card = text.Nth(i).Locator(
                "xpath=ancestor::div[.//*[@role='button' and " +
                "(contains(@aria-label,'這則貼文') or " +
                "@aria-label='Actions for this post')]][1]");
            // Titles with no ancestor holding the actions menu give a count of 0 and are skipped.
            if (await card.CountAsync() != 1) continue;
            // Match on the member-page URL form, which is what the story
            // link uses.
            if (await card.Locator($"a[href*='/groups/{groupId}/user/{userId}/']")
                    .CountAsync() == 0)
            {
                // On the member's group profile page, accept a card that
                // links to the member's own profile instead.
                if (memberProfile is null) continue;
                // a.href gives the resolved absolute URL, so relative links compare correctly in
                // SameProfile.
                if (!(await card.Locator("a[href]:visible")
                        .EvaluateAllAsync<string[]>(
                            "links => links.map(a => a.href)")
                    ).Any(href => SameProfile(href, memberProfile))) continue;
            }
            // With priceYuan 12000, "NT$12,000" becomes "NT$12000" and matches. "112000" does not,
            // because the lookbehind rejects a preceding digit.
            string cardText = await card.InnerTextAsync();
            // Facebook may render thousands separators.
            string spaced = cardText.Replace(",", "", StringComparison.Ordinal);
            // Match on digit boundaries so a price is not found inside a
            // longer number.
            if (Regex.IsMatch(
                    spaced,
                    @"(?<!\d)" + priceYuan.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + @"(?!\d)"))
                matches.Add(card);
        }
        // Zero or several candidate cards both refuse, so a repost or delete never proceeds on a
        // guess.
        if (matches.Count != 1)
            throw new NeedsUserException(
                "無法唯一核對本人、標題與元價相符的社團貼文，禁止重送或刪除。",
                ShareReadbackIssue.IdentityNotUnique);
        return matches[0];
    }

    /// <summary>
    /// Both URLs are reduced to a canonical profile before comparing, and any ArgumentException
    /// from either counts as a mismatch.
    /// </summary>
    private static bool SameProfile(string href, string? profile)
    {
        try
        {
            return FacebookUrls.CanonicalProfile(href)
                == FacebookUrls.CanonicalProfile(profile);
        }
        catch (ArgumentException) { return false; }
    }
}
/// <summary>
/// Carries the original message and inner exception, so callers can tell a missing title from other
/// timeouts by type alone.
/// </summary>
internal sealed class GroupPostTitleTimeoutException(TimeoutException cause)
    : TimeoutException(cause.Message, cause);
public static class GroupShareComposer
{
    /// <summary>
    /// A null confirmedText means there is nothing to fill, while blank text is refused. The method
    /// waits up to 30 seconds for a visible editable textbox before choosing one.
    /// </summary>
    public static async Task FillAndVerifyAsync(
        ILocator composer, string? confirmedText,
        CancellationToken ct)
    {
        if (confirmedText is null) return;
        if (string.IsNullOrWhiteSpace(confirmedText))
            throw new NeedsUserException(
                "社團分享文案是空白，請重新檢查物件並建立預覽，尚未送出。");
        ct.ThrowIfCancellationRequested();

        ILocator fields = composer.Locator(
            "[role='textbox'][contenteditable='true']:visible");
        await fields.First.WaitForAsync(new LocatorWaitForOptions
        {
            State = WaitForSelectorState.Visible,
            Timeout = 30_000
        });
        ILocator field = await FacebookUi.UniqueVisibleAsync(
            fields, "社團分享文案欄位");
        await field.FillAsync(confirmedText);
        // Cancellation is checked again after filling and before the read-back comparison.
        ct.ThrowIfCancellationRequested();
        if (Normalize(await field.InnerTextAsync())
                != Normalize(confirmedText))
            throw new NeedsUserException(
                "Facebook 分享欄位的文字與已確認文案不同，尚未送出。請查看畫面後再處理。");
    }

    /// <summary>
    /// Converts CRLF to LF and drops trailing newlines, so "Hi\r\nthere\n" becomes "Hi\nthere".
    /// Other whitespace is kept, so the remaining differences still fail the check.
    /// </summary>
    private static string Normalize(string text)
        => text.Replace("\r\n", "\n", StringComparison.Ordinal).TrimEnd('\n');
}
