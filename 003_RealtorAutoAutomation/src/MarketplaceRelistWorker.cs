/*
 * Drives the Facebook Marketplace seller dashboard through Playwright to relist pending cards one
 * at a time. RunAsync keeps reopening the pending batch through OpenBatchAsync and asks
 * FindNextAsync for a card it has not tried yet. It re-reads that card just before clicking, then
 * waits in WaitForReadbackAsync until the card shows as relisted or leaves the list.
 * ReadAvailableAsync identifies each card either by a listing ID from an item link or, on the
 * renewal route, by the title, amount and photo path of the card. The set of tried IDs lasts for
 * the whole run, and verifyAccount then beforeWrite run before every relist, confirmation and Done
 * click.
 */
using System.Diagnostics;
using Microsoft.Playwright;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

// Relists Pending listings in batches without deleting either the seller's renewal queue or the account's published inventory.
public sealed class MarketplaceRelistWorker
{
    /// <summary>
    /// Supplies the work page, the account ID and the store used by the skip predicate; the guard
    /// is built over this same session.
    /// </summary>
    private readonly BrowserSession session;

    /// <summary>
    /// Each batch opening navigates here first and then clicks into the pending category, so it
    /// never depends on the renewal route surviving a refresh.
    /// </summary>
    private const string Selling = "https://www.facebook.com/marketplace/you/selling";

    /// <summary>
    /// Renewal route, compared after trimming a trailing slash; while on it, cards are identified
    /// by their dialog fields instead of by item links.
    /// </summary>
    private const string PendingPath = "/marketplace/selling/renew_listings";

    /// <summary>
    /// Labels for the pending category, its named region or dialog, and the zero-count test on the
    /// category text.
    /// </summary>
    private static readonly string[] Pending = ["待重新刊登", "Listings to renew", "Listings to relist"];

    /// <summary>
    /// Accessible names of a card's relist action, looked up in the batch and in the confirmation
    /// dialog.
    /// </summary>
    private static readonly string[] Relist = ["再次上架", "Renew listing", "Relist", "Relist item"];

    /// <summary>
    /// The renewal modal matches either by its own accessible name or by a heading inside it with
    /// one of these names.
    /// </summary>
    private static readonly string[] RelistDialog = ["重新刊登商品", "Relist items", "Renew listings"];

    private readonly HardStopGuard guard;

    public MarketplaceRelistWorker(BrowserSession session)
    {
        this.session = session;
        // VerifyAsync of this guard becomes the verifyAccount callback that ExecuteAsync hands to
        // RunAsync.
        guard = new HardStopGuard(this.session);
    }

    /// <summary>
    /// The skip predicate builds a PropertyCleanup over the session store on each call and asks
    /// whether the current account blocks that card ID; a blocked card counts as attempted but is
    /// never clicked.
    /// </summary>
    public Task ExecuteAsync(
        Func<CancellationToken, Task> beforeWrite,
        CancellationToken ct,
        // Fires only after the read-after-write check confirms that a card really left the batch.
        Action? onVerified = null)
        => RunAsync(
            session.WorkPage,
            guard.VerifyAsync,
            beforeWrite,
            ct,
            onVerified,
            id => new PropertyCleanup(session.Store).BlocksRelist(session.Account.Id, id));

    // The public action verifies the authenticated account before navigation and every real seller write.
    internal static async Task RunAsync(
        IPage page,
        Func<CancellationToken, Task> verifyAccount,
        Func<CancellationToken, Task> beforeWrite,
        CancellationToken ct,
        Action? onVerified = null,
        Func<string, bool>? skip = null)
    {
        // Ordinal set of card IDs already tried. It is kept across reopenings, so a card that was
        // skipped, relisted or found missing is not chosen again within one run.
        var attempted = new HashSet<string>(StringComparer.Ordinal);

        // Each pass reopens the batch from the dashboard; the run ends when the category reads
        // zero or a pass finds nothing new to try.
        while (true)
        {
            var batch = await OpenBatchAsync(page, verifyAccount, ct, skipEmpty: true);
            if (batch is null)
            {
                return;
            }

            var countAtOpen = attempted.Count;
            while (true)
            {
                var next = await FindNextAsync(page, batch, attempted, ct);
                if (next is null)
                {
                    // If this opening attempted nothing and no card remains, reopening would only
                    // repeat the same empty search, so the run ends.
                    if (!IsPendingPage(page) || attempted.Count == countAtOpen)
                    {
                        return;
                    }

                    // A stalled load is not proof the queue is exhausted or a reflow moved a visible button into view.
                    if (await IsLoadingAsync(batch))
                    {
                        continue;
                    }

                    // A card may have rendered after the search gave up; any enabled card not yet
                    // tried sends control back to FindNextAsync.
                    if ((await ReadAvailableAsync(page, batch, ct)).Any(item => !attempted.Contains(item.Id)))
                    {
                        continue;
                    }

                    // The modal confirmation button is named "完成"/"Done"; requiring it avoids writing when the
                    // relist section failed to render.
                    var done = batch
                        .GetByRole(AriaRole.Button, new() { NameRegex = FacebookUi.Names("完成", "Done") })
                        .Filter(new() { Visible = true });
                    if (await done.CountAsync() != 1 || !await done.IsEnabledAsync())
                    {
                        // Breaking the inner loop reopens the batch from the dashboard instead of
                        // submitting an unclear modal.
                        break;
                    }

                    // Submit only once no relist action remains in the batch.
                    if (await RelistButtons(batch).CountAsync() != 0)
                    {
                        break;
                    }

                    // Click the real “完成” button only after Facebook reports no relisting work remains.
                    await verifyAccount(ct);
                    await beforeWrite(ct);
                    // Checked again after the callbacks return, because the page may have moved
                    // while they ran; a changed route or a closed batch stops the run without
                    // clicking.
                    if (!IsPendingPage(page) || !await batch.IsVisibleAsync())
                    {
                        return;
                    }

                    // Cards that appeared meanwhile send control back to the search, so Done is
                    // never pressed with relist work still visible.
                    if (await IsLoadingAsync(batch) || await RelistButtons(batch).CountAsync() > 0)
                    {
                        continue;
                    }

                    await done.ClickFacebookAsync();
                    // The next pass reopens the batch and sees what the site still lists after
                    // submission.
                    break;
                }

                // These checks repeat right before the relist click because FindNextAsync may have
                // spent up to 45 seconds loading or scrolling.
                await verifyAccount(ct);
                await beforeWrite(ct);
                RequireSellerPage(page);

                // The card is looked up again by ID so the click uses a fresh button.
                // ReadAvailableAsync already drops duplicate IDs, so at most one can match. A card
                // that vanished is not added to attempted, and the search resumes.
                var current = (await ReadAvailableAsync(page, batch, ct))
                        .SingleOrDefault(item => item.Id == next.Id);
                if (current is null)
                {
                    continue;
                }

                // Added before the skip test, so protected cards are never offered again either.
                attempted.Add(current.Id);
                // Cleanup protects inventory that must never be relisted; skip it without clicking.
                if (skip?.Invoke(current.Id) == true)
                {
                    continue;
                }

                await current.Button.ClickFacebookAsync();
                // Confirm Facebook finished the whole batch before claiming any item succeeded.
                await WaitForReadbackAsync(page, batch, current, verifyAccount, beforeWrite, ct);
                // If WaitForReadbackAsync times out it throws, so onVerified is never invoked for
                // an unconfirmed card.
                onVerified?.Invoke();
            }
        }
    }

    /// <summary>
    /// Polls every 300 ms and returns the first enabled card whose ID is not in attempted. While
    /// none is visible, it clicks the single load-more control at most once per call, or otherwise
    /// scrolls the list; each click or scroll that moves the list restarts the idle timer.
    /// </summary>
    private static async Task<RelistCandidate?> FindNextAsync(
        IPage page,
        ILocator batch,
        ISet<string> attempted,
        CancellationToken ct)
    {
        var more = batch
            .GetByRole(AriaRole.Button, new() { NameRegex = FacebookUi.Names("載入更多商品", "顯示更多商品", "Load more listings") })
            .Filter(new() { Visible = true });
        var idle = Stopwatch.StartNew();
        var requestedMore = false;

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            RequireSellerPage(page);
            await HardStopGuard.CheckPageAsync(page);

            var next = (await ReadAvailableAsync(page, batch, ct))
                .FirstOrDefault(item => !attempted.Contains(item.Id));
            if (next is not null)
            {
                return next;
            }

            var controls = await more.CountAsync();
            // Several visible load controls cannot be told apart, so the user is asked to step in.
            if (controls > 1)
            {
                throw new NeedsUserException("無法辨識唯一的載入更多按鈕。");
            }

            // requestedMore limits each call to one load click and also stops scrolling afterward,
            // leaving the list to settle.
            if (!requestedMore && controls == 1 && await more.IsEnabledAsync())
            {
                await more.ClickFacebookAsync();
                requestedMore = true;
                idle.Restart();
            }
            // Scrolling also advances this infinite list, so every observed change resets the stability timer.
            else if (!requestedMore && controls == 0 && await ScrollPendingAsync(batch, ct))
            {
                idle.Restart();
            }

            // Example: with no load control and a list that no longer scrolls, the timer never
            // restarts, so after 12 seconds without a busy signal the search returns null. After a
            // load click, or with a disabled control, it keeps waiting and throws at 45 seconds if
            // no untried card appeared.
            if (idle.Elapsed >= TimeSpan.FromSeconds(12))
            {
                // Stability alone is not completion when a future bounded load could still expose another card.
                if (!requestedMore && controls == 0 && !await IsLoadingAsync(batch))
                {
                    return null;
                }

                if (idle.Elapsed >= TimeSpan.FromSeconds(45))
                {
                    throw new NeedsUserException("下一批待重新刊登商品尚未完成載入。");
                }
            }

            await Task.Delay(300, ct);
        }
    }

    // A browser-level busy/progress signal lets an unusually slow page retain its original load budget.
    private static Task<bool> IsLoadingAsync(ILocator batch)
        => batch.EvaluateAsync<bool>(
            """
            node => node.getAttribute('aria-busy') === 'true' ||
                Array.from(node.querySelectorAll('[aria-busy="true"],[role="progressbar"]'))
                    .some(item => item.getClientRects().length > 0)
            """);

    /// <summary>
    /// Opens without the zero-count shortcut; OpenBatchAsync returns null only when skipEmpty is
    /// set, so callers get a locator or an exception.
    /// </summary>
    internal static async Task<ILocator> OpenPendingAsync(IPage page, Func<CancellationToken, Task> verifyAccount, CancellationToken ct)
        => await OpenBatchAsync(page, verifyAccount, ct, skipEmpty: false)
           ?? throw new NeedsUserException("無法開啟待重新刊登清單。");

    // Re-enters through the current seller dashboard every time, as Facebook refresh can clear this client route.
    private static async Task<ILocator?> OpenBatchAsync(IPage page, Func<CancellationToken, Task> verifyAccount, CancellationToken ct, bool skipEmpty)
    {
        // Navigation waits only for DOMContentLoaded; the visibility wait below covers the
        // client-rendered dashboard.
        await page.GotoAsync(Selling, new() { WaitUntil = WaitUntilState.DOMContentLoaded });
        await verifyAccount(ct);
        RequireSellerPage(page);
        // Wait until either the Pending category or the Seller-dashboard shortcut is visible.
        var category = ClickableText(page, Pending);
        var dashboard = ClickableText(page, ["賣家主控板", "Seller dashboard"]);
        await category.Or(dashboard).First.WaitForAsync(new()
        {
            State = WaitForSelectorState.Visible
        });

        // If first paint resolved only the dashboard shortcut, open the dashboard rather than fail.
        if (await category.CountAsync() == 0)
        {
            // Opening the dashboard changes the page, so the account and the seller path are
            // checked again before the category is read.
            await (await FacebookUi.UniqueVisibleAsync(dashboard, "賣家主控板")).ClickFacebookAsync();
            await verifyAccount(ct);
            RequireSellerPage(page);
        }

        var selector = await FacebookUi.UniqueVisibleAsync(category, "待重新刊登");
        var seller = page.GetByRole(AriaRole.Main).Filter(new() { Visible = true });
        // The fallbacks below search inside this main landmark, so it must be unique.
        if (await seller.CountAsync() != 1)
        {
            throw new NeedsUserException("無法唯一確認賣家主控板的物件區。");
        }

        // Kept for the last fallback, which accepts the main area only if the category click left
        // the URL unchanged.
        var startUrl = page.Url;
        var label = (await selector.InnerTextAsync()).Trim();
        // Example: "Listings to renew 0" starts with a label followed by "0", and "0 Listings to
        // renew" ends with one, so both read as empty, while "Listings to renew 10" leaves "10"
        // and does not.
        var zeroPending = Pending.Any(name => label.StartsWith(name, StringComparison.OrdinalIgnoreCase) && label[name.Length..].Trim() == "0"
            || label.EndsWith(name, StringComparison.OrdinalIgnoreCase) && label[..^name.Length].Trim() == "0");
        if (skipEmpty && zeroPending)
        {
            return null;
        }

        // The count, synthetic click, and each readiness check are isolated from the 12-second search budget.
        await selector.ClickFacebookAsync();

        // The 12-second deadline starts after the category click, so only the readiness checks
        // count against it.
        var until = DateTimeOffset.UtcNow.AddSeconds(12);
        do
        {
            ct.ThrowIfCancellationRequested();
            RequireSellerPage(page);
            await HardStopGuard.CheckPageAsync(page);

            if (IsPendingPage(page))
            {
                var modals = page
                    .GetByRole(AriaRole.Dialog, new() { NameRegex = FacebookUi.Names(RelistDialog) })
                    .Or(page
                        .GetByRole(AriaRole.Dialog)
                        .Filter(new() { Has = page.GetByRole(AriaRole.Heading, new() { NameRegex = FacebookUi.Names(RelistDialog) }) }));
                var list = modals.Filter(new() { Visible = true });
                // Accepted when exactly one visible renewal modal shows a relist button, or when
                // the category already read zero, in which case an empty modal is expected.
                if (await list.CountAsync() == 1 && (zeroPending || await RelistButtons(list).CountAsync() > 0))
                {
                    return list;
                }
            }

            // Fallback to a named empty list or the unchanged category only if this Facebook version never opens a modal.
            var emptyList = seller
                .GetByRole(AriaRole.Region, new() { NameRegex = FacebookUi.Names(Pending) })
                .Or(page.GetByRole(AriaRole.Dialog, new() { NameRegex = FacebookUi.Names(Pending) }))
                .Filter(new() { Visible = true });
            if (await emptyList.CountAsync() == 1)
            {
                return emptyList;
            }

            // Last fallback: the URL is unchanged, the category reports itself selected, and the
            // whole main area becomes the batch.
            if (await seller.CountAsync() == 1 && page.Url == startUrl && await IsSelectedAsync(category))
            {
                return seller;
            }

            await Task.Delay(200, ct);
        }
        while (DateTimeOffset.UtcNow < until);

        throw new NeedsUserException("無法確認已切換到待重新刊登清單。");
    }

    /// <summary>
    /// Id is a listing ID parsed from an item link or, on the renewal route, the card's title,
    /// amount and photo path joined with U+001F; Title is the link text or the dialog title.
    /// </summary>
    internal sealed record RelistCandidate(string Id, string Title, ILocator Button);

    /// <summary>
    /// Builds one candidate per visible relist button whose card can be identified; disabled
    /// buttons are kept only when includeDisabled is set, which readback uses.
    /// </summary>
    internal static async Task<IReadOnlyList<RelistCandidate>> ReadAvailableAsync(
        IPage page,
        ILocator list,
        CancellationToken ct,
        bool includeDisabled = false)
    {
        var candidates = new List<RelistCandidate>();
        foreach (var button in await RelistButtons(list).AllAsync())
        {
            ct.ThrowIfCancellationRequested();
            // A disabled button is still required while proving that a specific card left the grid.
            if (!includeDisabled && !await button.IsEnabledAsync())
            {
                continue;
            }

            if (IsPendingPage(page))
            {
                // The dialog renders only one action per card. Its nearest single-action ancestor isolates that card's
                // title, amount, and photo path.
                var fields = await ReadDialogCardAsync(button);
                if (fields is { Length: 3 })
                {
                    // Cards that look identical in all three fields produce the same ID and are
                    // dropped together by the grouping below.
                    candidates.Add(new(string.Join('\u001F', fields), fields[0], button));
                }

                continue;
            }

            // Each active card exposes the item that the action republishes. Take the nearest ancestor
            // that holds it, then reject containers that hold more than one item instead of guessing.
            var container = button.Locator("xpath=ancestor::*[.//a[contains(@href,'/marketplace/item/')]][1]");

            // Relative hrefs are resolved against the current page URL; links that do not resolve
            // or parse to a listing ID are ignored.
            var links = await container.Locator("a[href*='/marketplace/item/']").AllAsync();
            var items = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var link in links)
            {
                var value = await link.GetAttributeAsync("href");
                if (!Uri.TryCreate(new Uri(page.Url), value, out var uri))
                {
                    continue;
                }

                string? parsed;
                try { parsed = FacebookUrls.ListingId(uri.AbsoluteUri); }
                catch (ArgumentException) { continue; }
                if (parsed is null)
                {
                    continue;
                }

                var title = (await link.InnerTextAsync()).Trim();
                // The first non-empty text wins: an image link with empty text followed by a text
                // link to the same item gives the text link's title.
                if (!items.TryGetValue(parsed, out var existing) || existing.Length == 0)
                {
                    items[parsed] = title;
                }
            }

            // A container linking to two different items is skipped instead of guessing which one
            // the button relists.
            if (items.Count == 1)
            {
                var (id, title) = items.Single();
                candidates.Add(new(id, title, button));
            }
        }

        // An ID shared by several buttons is ambiguous and therefore excluded.
        return candidates
            .GroupBy(item => item.Id, StringComparer.Ordinal)
            .Where(group => group.Count() == 1)
            .Select(group => group.Single())
            .ToArray();
    }

    /// <summary>
    /// Polls every 250 ms for up to 15 seconds after a relist click. It answers at most one
    /// confirmation dialog, then succeeds when the card's button shows a disabled relisted state or
    /// when the card stays absent from a settled list. Otherwise it throws NeedsUserException.
    /// </summary>
    private static async Task WaitForReadbackAsync(
        IPage page,
        ILocator list,
        RelistCandidate item,
        Func<CancellationToken, Task> verifyAccount,
        Func<CancellationToken, Task> beforeWrite,
        CancellationToken ct)
    {
        var until = DateTimeOffset.UtcNow.AddSeconds(15);
        var confirmed = false;
        var absent = new Stopwatch();
        do
        {
            ct.ThrowIfCancellationRequested();
            RequireSellerPage(page);
            await HardStopGuard.CheckPageAsync(page);

            var dialog = page
                .GetByRole(AriaRole.Dialog, new() { NameRegex = FacebookUi.Names("再次上架確認", "確認再次上架", "Confirm relisting", "Confirm renewal") })
                .Filter(new() { Visible = true });
            // The dialog is clicked only if it has a single relist action, contains the card's
            // non-empty title and mentions no deletion; a dialog that fails these checks is left
            // untouched.
            if (!confirmed && await dialog.CountAsync() == 1)
            {
                var action = RelistButtons(dialog);
                var text = await dialog.InnerTextAsync();
                if (await action.CountAsync() == 1 && item.Title.Length > 0 && text.Contains(item.Title, StringComparison.Ordinal)
                    && !text.Contains("刪除", StringComparison.Ordinal) && !text.Contains("delete", StringComparison.OrdinalIgnoreCase))
                {
                    await verifyAccount(ct);
                    await beforeWrite(ct);
                    // The dialog must still show the same text that was checked before the click.
                    if (await action.CountAsync() != 1 || !(await dialog.InnerTextAsync()).Equals(text, StringComparison.Ordinal))
                    {
                        throw new NeedsUserException("再次上架確認視窗已變更。");
                    }

                    await action.ClickFacebookAsync();
                    confirmed = true;
                    await Task.Delay(200, ct);
                    // After the confirmation click the pass restarts, so readback begins on the
                    // next poll.
                    continue;
                }
            }

            if (IsPendingPage(page))
            {
                // On the renewal route a relisted card keeps its place with a disabled button, so
                // its dialog fields are read again and compared with the card's ID.
                foreach (var completed in await list.GetByRole(AriaRole.Button, new() { NameRegex = FacebookUi.Names("已重新刊登", "已再次上架", "Renewed", "Relisted") }).AllAsync())
                {
                    var action = completed;
                    if (await action.IsDisabledAsync()
                        && await ReadDialogCardAsync(action) is { Length: 3 } fields
                        && string.Join('\u001F', fields) == item.Id)
                    {
                        return;
                    }
                }
            }

            // Absence counts only while the list is visible and not loading, and disabled rows are
            // included so a card still on screen is never reported as gone.
            if (await list.IsVisibleAsync() && !await IsLoadingAsync(list)
                && (await ReadAvailableAsync(page, list, ct, includeDisabled: true)).All(row => row.Id != item.Id))
            {
                absent.Start();
                // Start leaves a running stopwatch running, so consecutive absent polls add up; at
                // 250 ms intervals the card must be missing for about four polls in a row.
                if (absent.Elapsed >= TimeSpan.FromMilliseconds(650))
                {
                    return;
                }
            }
            else
            {
                // Any poll where the card reappears or the list is busy resets the absence time to
                // zero.
                absent.Reset();
            }

            await Task.Delay(250, ct);
        }
        while (DateTimeOffset.UtcNow < until);

        throw new NeedsUserException("再次上架後未能核對清單變更。");
    }

    /// <summary>
    /// Climbs from the matched text to its nearest link, button, tab or focusable ancestor, so
    /// counts and clicks target the interactive element.
    /// </summary>
    private static ILocator ClickableText(IPage page, string[] labels)
        => page.GetByText(FacebookUi.Names(labels))
            .Locator("xpath=ancestor-or-self::*[self::a or self::button or @role='button' or @role='tab' or @role='link' or @tabindex='0'][1]")
            .Filter(new() { Visible = true });

    /// <summary>
    /// Visible buttons only; hidden copies of a card's action are not counted.
    /// </summary>
    private static ILocator RelistButtons(ILocator container)
        => container
            .GetByRole(AriaRole.Button, new() { NameRegex = FacebookUi.Names(Relist) })
            .Filter(new() { Visible = true });

    // Climbs from the card's single action and reads that card's title, amount, and photo path.
    private static Task<string[]?> ReadDialogCardAsync(ILocator button)
        => button.EvaluateAsync<string[]?>(
            """
            element => {
                let fields = null;
                for (let row = element.parentElement; row && row.getAttribute('role') !== 'dialog'; row = row.parentElement) {
                    if (row.querySelectorAll('button, [role="button"]').length !== 1) break;
                    const lines = row.innerText.split(/\r?\n/).map(value => value.trim()).filter(Boolean);
                    const amount = lines.findIndex(value => /^(?:NT\$|\$|TWD\s+)\s*[\d,]+(?:\.\d+)?(?:\s*\/\s*月)?$/i.test(value));
                    if (amount <= 0 || !lines.slice(amount + 1).includes(element.innerText.trim())) continue;
                    const image = row.querySelector('img, svg image');
                    const source = image?.getAttribute('src') || image?.getAttribute('href') || image?.getAttribute('xlink:href');
                    fields = [lines.slice(0, amount).join(' '), lines[amount], source ? new URL(source, location.href).pathname : ''];
                    if (source) break;
                }
                return fields;
            }
            """);

    /// <summary>
    /// True only for a single matching category marked selected, pressed, or current page.
    /// </summary>
    private static async Task<bool> IsSelectedAsync(ILocator category)
        => await category.CountAsync() == 1
           && (await category.GetAttributeAsync("aria-selected") == "true"
               || await category.GetAttributeAsync("aria-pressed") == "true"
               || await category.GetAttributeAsync("aria-current") is "page" or "true");

    /// <summary>
    /// Uses the first descendant div that scrolls vertically and is taller than 100 px, otherwise
    /// the document. It advances by 80% of the height, at least 100 px; for example 600 px scrolls
    /// 480. It reports true only if the position actually moved by more than 1 px.
    /// </summary>
    private static Task<bool> ScrollPendingAsync(ILocator list, CancellationToken ct)
        => FacebookClick.SpacedResultAsync(() => list.EvaluateAsync<bool>(
            """
            element => {
                const scroll = [element, ...element.querySelectorAll('div')]
                    .find(node => /^(auto|scroll)$/.test(getComputedStyle(node).overflowY) && node.clientHeight > 100
                        && node.scrollHeight > node.clientHeight + 2) || document.scrollingElement;
                const position = scroll.scrollTop;
                scroll.scrollTop += Math.max(scroll.clientHeight * 0.8, 100);
                return scroll.scrollTop > position + 1;
            }
            """), ct);

    private static void RequireSellerPage(IPage page)
    {
        // Example: "/marketplace/you/selling/" trims to "/marketplace/you/selling" and passes; any
        // path outside the seller area raises NeedsUserException.
        var location = FacebookUrls.Parse(page.Url).AbsolutePath.TrimEnd('/');
        if (location != PendingPath && !location.StartsWith("/marketplace/you/", StringComparison.Ordinal))
        {
            throw new NeedsUserException("目前不是 Facebook 賣家頁面。");
        }
    }

    /// <summary>
    /// Exact match on the trimmed path, so only the renewal route counts as the pending page.
    /// </summary>
    private static bool IsPendingPage(IPage page)
        => FacebookUrls.Parse(page.Url).AbsolutePath.TrimEnd('/') == PendingPath;
}
