/*
 * Finds exactly one visible Facebook control by exact button name, label or text and acts on it,
 * raising NeedsUserException when the control is ambiguous or never appears. Clicks go through
 * ClickFacebookAsync, so they share the cross-process spacing.
 */
using Microsoft.Playwright;
using System.Text.RegularExpressions;

namespace RealtorAuto.Automation;

internal static class FacebookUi
{
    /// <summary>
    /// Escaped, anchored, case-insensitive alternation: Names("OK", "a.b") becomes ^(?:OK|a\.b)$,
    /// so "OK!" does not match.
    /// </summary>
    public static Regex Names(params string[] names)
        => new("^(?:" + string.Join('|', names.Select(Regex.Escape)) + ")$",
            RegexOptions.IgnoreCase);

    public static async Task<ILocator> UniqueVisibleAsync(
        ILocator locator, string description)
    {
        // Polls every 200 ms for up to 15 seconds; the do-while guarantees at least one scan.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(15);
        do
        {
            var visible = new List<ILocator>();
            for (int i = 0, count = await locator.CountAsync(); i < count; i++)
                if (await locator.Nth(i).IsVisibleAsync()) visible.Add(locator.Nth(i));
            if (visible.Count == 1) return visible[0];
            // Several visible matches stop at once instead of waiting, because more polling will
            // not make the choice unambiguous.
            if (visible.Count > 1)
                throw new NeedsUserException(description + "：找到多個可見控制項，請在本機檢查 Facebook 介面。");
            await Task.Delay(200);
        } while (DateTimeOffset.UtcNow < deadline);
        throw new NeedsUserException(description + "：等待 15 秒仍找不到控制項，請在本機檢查 Facebook 介面。");
    }

    public static async Task ClickAsync(IPage page, params string[] names)
    {
        var target = await UniqueVisibleAsync(
            page.GetByRole(AriaRole.Button, new PageGetByRoleOptions { NameRegex = Names(names) }),
            string.Join('/', names));
        await target.ClickFacebookAsync();
    }

    /// <summary>
    /// Does not wait: returns false when nothing is visible, throws when more than one is visible,
    /// and clicks when exactly one is.
    /// </summary>
    public static async Task<bool> TryClickAsync(IPage page, params string[] names)
    {
        var buttons = page.GetByRole(AriaRole.Button, new() { NameRegex = Names(names) });
        var visible = new List<ILocator>();
        for (int i = 0, count = await buttons.CountAsync(); i < count; i++)
            if (await buttons.Nth(i).IsVisibleAsync()) visible.Add(buttons.Nth(i));
        if (visible.Count == 0) return false;
        if (visible.Count != 1)
            throw new NeedsUserException("按鈕不唯一，已停止：" + string.Join('/', names));
        await visible[0].ClickFacebookAsync();
        return true;
    }

    public static async Task FillAsync(IPage page, string value, params string[] labels)
    {
        var target = await UniqueVisibleAsync(page.GetByLabel(Names(labels)), string.Join('/', labels));
        // Filling goes straight to Playwright and is not spaced; only clicks pass through the
        // click clock.
        await target.FillAsync(value);
    }

    public static async Task ChooseTextAsync(IPage page, params string[] texts)
    {
        var target = await UniqueVisibleAsync(page.GetByText(Names(texts)), string.Join('/', texts));
        await target.ClickFacebookAsync();
    }
}
