/*
 * Lists each field whose value differs between two versions of a listing, marketing copy included,
 * as one line with key, old value and new value.
 */
namespace RealtorAuto.Core;

public static class PropertyChanges
{
    public static string[] Between(PublicProperty before, PublicProperty after)
    {
        var prior = before.Facts().ToDictionary();
        prior["行銷文案"] = before.MarketingCopy;
        var current = after.Facts().ToDictionary();
        current["行銷文案"] = after.MarketingCopy;

        // A key missing on one side, or a null, empty or blank value, compares and prints as the
        // placeholder, so absent and blank values are equal.
        return prior.Keys.Union(current.Keys)
            .Where(key => Value(prior, key) != Value(current, key))
            .Select(key => $"{key}：{Value(prior, key)} → {Value(current, key)}")
            .ToArray();
    }

    private static string Value(Dictionary<string, string> values, string key) =>
        values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : "未填";
}
