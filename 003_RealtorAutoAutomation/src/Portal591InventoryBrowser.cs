/*
 * Reads every listing row an agent has on the portal and returns them as one inventory snapshot.
 * CaptureAsync reads the member summary, then walks the open, closed and deal lists page by page
 * with ReadPageAsync. It then reads the member summary again and hands both summaries and all
 * pages to Portal591InventoryReader.Complete. ReadPageAsync runs the Capture script in the browser
 * and retries until the page number, URL and row ids show a freshly loaded page.
 * ReadForCreationAsync adds a second full pass when the closed count disagrees and requires both
 * passes to match.
 */
using System.Text.Json;
using Microsoft.Playwright;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

public static class Portal591InventoryBrowser
{
    /// <summary>
    /// Browser-side script returning a plain object that describes the current list page; most
    /// collections skip elements with no client rects, so hidden rows and controls are ignored.
    /// hasNext is null when there is no pagination bar and true only when the next button's
    /// aria-disabled is exactly 'false'.
    /// </summary>
    private const string Capture = """
() => {
  const visible = e => e.getClientRects().length > 0;
  const pager = document.querySelector('.ant-pagination');
  return {
    url: location.href,
    signedInNames: Array.from(document.querySelectorAll('a[href*="module=userCenter"]')).filter(a => visible(a) && a.innerText.trim() && new URL(a.href).search === '?module=userCenter').map(a => a.innerText.trim()),
    filters: Array.from(document.querySelectorAll('.ant-select-selector')).filter(visible).map(e => e.innerText.trim()),
    searchValues: Array.from(document.querySelectorAll('input')).filter(e => visible(e) && !e.disabled && !e.closest('.ant-pagination') && !['hidden','password','file','checkbox','radio'].includes(e.type) && e.getAttribute('role') !== 'combobox').map(e => e.value),
    activeReason: document.querySelector('.tabs-ctn .active')?.innerText.trim() || null,
    headers: Array.from(document.querySelectorAll('table thead th')).map(e => e.innerText.trim()),
    rows: Array.from(document.querySelectorAll('table tbody tr.ant-table-row')).filter(visible).map(e => ({
      key: e.getAttribute('data-row-key'), cells: Array.from(e.querySelectorAll('td')).map(c => c.innerText.trim()),
      links: Array.from(e.querySelectorAll('a[href]')).map(a => ({text:a.innerText.trim(), href:a.getAttribute('href')}))
    })),
    noData: Array.from(document.querySelectorAll('table tbody tr')).some(e => visible(e) && e.innerText.trim() === '無此資料'),
    loading: Array.from(document.querySelectorAll('.ant-spin-spinning,.ant-spin-blur')).some(visible),
    totalText: document.querySelector('.ant-pagination-total-text')?.innerText.trim() || null,
    currentPage: document.querySelector('.ant-pagination-item-active')?.getAttribute('title') || null,
    hasNext: pager ? document.querySelector('.ant-pagination-next')?.getAttribute('aria-disabled') === 'false' : null,
    paginationPresent: !!pager
  };
}
""";

    /// <summary>
    /// Plain read: extra closed rows are not allowed, and the member summary is dropped.
    /// </summary>
    public static async Task<Portal591InventorySnapshot> ReadAsync(IPage page, string expectedBrokerId, Action<string>? progress, CancellationToken ct) =>
        (await CaptureAsync(page, expectedBrokerId, progress, false, ct)).Inventory;

    internal static async Task<Portal591InventorySnapshot> ReadForCreationAsync(IPage page,
        string expectedBrokerId, Action<string>? progress, CancellationToken ct)
    {
        var first = await CaptureAsync(page, expectedBrokerId, progress, true, ct);
        // The first pass is accepted when the parsed closed items equal the member summary's
        // closed count; for example, 4 closed rows against a count of 5 forces a second pass.
        if (first.Inventory.Items.Count(item => item.State == Portal591InventoryState.Closed) ==
            first.Member.ClosedCount)
            return first.Inventory;
        progress?.Invoke("591 首頁與關閉清單的筆數不同，正在重新讀取全部清單核對…");
        var second = await CaptureAsync(page, expectedBrokerId, progress, true, ct);
        // The second pass is returned only if it matches the first; otherwise the verifier throws.
        VerifyRepeatedCreationInventory(first.Member, first.Inventory, second.Member, second.Inventory);
        return second.Inventory;
    }

    internal static void VerifyRepeatedCreationInventory(Portal591MemberSnapshot firstMember,
        Portal591InventorySnapshot first, Portal591MemberSnapshot secondMember,
        Portal591InventorySnapshot second)
    {
        // Items are sorted by Id with ordinal comparison before SequenceEqual, so the same
        // listings in a different page order still match, while any added, missing or changed item
        // fails.
        if (firstMember != secondMember || first.BrokerId != second.BrokerId ||
            first.Points != second.Points || !first.Items.OrderBy(item => item.Id,
                StringComparer.Ordinal).SequenceEqual(second.Items.OrderBy(item => item.Id,
                StringComparer.Ordinal)))
            throw new NeedsUserException("591 兩次查重讀到不同內容。請重新查看刊登清單，這次尚未上拋。");
    }

    private static async Task<(Portal591MemberSnapshot Member, Portal591InventorySnapshot Inventory)> CaptureAsync(IPage page,
        string expectedBrokerId, Action<string>? progress, bool allowAdditionalClosedRows, CancellationToken ct)
    {
        // Reading must start on the member home page, because the first member summary is taken
        // there before navigating away.
        Portal591MemberReader.RequireMemberHome(page.Url);
        var before = await Portal591MemberReader.ReadAsync(page, expectedBrokerId, ct);
        var pages = new List<Portal591InventoryPage>();
        // Ids from every list read so far, shared across all three lists, so ReadPageAsync can
        // reject a page that still shows earlier rows.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // One 20-minute budget covers all three lists, while the 10000-page cap restarts with each
        // list.
        var deadline = DateTimeOffset.UtcNow.AddMinutes(20);
        foreach (var (path, label) in new[] { ("open", "刊登中"), ("close", "關閉中"), ("deal", "已成交") })
        {
            ct.ThrowIfCancellationRequested();
            await page.GotoAsync($"https://user.591.com.tw/ware/{path}", new() { WaitUntil = WaitUntilState.DOMContentLoaded });
            for (var number = 1; ; number++)
            {
                ct.ThrowIfCancellationRequested();
                if (DateTimeOffset.UtcNow >= deadline || number > 10000)
                    throw new NeedsUserException("591 清單讀取時間過長，已停止；沒有更動網站物件。");
                progress?.Invoke($"正在讀取 591 {label}第 {number} 頁，尚未更動網站物件…");
                var currentPage = await ReadPageAsync(page, path, number, seen, ct);
                pages.Add(currentPage);
                foreach (var item in Portal591InventoryReader.ParsePage(currentPage))
                    seen.Add(item.Id);
                // Stops on false and on null, so a list with no pagination bar is read as a single
                // page.
                if (currentPage.HasNext != true) break;
                // Advances by clicking the numbered item for the next page, and goes on only if
                // exactly one visible match exists.
                var next = page.Locator($"li.ant-pagination-item[title='{number + 1}']");
                if (await next.CountAsync() != 1 || !await next.IsVisibleAsync())
                    throw new NeedsUserException("591 下一頁按鈕無法唯一確認，已停止讀取。");
                await FacebookClick.ClickSpacedAsync(next, ct: ct);
            }
        }
        ct.ThrowIfCancellationRequested();
        // The summary is read again so Complete can compare it with the one taken before the
        // lists.
        var after = await Portal591MemberReader.ReadAsync(page, expectedBrokerId, ct);
        return (after, Portal591InventoryReader.Complete(before, after, pages,
            allowAdditionalClosedRows));
    }

    private static async Task<Portal591InventoryPage> ReadPageAsync(IPage page, string path, int number,
        IReadOnlySet<string> seen, CancellationToken ct)
    {
        // Each page gets 20 seconds to settle, with retries every 300 ms.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(20);
        while (DateTimeOffset.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            var uri = Uri.TryCreate(page.Url, UriKind.Absolute, out var parsed) ? parsed : null;
            // Leaving the expected host, path or default port ends the read at once, with no
            // retry.
            if (uri?.Scheme != "https" || uri.Host != "user.591.com.tw" || !uri.IsDefaultPort ||
                uri.UserInfo.Length != 0 || uri.AbsolutePath != $"/ware/{path}")
                throw new NeedsUserException("591 已離開預期清單，可能需要重新登入；請在本機確認後再讀取。");
            Portal591InventoryPage captured;
            try
            {
                // The script result is serialized in the browser and deserialized here, so a
                // changed field shape surfaces as a JsonException.
                var raw = await page.EvaluateAsync<string>($"() => JSON.stringify(({Capture})())");
                captured = DataJson.Deserialize<Portal591InventoryPage>(raw);
            }
            catch (JsonException)
            {
                throw new NeedsUserException("591 清單欄位格式已改變，已停止讀取；沒有更動物件，請更新程式後重試。");
            }
            try
            {
                var items = Portal591InventoryReader.ParsePage(captured);
                // A missing active page item counts as page 1, matching a list without a pager.
                var expectedPage = captured.CurrentPage is null ? 1 :
                    int.Parse(captured.CurrentPage, System.Globalization.CultureInfo.InvariantCulture);
                // Rejects a stale page: after clicking page 2, a table still showing page 1
                // reports active page 1 and row ids already in seen, so the loop waits and reads
                // again. A URL change between capture and now also forces a retry.
                if (expectedPage != number || captured.Url != page.Url || items.Any(item => seen.Contains(item.Id)))
                    throw new InvalidDataException();
                return captured;
            }
            catch (InvalidDataException)
            {
                // InvalidDataException, from the check above or from ParsePage, means the page is
                // not ready yet; other exceptions propagate.
                await Task.Delay(300, ct);
            }
        }
        throw new NeedsUserException("591 這一頁尚未完整載入、篩選尚未清空或頁面格式已改變，已停止；請在本機確認後重新讀取。");
    }
}

public sealed record Portal591InventoryLink(string Text, string Href);

/// <summary>
/// One visible table row; Key comes from the row's data-row-key attribute and may be null.
/// </summary>
public sealed record Portal591InventoryRow(string? Key, string[] Cells, Portal591InventoryLink[] Links);

/// <summary>
/// Mirrors the object the Capture script returns; HasNext is nullable so a missing pager stays
/// distinct from a disabled next button.
/// </summary>
public sealed record Portal591InventoryPage(string Url, string[] SignedInNames, string[] Filters,
    string[] SearchValues, string? ActiveReason, string[] Headers, Portal591InventoryRow[] Rows,
    bool NoData, bool Loading, string? TotalText, string? CurrentPage, bool? HasNext, bool PaginationPresent);
