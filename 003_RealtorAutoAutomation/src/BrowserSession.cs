/*
 * Opens and owns the Chromium profile that holds one imported Facebook account, under an exclusive
 * worker.lock file in the workspace. Three launchers lead into OpenSessionAsync: the normal one
 * refuses held accounts, the recovery one skips that check, and the cleanup one re-checks the
 * cleanup plan. OpenSessionAsync installs Chromium, takes the lock, launches the persistent
 * context and keeps exactly one work page and one identity page. The session holds the lock and
 * the Playwright driver until DisposeAsync. The exception types form one hierarchy under
 * NeedsUserException, so callers must catch the subclasses first.
 */
using System.Runtime.CompilerServices;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

/// <summary>Raised when a session needs the human.</summary>
public class NeedsUserException(string message) : Exception(message)
{
    public NeedsUserException(string message, ShareReadbackIssue issue) : this(message)
        => ShareReadbackIssue = issue;

    /// <summary>
    /// Null when the exception is built with the message-only constructor.
    /// </summary>
    public ShareReadbackIssue? ShareReadbackIssue { get; }
}

/// <summary>Another browser session owns the Facebook profile; this session did not act.</summary>
public sealed class BrowserWorkerBusyException : NeedsUserException
{
    public BrowserWorkerBusyException() : base("Facebook 專用瀏覽器正在處理其他工作。") { }
}

/// <summary>An imported account may have changed.</summary>
public sealed class AccountVerificationException(string message, string? accountId = null,
    bool requiresPerson = false) : NeedsUserException(message)
{
    /// <summary>
    /// Encoded again from the account id and message each time it is read.
    /// </summary>
    public string? PauseReason => FacebookAccountPause.Encode(accountId, Message);
    public bool RequiresPerson { get; } = requiresPerson;
}

/// <summary>
/// The app-owned Chromium session.
/// </summary>
public sealed class BrowserSession : IAsyncDisposable
{
    // Each launch uses a fresh CDP session. Keep the imported account identity with that
    // exact context so a listing witness cannot be credited from the wrong account after
    // an account switch or any future multi-context maintenance.
    private static readonly ConditionalWeakTable<Microsoft.Playwright.IBrowserContext,
        FacebookAccount> SessionAccounts = new();

    /// <summary>
    /// Returns null for any page whose context was not opened by a BrowserSession.
    /// </summary>
    internal static string? AccountIdOf(Microsoft.Playwright.IPage page) =>
        SessionAccounts.TryGetValue(page.Context, out var account) ? account.Id : null;

    private readonly Microsoft.Playwright.IPlaywright playwright;
    private readonly FileStream workerLock;
    /// <summary>
    /// Set by the Page event and never cleared in this class. After one extra tab, every later
    /// CheckPagesAsync call fails.
    /// </summary>
    private bool unexpectedPage;

    public Microsoft.Playwright.IBrowserContext Context { get; }
    public Microsoft.Playwright.IPage WorkPage { get; }
    public Microsoft.Playwright.IPage IdentityPage { get; }
    public FacebookAccount Account { get; }
    internal LocalStore Store { get; }
    public string? VerifiedFacebookUserId { get; internal set; }

    private BrowserSession(Microsoft.Playwright.IPlaywright playwright,
        Microsoft.Playwright.IBrowserContext context, FileStream workerLock,
        LocalStore store, FacebookAccount account, Microsoft.Playwright.IPage workPage,
        Microsoft.Playwright.IPage identityPage)
    {
        this.playwright = playwright;
        Context = context;
        this.workerLock = workerLock;
        Store = store;
        Account = account;
        WorkPage = workPage;
        IdentityPage = identityPage;
        // ConditionalWeakTable.Add throws on a duplicate key, so each context must be new. The
        // entry goes away once the context is collected.
        SessionAccounts.Add(context, account);
        // A Facebook confirmation/sign-in can open a third tab. Keep the app pages and
        // close that external page.
        context.Page += (_, page) =>
            { unexpectedPage = true; _ = CloseUnexpectedAsync(page); };
    }

    private static async Task CloseUnexpectedAsync(Microsoft.Playwright.IPage page)
    {
        // A navigation can reuse the popup before this handler runs. Never let the
        // peripheral close race leave an unobserved exception in Playwright.
        try { await page.CloseAsync(); }
        catch (Microsoft.Playwright.PlaywrightException) { }
    }

    public static Task<BrowserSession> OpenAsync(LocalStore store, FacebookAccount account,
        CancellationToken ct)
        => OpenAsync(store, account, background: false, ct);

    public static Task<BrowserSession> OpenAsync(LocalStore store, FacebookAccount account,
        bool background, CancellationToken ct)
    {
        // Durable, non-secret marker written when an imported account changed. Keep every
        // future launcher stopped until the user deliberately connects this account again.
        if (store.IsFacebookAccountHeld(account.Id))
            throw new NeedsUserException("此 Facebook 帳號的任務已暫停，等待確認帳號恢復。");
        // The hold check throws synchronously, before Chromium is installed or the lock is taken.
        return OpenSessionAsync(store, account, background, ct);
    }

    /// <summary>
    /// Recovery launch: opens a background session without the account-hold check.
    /// </summary>
    internal static Task<BrowserSession> OpenForRecoveryAsync(LocalStore store,
        FacebookAccount account, CancellationToken ct)
        => OpenSessionAsync(store, account, background: true, ct);

    internal static Task<BrowserSession> OpenForCleanupAsync(LocalStore store,
        FacebookAccount account, ScheduledTask task, CancellationToken ct)
    {
        // Checked just before launching: paused deletions, a non-priority task, or an account that
        // differs from the original plan all stop the launch.
        var cleanup = new PropertyCleanup(store);
        // Repeat the delivery check here as well, so no future caller that supplies
        // a persisted task directly can use a manually altered account credential.
        if (cleanup.DeletionsPaused || !cleanup.IsPriorityListing(task)
            || cleanup.OriginalPlan(task)?.AccountId != account.Id)
            throw new NeedsUserException("原清理目標已變更或刪除已暫停。");
        return OpenSessionAsync(store, account, background: false, ct);
    }

    private static async Task<BrowserSession> OpenSessionAsync(LocalStore store,
        FacebookAccount account, bool background, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Installation runs before the lock is taken, so a first download does not hold the
        // profile.
        await EnsureInstalledAsync(ct);
        // Taken outside the try block. If the lock is busy, BrowserWorkerBusyException escapes
        // with nothing to clean up. Once the lock is held, any later failure releases it in the
        // catch.
        var workerLock = AcquireWorkerLock(store);
        Microsoft.Playwright.IPlaywright? playwright = null;
        Microsoft.Playwright.IBrowserContext? context = null;
        try
        {
            playwright = await Microsoft.Playwright.Playwright.CreateAsync();
            var options = LaunchOptions();
            // Overrides the visible default from LaunchOptions. Background sessions run headless.
            options.Headless = background;
            context = await playwright.Chromium.LaunchPersistentContextAsync(
                account.UserDataDir, options);
            // Actions time out after 15 seconds and navigations after 45 seconds.
            context.SetDefaultTimeout(15_000);
            context.SetDefaultNavigationTimeout(45_000);
            // A persistent profile can restore earlier tabs. The first one is reused and the rest
            // are closed, leaving one work page.
            var work = context.Pages.FirstOrDefault() ?? await context.NewPageAsync();
            foreach (var page in context.Pages.Where(p => p != work).ToArray())
                await page.CloseAsync();
            // The second and last app tab, which matches the two-tab limit enforced by
            // CheckPagesAsync.
            var identity = await context.NewPageAsync();
            return new BrowserSession(playwright, context, workerLock, store, account, work, identity);
        }
        catch
        {
            // Playwright's idiomatic startup/cleanup pair. CloseAsync also stops the CLI, but a
            // failure before a context exists can leave the driver process alive unless disposed.
            try { if (context is not null) await context.CloseAsync(); }
            finally { playwright?.Dispose(); workerLock.Dispose(); }
            throw;
        }
    }

    /// <summary>Installs Playwright's Chromium when it is missing.</summary>
    public static async Task EnsureInstalledAsync(CancellationToken ct)
    {
        // A separate driver instance, used only to read Chromium's executable path and disposed on
        // exit.
        var playwright = await Microsoft.Playwright.Playwright.CreateAsync();
        try
        {
            // Program.Main returns the installer's exit code. Any non-zero code asks the user to
            // reconnect. The token only cancels the task before it starts.
            if (!File.Exists(Environment.GetEnvironmentVariable("REALTORAUTO_CHROMIUM") ?? playwright.Chromium.ExecutablePath)
                && await Task.Run(() => Microsoft.Playwright.Program.Main(
                    ["install", "chromium"]), ct) != 0)
                throw new NeedsUserException("首次瀏覽器下載未完成，請檢查網路後重新連接。");
        }
        finally { playwright?.Dispose(); }
    }

    public static FileStream AcquireWorkerLock(LocalStore store)
    {
        try
        {
            // FileShare.None makes a second open fail while this handle is alive. The lock is the
            // open handle, not the file's existence, and disposing the stream releases it.
            return new FileStream(
                Path.Combine(store.Workspace, "worker.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException ex) when ((ex.HResult & 0xffff) is 32 or 33)
        {
            throw new BrowserWorkerBusyException();
        }
    }

    /// <summary>
    /// Waits until the worker lock is free, notifying once when it has to wait.
    /// </summary>
    internal static async Task<FileStream> WaitForWorkerLockAsync(LocalStore store,
        Action waiting, CancellationToken ct)
    {
        bool notified = false;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try { return AcquireWorkerLock(store); }
            catch (BrowserWorkerBusyException)
            {
                // The waiting callback runs at most once, on the first busy attempt.
                if (!notified) { waiting(); notified = true; }
                // Polls every 350 ms. Cancellation during the delay throws instead of returning.
                await Task.Delay(350, ct);
            }
        }
    }

    internal static Microsoft.Playwright.BrowserTypeLaunchPersistentContextOptions LaunchOptions() => new()
    {
        Headless = false,
        Channel = "chromium",
        // REALTORAUTO_CHROMIUM, when set, names an installed Chromium to use instead of Playwright's download.
        ExecutablePath = Environment.GetEnvironmentVariable("REALTORAUTO_CHROMIUM"),
        Locale = "zh-TW",
        TimezoneId = "Asia/Taipei",
        ViewportSize = new() { Width = 1360, Height = 900 },
        AcceptDownloads = false
    };

    /// <summary>The authorized limit is two tabs; the app fixes one work page and one identity page.</summary>
    public async Task CheckPagesAsync()
    {
        // Either a page opened since launch or more than two pages now open counts as a breach.
        if (unexpectedPage || Context.Pages.Count > 2)
        {
            // Everything except the two app pages is closed before the user is asked to step in.
            foreach (var page in Context.Pages.Where(p => p != WorkPage && p != IdentityPage).ToArray())
                await page.CloseAsync();
            throw new NeedsUserException("Facebook 開啟額外分頁，已停止操作。最多允許兩個分頁。");
        }
        if (WorkPage.IsClosed || IdentityPage.IsClosed)
            throw new NeedsUserException("作業分頁已關閉。");
    }

    public async ValueTask DisposeAsync()
    {
        // Driver disposal and lock release run even if closing the context throws, so a later
        // session can still take the profile.
        try { await Context.CloseAsync(); }
        finally { playwright.Dispose(); workerLock.Dispose(); }
    }
}
