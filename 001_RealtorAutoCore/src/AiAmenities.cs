/*
 * Validates the location and search day of an AI amenities search, and checks and renders the
 * result. The input gets a content hash, and a result is accepted only if it carries that same
 * hash. Its citations are checked for span bounds, overlap and .gov.tw or .edu.tw hosts. Format
 * runs the full validation before slicing the text, so its index arithmetic depends on those
 * checks.
 */
using System.Security.Cryptography;
using System.Text;

namespace RealtorAuto.Core;

public sealed record AiAmenitiesInput(string Location, string SearchDay)
{
    /// <summary>
    /// Kept out of serialized output. The hash is uppercase hex of SHA-256 over compact JSON of
    /// Location and SearchDay, so any change to either value gives a different hash.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Hash => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(
        new { Location, SearchDay }, new System.Text.Json.JsonSerializerOptions(DataJson.Options) { WriteIndented = false }))));
}
public sealed record AiAmenitiesRequest(string Ticket, AiAmenitiesInput Input, string RequestId);
public sealed record AiAmenitiesUsage(int Limit, int Used, DateTimeOffset ResetsAt, bool TemporarilyLimited);
public sealed record AiRequestStatus(string State);
public sealed record AmenityCitation(int Start, int End, string Url, string Title);
public sealed record AiAmenitiesResult(string InputHash, string Text, AmenityCitation[] Citations, DateTimeOffset SearchedAt, int Remaining);
public static class AiAmenities
{
    public const string Notice = "AI 搜尋建議，尚未確認。請逐項點來源核對名稱、地址與目前狀態。路段搜尋不代表就在物件附近；未計算距離、步行時間或學區，也不會改寫物件資料。";
    public static void Validate(AiAmenitiesInput input)
    {
        // Accepts 4 to 160 characters with no control characters, and a day in exact yyyy-MM-dd
        // form. For example, 2024-3-05 is rejected.
        if (input is null || string.IsNullOrWhiteSpace(input.Location) || input.Location.Length is < 4 or > 160 || input.Location.Any(char.IsControl) || !DateOnly.TryParseExact(input.SearchDay, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))
            throw new InvalidDataException("請填縣市加路段、行政區或地標，最多 160 字。只填公開地點，不要填屋主姓名、電話或內部備註。");
    }
    /// <summary>
    /// Needs an absolute http(s) URL on its default port with no user info. The punycode host must
    /// end in .gov.tw or .edu.tw, so a bare gov.tw host fails.
    /// </summary>
    public static bool OfficialUrl(string? value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http" &&
        uri.IsDefaultPort && uri.UserInfo.Length == 0 && (uri.IdnHost.EndsWith(".gov.tw", StringComparison.OrdinalIgnoreCase) ||
        uri.IdnHost.EndsWith(".edu.tw", StringComparison.OrdinalIgnoreCase));
    public static void Validate(AiAmenitiesResult result, AiAmenitiesInput input)
    {
        Validate(input);
        // The hash match ties a result to the exact input it was requested for. Only newline,
        // carriage return and tab are allowed as control characters.
        if (result is null || result.InputHash != input.Hash || string.IsNullOrWhiteSpace(result.Text) || result.Text.Length > 10_000 || result.Text.Any(c => char.IsControl(c) && c is not '\n' and not '\r' and not '\t') ||
            result.Citations is not { Length: >= 1 and <= 40 })
            throw new InvalidDataException("搜尋結果缺少可核對的來源或與地點不符，未採用及計入完成次數。");
        var previousEnd = 0;
        if (result.Citations.Any(c => c is null)) throw new InvalidDataException("搜尋來源缺少引用資料，未採用。");
        // Citations with the same span are checked together as one group. Groups sorted by start
        // must not overlap: spans (0,5) and (5,9) pass, but (0,5) and (3,8) throw. Span edges may
        // not fall on a low surrogate, so a surrogate pair is never split.
        foreach (var groupedCitation in result.Citations.GroupBy(c => (c.Start, c.End)).OrderBy(g => g.Key.Start))
        {
            var citation = groupedCitation.First();
            if (citation.Start < previousEnd || citation.Start < 0 || citation.End <= citation.Start || citation.End > result.Text.Length ||
                citation.Start > 0 && char.IsLowSurrogate(result.Text[citation.Start]) || citation.End < result.Text.Length && char.IsLowSurrogate(result.Text[citation.End]))
                throw new InvalidDataException("搜尋引用位置超出文字或部分重疊，未採用及計入完成次數。");
            // Within one span, each URL must be distinct under ordinal comparison.
            if (groupedCitation.Select(c => c.Url).Distinct(StringComparer.Ordinal).Count() != groupedCitation.Count() ||
                groupedCitation.Any(c => !OfficialUrl(c.Url) || c.Url.Length > 2048 ||
                string.IsNullOrWhiteSpace(c.Title) || c.Title.Length > 400 || c.Title.Any(char.IsControl)))
                throw new InvalidDataException("搜尋來源不是臺灣政府／學校網址，或來源名稱無效，未採用及計入完成次數。");
            previousEnd = citation.End;
        }
    }
    public static string Format(AiAmenitiesResult result, AiAmenitiesInput input)
    {
        Validate(result, input);
        // The search time is printed in UTC+8.
        var builder = new StringBuilder().AppendLine("查詢地點：" + input.Location)
            .AppendLine($"查詢時間：{result.SearchedAt.ToOffset(TimeSpan.FromHours(8)):yyyy/MM/dd HH:mm}").AppendLine(Notice).AppendLine();
        var printed = 0;
        // Uses the same grouping and order as validation, so each slice start is at or after the
        // current position.
        foreach (var group in result.Citations.GroupBy(c => (c.Start, c.End)).OrderBy(g => g.Key.Start))
        {
            builder.Append(result.Text[printed..group.Key.Start]);
            // Adds one bracketed title and URL marker for each source in the group.
            foreach (var c in group) builder.Append('〔').Append(c.Title).Append('：').Append(c.Url).Append('〕');
            printed = group.Key.End;
        }
        // Appends whatever text follows the last span.
        return builder.Append(result.Text[printed..]).ToString();
    }
}
