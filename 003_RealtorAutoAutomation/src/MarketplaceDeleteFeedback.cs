/*
 * Deals with the optional feedback dialog after a Marketplace delete, polling every 200 ms for up
 * to 15 s. It returns once the dialog is hidden. When the single decline option shows, it first
 * checks that the dialog shows the listing's title and price, then picks decline and presses the
 * unique continue button. A mismatch or timeout raises NeedsUserException.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Playwright;

namespace RealtorAuto.Automation;

/// <summary>
/// Facebook sometimes inserts optional feedback after a delete request. The
/// feedback dialog is declined only after its title and price match the listing;
/// if it cannot be completed in time, the caller must require explicit recovery.
/// </summary>
public static class MarketplaceDeleteFeedback
{
    public static async Task CompleteAsync(IPage page, ILocator dialog, string title,
        long priceYuan, CancellationToken ct)
    {
        DateTimeOffset deadline = DateTimeOffset.UtcNow.AddSeconds(15);
        do
        {
            ct.ThrowIfCancellationRequested();
            if (!await dialog.IsVisibleAsync())
                return;
            ILocator decline = dialog.GetByRole(AriaRole.Radio,
                new() { NameRegex = FacebookUi.Names("不便回答", "Prefer not to say") });
            if (await decline.CountAsync() == 1 && await decline.IsVisibleAsync())
            {
                // NFKC turns full-width digits into ASCII, and commas are dropped, so a displayed
                // "1,200" matches priceYuan 1200.
                string visible = (await dialog.InnerTextAsync())
                    .Normalize(NormalizationForm.FormKC).Replace(",", "", StringComparison.Ordinal);
                // The digit lookarounds stop 120 from matching inside 1200.
                if (!visible.Contains(title.Normalize(NormalizationForm.FormKC).Replace(",", "", StringComparison.Ordinal), StringComparison.Ordinal) ||
                    !Regex.IsMatch(visible, $@"(?<!\d){priceYuan.ToString(CultureInfo.InvariantCulture)}(?!\d)"))
                    throw new NeedsUserException("刪除後續視窗的標題或售價不符，已停止。");
                await decline.CheckFacebookAsync();
                ILocator finish = await FacebookUi.UniqueVisibleAsync(dialog.GetByRole(AriaRole.Button,
                    new() { NameRegex = FacebookUi.Names("繼續", "Continue", "下一步", "Next") }), "完成 Marketplace 刪除");
                await finish.ClickFacebookAsync();
                return;
            }
            await Task.Delay(200, ct);
        }
        while (DateTimeOffset.UtcNow < deadline);
        // Because of the do-while, the dialog is checked at least once even if the deadline has
        // already passed.
        throw new NeedsUserException("Marketplace 刪除後續視窗尚未完成，請先查詢刪除結果。");
    }
}
