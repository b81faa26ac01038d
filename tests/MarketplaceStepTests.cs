/*
 * Runs Marketplace page steps against HTML set directly into a headless Chromium page, with no
 * Facebook address involved. `PageAsync` starts Playwright, a browser and a page and hands all
 * three back. Each test disposes of Playwright and the browser itself, then swaps page content
 * between calls to test a refusal. The steps under test are location choice, the deletion dialog
 * and the group picker.
 */
using Microsoft.Playwright;
using RealtorAuto.Automation;
using RealtorAuto.Core;
using Xunit;

namespace RealtorAuto.Tests;

/// <summary>Marketplace steps that need no Facebook, run on local page content in Debian Chromium.</summary>
public sealed class MarketplaceStepTests
{
    /// <summary>
    /// The caller owns the returned Playwright and browser and must dispose of them. The content is
    /// set without navigating anywhere.
    /// </summary>
    static async Task<(IPlaywright, IBrowser, IPage)> PageAsync(string body)
    {
        var playwright = await Playwright.CreateAsync();
        var browser = await playwright.Chromium.LaunchAsync(new() { Headless = true, Channel = "chromium",
            ExecutablePath = Environment.GetEnvironmentVariable("REALTORAUTO_CHROMIUM") });
        var page = await browser.NewPageAsync();
        await page.SetContentAsync("<html><body>" + body + "</body></html>");
        return (playwright, browser, page);
    }

    [Fact]
    public async Task LocationTakesTheOneCityOptionAndRefusesAmbiguity()
    {
        const string field = "<label>位置<input id='l'></label>";
        var (playwright, browser, page) = await PageAsync(field + "<div role='listbox'><div role='option'>臺北市</div><div role='option'>新北市</div></div>");
        // These `using` blocks dispose of the browser and Playwright even when an assertion
        // throws.
        using (playwright) await using (browser)
        {
            // The only option is 臺北市, written with a different first character, yet it matches
            // 台北市. The returned name is 台北市.
            Assert.Equal("台北市", await MarketplaceLocation.SelectAsync(page, "台北市信義區", default, 1000));
            // A region with no city part is refused with a "缺少縣市" message.
            Assert.Contains("缺少縣市", (await Assert.ThrowsAsync<NeedsUserException>(() => MarketplaceLocation.SelectAsync(page, "信義區", default, 1000))).Message);
            // Two options with the same city name are refused as ambiguous.
            await page.SetContentAsync(field + "<div role='option'>台北市</div><div role='option'>台北市</div>");
            Assert.Contains("多個同名", (await Assert.ThrowsAsync<NeedsUserException>(() => MarketplaceLocation.SelectAsync(page, "台北市", default, 1000))).Message);
        }
    }

    [Fact]
    public async Task DeletionDialogKeepsGroupPlacesForARenewalAndStopsOnAnotherItem()
    {
        // Both places start ticked: the Marketplace item 111 and a group post.
        const string rows = "<h2>選擇要刪除刊登的位置</h2>"
            + "<label><input type='checkbox' checked><a href='https://www.facebook.com/marketplace/item/111/'>Marketplace</a></label>"
            + "<label><input type='checkbox' checked><a href='https://www.facebook.com/groups/456/posts/789/'>台北買屋</a></label>";
        var (playwright, browser, page) = await PageAsync("<div role='dialog'>" + rows + "</div>");
        using (playwright) await using (browser)
        {
            var dialog = page.GetByRole(AriaRole.Dialog);
            // For item 111 with `whole` false, only the Marketplace place is returned. The group
            // row is unticked so the group placement stays.
            var selected = await new FacebookDeletionDialog(dialog, "111", whole: false).SelectAsync();
            Assert.Equal([new DeletionPlace(null, null, "Marketplace")], selected);
            Assert.False(await page.Locator("input").Nth(1).IsCheckedAsync());
            Assert.True(await page.Locator("input").Nth(0).IsCheckedAsync());
            // Item 222 does not match the dialog's item link, so the dialog step is refused.
            await Assert.ThrowsAsync<NeedsUserException>(() => new FacebookDeletionDialog(dialog, "222", whole: true).SelectAsync());
        }
    }

    [Fact]
    public async Task PickerTicksOnlyCandidatesAndRefusesAPreTickedList()
    {
        // Each row is a custom checkbox whose click toggles aria-checked between true and false.
        static string Row(string id, string name, bool ticked = false) =>
            $"<div role='checkbox' aria-checked='{(ticked ? "true" : "false")}' tabindex='0' onclick=\"this.setAttribute('aria-checked', this.getAttribute('aria-checked')==='true'?'false':'true')\"><a href='https://www.facebook.com/groups/{id}/'>{name}</a></div>";
        MyGroup Group(string id, string name) => new(id, name, $"https://www.facebook.com/groups/{id}/", "台北", "住宅");
        MyGroup[] known = [Group("111", "台北買屋"), Group("222", "新北租屋")];
        var (playwright, browser, page) = await PageAsync("<div role='dialog'>" + Row("111", "台北買屋") + Row("222", "新北租屋") + "</div>");
        using (playwright) await using (browser)
        {
            var dialog = page.GetByRole(AriaRole.Dialog);
            // Only the candidate group 111 is ticked and returned. The known but unchosen group
            // 222 stays unticked.
            Assert.Equal(["111"], await MarketplaceGroupBatch.ChooseAsync(dialog, [known[0]], known, 20, default));
            Assert.Equal("false", await page.GetByRole(AriaRole.Checkbox).Nth(1).GetAttributeAsync("aria-checked"));
            // Row 222 is already ticked before the choice, so `ChooseAsync` refuses the list.
            await page.SetContentAsync("<div role='dialog'>" + Row("111", "台北買屋") + Row("222", "新北租屋", ticked: true) + "</div>");
            await Assert.ThrowsAsync<NeedsUserException>(() => MarketplaceGroupBatch.ChooseAsync(dialog, [known[0]], known, 20, default));
        }
    }
}
