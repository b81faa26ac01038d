using System.Text.RegularExpressions;
using Microsoft.Playwright;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

/// <summary>Captures the Marketplace seller group count that is already rendered, without covert counting.</summary>
internal static class MarketplaceGroupCoverage
{
    /// <summary>Reads Meta's own English or Chinese coverage text. This is a lower bound, never a group estimate.</summary>
    internal static (int Lower, int Upper)? Count(string caption, int visibleGroups = 0) =>
        MatchedNumber(caption, @"appeared\s+(?:in|on)\s+(?<n>\d+)\s+marketplace\s+groups?(?!\s*\()") is { } n && visibleGroups <= n ? (n, n) :
        MatchedNumber(caption, @"出現在\s*(?<n>\d+)\s*個?Marketplace\s*社團") is { } exact && visibleGroups <= exact ? (Math.Max(visibleGroups, exact - 1), exact) :
        visibleGroups == 0 && Regex.IsMatch(caption, @"(?:僅|只)(?:在|於)\s*Marketplace\s*上架|listed (?:only on Marketplace|on Marketplace only)", RegexOptions.IgnoreCase)
            ? (0, 0) : null;   // An explicit none-of-your-groups statement is exact, never merely unknown.
    internal static async Task ReadInventoryAsync(BrowserSession session, CancellationToken ct)
    {
        var guard = new HardStopGuard(session); var page = session.WorkPage;
        await page.GotoAsync("https://www.facebook.com/marketplace/you/selling/", new() { WaitUntil = WaitUntilState.DOMContentLoaded, Timeout = 15_000 });
        await guard.VerifyAsync(ct);
        var cards = page.GetByRole(AriaRole.Button, new() { NameRegex = MarketplacePropertyImport.Card });
        await cards.First.WaitForAsync(new() { Timeout = 8_000 });
        var observed = new Dictionary<string, SellerGroupCount>();
        var queue = new SchedulerQueue(session.Store);
        var completed = false;
        var elapsed = System.Diagnostics.Stopwatch.StartNew();
        TimeSpan? bottomSince = null;
        while (elapsed.Elapsed < TimeSpan.FromSeconds(30))
        {
            ct.ThrowIfCancellationRequested();
            if (session.Store.GetWorkerState().Paused || queue.HasReadyCleanup(DateTimeOffset.UtcNow) ||
                session.Store.IsFacebookAccountHeld(session.Account.Id)) break;
            await HardStopGuard.CheckPageAsync(page);
            var rows = await cards.EvaluateAllAsync<string[][]>(@"nodes=>nodes.filter(e=>e.getClientRects().length).map(e=>{
  const link=e.closest('a[href*=""/marketplace/item/""]') || e.querySelector('a[href*=""/marketplace/item/""]');
  const state=window.__postMonsterCoverageRows ??= {ids:new WeakMap(),next:0};
  if(!state.ids.has(e))state.ids.set(e,++state.next);
  return [String(state.ids.get(e)),link?.href||'',e.getAttribute('aria-label')||'',e.innerText||''];
})");
            var before = observed.Count;
            foreach (var row in rows)
            {
                var match = MarketplacePropertyImport.Card.Match(row[2].Length == 0 ? row[3] : row[2]);
                if (!match.Success || !long.TryParse(match.Groups["price"].Value, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var price)) continue;
                string? facebookId = null;
                if (row[1].Length > 0)
                    try { facebookId = RealtorAuto.Core.FacebookUrls.ListingId(row[1]); } catch (ArgumentException) { continue; }
                var title = match.Groups["title"].Value.Trim();
                var detail = Count(row[3]);                  // Detail text is fresher when a tile has been opened.
                var count = detail ?? Count(row[2]);
                observed[(facebookId ?? row[0]) + "|" + title + "|" + price] = new(facebookId, title, price,
                    count?.Lower ?? -1, count?.Upper ?? -1);
            }
            if (rows.Length == 0) break;
            if (!await MarketplacePropertyImport.ScrollInventoryAsync(cards.Last, ct) || before != observed.Count) bottomSince = null;
            else bottomSince ??= elapsed.Elapsed;
            if (bottomSince is { } since && elapsed.Elapsed - since >= TimeSpan.FromSeconds(3)) { completed = true; break; }
            await Task.Delay(600, ct);
        }
        await guard.VerifyAsync(ct);
        new MarketplaceGroupCounts(session.Store).Observe(session.Account.Id, observed.Values,
            DateTimeOffset.UtcNow, completed);
    }
    internal static int? MatchedNumber(string text, string pattern)
    {
        var values = Regex.Matches(text, pattern, RegexOptions.IgnoreCase)
            .Select(m => m.Groups["n"].Value.Replace(",", "")).Distinct().ToArray();
        return values.Length == 1 && int.TryParse(values[0], out var count) ? count : null;
    }
}
