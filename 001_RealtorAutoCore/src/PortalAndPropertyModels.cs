/*
 * Holds records for portal save attempts, recovery readbacks and schedule counts, plus an
 * exception for disabled listings. ProfessionalLicenses.Read parses stored text into salesperson
 * and broker numbers, and Store writes them back in a form Read accepts. PropertyAddress.Clean
 * canonicalises address text, and Key uses it to build a duplicate-matching key: land by region,
 * section and parcel, other listings only when a house number is present, prefixed with city or
 * region by WithRegion.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace RealtorAuto.Core;

public sealed record PortalSaveOperation(Guid Id, Guid PlanId, Guid ResolutionId, DateTimeOffset StartedAt,
    PortalSaveOperationState State, DateTimeOffset? FinishedAt = null, string? Error = null);
public sealed record PortalSaveRecoveryReadback(PortalInventory Inventory, int PhotoCount, bool SameUnappliedEditor,
    bool BalanceUnchanged, DateTimeOffset CheckedAt, DateTimeOffset PreviewReviewedAt);
public sealed record ProfessionalLicenses(string Salesperson, string Broker, string Unclassified = "") {
    public static ProfessionalLicenses Read(string stored) {
        string salesperson = "", broker = "";
        // Splits on semicolons, pipes (either width) and line breaks, dropping blank segments;
        // empty input yields no segments and all-empty fields.
        foreach (var part in Regex.Split(stored.Trim(), "[；;｜|\\r\\n]+").Where(s => !string.IsNullOrWhiteSpace(s))) {
            // Accepts an optional 不動產 prefix, an optional 證號 suffix and a colon of either width.
            var match = Regex.Match(part.Trim(), "^(?:不動產)?(營業員|經紀人)(?:證號)?\\s*[:：]\\s*(.+)$");
            // Any segment that does not match, or a second value for a role already filled,
            // returns the whole input unparsed in Unclassified so nothing is lost.
            if (!match.Success) return new ProfessionalLicenses("", "", stored);
            if (match.Groups[1].Value == "營業員" && salesperson.Length == 0) salesperson = match.Groups[2].Value.Trim();
            else if (match.Groups[1].Value == "經紀人" && broker.Length == 0) broker = match.Groups[2].Value.Trim();
            else return new ProfessionalLicenses("", "", stored);
        }
        return new ProfessionalLicenses(salesperson, broker, "");
    }
    public string Store() {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(Salesperson)) parts.Add("營業員：" + Salesperson.Trim());
        if (!string.IsNullOrWhiteSpace(Broker)) parts.Add("經紀人：" + Broker.Trim());
        // Unclassified is written back only when neither licence number is present.
        return parts.Count > 0 ? string.Join("；", parts) : Unclassified;
    }
}
public static class PropertyAddress {
    internal static string Clean(string value) {
        // FormKC turns full-width digits and letters into ASCII, and upper-casing lets "3f" match
        // the next step; all whitespace is removed.
        value = Regex.Replace(value.Normalize(NormalizationForm.FormKC).Replace('臺', '台').Replace('樓', '樓').ToUpperInvariant(), "\\s+", "");
        value = Regex.Replace(value, "([0-9]+)F", "$1樓");
        // Numerals before a unit become digits, e.g. 三段 becomes 3段.
        value = Regex.Replace(value, "[零〇一二三四五六七八九十百兩]+(?=[段巷弄號樓室])", m => ChineseNumber(m.Value));
        // Both "12之3號" and "12-3號" end up as "12號之3".
        value = Regex.Replace(value, "([0-9]+)之([0-9]+)號", "$1號之$2");
        value = Regex.Replace(value, "([0-9]+)-([0-9]+)號", "$1號之$2");
        // Strips leading zeros: "007" becomes "7", and "00" becomes "0".
        return Regex.Replace(value, "[0-9]+", m => {
            var trimmed = m.Value.TrimStart('0');
            return trimmed.Length > 0 ? trimmed : "0";
        });
    }
    /// <summary>
    /// Trace: 二十五 gives total 20, then current 5, so 25; 十二 counts a bare 十 as 10, so 12; 一百零五
    /// gives 105; digits without units concatenate, so 一二 gives 12.
    /// </summary>
    static string ChineseNumber(string value) {
        int total = 0, current = 0;
        foreach (var c in value.Replace('〇', '零').Replace('兩', '二')) {
            if (c is '十' or '百') {
                total += Math.Max(1, current) * (c == '十' ? 10 : 100);
                current = 0;
            } else {
                current = current * 10 + "零一二三四五六七八九".IndexOf(c);
            }
        }
        return (total + current).ToString(CultureInfo.InvariantCulture);
    }
    public static string? Key(PublicProperty facts) {
        var address = Clean(facts.Address);
        var region = Clean(facts.Region);
        if (facts.Template == PropertyTemplate.Land
            && facts.AdditionalFacts.TryGetValue("地段", out var section)
            && facts.AdditionalFacts.TryGetValue("地號", out var parcel)
            && !string.IsNullOrWhiteSpace(section) && !string.IsNullOrWhiteSpace(parcel))
            return "LAND:" + region + "|" + Clean(section) + "|" + Clean(parcel);
        // Non-land listings without a house number get no key.
        if (!Regex.IsMatch(address, "[0-9]+號")) return null;
        return WithRegion(address, region);
    }
    internal static string AddressWithRegion(PublicProperty facts) => WithRegion(Clean(facts.Address), Clean(facts.Region));
    static string WithRegion(string address, string region) {
        // Addresses already starting with a county or city name are kept unchanged.
        if (Regex.IsMatch(address, "^.{2,4}?[縣市]")) return address;
        var city = Regex.Match(region, "^(.+?[縣市])").Value;
        var district = region.Substring(city.Length);
        // For region 台北市大安區 and address 大安區X路1號, only the city is prefixed; otherwise the whole
        // region is prefixed.
        if (city.Length <= 0 || district.Length <= 0 || !address.StartsWith(district, StringComparison.Ordinal)) return region + address;
        return city + address;
    }
}
/// <summary>
/// The result of one arrangement: the counts, the names of groups no account could take, and every
/// connected account id.
/// </summary>
public sealed record PropertyScheduleResult(
    int Listings,
    int Shares,
    string[] WaitingGroups,
    string[] Accounts);
public sealed class PropertyDisabledException:InvalidOperationException{public PropertyDisabledException():base("物件已取消啟用，尚未開始的工作已停止。"){}}
