using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

/// <summary>Correlates Meta's own picker responses with the already-clicked selector, without replaying or querying it.</summary>
internal sealed class MarketplacePickerFeedback : IDisposable
{
    private IPage page;
    private string? serverMessage;
    private int restricted;
    private long retryAt;   // Unix milliseconds; zero means no server throttle, not an epoch instant.
    private readonly ConcurrentDictionary<IRequest, byte> pickerRequests = new();
    private readonly ConcurrentQueue<Task> responses = new();
    internal enum PickerReply { None, LoadError, Throttled, Restricted }
    private static readonly Regex Restriction = new(
        "(?:你|您)暫時遭到封鎖|(?:你|您)已被暫時停用此功能|(?:你|您)過度使用了這項功能|限制你進行某些活動|你暫時無法使用這項功能|" +
        "you(?:['’]re| are) temporarily blocked|we limit how often you|misusing this feature by going too fast",
        RegexOptions.IgnoreCase);
    private static readonly Regex Throttle = new("rate limit(?:ed| exceeded)|too many requests|操作太過頻繁|請求過於頻繁|請求過多", RegexOptions.IgnoreCase);
    public MarketplacePickerFeedback(IPage page) { this.page = page; }
    internal void Start() { page.Request += OnRequest; page.Response += OnResponse; }
    /// <summary>Unsubscribes from the live browser page. Large-run work must not retain every Playwright request and response object.</summary>
    public void Dispose() { page.Request -= OnRequest; page.Response -= OnResponse; }

    private void OnRequest(object? sender, IRequest request)
    {
        try
        {
            if (!Uri.TryCreate(request.Url, UriKind.Absolute, out var uri) || uri.Scheme != "https" ||
                uri.Host != "www.facebook.com" || uri.AbsolutePath.TrimEnd('/') != "/api/graphql" ||
                request.Method != "POST" || request.Frame != page.MainFrame ||
                !request.Headers.TryGetValue("x-fb-friendly-name", out var name) ||
                !Regex.IsMatch(name, "Marketplace.*(?:Cross.?Post|MorePlaces|List.*Group|Group.*List|Multi.?Post|PostToGroup|Multi.?Location)", RegexOptions.IgnoreCase)) return;
            pickerRequests.TryAdd(request, 0);
        }
        catch (PlaywrightException) { }   // The target may close while Playwright is reporting the request.
    }

    private void OnResponse(object? sender, IResponse response)
    {
        // Match the exact request that was seen. A body-less GraphQL response must not steal an unrelated pending read.
        if (pickerRequests.TryRemove(response.Request, out _)) responses.Enqueue(ReadResponseAsync(response));
    }

    private async Task ReadResponseAsync(IResponse response)
    {
        try
        {
            if (response.Status == 429)
            {
                response.Headers.TryGetValue("retry-after", out var retry);
                RecordThrottle(retry);
            }
            else if (!response.Ok)
            {
                Volatile.Write(ref serverMessage, $"Facebook 載入社團選單時回傳 HTTP {response.Status}");
                return;
            }
            var outcome = ClassifyResponse(await response.TextAsync(), out var code, out var detail);
            if (outcome == PickerReply.Restricted) Interlocked.Exchange(ref restricted, 1);
            if (outcome == PickerReply.Throttled && response.Status != 429)
            {
                response.Headers.TryGetValue("retry-after", out var retry);
                RecordThrottle(retry);
            }
            if (outcome == PickerReply.LoadError)
            {
                var generic = code is null ? "Facebook 回報載入社團選單失敗" : $"Facebook 回報載入社團選單失敗（錯誤代碼 {code}）";
                Volatile.Write(ref serverMessage, detail is null ? generic : generic + "。" + detail);
            }
        }
        catch (Exception ex) when (ex is PlaywrightException or InvalidOperationException or OperationCanceledException) { }
    }

    internal static DateTimeOffset RetryAt(string? header, DateTimeOffset now)
    {
        var minimum = now + SchedulerQueue.PickerRetryInterval;
        return RetryConditionHeaderValue.TryParse(header, out var condition)
            ? ((condition.Date ?? now + condition.Delta!.Value) is var at && at > minimum ? at : minimum)
            : now.AddHours(2);  // No server delay was reported, so use a conservative local cooldown.
    }

    private void RecordThrottle(string? retry)
    {
        var candidate = RetryAt(retry, DateTimeOffset.UtcNow).ToUnixTimeMilliseconds();
        while (true)
        {
            var current = Interlocked.Read(ref retryAt);
            if (current >= candidate || Interlocked.CompareExchange(ref retryAt, candidate, current) == current) return;
        }
    }

    /// <summary>Recognizes the exact response envelope this picker returns. Non-error results leave detection to the DOM.</summary>
    internal static PickerReply ClassifyResponse(string json) => ClassifyResponse(json, out _);
    internal static PickerReply ClassifyResponse(string json, out int? code) => ClassifyResponse(json, out code, out _);
    internal static PickerReply ClassifyResponse(string json, out int? code, out string? detail)
    {
        code = null; detail = null;
        if (json.Length > 2_000_000) return PickerReply.None;
        var verdict = PickerReply.None;
        foreach (var rawLine in json.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var line = rawLine.Trim();
            if (line.StartsWith("for (;;);", StringComparison.Ordinal)) line = line[9..].TrimStart();
            if (!line.StartsWith('{')) continue;
            try
            {
                using var document = JsonDocument.Parse(line);
                if (!document.RootElement.TryGetProperty("errors", out var errors) ||
                    errors.ValueKind != JsonValueKind.Array) continue;
                foreach (var err in errors.EnumerateArray())
                {
                    if (err.ValueKind != JsonValueKind.Object) continue;
                    if (verdict == PickerReply.None) verdict = PickerReply.LoadError;
                    code ??= ErrorCode(err);
                    var extensions = err.TryGetProperty("extensions", out var state) && state.ValueKind == JsonValueKind.Object ? state : default;
                    if (extensions.ValueKind == JsonValueKind.Object) code ??= ErrorCode(extensions);
                    foreach (var container in new[] { err, extensions })
                    {
                        if (container.ValueKind != JsonValueKind.Object) continue;
                        foreach (var field in new[] { "error_user_msg", "description", "error_user_title", "summary", "message" })
                        {
                            if (!container.TryGetProperty(field, out var value)) continue;
                            if (value.ValueKind == JsonValueKind.Object && value.TryGetProperty("text", out var text)) value = text;
                            if (value.ValueKind != JsonValueKind.String) continue;
                            var s = value.GetString()!.Trim();
                            if (Restriction.IsMatch(s)) return PickerReply.Restricted;
                            if (Throttle.IsMatch(s)) verdict = PickerReply.Throttled;
                            if (detail is null)
                            {
                                var len = s.Length;
                                if (len > 0 && len <= 200 && !Regex.IsMatch(s, @"https?:|[{}@=]|\d{7,}|[A-Za-z0-9_-]{28,}|[\r\n]")) detail = s;
                            }
                        }
                    }
                }
            }
            catch (JsonException) { }
        }
        return verdict;
    }
    private static int? ErrorCode(JsonElement err)
        => err.TryGetProperty("code", out var c) && int.TryParse(c.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n > 0 ? n : null;

    internal async Task<string?> CheckAsync(ILocator seller, IJSHandle observation, bool pickerMissing)
    {
        var notices = await observation.EvaluateAsync<string[]>("o=>o.read()");
        var pending = Task.WhenAll(responses.ToArray());
        try { await pending.WaitAsync(TimeSpan.FromSeconds(2)); }
        catch (TimeoutException) { }
        if (Volatile.Read(ref restricted) != 0 || notices.Any(s => Restriction.IsMatch(s)))
            throw new AccountVerificationException("Facebook 顯示因過度使用而暫時功能受限。已停止操作，等待 Facebook 解除限制。",
                BrowserSession.AccountIdOf(page), requiresPerson: false);
        // If no throttle was recorded after the response wait, Facebook may have reported the rejection in DOM text instead.
        if (Interlocked.Read(ref retryAt) == 0 && notices.Any(s => Throttle.IsMatch(s))) RecordThrottle(null);
        if (Interlocked.Read(ref retryAt) is { } throttled && throttled > 0)
            throw new SharePickerThrottleException(DateTimeOffset.FromUnixTimeMilliseconds(throttled));
        if (Volatile.Read(ref serverMessage) is { } message) return message;
        if (notices.Any(s => Regex.IsMatch(s, @"發生錯誤|出了點問題|無法載入|something went wrong|couldn.t load", RegexOptions.IgnoreCase)))
            return "Facebook 顯示社團選單載入失敗";
        if (pickerMissing && await seller.IsVisibleAsync() &&
            await page.GetByRole(AriaRole.Checkbox).Filter(new() { Visible = true }).CountAsync() == 0)
            return "點擊後仍停在「你的商品」，Facebook 沒有顯示可選社團";
        return null;
    }

    /// <summary>Opens a listener with the row click, so a fast rejection cannot be missed between two JavaScript calls.</summary>
    internal static Task<IJSHandle> ObserveAsync(ILocator seller) => seller.EvaluateHandleAsync(@"seller=>{
  const selector='[role=alert],[role=status],[aria-live=assertive],[role=alertdialog],[role=dialog]';
  const messages=()=>[...document.querySelectorAll(selector)].filter(e=>e!==seller && !e.contains(seller) &&
    e.getClientRects().length && !e.closest('[aria-hidden=true]')).map(e=>(e.innerText||'').trim()).filter(s=>s && s.length<=450);
  const baseline=new Set(messages()), found=new Set();
  const collect=()=>{for(const s of messages())if(!baseline.has(s) && found.size<12)found.add(s);};
  const observer=new MutationObserver(collect);
  observer.observe(document.body,{subtree:true,childList:true,characterData:true,attributes:true,attributeFilter:['hidden','aria-hidden','role']});
  return {read:()=>{collect();return [...found];},stop:()=>observer.disconnect()};
}");
}
