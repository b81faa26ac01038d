/*
 * Checks `HardStopGuard` page rules on local HTML served under Facebook addresses. Every request
 * is answered with one fixed body, so no network is used.
 */
using Microsoft.Playwright;
using RealtorAuto.Automation;
using Xunit;

namespace RealtorAuto.Tests;

/// <summary>HardStopGuard's page rules on local content served under a Facebook address, with no network.</summary>
public sealed class GuardTests
{
    static async Task<Exception?> CheckAsync(string path, string body)
    {
        using var playwright = await Playwright.CreateAsync();
        // `REALTORAUTO_CHROMIUM` may point at a browser executable. When it is unset, the value is
        // null.
        await using var browser = await playwright.Chromium.LaunchAsync(new() { Headless = true, Channel = "chromium",
            ExecutablePath = Environment.GetEnvironmentVariable("REALTORAUTO_CHROMIUM") });
        var page = await browser.NewPageAsync();
        await page.RouteAsync("**/*", route => route.FulfillAsync(new() { ContentType = "text/html; charset=utf-8", Body = "<html><body>" + body + "</body></html>" }));
        await page.GotoAsync("https://www.facebook.com" + path);
        // `Record.ExceptionAsync` returns null when the guard lets the page pass.
        return await Record.ExceptionAsync(() => HardStopGuard.CheckPageAsync(page));
    }

    [Fact]
    public async Task GuardStopsOnLoginAndRestrictionButNotOnAQuotedPost()
    {
        var login = Assert.IsType<AccountVerificationException>(await CheckAsync("/marketplace/", "<form><input name='email'><input name='pass' type='password'></form>"));
        Assert.True(login.RequiresPerson);
        Assert.IsType<AccountVerificationException>(await CheckAsync("/login.php", "<p>登入</p>"));
        var limited = Assert.IsType<AccountVerificationException>(await CheckAsync("/groups/123/", "<div>你的帳號目前受到限制</div>"));
        Assert.Contains("功能受限", limited.Message);
        // Restriction wording inside an element with role article is not treated as a restriction
        // of the account.
        Assert.Null(await CheckAsync("/groups/123/", "<div role='article'>有人說：你的帳號目前受到限制</div><h1>社團</h1>"));
        Assert.IsType<AccountVerificationException>(await CheckAsync("/", "<h2>你暫時遭到封鎖</h2><p>你過度使用了這項功能</p>"));
    }
}
