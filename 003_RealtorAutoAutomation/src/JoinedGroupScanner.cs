/*
 * Reads the groups an account has joined from Facebook's joined-groups page. ScanAsync scrolls the
 * page until no new group link appears, keeps numeric group ids, resolves alias links on the
 * identity page, and stores the result beside the account's first scan. ResolveSavedAsync retries
 * only the unresolved aliases of the saved result. ReadAliasIdAsync opens one group page and
 * returns its numeric id through GroupMembershipBrowser's header check.
 */
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

public static partial class JoinedGroupScanner
{
    const string JoinedPage = "https://www.facebook.com/groups/joins/?nav_source=tab";

    /// <summary>
    /// The account's latest scan is stored under a hash of its id. Save rewrites it after every
    /// scan or resolve, while the ".initial.json" file next to it is written only once.
    /// </summary>
    public static string ResultPath(LocalStore store, string accountId) =>
        Path.Combine(store.Workspace, "group-scans", DataJson.Hash(accountId) + ".json");

    /// <summary>The account's first stored scan, or null before any scan.</summary>
    public static GroupScanResult? InitialResult(LocalStore store, string accountId) =>
        File.Exists(InitialPath(store, accountId)) ? DataJson.Deserialize<GroupScanResult>(File.ReadAllText(InitialPath(store, accountId))) : null;

    /// <summary>
    /// Save writes this file only when it is missing, so it keeps the first result ever saved for
    /// the account. InitialResult reads it back.
    /// </summary>
    static string InitialPath(LocalStore store, string accountId) =>
        Path.Combine(store.Workspace, "group-scans", DataJson.Hash(accountId) + ".initial.json");

    public static async Task<GroupScanResult> ScanAsync(LocalStore store, FacebookAccount account,
        IProgress<string>? progress, CancellationToken ct)
    {
        // The session is disposed when ScanAsync returns or throws. Alias lookups run on its
        // identity page, so the work page stays on the joined list.
        await using var session = await BrowserSession.OpenAsync(store, account, ct);
        var page = session.WorkPage;
        progress?.Report("正在開啟已加入的社團清單…");
        await page.GotoAsync(JoinedPage, new() { WaitUntil = WaitUntilState.DOMContentLoaded });
        await new HardStopGuard(session).VerifyAsync(ct);
        var links = new Dictionary<string, string>(StringComparer.Ordinal);
        // Scrolling stops after three passes in a row add no new reference, and any new one resets
        // the count to zero. For example, a pass that adds 12 links sets it to 0, and the next
        // three empty passes take it to 1, 2, 3, ending the loop after about three one-second
        // waits.
        for (var unchanged = 0; unchanged < 3;)
        {
            ct.ThrowIfCancellationRequested();
            var before = links.Count;
            // Only visible links with text are read, and the first line of the text is the name.
            // GroupRef rejects deeper paths such as /groups/x/posts/. The first name seen for a
            // reference is kept.
            foreach (var row in await page.EvaluateAsync<string[][]>("""
                () => [...document.querySelectorAll('[role=main] a[href*="/groups/"]')].filter(a => a.getClientRects().length && a.innerText.trim())
                    .map(a => [a.href, a.innerText.trim().split('\n')[0]])
                """))
                if (GroupRef().Match(new Uri(row[0]).AbsolutePath) is { Success: true } match && !links.ContainsKey(match.Groups[1].Value))
                    links[match.Groups[1].Value] = row[1];
            unchanged = links.Count == before ? unchanged + 1 : 0;
            progress?.Report($"已讀到 {links.Count} 個社團…");
            await page.Mouse.WheelAsync(0, 4000);
            await Task.Delay(1000, ct);
        }
        await HardStopGuard.CheckPageAsync(page);
        // The header count accepts ASCII or full-width parentheses and digits with commas. For
        // example, "你的社團 (1,234)" gives 1234.
        var counts = Regex.Matches(await page.Locator("[role=main]").InnerTextAsync(),
            @"(?:你的社團|已加入的社團|All groups you've joined)\s*[（(]\s*([\d,]+)\s*[)）]", RegexOptions.IgnoreCase);
        // A count is used only when exactly one header matches. Zero or several matches leave it
        // null, which marks the result incomplete and adds the note.
        int? expected = counts.Count == 1 ? int.Parse(counts[0].Groups[1].Value.Replace(",", "")) : null;
        var groups = new List<MyGroup>();
        var unresolved = new List<UnresolvedGroup>();
        foreach (var (reference, name) in links)
        {
            var url = $"https://www.facebook.com/groups/{reference}/";
            // All-digit references are used as ids directly. Aliases are opened one by one, and a
            // null id keeps the group as unresolved with its alias URL.
            var id = reference.All(char.IsAsciiDigit) ? reference : await ReadAliasIdAsync(session.IdentityPage, new(name, url), ct);
            if (id is null) unresolved.Add(new(name, url));
            else groups.Add(new(id, name, $"https://www.facebook.com/groups/{id}/", "", ""));
        }
        // Complete needs the distinct id count to equal the header count and no unresolved alias.
        // For example, expected 50 with 49 ids and 1 unresolved is incomplete, and two aliases
        // resolving to one id count once.
        var result = new GroupScanResult(account.Id, DateTimeOffset.UtcNow, expected,
            expected == groups.Select(g => g.Id).Distinct().Count() && unresolved.Count == 0,
            [.. groups.DistinctBy(g => g.Id)], expected is null ? "未讀到社團總數，清單可能不完整。" : null, [.. unresolved]);
        Save(store, result);
        return result;
    }

    /// <summary>Retries the saved scan's unresolved aliases and stores the updated result.</summary>
    public static async Task<GroupScanResult> ResolveSavedAsync(LocalStore store, FacebookAccount account,
        IProgress<string>? progress, CancellationToken ct)
    {
        var path = ResultPath(store, account.Id);
        if (!File.Exists(path)) throw new InvalidOperationException("這個帳號還沒有社團掃描結果，請先掃描。");
        var saved = DataJson.Deserialize<GroupScanResult>(await File.ReadAllTextAsync(path, ct));
        // With nothing to retry, the saved result is returned as is, without opening a browser or
        // rewriting the file.
        if (saved.Unresolved is not { Length: > 0 }) return saved;
        await using var session = await BrowserSession.OpenAsync(store, account, ct);
        var groups = saved.Groups.ToList();
        var unresolved = new List<UnresolvedGroup>();
        foreach (var group in saved.Unresolved)
        {
            progress?.Report($"正在核對「{group.Name}」…");
            if (await ReadAliasIdAsync(session.IdentityPage, group, ct) is { } id) groups.Add(new(id, group.Name, $"https://www.facebook.com/groups/{id}/", "", ""));
            else unresolved.Add(group);
        }
        // A resolved id that is already in the list keeps its earlier entry, because DistinctBy
        // keeps the first.
        var distinct = groups.DistinctBy(g => g.Id).ToArray();
        // ExpectedCount stays from the scan. When it is null, Complete stays false, since null
        // never equals the length.
        var result = saved with { At = DateTimeOffset.UtcNow, Groups = distinct, Unresolved = [.. unresolved],
            Complete = saved.ExpectedCount == distinct.Length && unresolved.Count == 0 };
        Save(store, result);
        return result;
    }

    /// <summary>
    /// Opens the group page and returns the single numeric id it names, or null when the page names
    /// none or several ids or no visible heading equals the group's name.
    /// </summary>
    public static async Task<string?> ReadAliasIdAsync(IPage page, UnresolvedGroup group, CancellationToken ct)
    {
        // Cancellation is checked only before navigating, not during the header check.
        ct.ThrowIfCancellationRequested();
        await page.GotoAsync(group.Url, new() { WaitUntil = WaitUntilState.DOMContentLoaded });
        return await new GroupMembershipBrowser(page).ReadGroupIdAsync(group.Name);
    }

    static void Save(LocalStore store, GroupScanResult result)
    {
        var path = ResultPath(store, result.AccountId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var json = DataJson.Serialize(result);
        // Writing to ".tmp" and then moving it over the result replaces the file in one step, so a
        // failed write leaves the previous result in place.
        if (!File.Exists(InitialPath(store, result.AccountId))) File.WriteAllText(InitialPath(store, result.AccountId), json);
        File.WriteAllText(path + ".tmp", json);
        File.Move(path + ".tmp", path, true);
    }

    /// <summary>
    /// Captures the single path segment after /groups/, made of letters, digits, dot, underscore or
    /// hyphen, with an optional trailing slash.
    /// </summary>
    [GeneratedRegex(@"\A/groups/([A-Za-z0-9._-]+)/?\z")] private static partial Regex GroupRef();
}
