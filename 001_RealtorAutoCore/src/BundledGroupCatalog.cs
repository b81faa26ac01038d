/*
 * Loads a group list embedded in the assembly once, validates it, and exposes it with sorted
 * region and property-type tag lists and a filter. Load rejects an empty list, duplicate ids, and
 * groups whose URL does not yield their own Id. It returns copies marked disabled. Groups must
 * stay declared above Regions and Types, because static initializers run in text order and Tags
 * reads Groups.
 */
using System.Collections.ObjectModel;
using System.Text;

namespace RealtorAuto.Core;

public static class BundledGroupCatalog
{
    public const string Version = "2026-11-14";

    public static IReadOnlyList<MyGroup> Groups { get; } = Load();

    public static IReadOnlyList<string> Regions { get; } = Tags(g => g.RegionTag);
    public static IReadOnlyList<string> Types { get; } = Tags(g => g.PropertyTypeTag);

    static ReadOnlyCollection<MyGroup> Load()
    {
        using var stream = typeof(BundledGroupCatalog).Assembly.GetManifestResourceStream("RealtorAuto.Groups.20261114.json")
            ?? throw new InvalidDataException("內建社團資料庫遺失，請重新安裝軟體。");
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        var groups = DataJson.Deserialize<MyGroup[]>(reader.ReadToEnd());
        if (groups.Length == 0 || groups.Select(g => g.Id).Distinct().Count() != groups.Length)
            throw new InvalidDataException("內建社團 ID 重複或資料為空。");
        foreach (var group in groups)
            if (FacebookUrls.GroupId(group.Url) != group.Id || string.IsNullOrWhiteSpace(group.Name) || group.Name.Length > 200)
                throw new InvalidDataException("內建社團資料無效。");
        // Bundled entries always start with Enabled false, whatever the JSON says.
        return Array.AsReadOnly(groups.Select(g => g with { Enabled = false }).ToArray());
    }

    /// <summary>
    /// Tags are separated by '、', with empty pieces dropped, duplicates removed and the rest sorted
    /// by current culture. "台北、新北" and "新北" yield two tags.
    /// </summary>
    static IReadOnlyList<string> Tags(Func<MyGroup, string> get)
        => Array.AsReadOnly(Groups.SelectMany(g => get(g).Split('、', StringSplitOptions.RemoveEmptyEntries))
            .Distinct().OrderBy(s => s, StringComparer.CurrentCulture).ToArray());

    /// <summary>
    /// NFKC folds full-width letters and digits to ASCII, and 臺 is treated as 台, so either spelling
    /// matches.
    /// </summary>
    static string Normalize(string value) => value.Normalize(NormalizationForm.FormKC).Replace('臺', '台').Trim();

    public static IReadOnlyList<MyGroup> Filter(string name, string region, string type)
        => Groups.Where(g => Matches(g, name, region, type)).ToArray();

    /// <summary>
    /// An empty name matches every group, because Contains of an empty string is true. The name can
    /// also match part of the raw Id. A blank region or type skips that test; otherwise one tag
    /// must equal it after normalization, ignoring case.
    /// </summary>
    public static bool Matches(MyGroup g, string name, string region, string type)
        => (Normalize(g.Name).Contains(Normalize(name), StringComparison.OrdinalIgnoreCase)
                || g.Id.Contains(name.Trim(), StringComparison.Ordinal))
            && (string.IsNullOrWhiteSpace(region) || g.RegionTag.Split('、').Any(t => Normalize(t).Equals(Normalize(region), StringComparison.OrdinalIgnoreCase)))
            && (string.IsNullOrWhiteSpace(type) || g.PropertyTypeTag.Split('、').Any(t => Normalize(t).Equals(Normalize(type), StringComparison.OrdinalIgnoreCase)));
}

public sealed record CatalogJoinWork(FacebookAccount Account, string GroupId);
