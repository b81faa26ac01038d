/*
 * Holds one Playwright persistent browser context on a per-alias profile, with one working page,
 * and routes every portal read and write through that page. OpenAsync takes the worker lock,
 * launches the profile, closes any leftover tabs and opens the member home page. Each public
 * method calls Check before and after it hands the page to the reader or writer helpers. The
 * backfill steps share state: WriteSaleFieldsAsync records the listing id in writingId, and later
 * uploads, save checks and the save must match that id. SaveSaleAsync sets saveAttempted, so every
 * later upload, check or save in the session throws.
 */
using Microsoft.Playwright;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

public sealed class Portal591Session : IAsyncDisposable, IPortal591BackfillBrowser
{
    private readonly IPlaywright playwright;
    private readonly IBrowserContext context;
    private readonly FileStream workerLock;
    private readonly IPage page;
    private readonly string alias;
    /// <summary>
    /// Set once by WriteSaleFieldsAsync and never cleared, so a session can backfill at most one
    /// listing.
    /// </summary>
    private string? writingId;
    /// <summary>
    /// Never reset, so once a save has been tried, every later upload, check or save in the session
    /// refuses.
    /// </summary>
    private bool saveAttempted;
    /// <summary>
    /// Set by the Page event when a new tab opens and never reset, so Check fails for the rest of
    /// the session even after that tab is closed.
    /// </summary>
    private bool extraPage;
    /// <summary>
    /// One list for the session, passed to both UploadAsync and ResolveStagedPhotos.
    /// </summary>
    private readonly List<Portal591StagedPhoto> stagedPhotos = [];

    private Portal591Session(
        IPlaywright playwright, IBrowserContext context, FileStream workerLock, IPage page,
        string alias)
    {
        this.playwright = playwright;
        this.context = context;
        this.workerLock = workerLock;
        this.page = page;
        this.alias = alias;
        // The handler is hooked only here, so tabs that OpenAsync closed earlier do not set the
        // flag. The close runs without being awaited, and CloseExtraAsync swallows Playwright
        // errors.
        context.Page += (_, extra) =>
        {
            extraPage = true;
            _ = CloseExtraAsync(extra);
        };
    }

    /// <summary>
    /// The folder uses a hash of the normalized alias, so the same alias always maps to the same
    /// profile folder.
    /// </summary>
    public static string ProfileDirectory(LocalStore store, string alias) => Path.Combine(
        store.Workspace, "portal-profiles", "591",
        DataJson.Hash(Portal591Accounts.Alias(alias)));

    // 開啟的是本程式專用 profile，不是使用者平常使用的 Chrome profile。
    public static async Task<Portal591Session> OpenAsync(
        LocalStore store, string alias, CancellationToken ct)
    {
        var dir = ProfileDirectory(store, alias);
        ct.ThrowIfCancellationRequested();
        await BrowserSession.EnsureInstalledAsync(ct);
        // The lock is taken before launch, and the catch below releases it if any later step
        // throws.
        var workerLock = BrowserSession.AcquireWorkerLock(store);
        IPlaywright? playwright = null;
        IBrowserContext? context = null;
        try
        {
            playwright = await Playwright.CreateAsync();
            context = await playwright.Chromium.LaunchPersistentContextAsync(
                dir, BrowserSession.LaunchOptions());
            // Values are in milliseconds: 15 s for actions and 45 s for navigation.
            context.SetDefaultTimeout(15000);
            context.SetDefaultNavigationTimeout(45000);
            // A persistent profile can reopen with pages already present. The first page is reused
            // and the others are closed before the constructor hooks the Page event.
            var page = context.Pages.FirstOrDefault() ?? await context.NewPageAsync();
            foreach (var extra in context.Pages.Where(p => p != page).ToArray())
                await extra.CloseAsync();
            var session = new Portal591Session(
                playwright, context, workerLock, page, Portal591Accounts.Alias(alias));
            await page.GotoAsync("https://user.591.com.tw/",
                new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
            return session;
        }
        catch
        {
            // The finally releases Playwright and the lock even if closing the context throws, and
            // then the original exception is rethrown.
            try
            {
                if (context is not null) await context.CloseAsync();
            }
            finally
            {
                playwright?.Dispose();
                workerLock.Dispose();
            }
            throw;
        }
    }

    private void Check()
    {
        // The sticky flag catches tabs that were opened and then closed. The count catches a tab
        // that is still open.
        if (page.IsClosed || extraPage || context.Pages.Count != 1)
            throw new NeedsUserException("591 作業視窗已關閉或出現額外分頁，已停止；請重新連接。");
    }

    internal IPage CreationPage()
    {
        Check();
        return page;
    }

    public async Task<Portal591MemberSnapshot> ReadMemberAsync(
        string? expectedBrokerId, CancellationToken ct)
    {
        Check();
        ct.ThrowIfCancellationRequested();
        var snapshot = await Portal591MemberReader.ReadAsync(page, expectedBrokerId, ct);
        // Checked again after the await because the window can close or a tab can open during the
        // read.
        Check();
        return snapshot;
    }

    public async Task<Portal591InventorySnapshot> ReadInventoryAsync(
        string? expectedBrokerId, Action<string>? progress, CancellationToken ct)
    {
        Check();
        ct.ThrowIfCancellationRequested();
        // This is an exact string compare, so a home URL with a query or fragment is loaded again.
        if (page.Url != "https://user.591.com.tw/")
            await page.GotoAsync("https://user.591.com.tw/",
                new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
        var snapshot = await Portal591InventoryBrowser.ReadAsync(
            page, expectedBrokerId, progress, ct);
        Check();
        return snapshot;
    }

    internal async Task<Portal591InventorySnapshot> ReadCreationInventoryAsync(
        string? expectedBrokerId, CancellationToken ct)
    {
        Check();
        ct.ThrowIfCancellationRequested();
        if (page.Url != "https://user.591.com.tw/")
            await page.GotoAsync("https://user.591.com.tw/",
                new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
        var snapshot = await Portal591InventoryBrowser.ReadForCreationAsync(
            page, expectedBrokerId, progress: null, ct);
        Check();
        return snapshot;
    }

    public async Task<Portal591EditorSnapshot> ReadSaleEditorAsync(
        string id, CancellationToken ct)
    {
        Check();
        ct.ThrowIfCancellationRequested();
        Portal591EditorReader.RequireUrl("https://user.591.com.tw/post/two/sale/" + id, id);
        await page.GotoAsync("https://user.591.com.tw/post/two/sale/" + id,
            new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
        var snapshot = await Portal591EditorReader.ReadAsync(page, id, ct);
        Check();
        return snapshot;
    }

    /// <summary>
    /// Unlike ReadSaleEditorAsync, this reads the page as it stands, with no navigation or
    /// cancellation check first. It allows staged photos and passes the session's staged list to
    /// ResolveStagedPhotos.
    /// </summary>
    public async Task<Portal591EditorSnapshot> ReadCurrentSaleEditorAsync(
        string id, CancellationToken ct)
    {
        Check();
        var snapshot = Portal591EditorWriter.ResolveStagedPhotos(
            await Portal591EditorReader.ReadAsync(page, id, ct, allowLocalPreviews: true),
            stagedPhotos);
        Check();
        return snapshot;
    }

    public async Task CheckSaleEditorAsync(
        PortalDraftPlan plan, Portal591SaleFields fields, CancellationToken ct)
    {
        Check();
        // The plan's account must equal the alias as normalized by Portal591Accounts.Alias when
        // the session opened.
        if (plan.Identity.AccountId != alias)
            throw new InvalidOperationException("591 帳號代稱與這次預覽不符。");
        await Portal591EditorWriter.CheckAsync(page, plan, fields, ct);
        Check();
    }

    public async Task WriteSaleFieldsAsync(
        PortalDraftPlan plan, Portal591SaleFields fields, CancellationToken ct)
    {
        Check();
        if (plan.Identity.AccountId != alias ||
            plan.State != PortalDraftState.Submitted ||
            plan.ExistingId is null || writingId is not null)
            throw new InvalidOperationException("591 代稱、作業紀錄或原編號不符，已停止；不能重複回填。");
        // writingId is set before the write, so a write that throws still blocks a second backfill
        // in this session.
        writingId = plan.ExistingId;
        await Portal591EditorWriter.WriteAsync(page, plan, fields, ct);
        Check();
    }

    public async Task<string[]> UploadSalePhotoAsync(
        string id, PhotoFile photo, string[] previousUrls, CancellationToken ct)
    {
        Check();
        if (writingId != id || saveAttempted)
            throw new InvalidOperationException("這次沒有可上傳照片的回填作業，已停止。");
        var result = await Portal591EditorWriter.UploadAsync(
            page, id, photo, previousUrls, ct, stagedPhotos);
        Check();
        return result;
    }

    public async Task CheckSaveReadyAsync(string id, CancellationToken ct)
    {
        Check();
        if (writingId != id || saveAttempted)
            throw new InvalidOperationException("這次沒有可檢查的原物件儲存作業。");
        await Portal591EditorWriter.CheckSaveReadyAsync(page, id, ct);
        Check();
    }

    public async Task SaveSaleAsync(string id, CancellationToken ct)
    {
        Check();
        if (writingId != id || saveAttempted)
            throw new InvalidOperationException(
                "這次沒有可儲存的回填作業，或已經按過確認修改；不會重送。");
        // The flag is set before SaveAsync, so a save that throws or times out is never sent a
        // second time.
        saveAttempted = true;
        await Portal591EditorWriter.SaveAsync(page, id, ct);
        Check();
    }

    // 額外開出的分頁立即關閉，不在 591 精靈續走。
    private static async Task CloseExtraAsync(IPage page)
    {
        // The tab may already be closed. The extraPage flag has already stopped further work
        // either way.
        try { await page.CloseAsync(); }
        catch (PlaywrightException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Playwright and the lock are released even if closing the context throws.
        try { await context.CloseAsync(); }
        finally { playwright.Dispose(); workerLock.Dispose(); }
    }
}
