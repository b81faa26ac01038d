using System.Text.RegularExpressions;
namespace RealtorAuto.Core;
public static class FacebookUrls
{
    public static Uri Parse(string url)
    {
        // An explicit port or any user info is refused, even on an allowed host.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) ||
            u.Scheme != Uri.UriSchemeHttps ||
            u.Host is not ("www.facebook.com" or "facebook.com" or "m.facebook.com") ||
            !u.IsDefaultPort ||
            u.UserInfo.Length > 0)
            throw new ArgumentException("只接受 HTTPS Facebook 網址。");
        return u;
    }
    public static bool IsListing(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        try { return ListingId(url) is not null; }
        catch (ArgumentException) { return false; }
    }
    public static string? ListingId(string url)
    {
        // Only the path is matched, so query strings are ignored.
        var m = Regex.Match(Parse(url).AbsolutePath, "^/marketplace/item/(\\d+)/?$");
        return m.Success ? m.Groups[1].Value : null;
    }
    public static string? GroupId(string url)
    {
        var m = Regex.Match(Parse(url).AbsolutePath, "^/groups/([0-9]+)/?$");
        return m.Success ? m.Groups[1].Value : null;
    }
    public static (string GroupId, string PostId)? GroupPost(string url)
    {
        var m = Regex.Match(Parse(url).AbsolutePath, "^/groups/([0-9]+)/(?:posts|permalink)/([0-9]+)/?$");
        return m.Success ? (m.Groups[1].Value, m.Groups[2].Value) : null;
    }
    public static string CanonicalProfile(string url)
    {
        var u = Parse(url);
        if (u.AbsolutePath.TrimEnd('/') == "/profile.php")
        {
            // "?ref=a&id=123" yields 123; with no id the method falls through to the throw.
            var m = Regex.Match(u.Query, "(?:^\\?|&)id=(\\d+)(?:&|$)");
            if (m.Success) return "https://www.facebook.com/profile.php?id=" + m.Groups[1].Value;
        }
        else if (Regex.IsMatch(u.AbsolutePath, "^/[A-Za-z0-9.]+/?$"))
        {
            // "/Some.Name/" becomes "some.name", unless it is a reserved page.
            var n = u.AbsolutePath.Trim('/').ToLowerInvariant();
            if (n is not ("me" or "login" or "checkpoint" or "marketplace" or "groups" or "home.php"))
                return $"https://www.facebook.com/{n}";
        }
        throw new ArgumentException("請使用明確的 Facebook 個人檔案網址，不能使用 /me。");
    }
    /// <summary>
    /// Discards the result, keeping only the throw on a rejected link.
    /// </summary>
    public static void ValidateProfile(string url) => CanonicalProfile(url);
}
