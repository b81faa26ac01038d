/*
 * Builds the post text for a listing, checks a prepare request before a post job is created,
 * fingerprints the request, and counts characters under each network's rules. DefaultBody produces
 * a body and Caption appends the disclosure to it. Validate then checks that caption through
 * SocialText, along with the disclosure labels and the photos. Hash reduces the request's content
 * fields to a SHA-256 hex string, and MatchesHash accepts either of two newline variants.
 * SocialJobInfo is the stored job record, and its StateLabel turns state into the text users see.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RealtorAuto.Core;

/// <summary>
/// The three attributed properties are left out of serialized JSON while they hold their default or
/// null value.
/// </summary>
public sealed record SocialJobInfo(
    Guid Id,
    SocialPlatform Platform,
    Guid PropertyId,
    string Title,
    long PriceYuan,
    string Username,
    string ProfileUrl,
    string Caption,
    string Disclosure,
    string[] PhotoHashes,
    string ContentHash,
    SocialJobState State,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    DateTimeOffset? NextCheckAt = null,
    DateTimeOffset? SubmittedAt = null,
    string? PostId = null,
    string? PostUrl = null,
    string? Message = null,
    Guid RequestId = default,
    bool TextVerified = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool DailyRotation = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTimeOffset? DeletionStartedAt = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTimeOffset? DeletedAt = null)
{
    /// <summary>
    /// The deletion timestamps take precedence over State, and DeletedAt takes precedence over
    /// DeletionStartedAt; a Verified job's label also depends on TextVerified.
    /// </summary>
    public string StateLabel => DeletedAt is not null ? "已刪除"
        : DeletionStartedAt is not null ? "刪除結果待確認" : State switch
        {
            SocialJobState.Preview => "尚未確認",
            SocialJobState.Confirmed => "已確認，等待處理",
            SocialJobState.Preparing => "正在準備照片",
            SocialJobState.WaitingForMedia => "等待平台處理照片",
            SocialJobState.Submitted => "已送出，正在查證",
            SocialJobState.Verified => TextVerified ? "已確認發布與文案" : "已確認發布，請核對文案",
            SocialJobState.Unknown => "結果待查證，請不要重送",
            SocialJobState.Failed => "尚未發佈，請查看原因",
            SocialJobState.Cancelled => "已取消",
            _ => "狀態待查詢"
        };
}

/// <summary>Body of a job request made under a fresh execution ticket.</summary>
public sealed record SocialExecutionRequest(string Ticket);
/// <summary>Asks the service to match a job against the post the person found on the platform.</summary>
public sealed record SocialReconcileRequest(string PostUrl);

public static class SocialContent
{
    public static string DefaultBody(PublicProperty facts, SocialPlatform platform)
    {
        // Called only for its check, so any platform other than Instagram or Threads throws before
        // any body is built.
        SocialText.Limit(platform);
        facts.Validate(false);
        // The body is built from what SocialStreetAddress.ForRotation returns, not from the facts
        // passed in.
        return RotationBody(SocialStreetAddress.ForRotation(facts), platform);
    }

    static string RotationBody(PublicProperty facts, SocialPlatform platform)
    {
        // Instagram gets one bracketed line per fact, plus the marketing copy on its own line only
        // when that copy is not blank.
        if (platform == SocialPlatform.Instagram)
        {
            return string.Join('\n', facts.Facts().Select(f => $"【{f.Key}】{f.Value}"))
                + (string.IsNullOrWhiteSpace(facts.MarketingCopy) ? "" : "\n" + facts.MarketingCopy);
        }
        var lines = new List<string> { facts.ListingTitle, $"{facts.DisplayPrice}｜{facts.Region}" };
        if (!string.IsNullOrWhiteSpace(facts.Address)) lines.Add(facts.Address);
        // Blank parts are dropped before joining, so there are no doubled separators; with ping
        // 30, no layout and floor "5F" this gives "30 坪｜5F", and if all three are blank no detail
        // line is added.
        string detail = string.Join("｜", new[]
        {
            facts.BuildingPing is { } ping ? $"{ping} 坪" : "",
            facts.Layout ?? "",
            facts.Floor ?? ""
        }.Where(v => !string.IsNullOrWhiteSpace(v)));
        if (detail.Length > 0) lines.Add(detail);
        return string.Join('\n', lines);
    }

    /// <summary>
    /// Trailing whitespace is trimmed and the disclosure goes after a blank line, so the caption
    /// ends exactly with the disclosure, which Validate requires.
    /// </summary>
    public static string Caption(string body, string disclosure) => body.TrimEnd() + "\n\n" + disclosure;

    public static void Validate(SocialPrepareRequest request)
    {
        if (request.RequestId == Guid.Empty || request.PropertyId == Guid.Empty || request.PriceYuan <= 0 || request.PreviewedAt is null)
            throw new ArgumentException("物件、價格或預覽編號無效，請重新預覽。");
        PublicProperty.Require(request.Title, "物件標題", 120);
        PublicProperty.Require(request.Disclosure, "聯絡與法定揭露", 1_500);
        SocialText.Validate(request.Caption, request.Platform);
        if (!request.Caption.EndsWith(request.Disclosure, StringComparison.Ordinal))
            throw new ArgumentException("貼文結尾必須保留完整聯絡資料與法定揭露。");
        // A daily-rotation request must be street-only and must pass
        // SocialStreetAddress.AllowedCaption for its title, caption and disclosure.
        if (request.DailyRotation && (!request.StreetOnly || !SocialStreetAddress.AllowedCaption(request.Title, request.Caption, request.Disclosure)))
            throw new ArgumentException("IG／Threads 輪播的地址只公開到路名。請更新貼文怪獸，再從新版安排輪播。");
        // The five labels must appear in this order. Each label's value is the text up to the next
        // label, and the last value runs to the end. A value that is missing or only whitespace
        // fails, so "【聯絡人】A【聯絡方式】 【經紀業名稱】…" is rejected.
        string[] required = ["【聯絡人】", "【聯絡方式】", "【經紀業名稱】", "【營業員／經紀人證號】", "【服務費提示】"];
        int searchFrom = 0;
        for (int i = 0; i < required.Length; i++)
        {
            int start = request.Disclosure.IndexOf(required[i], searchFrom, StringComparison.Ordinal);
            if (start < 0) throw new ArgumentException("聯絡資料與法定揭露有缺項，請重新核對刊登資料。");
            searchFrom = start + required[i].Length;
            int end = i + 1 == required.Length ? request.Disclosure.Length : request.Disclosure.IndexOf(required[i + 1], searchFrom, StringComparison.Ordinal);
            if (end < 0 || string.IsNullOrWhiteSpace(request.Disclosure[searchFrom..end])) throw new ArgumentException("聯絡資料與法定揭露不可留空。");
        }
        if (request.Photos.Length is < 1 or > 20) throw new ArgumentException("請在預覽勾選 1～20 張照片。");
        // The photo fingerprint must be 64 hex digits in either case, and the JPEG data must not
        // be empty.
        foreach (var photo in request.Photos)
            if (photo.Sha256.Length != 64 || !photo.Sha256.All(Uri.IsHexDigit) || string.IsNullOrEmpty(photo.JpegBase64))
                throw new ArgumentException("照片驗證資料無效。");
    }

    /// <summary>
    /// The two option sets differ only in NewLine, and MatchesHash accepts a hash made with either.
    /// </summary>
    static readonly JsonSerializerOptions HashOptions = new(DataJson.Options) { NewLine = "\n" };
    static readonly JsonSerializerOptions LegacyWindowsOptions = new(DataJson.Options) { NewLine = "\r\n" };

    public static string Hash(SocialPrepareRequest request) => Hash(request, HashOptions);
    public static bool MatchesHash(SocialPrepareRequest request, string hash) =>
        hash == Hash(request) || hash == LegacyWindowsHash(request);
    public static string LegacyWindowsHash(SocialPrepareRequest request) => Hash(request, LegacyWindowsOptions);

    static string Hash(SocialPrepareRequest request, JsonSerializerOptions options)
    {
        // Only these fields feed the fingerprint, so RequestId, DailyRotation, StreetOnly and the
        // photo bytes do not change it. Photo hashes are uppercased, so their case does not
        // matter, but their order does.
        var canonical = new
        {
            request.Platform,
            request.PropertyId,
            request.Title,
            request.PriceYuan,
            request.Caption,
            request.Disclosure,
            request.PreviewedAt,
            Photos = request.Photos.Select(photo => photo.Sha256.ToUpperInvariant()).ToArray()
        };
        // The 32-byte digest becomes 64 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
            canonical,
            options)));
    }
}

public static class SocialText
{
    public static int Limit(SocialPlatform platform) => platform switch
    {
        SocialPlatform.Instagram => 2_200,
        SocialPlatform.Threads => 500,
        _ => throw new ArgumentException("請選擇 Instagram 或 Threads。")
    };

    public static int Count(string text, SocialPlatform platform)
    {
        Limit(platform);
        // Instagram counts Unicode scalar values, so a surrogate-pair character counts as one.
        if (platform == SocialPlatform.Instagram) return text.EnumerateRunes().Count();
        int count = 0;
        // Threads counts per grapheme cluster. A cluster containing a scalar in EmojiScalars costs
        // its UTF-8 byte length, and any other cluster costs its scalar count; for example "屋"
        // costs 1, while a listed 4-byte emoji costs 4.
        foreach (string cluster in System.Globalization.StringInfo.GetTextElementEnumerator(text).AsStrings())
        {
            bool emoji = cluster.EnumerateRunes().Any(r => EmojiScalars.Contains(r.Value));
            count += emoji ? Encoding.UTF8.GetByteCount(cluster) : cluster.EnumerateRunes().Count();
        }
        return count;
    }

    public static string Validate(string text, SocialPlatform platform)
    {
        // Blank text, text with a NUL, or text over the limit is rejected rather than shortened;
        // otherwise the text is returned unchanged.
        if (string.IsNullOrWhiteSpace(text) || text.Contains('\0') || Count(text, platform) > Limit(platform))
            throw new ArgumentException($"{platform} 貼文需有內容，且不可超過 {Limit(platform)} 字；請在預覽縮短文字，系統不會自行截掉聯絡資料。");
        return text;
    }

    /// <summary>
    /// Lets the text-element enumerator be used in foreach, yielding each grapheme cluster as a
    /// string.
    /// </summary>
    static IEnumerable<string> AsStrings(this System.Globalization.TextElementEnumerator elements)
    { while (elements.MoveNext()) yield return elements.GetTextElement(); }
}
