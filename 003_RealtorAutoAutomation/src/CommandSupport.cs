/*
 * Maps a property's recorded facts onto portal form values and picks the portal's listing
 * category. Build fills a key-to-value dictionary and collects a message for each missing or
 * conflicting fact, and Ready reports whether that list is empty. Portal591SaleSelection.FromFacts
 * looks up the schema branch and form URL from the legal-use, status and building-type facts.
 * RequireMatchingForm later compares a visited page's purpose, kind and shape query values with
 * that stored URL.
 */
using RealtorAuto.Core;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RealtorAuto.Automation;

public sealed record Portal591SaleFields(
    IReadOnlyDictionary<string, string> Values,
    string[] Missing)
{
    public bool Ready => Missing.Length == 0;

    /// <summary>
    /// NFKC folds full-width digits and punctuation to ASCII, so "１２號" becomes "12號". All
    /// whitespace is removed, and 臺 becomes 台, so region and address text compare equal.
    /// </summary>
    static string Clean(string text) => Regex.Replace(text.Normalize(System.Text.NormalizationForm.FormKC).Trim(), @"\s+", "").Replace('臺', '台');

    internal static DateOnly? CompletionDate(string input)
    {
        var match = Regex.Match(Clean(input), @"\A(?<year>[0-9]{2,4})/(?<month>[0-9]{1,2})/(?<day>[0-9]{1,2})(?:完工)?\z");
        if (!match.Success) return null;
        var year = int.Parse(match.Groups["year"].Value, CultureInfo.InvariantCulture);
        // Four-digit years must be Gregorian. Shorter years are taken as ROC years, so "112/5/3"
        // gives 2023-05-03. "00" becomes 1911 and is rejected by the next check.
        if (match.Groups["year"].Length == 4 && year < 1912) return null;
        if (year < 1912) year += 1911;
        if (year < 1912) return null;
        // An impossible date such as 2/30 throws from the DateOnly constructor and yields null.
        try { return new DateOnly(year, int.Parse(match.Groups["month"].Value, CultureInfo.InvariantCulture), int.Parse(match.Groups["day"].Value, CultureInfo.InvariantCulture)); }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    public static Portal591SaleFields Build(PublicProperty facts)
    {
        // No trailing zeros and invariant culture, so 35.50m gives "35.5" and 1200m gives "1200".
        static string Number(decimal value) => value.ToString("0.############################", CultureInfo.InvariantCulture);
        facts.Validate();
        var values = new Dictionary<string, string>();
        var missing = new List<string>();
        // Other templates return with empty values and one message, so Ready is false.
        if (facts.Kind != PropertyKind.Sale || facts.Template != PropertyTemplate.SaleHome)
            return new(values, ["尚未核對此類型的591表單"]);
        values["title"] = facts.Title;
        if (facts.Title.Length is < 6 or > 30) missing.Add("591廣告標題需6～30字");
        values["price"] = Number(facts.SalePriceWan!.Value);
        values["areaUnit"] = "坪";
        // The `not > 0` pattern catches null as well as zero or negative values.
        if (facts.BuildingPing is not > 0) missing.Add("建物坪數");
        else values["houseArea"] = Number(facts.BuildingPing.Value);
        values["landArea"] = facts.LandPing is { } p ? Number(p) : "";
        // For "桃園市中壢區中正路100巷5號3樓", the groups are city 桃園市, district 中壢區, road 中正路, lane 100,
        // number 5 and addressFloor 3. The lazy quantifiers stop at the first matching suffix
        // character.
        var location = Regex.Match(Clean(facts.Address), @"\A(?<city>.+?[縣市])(?<district>.+?[區鄉鎮市])(?<road>.+?(?:大道|路|街)(?:[0-9一二三四五六七八九十百]+段)?)(?:(?<lane>[0-9]+)巷)?(?:(?<alley>[0-9]+)弄)?(?<number>[0-9]+)(?:(?:之|-)(?<numberPart>[0-9]+))?號(?:之(?<numberPartAfter>[0-9]+))?(?:(?<addressFloor>[0-9]+)樓(?:(?:之)?(?<unit>[0-9]+)(?:室)?)?)?\z");
        if (!location.Success) missing.Add("完整門牌地址格式");
        else
        {
            // Groups that did not match give "", so all seven keys are always set once the address
            // parses.
            foreach (var name in new[] { "city", "district", "road", "lane", "alley", "number", "unit" }) values[name] = location.Groups[name].Value;
            // The region may be the city alone or the city plus district, for example "桃園市" or
            // "桃園市中壢區".
            if (Clean(facts.Region) != values["city"] && Clean(facts.Region) != values["city"] + values["district"]) missing.Add("地址與區域不同");
            var numberPart = location.Groups["numberPart"].Value;
            var numberPartAfter = location.Groups["numberPartAfter"].Value;
            // An address cannot use both the "5-1號" and the "5號之1" form. This repeats the format
            // message, and the Distinct call at the end removes the duplicate.
            if (numberPart.Length > 0 && numberPartAfter.Length > 0) missing.Add("完整門牌地址格式");
            values["numberPart"] = numberPart.Length > 0 ? numberPart : numberPartAfter;
        }
        // Accepts forms such as "3樓/共5樓(地下1樓)". A floor below 1, a total below the floor, or
        // digits too long for int are all reported.
        var floors = Regex.Match(Clean(facts.Floor), @"\A(?<floor>[0-9]+)樓/共(?<total>[0-9]+)樓(?:\(地下[0-9]+樓\))?\z");
        if (!floors.Success || !int.TryParse(floors.Groups["floor"].Value, out var floor) || !int.TryParse(floors.Groups["total"].Value, out var total) || floor < 1 || total < floor)
            missing.Add("出售樓層與總樓層");
        else
        {
            values["floor"] = floor.ToString(CultureInfo.InvariantCulture);
            values["totalFloor"] = total.ToString(CultureInfo.InvariantCulture);
            // Only an address that both parsed and named a floor is checked against the floor
            // text.
            if (location.Success && location.Groups["addressFloor"].Success)
            {
                if (!int.TryParse(location.Groups["addressFloor"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var addressFloor))
                    missing.Add("門牌樓層格式");
                else if (addressFloor != floor) missing.Add("門牌樓層與出售樓層不同");
            }
        }
        // Halls and balconies are optional. When absent, their values are "", as in "3房2廳2衛".
        var layout = Regex.Match(Clean(facts.Layout), @"\A(?<rooms>[0-9]+)房(?:(?<halls>[0-9]+)廳)?(?<bathrooms>[0-9]+)衛(?:(?<balconies>[0-9]+)陽台)?\z");
        if (!layout.Success) missing.Add("格局格式");
        else foreach (var name in new[] { "rooms", "halls", "bathrooms", "balconies" }) values[name] = layout.Groups[name].Value;
        // Any text that CompletionDate cannot read as a date is reported as missing.
        if (CompletionDate(facts.CompletionDateOrAge()) is { } completed)
        {
            values["rocYear"] = (completed.Year - 1911).ToString(CultureInfo.InvariantCulture);
            values["month"] = completed.Month.ToString(CultureInfo.InvariantCulture);
            values["day"] = completed.Day.ToString(CultureInfo.InvariantCulture);
            values["ageType"] = "成屋";
        }
        else missing.Add("建築完成日期");
        // 社區名稱 takes precedence and 社區 is the fallback. A user who writes 無 passes this check with
        // community "無".
        var community = facts.AdditionalFacts.GetValueOrDefault("社區名稱", facts.AdditionalFacts.GetValueOrDefault("社區", "")).Trim();
        if (community.Length == 0) missing.Add("社區名稱（確定沒有時請填無）"); else values["community"] = community;
        // The two keys are flagged only when both are present and differ after Clean.
        if (facts.AdditionalFacts.TryGetValue("社區名稱", out var conflictOne) && facts.AdditionalFacts.TryGetValue("社區", out var conflictTwo) && Clean(conflictOne) != Clean(conflictTwo))
            missing.Add("社區名稱資料互相矛盾");
        // These areas are optional. An empty entry is sent as "", while unparsable text such as
        // "約35坪" is reported under its label.
        foreach (var (label, field) in new[] { ("主建物", "mainArea"), ("附屬建物", "attachedArea"), ("共有部分", "sharedArea") })
        {
            var text = Clean(facts.AdditionalFacts.GetValueOrDefault(label, ""));
            if (text.Length == 0) { values[field] = ""; continue; }
            if (text.EndsWith('坪')) text = text[..^1];
            if (!TryDecimalStrict(text, out var amount)) missing.Add(label);
            else values[field] = Number(amount);
        }
        // Thousands separators must group by three, so "1,500" and "1500" pass but "1,50" fails.
        var fee = Regex.Match(Clean(facts.ManagementFee), @"\A每月(?<value>[0-9]+|[0-9]{1,3}(?:,[0-9]{3})+)元\z");
        if (fee.Success && decimal.TryParse(fee.Groups["value"].Value, NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var monthlyFee))
        {
            values["managementFee"] = Number(monthlyFee);
            values["managementPeriod"] = "月繳";
        }
        else if (Clean(facts.ManagementFee) is "無" or "無管理費" or "0")
        {
            values["managementFee"] = "0";
            values["managementPeriod"] = "";
        }
        else missing.Add("管理費（每月金額或無管理費）");
        // No value is set when this check is false, so no form values are written for a listing
        // that has parking.
        if (!PortalParkingFacts.ExplicitlyNoParking(facts)) missing.Add("車位面積及價格計入方式");
        else { values["areaParking"] = "不含車位面積"; values["priceParking"] = "不含車位價格"; }
        // These four values are written whatever the facts say. Orientation is trimmed but not
        // checked.
        values["direction"] = facts.Orientation.Trim();
        values["lease"] = "否";
        values["decoration"] = "簡易裝潢";
        values["downPaymentPercent"] = "20";
        return new(values, missing.Distinct(StringComparer.Ordinal).ToArray());
    }

    internal static bool TryDecimalStrict(string text, out decimal value)
    {
        value = 0;
        // The regex runs first, so signs, exponents, commas, ".5" and "12." all fail, and value
        // stays 0.
        return Regex.IsMatch(text, @"\A[0-9]+(?:\.[0-9]+)?\z") && decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);
    }
}

internal sealed record Portal591SaleSelection(string LegalUse, string Category, string BuildingForm, Uri ObservedForm)
{
    /// <summary>
    /// Returns null when the property is not a sale or is a business listing, when the three use
    /// keys give zero or several distinct values, when no branch matches, when the form is
    /// unverified, or when there is no URL. SingleOrDefault throws if several branches or forms
    /// match.
    /// </summary>
    internal static Portal591SaleSelection? FromFacts(PublicProperty facts)
    {
        if (facts.Kind != PropertyKind.Sale) return null;
        if (facts.Template == PropertyTemplate.Shop) return null;
        var uses = new[] { Value("房屋法定用途"), Value("法定用途"), Value("謄本用途") }
            .Where(value => value.Length > 0).Distinct(StringComparer.Ordinal).ToArray();
        // For example, 法定用途 and 謄本用途 both set to "住家用" collapse to one use.
        if (uses.Length != 1) return null;
        var category = Value("房屋現況");
        var form = Value("房屋型態").Normalize(System.Text.NormalizationForm.FormKC);
        // 591居家主頁明確以「謄本用途：住家用」建立住宅分類；不可由桃觀欄位合成。
        if (category.Length == 0 && form.Length == 0 && facts.Template == PropertyTemplate.SaleHome &&
            Value("謄本用途") == "住家用")
        {
            category = "住宅";
            form = "透天厝";
        }
        var branch = FieldSchema.Branches.SingleOrDefault(b => b.Kind == "Sale" && b.LegalUse == uses[0] && b.Category == category);
        // Both sides are NFKC-normalized for comparison, but the schema's own spelling is what
        // gets kept.
        var buildingForm = branch?.VerifiedBuildingForms?.SingleOrDefault(value => value.Normalize(System.Text.NormalizationForm.FormKC) == form);
        return branch != null && buildingForm != null && branch.SaleFormUrls.TryGetValue(buildingForm, out var url)
            ? new(uses[0], category, buildingForm, new Uri(url)) : null;
        string Value(string key) => facts.AdditionalFacts.GetValueOrDefault(key)?.Trim() ?? "";
    }

    internal void RequireMatchingForm(string url)
    {
        PortalCreationBrowser.RequireCreationPage(url, PropertyPortal.Sale591);
        var observed = System.Web.HttpUtility.ParseQueryString(new Uri(url).Query);
        var approved = System.Web.HttpUtility.ParseQueryString(ObservedForm.Query);
        // The comparison checks only these three query parameters. A parameter that is absent from
        // both URLs compares as null on each side and passes.
        if (observed["purpose"] != approved["purpose"] || observed["kind"] != approved["kind"] || observed["shape"] != approved["shape"])
            throw new NeedsUserException($"591 的分類與物件資料不同。請核對「{LegalUse}／{Category}／{BuildingForm}」。");
    }
}
