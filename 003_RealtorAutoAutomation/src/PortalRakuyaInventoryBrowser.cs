/*
 * Reads the signed-in member's listing inventory from the portal's three sell-item sections
 * without changing anything. ReadAsync walks each section page by page, opening page one by URL
 * and clicking pager numbers after that. ReadPageAsync polls each page until the rendered rows,
 * the URL and the network evidence agree. LoadEvidence listens to page responses for one page
 * load, checks the count and list API replies' queries and bodies, and yields the total and the
 * list's row ids. The whole walk runs twice between member snapshots, and the two results must
 * match before one is returned.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

public static class PortalRakuyaInventoryBrowser
{
    /// <summary>
    /// Runs in the page and returns one JSON string: only visible elements count, totalText and
    /// emptyText stay null unless exactly one visible marker exists, and JSON.stringify drops row
    /// fields whose element is missing.
    /// </summary>
    private const string Capture = """
() => {
  const visible=e=>e.checkVisibility({checkOpacity:true,checkVisibilityCSS:true});
  const main=document.querySelector('main');
  const counters=[...document.querySelectorAll('main .content__counter-object,main .object-counter')].filter(visible);
  const empty=[...document.querySelectorAll('main .el-empty__description')].filter(visible);
  return JSON.stringify({url:location.href,
    signedInNames:[...document.querySelectorAll('a[href="https://member.rakuya.com.tw/home"] p')].filter(visible).map(e=>e.innerText.trim()),
    searchValues:[...document.querySelectorAll('main input[placeholder="可輸入物件案名、地址進行搜尋"]')].filter(visible).map(e=>e.value),
    filters:[...document.querySelectorAll('main input[placeholder="篩選"],main input[placeholder="排序"]')].filter(visible).map(e=>e.value),
    loading:[...document.querySelectorAll('main .el-loading-mask')].some(visible),
    totalText:counters.length===1?counters[0].innerText.trim():null,
    emptyText:empty.length===1?empty[0].innerText.trim():null,
    currentPage:document.querySelector('.el-pager .number.active')?.innerText.trim()??null,
    pageNumbers:[...document.querySelectorAll('.el-pager .number')].filter(visible).map(e=>e.innerText.trim()),
    rows:[...document.querySelectorAll('main li.objectsList__item')].filter(visible).map(e=>({
      title:e.querySelector('.item-title')?.innerText.trim(),publicUrl:e.querySelector('.item-title')?.href,
      editUrl:e.querySelector('.item-edit')?.href,address:e.querySelector('.item-address')?.innerText.trim(),
      priceText:e.querySelector('.item-price-unit')?.innerText.trim(),attributes:e.querySelector('.item-attributes')?.innerText.trim(),
      seller:e.querySelector('.item-seller')?.innerText.trim(),dateText:e.querySelector('.item-date')?.innerText.trim()}))});
}
""";

    /// <summary>
    /// Returns the second pass's inventory once it matches the first, and throws NeedsUserException
    /// when pages, replies, navigation or the two passes disagree.
    /// </summary>
    public static async Task<PortalRakuyaInventorySnapshot> ReadAsync(IPage page, string expectedEmail,
        Action<string>? progress, CancellationToken ct)
    {
        // Member snapshot taken before any page is read; Complete receives it together with the
        // snapshot taken after the pass.
        var before = await PortalRakuyaMemberReader.ReadAsync(page, expectedEmail, ct);
        PortalRakuyaInventorySnapshot? first = null;
        for (var pass = 1; pass <= 2; pass++)
        {
            var captures = new List<PortalRakuyaInventoryPage>();
            // Ids from earlier pages of this pass; a page that repeats any of them is treated as
            // not yet replaced after a pager click.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var section in new[] { "up", "onsale", "down" })
            {
                var label = section switch { "up" => "公開上架", "onsale" => "可售庫存", _ => "停售關閉" };
                // Carries the previous page's count into the next page, so every later page must
                // report the same total.
                int? total = null;
                for (var number = 1; ; number++)
                {
                    // Subscribes before the navigation or click so the replies it triggers are
                    // captured; it is disposed at the end of each page iteration, which stops the
                    // listening.
                    using var evidence = new LoadEvidence(page, section);
                    if (number == 1)
                        await page.GotoAsync("https://member.rakuya.com.tw/sell-item/" + section,
                            new PageGotoOptions { WaitUntil = WaitUntilState.NetworkIdle });
                    else
                    {
                        // The anchored regex keeps 1 from also matching 10 or 11.
                        var next = page.Locator("main .el-pager .number")
                            .Filter(new LocatorFilterOptions
                            {
                                HasTextRegex = new Regex("^" + number.ToString(CultureInfo.InvariantCulture) + "$")
                            });
                        if (await next.CountAsync() != 1 || !await next.IsVisibleAsync())
                            throw new NeedsUserException("樂屋下一頁按鈕無法確認，清單尚未讀完；請更新程式後重試。");
                        ct.ThrowIfCancellationRequested();
                        await FacebookClick.ClickSpacedAsync(next, null, ct);
                    }
                    progress?.Invoke($"正在第 {pass} 次核對樂屋「{label}」第 {number} 頁；只讀取，不更動物件…");
                    var capture = await ReadPageAsync(page, section, number, seen, evidence, total, ct);
                    captures.Add(capture);
                    total = capture.LoadProof.Total;
                    foreach (var item in PortalRakuyaInventoryReader.ParsePage(capture)) seen.Add(item.Id);
                    // Stops when this page equals the last page the reader derives from the
                    // capture; otherwise the next number is clicked.
                    if (number == PortalRakuyaInventoryReader.LastPage(capture)) break;
                }
            }
            var after = await PortalRakuyaMemberReader.ReadAsync(page, expectedEmail, ct);
            var inventory = PortalRakuyaInventoryReader.Complete(before, after, captures);
            // The first pass only records its result, and its closing member snapshot becomes the
            // opening one for the second pass.
            if (first is null) { first = inventory; before = after; continue; }
            // Both passes are sorted ordinally by Id before comparing, so only the set of items
            // and the operator name matter, not their order.
            if (first.OperatorName != inventory.OperatorName || !first.Items.OrderBy(i => i.Id, StringComparer.Ordinal)
                    .SequenceEqual(inventory.Items.OrderBy(i => i.Id, StringComparer.Ordinal)))
                throw new NeedsUserException("樂屋兩次讀到的清單內容不同，可能有人同時修改，請重新讀取；不會繼續回填。");
            return inventory;
        }
        throw new InvalidOperationException("樂屋清單尚未核對完成。");
    }

    private static async Task<PortalRakuyaInventoryPage> ReadPageAsync(IPage page, string section, int number,
        IReadOnlySet<string> seen, LoadEvidence evidence, int? total, CancellationToken ct)
    {
        // Polls for up to 20 seconds, waiting 250 ms between tries while the page or its replies
        // are still incomplete.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(20);
        while (DateTimeOffset.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            // Checked on every poll: leaving the exact https host or this section's path, for
            // example after a redirect, aborts instead of reading another page.
            if (!Uri.TryCreate(page.Url, UriKind.Absolute, out var uri) || uri.Scheme != "https"
                || uri.Host != "member.rakuya.com.tw" || !uri.IsDefaultPort || uri.UserInfo.Length != 0
                || uri.AbsolutePath != "/sell-item/" + section)
                throw new NeedsUserException("樂屋已離開原清單，可能需要重新登入；請在本機核對。");
            PortalRakuyaInventoryPage current;
            try
            {
                current = DataJson.Deserialize<PortalRakuyaInventoryPage>(
                    await page.EvaluateAsync<string>(Capture));
            }
            catch (JsonException)
            {
                throw new NeedsUserException("樂屋清單格式已改變，請更新程式後重新讀取。");
            }
            try
            {
                // A null proof means that no count reply has finished yet, or that no list reply
                // has finished for a non-empty section.
                var proof = await evidence.ProofAsync(number, total, ct)
                            ?? throw new InvalidDataException();
                current = current with { LoadProof = proof };
                var rows = PortalRakuyaInventoryReader.ParsePage(current);
                // An empty section shows no active pager, so a null current page counts as 1 only
                // when the total is 0; for example, total 0 on page 1 gives "1" == "1".
                if (current.Url != page.Url
                    || (current.CurrentPage ?? (proof.Total == 0 ? "1" : null))
                        != number.ToString(CultureInfo.InvariantCulture)
                    || rows.Any(i => seen.Contains(i.Id)))
                    throw new InvalidDataException();
                return current;
            }
            catch (InvalidDataException)
            {
                // InvalidDataException from the proof or from the checks above leads to a retry,
                // while NeedsUserException from the proof passes through.
                await Task.Delay(250, ct);
            }
        }
        throw new NeedsUserException("樂屋這頁尚未完整載入、仍有篩選或格式已改變，清單未讀完，請重新讀取。");
    }

    /// <summary>
    /// Collects this section's count and list API responses while one page loads.
    /// </summary>
    private sealed class LoadEvidence : IDisposable
    {
        private readonly IPage page;
        private readonly string section;
        /// <summary>
        /// Reply-reading tasks shared between the response handler and ProofAsync, so every access
        /// is locked.
        /// </summary>
        private readonly List<Task<Reply>> pending = [];
        public LoadEvidence(IPage page, string section)
        {
            this.page = page;
            this.section = section;
            page.Response += CaptureResponse;
        }
        private void CaptureResponse(object? sender, IResponse response)
        {
            // Because && binds tighter than ||, the handler returns unless the path is this
            // section's count or list endpoint.
            if (!Uri.TryCreate(response.Url, UriKind.Absolute, out var uri) || uri.Scheme != "https"
                || uri.Host != "member.rakuya.com.tw" || !uri.IsDefaultPort || uri.UserInfo.Length != 0
                || uri.AbsolutePath != "/sell-item/api/" + section + "/count"
                && uri.AbsolutePath != "/sell-item/api/" + section + "/list") return;
            // The body read starts at once inside the handler and is stored as a task for
            // ProofAsync to collect.
            lock (pending) pending.Add(ReadReplyAsync(response));
        }
        private static async Task<Reply> ReadReplyAsync(IResponse response)
        {
            try
            {
                return new Reply(response.Url, response.Request.Method, response.Status,
                    await response.TextAsync());
            }
            catch (PlaywrightException)
            {
                // A body that cannot be read becomes status 0, which ProofAsync rejects as an
                // unsuccessful reply.
                return new Reply(response.Url, response.Request.Method, 0, "");
            }
        }
        public async Task<PortalRakuyaLoadProof?> ProofAsync(int number, int? sectionTotal, CancellationToken ct)
        {
            Task<Reply>[] tasks;
            lock (pending) tasks = pending.ToArray();
            var replies = new List<Reply>();
            // Only finished replies are used; unfinished ones stay in the list and are read on a
            // later poll.
            foreach (var task in tasks.Where(t => t.IsCompleted)) replies.Add(await task.WaitAsync(ct));
            var total = sectionTotal;
            string[]? firstIds = null;
            foreach (var reply in replies)
            {
                if (reply.Method != "GET" || reply.Status != 200)
                    throw new NeedsUserException("樂屋清單回應未成功，請重新讀取。");
                var uri = new Uri(reply.Url);
                var list = uri.AbsolutePath.EndsWith("/list", StringComparison.Ordinal);
                // Example: ?page=2&sort=1 yields the pairs [page,2] and [sort,1]; a key without =
                // or a repeated key is rejected.
                var pairs = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.Split('=', 2)).ToArray();
                if (pairs.Any(p => p.Length != 2) || pairs.Select(p => p[0]).Distinct().Count() != pairs.Length)
                    throw new InvalidDataException("樂屋清單回應格式已變更。");
                var values = pairs.ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]),
                    StringComparer.Ordinal);
                var sortType = section == "up" ? "upDate" : section == "onsale" ? "onsaleDate" : "downDate";
                // Expected query, matched exactly: count replies need accountIdentity and
                // itemIdentity, plus itemStatus=down in the closed section, and list replies also
                // need sortType, sort=1 and the page number, so onsale page 3 expects five keys.
                var query = new Dictionary<string, string>
                {
                    ["accountIdentity"] = "master",
                    ["itemIdentity"] = "owner"
                };
                if (section == "down") query["itemStatus"] = "down";
                if (list)
                {
                    query["sortType"] = sortType; query["sort"] = "1";
                    query["page"] = number.ToString(CultureInfo.InvariantCulture);
                }
                // Any extra, missing or different key means the account, sort or filter changed
                // while reading.
                if (values.Count != query.Count
                    || query.Any(p => !values.TryGetValue(p.Key, out var value) || value != p.Value))
                    throw new NeedsUserException("樂屋帳號、排序或篩選在讀取時改變，請重新讀取。");
                using var document = JsonDocument.Parse(reply.Body);
                var root = document.RootElement;
                if (!root.TryGetProperty("status", out var status) || status.ValueKind != JsonValueKind.True
                    || !root.TryGetProperty("result", out var result))
                    throw new InvalidDataException("樂屋清單回應未完整。");
                if (list)
                {
                    if (result.ValueKind != JsonValueKind.Array) throw new InvalidDataException("樂屋清單回應格式已變更。");
                    var replyIds = result.EnumerateArray()
                        .Select(r => r.GetProperty("ehid").GetString() ?? "")
                        .ToArray();
                    // Several list replies for one page must carry the same ehid sequence in the
                    // same order.
                    if (firstIds is not null && !firstIds.SequenceEqual(replyIds, StringComparer.Ordinal))
                        throw new NeedsUserException("樂屋清單重複回應的內容不同，請重新讀取。");
                    firstIds = replyIds;
                    continue;
                }
                // The count must be 0 to 20000 with a page size of exactly 40, the size placed in
                // the proof below.
                if (!result.TryGetProperty("count", out var count)
                    || !count.TryGetInt32(out var countValue) || countValue < 0 || countValue > 20000
                    || !result.TryGetProperty("pageSize", out var pageSize)
                    || !pageSize.TryGetInt32(out var pageSizeValue) || pageSizeValue != 40)
                    throw new InvalidDataException("樂屋總筆數回應未完整。");
                if (total.HasValue && total != countValue)
                    throw new NeedsUserException("樂屋清單總筆數在讀取時改變，請重新讀取。");
                total = countValue;
            }
            // Example: count 0 with no list reply gives a proof with no ids, while count 85
            // without a list reply gives null, so the caller polls again.
            return total is { } value && (value <= 0 || firstIds is not null)
                ? new PortalRakuyaLoadProof(value, 40, firstIds ?? []) : null;
        }
        /// <summary>
        /// Unsubscribes so later pages' responses do not reach this collector.
        /// </summary>
        public void Dispose() => page.Response -= CaptureResponse;

        private sealed record Reply(string Url, string Method, int Status, string Body);
    }
}
