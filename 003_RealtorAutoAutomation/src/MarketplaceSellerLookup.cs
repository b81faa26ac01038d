/*
 * Finds the seller's own marketplace listing on the seller page, either to confirm a post that was
 * just submitted or to spot a similar listing before a new one is published. FindAsync builds a
 * title-and-price pattern, then FindRowAsync picks the single card dated on the submission day.
 * ReadCardAsync climbs from that card to its share button and review state, and
 * CopyListingUrlAsync turns the share menu's copied link into an item URL.
 * FindExistingBeforePublishAsync runs a title search, and when exactly one card matches it reads
 * the listing's details and photos and imports them into the store. Ambiguous or incomplete pages
 * raise NeedsUserException instead of guessing.
 */
using Microsoft.Playwright;
using RealtorAuto.Core;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace RealtorAuto.Automation;

internal static class MarketplaceSellerLookup
{
    /// <summary>
    /// ShowsEmptyInventoryAsync compares this against the current URL with its trailing slash
    /// trimmed, so the constant must not end in a slash.
    /// </summary>
    const string Seller = "https://www.facebook.com/marketplace/you/selling";

    /// <summary>
    /// Returns the listing URL and the card's review state. A knownSellerUrl skips the clipboard
    /// copy, but the card must still be found.
    /// </summary>
    public static async Task<(string Url, PostState State)> FindAsync(BrowserSession session,
        PublicationSnapshot snapshot, DateTimeOffset submitted, bool justSubmitted,
        CancellationToken ct, string? knownSellerUrl = null)
    {
        var page = session.WorkPage;
        // After a fresh submit the page gets up to 2.2 seconds to commit to an item or seller URL.
        // A timeout is ignored because the navigation below covers that case.
        if (justSubmitted)
            try
            {
                await page.WaitForURLAsync(
                    new Regex(@"/marketplace/(item/\d+|you/selling)"),
                    new() { Timeout = 2200, WaitUntil = WaitUntilState.Commit });
            }
            catch (TimeoutException)
            {
            }
        // FindRowAsync matches only month and day, so a submission this old is handed to the user.
        if (DateTimeOffset.UtcNow - submitted >= TimeSpan.FromDays(180))
            throw new NeedsUserException("這筆送出紀錄較早，賣家清單日期不足以確認網址。");
        var normalized = snapshot.Title.Normalize(NormalizationForm.FormKC);
        // Accepts either the raw title or its NFKC form, so full-width characters on the card
        // still match.
        var name = $"(?:{Regex.Escape(snapshot.Title)}|{Regex.Escape(normalized)})";
        // The name must start with the title, then an ASCII or ideographic comma, an optional NT
        // before the dollar sign, and the price grouped or plain. For 1200000 that is "1,200,000"
        // or "1200000". The lookahead rejects a longer number such as "1,200,0001".
        var details = new Regex(
            $"^{name}[、,]\\s*(?:NT\\s*\\$|\\$)\\s*(?:{Regex.Escape(snapshot.PriceYuan.ToString("N0", CultureInfo.InvariantCulture))}|{snapshot.PriceYuan.ToString(CultureInfo.InvariantCulture)})(?![\\d]|,\\d)",
            RegexOptions.IgnoreCase);
        var shareName = FacebookUi.Names(
            $"分享{snapshot.Title}", $"分享{normalized}",
            $"Share {snapshot.Title}", $"Share {normalized}");
        // Navigates only when the page is not already on the seller page, keeping any redirect the
        // submit caused.
        if (!new Uri(page.Url).AbsolutePath.TrimEnd('/').Equals("/marketplace/you/selling", StringComparison.Ordinal))
            await page.GotoAsync(Seller, new() { WaitUntil = WaitUntilState.DOMContentLoaded });
        await new HardStopGuard(session).VerifyAsync(ct);
        // Pass 0 scans the unfiltered page with a 1.5 second wait. Pass 1 reloads with a title
        // search and waits 4.5 seconds.
        for (int pass = 0; pass < 2; pass++)
        {
            if (pass != 0)
            {
                await page.GotoAsync($"{Seller}/?title_search={Uri.EscapeDataString(normalized)}",
                    new() { WaitUntil = WaitUntilState.DOMContentLoaded });
                await HardStopGuard.CheckPageAsync(page);
            }
            var row = await FindRowAsync(page, details, submitted, pass == 0 ? 1500 : 4500, ct);
            if (row != null)
            {
                // If the card has no unique visible share button, the loop moves on to the next
                // pass.
                var share = await ReadCardAsync(row, shareName);
                if (share != null)
                {
                    var match = share.Value;
                    var url = knownSellerUrl ?? await CopyListingUrlAsync(session, match.Share, ct);
                    return (url, match.State);
                }
            }
        }
        throw new NeedsUserException("已送出，賣家清單尚未顯示可核對的本次刊登網址。請稍後查看上次結果。");
    }

    /// <summary>
    /// Matches the comma-and-price tail of any seller card name. It is used to count cards and to
    /// split a label into title and price.
    /// </summary>
    internal static readonly Regex SellerCard = new(
        @"[、,]\s*(?:NT\s*\$|\$)\s*[\d,]+", RegexOptions.IgnoreCase);
    /// <summary>
    /// Climbs at most 12 ancestors and stops once an ancestor holds anything other than exactly one
    /// card, so it never reads a neighbouring listing. It keeps climbing while the state is
    /// NotListed, because a review notice may sit higher up. It returns the last hit, or null.
    /// </summary>
    internal static async Task<(ILocator Share, PostState State)?> ReadCardAsync(
        ILocator card, Regex shareName)
    {
        var row = card;
        (ILocator Share, PostState State)? result = null;
        for (int depth = 0; depth < 12; depth++)
        {
            row = row.Locator("xpath=..");
            if (await row.CountAsync() != 1 ||
                await row.GetByRole(AriaRole.Button, new() { NameRegex = SellerCard }).CountAsync() != 1) break;
            var share = row.GetByRole(AriaRole.Button, new() { NameRegex = shareName });
            if (await share.CountAsync() != 1 || !await share.IsVisibleAsync()) continue;
            var state = SellerState(await row.InnerTextAsync());
            result = (share, state);
            if (state != PostState.Verified) break;
        }
        return result;
    }
    internal static PostState SellerState(string text)
    {
        // Blocked phrases are checked first, so text naming both a duplicate and a review gives
        // Blocked. Text with neither gives NotListed.
        if (Regex.IsMatch(text, "重複項目|並未發[佈布]|duplicate listing|didn.t publish",
            RegexOptions.IgnoreCase)) return PostState.Rejected;
        if (Regex.IsMatch(text, "檢閱中|正在檢閱|正在審核|審核中|審查中|under review|pending review|being reviewed",
            RegexOptions.IgnoreCase)) return PostState.Pending;
        return PostState.Verified;
    }

    /// <summary>
    /// Returns true only for a settled seller-page search for this exact title. That needs one
    /// no-results placeholder, a listings heading, no progress or busy marker, no card buttons, and
    /// no visible link carrying the listing id. False therefore means the page is not proven empty.
    /// </summary>
    internal static async Task<bool> ShowsEmptyInventoryAsync(IPage page, string? title, string? listing)
    {
        if (string.IsNullOrWhiteSpace(title) ||
            !Uri.TryCreate(page.Url, UriKind.Absolute, out var current) ||
            current.GetLeftPart(UriPartial.Path).TrimEnd('/') != Seller ||
            System.Web.HttpUtility.ParseQueryString(current.Query)["title_search"] != title) return false;
        // The searchbox must show the same title after NFKC normalization, not just carry it in
        // the query.
        var search = page.GetByRole(AriaRole.Searchbox,
            new() { NameRegex = FacebookUi.Names("搜尋你的商品", "Search your listings") }).Filter(new() { Visible = true });
        if (await search.CountAsync() != 1 ||
            (await search.InputValueAsync()).Normalize(NormalizationForm.FormKC) != title) return false;
        var visible = new LocatorFilterOptions { Visible = true };
        var area = page.GetByRole(AriaRole.Main).Filter(visible);
        if (await area.CountAsync() != 1) return false;
        var placeholders = area.GetByText(FacebookUi.Names("找不到任何結果", "沒有搜尋結果", "No results found", "No listings found")).Filter(visible);
        bool empty = await placeholders.CountAsync() == 1 &&
            (await page.GetByRole(AriaRole.Heading,
                new() { NameRegex = FacebookUi.Names("你的商品", "你的刊登內容", "Your listings") }).Filter(visible).CountAsync()) > 0 &&
            await area.Locator("[role=progressbar],[aria-busy=true]").Filter(visible).CountAsync() == 0 &&
            await area.GetByRole(AriaRole.Button, new() { NameRegex = SellerCard }).Filter(visible).CountAsync() == 0;
        // A link counts when the id is one of its path segments or its listing_id query value.
        return empty && !await area.Locator("a[href]").Filter(visible).EvaluateAllAsync<bool>(
            "(aa,id)=>aa.some(a=>{const u=new URL(a.href);return u.pathname.split('/').includes(id)||u.searchParams.get('listing_id')===id})", listing);
    }

    /// <summary>
    /// Returns null when no similar listing exists or the store marks the match as a different
    /// property. Returns the URL when the match was imported, and throws in every other case.
    /// </summary>
    public static async Task<string?> FindExistingBeforePublishAsync(BrowserSession session,
        PublicationSnapshot snapshot, CancellationToken ct)
    {
        var page = session.WorkPage;
        // The title comes from the stored version's facts, not from snapshot.Title.
        var title = new PublicationService(session.Store).GetVersion(snapshot.VersionId).Facts.Title;
        var normalized = title.Normalize(NormalizationForm.FormKC);
        await page.GotoAsync($"{Seller}/?title_search={Uri.EscapeDataString(normalized)}",
            new() { WaitUntil = WaitUntilState.DOMContentLoaded });
        await new HardStopGuard(session).VerifyAsync(ct);
        // The searchbox must hold the searched title, so any results that follow belong to this
        // search.
        if ((await page.GetByRole(AriaRole.Searchbox,
                new() { NameRegex = FacebookUi.Names("搜尋你的商品", "Search your listings") }).InputValueAsync())
            .Normalize(NormalizationForm.FormKC) != normalized)
            throw new NeedsUserException("賣家清單尚未完成同名物件核對。");
        var noResults = page.GetByRole(AriaRole.Heading,
            new() { NameRegex = FacebookUi.Names("找不到任何結果", "No results found", "No listings found") });
        var cards = page.GetByRole(AriaRole.Button, new() { NameRegex = SellerCard });
        // Waits up to 10 seconds for either the no-results heading or a first card. A timeout
        // propagates as an exception.
        await noResults.Or(cards).First
            .WaitForAsync(new() { Timeout = 10_000 });
        // An empty result needs both no cards and a visible heading.
        bool empty = await cards.CountAsync() == 0 && await noResults.IsVisibleAsync();
        if (empty)
            return null;
        if (await cards.CountAsync() != 1)
            throw new NeedsUserException("賣家清單有多筆相近刊登，請先匯入 Marketplace 物件核對。");
        // For a label "Nice flat, NT$1,200,000", the match begins at the comma. sellerTitle
        // becomes "Nice flat", and the digits parse with NumberStyles.Number to 1200000.
        var label = await cards.GetAttributeAsync("aria-label") ??
            await cards.InnerTextAsync();
        var cardMatch = SellerCard.Match(label);
        if (!cardMatch.Success)
            throw new NeedsUserException("尚未讀到賣家刊登的名稱及價格。");
        var sellerTitle = label.Substring(0, cardMatch.Index).Trim();
        var sellerPrice = long.Parse(Regex.Match(cardMatch.Value, @"[\d,]+$").Value,
            NumberStyles.Number, CultureInfo.InvariantCulture);
        // Share button names come from the title as shown on the card.
        var match = await ReadCardAsync(cards,
            FacebookUi.Names($"分享{sellerTitle}", $"Share {sellerTitle}"));
        if (match == null)
            throw new NeedsUserException("賣家清單已有相近刊登，請在 Marketplace 查看該筆刊登狀態。");
        var url = await CopyListingUrlAsync(session, match.Value.Share, ct);
        var listingId = FacebookUrls.ListingId(url);
        // Without a listing id this different-property check is skipped.
        if (listingId != null && session.Store.IsDifferentSellerProperty(
            session.Account.Id, listingId, sellerTitle, sellerPrice, snapshot))
            return null;
        // Only a NotListed card goes on to import. Blocked or under-review cards stop here.
        if (match.Value.State != PostState.Verified)
            throw new NeedsUserException("賣家清單的相近刊登仍在審核或尚未發佈，暫緩重建。");
        // The item page supplies the details and photos read below.
        await page.GotoAsync(url, new() { WaitUntil = WaitUntilState.DOMContentLoaded });
        await new HardStopGuard(session).VerifyAsync(ct);
        var id = FacebookUrls.ListingId(url) ??
            throw new NeedsUserException("賣家清單未提供原刊登編號。");
        var ownRow = await MarketplacePropertyImport.FindListingTitleAsync(page, id, [sellerTitle]);
        var heading = await MarketplacePropertyImport.ReadDetailsAsync(page, ownRow);
        var facts = MarketplaceImportFacts.Read(sellerTitle, sellerPrice, heading.Item1,
            url, heading.Item2) ?? throw new NeedsUserException("相近刊登的房屋資料不足，暫緩建立。");
        var urls = await MarketplacePropertyImport.ReadPhotosAsync(page, session.Context,
            await ownRow.InnerTextAsync(), session.Store.Workspace, ct);
        bool created;
        // created is passed as out, and its result is not used here.
        session.Store.ImportMarketplaceProperty(session.Account.Id, id,
            new PropertyDraft { Facts = facts, OriginalPhotos = urls },
            out created, sellerTitle, snapshot.PropertyId);
        // The import succeeds only if the store now maps this property and account to exactly this
        // URL.
        return session.Store.ImportedListingUrl(snapshot.PropertyId, session.Account.Id) == url
            ? url : throw new NeedsUserException("這筆相近刊登已有其他紀錄，暫緩建立。");
    }

    internal static async Task<ILocator?> FindRowAsync(IPage page, Regex details,
        DateTimeOffset submitted, int timeout, CancellationToken ct)
    {
        // The date is shifted to Taiwan time so it matches the day shown on the card.
        var taiwan = TimeZoneInfo.ConvertTime(submitted, TaiwanClock.Zone);
        // For month 3 and day 7 this matches "3/7" or "03/07" but not "13/7" or "3/71". The
        // pattern also accepts English "listed on Mar 7".
        var md = $@"(?<!\d)0?{taiwan.Month}/0?{taiwan.Day}(?!\d)";
        var dated = new Regex(
            md + @"\s*(?:上架|刊登)|(?:listed|published)(?:\s+on)?\s+(?:" + md + "|" +
            taiwan.ToString("MMM d", CultureInfo.InvariantCulture) + @"(?!\d))",
            RegexOptions.IgnoreCase);
        var cards = page.GetByRole(
            AriaRole.Button, new() { NameRegex = details });
        try
        {
            // Returns null when no matching card becomes visible within the timeout.
            await cards.First.WaitForAsync(new() { Timeout = timeout, State = WaitForSelectorState.Visible });
        }
        catch (TimeoutException) { return null; }
        ILocator? found = null;
        foreach (var card in await cards.AllAsync())
        {
            ct.ThrowIfCancellationRequested();
            var label = await card.GetAttributeAsync("aria-label") ?? await card.InnerTextAsync();
            // Hidden cards and cards lacking a same-day date are skipped. The label is
            // NFKC-normalized before matching.
            if (!await card.IsVisibleAsync() || !dated.IsMatch(label.Normalize(NormalizationForm.FormKC))) continue;
            if (found != null)
                throw new NeedsUserException("同一天有多筆同名且同價的 Marketplace 刊登，無法確認本次網址。已保留送出紀錄。");
            // The card is re-located by its exact accessible name, which gives a locator that does
            // not depend on list position.
            found = page.GetByRole(AriaRole.Button, new() { Name = label, Exact = true });
        }
        return found;
    }

    internal static async Task<string> CopyListingUrlAsync(BrowserSession session,
        ILocator share, CancellationToken ct)
    {
        var page = session.WorkPage;
        // Clipboard permission on the site origin lets readText below return the copied link.
        await session.Context.GrantPermissionsAsync(new[] { "clipboard-read", "clipboard-write" },
            new() { Origin = "https://www.facebook.com" });
        await share.ClickFacebookAsync();
        await FacebookUi.ChooseTextAsync(page, ["複製連結", "Copy link"]);
        // Gives the clipboard read 4 seconds. Cancellation also ends the wait.
        var text = await page.EvaluateAsync<string>("() => navigator.clipboard.readText()")
            .WaitAsync(TimeSpan.FromSeconds(4), ct);
        var direct = ItemUrl(text);
        if (direct != null) return direct;
        // A /share/ short link is opened on the identity page, and the item id is read from the
        // URL it lands on.
        if (FacebookUrls.Parse(text).AbsolutePath.StartsWith("/share/", StringComparison.Ordinal))
        {
            var resolver = session.IdentityPage;
            await resolver.GotoAsync(text, new() { WaitUntil = WaitUntilState.DOMContentLoaded });
            await HardStopGuard.CheckPageAsync(resolver);
            var resolved = ItemUrl(resolver.Url);
            // The guard runs again after the identity page has been used.
            await new HardStopGuard(session).VerifyAsync(ct);
            if (resolved != null) return resolved;
        }
        throw new NeedsUserException("已找到本次商品卡，Facebook 還未提供可核對的刊登網址。");
    }
    /// <summary>
    /// Rebuilds a canonical item URL with a trailing slash. An ArgumentException from parsing is
    /// treated as not a listing.
    /// </summary>
    static string? ItemUrl(string value)
    {
        try
        {
            var id = FacebookUrls.ListingId(value);
            return id is null ? null : "https://www.facebook.com/marketplace/item/" + id + "/";
        }
        catch (ArgumentException) { return null; }
    }
}
