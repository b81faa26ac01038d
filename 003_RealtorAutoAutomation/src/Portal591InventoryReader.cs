/*
 * Turns captured listing pages from the portal's member area into validated inventory items and a
 * whole-inventory snapshot, throwing on any mismatch. Parse checks one page's URL, headers,
 * filters, search boxes and paging footer, then maps each row through Row, which relies on the
 * URL, query and price helpers. Complete first compares the member summaries taken before and
 * after reading, then parses every capture and groups the pages by state. For each state it checks
 * page numbering and row totals against the summary counts, and finally it rejects ids repeated
 * across states. Every method is static, so no state is shared between calls.
 */
namespace RealtorAuto.Automation;

using System.Globalization;
using System.Text.RegularExpressions;
using System.Linq;

/// <summary>Official 591 row and financial facts. Throws if any page, row, link or price fails validation.</summary>
public static class Portal591InventoryReader
{
    /// <summary>
    /// Every validation failure throws this same exception, so callers get one fixed message rather
    /// than learning which check failed.
    /// </summary>
    private static InvalidDataException Incomplete() => new("591 清單尚未完整載入、篩選條件未清空或格式已改變，已停止查重。");
    /// <summary>
    /// Accepts 1 to 20 digits with no leading zero, so "0", "007" and signs fail; ids stay strings
    /// because 20 digits can exceed long.
    /// </summary>
    private static bool Digits(string value) => Regex.IsMatch(value, @"\A[1-9][0-9]{0,19}\z", RegexOptions.CultureInvariant);
    private static int Number(string value)
    {
        // Allows plain digits or correctly grouped thousands: "1,234" gives 1234, while "12,34"
        // throws; values above int.MaxValue fail TryParse and also throw.
        if (!Regex.IsMatch(value, @"\A(?:[0-9]+|[0-9]{1,3}(?:,[0-9]{3})+)\z", RegexOptions.CultureInvariant)
            || !int.TryParse(value.Replace(",", ""), NumberStyles.None, CultureInfo.InvariantCulture, out var n))
            throw Incomplete();
        return n;
    }

    /// <summary>
    /// Requires an absolute https URL on the default port, with no user info or fragment, whose
    /// host is exactly one of the given names; anything else throws.
    /// </summary>
    private static Uri OfficialUrl(string href, params string[] hosts)
    {
        // Protocol-relative links such as //host/path are resolved to https before the checks run.
        if (href.StartsWith("//", StringComparison.Ordinal)) href = "https:" + href;
        if (!Uri.TryCreate(href, UriKind.Absolute, out var uri) || uri.Scheme != "https" || !uri.IsDefaultPort
            || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 || !hosts.Contains(uri.Host, StringComparer.Ordinal)) throw Incomplete();
        return uri;
    }
    /// <summary>
    /// A pair without '=' or a repeated name throws, so a second value cannot hide behind the
    /// first; empty pairs from "&amp;&amp;" are skipped, and values stay escaped as Uri.Query
    /// returns them.
    /// </summary>
    private static Dictionary<string, string> Query(Uri uri)
    {
        var query = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var p = pair.Split('=', 2);
            if (p.Length != 2 || !query.TryAdd(p[0], p[1])) throw Incomplete();
        }
        return query;
    }
    /// <summary>
    /// The public link must carry no query and point at this id: rentals only as /{id} on the rent
    /// host, and sales either on the sale host's detail page or as /sale/{id} on the business host.
    /// </summary>
    private static string PublicUrl(string href, bool rental, string id)
    {
        var u = OfficialUrl(href, "sale.591.com.tw", "business.591.com.tw", "rent.591.com.tw");
        var ok = u.Query.Length == 0 && (rental
            ? u.Host == "rent.591.com.tw" && u.AbsolutePath == "/" + id
            : u.Host == "sale.591.com.tw" && u.AbsolutePath == "/home/house/detail/2/" + id + ".html"
            || u.Host == "business.591.com.tw" && u.AbsolutePath == "/sale/" + id);
        if (!ok) throw Incomplete();
        return u.AbsoluteUri;
    }
    private static string EditUrl(string href, bool rental, string id)
    {
        var u = OfficialUrl(href, "www.591.com.tw");
        var q = Query(u);
        // Exactly three parameters are allowed (module=house, an update action chosen by the
        // rental flag, and houseid equal to the row key); any extra parameter throws.
        if (u.AbsolutePath != "/index.php" || q.Count != 3 || !q.TryGetValue("module", out var module) || module != "house"
            || !q.TryGetValue("action", out var action) || action != (rental ? "updateRent" : "updateSale")
            || !q.TryGetValue("houseid", out var house) || house != id) throw Incomplete();
        return u.AbsoluteUri;
    }
    /// <summary>
    /// Example: a sale "1,234.5 萬元" must use the 萬元 unit and gives 1234.5 × 10,000 = 12,345,000,
    /// while a rental "15000元" must use 元 and stays 15000.
    /// </summary>
    private static long Price(string text, bool rental)
    {
        var m = Regex.Match(text.Trim(), @"\A(?<n>(?:[0-9]+|[0-9]{1,3}(?:,[0-9]{3})+)(?:\.[0-9]{1,4})?)\s*(?<unit>萬元|元)\z", RegexOptions.CultureInvariant);
        if (!m.Success || m.Groups["unit"].Value != (rental ? "元" : "萬元") || !decimal.TryParse(m.Groups["n"].Value.Replace(",", ""), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var n)) throw Incomplete();
        // The bound is checked before scaling, so the multiplication cannot overflow decimal and
        // the result fits a long.
        if (n > long.MaxValue / (rental ? 1m : 10_000m)) throw Incomplete();
        n *= rental ? 1m : 10_000m;
        // Zero and leftover fractions throw: rental "12.50元" fails, but "100.0元" passes; sale
        // amounts have at most four decimals, so they always scale to whole numbers.
        if (n <= 0 || n > long.MaxValue || n != decimal.Truncate(n)) throw Incomplete();
        return (long)n;
    }

    private static Portal591InventoryItem Row(Portal591InventoryRow row, Portal591InventoryState state)
    {
        // A row needs exactly six cells, no null cell or link part, and a key that passes Digits.
        if (row is null || row.Cells is null || row.Links is null || row.Cells.Any(c => c is null) || row.Links.Any(l => l is null || l.Text is null || l.Href is null) || row.Cells.Length != 6 || string.IsNullOrWhiteSpace(row.Key) || !Digits(row.Key)) throw Incomplete();
        // Cell 1 must be S or R followed by the same id as the key; only open rows may add one of
        // two trailing link labels.
        var first = Regex.Match(row.Cells[1], @"\A(?<kind>[SR])(?<id>[1-9][0-9]{0,19})" + (state == Portal591InventoryState.Open ? @"(?:\s+(?:推薦到店鋪|取消推薦))?" : "") + @"\z", RegexOptions.CultureInvariant);
        if (!first.Success || first.Groups["id"].Value != row.Key) throw Incomplete();
        var rental = first.Groups["kind"].Value == "R";
        var edit = row.Links.Where(l => l.Text is "修改" or "修改資訊").ToArray();
        // Deal rows must have no edit link, and other states exactly one, matched by either of two
        // texts.
        if (edit.Length != (state == Portal591InventoryState.Deal ? 0 : 1)) throw Incomplete();
        var editUrl = edit.Length == 1 ? EditUrl(edit[0].Href, rental, row.Key) : null;
        // The public link is picked by its host prefix, not its text; exactly one is allowed, and
        // its trimmed text goes into the item.
        var public591 = row.Links.Where(l => l.Text.Length != 0 && l.Href.StartsWith("//", StringComparison.Ordinal)
            && (l.Href.StartsWith("//sale.", StringComparison.Ordinal) || l.Href.StartsWith("//business.", StringComparison.Ordinal) || l.Href.StartsWith("//rent.", StringComparison.Ordinal))).ToArray();
        if (public591.Length != 1 || string.IsNullOrWhiteSpace(public591[0].Text)) throw Incomplete();
        var publicUrl = PublicUrl(public591[0].Href, rental, row.Key);
        string moneyText;
        if (state == Portal591InventoryState.Open)
        {
            // Open rows hold the price among other lines of cell 2, so only amount-with-unit lines
            // are kept, and exactly one must remain; other states keep the price alone in cell 3.
            var lines = row.Cells[2].Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(l => Regex.IsMatch(l, @"\A[0-9][0-9,.]*\s*(?:萬元|元)\z", RegexOptions.CultureInvariant)).ToArray();
            if (lines.Length != 1) throw Incomplete();
            moneyText = lines[0];
        }
        else moneyText = row.Cells[3];
        // The id keeps its S or R prefix, so a sale and a rental with the same number stay
        // distinct.
        return new(first.Groups["kind"].Value + row.Key, public591[0].Text.Trim(), Price(moneyText, rental), rental, state, publicUrl, editUrl);
    }

    private sealed record ParsedPage(Portal591InventoryState State, int Number, int Total, bool HasNext, Portal591InventoryItem[] Items);

    private static ParsedPage Parse(Portal591InventoryPage page)
    {
        if (page is null || page.Url is null || page.SignedInNames is null || page.Filters is null || page.SearchValues is null || page.Headers is null || page.Rows is null) throw Incomplete();
        var url = OfficialUrl(page.Url, "user.591.com.tw");
        // The path alone decides the state; any other member page throws.
        var state = url.AbsolutePath switch
        {
            "/ware/open" => Portal591InventoryState.Open,
            "/ware/close" => Portal591InventoryState.Closed,
            "/ware/deal" => Portal591InventoryState.Deal,
            _ => throw Incomplete()
        };
        var query = Query(url);
        // Allowed query keys depend on the state: open takes current, deal takes none, and closed
        // takes page and pageSize, where pageSize must be 15.
        if (state == Portal591InventoryState.Open
            ? query.Keys.Any(k => k != "current")
            : state == Portal591InventoryState.Deal
                ? query.Count != 0
                : query.Keys.Any(k => k is not ("page" or "pageSize")) || query.TryGetValue("pageSize", out var pageSize) && pageSize != "15") throw Incomplete();
        // Headers must match exactly and in order, including the leading empty column; closed and
        // deal differ only in the fifth column.
        var expectedHeaders = state switch
        {
            Portal591InventoryState.Open => new[] { "", "全選", "房屋信息", "瀏覽人數", "物件管理", "提升效果" },
            Portal591InventoryState.Closed => new[] { "", "全選", "房屋信息", "金額", "關閉原因", "管理" },
            _ => new[] { "", "全選", "房屋信息", "金額", "瀏覽人數", "管理" }
        };
        // Rejects a page that is loading or empty, a missing or non-listing signed-in label,
        // non-default filters, any filled search box, a wrong reason filter, or a row count
        // outside 1..15, so a state with no rows cannot pass.
        if (page.Loading || page.NoData || page.SignedInNames.Length == 0 || string.IsNullOrWhiteSpace(page.SignedInNames[0]) || page.SignedInNames[0] is "買家找房分析" or "刪除圖片查詢"
            || !page.Headers.SequenceEqual(expectedHeaders)
            || page.Filters.Length is < 2 or > 3 || page.Filters[0] != "全部類型" || page.Filters[1] != "選擇地區" || page.Filters.Length == 3 && page.Filters[2] != "15 條/頁"
            || page.SearchValues.Length == 0 || page.SearchValues.Any(s => !string.IsNullOrWhiteSpace(s))
            || state != Portal591InventoryState.Closed && page.ActiveReason is not null
            || state == Portal591InventoryState.Closed && page.ActiveReason != "全部"
            || page.Rows.Length is < 1 or > 15) throw Incomplete();
        // Without a pager, the page stands alone as page 1, its total is its row count, and it has
        // no next page.
        var number = 1; var total = page.Rows.Length; var hasNext = false;
        if (page.PaginationPresent)
        {
            var totalMatch = Regex.Match(page.TotalText ?? "", @"\A共(?<n>[0-9][0-9,]*)筆\z", RegexOptions.CultureInvariant);
            if (!totalMatch.Success || page.CurrentPage is null || page.HasNext is null) throw Incomplete();
            total = Number(totalMatch.Groups["n"].Value);
            number = Number(page.CurrentPage);
            hasNext = page.HasNext.Value;
            // Example: a total of 31 gives (31+14)/15 = 3 pages; pages 1 and 2 need a next page
            // and 15 rows, while page 3 needs no next page and min(15, 31−30) = 1 row.
            var pages = (total + 14L) / 15L;
            if (total == 0 || number < 1 || number > pages || hasNext != (number < pages) || page.Rows.Length != Math.Min(15, total - (number - 1) * 15)) throw Incomplete();
        }
        else if (page.TotalText is not null || page.CurrentPage is not null || page.HasNext is not null) throw Incomplete();
        // The URL's page parameter, if present, must equal the pager's current page; if it is
        // absent, the page must be 1.
        if (query.TryGetValue(state == Portal591InventoryState.Open ? "current" : "page", out var currentValue) && Number(currentValue) != number || !query.TryGetValue(state == Portal591InventoryState.Open ? "current" : "page", out _) && number != 1) throw Incomplete();
        var items = page.Rows.Select(r => Row(r, state)).ToArray();
        if (items.Select(i => i.Id).Distinct(StringComparer.Ordinal).Count() != items.Length) throw Incomplete();
        return new(state, number, total, hasNext, items);
    }

    /// <summary>Parse one official listing page. Report and deleted-image pages stop.</summary>
    public static Portal591InventoryItem[] ParsePage(Portal591InventoryPage page) => Parse(page).Items;

    /// <summary>Build all-facts snapshot from the complete set of listing pages. Never persists or exports.</summary>
    public static Portal591InventorySnapshot Complete(Portal591MemberSnapshot before, Portal591MemberSnapshot after, IEnumerable<Portal591InventoryPage> captures)
        => Complete(before, after, captures, false);
    internal static Portal591InventorySnapshot Complete(Portal591MemberSnapshot before, Portal591MemberSnapshot after, IEnumerable<Portal591InventoryPage> captures, bool allowAdditionalClosedRows)
    {
        // The before summary is compared with after as a whole record, so any change in id, points
        // or counts during reading stops with a before-to-after message.
        if (!Digits(before.BrokerId) || before.Points < 0 || before.OpenCount < 0 || before.ClosedCount < 0) throw Incomplete();
        if (before != after) throw new NeedsUserException($"591 的資料在讀取前後不一致，已停止。帳號：{before.BrokerId} → {after.BrokerId}；點數：{before.Points} → {after.Points}；刊登中：{before.OpenCount} → {after.OpenCount} 筆；關閉中：{before.ClosedCount} → {after.ClosedCount} 筆。請重新讀取全部清單。");
        var parsed = captures.Select(Parse).ToArray();
        var all = new List<Portal591InventoryItem>();
        // Every state, including deal, needs at least one captured page sharing one total.
        foreach (var state in Enum.GetValues<Portal591InventoryState>())
        {
            var group = parsed.Where(p => p.State == state).ToArray();
            if (group.Length == 0 || group.Select(p => p.Total).Distinct().Count() != 1) throw Incomplete();
            var total = group[0].Total;
            // Pages must arrive numbered 1..n in capture order, with n = ceil(total/15), the last
            // page without next, and rows summing to total; a total of 16 needs 15 + 1 rows.
            if (group.Length != (total + 14L) / 15L || !group.Select(p => p.Number).SequenceEqual(Enumerable.Range(1, group.Length)) || group[^1].HasNext || group.Sum(p => p.Items.Length) != total) throw Incomplete();
            // Deal has no summary count, so it is compared with its own total and always matches.
            var official = state switch { Portal591InventoryState.Open => before.OpenCount, Portal591InventoryState.Closed => before.ClosedCount, _ => total };
            // A mismatch throws unless the internal flag is set, the state is closed, and more
            // closed rows were read than the summary shows.
            if (total != official && (!allowAdditionalClosedRows || state != Portal591InventoryState.Closed || total <= official))
            {
                var label = state == Portal591InventoryState.Open ? "刊登中" : "關閉中";
                throw new InvalidDataException($"591 首頁顯示「{label}」{official} 筆，逐頁清單實際讀到 {total} 筆。筆數尚未對上，已停止查重。");
            }
            all.AddRange(group.SelectMany(p => p.Items));
        }
        // Ids must also be unique across states, so a listing seen as both open and closed throws.
        if (all.Select(i => i.Id).Distinct(StringComparer.Ordinal).Count() != all.Count) throw Incomplete();
        // The snapshot takes id and points from before, which equal after by this point.
        return new(before.BrokerId, before.Points, all.ToArray());
    }
}
