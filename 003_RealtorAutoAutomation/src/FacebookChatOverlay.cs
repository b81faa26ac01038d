/*
 * Closes or minimizes chat windows, clicking the first visible close button in each pass and
 * rescanning until none remain.
 */
using Microsoft.Playwright;
using System.Text.RegularExpressions;
using System.Threading;

namespace RealtorAuto.Automation;

public static class FacebookChatOverlay
{
    public static async Task DismissAsync(IPage page)
    {
        // An optional suffix after a colon allows names such as "Close chat: " followed by the
        // conversation name.
        var buttons = page.GetByRole(AriaRole.Button, new()
        {
            NameRegex = new Regex("^(?:關閉聊天室|關閉對話|關閉聊天視窗|最小化聊天室|最小化對話|Close chat|Close conversation|Minimize chat|Minimize conversation)(?:[：:].*)?$", RegexOptions.IgnoreCase)
        });
        // Capped at ten spaced clicks; after that it returns even if chat buttons remain.
        for (var pass = 0; pass < 10; pass++)
        {
            ILocator? visible = null;
            for (int i = 0, count = await buttons.CountAsync(); i < count; i++)
                if (await buttons.Nth(i).IsVisibleAsync()) { visible = buttons.Nth(i); break; }
            if (visible is null) return;
            await visible.ClickFacebookAsync(new() { Timeout = 5000 });
        }
    }
}
