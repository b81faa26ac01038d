/*
 * Reads an agent's remaining points and open and closed listing counts from the portal's member
 * home page in a Playwright browser, checking them two ways. ReadAsync hooks page events before
 * navigating, so that it only takes counter responses whose requests start after the main frame
 * commits to Home. The first successful response from each counter endpoint gives the expected
 * numbers through Counter. It then polls the rendered text and the visible broker links through
 * Parse. It returns once the page shows those same three numbers for exactly one broker id equal
 * to the expected one, or gives up after twenty seconds.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Playwright;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

public static class Portal591MemberReader
{
	/// <summary>
	/// frame.Url must equal this string exactly for counter requests to be tracked.
	/// </summary>
	private const string Home = "https://user.591.com.tw/";

	/// <summary>
	/// Classifies a URL as the points counter, the inventory counter or neither (null). Only HTTPS
	/// on the default port with the exact API host, no user info and no fragment qualifies. A query
	/// naming both on_ware and closed_ware yields inventory; one naming only on_ware yields null.
	/// </summary>
	private static string? CounterEndpoint(string url)
	{
		if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ||
			uri.Scheme != Uri.UriSchemeHttps || uri.Host != "bff-user.591.com.tw" ||
			!uri.IsDefaultPort || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0) return null;
		if (uri.AbsolutePath == "/v1/account/count") return "points";
		// Unescaping lets percent-encoded field names still match the plain Contains checks.
		string query = Uri.UnescapeDataString(uri.Query);
		return uri.AbsolutePath == "/v1/count" && query.Contains("on_ware", StringComparison.Ordinal) &&
			query.Contains("closed_ware", StringComparison.Ordinal) ? "inventory" : null;
	}

	/// <summary>
	/// The envelope must have status true or the number 1, plus a data object holding name;
	/// otherwise it throws InvalidDataException. The value may be a non-negative JSON number or a
	/// digit-only string such as "42"; -1, 1.5 and "4,2" all reach the final throw.
	/// </summary>
	private static int Counter(JsonElement root, string name)
	{
		if (root.ValueKind != JsonValueKind.Object ||
			!root.TryGetProperty("status", out var status) ||
			(status.ValueKind != JsonValueKind.True &&
				(status.ValueKind != JsonValueKind.Number ||
				 !status.TryGetInt32(out int ok) || ok != 1)) ||
			!root.TryGetProperty("data", out var data) ||
			data.ValueKind != JsonValueKind.Object ||
			!data.TryGetProperty(name, out var value))
			throw new InvalidDataException("591 會員資料沒有成功載入，已停止讀取。");
		if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int count) && count >= 0)
			return count;
		// A string must be ASCII digits only and fit in an int; "99999999999" passes the regex but
		// fails TryParse and falls through to the throw.
		if (value.ValueKind == JsonValueKind.String &&
			System.Text.RegularExpressions.Regex.IsMatch(value.GetString() ?? "", @"\A[0-9]+\z",
				System.Text.RegularExpressions.RegexOptions.CultureInvariant) &&
			int.TryParse(value.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out count))
			return count;
		throw new InvalidDataException("591 點數或物件筆數不是可確認的整數，已停止讀取。");
	}

	/// <summary>
	/// Throws NeedsUserException unless the URL is the HTTPS member home root on the default port,
	/// with no user info and no query.
	/// </summary>
	public static void RequireMemberHome(string url)
	{
		if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ||
			uri.Scheme != Uri.UriSchemeHttps || uri.Host != "user.591.com.tw" || !uri.IsDefaultPort ||
			uri.UserInfo.Length != 0 || uri.AbsolutePath != "/" || uri.Query.Length != 0)
			throw new NeedsUserException("目前不是 591 會員首頁。請先在正確帳號開啟會員首頁，再重新讀取。");
	}
	/// <summary>
	/// Protocol-relative links get an HTTPS scheme first. The path must be /broker plus 1 to 20
	/// digits without a leading zero, with an optional trailing slash, so /broker123/ gives "123"
	/// while /broker0123 or any link with a query gives null.
	/// </summary>
	private static string? BrokerId(string href)
	{
		if (href.StartsWith("//", StringComparison.Ordinal)) href = "https:" + href;
		if (!Uri.TryCreate(href, UriKind.Absolute, out Uri? uri) ||
			uri.Scheme != Uri.UriSchemeHttps || uri.Host != "www.591.com.tw" ||
			!uri.IsDefaultPort || uri.UserInfo.Length != 0 || uri.Query.Length != 0 ||
			uri.Fragment.Length != 0) return null;
		System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(
			uri.AbsolutePath, @"\A/broker(?<id>[1-9][0-9]{0,19})/?\z",
			System.Text.RegularExpressions.RegexOptions.CultureInvariant);
		return m.Success ? m.Groups["id"].Value : null;
	}
	/// <summary>
	/// Zero or several matches both throw, covering a page still loading and an ambiguous layout.
	/// The value must be plain digits or correctly grouped thousands, so "1,234" becomes 1234 while
	/// "12,34" is rejected, and values above int range also throw.
	/// </summary>
	private static int Count(string visibleText, string pattern)
	{
		var matches = System.Text.RegularExpressions.Regex.Matches(
			visibleText, pattern, System.Text.RegularExpressions.RegexOptions.CultureInvariant);
		if (matches.Count != 1)
			throw new InvalidDataException("591 會員資訊還沒載入完整，或畫面格式已改變，請稍後重新讀取。");
		string text = matches[0].Groups["value"].Value;
		if (!System.Text.RegularExpressions.Regex.IsMatch(text, @"\A(?:[0-9]+|[0-9]{1,3}(?:,[0-9]{3})+)\z",
			 System.Text.RegularExpressions.RegexOptions.CultureInvariant) || !int.TryParse(
			 text.Replace(",", ""), NumberStyles.None, CultureInfo.InvariantCulture, out int value))
			throw new InvalidDataException("591 點數或物件筆數不是可確認的數字，已停止讀取。");
		return value;
	}

	/// <summary>
	/// Checks one captured page state without touching the browser. Finding no id yet throws
	/// InvalidDataException, which ReadAsync retries. Two different ids, or an id other than the
	/// expected one, throw NeedsUserException.
	/// </summary>
	public static Portal591MemberSnapshot Parse(
		string url, string visibleText, IEnumerable<string> visibleBrokerLinks,
		string? expectedBrokerId = null)
	{
		RequireMemberHome(url);
		if (expectedBrokerId is not null &&
			!System.Text.RegularExpressions.Regex.IsMatch(
				expectedBrokerId, @"\A[1-9][0-9]{0,19}\z",
				System.Text.RegularExpressions.RegexOptions.CultureInvariant))
			throw new ArgumentException("已連接的 591 帳號識別格式不正確。");
		// Repeated links to one broker collapse to one id, and links that BrokerId rejects are
		// dropped.
		string[] ids = visibleBrokerLinks.Select(BrokerId).OfType<string>().Distinct(StringComparer.Ordinal).ToArray();
		if (ids.Length == 0) throw new InvalidDataException("591 會員資訊仍在載入，尚未讀到可核對的帳號識別。");
		if (ids.Length != 1) throw new NeedsUserException("首頁出現不同的 591 帳號識別，無法確認目前帳號，請回電腦核對。");
		if (expectedBrokerId is not null && ids[0] != expectedBrokerId)
			throw new NeedsUserException("目前 591 帳號與已連接的帳號不同，請先切回正確帳號。");
		// Each count pattern anchors on the page's label text; the listing counts accept ASCII or
		// full-width parentheses.
		return new(ids[0],
			Count(visibleText, @"剩餘點數\s*(?<value>[0-9][0-9,]*)\s*我要繳費"),
			Count(visibleText, @"開啟中的物件\s*[(（]\s*(?<value>[0-9][0-9,]*)\s*[)）]"),
			Count(visibleText, @"關閉中的物件\s*[(（]\s*(?<value>[0-9][0-9,]*)\s*[)）]"));
	}

	/// <summary>
	/// Handlers are attached before GotoAsync so that early counter requests are seen, and the
	/// finally block removes them on every exit.
	/// </summary>
	public static async Task<Portal591MemberSnapshot> ReadAsync(
		IPage page, string expectedBrokerId, CancellationToken ct)
	{
		// Keeps awaiting code from running inline inside the Playwright event handler that calls
		// TrySetResult.
		TaskCompletionSource<IResponse> pointsReady =
			new(TaskCreationOptions.RunContinuationsAsynchronously);
		TaskCompletionSource<IResponse> inventoryReady =
			new(TaskCreationOptions.RunContinuationsAsynchronously);
		// Holds only counter requests issued after a main-frame commit to Home; responses to
		// earlier requests are ignored.
		var freshRequests = new System.Collections.Concurrent.ConcurrentDictionary<IRequest, byte>();
		var responseStatuses = new System.Collections.Concurrent.ConcurrentDictionary<string, int>();
		bool homeCommitted = false;
		EventHandler<IFrame> onFrameNavigated = (_, frame) =>
		{
			if (!ReferenceEquals(frame, page.MainFrame)) return;
			// Each main-frame navigation empties the set, and landing anywhere but Home stops new
			// requests being tracked.
			homeCommitted = frame.Url == Home;
			freshRequests.Clear();
		};
		EventHandler<IRequest> onRequest = (_, request) =>
		{
			if (homeCommitted && request.Method == "GET" &&
				request.ResourceType is "fetch" or "xhr" &&
				CounterEndpoint(request.Url) is not null)
				freshRequests.TryAdd(request, 0);
		};
		EventHandler<IResponse> onResponse = (_, response) =>
		{
			if (!freshRequests.ContainsKey(response.Request)) return;
			string? endpoint = CounterEndpoint(response.Url);
			if (endpoint is null) return;
			// Keeps the latest status per endpoint, failures included, for the timeout message.
			responseStatuses[endpoint] = response.Status;
			if (response.Status < 200 || response.Status >= 300) return;
			// TrySetResult keeps the first successful response and ignores later repeats.
			if (endpoint == "points") pointsReady.TrySetResult(response);
			else inventoryReady.TrySetResult(response);
		};
		page.FrameNavigated += onFrameNavigated;
		page.Request += onRequest;
		page.Response += onResponse;
		try
		{
			ct.ThrowIfCancellationRequested();
			await page.GotoAsync(Home, new PageGotoOptions
			{
				WaitUntil = WaitUntilState.DOMContentLoaded
			});
			RequireMemberHome(page.Url);
			// WaitAsync throws TimeoutException after 20 seconds, handled below, or cancels
			// through ct.
			var responses = await Task.WhenAll(pointsReady.Task, inventoryReady.Task)
				.WaitAsync(TimeSpan.FromSeconds(20), ct);
			// Index 0 is points and 1 is inventory, following the WhenAll argument order.
			using var points = JsonDocument.Parse(await responses[0].TextAsync());
			using var inventory = JsonDocument.Parse(await responses[1].TextAsync());
			int expectedPoints = Counter(points.RootElement, "common_coin");
			int expectedOpen = Counter(inventory.RootElement, "on_ware");
			int expectedClosed = Counter(inventory.RootElement, "closed_ware");
			// Polling gets its own 20-second budget, with 300 ms between attempts.
			var deadline = DateTimeOffset.UtcNow.AddSeconds(20);
			while (DateTimeOffset.UtcNow < deadline)
			{
				ct.ThrowIfCancellationRequested();
				RequireMemberHome(page.Url);
				// URL, text and links come from a single evaluation, so they describe the same
				// moment; links with no client rects are left out.
				string text = await page.EvaluateAsync<string>(
					@"() => JSON.stringify({url:location.href,text:document.body.innerText,
  brokerLinks:Array.from(document.querySelectorAll('a[href]')).filter(a => a.getClientRects().length > 0 && /^https:\/\/www\.591\.com\.tw\/broker[1-9][0-9]*\/?$/.test(a.href)).map(a => a.href)})");
				MemberDom snapshot = DataJson.Deserialize<MemberDom>(text)!;
				// A URL differing from the captured one means the page moved during the read.
				if (page.Url != snapshot.Url)
					throw new NeedsUserException("591 頁面已切換，請回會員首頁重新讀取。");
				// InvalidDataException means not fully rendered yet and is retried, while
				// NeedsUserException stops at once; numbers that disagree also lead to another
				// attempt.
				try
				{
					var observed = Parse(
						snapshot.Url, snapshot.Text, snapshot.BrokerLinks, expectedBrokerId);
					if (observed.Points == expectedPoints &&
						observed.OpenCount == expectedOpen &&
						observed.ClosedCount == expectedClosed) return observed;
				}
				catch (InvalidDataException) { }
				await Task.Delay(300, ct);
			}
			throw new NeedsUserException("591 畫面尚未顯示完整點數與物件筆數，已停止；請稍後重試。");
		}
		catch (TimeoutException)
		{
			// Reports each endpoint's last HTTP status, or that none arrived, telling a missing
			// response from a failed one.
			string Status(string key) =>
				responseStatuses.TryGetValue(key, out int status) ? status.ToString(CultureInfo.InvariantCulture) : "尚未收到";
			throw new NeedsUserException(
				$"591 點數與物件筆數尚未載入完成，已停止（點數回應：{Status("points")}；物件回應：{Status("inventory")}）。請確認登入與網路後重試。");
		}
		catch (JsonException)
		{
			// JsonDocument.Parse raises this for a counter response body that is not valid JSON.
			throw new NeedsUserException("591 會員資料格式已改變，已停止；請更新程式後重試。");
		}
		finally
		{
			page.FrameNavigated -= onFrameNavigated;
			page.Request -= onRequest;
			page.Response -= onResponse;
		}
	}
	private sealed record MemberDom(string Url, string Text, string[] BrokerLinks);
}
