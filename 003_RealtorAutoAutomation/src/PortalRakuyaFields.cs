/*
 * Builds the form values for updating an existing portal listing. It starts from a copy of the
 * values read off the portal's form and overwrites only the fields that the stored property facts
 * and brand details support. Build runs its sections in a fixed order (price, address, sizes, unit
 * price, floors, layout, completion date, management, parking, contact, service fee, description);
 * each Set or Fixed call shares the values dictionary and adds a review row with old and proposed
 * display text. Problems needing a person go into issues, and notes only inform. Later sections
 * read earlier results through RawValue, so moving sections can change outcomes: the unit-price
 * check needs price and sizes already written, and the floor check consumes a temporary key left
 * by the address section.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

/// <summary>
/// Values begins as the original form's values, so any key never touched passes through unchanged;
/// keys are removed only where a stale value must not be submitted.
/// </summary>
public sealed record PortalRakuyaFields(
    Dictionary<string, string> Values,
    PortalRakuyaFieldRow[] Rows,
    string[] Issues,
    string[] Notes)
{
    /// <summary>
    /// Only Issues block readiness; Notes never do.
    /// </summary>
    public bool Ready => Issues.Length == 0;

    public static PortalRakuyaFields Build(
        PublicProperty facts, BrandProfile brand, string memberEmail, PortalRakuyaEditorSnapshot original)
    {
        // NFKC folds full-width digits and letters to ASCII, all whitespace is removed, and 臺
        // becomes 台, so both spellings of a place name compare equal; both sides of each
        // comparison go through it.
        static string Clean(string value) =>
            Regex.Replace(value.Normalize(NormalizationForm.FormKC), @"\s+", "")
                .Replace('臺', '台');

        // Uses invariant culture and drops trailing zeros, so 12.50m gives "12.5" and 30m gives
        // "30", with no group separators.
        static string Number(decimal value) =>
            value.ToString("0.############################", CultureInfo.InvariantCulture);

        // Compares numerically when both sides parse, so "1280" equals "1280.0"; otherwise it
        // falls back to ordinal text equality, so two empty strings count as the same.
        static bool SameNumber(string expected, string actual)
        {
            if (!TryDecimal(expected, out var left) || !TryDecimal(actual, out var right))
                return expected == actual;
            return left == right;
        }

        facts.Validate(false);
        brand.Validate();
        memberEmail = PortalRakuyaAccounts.Email(memberEmail);
        // The working copy is what gets returned; original.Values stays untouched as the reference
        // for old values, read through Value, while RawValue reads the working copy.
        var values = new Dictionary<string, string>(original.Values);
        var rows = new List<PortalRakuyaFieldRow>();
        var issues = new List<string>();
        var notes = new List<string>();

        // Any other kind or template returns at once with one issue and Values equal to the
        // original copy, so Ready is false.
        if (facts.Kind != PropertyKind.Sale ||
            facts.Template is not PropertyTemplate.SaleHome and not PropertyTemplate.Townhouse)
        {
            issues.Add("此類型的樂屋回填表單尚未核對，目前只對照出售住宅與透天。");
            return Finish();
        }

        // Missing reference data throws instead of adding an issue: usecode must be exactly "1"
        // and every listed key must exist, because later sections compare against these keys.
        if (Value("usecode") != "1" || new[]
            {
                "city.label", "zipcode.label", "addr_road.label", "hname", "listprice",
                "floors_type", "ageMode", "parkings", "is_calc_single_price", "single_price"
            }.Any(k => !original.Values.ContainsKey(k)))
            throw new InvalidDataException("請先完整讀取原樂屋住宅資料，再對照本機欄位。");

        Set("hname", "物件標題", facts.Title, note: "使用本機已儲存資料");
        if (facts.Title.Length > 25) issues.Add("樂屋物件標題最多25字，請自行調整；不會自動截斷。");
        // The null-forgiving operator means a sale without a stored price throws
        // InvalidOperationException here.
        Set("listprice", "總價（萬元）", Number(facts.SalePriceWan!.Value), note: "使用本機已儲存資料");
        Fixed("usecode", "現況型式", "本機未提供，保留原網站資料");
        // Set throws if the portal's proposed display for R5 is not the given text.
        if (facts.Template == PropertyTemplate.Townhouse)
            Set("typecode", "現況類型", "R5", "透天厝");
        else Fixed("typecode", "現況類型", "本機未提供，保留原網站資料");

        // Only an exact match with a listed option after Trim is accepted; "其他" is sent as
        // "other".
        var usage = facts.AdditionalFacts.GetValueOrDefault("謄本用途", "").Trim();
        if (usage.Length == 0) Fixed("selectPropertyUsecode", "法定用途", "本機未提供，保留原網站資料");
        else if (new[] { "住家用", "住商用", "住工用", "集合住宅", "國民住宅", "工商用",
            "商業用", "工業用", "農業用", "店鋪", "廠房", "農舍", "一般零售業", "一般事務所",
            "其他" }.Contains(usage))
            Set("selectPropertyUsecode", "法定用途", usage == "其他" ? "other" : usage, usage);
        else issues.Add("法定用途不在已核對的樂屋選項中，請確認謄本用途。");

        // The zipcode label is used as the district name: it is compared against the regex's
        // district group below.
        var expectedCity = Clean(Value("city.label"));
        var expectedZip = Clean(Value("zipcode.label"));
        var expectedRoad = Clean(Value("addr_road.label"));
        // Region passes if it equals the city alone or city plus district, e.g. "台北市" or "台北市大安區"
        // against city "台北市" and district "大安區".
        if (Clean(facts.Region) != expectedCity && Clean(facts.Region) != expectedCity + expectedZip)
            issues.Add("本機縣市／行政區與原網站不同，請先確認是同一間物件。");
        var addressText = Clean(facts.Address);
        // Strips a leading city+district or district prefix, e.g. "台北市大安區忠孝東路" leaves "忠孝東路".
        var withoutPostal = addressText.StartsWith(expectedCity + expectedZip, StringComparison.Ordinal)
            ? addressText[(expectedCity + expectedZip).Length..]
            : addressText.StartsWith(expectedZip, StringComparison.Ordinal) ? addressText[expectedZip.Length..] : addressText;
        // True when there is no house number: an empty address, the road with at most a lane and
        // alley, or just the city or city+district. Then the portal's own address parts are kept
        // as they are.
        var existingAddressOnly = addressText.Length == 0 ||
            Regex.IsMatch(withoutPostal, @"\A" + Regex.Escape(expectedRoad) + @"(?:[0-9]+巷)?(?:[0-9]+弄)?\z") ||
            addressText == expectedCity || addressText == expectedCity + expectedZip;
        if (existingAddressOnly)
        {
            notes.Add("本機未提供完整門牌，保留原網站已有的定位與門牌，不強迫補填。");
            foreach (var key in new[] { "addr_lane", "addr_alley", "addr_num", "addr_fork" })
                Fixed(key, key switch
                {
                    "addr_lane" => "地址巷",
                    "addr_alley" => "地址弄",
                    "addr_num" => "地址號",
                    _ => "地址之號"
                });
        }
        else
        {
            // Re-prefixes the missing city and district so the full-address regex always sees
            // city, district and road.
            if (addressText.StartsWith(expectedRoad, StringComparison.Ordinal))
                addressText = expectedCity + expectedZip + addressText;
            else if (addressText.StartsWith(expectedZip, StringComparison.Ordinal))
                addressText = expectedCity + addressText;
            // Example: "台北市大安區忠孝東路四段12巷3弄5之1號7樓" gives road "忠孝東路四段", lane 12, alley 3, number 5,
            // part 1, level 7. The lazy road ends at the first 路/街/大道, then takes an optional 段.
            // Digits must be ASCII, which Clean has already ensured.
            var address = Regex.Match(addressText,
                @"\A(?<city>.+?[縣市])(?<district>.+?[區鄉鎮市])(?<road>.+?(?:大道|路|街)(?:[0-9一二三四五六七八九十百]+段)?)(?:(?<lane>[0-9]+)巷)?(?:(?<alley>[0-9]+)弄)?(?<number>[0-9]+)(?:(?:之|-)(?<part>[0-9]+))?號(?:之(?<partAfter>[0-9]+))?(?:(?<level>[0-9]+)樓(?:(?:之)?(?<unit>[0-9]+)(?:室)?)?)?\z");
            // On either failure no address field is written, so the working copy keeps the
            // portal's original parts.
            if (!address.Success)
                issues.Add("地址格式尚未核對，這次不會改動網站定位。");
            else if (address.Groups["city"].Value != expectedCity ||
                     address.Groups["district"].Value != expectedZip ||
                     address.Groups["road"].Value != expectedRoad)
                issues.Add("本機縣市、行政區或路段與原網站不同，請先核對原編號與物件。");
            else
            {
                var part = address.Groups["part"].Value;
                var partAfter = address.Groups["partAfter"].Value;
                // Conflicting "之" parts only add an issue; the fields are still filled, and the
                // part before 號 wins.
                if (part.Length > 0 && partAfter.Length > 0)
                    issues.Add("地址之號格式互相矛盾，請核對門牌。");
                // A group that did not match yields "", so an address without a lane clears
                // addr_lane rather than keeping the old one.
                foreach (var (key, label, source) in new[]
                {
                    ("addr_lane", "地址巷", "lane"), ("addr_alley", "地址弄", "alley"), ("addr_num", "地址號", "number")
                })
                Set(key, label, address.Groups[source].Value, note: "使用本機已儲存資料");
                Set("addr_fork", "地址之號", part.Length > 0 ? part : partAfter, note: "使用本機已儲存資料");
                if (new[] { "addr_lane", "addr_alley", "addr_num", "addr_fork" }.Any(k => Value(k) != RawValue(k)))
                    notes.Add("原網站門牌與本機不同，請在正式預覽確認仍是同一間物件；這一步不改動網站。");
                if (address.Groups["level"].Success)
                {
                    // Temporary key handed to the floor section, which removes it; the removal
                    // after that section keeps it out of Values on every path.
                    values["sourceAddressFloor"] = address.Groups["level"].Value;
                    notes.Add("門牌樓／室資訊保留在完整特色描述；樂屋沒有獨立室號欄位，不會塞入門牌之號。");
                }
            }
        }

        if (facts.BuildingPing is { } building)
            Set("totalsize", "建物登記坪數", Number(building), note: "使用本機已儲存資料");
        else Fixed("totalsize", "建物登記坪數", "本機未提供，保留原網站資料");
        if (facts.LandPing is { } land)
            Set("basesize", "土地登記坪數", Number(land), note: "使用本機已儲存資料");
        else Fixed("basesize", "土地登記坪數", "本機未提供，保留原網站資料");

        foreach (var (label, key) in new[]
        {
            ("主建物", "mainsize"), ("附屬建物", "subsize"),
            ("共有部分", "sharesize"), ("其他面積", "othersize")
        })
        {
            // Values such as "12.5 坪" become "12.5" after Clean and the trim of one trailing 坪;
            // text like "約12" adds an issue and leaves the field as it was.
            var value = Clean(facts.AdditionalFacts.GetValueOrDefault(label, ""));
            if (value.Length == 0) Fixed(key, $"{label}坪數", "本機未提供，保留原網站資料");
            else
            {
                if (value.EndsWith('坪')) value = value[..^1];
                if (TryDecimal(value, out var parsed))
                    Set(key, $"{label}坪數", Number(parsed), note: "使用本機已儲存資料");
                else issues.Add($"{label}面積不是可核對的坪數。");
            }
        }
        // Sums whatever is now in the working copy, new or kept, counting unparsable or empty
        // parts as 0, with 0.01 tolerance: total 30 and parts 20, 5, 5.02 give 30.02 > 30.01, so
        // an issue. There is no check if totalsize does not parse.
        if (TryDecimal(RawValue("totalsize"), out var totalSize) &&
            new[] { "mainsize", "subsize", "sharesize", "othersize" }
                .Sum(k => TryDecimal(RawValue(k), out var size) ? size : 0m) > totalSize + 0.01m)
            issues.Add("各建物面積合計大於建物登記坪數，請核對原有與新提供的面積。");

        Fixed("is_calc_single_price", "單價填寫方式", "本機未提供，保留原網站資料");
        // Compares the original against the working values numerically; any change removes
        // single_price so the old unit price is not submitted, adds a changed row and always adds
        // an issue.
        if (!SameNumber(Value("listprice"), RawValue("listprice")) ||
            !SameNumber(Value("totalsize"), RawValue("totalsize")))
        {
            values.Remove("single_price");
            rows.Add(new("single_price", "每坪單價", Display("single_price", Value("single_price")),
                "待核對", Value("is_calc_single_price") == "1"
                    ? "總價或坪數已變動，待樂屋重新計算並讀取；本機不猜測計算方式"
                    : "總價或坪數已變動，原手填單價不能直接沿用", true));
            issues.Add("總價或建物坪數已改變，單價需要重新核對，這一步不會沿用舊單價或自行計算。");
        }
        else Fixed("single_price", "每坪單價", "本機未提供，保留原網站資料");

        // 社區名稱 takes precedence; 社區 is used only when 社區名稱 is absent.
        var community = facts.AdditionalFacts.GetValueOrDefault("社區名稱",
            facts.AdditionalFacts.GetValueOrDefault("社區", "")).Trim();
        if (community.Length == 0) Fixed("community", "社區大樓", "本機未提供，保留原網站資料");
        else if (community is "無" or "無社區" or "非社區大樓/建案")
        {
            Set("is_community", "是否社區大樓", "0", "非社區大樓/建案");
            Set("community", "社區名稱", "", "");
            // Written directly rather than through Set, so no extra row is produced and the label
            // is set even if the original form had none.
            values["community.label"] = "非社區大樓/建案";
        }
        else
        {
            Set("is_community", "是否社區大樓", "1", "是社區大樓/建案");
            Set("community", "社區名稱", community, community);
        }
        // The conflict check runs only when both keys exist, and compares them after Clean.
        if (facts.AdditionalFacts.TryGetValue("社區名稱", out var community1) &&
            facts.AdditionalFacts.TryGetValue("社區", out var community2) &&
            Clean(community1) != Clean(community2))
            issues.Add("社區名稱資料互相矛盾。");

        var floor = Clean(facts.Floor);
        // Accepts "3樓/共12樓" as single-floor and "2~3樓/共5樓" as multi-floor; a basement suffix such
        // as "(地下2樓)" is allowed but ignored, and the start floor may carry a sign.
        var floorMatch = Regex.Match(floor,
            @"\A(?<from>[+-]?[0-9]+)(?:[~～-](?<to>[0-9]+))?樓/共(?<total>[0-9]+)樓(?:\(地下[0-9]+樓\))?\z");
        // Rejects a total below 1 or a start floor above the total; a negative start floor still
        // passes.
        if (floor.Length == 0) Fixed("floors", "出售樓層", "本機未提供，保留原網站資料");
        else if (!floorMatch.Success || !int.TryParse(floorMatch.Groups["from"].Value, out var floorFrom) ||
                 !int.TryParse(floorMatch.Groups["total"].Value, out var floorTotal) ||
                 floorTotal < 1 || floorFrom > floorTotal)
            issues.Add("出售樓層或總樓層格式、數值需要核對。");
        else
        {
            var multi = floorMatch.Groups["to"].Success;
            Set("floors_type", "單層或多層", multi ? "M" : "S", multi ? "多層" : "單層");
            Set("surfloors", "總樓層", floorTotal.ToString(CultureInfo.InvariantCulture), note: "使用本機已儲存資料");
            if (multi)
            {
                // On this failure floors_type and surfloors have already been written, but the
                // range fields are not.
                if (!int.TryParse(floorMatch.Groups["to"].Value, out var floorTo) ||
                    floorTo < floorFrom || floorTo > floorTotal)
                    issues.Add("多層出售的樓層範圍與總樓層不一致。");
                else
                {
                    Set("floors_multi", "出售起始樓層", floorFrom.ToString(CultureInfo.InvariantCulture), note: "使用本機已儲存資料");
                    Set("floors_max", "出售結束樓層", floorTo.ToString(CultureInfo.InvariantCulture), note: "使用本機已儲存資料");
                    // The field for the inactive mode is blanked so the form does not carry both
                    // single and range values.
                    values["floors"] = "";
                }
            }
            else
            {
                Set("floors", "出售樓層", floorMatch.Groups["from"].Value, note: "使用本機已儲存資料");
                values["floors_multi"] = ""; values["floors_max"] = "";
            }
            values["floors.enabled"] = multi ? "0" : "1";
            values["floors_multi.enabled"] = values["floors_max.enabled"] = multi ? "1" : "0";
            // The address floor is compared only for single-floor sales: address "7樓" with floor
            // "3樓/共12樓" adds an issue.
            if (values.Remove("sourceAddressFloor", out var addressFloor) &&
                int.TryParse(addressFloor, out var expectedFloor) && !multi && expectedFloor != floorFrom)
                issues.Add("門牌樓層與出售樓層不同，請先核對。");
        }
        values.Remove("sourceAddressFloor");

        var layout = Clean(facts.Layout);
        var layoutMatch = Regex.Match(layout,
            @"\A(?<bedrooms>[0-9]+)房(?:(?<livingrooms>[0-9]+)廳)?(?<bathrooms>[0-9]+(?:\.5)?)衛(?:(?<chamber>[0-9]+)室)?(?:(?<balcony>[0-9]+)陽台)?(?:(?<kitchen>[0-9]+)廚房)?\z");
        // An empty layout fails the match, so every group below is unsuccessful and each field
        // gets a Fixed row; a non-empty unmatched layout adds one issue and no layout rows.
        // "3房2廳2衛" fills bedrooms, living rooms and bathrooms only.
        if (layout.Length > 0 && !layoutMatch.Success)
            issues.Add("格局格式尚未核對，請保留完整房／廳／衛／室／陽台資訊。");
        else foreach (var (key, label) in new[]
        {
            ("bedrooms", "房數"), ("livingrooms", "廳數"), ("bathrooms", "衛浴數"),
            ("chamber", "室數"), ("balcony", "陽台數"), ("kitchen", "廚房數")
        })
        {
            if (!layoutMatch.Groups[key].Success) Fixed(key, label, "本機未提供，保留原網站資料");
            else if (!TryDecimal(layoutMatch.Groups[key].Value, out var number))
                issues.Add($"{label}格式無法核對。");
            else if (key is "bathrooms" && number == .5m)
                issues.Add("樂屋格局的衛浴選項沒有0.5衛，請核對實際格局。");
            else
            {
                // Counts above 10 are sent as "+" displayed "10以上", e.g. 12 rooms; exactly 10 is
                // sent as "10".
                Set(key, label, number > 10m ? "+" : Number(number),
                    number > 10m ? "10以上" : Number(number));
                if (number > 10m)
                    notes.Add("網站格局選項以10以上顯示，實際數量仍保留在完整特色描述。");
            }
        }

        var completion = Clean(facts.CompletionDateOrAge());
        var completionDate = Regex.Match(completion,
            @"\A(?<year>[0-9]{2,4})/(?<month>[0-9]{1,2})/(?<day>[0-9]{1,2})(?:完工)?\z");
        var existingCompletionYear = Clean(facts.AdditionalFacts.GetValueOrDefault("建築完成日期", ""));
        // Keeps the portal's age when no completion-date fact exists, the portal is in years mode
        // with a known age, and the local text is that age plus 年, e.g. findate "25" and "25年".
        if (completion.Length == 0) Fixed("ageMode", "屋齡／完工日期", "本機未提供，保留原網站資料");
        else if (existingCompletionYear.Length == 0 && Value("ageMode") == "years" &&
                 Value("findateUnknow") == "0" && Regex.IsMatch(Value("findate"), @"\A[0-9]{1,3}\z") &&
                 completion == Value("findate") + "年")
            Fixed("findate", "屋齡（年）", "本機屋齡與原網站一致，保留原有屋齡");
        else if (completionDate.Success)
        {
            var year = int.Parse(completionDate.Groups["year"].Value, CultureInfo.InvariantCulture);
            // Years under four digits are Republic of China years: 88/08/05 becomes 1999-08-05,
            // and is written back as year "88", month "8", day "5" without leading zeros.
            if (completionDate.Groups["year"].Length < 4) year += 1911;
            try
            {
                // A year before 1912 shares the catch below with DateOnly, whose constructor
                // throws ArgumentOutOfRangeException for days such as 2/30.
                if (year < 1912) throw new ArgumentOutOfRangeException(nameof(facts));
                var date = new DateOnly(year,
                    int.Parse(completionDate.Groups["month"].Value, CultureInfo.InvariantCulture),
                    int.Parse(completionDate.Groups["day"].Value, CultureInfo.InvariantCulture));
                Set("ageMode", "屋齡填寫方式", "completionDate", "建築完工日期");
                Set("buildDateY", "完工年（民國）", (date.Year - 1911).ToString(CultureInfo.InvariantCulture), note: "使用本機已儲存資料");
                Set("buildDateM", "完工月", date.Month.ToString(CultureInfo.InvariantCulture), note: "使用本機已儲存資料");
                Set("buildDateD", "完工日", date.Day.ToString(CultureInfo.InvariantCulture), note: "使用本機已儲存資料");
                // Age-mode fields are removed so they are not submitted alongside completion-date
                // mode.
                foreach (var stale in new[] { "findate", "findateUnknow", "findate_months" }) values.Remove(stale);
            }
            catch (ArgumentOutOfRangeException) { issues.Add("建築完工日期不存在或超出可核對範圍。"); }
        }
        else issues.Add("請提供可核對的建築完工日期，例如88/08/05；不會從約略屋齡推算日期。");

        var manage = facts.AdditionalFacts.GetValueOrDefault("管理方式", "").Trim();
        // Exact text match only; the codes are sent as listed.
        var manageOptions = new Dictionary<string, string>
        {
            ["無"] = "1", ["管理員(警衛)"] = "2", ["社區守望亭"] = "3",
            ["保全系統"] = "4", ["保全公司"] = "5", ["物業管理"] = "7", ["其他"] = "6"
        };
        if (manage.Length == 0) Fixed("manage", "管理方式", "本機未提供，保留原網站資料");
        else if (manageOptions.TryGetValue(manage, out var manageValue))
            Set("manage", "管理方式", manageValue, manage);
        else issues.Add("管理方式不在已核對的樂屋選項中，請確認原網站選項。");
        var fee = Clean(facts.ManagementFee);
        // Accepts "每月1500元" or "每月1,500元"; the comma is stripped later, giving "1500元/月".
        var feeMatch = Regex.Match(fee, @"\A每月(?<n>[0-9]+|[0-9]{1,3}(?:,[0-9]{3})+)元\z");
        // Reads the working manage value, so a kept original "1" and a newly set "無" are treated
        // alike: the description is cleared and the fee must be empty or none.
        if (RawValue("manage") == "1")
        {
            Set("manageDesc", "管理方式說明", "", "清空", "管理方式為無，清除原管理說明");
            if (fee.Length == 0 || fee is "無" or "無管理費" or "0" ||
                feeMatch.Success && feeMatch.Groups["n"].Value == "0")
                Set("securityfee", "管理費", "", "無管理費", "管理方式為無，管理費欄位維持空白");
            else issues.Add("管理方式為無，無法直接填管理費，請先確認管理方式。");
        }
        else if (fee.Length == 0) Fixed("securityfee", "管理費", "本機未提供，保留原網站資料");
        else if (RawValue("manage") == Value("manage") && fee == Clean(Value("securityfee")))
            Fixed("securityfee", "管理費", "本機金額與計費週期和原網站一致，保留原設定");
        else if (feeMatch.Success)
            Set("securityfee", "管理費", feeMatch.Groups["n"].Value.Replace(",", "") + "元/月");
        else if (fee is "無" or "無管理費" or "0")
            Set("securityfee", "管理費", "0元/月");
        else issues.Add("管理費請提供每月金額或無管理費，這次不會猜測週期。");
        // Skipped for "1" because that branch already added a manageDesc row.
        if (RawValue("manage") != "1") Fixed("manageDesc", "管理方式說明", "本機未提供，保留原網站資料");

        var direction = facts.Orientation.Trim();
        if (direction.Length == 0) Fixed("direction", "朝向", "本機未提供，保留原網站資料");
        else if (new[] { "坐西朝東", "坐東朝西", "坐北朝南", "坐南朝北", "坐西南朝東北",
            "坐西北朝東南", "坐東南朝西北", "坐東北朝西南" }.Contains(direction))
            Set("direction", "朝向", direction, direction);
        else issues.Add("朝向不在已核對的樂屋選項中。");

        // The order of checks matters: an explicit "no parking" comes first, then the rights
        // check, then empty text, then a portal already marked "4".
        if (PortalParkingFacts.ExplicitlyNoParking(facts))
        {
            Set("parkings", "車位", "0", "無車位");
            Set("is_size_including_parkings", "建物坪數是否包含車位面積", "0", note: "無車位，取消包含車位面積的勾選");
            Set("is_price_including_parkings", "總價是否包含車位價格", "0", note: "無車位，取消包含車位價格的勾選");
            // Removes the dependent parking fields so stale details are not submitted with "0".
            foreach (var key in new[] { "parkings_kind", "parkings_kind.label", "reg_garagesize",
                "parkings_sellprice", "garage", "is_sharesize_including_parkings" })
                values.Remove(key);
        }
        else if (PortalParkingFacts.NeedsParkingRightsCheck(facts))
        {
            issues.Add("已確認沒有汽車位；機車位及其面積、價格計入方式仍需核對，不會直接清除車位欄位或沿用原網站的汽車位。");
        }
        else if (string.IsNullOrWhiteSpace(facts.Parking))
            Fixed("parkings", "車位", "本機未提供，保留原網站資料");
        else if (Value("parkings") == "4")
        {
            Fixed("parkings", "車位", "本機未提供，保留原網站資料");
            Fixed("parkings_kind", "車位種類", "本機未提供，保留原網站資料");
            notes.Add("保留原網站已有車位的種類、面積與計價選項；完整車位說明放在特色描述，不截斷塞入15字欄位。");
        }
        else issues.Add("本機有車位說明，但原網站沒有已核對的車位種類、面積及計價選項，請先確認。");

        // Commission-expiry fields are never changed; they only get review rows.
        foreach (var (key, label) in new[]
        {
            ("entrustDueDateY", "原委託到期年（民國）"), ("entrustDueDateM", "原委託到期月"),
            ("entrustDueDateD", "原委託到期日"), ("entrustDueDateAutoDown", "原到期自動下架設定")
        }) Fixed(key, label, "本機未提供，保留原網站資料");

        // Strips spaces, hyphens and ASCII or full-width parentheses, then a leading +886 becomes
        // 0, so an international-format mobile number reduces to the ten-digit form starting 09.
        var contact = Regex.Replace(brand.Contact, @"[\s\-－()（）]", "");
        if (contact.StartsWith("+886", StringComparison.Ordinal)) contact = "0" + contact[4..];
        if (!Regex.IsMatch(contact, @"\A09[0-9]{8}\z"))
            issues.Add("樂屋行動電話必須是一支可核對的手機號碼。");
        if (brand.AgentName.Any(char.IsControl))
            issues.Add("聯絡人姓名不能含換行或控制字元。");
        // The portal's residential agent field is limited to 20 characters.
        // Do not silently truncate a real name in the requested publication.
        if (brand.AgentName.Length > 20)
            issues.Add("樂屋聯絡人姓名最多20字，請自行調整；不會自動截斷。");

        // Contact fields are written even when the checks above added issues; Ready still blocks
        // publishing.
        Set("isOwnerContact", "聯絡資料填寫方式", "1", "使用這次已核對的品牌聯絡資料");
        Set("contact_name", "聯絡人姓名", brand.AgentName, note: "使用本機已儲存資料");
        Set("tel2", "行動電話", contact, note: "使用本機已儲存資料");
        Set("email", "聯絡Email", memberEmail, note: "使用這次已核對的樂屋會員Email");
        Set("tel1", "市內電話", "", "清空", "這次品牌未提供市話，清除原號碼，避免混入舊聯絡資料");
        // The area code stays in Values as it was; the row is only informational and marked
        // unchanged.
        rows.Add(new("tel1_pre", "原市話區碼", Display("tel1_pre", Value("tel1_pre")),
            Display("tel1_pre", Value("tel1_pre")), "原市話號碼已清空；區碼不當作聯絡號碼", false));
        // This link is the logged-in Rakuya account's shared portal setting, not
        // an attribute of this property. Keep it exactly and leave the owner's
        // member-profile form untouched.
        values["line_url_fixed"] = Value("line_url_fixed");
        rows.Add(new("line_url_fixed", "會員共用LINE連結", Value("line_url_fixed"), Value("line_url_fixed"),
            "會員共用設定，保留原連結；請核對，本次不修改會員個人資料", false));
        notes.Add("樂屋LINE連結為會員共用設定，本次沿用原連結；請在完整預覽核對，不會由這筆物件修改會員個人資料。");

        // Decorative marks, whitespace and punctuation are removed before the exact phrase match
        // below.
        var feeNotice = Regex.Replace(brand.ServiceFeeNotice, @"[★☆\s。！!，,；;]", "");
        var buyerFee = Regex.IsMatch(feeNotice,
            @"\A(?:(?:購買|承租|購買/承租)(?:住)?(?:本屋|本房屋)會產生仲介服務費|依委託契約收取服務費)\z");
        if (buyerFee) Set("service_fee", "服務費", "1", "買方收取服務費");
        else
        {
            // With no matched phrase, service_fee is removed so nothing is submitted; the row
            // shows the original label when there is one.
            values.Remove("service_fee");
            rows.Add(new("service_fee", "服務費", Display("service_fee", original.Values.GetValueOrDefault("service_fee.label", Value("service_fee"))),
                "待確認", "品牌服務費提示未符合已核對的明確收費文句，不猜測收費方式", true));
            issues.Add("品牌服務費提示尚未明確確認收取方式，請核對是否向買方收取服務費。");
        }

        // The with-expression builds a separate record whose extra facts exclude private fields;
        // facts itself is unchanged.
        var publicDescription = facts with
        {
            AdditionalFacts = facts.AdditionalFacts
                .Where(pair => !SharePackageBuilder.IsPrivateField(pair.Key))
                .ToDictionary(StringComparer.Ordinal)
        };
        var description = publicDescription.Description(brand);
        Set("description", "完整特色與法定揭露", description, note: "使用本機已儲存資料");
        // The full description is still written; the length check only adds an issue.
        if (description.Length > 1500) issues.Add("樂屋完整特色描述最多1500字，請自行調整；不會截斷法定揭露。");

        return Finish();

        // Issues and notes are deduplicated with ordinal comparison, since several sections can
        // add the same text.
        PortalRakuyaFields Finish() => new(values, rows.ToArray(),
            issues.Distinct(StringComparer.Ordinal).ToArray(), notes.Distinct(StringComparer.Ordinal).ToArray());
        string Value(string key) => original.Values.GetValueOrDefault(key, "");
        string RawValue(string key) => values.GetValueOrDefault(key, "");

        // Records the new value and a review row. The old text comes from the original .label key
        // when present, otherwise the raw value through Display. A display text that does not
        // match ProposedDisplay throws InvalidDataException. The changed flag compares raw values,
        // and the .label key is updated only if the original form had one.
        void Set(string key, string label, string value, string? display = null, string note = "使用本機已儲存資料")
        {
            values[key] = value;
            var oldValue = Display(key, original.Values.GetValueOrDefault(key + ".label", Value(key)));
            var proposedText = PortalRakuyaReviewField.ProposedDisplay(key, value);
            if (display is not null && display != proposedText) throw new InvalidDataException(
                "樂屋欄位顯示文字與準備填入值的對照尚未核對。");
            rows.Add(new(key, label, oldValue, proposedText, note, Value(key) != value));
            if (display is not null && original.Values.ContainsKey(key + ".label"))
                values[key + ".label"] = display;
        }

        // Adds a review row whose old and new text are equal and marked unchanged; Values is not
        // touched.
        void Fixed(string key, string label, string note = "本機未提供，保留原網站資料")
        {
            var text = Display(key, original.Values.GetValueOrDefault(key + ".label", Value(key)));
            rows.Add(new(key, label, text, text, note, false));
        }
    }

    /// <summary>
    /// Accepts only plain unsigned digits with an optional fraction: "0.5" and "12" pass, but
    /// "1,280", "-1", ".5" and "1e3" fail and leave value at 0.
    /// </summary>
    internal static bool TryDecimal(string text, out decimal value)
    {
        value = 0m;
        return Regex.IsMatch(text, @"\A[0-9]+(?:\.[0-9]+)?\z") &&
            decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Maps known option codes to readable text; an empty value shows as 未填, and any other value is
    /// shown as it is.
    /// </summary>
    internal static string Display(string key, string value) => key switch
    {
        "floors_type" when value == "S" => "單層",
        "floors_type" when value == "M" => "多層",
        "ageMode" when value == "years" => "屋齡",
        "ageMode" when value == "completionDate" => "建築完工日期",
        "parkings" when value == "0" => "無車位",
        "parkings" when value == "4" => "有車位",
        "isOwnerContact" when value == "0" => "原會員聯絡資料",
        "isOwnerContact" when value == "1" => "自行填寫聯絡資料",
        "entrustDueDateAutoDown" when value == "0" => "否",
        "entrustDueDateAutoDown" when value == "1" => "是",
        "is_calc_single_price" when value == "0" => "手動填寫單價",
        "is_calc_single_price" when value == "1" => "網站自動計算單價",
        "is_size_including_parkings" when value == "0" => "不包含車位面積",
        "is_size_including_parkings" when value == "1" => "包含車位面積",
        "is_price_including_parkings" when value == "0" => "不包含車位價格",
        "is_price_including_parkings" when value == "1" => "包含車位價格",
        _ when value == "" => "未填",
        _ => value
    };
}
