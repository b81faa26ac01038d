/*
 * Opens a persistent browser profile for one social-network account and runs two flows. The status
 * flow loads the account-status page, reports each status change through callbacks, and keeps
 * watching until the window closes or a result settles. The connect flow has the user log in on
 * one tab while a second, local helper tab waits for button clicks. It reads and re-checks the
 * identity, registers the binding in LocalStore, and records each stage in connection.json. Both
 * flows hold a worker lock for as long as the browser is open and dispose the context in a finally
 * block.
 */
using System.Diagnostics;
using System.Net;
using Microsoft.Playwright;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

public static class AccountConnection
{
	/// <summary>
	/// Returns true only when ShowStatusAsync confirms a Healthy status for this same account. It
	/// returns false when the user closes the window or when the check ends early.
	/// </summary>
	public static async Task<bool> OpenStatusAsync(
		LocalStore store,
		FacebookAccount account,
		Action opened,
		CancellationToken ct,
		Action? waiting = null,
		Action<FacebookCheck>? checkedStatus = null)
	{
		await BrowserSession.EnsureInstalledAsync(ct);
		// The waiting callback is passed to the lock wait so callers can show that another job
		// holds the browser.
		using var workerLock = await BrowserSession.WaitForWorkerLockAsync(store, () => waiting?.Invoke(), ct);
		// The check runs after the lock is taken, so an account removed while this call was
		// waiting is refused before its profile opens.
		if (!store.GetAccounts(false).Contains(account)) throw new NeedsUserException("這個 Facebook 帳號已移除。請回到首頁查看目前已連接的帳號。");
		using var playwright = await Playwright.CreateAsync();
		var context = await playwright.Chromium.LaunchPersistentContextAsync(account.UserDataDir, BrowserSession.LaunchOptions());
		try
		{
			// Both delegates count as a match only when the store maps the profile URL plus
			// numeric ID back to this account's Id. The second delegate reads the numeric ID live
			// from the browser each time it is called.
			return await ShowStatusAsync(context, opened, ct,
				FacebookProfileCard.Load(store, account)?.Name ?? account.DisplayName, checkedStatus,
				id => store.FindFacebookAccount(new(account.ProfileUrl, id)) == account.Id,
				async () => account.Id == store.FindFacebookAccount(new(account.ProfileUrl, await HardStopGuard.ReadNumericIdAsync(context))));
		}
		finally { await context.DisposeAsync(); }
	}
	internal static async Task<bool> ShowStatusAsync(
		IBrowserContext context,
		Action opened,
		CancellationToken ct,
		string? name = null,
		Action<FacebookCheck>? checkedStatus = null,
		Func<string, bool>? matchesId = null,
		Func<Task<bool>>? verifyBoundSession = null)
	{
		ct.ThrowIfCancellationRequested();
		// Reuses the window's first tab, so a persistent profile does not gain an extra tab on
		// each check.
		var page = context.Pages.FirstOrDefault() ?? await context.NewPageAsync();
		await page.BringToFrontAsync();
		await page.GotoAsync("https://www.facebook.com/account_status/", new()
		{ WaitUntil = WaitUntilState.Commit, Timeout = 45_000 });
		// Called as soon as navigation commits, before any status is read, so the caller can react
		// while the page is still loading.
		opened();
		FacebookCheck? result = null;
		if (name is not null && !page.IsClosed)
		{
			if (verifyBoundSession is not null)
			{
				try
				{
					// Gives the page up to 6.5 s to render its main region. On timeout it proceeds
					// anyway, and the readers below handle a partial page.
					await page.GetByRole(AriaRole.Main).First.WaitForAsync(
						new() { Timeout = 6_500 });
				}
				catch (TimeoutException)
				{
				}
				// A group restriction ends the check at once, but only after the visible session
				// is confirmed to be the bound account.
				if (await verifyBoundSession()
					&& await FacebookRecoveryProbe.ReadActiveGroupRestrictionAsync(page, name) is { } groupRestriction)
				{
					checkedStatus?.Invoke(groupRestriction);
					return false;
				}
			}
			result = await MarketplaceAccountStatus.ReadAsync(
				page, name, ct, matchesId, verifyBoundSession);
			checkedStatus?.Invoke(result);
		}
		// Measures how long the current result has stayed unchanged. It drives the 2 s re-read
		// spacing and the 8 s and 60 s thresholds below.
		var visibleSince = Stopwatch.StartNew();
		var nextDetailRead = TimeSpan.Zero;

		// Polls every 350 ms until the user closes every tab, which ends with false.
		while (context.Pages.Count > 0)
		{
			if (name is not null
				&& !page.IsClosed
				&& context.Pages.Count == 1
				&& MarketplaceAccountStatus.OnDetail(page))
			{
				try
				{
					// Default overuse is a sticky minimum; a restriction dialog overrides it immediately.
					FacebookCheck? detailWins = result;
					// A block dialog turns any non-Restricted result into Overuse. Otherwise an
					// Inconclusive result is re-read at most once every 2 s.
					if (result?.Result != FacebookCheckResult.Restricted
						&& await MarketplaceAccountStatus.BlockDialog(page).CountAsync() > 0)
						detailWins = MarketplaceAccountStatus.Overuse(name);
					else if (result?.Result == FacebookCheckResult.Inconclusive
						&& visibleSince.Elapsed >= nextDetailRead)
					{
						detailWins = await MarketplaceAccountStatus.ReadAsync(
							page, name, ct, matchesId, verifyBoundSession);
						nextDetailRead = visibleSince.Elapsed + TimeSpan.FromSeconds(2);
					}
					// Only a real change is reported. Restarting the clock means the 8 s and 60 s
					// windows count from the latest change.
					if (detailWins != result && detailWins is not null)
					{
						result = detailWins;
						checkedStatus?.Invoke(detailWins);
						visibleSince.Restart();
						nextDetailRead = TimeSpan.Zero;
					}
					// A shown detail page that stays inconclusive may be a hard checkpoint; run
					// the hard-stop gate and release the window.
					if (result?.Result == FacebookCheckResult.Inconclusive
						&& visibleSince.Elapsed >= TimeSpan.FromSeconds(60)
						&& verifyBoundSession is not null
						&& MarketplaceAccountStatus.OnDetail(page))
					{
						// When the hard-stop check returns without throwing, the Inconclusive
						// result is reported and the window is released. A verification that needs
						// a person retries every second instead, because the 60 s condition still
						// holds on the next pass.
						try
						{
							await HardStopGuard.CheckPageAsync(page, false);
						}
						catch (AccountVerificationException ex) when (ex.RequiresPerson)
						{
							// Verification is a wait-and-retry state; never release the window for it.
							await Task.Delay(1000, ct);
							continue;
						}
						checkedStatus?.Invoke(new(
							FacebookCheckResult.Inconclusive,
							"尚未讀到 Marketplace 權限，查詢視窗已釋放，其他排程可以繼續。"));
						return false;
					}
					// A Healthy or Restricted result that stays unchanged for 8 s is settled here.
					// It is settled only while the bound identity still matches and a single
					// detail tab is open.
					if (verifyBoundSession is not null
						&& visibleSince.Elapsed >= TimeSpan.FromSeconds(8)
						&& result?.Result is FacebookCheckResult.Healthy or FacebookCheckResult.Restricted
						&& MarketplaceAccountStatus.OnDetail(page)
						&& context.Pages.Count == 1)
					{
						if (!await verifyBoundSession())
						{
							checkedStatus?.Invoke(new(
								FacebookCheckResult.Inconclusive,
								"目前顯示的 Facebook 身分與原帳號不同。"));
							return false;
						}
						var current = await MarketplaceAccountStatus.ReadAsync(
							page, name, ct, matchesId, verifyBoundSession);
						if (current != result) checkedStatus?.Invoke(current);
						// Restricted settles as false. For example, Healthy seen, 8 s pass, a
						// re-read still gives Healthy, the identity still matches and one detail
						// tab is open, so the result is true.
						return current.Result == FacebookCheckResult.Healthy
							&& await verifyBoundSession()
							&& MarketplaceAccountStatus.OnDetail(page)
							&& context.Pages.Count == 1;
					}
				}
				catch (PlaywrightException) when (page.IsClosed
					|| !MarketplaceAccountStatus.OnDetail(page))
				{
				}
			}
			await Task.Delay(350, ct);
		}
		return false;
	}

	public static async Task<FacebookAccount> ConnectSlotAsync(
		LocalStore store, int number, CancellationToken ct, Action<string>? status = null)
	{
		var used = store.GetAccounts(true).Select(a => a.Id).ToHashSet(StringComparer.Ordinal);
		var n = 1;
		string localId;
		// Picks the first free suffix. For example, with number 2 and "facebook-slot-2-1" taken,
		// the first pass yields "-1", which is used; the second yields "facebook-slot-2-2", which
		// is free.
		do localId = $"facebook-slot-{number}-{n++}"; while (used.Contains(localId));
		var label = $"Facebook 帳號 {number}";
		// A RestoreProfileException means the logged-in identity already belongs to a stored
		// account not listed by GetAccounts(false). The connection is retried under that account's
		// id so its own profile directory is reopened.
		try { return await ConnectAsync(store, localId, ct, label, status); }
		catch (RestoreProfileException e) { return await ConnectAsync(store, e.AccountId, ct, label, status); }
	}
	/// <summary>
	/// Re-reads the live identity of each account awaiting identity. When it cannot be read
	/// automatically, the user is sent through the full connect flow for that account before the
	/// new one opens.
	/// </summary>
	static async Task VerifyExistingAccountsAsync(LocalStore store, Action<string>? status, CancellationToken ct)
	{
		foreach (var previous in store.GetAccountsAwaitingIdentity())
		{
			status?.Invoke($"正在核對已連接的「{previous.DisplayName}」，確認後會開啟新帳號的登入視窗。");
			try
			{
				var browser = await BrowserSession.OpenAsync(store, previous, true, ct);
				try
				{
					var current = await HardStopGuard.ReadCurrentIdentityAsync(browser.IdentityPage, ct);
					store.VerifyFacebookAccount(previous.Id, current);
				}
				finally { await browser.DisposeAsync(); }
			}
			catch (Exception ex) when (ex is NeedsUserException or InvalidOperationException)
			{
				status?.Invoke($"請先在 Facebook 視窗確認原帳號「{previous.DisplayName}」。完成後會開啟新帳號的登入視窗。");
				await ConnectAsync(store, previous.Id, ct, $"先確認原帳號「{previous.DisplayName}」");
			}
		}
	}

	public static async Task<FacebookAccount> ConnectAsync(
		LocalStore store, string localId, CancellationToken ct, string? slotLabel = null, Action<string>? status = null)
	{
		PublicProperty.Require(localId, "帳號代稱", 100);
		// The check of existing accounts runs only when localId is not yet among the stored
		// accounts, that is, before a new binding.
		if (!store.GetAccounts(true).Any(account => account.Id == localId)) await VerifyExistingAccountsAsync(store, status, ct);
		status?.Invoke($"正在開啟「{slotLabel ?? localId}」的 Facebook 登入視窗。");
		await BrowserSession.EnsureInstalledAsync(ct);
		// The profile folder name is a hash of localId, so the same id always reopens the same
		// browser profile.
		var profileDirectory = Path.Combine(store.Workspace, "profiles", DataJson.Hash(localId));
		using var workerLock = BrowserSession.AcquireWorkerLock(store);
		using var playwright = await Playwright.CreateAsync();
		var context = await playwright.Chromium.LaunchPersistentContextAsync(profileDirectory, BrowserSession.LaunchOptions());
		try
		{
			return await ConnectInBrowserAsync(store, localId, context, slotLabel, ct);
		}
		finally
		{
			await context.DisposeAsync();
		}
	}

	internal static async Task<FacebookAccount> ConnectInBrowserAsync(
		LocalStore store, string localId, IBrowserContext context, string? slotLabel, CancellationToken ct)
	{
		context.SetDefaultTimeout(15_000);
		context.SetDefaultNavigationTimeout(45_000);
		var login = context.Pages.FirstOrDefault() ?? await context.NewPageAsync();
		// Only the login tab and the helper tab may exist. Any tab opened later sets
		// extraPageOpened and is closed, which makes the next wait fail.
		foreach (var extra in context.Pages.Where(x => x != login).ToArray()) await extra.CloseAsync();
		var helper = await context.NewPageAsync();
		var extraPageOpened = false;
		context.Page += (_, page) => { extraPageOpened = true; _ = CloseExtraAsync(page); };
		// One 20-minute deadline covers both the login wait and the bind wait.
		var deadline = DateTimeOffset.UtcNow.AddMinutes(20);
		var statusPath = Path.Combine(store.Workspace, "connection.json");
		async Task WaitForAsync(string action)
		{
			while (DateTimeOffset.UtcNow < deadline)
			{
				ct.ThrowIfCancellationRequested();
				if (login.IsClosed || helper.IsClosed) throw new NeedsUserException("Facebook 連接已取消；未變更帳號綁定。");
				if (extraPageOpened) throw new NeedsUserException("連接過程開啟額外分頁，已停止。請保留兩個作業分頁。");
				// The helper page only counts when it is still at about:blank and its body carries
				// the data-action set by the matching button's onclick in Html.
				if (helper.Url == "about:blank"
					&& await helper.Locator("body").GetAttributeAsync("data-action") == action)
					return;
				await Task.Delay(500, ct);
			}
			throw new NeedsUserException("本次連接已等待 20 分鐘，請重新開啟連接入口。");
		}
		// connection.json is overwritten at each stage with the current state, account id,
		// optional profile URL and error, and a timestamp.
		async Task WriteAsync(string state, string? profileUrl = null, string? error = null)
			=> await File.WriteAllTextAsync(statusPath,
				DataJson.Serialize(new
				{
					State = state,
					AccountId = localId,
					ProfileUrl = profileUrl,
					Error = error,
					UpdatedAt = DateTimeOffset.UtcNow,
				}), ct);

		try
		{
			await helper.SetContentAsync(Html("連接 Facebook", "先到 Facebook 分頁登入要連接的帳號，再回來按「已登入，讀取我的帳號」。",
				"已登入，讀取我的帳號", "inspect", slotLabel));
			await login.GotoAsync("https://www.facebook.com/", new()
			{ WaitUntil = WaitUntilState.DOMContentLoaded });
			await login.BringToFrontAsync();
			await WriteAsync("WaitingForLogin");
			Console.WriteLine("請在 Facebook 分頁登入，再回到「貼文怪獸 · 連接 Facebook」按「已登入，讀取我的帳號」。");
			FacebookProfileIdentity identity;
			while (true)
			{
				await WaitForAsync("inspect");
				try
				{
					identity = await HardStopGuard.ReadCurrentIdentityAsync(helper, ct);
					await HardStopGuard.CheckPageAsync(login, false);
					break;
				}
				catch (NeedsUserException ex)
				{
					// The helper is returned to about:blank because WaitForAsync accepts only that
					// URL. The new content arrives without a data-action, so a fresh click is
					// required.
					await helper.GotoAsync("about:blank");
					await helper.SetContentAsync(Html("請完成本機登入", ex.Message, "已處理，重新讀取我的帳號",
						"inspect", slotLabel));
					await WriteAsync("WaitingForLogin", error: ex.Message);
					Console.WriteLine($"Needs User: {ex.Message}");
				}
			}
			var profileUrl = identity.Url;
			FacebookAccount? previously = null;
			try { previously = store.GetAccount(localId); } catch (KeyNotFoundException) { }
			// Only new slot connections check for duplicates. An identity still listed is
			// rejected; one bound to an unlisted stored account is handed back for a restore.
			if (slotLabel is not null && previously is null
				&& store.FindFacebookAccount(identity) is { } previousId)
			{
				if (store.GetAccounts(false).Any(a => a.Id == previousId)) throw new NeedsUserException(
					"這個 Facebook 帳號已經連接。若要新增其他帳號，請在 Facebook 登入畫面切換帳號。");
				throw new RestoreProfileException(previousId);
			}
			FacebookProfileCard? discoveredProfile = null;
			try
			{
				discoveredProfile = await FacebookProfileCard.ReadAsync(helper, profileUrl, ct);
			}
			catch (Exception ex) when (ex is PlaywrightException or TimeoutException or
				IOException or UnauthorizedAccessException)
			{
			}
			var displayName = discoveredProfile?.Name ?? "Facebook 未顯示名稱，請核對下方個人檔案網址。";
			await helper.GotoAsync("about:blank");
			await helper.SetContentAsync(Html("確認綁定身分",
				$"{displayName}\n{profileUrl}\n\n確認這是你要連接的帳號，再按下方按鈕。",
				"綁定這個 Facebook 帳號", "bind", slotLabel));
			await helper.BringToFrontAsync();
			await WriteAsync("AwaitingBindingConfirmation", profileUrl);
			await WaitForAsync("bind");
			// The identity is read again after the bind click. Both numeric ID and URL must match
			// what the user confirmed, so switching accounts in between is refused.
			var finalIdentity = await HardStopGuard.ReadCurrentIdentityAsync(helper, ct);
			if (finalIdentity.NumericId != identity.NumericId || finalIdentity.Url != identity.Url)
				throw new NeedsUserException("確認期間 Facebook 身分已改變，請重新核對帳號。");
			await HardStopGuard.CheckPageAsync(login, false);
			FacebookAccount slot;
			try
			{
				// The display name prefers the existing record's name, then the slot label, then
				// localId. Store conflicts are rethrown as NeedsUserException.
				slot = store.RegisterVerifiedAccount(localId,
					previously?.DisplayName ?? slotLabel ?? localId, finalIdentity);
			}
			catch (InvalidOperationException ex) { throw new NeedsUserException(ex.Message); }
			// Failing to save the profile card does not undo the binding already registered.
			try { discoveredProfile?.Save(store, slot); }
			catch (Exception ex) when (ex is PlaywrightException or TimeoutException or
				IOException or UnauthorizedAccessException)
			{
			}
			await WriteAsync("Connected", profileUrl);
			return slot;
		}
		catch (Exception ex)
		{
			// Records NeedsUser for any failure, including cancellation. CancellationToken.None
			// lets this write still happen when ct has fired.
			await File.WriteAllTextAsync(statusPath,
				DataJson.Serialize(new
				{
					State = "NeedsUser",
					AccountId = localId,
					Error = ex.Message,
					UpdatedAt = DateTimeOffset.UtcNow,
				}), CancellationToken.None);
			throw;
		}
	}

	/// <summary>
	/// Closing can fail if the tab is already gone; that case is ignored.
	/// </summary>
	static async Task CloseExtraAsync(IPage page)
	{
		try { await page.CloseAsync(); } catch (PlaywrightException) { }
	}
	/// <summary>
	/// The title, message, button text and slot label are HTML-encoded. The action text goes into
	/// the onclick handler, which writes it to body data-action and disables the button after one
	/// click.
	/// </summary>
	static string Html(string title, string message, string button, string action, string? slotLabel)
		=> $$"""
<!doctype html><html lang="zh-Hant"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1"><title>貼文怪獸 · {{WebUtility.HtmlEncode(title)}}</title>
<style>body{font:18px/1.8 system-ui,sans-serif;background:#f3f7fb;color:#20354b;margin:0;padding:40px 24px}main{max-width:680px;margin:8vh auto;background:#fff;padding:40px;border-radius:24px}h1{font-size:30px;margin:8px 0 24px}p{white-space:pre-wrap;overflow-wrap:anywhere}small{color:#586d7b}button{font:inherit;min-height:48px;padding:10px 24px;border:0;border-radius:12px;background:#387ba6;color:white;cursor:pointer}button:focus-visible{outline:3px solid #20354b;outline-offset:4px}button:disabled{opacity:.6;cursor:wait}</style></head>
<body><main><small>貼文怪獸 · {{WebUtility.HtmlEncode(slotLabel ?? "Facebook 帳號")}}</small><h1>{{WebUtility.HtmlEncode(title)}}</h1><p>{{WebUtility.HtmlEncode(message)}}</p>
<button type="button" onclick="document.body.dataset.action='{{action}}';this.disabled=true;this.textContent='正在確認…'">{{WebUtility.HtmlEncode(button)}}</button><p><small>密碼與驗證碼只輸入 Facebook 分頁。關閉這個視窗即可取消。</small></p></main></body></html>
""";
	/// <summary>
	/// Carries the stored account id that ConnectSlotAsync reconnects under.
	/// </summary>
	sealed class RestoreProfileException(string id) : Exception("正在開啟這個 Facebook 帳號原本使用的登入視窗。")
	{ public string AccountId { get; } = id; }
}
