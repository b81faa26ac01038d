/*
 * Holds the address a save redirected to, its heading and observation time, and extracts a
 * completion id from that address.
 */
namespace RealtorAuto.Core;

public sealed record PortalRakuyaSaveAcknowledgement(
    string Url,
    string Heading,
    DateTimeOffset ObservedAt)
{
    public const string SuccessHeading = "物件資訊修改成功！";

    // Rakuya redirects the successful form to
    // `/item/complete/sell?ehid=8ed6dfe0955`.
    // Accept only that exact HTTPS path and a bounded route token. Uppercase
    // hexadecimal still denotes the same acknowledgement.
    public static string? CompletionId(string url)
    {
        // Any difference in scheme, host, port, credentials, fragment or path gives null.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)
            || u.Scheme != Uri.UriSchemeHttps
            || u.Host != "member.rakuya.com.tw"
            || !u.IsDefaultPort
            || u.UserInfo.Length != 0
            || u.Fragment.Length != 0
            || u.AbsolutePath != "/item/complete/sell")
            return null;
        // The id must be the only query parameter, so a trailing &x=1 fails the regex below.
        if (!u.Query.StartsWith("?ehid=", StringComparison.Ordinal))
            return null;
        var id = u.Query["?ehid=".Length..];
        // Returns the id lowercased, so ?ehid=ABCDEF12 gives abcdef12, while 7 or 41 hex digits
        // give null.
        return System.Text.RegularExpressions.Regex.IsMatch(
            id,
            "\\A[0-9a-fA-F]{8,40}\\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant)
            ? id.ToLowerInvariant()
            : null;
    }
}
