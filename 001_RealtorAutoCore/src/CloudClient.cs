/*
 * Wraps one HttpClient that talks JSON to the membership service, sends the session token as a
 * bearer header, and keeps the latest Token, Binding, Member and AiUsage that calls return.
 * LoginAsync sets the token that later calls need. BindAsync sets the Binding that
 * ReleaseDeviceAsync and AuthorizeAsync require. General calls go through RequestAsync.
 * Property-record and photo calls post directly and use RequireFieldSuccess, which can raise
 * FieldConflictException on edit conflicts.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace RealtorAuto.Core;

public sealed class CloudClient : IDisposable
{
    private readonly HttpClient http;
    public string BaseUrl { get; }
    public string? Token { get; private set; }
    public DeviceBinding? Binding { get; set; }
    public MemberStatus? Member { get; private set; }
    public AiUsage? AiUsage { get; private set; }

    public CloudClient(string url, string? token = null, DeviceBinding? binding = null)
    {
        if (!Uri.TryCreate(url.TrimEnd('/') + "/", UriKind.Absolute, out var uri) ||
            uri.UserInfo.Length != 0 ||
            (uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback)))
            throw new ArgumentException("會員服務須使用 HTTPS 網址；本機開發可用 localhost HTTP。");
        BaseUrl = uri.AbsoluteUri;
        // Cookies are off, so the bearer header is the only credential sent. The 75 MiB cap limits
        // buffered response bodies, including downloaded photos.
        http = new(new HttpClientHandler { UseCookies = false })
        {
            BaseAddress = uri,
            Timeout = TimeSpan.FromSeconds(240),
            MaxResponseContentBufferSize = 75L * 1024 * 1024
        };
        Binding = binding;
        SetToken(token);
    }
    /// <summary>
    /// Keeps Token and the Authorization header in step. A null value removes the header.
    /// </summary>
    private void SetToken(string? value)
    {
        Token = value;
        http.DefaultRequestHeaders.Authorization = value is null ? null : new("Bearer", value);
    }

    /// <summary>
    /// Sends a GET when body is null and a JSON POST otherwise. The path must start with "api/" and
    /// contain no "..", so it always resolves under BaseUrl.
    /// </summary>
    public async Task<T> RequestAsync<T>(string path, object? body = null, CancellationToken ct = default)
    {
        if (!path.StartsWith("api/", StringComparison.Ordinal) || path.Contains("..", StringComparison.Ordinal))
            throw new ArgumentException("服務路徑無效。");
        using var response = body is null
            ? await http.GetAsync(path, ct)
            : await http.PostAsJsonAsync(path, body, DataJson.Options, ct);
        if (!response.IsSuccessStatusCode)
        {
            var errorText = await response.Content.ReadAsStringAsync(ct);
            string? error = null;
            // Uses the "error" string from a JSON error body if there is one. A body that is not
            // JSON falls back to the generic message with the status code.
            try { using var failure = JsonDocument.Parse(errorText); if (failure.RootElement.TryGetProperty("error", out var message)) error = message.GetString(); }
            catch (JsonException) { }
            throw new InvalidOperationException(error ?? $"服務未完成請求（HTTP {(int)response.StatusCode}）。");
        }
        // A 204 response returns default, which is null for reference types, rather than trying to
        // parse an empty body.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
            return default!;
        return await response.Content.ReadFromJsonAsync<T>(DataJson.Options, ct)
            ?? throw new InvalidDataException("服務回應為空。");
    }
    /// <summary>
    /// The reply is read as a JsonElement only to confirm success, and its content is discarded.
    /// </summary>
    public Task SendOtpAsync(string email, CancellationToken ct) =>
        RequestAsync<JsonElement>("api/auth/otp", new OtpRequest(email), ct);
    public async Task LoginAsync(string email, string code, CancellationToken ct)
    {
        var result = await RequestAsync<LoginResult>("api/auth/login", new OtpLogin(email, code), ct);
        // The locally held binding survives login only if its Id matches the member's
        // DeviceBindingId. If no binding is held and none is recorded on the member, both sides
        // are null and the check passes.
        if (result.Member.DeviceBindingId != Binding?.Id) Binding = null;
        SetToken(result.Token);
        Member = result.Member;
        // Clears the previous session's quota so it isn't shown until RefreshMemberAsync fetches
        // it again.
        AiUsage = null;
    }
    public async Task<MemberStatus> RefreshMembershipStatusAsync(CancellationToken ct) =>
        Member = await RequestAsync<MemberStatus>("api/me", null, ct);
    public async Task<MemberStatus> RefreshMemberAsync(CancellationToken ct)
    {
        // Member is updated first. If the usage request then fails, Member stays refreshed and
        // AiUsage keeps its old value.
        await RefreshMembershipStatusAsync(ct);
        AiUsage = await RequestAsync<AiUsage>("api/ai/usage", null, ct);
        return Member!;
    }
    public async Task BindAsync(bool rebind, CancellationToken ct)
    {
        // An empty object forces a POST, because a null body would make RequestAsync send a GET.
        var binding = await RequestAsync<DeviceBinding>(rebind ? "api/device/rebind" : "api/device/bind", new { }, ct);
        Binding = binding;
    }
    public async Task ReleaseDeviceAsync(CancellationToken ct)
    {
        var binding = Binding ?? throw new InvalidOperationException("這台電腦尚未綁定。");
        // Binding is cleared only after the server accepts the release, so a failed call leaves
        // the computer shown as still bound.
        Member = await RequestAsync<MemberStatus>("api/device/release", binding, ct);
        Binding = null;
    }

    public Task<FieldPropertyDocument[]> ListFieldAsync(CancellationToken ct = default) =>
        RequestAsync<FieldPropertyDocument[]>("api/field/properties", ct: ct);
    public Task<FieldPropertyDocument> GetFieldAsync(Guid id, CancellationToken ct = default) =>
        RequestAsync<FieldPropertyDocument>($"api/field/properties/{id:D}", ct: ct);
    public async Task<FieldSaveResult> SaveFieldAsync(FieldSaveRequest request, CancellationToken ct = default)
    {
        // Posts directly rather than through RequestAsync so that failures go through
        // RequireFieldSuccess and its conflict handling.
        using var response = await http.PostAsJsonAsync("api/field/properties/save", request, DataJson.Options, ct);
        await RequireFieldSuccess(response, ct);
        return await response.Content.ReadFromJsonAsync<FieldSaveResult>(DataJson.Options, ct)
            ?? throw new InvalidDataException("未收到現場資料同步確認。");
    }
    public async Task<FieldPhotoReceipt> UploadFieldPhotoAsync(
        Guid id, Guid photoId, Guid uploadId, byte[] bytes, string contentType = "image/jpeg", CancellationToken ct = default)
    {
        // Accepts from 1 byte up to 20 × 1024 × 1024 = 20,971,520 bytes. An empty photo is
        // rejected too.
        if (bytes.Length is <= 0 or > 20 * 1024 * 1024) throw new ArgumentException("單張照片必須在20MB以內。");
        using var request = new HttpRequestMessage(HttpMethod.Post, $"api/field/properties/{id:D}/photos/{photoId:D}/upload");
        request.Headers.Add("X-Upload-Id", uploadId.ToString("D"));
        request.Content = new ByteArrayContent(bytes);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        using var response = await http.SendAsync(request, ct);
        await RequireFieldSuccess(response, ct);
        return await response.Content.ReadFromJsonAsync<FieldPhotoReceipt>(DataJson.Options, ct)
            ?? throw new InvalidDataException("未收到照片同步確認。");
    }
    public async Task<byte[]> DownloadFieldPhotoAsync(Guid id, Guid photoId, CancellationToken ct = default)
    {
        using var response = await http.GetAsync($"api/field/properties/{id:D}/photos/{photoId:D}/content", ct);
        await RequireFieldSuccess(response, ct);
        return await response.Content.ReadAsByteArrayAsync(ct);
    }
    private static async Task RequireFieldSuccess(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;
        var text = await response.Content.ReadAsStringAsync(ct);
        // A 409 whose JSON has a "current" property becomes a FieldConflictException. The catch
        // handles only JsonException, so that exception propagates. A 409 without "current", or
        // one that deserializes to null, falls through to the general error.
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            try
            {
                using var conflictJson = JsonDocument.Parse(text);
                if (conflictJson.RootElement.TryGetProperty("current", out _))
                {
                    var conflict = JsonSerializer.Deserialize<FieldConflict>(text, DataJson.Options);
                    if (conflict is not null) throw new FieldConflictException(conflict.Error, conflict.Current);
                }
            }
            catch (JsonException) { }
        }
        // Never show raw nginx, GitHub, ASP.NET, or HTML bodies to the agent.
        string? error = null;
        try { using var json = JsonDocument.Parse(text); if (json.RootElement.TryGetProperty("error", out var message)) error = message.GetString(); }
        catch (JsonException) { }
        throw new InvalidOperationException(error ?? $"同步未完成（HTTP {(int)response.StatusCode}），本機草稿仍保留。");
    }

    private static ResourceUsage Usage(LocalStore store) => new(
        store.GetAccounts(includeRemoved: false).Count,
        new PropertyAutomation(store).EnabledIds().Count,
        store.GetGroups().Count(g => g.Enabled));

    /// <summary>
    /// Reports current usage as three counts: non-archived accounts, enabled listings and enabled
    /// groups. It sends these with the binding's Id and Secret, and adopts the ticket's Member as
    /// the new status.
    /// </summary>
    public async Task<ExecutionTicket> AuthorizeAsync(LocalStore store, CancellationToken ct)
    {
        var binding = Binding ?? throw new InvalidOperationException("請先在「我的」綁定這台電腦。");
        var usage = Usage(store);
        var ticket = await RequestAsync<ExecutionTicket>(
            "api/tickets",
            new TicketRequest(binding.Id, binding.Secret, usage),
            ct);
        Member = ticket.Member;
        return ticket;
    }

    /// <summary>
    /// Reports each relist write before it is made, so the cloud counts it against the member's
    /// plan; a refused report stops the write. The device's usage goes with it, as on a ticket.
    /// </summary>
    public Task ReportMarketplaceRelistResultAsync(MarketplaceRelistExecution execution, LocalStore store, CancellationToken ct) =>
        RequestAsync<object>("api/marketplace/relists", new { execution, usage = Usage(store) }, ct);

    public void Dispose() => http.Dispose();
}

public sealed record MemberStatus(string Id, string Email, string Plan, bool Active, DateTimeOffset ValidUntil,
    int MaxFacebookAccounts, int? MaxProperties, int MaxGroups, int AiLimit, int AiUsed,
    string? DeviceBindingId, DateTimeOffset? RebindAvailableAt, string PeerCode);
/// <summary>
/// LoginAsync takes only Token and Member from this result.
/// </summary>
public sealed record LoginResult(string Token, DateTimeOffset ExpiresAt, MemberStatus Member);
public sealed record OtpRequest(string Email);
public sealed record OtpLogin(string Email, string Code);
/// <summary>One Marketplace relist write of an account under the run's execution ticket.</summary>
public sealed record MarketplaceRelistExecution(string Ticket, string AccountId, DateTimeOffset At);
