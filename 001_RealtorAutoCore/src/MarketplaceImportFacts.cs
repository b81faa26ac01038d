/*
 * Turns a marketplace post's title, price, description and attribute text into a PublicProperty,
 * or returns null when the post isn't a home for rent or sale. Read normalizes the text, rejects
 * goods, land and wanted posts, settles rent versus sale, and reads fields through
 * MarketplaceDescriptionFields, falling back to free-text patterns. ReadWithPhotoText turns
 * labelled photo-text lines into extra attributes, rereads the post, and merges the two results
 * with FillMissing, so photo facts only fill blanks.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace RealtorAuto.Core;

public static class MarketplaceImportFacts
{
    public const string CompletionDateKey = "建築完成日期";

    /// <summary>
    /// The N房 branch needs a following 廳, 衛 or parking word, or the end of the title. So "3房2廳", or
    /// a title ending in "2房", counts, but "3房東" does not.
    /// </summary>
    private static readonly Regex House = new(
        "套房|雅房|透天|別墅|公寓|華廈|電梯大樓|樓中樓|住辦|廠房|店面|樓店|辦公室|商辦|住宅|房屋|房產|房地產|[兩二三四五六七八九\\d]+(?:\\+\\d)?房(?:\\d廳|兩衛|平車|車位|含車位|兩廳|一廳|二廳|$)|\\b(?:apartment|townhouse|condo|house for (?:rent|sale))\\b",
        RegexOptions.IgnoreCase);
    /// <summary>
    /// A hit here drops the post through ExcludedTitle, even when a House term also matches.
    /// </summary>
    private static readonly Regex Goods = new(
        "沙發|床架|床墊|衣櫃|冰箱|洗衣機|冷氣機|電視機|模型|玩具|家具|傢俱|房屋仲介服務|裝潢服務|收納櫃|辦公桌|書桌|椅子|壁紙|燈具|傢俬|微波爐|冰櫃|二手家電|公仔|移動式冷氣|二手車|出租家具|露營車");
    private static readonly Regex Region = new("(?:臺|台)(?:北|中|南)市|新北市|桃園市|高雄市|基隆市|新竹[縣市]|嘉義[縣市]|(?:宜蘭|苗栗|彰化|南投|雲林|屏東|花蓮|臺東|台東|澎湖|金門|連江)縣");
    /// <summary>
    /// Also rejects land posts, parking-only posts, and wanted posts whose titles start with 徵, 求租
    /// or 求購.
    /// </summary>
    public static bool ExcludedTitle(string title) => Goods.IsMatch(title)
        || Regex.IsMatch(title, "農地|建地|土地買賣|工業用地|農牧用地|純車位|車位出租$|^徵|^求租|^求購");
    /// <summary>
    /// The second House test removes spaces between a digit or 房 and the next room word, so "3 房 2
    /// 廳" is read as "3房2廳". The exclusion check overrides any housing match.
    /// </summary>
    public static bool MayBeHousing(string title) => (title.Contains("車墅")
        || House.IsMatch(title) || House.IsMatch(Regex.Replace(title, "(?<=[\\d房])\\s+(?=[房廳衛平車])", ""))) && !ExcludedTitle(title);

    /// <summary>
    /// Removes a map footer only at the very end of the text. The footer is a place line ending in
    /// ", 台灣" followed by the approximate-location notice, with an optional "see less" line before
    /// it.
    /// </summary>
    private static string WithoutMapFooter(String text) => Regex.Replace(text,
        "(?:\\r?\\n(?:查看較少|顯示較少|See less))?\\r?\\n[^\\r\\n]{1,80}[,，][ \\t]*(?:台灣|臺灣|Taiwan)(?:\\r?\\n[·・])?\\r?\\n(?:地點為大致位置|地圖位置為大致位置|Location is approximate)[。.]?\\s*\\z",
        "", RegexOptions.IgnoreCase).TrimEnd();
    internal static decimal? RegisteredBuildingArea(string text) => new MarketplaceDescriptionFields(text).Area("建坪");

    /// <summary>
    /// The address is searched before the title. One distinct city wins, but two different cities
    /// in the same text return "" at once. Only when neither text names a full city are short forms
    /// in the title used: "臺中 套房" gives "台中市", while zero or several short forms give "".
    /// </summary>
    public static string? City(string? address, string title)
    {
        foreach (var text in new[] { address ?? "", title })
        {
            var cities = Region.Matches(text).Select(match => match.Value.Replace('臺', '台')).Distinct().ToArray();
            if (cities.Length == 1) return cities[0];
            if (cities.Length > 1) return "";
        }
        var hints = System.Text.RegularExpressions.Regex.Matches(title, "[臺台][北中南]|新北|桃園|高雄|基隆")
            .Select(match => match.Value.Replace('臺', '台')).Distinct().ToArray();
        return hints.Length == 1 ? $"{hints[0]}市" : "";
    }

    public static PublicProperty? Read(String title, Int64 yuan, String details, String url, String attributes = "")
    {
        title = title.Normalize(System.Text.NormalizationForm.FormKC).Trim();
        details = WithoutMapFooter(details);
        var content = (details + "\n" + attributes).Normalize(System.Text.NormalizationForm.FormKC).Replace("\r", "").Trim();
        if (title.Length is > 120 or 0 || yuan <= 0 || ExcludedTitle(title)) return null;
        var fields = new MarketplaceDescriptionFields(content);
        var propertyType = fields.Text("房屋型態");
        // A post counts as housing if the title looks like housing, the 房屋型態 field names a housing
        // type, or the attributes carry a home-for-rent or home-for-sale category.
        if (!MayBeHousing(title) && !House.IsMatch(propertyType) && !Regex.IsMatch(attributes,
            "房屋出租|房屋出售|待售房屋|待租房屋|Homes? for (?:sale|rent)|Property for (?:sale|rent)", RegexOptions.IgnoreCase)) return null;
        var signal = title + "\n" + content;
        var renting = Regex.IsMatch(signal, "出租|招租|月租|租金|/月|per month|for rent", RegexOptions.IgnoreCase);
        var selling = Regex.IsMatch(signal, "出售|售價|總價|開價|待售|for sale", RegexOptions.IgnoreCase);
        if (renting && selling && !Regex.IsMatch(signal, "出租|招租|for rent", RegexOptions.IgnoreCase)) renting = false;
        // A leading 【租】 or [售] tag overrides the word signals. Monthly amounts such as 租金 or /月
        // give way to a sale word. Otherwise the signals must point one way only: a post that
        // mentions both 出租 and 售價, or neither, returns null.
        if (Regex.IsMatch(title, "^[【\\[]租[】\\]]")) { renting = true; selling = false; }
        else if (Regex.IsMatch(title, "^[【\\[]售[】\\]]")) { selling = true; renting = false; }
        if (renting == selling) return null;
        var commercial = Regex.IsMatch(title + " " + propertyType, "店面|樓店|商辦|辦公室|廠房|住辦");
        var address = fields.Text("地址");
        var location = fields.Text("地點");
        var layout = fields.Text("格局");
        // Without a 格局 field, a layout is taken from the text only when exactly one distinct
        // pattern appears. Text with both "3房2廳" and "2房1廳" leaves it empty.
        if (!fields.Has("格局")) layout = Regex.Matches(signal, "[一二兩三四五六七八九\\d]+\\s*房(?:\\s*[一二兩三四五六七八九\\d]+\\s*[廳衛室陽台]+){1,4}")
            .Select(match => Regex.Replace(match.Value, "\\s", "")).Distinct().Take(2).ToArray() is { Length: 1 } layouts
            ? layouts[0] : layout;
        string Number(string value, string unit) => Regex.IsMatch(value, "^\\d+(?:\\.\\d+)?$") ? value + unit : "";
        // Builds the layout from count fields that are plain numbers. For example, 房數 3, 廳數 2 and
        // 衛數 1.5 give "3房2廳1.5衛", and a non-numeric count drops its part.
        if (layout == "" && !fields.Has("格局")) { var bedroomCount = fields.Text("房數"); var livingCount = fields.Text("廳數"); var bathroomCount = fields.Text("衛數"); layout = Number(bedroomCount, "房") + Number(livingCount, "廳") + Number(bathroomCount, "衛"); }
        var additionalFacts = new Dictionary<String, String>();
        void Add(String key, String value) { if (value != "") additionalFacts[key] = value; }
        Add("房屋型態", propertyType);
        Add(CompletionDateKey, fields.CompletionDate());
        var registrationStatus = fields.Text("產權登記");
        // Only this fixed set of registration phrases is kept.
        if (registrationStatus is "已辦理" or "已登記" or "未辦理" or "未登記" or "辦理中" or "尚未辦理" or "已辦保存登記" or "未辦保存登記")
            Add("產權登記", registrationStatus);
        foreach (var areaLabel in new[] { "主建物坪數", "附屬建物坪數", "共有部分坪數", "車位坪數" })
        {
            var area = fields.Area(areaLabel);
            // Uses invariant culture and at most four decimals, so 12.50 becomes "12.5 坪".
            if (area is { } value) Add(areaLabel, value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + " 坪");
        }
        foreach (var label in new[] { "使用面積", "室內面積", "物件面積", "冷暖氣", "洗衣設備", "家具配置", "陽台", "可入住日", "總樓層", "社區名稱", "建案名稱", "建物結構", "用途", "屋況", "房屋法定用途", "房屋現況", "裝潢程度", "公設比", "臨路寬度", "面寬", "電梯", "管理方式", "垃圾處理", "學區", "交通" })
            Add(label, fields.Text(label));
        if (renting) Add("最短租期", fields.Text("最短租期"));
        Add("臥室數", fields.Text("房數"));
        Add("衛浴數", fields.Text("衛數"));
        // Counts such as "3 bedrooms" are read from free text only when no count field exists and
        // exactly one distinct value is found.
        foreach (var (key, sourceKey, pattern) in new[] { ("臥室數", "房數", "(\\d+)\\s*(?:間臥室|間臥房|bedrooms?|beds?)\\b"), ("衛浴數", "衛數", "(\\d+(?:\\.\\d+)?)\\s*(?:間衛浴|間浴室|bathrooms?|baths?)\\b") })
        {
            if (fields.Has(sourceKey)) continue;
            var values = Regex.Matches(content, pattern, RegexOptions.IgnoreCase).Select(match => match.Groups[1].Value).Distinct().Take(2).ToArray();
            if (values.Length == 1) Add(key, values[0]);
        }
        string PositiveNumber(String value) => value is not null && Regex.IsMatch(value, "^\\d+$") ? value + "房" : "";
        string PositiveDecimal(String value) => value is not null && Regex.IsMatch(value, "^\\d+(?:\\.\\d+)?$") ? value + "衛" : "";
        // This is the last layout fallback: a whole-number bedroom count plus a decimal bathroom
        // count, giving for example "2房1衛".
        if (layout == "" && !fields.Has("格局")) layout = PositiveNumber(additionalFacts.GetValueOrDefault("臥室數", "")) + PositiveDecimal(additionalFacts.GetValueOrDefault("衛浴數", ""));
        // Takes the area from an attributes line that holds only a number and a unit, such as "85
        // m²". When nothing matches, nothing is added.
        if (!fields.Has("物件面積")) Add("物件面積", Regex.Match(attributes, "(?m)^\\s*\\d+(?:[,.]\\d+)*\\s*(?:平方公尺|平方英尺|平方米|sq\\.?\\s*ft\\.?|m²|m2)\\s*$", RegexOptions.IgnoreCase).Value.Trim());
        // Sale prices are stored in 萬, so 12,880,000 yuan gives 1288. Rents keep the raw monthly
        // amount. Commercial words choose a shop template, and 透天 or 別墅 chooses Townhouse for sales.
        return new PublicProperty
        {
            Kind = renting ? PropertyKind.Rental : PropertyKind.Sale,
            Template = renting ? (commercial ? PropertyTemplate.RentalShop : PropertyTemplate.RentalHome) : commercial ? PropertyTemplate.Shop
                : Regex.IsMatch(title + " " + propertyType, "透天|別墅") ? PropertyTemplate.Townhouse : PropertyTemplate.SaleHome,
            SourceUrl = url,
            Title = Regex.Replace(title, "^[【\\[]\\s*[租售]\\s*[】\\]]\\s*", ""),
            SalePriceWan = selling ? yuan / 10000m : null,
            MonthlyRent = renting ? yuan : null,
            Region = City($"{address} {location}", title) is { Length: > 0 } region ? region : City(attributes, "") ?? "",
            Address = address,
            Layout = layout,
            BuildingPing = fields.Area("建坪"),
            LandPing = fields.Area("地坪"),
            Floor = fields.Text("樓層"),
            Age = fields.Age(),
            Parking = fields.Text("車位"),
            Orientation = fields.Orientation(details),
            ManagementFee = fields.Text("管理費"),
            Deposit = renting ? fields.Text("押金") : "",
            Equipment = renting ? fields.Text("配備") : "",
            Utilities = renting ? fields.Text("水電計價") : "",
            PetsAndCooking = renting ? fields.Text("寵物/開伙") : "",
            AdditionalFacts = additionalFacts,
            Features = details.Length > 5000 ? details[..5000] : details
        };
    }

    /// <summary>
    /// Returns prior unchanged when found is null or of another kind. Otherwise prior values win
    /// wherever they aren't blank. New fact keys are added only while the map holds fewer than 50
    /// entries. Features switch to the new text when that text extends the prior text once a
    /// trailing "…" or "See more" is removed: "近捷運…" is replaced by "近捷運，三房兩廳".
    /// </summary>
    public static PublicProperty? FillMissing(PublicProperty prior, PublicProperty? found)
    {
        if (found is null || prior.Kind != found.Kind) return prior;
        var facts = new Dictionary<String, String>(prior.AdditionalFacts);
        foreach (var (key, value) in found.AdditionalFacts)
            if (facts.TryGetValue(key, out var current) ? string.IsNullOrWhiteSpace(current) : facts.Count < 50) facts[key] = value;
        string Fill(String? current, String? incoming) => string.IsNullOrWhiteSpace(current) ? incoming ?? "" : current;
        var priorFeatures = WithoutMapFooter(prior.Features);
        var previous = Regex.Replace(priorFeatures, "(?:…+|\\.{3,}|查看更多|顯示更多|See more)\\s*$", "", RegexOptions.IgnoreCase).TrimEnd();
        var completed = previous.Length > 0 && found.Features.StartsWith(previous, StringComparison.Ordinal)
            && found.Features.Length >= priorFeatures.Length;
        return prior with
        {
            Region = Fill(prior.Region, found.Region),
            Address = Fill(prior.Address, found.Address),
            BuildingPing = prior.BuildingPing ?? found.BuildingPing,
            LandPing = prior.LandPing ?? found.LandPing,
            Layout = Fill(prior.Layout, found.Layout),
            Floor = Fill(prior.Floor, found.Floor),
            Age = Fill(prior.Age, found.Age),
            Parking = Fill(prior.Parking, found.Parking),
            Orientation = Fill(prior.Orientation, found.Orientation),
            ManagementFee = Fill(prior.ManagementFee, found.ManagementFee),
            Deposit = Fill(prior.Deposit, found.Deposit),
            Equipment = Fill(prior.Equipment, found.Equipment),
            Utilities = Fill(prior.Utilities, found.Utilities),
            PetsAndCooking = Fill(prior.PetsAndCooking, found.PetsAndCooking),
            Features = priorFeatures == found.Features || completed ? found.Features : Fill(prior.Features, found.Features),
            AdditionalFacts = facts
        };
    }

    /// <summary>
    /// When the plain read is null but the reread with photo facts passes, the photo-based result
    /// is returned.
    /// </summary>
    public static PublicProperty? ReadWithPhotoText(String title, Int64 yuan, String details, String url, String attributes, String photoText)
    {
        var property = Read(title, yuan, details, url, attributes);
        if (string.IsNullOrWhiteSpace(photoText)) return property;
        var knownFields = new MarketplaceDescriptionFields(details + "\n" + attributes);
        var additions = new List<String>();
        var labels = new HashSet<String>(StringComparer.Ordinal) { "建坪", "地坪", "主建物坪數", "附屬建物坪數",
            "共有部分坪數", "車位坪數", "格局",
            "樓層", "屋齡", CompletionDateKey, "朝向", "車位", "房屋型態", "地點", "管理費", "押金", "配備", "水電計價", "寵物/開伙",
            "地址", "總樓層", "社區名稱", "建物結構", "房屋法定用途", "電梯", "面寬", "臨路寬度" };
        var pendingLabel = "";
        foreach (var rawLine in photoText.ReplaceLineEndings("\n").Split('\n'))
        {
            // Spaces are removed and NFKC maps a full-width colon to ':', so "建坪 ： 30" becomes
            // "建坪:30".
            var line = Regex.Replace(rawLine.Normalize(NormalizationForm.FormKC), "[ \\t]+", "");
            var match = Regex.Match(line, "^(?:【(?<k>[^】]{1,12})】|\\[(?<k>[^\\]]{1,12})\\]|(?<k>[\\p{L}/]{1,12}):)(?<v>.+)$");
            var label = MarketplaceDescriptionFields.CanonicalLabel(match.Success ? match.Groups["k"].Value : pendingLabel);
            var value = match.Success ? match.Groups["v"].Value : line;
            pendingLabel = "";
            // A line that holds only a known label becomes the label for the next line only,
            // because pendingLabel is cleared on every line.
            if (!match.Success && labels.Contains(MarketplaceDescriptionFields.CanonicalLabel(line.Trim('【', '】', '[', ']', ':'))))
            { pendingLabel = line.Trim('【', '】', '[', ']', ':'); continue; }
            // A label outside the whitelist, or one already given in the details or attributes, is
            // treated as known and skipped.
            var hasPriorValue = !labels.Contains(label) || knownFields.Has(label);
            if (!hasPriorValue && (value.Length > 80 || value.Length == 0)) continue;
            // The value must be 1 to 80 characters with no 【. A 格局 value must be room counts only,
            // such as "三房兩廳", and a 樓層 value floor characters only, such as "5F/12F".
            if (!hasPriorValue && !value.Contains('【') && (label != "格局"
                || Regex.IsMatch(value, "^(?:[一二兩三四五六七八九十\\d]+(?:房|室|廳|衛|陽台))+$"))
                && (label != "樓層" || Regex.IsMatch(value, "^[地上下第全棟共至樓層一二三四五六七八九十BF\\d~/\\-]+$", RegexOptions.IgnoreCase)))
                additions.Add("【" + label + "】" + value);
        }
        if (additions.Count == 0) return property;
        // The additions are written as 【label】value lines, so the normal field reader picks them
        // up.
        var photoProperty = Read(title, yuan, details, url,
            attributes + "\n" + string.Join('\n', additions));
        return property is not null && photoProperty is not null
            ? FillMissing(property, photoProperty) : property ?? photoProperty;
    }
}
