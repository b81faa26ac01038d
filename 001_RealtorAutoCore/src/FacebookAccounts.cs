/*
 * Supports the posting tool's account checks: it tests code points against a table of emoji
 * ranges, validates a profile URL against the logged-in numeric account ID, and stores and reads
 * pause reasons. FacebookAccountPause.Encode and Read are a matched pair: Read only recovers an
 * account ID from text that Encode wrote with a non-null ID. A FacebookProfileIdentity must be
 * built before its Key is used, because the constructor throws on any mismatch.
 */
using System.Security.Cryptography;

namespace RealtorAuto.Core;

internal static class EmojiScalars
{
    /// <summary>
    /// Inclusive code point ranges, ascending, where Low never exceeds High.
    /// </summary>
    private static readonly (int Low, int High)[] Ranges =
    [
        (0x23,0x23), (0x2a,0x2a), (0x30,0x39), (0x00a9,0x00a9), (0x00ae,0x00ae), (0x203c,0x203c),
        (0x2049,0x2049), (0x2122,0x2122), (0x2139,0x2139), (0x2194,0x2199), (0x21a9,0x21aa), (0x231a,0x231b),
        (0x2328,0x2328), (0x23cf,0x23cf), (0x23e9,0x23f3), (0x23f8,0x23fa), (0x24c2,0x24c2), (0x25aa,0x25ab),
        (0x25b6,0x25b6), (0x25c0,0x25c0), (0x25fb,0x25fe), (0x2600,0x2604), (0x260e,0x260e), (0x2611,0x2611),
        (0x2614,0x2615), (0x2618,0x2618), (0x261d,0x261d), (0x2620,0x2620), (0x2622,0x2623), (0x2626,0x2626),
        (0x262a,0x262a), (0x262e,0x262f), (0x2638,0x263a), (0x2640,0x2640), (0x2642,0x2642), (0x2648,0x2653),
        (0x265f,0x2660), (0x2663,0x2663), (0x2665,0x2666), (0x2668,0x2668), (0x267b,0x267b), (0x267e,0x267f),
        (0x2692,0x2697), (0x2699,0x2699), (0x269b,0x269c), (0x26a0,0x26a1), (0x26a7,0x26a7), (0x26aa,0x26ab),
        (0x26b0,0x26b1), (0x26bd,0x26be), (0x26c4,0x26c5), (0x26c8,0x26c8), (0x26ce,0x26cf), (0x26d1,0x26d1),
        (0x26d3,0x26d4), (0x26e9,0x26ea), (0x26f0,0x26f5), (0x26f7,0x26fa), (0x26fd,0x26fd), (0x2702,0x2702),
        (0x2705,0x2705), (0x2708,0x270d), (0x270f,0x270f), (0x2712,0x2712), (0x2714,0x2714), (0x2716,0x2716),
        (0x271d,0x271d), (0x2721,0x2721), (0x2728,0x2728), (0x2733,0x2734), (0x2744,0x2744), (0x2747,0x2747),
        (0x274c,0x274c), (0x274e,0x274e), (0x2753,0x2755), (0x2757,0x2757), (0x2763,0x2764), (0x2795,0x2797),
        (0x27a1,0x27a1), (0x27b0,0x27b0), (0x27bf,0x27bf), (0x2934,0x2935), (0x2b05,0x2b07), (0x2b1b,0x2b1c),
        (0x2b50,0x2b50), (0x2b55,0x2b55), (0x3030,0x3030), (0x303d,0x303d), (0x3297,0x3297), (0x3299,0x3299),
        (0x1f004,0x1f004), (0x1f0cf,0x1f0cf), (0x1f170,0x1f171), (0x1f17e,0x1f17f), (0x1f18e,0x1f18e),
        (0x1f191,0x1f19a), (0x1f1e6,0x1f1ff), (0x1f201,0x1f202), (0x1f21a,0x1f21a), (0x1f22f,0x1f22f),
        (0x1f232,0x1f23a), (0x1f250,0x1f251), (0x1f300,0x1f321), (0x1f324,0x1f393), (0x1f396,0x1f397),
        (0x1f399,0x1f39b), (0x1f39e,0x1f3f0), (0x1f3f3,0x1f3f5), (0x1f3f7,0x1f4fd), (0x1f4ff,0x1f53d),
        (0x1f549,0x1f54e), (0x1f550,0x1f567), (0x1f56f,0x1f570), (0x1f573,0x1f57a), (0x1f587,0x1f587),
        (0x1f58a,0x1f58d), (0x1f590,0x1f590), (0x1f595,0x1f596), (0x1f5a4,0x1f5a5), (0x1f5a8,0x1f5a8),
        (0x1f5b1,0x1f5b2), (0x1f5bc,0x1f5bc), (0x1f5c2,0x1f5c4), (0x1f5d1,0x1f5d3), (0x1f5dc,0x1f5de),
        (0x1f5e1,0x1f5e1), (0x1f5e3,0x1f5e3), (0x1f5e8,0x1f5e8), (0x1f5ef,0x1f5ef), (0x1f5f3,0x1f5f3),
        (0x1f5fa,0x1f64f), (0x1f680,0x1f6c5), (0x1f6cb,0x1f6d2), (0x1f6d5,0x1f6d8), (0x1f6dc,0x1f6e5),
        (0x1f6e9,0x1f6e9), (0x1f6eb,0x1f6ec), (0x1f6f0,0x1f6f0), (0x1f6f3,0x1f6fc), (0x1f7e0,0x1f7eb),
        (0x1f7f0,0x1f7f0), (0x1f90c,0x1f93a), (0x1f93c,0x1f945), (0x1f947,0x1f9ff), (0x1fa70,0x1fa7c),
        (0x1fa80,0x1fa8a), (0x1fa8e,0x1fac6), (0x1fac8,0x1fac8), (0x1facd,0x1fadc), (0x1fadf,0x1faea),
        (0x1faef,0x1faf8)
    ];

    /// <summary>
    /// Does a linear scan over every range, so a scalar matches if it lies in any range, both ends
    /// included. Callers pass a full scalar value rather than a UTF-16 surrogate.
    /// </summary>
    public static bool Contains(int scalar)
    {
        return Ranges.Any(r => scalar >= r.Low && scalar <= r.High);
    }
}

public sealed class FacebookProfileIdentity
{
    public FacebookProfileIdentity(string url, string numericId)
    {
        // The canonical form is what gets compared below, so the checks depend on how
        // FacebookUrls.CanonicalProfile formats the URL.
        Url = FacebookUrls.CanonicalProfile(url);
        // The ID must be 1 to 32 ASCII digits. Empty, null, over-long or non-digit input throws
        // before any field is set.
        if (string.IsNullOrEmpty(numericId) || numericId.Length > 32 || !numericId.All(char.IsAsciiDigit))
            throw new InvalidOperationException("無法確認 Facebook 帳號編號，請重新讀取帳號。");
        NumericId = numericId;
        var parsed = new Uri(Url);
        var name = parsed.AbsolutePath.Trim('/');
        if ((name == "profile.php" && Url != NumericUrl) ||
            (name.All(char.IsAsciiDigit) && Url != NumericPath))
            throw new InvalidOperationException("個人檔案與登入帳號的編號不同，請切回要使用的 Facebook 帳號。");
        // The key is built from the numeric ID alone, so different URL forms of one account give
        // the same key.
        Key = DataJson.Hash("facebook-account:" + numericId);
    }

    public string Url { get; }
    public string NumericId { get; }
    internal string Key { get; }
    internal string NumericUrl => "https://www.facebook.com/profile.php?id=" + NumericId;
    internal string NumericPath => "https://www.facebook.com/" + NumericId;
}

public sealed record FacebookAccountPause(string? AccountId, string Reason)
{
    private const string Prefix = "Facebook/account/";
    public const string FeatureRestricted = "Facebook 顯示帳號功能受限，已暫停自動操作。請查看 Facebook 的限制通知。";
    public const string MarketplaceRestricted = "Facebook 的 Marketplace 權限內頁顯示功能受限。";
    public const string GroupsRestricted = "Facebook 帳號狀態顯示社團功能受限，正在等待官方解除。";
    public const string Locked = "Facebook 顯示帳號已被鎖住、停用或暫時封鎖。";
    public const string Appeal = "Facebook 已限制這個帳號，並提供本人申訴或複查的入口。";

    /// <summary>
    /// This is a subset of the messages Read accepts. Login, 2FA, untrusted-page and
    /// identity-mismatch messages can be read but are not confirmed restrictions. The
    /// ConfirmedFacebookRestrictions view in LocalStore lists the same messages.
    /// </summary>
    public bool IsConfirmedRestriction => Reason is
        "Facebook 顯示因過度使用而暫時功能受限。已停止操作，等待 Facebook 解除限制。" or
        FeatureRestricted or MarketplaceRestricted or GroupsRestricted or Locked or Appeal;

    public static string? Encode(string? accountId, string reason)
    {
        // The ID is escaped so it cannot contain a newline, which lets Read split at the first
        // '\n'. For example, Encode("a b", "R") gives "Facebook/account/a%20b\nR".
        return accountId is null ? reason : Prefix + Uri.EscapeDataString(accountId) + "\n" + reason;
    }

    public static FacebookAccountPause? Read(string? stored)
    {
        if (stored is null) return null;
        if (stored.StartsWith(Prefix, StringComparison.Ordinal))
        {
            var newline = stored.IndexOf('\n');
            // Requiring the newline after the prefix rejects an empty ID. The reason is everything
            // after the first newline, so it may hold further newlines.
            if (newline > Prefix.Length)
                return new FacebookAccountPause(Uri.UnescapeDataString(stored.Substring(Prefix.Length, newline - Prefix.Length)), stored[(newline + 1)..]);
        }
        // Prefixed entries keep any reason text. Unprefixed text becomes a pause only when it
        // exactly matches one of these messages. Anything else, including a malformed prefixed
        // entry, returns null.
        return stored is "Facebook 顯示因過度使用而暫時功能受限。已停止操作，等待 Facebook 解除限制。" or
            "Facebook 帳號受限或需要身分驗證，已安全停止。" or FeatureRestricted or MarketplaceRestricted or
            "Facebook 要求登入、2FA 或安全檢查，請在本機瀏覽器處理。" or GroupsRestricted or Appeal or
            "目前作業頁面不是受信任的 Facebook HTTPS 網址。" or "偵測到登入、驗證碼或 2FA，已安全停止。" or
            "Facebook 要求登入或完成安全驗證。" or "Facebook 要求確認你的身分。" or Locked or
            "目前的 Facebook 身分與原先連接的帳號不同，請切回原帳號。"
            ? new FacebookAccountPause(null, stored)
            : null;
    }
}

/// <summary>
/// Holds the three fields that identify a post to delete: group ID, post URL and label.
/// </summary>
public sealed record DeletionPlace(string GroupId, string PostUrl, string Label);
public sealed record CleanupRemainder(string Account, string Source, string Target, string Reason);
/// <summary>
/// Revision and NextAt let scheduled checks track the stored check state and when the next check is
/// due.
/// </summary>
public sealed record FacebookCheckState(long Revision, DateTimeOffset NextAt, string Note, string HumanAccount);
