/*
 * Opens the seller drawer for a chosen marketplace listing, proves it belongs to the source URL,
 * reads the group posts it already has, and ticks a batch of candidate groups in the share picker.
 * OpenAsync chains OpenSellerAsync into the picker opener, and the returned dialog feeds
 * ChooseAsync. ChooseAsync pages through a virtualised checkbox list with MovePickerAsync and the
 * load-more button, then calls VerifySelectionAsync so a batch is returned only if the ticked rows
 * match it. ReadyButtonAsync trial-clicks the publish button without submitting. No mutable state
 * is shared; each call works on the page and dialog it is given.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using RealtorAuto.Core;
using static RealtorAuto.Automation.FacebookUi;

namespace RealtorAuto.Automation;

/// <summary>業主分享入口的一批社團挑選。一批最多勾選20個社團；勾選後一律核對已勾選的社團，
/// 發佈按鈕先試按一次。</summary>
internal static partial class MarketplaceGroupBatch
{
    /// <summary>
    /// Identifies the seller drawer: the drawer is the dialog that contains a button matching one
    /// of these names.
    /// </summary>
    static readonly Regex MorePlaces = Names("在更多地方上架", "在更多地方刊登", "List in more places");
    static readonly Regex Publish = Names("發佈", "發布", "Publish", "Post");

    /// <summary>
    /// Passes checkingPicker: true, so OpenSellerAsync skips the per-listing picker deferral and
    /// only the account-wide seller-lookup deferral can block this path.
    /// </summary>
    internal static async Task<ILocator> OpenAsync(BrowserSession session, PublicationSnapshot snapshot, string sourceUrl, CancellationToken ct)
    {
        var seller = await OpenSellerAsync(session, snapshot, sourceUrl, ct, checkingPicker: true);
        return await OpenPickerAsync(session, seller, FacebookUrls.ListingId(sourceUrl),
            checkingPicker: true);
    }

    /// <summary>把原物件的賣家頁調到可讀位置，並核對它就是所選的刊登。</summary>
    internal static async Task<ILocator> OpenSellerAsync(BrowserSession session,
        PublicationSnapshot snapshot, string sourceUrl, CancellationToken ct,
        bool checkingPicker = false)
    {
        var page = session.WorkPage;
        var queue = new SchedulerQueue(session.Store);
        // The throttle check runs before any navigation and throws with the throttle's end time,
        // so a throttled account never loads the seller page.
        CheckPickerThrottle(queue, session.Account.Id);
        // && binds tighter than ||: the seller-lookup deferral always blocks, while the
        // listing-picker deferral blocks only when checkingPicker is false.
        if (queue.SellerLookupDeferred(session.Account.Id, DateTimeOffset.UtcNow)
            || !checkingPicker && queue.ListingPickerDeferred(session.Account.Id,
                FacebookUrls.ListingId(sourceUrl), DateTimeOffset.UtcNow))
            throw new NeedsUserException("這筆物件的賣家頁暫時無法核對。工作台會在等候時間後再查。");
        // The NFKC form folds compatibility characters such as full-width letters, so the card
        // regex below accepts the stored title, its folded form and the raw title.
        var title = snapshot.Title.Normalize(System.Text.NormalizationForm.FormKC);
        // 輪轉任務會把舊標題保留成別名；重跑時回到本物件實際上架的名稱。
        var rawTitle = session.Store.ImportedListingUrl(snapshot.PropertyId, session.Account.Id)
            == sourceUrl
            ? session.Store.ImportedSellerTitle(FacebookUrls.ListingId(sourceUrl))
                ?? new PublicationService(session.Store).GetVersion(snapshot.VersionId).Facts.Title
            : snapshot.Title;
        // The search filters the selling page by the title the listing was actually posted under;
        // waiting only for DOMContentLoaded means the card may render later, which the wait helper
        // below absorbs.
        await page.GotoAsync("https://www.facebook.com/marketplace/you/selling/?title_search="
            + Uri.EscapeDataString(rawTitle), new() { WaitUntil = WaitUntilState.DOMContentLoaded });
        await HardStopGuard.CheckPageAsync(page);
        // The accessible name must start with one of the titles followed by 、 or a comma, so title
        // "A" does not match a card named "AB、…" because the character after "A" is "B".
        var card = page.GetByRole(AriaRole.Button, new() { NameRegex = new(
            "^(?:" + Regex.Escape(snapshot.Title) + "|" + Regex.Escape(title) + "|" + Regex.Escape(rawTitle)
            + ")[、,]") });
        var sellerCard = await WaitForSellerControlAsync(session,
            FacebookUrls.ListingId(sourceUrl), card, "賣家頁的原物件");
        var titleAliases = FacebookUi.Names(
            "分享" + title, "分享" + snapshot.Title,
            "Share " + title, "Share " + snapshot.Title,
            "分享" + rawTitle, "Share " + rawTitle);
        // ReadCardAsync looks for a share control named with any of these aliases, in both
        // languages.
        var share = await MarketplaceSellerLookup.ReadCardAsync(sellerCard, titleAliases);
        // A null result or any state other than ActiveOwned stops here, before the card is
        // clicked.
        if (share is not { State: PostState.Verified })
            throw new NeedsUserException("賣家頁的原刊登尚未核對到，稍後再試。");
        await FacebookChatOverlay.DismissAsync(page);
        await FacebookClick.ClickFacebookAsync(sellerCard);
        // The dialog filter keeps only dialogs that hold the "list in more places" button, so
        // other open dialogs are not mistaken for the drawer.
        var seller = await WaitForSellerControlAsync(session,
            FacebookUrls.ListingId(sourceUrl), page.GetByRole(AriaRole.Dialog)
                .Filter(new() { Has = page.GetByRole(AriaRole.Button,
                    new() { NameRegex = MorePlaces }) }),
            "原物件的上架位置");
        // A null id means the drawer has no single Marketplace link with an href; the branch below
        // proves identity through the share dialog's copied URL instead.
        var seen = await SellerOriginIdAsync(seller);
        if (seen is null)
        {
            // The drawer is closed first so the share control on the card can be used; the card is
            // then clicked again and the same drawer locator awaited.
            await page.Keyboard.PressAsync("Escape");
            if (await MarketplaceSellerLookup.CopyListingUrlAsync(session, share.Value.Share, ct)
                != sourceUrl)
                throw new NeedsUserException("賣家頁的刊登網址與所選物件不同。");
            // 分享對話同時有取消鈕和關閉鈕；兩者也可能同名，Escape 只關這一層。
            await page.Keyboard.PressAsync("Escape");
            await FacebookClick.ClickFacebookAsync(sellerCard);
            await seller.WaitForAsync();
        }
        else if (seen != FacebookUrls.ListingId(sourceUrl))
            throw new NeedsUserException("賣家頁的刊登網址與所選物件不同。");
        return seller;
    }

    /// <summary>
    /// Waits for exactly one visible seller control. When none or several show, the account's seller
    /// lookup is deferred thirty minutes and the wait's own message is passed on.
    /// </summary>
    static async Task<ILocator> WaitForSellerControlAsync(BrowserSession session, string listingId,
        ILocator control, string description)
    {
        try { return await UniqueVisibleAsync(control, description); }
        catch (NeedsUserException missing)
        {
            new SchedulerQueue(session.Store).DeferSellerLookup(session.Account.Id, DateTimeOffset.UtcNow);
            throw new NeedsUserException($"{missing.Message}（刊登 {listingId}）工作台會在等候時間後再查。");
        }
    }

    /// <summary>
    /// Clicks "list in more places" in the seller drawer and returns the one visible dialog that
    /// holds group checkboxes. Picker replies and notices are read while it opens: a throttle is
    /// stored and rethrown, and a missing or failed picker throws SharePickerUnavailableException.
    /// Outside a check the failure pauses the account's picker and a good open clears that pause;
    /// while checking, the pause is left to the caller.
    /// </summary>
    internal static async Task<ILocator> OpenPickerAsync(BrowserSession session, ILocator seller,
        string listingId, bool checkingPicker)
    {
        var page = session.WorkPage;
        var queue = new SchedulerQueue(session.Store);
        CheckPickerThrottle(queue, session.Account.Id);
        using var feedback = new MarketplacePickerFeedback(page);
        feedback.Start();
        var observation = await MarketplacePickerFeedback.ObserveAsync(seller);
        try
        {
            await FacebookClick.ClickFacebookAsync(await UniqueVisibleAsync(
                seller.GetByRole(AriaRole.Button, new() { NameRegex = MorePlaces }), "在更多地方上架"));
            ILocator? picker = null;
            try
            {
                picker = await UniqueVisibleAsync(page.GetByRole(AriaRole.Dialog)
                    .Filter(new() { Has = page.GetByRole(AriaRole.Checkbox) }), "社團選單");
            }
            catch (NeedsUserException) { }
            var problem = await feedback.CheckAsync(seller, observation, picker is null);
            if (problem is null && picker is not null)
            {
                if (!checkingPicker) queue.NotePickerOpened(session.Account.Id);
                return picker;
            }
            if (!checkingPicker) queue.NotePickerUnavailable(session.Account.Id, listingId, DateTimeOffset.UtcNow, problem);
            throw new SharePickerUnavailableException(problem ?? "Facebook 沒有顯示可選社團。");
        }
        catch (SharePickerThrottleException throttle)
        {
            queue.DeferThrottledPicker(session.Account.Id, throttle.Until);
            throw;
        }
        finally { await observation.EvaluateAsync("o=>o.stop()"); }
    }

    static void CheckPickerThrottle(SchedulerQueue queue, string account)
    {
        if (queue.PickerThrottles(DateTimeOffset.UtcNow).TryGetValue(account, out var until))
            throw new SharePickerThrottleException(until);
    }

    /// <summary>
    /// Returns null unless exactly one link is named exactly "Marketplace" and it has an href; a
    /// relative href is resolved against the current page URL before the listing id is extracted.
    /// </summary>
    internal static async Task<string?> SellerOriginIdAsync(ILocator seller)
    {
        var origin = seller.GetByRole(AriaRole.Link, new() { Name = "Marketplace", Exact = true });
        string? href;
        if (await origin.CountAsync() != 1 || (href = await origin.GetAttributeAsync("href")) is null)
            return null;
        return FacebookUrls.ListingId(new Uri(new Uri(seller.Page.Url), href).AbsoluteUri);
    }

    /// <summary>讀賣家抽屜中這筆物件已上架的社團貼文。</summary>
    internal static async Task<SellerPlaces> ReadPlacesAsync(ILocator seller, string listingId)
    {
        // A drawer for another listing, or one whose origin cannot be read, yields no rows and
        // Complete false, with GroupCount left null.
        if (await SellerOriginIdAsync(seller) != listingId) return new([], false);
        // The script climbs from the Marketplace link to the nearest ancestor holding group links,
        // stopping at the dialog, and returns only rendered links (non-empty client rects) as
        // [href, text] pairs.
        var rows = await seller.GetByRole(AriaRole.Link, new() { Name = "Marketplace", Exact = true })
            .EvaluateAsync<string[][]>(
            """
            a => {
                const pane = a.closest('[role=dialog]');
                let n = a.parentElement;
                while (n && n !== pane && !n.querySelector('a[href*="/groups/"]')) n=n.parentElement;
                return !n || n === pane ? [] : [...n.querySelectorAll('a[href*="/groups/"]')]
                    .filter(el=>el.getClientRects().length).map(el=>[el.href,el.innerText.trim()]);
            }
            """);
        var destinations = new List<Destination>();
        foreach (var row in rows)
        {
            Uri uri;
            // Links that FacebookUrls.Parse rejects are skipped, not fatal.
            try { uri = FacebookUrls.Parse(row[0]); }
            catch (ArgumentException) { continue; }
            // Only post links count: "/groups/abc/pending_posts/123/" gives Destination("abc",
            // "123", name, Pending: true); a bare group home link does not match and is ignored.
            var native = Regex.Match(uri.AbsolutePath,
                @"^/groups/([a-zA-Z0-9._-]+)/(posts|permalink|pending_posts)/(\d+)/?$");
            if (native.Success)
                destinations.Add(new(native.Groups[1].Value, native.Groups[3].Value, row[1],
                    native.Groups[2].Value == "pending_posts"));
        }
        // Distinct uses record value equality, so the same post listed twice with identical text
        // collapses, but differing link text keeps both.
        var rowsUnique = destinations.Distinct().ToArray();
        // 「已在N個地方上架」只出現一次且與讀到的社團數相符，才算讀完整。
        var text = await seller.InnerTextAsync();
        var counts = Regex.Matches(text,
            @"(?:已在\s*([\d,]+)\s*個地方上架|listed in\s+([\d,]+)\s+places?)", RegexOptions.IgnoreCase);
        // Counts distinct groups, not posts, so two posts in one group count once.
        var backgroundCount = MarketplaceGroupCoverage.Count(text, rowsUnique.Select(r => r.GroupRef).Distinct().Count());
        // One of the two capture groups is always empty, so concatenating them yields the matched
        // number. Example: "已在 3 個地方上架" with posts in groups a, a, b gives 2 ≠ 3, so the read is
        // marked incomplete.
        var groupCount = counts.Count == 1
            && int.TryParse((counts[0].Groups[1].Value + counts[0].Groups[2].Value).Replace(",", ""), out var declared)
            && rowsUnique.Select(r => r.GroupRef).Distinct().Count() == declared;
        return new(rowsUnique, groupCount, backgroundCount);
    }

    /// <summary>
    /// The regex is anchored, so only a whole button name counts: "Show more groups" matches, "Show
    /// more options" does not.
    /// </summary>
    static ILocator MoreGroupsButton(ILocator dialog) =>
        dialog.GetByRole(AriaRole.Button, new() { NameRegex = new(
            "^(?:顯示更多(?:社團)?|載入更多(?:社團)?|查看更多(?:社團)?|(?:load|show|see) more(?: groups)?)$",
            RegexOptions.IgnoreCase) });

    /// <summary>
    /// Returns true when the dialog or a visible descendant is busy or shows a progress bar.
    /// Otherwise it returns true when a load-more button exists (counted, not checked for
    /// visibility) and includeLoadMore is set, or when any visible status text mentions loading.
    /// </summary>
    static async Task<bool> MoreRowsPendingAsync(ILocator dialog, bool includeLoadMore)
    {
        var loading = dialog.Locator("[role=status]:visible");
        if (await dialog.GetAttributeAsync("aria-busy") == "true"
            || await dialog.Locator("[aria-busy=true]:visible,[role=progressbar]:visible").CountAsync() > 0)
            return true;
        var more = MoreGroupsButton(dialog);
        return includeLoadMore && await more.CountAsync() > 0
            || (await loading.AllInnerTextsAsync()).Any(t =>
                t.Contains("載入", StringComparison.Ordinal)
                || t.Contains("loading", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Finds the nearest scrollable ancestor of the first checkbox inside the dialog. reset scrolls
    /// it to the top and returns true only if such a pane exists. Otherwise it scrolls 80% of a
    /// screen (at least 1px, capped at the bottom) and returns true if scrollTop moved more than
    /// 1px. Failing that, it polls 12 times at 100 ms for a change in row count, last-row label or
    /// scroll height. False means no progress and is treated as the end of the list.
    /// </summary>
    static Task<bool> MovePickerAsync(ILocator boxes, bool reset, CancellationToken ct) =>
        FacebookClick.SpacedResultAsync(async () => await boxes.First.EvaluateAsync<bool>("""
            async (box, reset) => {
                const dialog=box.closest('[role="dialog"]');
                if (!dialog) return false;
                let pane=box.parentElement;
                while (pane && (!/(auto|scroll|overlay)/.test(getComputedStyle(pane).overflowY) || pane.scrollHeight<=pane.clientHeight)) {
                    if(pane===dialog) { pane=null; break; }
                    pane=pane.parentElement;
                }
                if(reset && !pane) return false;
                const start=pane?.scrollTop ?? 0, height=pane?.scrollHeight ?? 0;
                const rows=()=>[...dialog.querySelectorAll('[role=checkbox],input[type=checkbox]')];
                const key=()=>{ const a=rows(),e=a.at(-1);return [a.length,e?.innerText,e?.getAttribute('aria-label')].join('|'); };
                const before=key();
                if(pane) pane.scrollTop=reset ? 0 : Math.min(height-pane.clientHeight,start+Math.max(1,pane.clientHeight*0.8));
                await new Promise(resolve=>setTimeout(resolve,100));
                if(reset || (pane && Math.abs(pane.scrollTop-start)>1)) return true;
                for(let i=0;i<12;i++) {
                    await new Promise(resolve=>setTimeout(resolve,100));
                    if(key()!==before || (pane && pane.scrollHeight!==height)) return true;
                }
                return false;
            }
            """, reset), ct);

    /// <summary>只有目錄中唯一的名稱才可當識別碼。兩個社團同名時兩者都保留為未知，不依姓名猜。</summary>
    static Dictionary<string, string> UnambiguousGroupNames(IReadOnlyList<MyGroup> groups) =>
        groups.GroupBy(g => Regex.Replace(g.Name.Trim(), "\\s+", " "), StringComparer.Ordinal)
            .Where(names => names.Select(g => g.Id).Distinct().Count() == 1)
            .ToDictionary(names => names.Key, names => names.First().Id);

    /// <summary>
    /// Each row's name comes from its inner text, aria-label, aria-labelledby text or label, in
    /// that order, cut to the first line with whitespace collapsed; every group link inside the row
    /// is also returned.
    /// </summary>
    static async Task<PickerRow[]> ReadPickerRowsAsync(ILocator rows) => (await rows.EvaluateAllAsync<string[][]>("""
            es => es.map(e => {
                const labelled = (e.getAttribute('aria-labelledby') || '').split(/\s+/)
                    .map(id => document.getElementById(id)?.innerText).filter(Boolean).join(' ');
                const name = e.innerText?.trim() || e.getAttribute('aria-label') || labelled || e.labels?.[0]?.innerText || '';
                return [name.trim().split(/\r?\n/)[0].trim().replace(/\s+/g,' '),
                    ...[...e.querySelectorAll('a[href*="/groups/"]')].map(a=>a.href)];
            })
            """))
        .Select(row =>
        {
            // An unparseable link becomes null but still counts as a link, so the row gets
            // HasGroupLink true with no usable id; two distinct ids also leave LinkedId null.
            var ids = row.Skip(1).Select(url =>
            {
                try { return FacebookUrls.GroupId(url); }
                catch (ArgumentException) { return null; }
            }).Distinct().ToArray();
            return new PickerRow(row[0], ids.Length != 0, ids.Length == 1 ? ids[0] : null);
        }).ToArray();

    /// <summary>有社團連結的列以連結ID識別；名稱配對只用於沒有社團連結的列。</summary>
    sealed record PickerRow(string Name, bool HasGroupLink, string? LinkedId)
    {
        /// <summary>
        /// A row that has any group link never falls back to its name, so an ambiguous or broken
        /// link leaves it unresolved (null).
        /// </summary>
        internal string? Resolve(Dictionary<string, string> names) =>
            HasGroupLink ? LinkedId : names.GetValueOrDefault(Name);
    }

    /// <summary>送出前重新核對目前勾選的社團與這一批完全相同；不符就不送出。</summary>
    internal static async Task VerifySelectionAsync(ILocator dialog, IReadOnlyList<MyGroup> groups,
        CancellationToken ct = default, IReadOnlyList<MyGroup>? known = null)
    {
        // Names are made unique against the wider known list when one is given, so a name shared
        // with a group outside the batch is not trusted.
        var uniqueNames = UnambiguousGroupNames(known ?? groups);
        var checkedBoxes = dialog.GetByRole(AriaRole.Checkbox, new() { Checked = true });
        // Unresolved rows become "", which can never equal an expected id and so fail every check
        // below.
        async Task<string[]> checkedIds() =>
            (await ReadPickerRowsAsync(checkedBoxes)).Select(row => row.Resolve(uniqueNames) ?? "").ToArray();
        var byId = await checkedIds();
        var expected = groups.Select(g => g.Id).ToHashSet(StringComparer.Ordinal);
        // Fast path: the ticked rows rendered now are exactly the batch, with no duplicates.
        if (byId.Length == groups.Count && byId.Distinct().Count() == byId.Length
            && expected.SetEquals(byId)) return;
        // 虛擬清單只渲染可見的列：回到頂端後逐屏累計已勾選的社團。
        var boxes = dialog.GetByRole(AriaRole.Checkbox);
        // A full scan happens only when fewer ticked rows are rendered than the batch holds and
        // every one of them is expected; any extra or unexpected tick falls straight through to
        // the throw.
        var movedToTop = byId.Length < groups.Count && byId.All(expected.Contains)
            && await MovePickerAsync(boxes, reset: true, ct);
        if (movedToTop)
        {
            var found = new HashSet<string>();
            // Up to 80 screens: a screen with a duplicate or unexpected id stops the scan. When
            // scrolling stops making progress, success requires the accumulated ids to equal the
            // batch exactly.
            for (var pass = 0; pass < 80; pass++)
            {
                ct.ThrowIfCancellationRequested();
                var current = await checkedIds();
                if (current.Distinct().Count() != current.Length || current.Any(n => !expected.Contains(n))) break;
                found.UnionWith(current);
                if (!await MovePickerAsync(boxes, reset: false, ct))
                {
                    if (found.SetEquals(expected)) return;
                    break;
                }
            }
        }
        throw new NeedsUserException("Facebook 目前勾選的社團與這批排程不同，未送出。");
    }

    /// <summary>以試按確認這一批的發佈按鈕可以按下，不實際送出。</summary>
    internal static async Task<ILocator> ReadyButtonAsync(ILocator dialog)
    {
        var submit = await UniqueVisibleAsync(
            dialog.GetByRole(AriaRole.Button,
            new() { NameRegex = Publish }), "這一批的發佈按鈕");
        // A Playwright trial click runs the actionability checks without clicking and throws if
        // the button is not ready within 5 seconds.
        await FacebookClick.ClickFacebookAsync(submit, new() { Trial = true, Timeout = 5_000 });
        return submit;
    }

    /// <summary>逐屏讀取選單並勾選候選社團。無法證明清單已讀完或仍在載入時，不回傳任何社團。</summary>
    internal static async Task<string[]> ChooseAsync(ILocator dialog, IReadOnlyList<MyGroup> candidates,
        IReadOnlyList<MyGroup> known, int limit, CancellationToken ct,
        Func<MyGroup, int, bool>? withinQuota = null,
        Action<PickerSummary>? observed = null,
        Func<MyGroup, int>? priority = null,
        bool stopAtRoundTarget = false
        )
    {
        // Facebook's batch limit caps this at 20; zero or negative limits are rejected as well.
        if (limit is < 1 or > 20) throw new ArgumentOutOfRangeException(nameof(limit));
        var candidateCount = candidates.Select(group => group.Id).Distinct().Count();
        // The limit is capped by the distinct candidate count: 3 distinct candidates with limit 20
        // gives limit 3, and no candidates returns early without touching the dialog.
        limit = Math.Min(limit, candidateCount);
        if (limit == 0) return [];
        var boxes = dialog.GetByRole(AriaRole.Checkbox);
        await boxes.First.WaitForAsync(new() { Timeout = 6_000 });
        // Pre-ticked rows would be submitted alongside the batch, so any ticked box aborts before
        // this method ticks anything.
        if (await dialog.GetByRole(AriaRole.Checkbox, new() { Checked = true }).CountAsync() != 0)
            throw new NeedsUserException("Facebook 已預先勾選社團，這一批未送出。");

        var uniqueNames = UnambiguousGroupNames(known);
        var byId = candidates.DistinctBy(g => g.Id).ToDictionary(g => g.Id);
        var knownIds = known.Select(g => g.Id).ToHashSet();
        // Holds one fingerprint per distinct row ever rendered ("id:" plus link id, or "name:"
        // plus name); its size is reported as Offered and its hash keys load-more presses.
        var seen = new HashSet<string>();
        var observedGroups = new HashSet<string>();
        // Covers candidates that are ticked, excluded by quota, or confirmed but disabled;
        // candidates in it are never tried again.
        var matched = new HashSet<string>();
        var excludedByQuota = new HashSet<string>();
        var selected = new List<MyGroup>();
        var stop = "選單已到底";
        var complete = false;
        var reachedPickerEnd = false;
        var loadMoreKeys = new HashSet<string>();
        // The result is ignored: without a scroll pane, the scan starts from whatever is rendered.
        await MovePickerAsync(boxes, reset: true, ct);
        for (var scroll = 0; ; scroll++)
        {
            ct.ThrowIfCancellationRequested();
            var rows = await ReadPickerRowsAsync(boxes);
            // 每一列以連結ID或名稱記下，作為這份清單的指紋。
            seen.UnionWith(rows.Select(row => row.LinkedId is null ? "name:" + row.Name : "id:" + row.LinkedId));
            // Keeps rows that resolve to a known group id; an id appearing on two rows of the same
            // screen is dropped for that screen.
            var visible = rows.Select((row, index) => (index, id: row.Resolve(uniqueNames) ?? ""))
                .Where(item => knownIds.Contains(item.id)).GroupBy(item => item.id)
                .Where(group => group.Count() == 1).Select(group => group.First())
                .ToArray();
            observedGroups.UnionWith(visible.Select(item => item.id));
            // Lower priority values are tried first; with no priority delegate every row scores 0,
            // and the stable OrderBy keeps screen order.
            foreach (var visibleRow in visible
                .Where(item => byId.ContainsKey(item.id) && !matched.Contains(item.id))
                .OrderBy(item => priority?.Invoke(byId[item.id]) ?? 0))
            {
                ct.ThrowIfCancellationRequested();
                var group = byId[visibleRow.id];
                // 超出配額的社團只記錄、不勾選；掃描照常繼續。
                if (withinQuota?.Invoke(group, selected.Count + 1) == false)
                {
                    matched.Add(group.Id);
                    excludedByQuota.Add(group.Id);
                    continue;
                }
                var row = boxes.Nth(visibleRow.index);
                // The row is re-read at its index just before ticking; a mismatch skips it without
                // marking it matched, so it can be retried on a later screen.
                var linked = await ReadPickerRowsAsync(row);
                if (linked.Length != 1 || linked[0].Resolve(uniqueNames) != group.Id) continue;
                matched.Add(group.Id);
                // A disabled row counts as handled but is not ticked or counted toward the limit.
                if (!await row.IsEnabledAsync()) continue;
                await FacebookClick.CheckFacebookAsync(row, new() { Timeout = 3_500 }, ct);
                selected.Add(group);
                if (selected.Count == limit) break;
            }
            if (selected.Count == limit)
            {
                stop = selected.Count == 20 ? "已勾滿 20 個" : "已勾選全部剩餘候選";
                complete = true;
                break;
            }
            if (matched.Count == candidateCount)
            {
                stop = "已處理所有候選";
                complete = true;
                break;
            }
            // Scrolls 0 to 79 give 80 screens; hitting the cap leaves complete false, so nothing
            // is returned.
            if (scroll >= 79) { stop = "達到選單讀取上限"; break; }
            if (await MovePickerAsync(boxes, reset: false, ct)) continue;
            // 捲不動時，同一份清單的「顯示更多」只按一次；之後就視為已到底。
            var next = MoreGroupsButton(dialog);
            // The button is pressed at most once per set of rows seen: if a press adds no new
            // rows, the hash repeats and the next failed scroll ends the scan.
            if (await next.CountAsync() == 1 && await next.IsVisibleAsync() && await next.IsEnabledAsync()
                && loadMoreKeys.Add(DataJson.Hash(seen.Order(StringComparer.Ordinal).ToArray())))
            {
                await FacebookClick.ClickFacebookAsync(next, new() { Timeout = 3_500 }, ct);
                continue;
            }
            reachedPickerEnd = true;
            complete = true;
            break;
        }
        // 選單仍在載入或還有更多項目時，不能證明已讀完。
        if (complete && selected.Count < 20
            && await MoreRowsPendingAsync(dialog, !stopAtRoundTarget || selected.Count != limit))
        {
            complete = false;
            stop = "選單尚在載入或有更多項目，未送出";
        }
        var allMatched = matched.Count == candidateCount;
        var ready = selected.Count > 0 && complete
            && (selected.Count == limit || allMatched || reachedPickerEnd);
        if (ready && selected.Count < 20)
            stop = reachedPickerEnd
                ? $"清單已到底，列出的 {seen.Count} 個社團中有 {selected.Count} 個符合本批條件，已全部選取"
                : selected.Count == limit && limit < candidateCount
                    ? $"本批剩餘分享額度為 {limit} 個，已全部選取"
                    : $"本物件剩餘符合條件的 {selected.Count} 個社團已全部選取";
        // A mismatch throws from here, so the observed callback below is not invoked and no ids
        // are returned.
        if (ready) await VerifySelectionAsync(dialog, selected, ct, known);
        // Offered is the number of distinct row fingerprints seen, not the number of candidates.
        if (observed != null) observed(new PickerSummary(seen.Count, matched.Count, excludedByQuota.Count,
            selected.Count, stop)
        {
            VisibleGroupIds = observedGroups.Order(StringComparer.Ordinal).ToArray(),
            NamesHash = DataJson.Hash(seen.Order(StringComparer.Ordinal).ToArray()),
            ReadyToSubmit = ready,
            ReachedEnd = reachedPickerEnd && complete,
            SearchVisible = await dialog.Locator("input[type=search]:visible,[role=searchbox]:visible,input[placeholder*='搜尋']:visible,input[placeholder*='Search']:visible").CountAsync() > 0,
        });
        // Returns ids in tick order, or an empty array when readiness was not proven.
        return ready ? selected.Select(g => g.Id).ToArray() : [];
    }

    /// <summary>這帳號在賣家頁讀到的已上架社團。</summary>
    internal sealed record SellerPlaces(Destination[] Rows, bool Complete, (int Visible, int Total)? GroupCount = null);

    /// <summary>
    /// Value equality on all four fields drives the Distinct in ReadPlacesAsync.
    /// </summary>
    internal sealed record Destination(string GroupRef, string PostId, string Name, bool Pending);

    internal record PickerSummary(int Offered, int Matched, int ExcludedByQuota, int Checked, string Stop)
    {
        internal string[] VisibleGroupIds { get; init; } = [];
        /// <summary>
        /// Same ordinal-sorted fingerprint hash used for load-more keys, so equal hashes mean the
        /// same set of rows was seen.
        /// </summary>
        internal string NamesHash { get; init; } = "";
        /// <summary>
        /// True only when the list end was reached and the later loading check did not clear
        /// complete.
        /// </summary>
        internal bool ReachedEnd { get; init; }
        internal bool SearchVisible { get; init; }
        internal bool ReadyToSubmit { get; init; }
    }
}
