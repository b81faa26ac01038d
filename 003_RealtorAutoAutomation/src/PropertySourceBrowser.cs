/*
 * Imports a listing by loading its source URL in a Chromium profile kept on disk and returning the
 * page HTML once the parser accepts it. ImportAsync gives PropertySourceAdapter a fetch callback.
 * That callback holds an exclusive lock file in the workspace and keeps a single tab open. It
 * polls the page for up to 45 seconds. A visible verification widget, or a page that never parses,
 * ends the import with NeedsUserException.
 */
using System.IO;
using Microsoft.Playwright;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

public static class PropertySourceBrowser
{
    public static async Task<PropertyDraft> ImportAsync(
        LocalStore store,
        string url,
        CancellationToken ct,
        IProgress<string>? progress = null)
        => await new PropertySourceAdapter(store).ImportAsync(url, async (uri, token) =>
        {
            await BrowserSession.EnsureInstalledAsync(token);
            // FileShare.None makes a second concurrent import fail when it opens this file, and
            // the using releases the lock when the callback returns.
            using var importLock = new FileStream(
                Path.Combine(store.Workspace, "source-import.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            using var playwright = await Playwright.CreateAsync();
            var context = await playwright.Chromium.LaunchPersistentContextAsync(
                Path.Combine(store.Workspace, "source-profiles", DataJson.Hash(uri.Host)),
                BrowserSession.LaunchOptions());
            try
            {
                var page = context.Pages.FirstOrDefault() ?? await context.NewPageAsync();
                foreach (var extra in context.Pages.Where(p => p != page).ToArray())
                    await extra.CloseAsync();
                // Tabs or popups the site opens later are closed at once, so polling stays on one
                // page.
                context.Page += (_, extra) => _ = extra.CloseAsync();
                await page.GotoAsync(uri.AbsoluteUri, new() { WaitUntil = WaitUntilState.DOMContentLoaded });
                // With 500 ms between failed parses, at most about 90 attempts fit before the
                // deadline.
                var deadline = DateTimeOffset.UtcNow.AddSeconds(45);
                while (DateTimeOffset.UtcNow < deadline)
                {
                    token.ThrowIfCancellationRequested();
                    // The result is discarded, so this call matters only for any exception it
                    // throws about the page's current address, including after redirects.
                    PropertySourceAdapter.SourceUri(page.Url);
                    if (await page.Locator(
                            "iframe[src*='captcha'],iframe[src*='challenges.cloudflare.com'],input[name='cf-turnstile-response']")
                        .CountAsync() > 0)
                        throw new NeedsUserException("來源網站要求驗證，已停止匯入；請自行開啟來源確認後再試。");
                    var html = await page.ContentAsync();
                    // Parse serves here as a readiness check. InvalidDataException means the data
                    // has not rendered yet, so the loop waits and retries.
                    try { PropertySourceAdapter.Parse(url, html); return html; }
                    catch (InvalidDataException) { await Task.Delay(500, token); }
                }
                throw new NeedsUserException("來源頁面未提供可確認的物件資料，請改用手動輸入。");
            }
            finally { await context.DisposeAsync(); }
        }, ct, progress);
}
