/*
 * Builds a marketplace post body as newline-joined 【key】value lines: the property's fact fields
 * first, then filtered lines from the features and marketing copy, then the agent's contact,
 * brokerage, licence and fee lines from the brand profile. When FacebookUrls.IsListing accepts the
 * source URL, facts read back from the title, price and features are merged in through
 * MarketplaceImportFacts.FillMissing before anything is rendered. A section line is dropped when
 * it repeats a title, a contact label, a shown fact, the displayed price, area or completion date,
 * or an earlier line.
 */
using System.Text;
using System.Text.RegularExpressions;
namespace RealtorAuto.Core;
internal static class MarketplaceListingDescription
{
    /// <summary>
    /// Captures a leading label in one of three forms, 【key】, [key], or 2 to 16 letters or slashes
    /// followed by an ASCII or full-width colon, and takes the rest of the line as the value. For
    /// example, "屋齡：12年" gives key 屋齡 and value 12年. Unlabelled lines do not match, so key and
    /// value are both empty.
    /// </summary>
    private static readonly Regex Label =
        new(@"^\s*(?:【(?<key>[^】]+)】|\[(?<key>[^\]]+)\]|(?<key>[\p{L}／/]{2,16})\s*[:：])\s*(?<value>.*)$");
    /// <summary>
    /// Keys are compared after Compact and ignoring case, so "【LINE帳號】" and "品牌／門市：" (whose
    /// full-width slash folds to "/") are both dropped from the section text.
    /// </summary>
    private static readonly HashSet<string>
        ContactLabels = new(StringComparer.OrdinalIgnoreCase)
            { "不動產專業顧問", "聯絡人", "聯絡方式", "聯絡電話", "行動電話", "手機",
            "Line帳號", "品牌/門市", "經紀業", "經紀業名稱", "經紀人", "經紀證號",
            "經紀人證號", "營業員", "營業員證號", "營業員/經紀人證號", "服務費提示" };
    /// <summary>
    /// NFKC folds full-width forms such as "１２" to "12", and removing all whitespace makes
    /// comparisons ignore width and spacing.
    /// </summary>
    internal static string Compact(string value)
        => Regex.Replace(value.Normalize(NormalizationForm.FormKC), @"\s+", "");
    public static string Render(PublicProperty facts, BrandProfile brand)
    {
        if (facts.SourceUrl is
                { } url && FacebookUrls.IsListing(url)) {
            PublicProperty? platform = MarketplaceImportFacts.Read(
                facts.ListingTitle, facts.PriceYuan, facts.Features, url, "");
            if (platform is not null) facts = MarketplaceImportFacts.FillMissing(facts, platform);
        }
        // Features are emitted as a section below, and the region is omitted when its cleaned form
        // equals the cleaned address.
        var fields = facts.Facts().Where(p => p.Key != "特色" &&
            (p.Key != "區域" || PropertyAddress.Clean(facts.Region) != PropertyAddress.Clean(facts.Address))).ToArray();
        var lines = fields.Select(p => $"【{p.Key}】{p.Value}")
            .ToList();
        // Shared by both sections, so a marketing line that repeats a feature line is emitted only
        // once.
        var seen =
            new HashSet<string>();
        foreach ((string sectionKey, string sectionBody) in new[] {
            ("特色", facts.Features), ("行銷文案", facts.MarketingCopy) }) {
            var rawSectionLines = new List<string>();
            foreach (string rawLine in sectionBody.ReplaceLineEndings("\n").Split('\n',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
                string candidate = rawLine;
                Match m = Label.Match(candidate);
                string candidateKey = Compact(m.Groups["key"].Value);
                string candidateValue = m.Groups["value"].Value;
                // A line labelled with the section's own name, such as "【特色】近捷運", is unwrapped and
                // parsed again, so its inner text is judged and kept without the outer label.
                if (candidateKey is "特色" or "行銷文案") {
                    candidate = candidateValue;
                    m = Label.Match(candidate);
                    candidateKey = Compact(m.Groups["key"].Value);
                    candidateValue = m.Groups["value"].Value;
                }
                if (Compact(candidate) == Compact(facts.Title) || Compact(candidate) ==
                    Compact(facts.ListingTitle) || ContactLabels.Contains(candidateKey)) continue;
                string canonicalKey = MarketplaceDescriptionFields.CanonicalLabel(candidateKey);
                if (fields.Any(p => (p.Key == canonicalKey || p.Key == candidateKey) &&
                    Compact(p.Value) == Compact(candidateValue))) continue;
                // Price lines are compared with commas and 元 removed, so "售價：1,280萬" matches a
                // displayed price of "1280萬".
                if (candidateKey is "售價" or "開價" or "總價" or "月租" or "租金" or "月租金" &&
                    Compact(candidateValue).Replace(",", "").Replace("元", "").Replace("／", "/") ==
                        Compact(facts.DisplayPrice).Replace(",", "").Replace("元", "")) continue;
                // An area line is skipped when its parsed value equals the stored building or land
                // ping.
                if ((canonicalKey is "建坪" or "地坪") && new MarketplaceDescriptionFields(candidate).Area(canonicalKey) is
                    { } duplicatedArea &&
                    duplicatedArea == (canonicalKey is "建坪" ? facts.BuildingPing : facts.LandPing)) continue;
                if (canonicalKey == "建築完成日期" && facts.AdditionalFacts.TryGetValue(
                    canonicalKey, out string? duplicatedCompletionDate) &&
                    new MarketplaceDescriptionFields(candidate).CompletionDate() == duplicatedCompletionDate) continue;
                // The length check drops a line that became empty after unwrapping, such as a bare
                // "【特色】".
                if (candidate.Length > 0 && seen.Add(Compact(candidate))) {
                    rawSectionLines.Add(candidate);
                }
            }
            if (rawSectionLines.Count == 0) continue;
            // Only the first kept line gets the section header, and only when it has no label of
            // its own.
            if (!Label.IsMatch(rawSectionLines[0])) rawSectionLines[0] = $"【{sectionKey}】{rawSectionLines[0]}";
            lines.AddRange(rawSectionLines);
        }
        lines.Add($"【聯絡人】{brand.AgentName}");
        lines.Add($"【聯絡方式】{brand.Contact}");
        if (!string.IsNullOrWhiteSpace(brand.LineId)) lines.Add($"【LINE帳號】{brand.LineId}");
        if (!string.IsNullOrWhiteSpace(brand.DisplayName)) lines.Add($"【品牌／門市】{brand.DisplayName}");
        lines.Add($"【經紀業名稱】{brand.Brokerage}");
        // The licence text is split into salesperson, broker and unclassified parts, and each part
        // is printed only when it is non-empty.
        var licenses = ProfessionalLicenses.Read(brand.LicenseNumber);
        if (licenses.Salesperson.Length > 0) lines.Add($"【營業員證號】{licenses.Salesperson}");
        if (licenses.Broker.Length > 0) lines.Add($"【經紀人證號】{licenses.Broker}");
        if (licenses.Unclassified.Length > 0) lines.Add($"【營業員／經紀人證號】{licenses.Unclassified}");
        lines.Add($"【服務費提示】{brand.ServiceFeeNotice}");
        return string.Join('\n', lines);
    }
}
