/*
 * Describes one sale or rental listing and turns it into public text. Validate checks lengths,
 * kind/template pairing, price fields and supplementary facts, and ends by reading PriceYuan so
 * the price must convert to whole units. Facts builds the ordered label/value list from non-blank
 * fields, and Description runs both validations before joining those facts, the marketing copy and
 * the brand disclosure.
 */
using System.Globalization;

namespace RealtorAuto.Core;

public sealed record PublicProperty
{
    public const string LandRetiredNotice = "土地物件已停止支援。既有資料可查閱。";
    public PropertyKind Kind { get; init; } 
    public PropertyTemplate Template { get; init; } 
    public string Title { get; init; } = "";
    public decimal? SalePriceWan { get; init; } 
    public decimal? MonthlyRent { get; init; } 
    public string Region { get; init; } = "";
    public string Address { get; init; } = "";
    public decimal? BuildingPing { get; init; } 
    public decimal? LandPing { get; init; } 
    public string Layout { get; init; } = "";
    public string Floor { get; init; } = "";
    public string Age { get; init; } = ""; // 公開屋齡；精確完工日另填補充事實「建築完成日期」
    public string Parking { get; init; } = "";
    public string Orientation { get; init; } = "";
    public string ManagementFee { get; init; } = "";
    public string Deposit { get; init; } = "";
    public string Utilities { get; init; } = "";
    public string Equipment { get; init; } = "";
    public string PetsAndCooking { get; init; } = "";
    /// <summary>
    /// Prefers a non-blank supplementary fact under the completion-date key and otherwise falls
    /// back to Age.
    /// </summary>
    public string CompletionDateOrAge() 
        => AdditionalFacts.GetValueOrDefault("建築完成日期") is { } date && !string.IsNullOrWhiteSpace(date) ? date : Age;
    public string Features { get; init; } = "";
    public string MarketingCopy { get; init; } = "";
    public Dictionary<string, string> AdditionalFacts { get; init; } = new();

    public string? SourceUrl { get; init; }

    /// <summary>
    /// Throws only for the Land template. Other templates pass, and existing land data stays
    /// readable through the other members.
    /// </summary>
    public void RequireSupportedProperty() { if (Template is PropertyTemplate.Land) throw new InvalidOperationException(LandRetiredNotice); }
    public long PriceYuan
    {
        get
        {
            // Sale prices are entered in units of 10,000. For example, 1288.5 becomes 12,885,000.
            // A missing price becomes 0 and is rejected.
            var yuan = Kind == PropertyKind.Sale ? (SalePriceWan ?? 0) * 10_000 : MonthlyRent ?? 0;
            // The price must be a whole number after conversion, so 0.00001 ten-thousands (0.1)
            // throws. The upper bound keeps the cast to long from overflowing.
            if (yuan <= 0 || decimal.Truncate(yuan) != yuan || yuan > long.MaxValue) throw new ArgumentException("價格必須能精確換算為正整數元。");
            return (long)yuan;
        }
    }

    public void Validate(bool allowMissingRegion = false)
    {
        Require(Title, "物件名稱", 120); 
        // When missing regions are allowed, an empty Region skips the check, but a non-empty one
        // is still validated.
        if (!allowMissingRegion || Region.Length > 0) Require(Region, "區域", 100);
        if (Features.Length > 5_000 || MarketingCopy.Length > 5_000 || Address.Length > 500 || (SourceUrl?.Length ?? 0) > 2048 || new[] { Layout, Floor, Age, Parking, Orientation, ManagementFee, Deposit, Utilities, Equipment, PetsAndCooking }.Any(v => v.Length > 500))
            throw new ArgumentException("特色與文案各最多 5,000 字；地址與其他參數各最多 500 字。");
        if (!Enum.IsDefined(Kind) || !Enum.IsDefined(Template)) throw new ArgumentException("售租或版型無效。");
        // Sale listings must not carry rent or any rental-only field, because those belong only to
        // rentals.
        if (Kind == PropertyKind.Sale && (SalePriceWan is null || MonthlyRent is not null || new[] { Deposit, Utilities, Equipment, PetsAndCooking }.Any(x => !string.IsNullOrEmpty(x)))) throw new ArgumentException("出售物件必須填售價，不得包含租金與出租專用欄位。");
        if (Kind == PropertyKind.Rental && (MonthlyRent is null || SalePriceWan is not null)) throw new ArgumentException("出租物件必須填租金，不得包含售價。");
        // Rental kind must pair with exactly the RentalHome or RentalShop template, and sale kind
        // with any other template.
        if ((Kind == PropertyKind.Rental) != (Template is PropertyTemplate.RentalHome or PropertyTemplate.RentalShop)) throw new ArgumentException("版型必須符合售租類別。");
        // A null area compares as false, so a missing area passes.
        if (BuildingPing < 0m || LandPing < 0m) throw new ArgumentException("坪數不可為負數。");
        if (Features.Length > 5_000 || MarketingCopy.Length > 5_000) throw new ArgumentException("特色或文案超過 5000 字。");
        foreach (var v in new[] { Address, Layout, Floor, Age, Parking, Orientation, ManagementFee, Deposit, Utilities, Equipment, PetsAndCooking })
        {
            if (v.Length > 500 || v.Contains('\0')) throw new ArgumentException("物件欄位過長或含無效字元。");
        }
        // These labels are used by Facts or by disclosure text. A supplementary fact under one of
        // them would duplicate or impersonate it.
        string[] reserved = ["物件名稱", "售價", "月租", "區域", "地址", "建坪", "地坪", "格局", "樓層", "屋齡", "車位", "朝向", "管理費", "押金", "水電計價", "配備", "寵物／開伙", "特色", "聯絡人", "聯絡方式", "經紀業名稱", "營業員／經紀人證號", "服務費提示"];
        if (AdditionalFacts.Count > 50) throw new ArgumentException("補充事實最多 50 欄。");
        // Newlines and the bracket characters are rejected because Description writes each fact as
        // a bracketed label on its own line.
        foreach (var (k, v) in AdditionalFacts) { Require(k, "補充事實欄位名稱", 40); Require(v, k, 500); if (k.IndexOfAny(['\n', '\r', '【', '】']) >= 0 || reserved.Contains(k)) throw new ArgumentException("補充事實不可覆蓋標準欄位或法定揭露。"); }
        // Reads the property only for its exception, so an unconvertible price fails validation.
        _ = PriceYuan;
    }

    public static void Require(string? value, string field, int max = 200)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > max || value.Contains('\0')) throw new ArgumentException($"{field}必填且不得超過 {max} 字。");
    }

    public string ListingTitle => (Kind == PropertyKind.Sale ? "【售】" : "【租】") + Title.Trim();
    /// <summary>
    /// Sale prices are formatted to four decimals and then stripped of trailing zeros and the
    /// point. For example, 1200 gives "1,200.0000", then "1,200.", then "1,200". Rent is shown as a
    /// whole amount per month.
    /// </summary>
    public string DisplayPrice => Kind == PropertyKind.Sale ? $"{SalePriceWan:N4}".TrimEnd('0').TrimEnd('.') + " 萬" : $"{MonthlyRent:N0} 元／月";
    public IReadOnlyList<KeyValuePair<string, string>> Facts()
    {
        var result = new List<KeyValuePair<string, string>>();
        // Blank or null values are skipped, so absent fields leave no empty labels.
        void Add(string key, string? value) { if (!string.IsNullOrWhiteSpace(value)) result.Add(new(key, value)); }
        Add("物件名稱", Title); Add(Kind == PropertyKind.Sale ? "售價" : "月租", DisplayPrice); 
        Add("區域", Region);
        Add("地址", Address); 
        Add("建坪", BuildingPing?.ToString(CultureInfo.InvariantCulture)); 
        Add("地坪", LandPing?.ToString(CultureInfo.InvariantCulture)); 
        Add("格局", Layout); 
        Add("樓層", Floor);
        Add("屋齡", Age);
        Add("車位", Parking);
        Add("朝向", Orientation);
        Add("管理費", ManagementFee);
        // Rental-only fields are listed only for rentals.
        if (Kind == PropertyKind.Rental) { Add("押金", Deposit); Add("水電計價", Utilities); Add("配備", Equipment); Add("寵物／開伙", PetsAndCooking); }
        Add("特色", Features);
        // Ordinal key order keeps the supplementary facts in the same sequence on every call.
        foreach (var pair in AdditionalFacts.OrderBy(x => x.Key, StringComparer.Ordinal)) Add(pair.Key, pair.Value);
        return result;
    }

    public string Description(BrandProfile brand)
    {
        // Both objects are validated first, so invalid data throws instead of producing listing
        // text.
        Validate(); brand.Validate();
        return string.Join('\n', Facts().Select(x => "【" + x.Key + "】" + x.Value))
            + (string.IsNullOrWhiteSpace(MarketingCopy) ? "" : "\n【行銷文案】" + MarketingCopy)
            + "\n" + brand.Disclosure;
    }
}
