/*
 * Opens a persistent browser profile for one portal account under a worker lock, keeps it to one
 * page, and gates every write on a verified member email. OpenAsync launches the context, closes
 * stray pages and navigates. Any page that appears later sets a flag that makes Check throw for
 * the rest of the session. The member and inventory reads clear verifiedEmail and then set it, and
 * the field, photo and save methods require it plus a plan for this alias. Those methods pass
 * Check to the writers so the window can be rechecked between steps.
 */
using Microsoft.Playwright;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

public sealed class PortalRakuyaSession : IPortalRakuyaWriteSession, IPortalRakuyaOriginalReader, IAsyncDisposable
{
    /// <summary>
    /// Built from the member home constant, which is a compile-time value, so the login page
    /// redirects back to the home page after sign-in.
    /// </summary>
    private static readonly string ListingLogin = "https://member.rakuya.com.tw/login?url=" + Uri.EscapeDataString(MemberHome);
    private const string MemberHome = "https://member.rakuya.com.tw/home";
    private readonly IPlaywright playwright;
    private readonly IBrowserContext context;
    /// <summary>
    /// Held for the whole session and disposed only in DisposeAsync or when opening fails.
    /// </summary>
    private readonly FileStream workerLock;
    private readonly IPage page;
    private readonly LocalStore store;
    private readonly string alias;
    /// <summary>
    /// Null until a member or inventory read finishes with the window intact; each read clears it
    /// first, so a failed or cancelled read leaves writes blocked.
    /// </summary>
    private string? verifiedEmail;
    /// <summary>
    /// Never reset once set, so Check keeps failing even after the extra page has been closed.
    /// </summary>
    private bool extraPage;

    public PortalIdentity Identity => new(PropertyPortal.Rakuya, alias);
    public bool UsesInstalledChrome { get; }

    private PortalRakuyaSession(IPlaywright playwright, IBrowserContext context,
        FileStream workerLock, IPage page, LocalStore store, string alias, bool usesInstalledChrome)
    {
        this.playwright = playwright;
        this.context = context;
        this.workerLock = workerLock;
        this.page = page;
        this.store = store;
        this.alias = alias;
        UsesInstalledChrome = usesInstalledChrome;
        // Any page the context opens after construction trips the flag and is closed without
        // awaiting the close.
        context.Page += (_, extra) =>
        {
            extraPage = true;
            _ = CloseExtraAsync(extra);
        };
    }

    /// <summary>
    /// Folders are split by browser kind and by a hash of the normalized alias, so the same alias
    /// gets one folder with installed Chrome and a different one without it.
    /// </summary>
    public static string ProfileDirectory(LocalStore store, string alias, bool usesInstalledChrome = false) =>
        Path.Combine(store.Workspace, "portal-profiles",
            usesInstalledChrome ? "rakuya-chrome" : "rakuya", DataJson.Hash(PortalRakuyaAccounts.Alias(alias)));

    /// <summary>
    /// Reuses the browser kind recorded for the account and starts on the member home page.
    /// </summary>
    public static Task<PortalRakuyaSession> OpenAsync(
        LocalStore store, string alias, CancellationToken ct) =>
        OpenAsync(store, alias, MemberHome,
            new PortalRakuyaAccounts(store).UsesInstalledChrome(alias), ct);

    // 手動連接登入頁不做舊工作階段捷徑；需要時也只用這個帳號自己的原本 Chrome。
    public static Task<PortalRakuyaSession> OpenSignInAsync(
        LocalStore store, string alias, CancellationToken ct) =>
        OpenAsync(store, alias, ListingLogin, InstalledChromeAvailable(), ct);

    /// <summary>
    /// Probes only on Windows, looking for chrome.exe under the per-user and program-files folders
    /// and skipping any folder the OS reports as empty.
    /// </summary>
    private static bool InstalledChromeAvailable()
    {
        if (!OperatingSystem.IsWindows()) return false;
        return new[]
        {
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86
        }.Select(Environment.GetFolderPath).Any(path => !string.IsNullOrEmpty(path) && File.Exists(Path.Combine(
            path, "Google", "Chrome", "Application", "chrome.exe")));
    }

    private static async Task<PortalRakuyaSession> OpenAsync(
        LocalStore store, string alias, string startUrl, bool usesInstalledChrome, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        alias = PortalRakuyaAccounts.Alias(alias);
        var directory = ProfileDirectory(store, alias, usesInstalledChrome);
        // Fails before the lock is taken when installed Chrome is required but absent.
        if (usesInstalledChrome && !InstalledChromeAvailable())
            throw new NeedsUserException("找不到原本用來連接樂屋的 Chrome。請安裝 Chrome，或在貼文怪獸按「連接或重新登入樂屋」。");
        if (!usesInstalledChrome) await BrowserSession.EnsureInstalledAsync(ct);
        // Taken outside the try, so the catch can release it on any later failure.
        var workerLock = BrowserSession.AcquireWorkerLock(store);
        IPlaywright? playwright = null;
        IBrowserContext? context = null;
        try
        {
            playwright = await Playwright.CreateAsync();
            var options = BrowserSession.LaunchOptions();
            // 沿用上一輪已接受的本機 Chrome；每個樂屋帳號各自保留，不共用也不互相覆蓋。
            if (usesInstalledChrome) { options.Channel = "chrome"; options.ExecutablePath = null; }
            context = await playwright.Chromium.LaunchPersistentContextAsync(directory, options);
            context.SetDefaultTimeout(15_000);
            context.SetDefaultNavigationTimeout(45_000);
            // A persistent profile may restore several pages; all but the first are closed so
            // Check's single-page rule holds from the start.
            var page = context.Pages.FirstOrDefault() ?? await context.NewPageAsync();
            foreach (var extra in context.Pages.Where(p => !ReferenceEquals(p, page)).ToArray())
                await extra.CloseAsync();
            // Built before the first navigation so the extra-page handler is already attached
            // while the start page loads.
            var session = new PortalRakuyaSession(
                playwright, context, workerLock, page, store, alias, usesInstalledChrome);
            // If the load fails or is cancelled, the catch closes the context and releases
            // Playwright and the lock before rethrowing.
            await page.GotoAsync(startUrl,
                new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded }).WaitAsync(ct);
            return session;
        }
        catch
        {
            try { if (context != null) await context.CloseAsync(); }
            finally { playwright?.Dispose(); workerLock.Dispose(); }
            throw;
        }
    }

    private void Check()
    {
        // Throws when the page is closed, when an extra page was ever seen, or when the context
        // holds anything other than exactly one page.
        if (page.IsClosed || extraPage || context.Pages.Count != 1)
            throw new NeedsUserException("樂屋專用視窗已關閉或出現額外分頁，已停止，請重新連接。");
    }

    internal IPage CreationPage()
    {
        Check();
        return page;
    }

    public async Task<PortalRakuyaMemberSnapshot> ReadMemberAsync(
        string expectedEmail, CancellationToken ct, Action<string>? progress = null,
        TimeSpan? interactiveWait = null)
    {
        Check();
        // Cleared before the read and set only after the second Check, so a window change during
        // the read leaves no verified email.
        verifiedEmail = null;
        var snapshot = await PortalRakuyaMemberReader.ReadAsync(
            page, expectedEmail, ct, progress, interactiveWait);
        Check();
        verifiedEmail = snapshot.Email;
        return snapshot;
    }

    public async Task<PortalRakuyaInventorySnapshot> ReadInventoryAsync(
        string expectedEmail, Action<string> progress, CancellationToken ct)
    {
        Check();
        verifiedEmail = null;
        var snapshot = await PortalRakuyaInventoryBrowser.ReadAsync(page, expectedEmail, progress, ct);
        Check();
        verifiedEmail = snapshot.Email;
        return snapshot;
    }

    public async Task<PortalRakuyaEditorSnapshot> ReadEditorAsync(string id, CancellationToken ct)
    {
        Check();
        ct.ThrowIfCancellationRequested();
        var url = $"https://member.rakuya.com.tw/sell/post/edit?ehid={id}";
        // Runs before navigation, so an id it rejects throws without loading any page.
        PortalRakuyaEditorReader.RequireUrl(url, id);
        await page.GotoAsync(url, new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded }).WaitAsync(ct);
        var snapshot = await PortalRakuyaEditorReader.ReadAsync(page, id, ct);
        Check();
        return snapshot;
    }

    public Task<PortalRakuyaStep> ApplyFieldAsync(Guid planId, string key, CancellationToken ct)
    {
        Check();
        var plan = new PortalDrafts(store).Get(planId);
        // A write needs an email verified in this window and a plan whose identity is this
        // account; the photo and save methods use the same gate.
        if (verifiedEmail == null || plan.Identity != new PortalIdentity(PropertyPortal.Rakuya, alias))
            throw new NeedsUserException("請先在這個樂屋專用視窗核對原帳號與完整清單，這次沒有填寫欄位。");
        return new PortalRakuyaFieldWriter(store).ApplyAsync(page, planId, key, verifiedEmail, ct, Check);
    }

    public Task<PortalRakuyaStep> ApplyPhotoAsync(Guid planId, PortalRakuyaStepRequest request, CancellationToken ct)
    {
        Check();
        var plan = new PortalDrafts(store).Get(planId);
        if (verifiedEmail == null || plan.Identity != new PortalIdentity(PropertyPortal.Rakuya, alias))
            throw new NeedsUserException("請先在這個樂屋專用視窗核對原帳號與完整清單，這次沒有移除或上傳照片。");
        return new PortalRakuyaPhotoWriter(store).ApplyAsync(page, planId, request, verifiedEmail, ct, Check);
    }

    public Task<PortalRakuyaStep> SaveAsync(Guid planId, CancellationToken ct)
    {
        Check();
        var plan = new PortalDrafts(store).Get(planId);
        if (verifiedEmail == null || plan.Identity != new PortalIdentity(PropertyPortal.Rakuya, alias))
            throw new NeedsUserException("請先在這個樂屋專用視窗核對原帳號與完整清單，這次沒有儲存網站。");
        return new PortalRakuyaSaveWriter(store).ApplyAsync(page, planId, verifiedEmail, ct, Check);
    }

    private static async Task CloseExtraAsync(IPage page)
    {
        // Ignores Playwright errors such as the page having already closed.
        try { await page.CloseAsync(); }
        catch (PlaywrightException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // The context is closed first; Playwright and the lock are still released if that close
        // throws.
        try { await context.CloseAsync(); }
        finally
        {
            playwright.Dispose();
            workerLock.Dispose();
        }
    }
}
