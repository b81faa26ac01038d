/*
 * Builds one inventory snapshot from captured listing pages and fails with the same exception on
 * any deviation instead of returning partial data. Complete sends every page through Parse, which
 * checks the page URL, query, filters, totals, pagination and load proof, and turns each row into
 * an item through Row and ItemUrl. It then groups the parsed pages by state. Each state's pages
 * must be numbered 1..n, and their items must add up to the reported total. Account email and
 * points come from member snapshots taken before and after reading, and the two snapshots must be
 * equal.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

public sealed record PortalRakuyaInventorySnapshot(string Email, int Points, PortalRakuyaInventoryItem[] Items,
    string? OperatorName = null);

public static class PortalRakuyaInventoryReader {
    /// <summary>
    /// Every check in the reader throws this one exception, so a caller learns only that reading
    /// stopped, not which check failed.
    /// </summary>
    private static InvalidDataException Incomplete()
        => new("樂屋清單尚未完整載入、仍有篩選或格式已改變，已停止讀取；沒有更動網站物件。");

    /// <summary>
    /// Collapses each whitespace run to a single space and trims, e.g. " A\n  B " becomes "A B".
    /// </summary>
    private static string Text(string value) => Regex.Replace(value, @"\s+", " ",
        RegexOptions.CultureInvariant).Trim();

    /// <summary>
    /// Accepts only plain digits without a leading zero or correctly grouped thousands: "1,234"
    /// gives 1234, while "01", "1,23" or anything above int.MaxValue throws.
    /// </summary>
    private static int Number(string value) {
        if (!Regex.IsMatch(value, @"\A(?:0|[1-9][0-9]*|[1-9][0-9]{0,2}(?:,[0-9]{3})+)\z",
            RegexOptions.CultureInvariant) || !int.TryParse(value.Replace(",", ""),
            NumberStyles.None, CultureInfo.InvariantCulture, out int n)) throw Incomplete();
        return n;
    }

    /// <summary>
    /// The host must match exactly, so a subdomain or a different port or fragment is rejected.
    /// </summary>
    private static Uri Official(string url, string host) {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? u) || u.Scheme != "https" || u.Host != host ||
            !u.IsDefaultPort || u.UserInfo.Length != 0 || u.Fragment.Length != 0) throw Incomplete();
        return u;
    }

    /// <summary>
    /// The query must be exactly one ehid parameter; the id is lowercased so the public and edit
    /// links still match when they differ only in hex letter case.
    /// </summary>
    private static (string Id, string Url) ItemUrl(string value, bool edit) {
        Uri u = Official(value, edit ? "member.rakuya.com.tw" : "www.rakuya.com.tw");
        Match m = Regex.Match(u.Query, @"\A\?ehid=(?<id>[0-9a-fA-F]{8,40})\z", RegexOptions.CultureInvariant);
        if (u.AbsolutePath != (edit ? "/sell/post/edit" : "/sell_item/info") || !m.Success) throw Incomplete();
        return (m.Groups["id"].Value.ToLowerInvariant(), u.AbsoluteUri);
    }

    private static PortalRakuyaInventoryItem Row(PortalRakuyaInventoryRow row, PortalRakuyaInventoryState state) {
        if (row is null || new[] { row.Title, row.Address, row.Attributes, row.Seller, row.DateText, row.PublicUrl,
            row.EditUrl, row.PriceText }.Any(string.IsNullOrWhiteSpace)) throw Incomplete();
        (string id, string publicUrl) = ItemUrl(row.PublicUrl, edit: false);
        (string editId, string editUrl) = ItemUrl(row.EditUrl, edit: true);
        // Both links must refer to the same listing id.
        if (id != editId) throw Incomplete();
        // Prices are in units of 萬 (10,000): "1,280.5 萬" parses to 1280.5 and is stored as
        // 12,805,000. At most four decimals are allowed, so the cast to long never drops a
        // fraction, and the upper bound keeps the product inside long.
        Match price = Regex.Match(row.PriceText,
            @"\A\s*(?<n>(?:[0-9]+|[1-9][0-9]{0,2}(?:,[0-9]{3})+)(?:\.[0-9]{1,4})?)\s*萬\s*\z",
            RegexOptions.CultureInvariant);
        if (!price.Success || !decimal.TryParse(price.Groups["n"].Value.Replace(",", ""),
            NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal wan) ||
            wan <= 0 || wan > long.MaxValue / 10000m) throw Incomplete();
        // The date label must match the state taken from the page URL, and the date must be a real
        // calendar date, but the item keeps the whole normalised label rather than the parsed
        // date.
        Match date = Regex.Match(row.DateText, @"\A\s*(?<state>上架|庫存|關閉)於\s*(?<date>[0-9]{4}/[0-9]{2}/[0-9]{2})\s*\z",
            RegexOptions.CultureInvariant);
        string expectedState = state switch {
            PortalRakuyaInventoryState.Public => "上架",
            PortalRakuyaInventoryState.Stock => "庫存",
            _ => "關閉" };
        if (!date.Success || date.Groups["state"].Value != expectedState || !DateOnly.TryParseExact(
            date.Groups["date"].Value, "yyyy/MM/dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out _)) throw Incomplete();
        return new PortalRakuyaInventoryItem(id, Text(row.Title), (long)(wan * 10000m), Text(row.Address),
            Text(row.Attributes), Text(row.Seller), Text(row.DateText), state, publicUrl, editUrl);
    }

    /// <summary>
    /// Validates a single captured page against its URL and returns its state, page number,
    /// reported total, operator name and items.
    /// </summary>
    private static Parsed Parse(PortalRakuyaInventoryPage page) {
        if (page is null || page.Url is null || page.SignedInNames is null ||
            page.SearchValues is null || page.Filters is null ||
            page.PageNumbers is null || page.Rows is null) throw Incomplete();
        Uri u = Official(page.Url, "member.rakuya.com.tw");
        PortalRakuyaInventoryState state = u.AbsolutePath switch {
            "/sell-item/up" => PortalRakuyaInventoryState.Public,
            "/sell-item/onsale" => PortalRakuyaInventoryState.Stock,
            "/sell-item/down" => PortalRakuyaInventoryState.Closed,
            _ => throw Incomplete() };
        string sortType = state == PortalRakuyaInventoryState.Public ? "upDate" :
            state == PortalRakuyaInventoryState.Stock ? "onsaleDate" : "downDate";
        string sort = state == PortalRakuyaInventoryState.Public ? "上架 新到舊" :
            state == PortalRakuyaInventoryState.Stock ? "庫存 新到舊" : "時間 新到舊";
        var query = new Dictionary<string, string>(StringComparer.Ordinal);
        // A query part without '=' or a repeated key fails; every allowed key is optional, but any
        // value present must match the state's expected value.
        foreach (string part in u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)) {
            string[] kv = part.Split('=', 2);
            if (kv.Length != 2 || !query.TryAdd(Uri.UnescapeDataString(kv[0]), Uri.UnescapeDataString(kv[1])))
                throw Incomplete();
        }
        if (query.Keys.Any(k => k is not ("itemType" or "sortType" or "sort" or "page" or "keyword")) ||
            query.TryGetValue("itemType", out string? itemType) && itemType != "self" ||
            query.TryGetValue("keyword", out string? keyword) && keyword.Length != 0 ||
            query.TryGetValue("sort", out string? topSort) && topSort != "1" ||
            query.TryGetValue("sortType", out string? sortOption) && sortOption != sortType) throw Incomplete();
        Match total = Regex.Match(page.TotalText ?? "", @"\A\s*共\s*(?<n>[0-9][0-9,]*)\s*筆\s*\z",
            RegexOptions.CultureInvariant);
        if (!total.Success || page.Loading || page.SignedInNames.Length != 1 ||
            string.IsNullOrWhiteSpace(page.SignedInNames[0]) || page.SearchValues.Length != 1 ||
            !string.IsNullOrWhiteSpace(page.SearchValues[0]) || page.Filters.Length != 2 ||
            page.Filters[0] != "自刊" || page.Filters[1] != sort) throw Incomplete();
        int count = Number(total.Groups["n"].Value);
        // A missing current page is tolerated only when there are no listings; otherwise
        // Number("") throws.
        int current = page.CurrentPage is null && count == 0 ? 1 : Number(page.CurrentPage ?? "");
        PortalRakuyaLoadProof proof = page.LoadProof!;
        // The load proof must agree with the total and the fixed page size of 40, and the
        // empty-list text must appear exactly when the total is zero.
        if (proof is null || proof.Total != count || proof.PageSize != 40 || proof.RowIds is null ||
            (count == 0 ? page.EmptyText != "暫無資料" : page.EmptyText is not null)) throw Incomplete();
        if (count > 20_000) throw Incomplete();
        // Ceiling division, e.g. 85 listings give 3 pages, and the last page must then hold 85 -
        // 80 = 5 rows.
        int pages = Math.Max(1, (count + 39) / 40);
        // The pager must list page 1, the current page and the last page, with no duplicates or
        // out-of-range numbers; an empty list with no pager counts as [1].
        int[] numbers = count == 0 && page.PageNumbers.Length == 0 ? [1] : [.. page.PageNumbers.Select(Number)];
        if (current < 1 || current > pages || numbers.Length != numbers.Distinct().Count() ||
            !numbers.Contains(1) || !numbers.Contains(current) || !numbers.Contains(pages) ||
            numbers.Any(n => n < 1 || n > pages) || page.Rows.Length != Math.Min(40, count - (current - 1) * 40) ||
            (query.TryGetValue("page", out string? pageText) ? Number(pageText) != current : current != 1)) throw Incomplete();
        var items = page.Rows.Select(r => Row(r, state)).ToArray();
        // The row ids must be unique and must equal the load proof's ids in the same order.
        if (items.Select(r => r.Id).Distinct(StringComparer.Ordinal).Count() != items.Length ||
            !proof.RowIds.SequenceEqual(items.Select(r => r.Id), StringComparer.Ordinal)) throw Incomplete();
        return new Parsed(state, current, count, Text(page.SignedInNames[0]), items);
    }

    public static PortalRakuyaInventoryItem[] ParsePage(PortalRakuyaInventoryPage page) => Parse(page).Items;
    /// <summary>
    /// This runs the full Parse, so it throws on any page that would fail ParsePage.
    /// </summary>
    internal static int LastPage(PortalRakuyaInventoryPage page) => Math.Max(1, (Parse(page).Total + 39) / 40);

    public static PortalRakuyaInventorySnapshot Complete(PortalRakuyaMemberSnapshot before,
        PortalRakuyaMemberSnapshot after, IEnumerable<PortalRakuyaInventoryPage> pages) {
        // A change in account or points during reading raises NeedsUserException instead of the
        // generic incomplete error.
        if (before != after) throw new NeedsUserException("樂屋帳號或點數在讀取前後不同，請核對後重新讀取；不會繼續回填。");
        if (before.Points < 0 || PortalRakuyaAccounts.Email(before.Email) != before.Email) throw Incomplete();
        Parsed[] parsed = pages.Select(Parse).ToArray();
        // Requiring exactly one distinct name also rejects an empty page list, which keeps
        // parsed[0] below valid.
        if (parsed.Select(p => p.OperatorName).Distinct(StringComparer.Ordinal).Count() != 1) throw Incomplete();
        var all = new List<PortalRakuyaInventoryItem>();
        // Every state needs at least one page, even with zero listings, and all of that state's
        // pages must report the same total.
        foreach (PortalRakuyaInventoryState state in Enum.GetValues<PortalRakuyaInventoryState>()) {
            Parsed[] scope = [.. parsed.Where(p => p.State == state)];
            if (scope.Length == 0 || scope.Select(p => p.Total).Distinct().Count() != 1) throw Incomplete();
            int count = scope[0].Total;
            // Pages must arrive in order 1..n, because they are compared as a sequence and not
            // sorted, so items end up in state order and then page order.
            if (scope.Length != Math.Max(1, (count + 39) / 40) ||
                !scope.Select(p => p.Number).SequenceEqual(Enumerable.Range(1, scope.Length)) ||
                scope.Sum(p => p.Items.Length) != count) throw Incomplete();
            all.AddRange(scope.SelectMany(p => p.Items));
        }
        // An id seen in two states, or on two pages, fails the whole snapshot.
        if (all.Select(i => i.Id).Distinct(StringComparer.Ordinal).Count() != all.Count) throw Incomplete();
        return new PortalRakuyaInventorySnapshot(before.Email, before.Points, [.. all], parsed[0].OperatorName);
    }

    /// <summary>
    /// Per-page result of Parse; Number is the current page, and Total is the listing count that
    /// the page reports for its state.
    /// </summary>
    private sealed record Parsed(PortalRakuyaInventoryState State, int Number, int Total,
        string OperatorName, PortalRakuyaInventoryItem[] Items);
}
