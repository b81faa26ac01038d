/*
 * Normalizes a six-digit hex brand colour. Resolve maps empty, malformed or the placeholder value
 * to a fixed default, while Parse validates user input and sends empty input through Resolve.
 */
namespace RealtorAuto.Core;

using System.Text.RegularExpressions;

/// <summary>六位數品牌色；供封面背景、字卡字體與匯出結果共同使用。</summary>
public static class ListingCoverColor
{
    public static string Resolve(string? color) =>
        string.IsNullOrEmpty(color) || color == "#387BA6" ||
            !Regex.IsMatch(color, @"\A#[0-9a-fA-F]{6}\z")
        ? "#004B97"
        : color;
    public static string Parse(string input)
    {
        var color = input.Trim();
        // Empty or whitespace-only input yields Resolve's default.
        if (color.Length == 0) return ListingCoverColor.Resolve(null);
        if (!Regex.IsMatch(color, @"\A#[0-9a-fA-F]{6}\z"))
            throw new ArgumentException("請輸入六位品牌色，例如 #004B97。");
        // Older settings used this as an "unset" value, so keep the deterministic cover fallback queryable.
        return color == "#387BA6" ? color.ToLowerInvariant() : color;
    }
}
