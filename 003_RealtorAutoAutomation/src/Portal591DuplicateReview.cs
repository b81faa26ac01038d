/*
 * Compares one local listing with a snapshot of the agent's 591 inventory and reports possible
 * duplicates with reasons, without changing anything on the site. Supplied ids and the source URL
 * are reduced to an S or R prefix plus digits so they can be matched to inventory ids, and titles
 * are normalized before they are compared. ClosedIdForPreview reruns Compare and returns only the
 * bare number of a closed candidate of the same kind.
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

/// <summary>A site listing that needs checking by hand, with the joined reasons it matched.</summary>
public sealed record Portal591Candidate(
    Portal591InventoryItem Item,
    string Reason);

/// <summary>Candidates, their summary, and whether a supplied id disagrees or is missing from the inventory.</summary>
public sealed record Portal591Review(
    Portal591Candidate[] Candidates,
    string Summary,
    bool ConflictingOrMissingId);

/// <summary>Read-only site review for a missing existing 591 id; never deletes, closes, or overwrites.</summary>
public static partial class Portal591DuplicateReview
{
    static char Kind(PublicProperty facts) => facts.Kind is not PropertyKind.Sale ? 'R' : 'S';
    /// <summary>
    /// Trims and upper-cases the input, then requires an optional S or R prefix and a 4–20 digit
    /// number with no leading zero. A missing prefix comes from the local kind, so "12345" on a
    /// sale becomes "S12345" and "r12345" becomes "R12345". Blank input gives null, and anything
    /// else, such as a URL, throws.
    /// </summary>
    static string? RequestedId(string? value, PublicProperty facts)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var id = IdMentionRegex().Match(value.Trim().ToUpperInvariant());
        if (!id.Success) throw new ArgumentException("591 原編號請填數字，或 S／R 加數字；不要填網址。");
        return (id.Groups["kind"].Success ? id.Groups["kind"].Value[0] : Kind(facts)) + id.Groups["id"].Value;
    }
    static string? SourceId(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps || !url.IsDefaultPort
            || url.UserInfo.Length != 0 || url.Query.Length != 0 || url.Fragment.Length != 0) return null;
        var pattern = url.Host switch
        {
            "sale.591.com.tw" => @"\A/(?:home/house/detail/2/([1-9][0-9]{3,19})\.html|([1-9][0-9]{3,19}))\z",
            "rent.591.com.tw" => @"\A/([1-9][0-9]{3,19})\z",
            "business.591.com.tw" => @"\A/sale/([1-9][0-9]{3,19})\z",
            _ => null
        };
        if (pattern is null) return null;
        var match = Regex.Match(url.AbsolutePath, pattern, RegexOptions.CultureInvariant);
        return match.Success ? (url.Host == "rent.591.com.tw" ? "R" : "S") + match.Groups.Cast<Group>().Skip(1).Single(g => g.Success).Value : null;
    }
    /// <summary>
    /// Folds character widths, maps 臺 to 台, strips a leading county or city prefix that ends in an
    /// underscore, upper-cases the text and drops everything but letters and digits, so "台北市-信義區_
    /// 景觀 3房" becomes "景觀3房".
    /// </summary>
    static string Title(string value)
    {
        value = value.Normalize(NormalizationForm.FormKC).Replace('臺', '台');
        value = TaiwanCityPrefixRegex().Replace(value, "");
        return NonGlyphRegex().Replace(value.ToUpperInvariant(), "");
    }
    public static Portal591Review Compare(PublicProperty facts, Portal591InventorySnapshot inventory, string? existingId)
    {
        facts.Validate(allowMissingRegion: true);
        var requested = RequestedId(existingId, facts);
        var source = SourceId(facts.SourceUrl);
        var title = Title(facts.Title);
        var kind = Kind(facts);
        var matches = new List<Portal591Candidate>();
        foreach (var item in inventory.Items)
        {
            var why = new List<string>();
            if (item.Id == requested) why.Add("你填寫的原編號");
            if (item.Id == source) why.Add("來源網址的編號");
            // Title and price reasons count only for items on the same sale or rent side, and
            // containment needs both normalized titles to be at least six characters.
            if (item.Rental == (facts.Kind == PropertyKind.Rental))
            {
                var other = Title(item.Title);
                if (other == title) why.Add("標題相同");
                else if (Math.Min(other.Length, title.Length) >= 6
                    && (other.Contains(title, StringComparison.Ordinal) || title.Contains(other, StringComparison.Ordinal)))
                    why.Add("標題部分相同");
                if (item.PriceYuan == facts.PriceYuan) why.Add("價格相同，仍須核對物件");
            }
            if (why.Count > 0) matches.Add(new(item, string.Join("；", why)));
        }
        // A supplied prefix that disagrees with the local kind, two supplied ids that differ, or a
        // supplied id absent from the inventory each set the third result value, and the summary
        // reports the first that holds in that order.
        var mixed = (requested != null && requested[0] != kind) || (source != null && source[0] != kind);
        var conflict = requested != null && source != null && requested != source;
        var unknownSuppliedId = new[] { requested, source }.OfType<string>().Any(id => !inventory.Items.Any(i => i.Id == id));
        var summary = mixed ? "原編號或來源網址的售租類別與本機物件不同，請先核對；這次不帶入編號。"
            : conflict ? "你填寫的原編號與來源網址的編號不同，請先核對；這次不帶入編號。"
            : unknownSuppliedId ? "完整清單未找到指定的原編號或來源編號，可能是帳號不符或原物件已移除；請先查證，不能改成建立副本。"
            : matches.Count == 0 ? "沒有找到相同編號、相近標題或相同價格。但網站清單沒有完整門牌，不能因此確定沒有舊物件；請先人工核對。"
            : $"找到 {matches.Count} 筆需要核對的網站物件。標題或價格相近不代表同一間，請核對地址、照片及原編號。刊登中與已成交的紀錄均保留。";
        // Candidates matching a supplied id sort first, since true sorts before false under
        // descending order, then by id in ordinal order.
        return new(matches.OrderByDescending(c => c.Item.Id == requested || c.Item.Id == source).ThenBy(c => c.Item.Id, StringComparer.Ordinal).ToArray(),
            summary,
            mixed || conflict || unknownSuppliedId);
    }
    /// <summary>Returns only a closed site listing the user selected, never the local target or any active listing.</summary>
    public static string ClosedIdForPreview(PublicProperty facts, Portal591InventorySnapshot inventory, string? existingId, string selectedId)
    {
        var review = Compare(facts, inventory, existingId);
        if (review.ConflictingOrMissingId) throw new InvalidOperationException(review.Summary);
        // Only candidates with a match reason can be selected, and a duplicated id in the list
        // makes SingleOrDefault throw. The return drops the prefix, so "S12345" returns "12345".
        var selected = review.Candidates.SingleOrDefault(c => c.Item.Id == selectedId);
        if (selected is null) throw new InvalidOperationException("請先從這次比對結果選一筆網站物件。");
        if (selected.Item.State != Portal591InventoryState.Closed)
            throw new InvalidOperationException("這筆仍在刊登中或已成交，請保留原紀錄；這裡不會關閉它或建立副本。");
        if (selected.Item.Rental != (facts.Kind == PropertyKind.Rental))
            throw new InvalidOperationException("所選網站物件的售租類別不同，請先核對。");
        return selected.Item.Id[1..];
    }
    [GeneratedRegex(@"\A(?<kind>[SR])?(?<id>[1-9][0-9]{3,19})\z", RegexOptions.CultureInvariant)] private static partial Regex IdMentionRegex();
    [GeneratedRegex(@"\A.{2,3}?[縣市]-[^_]+_", RegexOptions.CultureInvariant)] private static partial Regex TaiwanCityPrefixRegex();
    [GeneratedRegex(@"[^\p{L}\p{Nd}]", RegexOptions.CultureInvariant)] private static partial Regex NonGlyphRegex();
}
