using Microsoft.Playwright;
using System.Text.RegularExpressions;

namespace RealtorAuto.Automation;

/// <summary>Facebook stores city-level units in a searchable location field. Street work remains user-owned.</summary>
public static class MarketplaceLocation
{
    public static async Task<string> SelectAsync(IPage page, string region, CancellationToken ct, int suggestionTimeoutMs = 8_000)
    {
        var field = await FacebookUi.UniqueVisibleAsync(page.GetByLabel(FacebookUi.Names("位置", "地點", "Location")), "地點");
        var city = Regex.Match(region, @"^.+?[市縣]").Value;
        if (city.Length == 0) throw new NeedsUserException("物件地點缺少縣市，未送出。請先補齊縣市。");
        var query = city;
        await field.FillAsync("");
        await field.PressSequentiallyAsync(query, new() { Delay = 45 });
        var deadline = DateTimeOffset.UtcNow.AddMilliseconds(suggestionTimeoutMs);
        do
        {
            ct.ThrowIfCancellationRequested();
            var options = page.GetByRole(AriaRole.Option).Filter(new() { HasNot = page.GetByRole(AriaRole.Option) });
            var matches = new List<ILocator>();
            for (var index = 0; index < await options.CountAsync(); index++)
            {
                var option = options.Nth(index);
                if (!await option.IsVisibleAsync()) continue;
                if (Normalize((await option.InnerTextAsync()).Split('\n')[0].Trim()) == Normalize(query)) matches.Add(option);
            }
            if (matches.Count > 1) throw new NeedsUserException("地點有多個同名結果，未送出。請確認實際位置。");
            if (matches.Count == 1)
            {
                await matches[0].ClickFacebookAsync();
                if (Normalize(await field.InputValueAsync()) != Normalize(query))
                    throw new NeedsUserException("地點選取後的內容不符，未送出。");
                return query;
            }
            await Task.Delay(200, ct);
        } while (DateTimeOffset.UtcNow < deadline);
        throw new NeedsUserException("Facebook 找不到物件所在的縣市，未送出。請確認地點。");
    }
    private static string Normalize(string value) => value.Replace('臺', '台').Trim();
}
