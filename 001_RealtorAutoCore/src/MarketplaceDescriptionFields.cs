/*
 * Pulls labelled facts out of one listing's text. The constructor normalizes the text with NFKC
 * and finds every known label. It stores the text up to the next label, line end or unlabelled
 * heading as that label's value, under the group's first name. The queries only read those rows,
 * and Age, CompletionDate and Orientation also scan the whole normalized text for narrative
 * statements. Queries return null or an empty string when readings disagree, and Area, Age,
 * CompletionDate and Orientation also do so when a labelled reading does not parse.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace RealtorAuto.Core;

/// <summary>
/// Parses labelled facts from marketplace listing text.  Areas are converted
/// to pyeong only for a declared unit, and conflicting or ambiguous values
/// give null or an empty string rather than a guess.
/// </summary>
sealed class MarketplaceDescriptionFields
{
    const string Units = @"平方公尺|平方米|平方英尺|平方呎|sq\.?\s*ft\.?|ft2|m2|坪";
    const string Number = @"(?:\d{1,3}(?:,\d{3})+|\d+)(?:\.\d+)?";
    const string Direction = @"(?:東北|東南|西北|西南|東|西|南|北)";
    /// <summary>
    /// Either 年/月/日 (or 號) or a numeric form whose two separators must be the same character, so
    /// "88.5.3" matches but "88-5/3" does not.
    /// </summary>
    const string Date = @"(?<era>民國|西元)?\s*(?<y>[0-9]{1,4})\s*(?:年\s*(?<m>[0-9]{1,2})\s*月\s*(?<d>[0-9]{1,2})\s*[日號]|(?<sep>[-./])\s*(?<m>[0-9]{1,2})\s*\k<sep>\s*(?<d>[0-9]{1,2}))";
    // Ways a listing names the property itself ("本戶朝東南").
    const string PropertySubject = "(?:本戶|本案|本屋|本宅|本物件|這間房屋|該屋|整棟|房屋|房子)";
    /// <summary>
    /// A full 坐X朝Y bearing or a single facing; two-character directions are tried first so 東南 is
    /// not read as 東.
    /// </summary>
    const string Bearing = @"(?:[坐座]\s*(?:東北|東南|西北|西南|東|西|南|北)\s*(?:朝|向)\s*(?:東北|東南|西北|西南|東|西|南|北)|(?:朝|面向|面朝|向)?\s*(?:東北|東南|西北|西南|東|西|南|北)(?:向)?)";

    static readonly string[] Groups = [
        "建坪|總建坪|權狀坪數|權狀面積|權狀總坪數|權狀總面積|建物|建物坪數|建物面積|建物總坪|建物總坪數|建物總面積|建物登記|建物登記坪數|建物登記面積|建物登記總面積|建物權狀面積|建物權狀坪數",
        "地坪|總地坪|土地|土地面積|土地坪數|土地持分面積|土地登記|土地登記坪數|土地登記面積",
        "主建物坪數|主建物面積|主建物",
        "附屬建物坪數|附屬建物面積|附屬建物",
        "共有部分坪數|共有部分面積|共有部分|共有部份|公設坪數|公設面積",
        "車位坪數|車位面積|停車位面積",
        "使用面積|實際使用坪數|使用坪數|Floor area|Square footage",
        "室內面積|室內坪數",
        "物件面積|房屋面積|房源面積|面積|Area",
        "朝向|坐向|座向|房屋朝向|房屋坐向|房屋座向|建物朝向|建物坐向|建物座向|房屋方位",
        "屋齡|房屋屋齡|房屋年齡|建物屋齡",
        "建築完成日期|建築完成日|建物完成日期|建物完成日|建物建築完成日|建築完工時間|建築完工日期|建築完工日|建物完工日期|建物完工日|完工日期|完工日|完工|竣工日期|竣工日|竣工|落成日期|落成日|建築完成年月日|建造完成日期|建築完成",
        "屋齡/建築完成日期|屋齡/建築完成日|屋齡/完工日期",
        "房屋型態|建物型態|建物類型|建物類別|住宅類型|房屋類型|物件類型|房源類型|Property type|Housing type|Home type",
        "地址|物件地址|房屋地址|Address",
        "地點|物件所在地|縣市|區域|位置|Location",
        "格局|房型格局|房屋格局|房型",
        "房數|房間數|臥室數|臥室|Bedrooms|Bedroom",
        "廳數|客廳數",
        "衛數|衛浴數|衛浴|Bathrooms|Bathroom",
        "樓層|所在樓層|物件樓層|Floor",
        "總樓層|總樓高|樓層總數",
        "陽台|陽台數",
        "車位|停車位|車位資料|Parking",
        "管理費|管理費用",
        "押金|Deposit",
        "配備|基本配備|設備|家電",
        "水電計價|水電費|水電",
        "寵物/開伙|寵物與開伙",
        "冷暖氣|空調|Heating|Cooling|Air conditioning",
        "洗衣設備|洗衣設施|Laundry",
        "家具配置|家具|Furnishing",
        "可入住日|入住日期|Available from",
        "社區名稱|社區名|社區",
        "建案名稱",
        "建物結構|建築結構|主要建材",
        "房屋法定用途|主要用途|登記用途|謄本用途|法定用途",
        "產權登記|產權登記狀態",
        "用途",
        "屋況",
        "房屋現況|使用現況",
        "裝潢程度|裝修程度|裝潢",
        "最短租期|最短承租期",
        "公設比|公設比例",
        "臨路寬度|臨路寬|路寬",
        "面寬|建物面寬",
        "電梯",
        "管理方式",
        "垃圾處理",
        "學區",
        "交通",
        "總價|開價|售價|租金|月租|月租金|平均單價|特色|房屋重點亮點|看屋提醒|行銷文案|聯絡人|聯絡電話|聯絡方式|經紀業名稱|服務費提示|仲介服務費|營業員/經紀人證號|物件名稱"];
    /// <summary>
    /// Maps every synonym to its group's first name, ignoring case; ToDictionary throws if a name
    /// appears in two groups, so each name may be listed only once.
    /// </summary>
    static readonly Dictionary<string, string> Keys = Groups
        .SelectMany(x => x.Split('|').Select(name => KeyValuePair.Create(name, x.Split('|')[0])))
        .ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A label must follow a non-letter, non-digit (optionally after a property subject, which then
    /// stays out of the previous value) or come straight after 坪, as in 建坪30坪地坪20坪; longest names
    /// are tried first so 建物登記面積 is not cut to 建物.
    /// </summary>
    static readonly Regex Labels = new(
        @"(?:(?<![\p{L}\p{N}])(?:" + PropertySubject + @")?|(?<=坪))(?<label>" +
        string.Join('|', Keys.Keys.OrderByDescending(name => name.Length).Select(Regex.Escape)) +
        @")(?=\z|[\s:【】\[\]()\d]|約|大約|民國|西元|為|於|坐|座|朝)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Anchored at both ends: the whole first clause must be one number with optional filler words,
    /// unit, 左右 and a note such as "(含車位)".
    /// </summary>
    static readonly Regex Amount = new(
        @"^(?:(?:大約|約|為|是|共|合計|總計)\s*)*(?<n>" + Number + @")\s*(?<unit>" + Units + @")?\s*(?:左右)?\s*(?:\(\s*(?:含|不含)車位(?:面積)?\s*\))?$",
        RegexOptions.IgnoreCase);
    static readonly Regex LabelUnit = new(
        @"^\(\s*(?<unit>" + Units + @")\s*\)",
        RegexOptions.IgnoreCase);
    static readonly Regex DateValue = new(
        @"^(?:為|於)?\s*" + Date + @"\s*(?:完工|建成|落成|竣工)?$");
    // Narrative completion dates ("本戶於…完工") count only after a clause
    // boundary, optionally led by a dwelling subject.
    static readonly Regex NarrativeDate = new(
        @"(?:^|[\n,;。!、|])\s*(?:本戶|本屋|本宅|本案|整棟)?(?:於)?\s*(?<date>" + Date + @")\s*(?:完工|落成|竣工)(?=$|[。!\s,;、|])");
    static readonly Regex AgeValue = new(
        @"^(?:約為?|大約|為)?\s*\d{1,3}(?:\.\d+)?\s*年(?:\s*\d{1,2}\s*個?月)?(?:左右)?$|^(?:新成屋|全新未住)$");
    static readonly Regex DirectionValue = new(
        @"^(?:為|是)?\s*(?<v>" + Bearing + @")\s*$");
    static readonly Regex NarrativeDirection = new(
        @"(?:^|[\n,;。!、|])\s*(?:[【\[◆◇▪•]\s*)?(?:" + PropertySubject + @"\s*(?<v>" + Bearing + @")|(?<v>[坐座]\s*" + Direction + @"\s*(?:朝|向)\s*" + Direction + @"))(?=$|[\s。!,;、|】\]])");
    /// <summary>
    /// Needs 朝X at the very start, optional selling points, then at least one building-type word,
    /// e.g. "【售】朝南 邊間 透天厝".
    /// </summary>
    static readonly Regex HeadlineDirection = new(
        "\\A[\\s\\uFEFF]*(?:【[租售]】|\\[[租售]\\])?[ \\t]*(?<v>朝(?:東北|東南|西北|西南|東|西|南|北))[ \\t]*(?:(?:大地坪|大坪數|大面寬|雙車庫|雙車位|邊間|全新|電梯)[ \\t]*)*(?:(?:透天厝?|別墅|雙?店面|店住|樓店|住辦|住宅|公寓|華廈|大樓|套房|車墅)[ \\t]*)+(?:$|[|,;。!、\\r\\n])",
        RegexOptions.NonBacktracking);
    static readonly Regex UnstoredLabel = new(@"[【\[][^【】\[\]\n]{1,32}[】\]]|[,;|]\s*[\p{L}]{1,16}\s*:");
    /// <summary>
    /// Skips thousands separators: "1,234坪" stays whole, while "30坪,近捷運" splits after 30坪.
    /// </summary>
    static readonly Regex ClauseEnd = new(@"(?<!\d),|,(?!\d{3}(?:\D|$))|[。;!]");
    /// <summary>
    /// Canonical key to every stored reading in source order: the label as written, any "(unit)"
    /// after it, and the value.
    /// </summary>
    readonly Dictionary<string, List<(string Label, string Unit, string Value)>> rows = new();
    readonly string source;
    internal static string CanonicalLabel(string label) => Keys.GetValueOrDefault(label, label);

    public MarketplaceDescriptionFields(string text)
    {
        // NFKC turns full-width colons, commas, parentheses, digits and letters into ASCII, so the
        // patterns need only ASCII forms; with \r gone, \n alone ends a line.
        source = text.Normalize(NormalizationForm.FormKC).Replace("\r", "");
        var found = Labels.Matches(source);
        for (var i = 0; i < found.Count; i++)
        {
            var match = found[i];
            var end = i + 1 < found.Count ? found[i + 1].Index : source.Length;
            var label = match.Groups["label"].Value;
            var key = Keys[label];
            var segment = source[(match.Index + match.Length)..end].TrimStart(' ', '\t');
            // A label followed by a bearing ("建物坐北朝南") states an
            // orientation, not a value for that label.
            if (key != "朝向" && segment.Length > 0 && segment[0] is '坐' or '座' or '朝')
            {
                continue;
            }
            // Inside brackets, as in "【屋齡:5年】", the value stops at the matching closing bracket.
            if (match.Index > 0 && source[match.Index - 1] is '[' or '【' &&
                segment.StartsWith(':'))
            {
                var bracketEnd = segment.IndexOf(source[match.Index - 1] == '【' ? '】' : ']');
                if (bracketEnd >= 0)
                {
                    segment = segment[..bracketEnd];
                }
            }
            segment = segment.TrimStart(' ', '\t', '】', ']', ':');
            var labelUnit = LabelUnit.Match(segment);
            if (labelUnit.Success)
            {
                segment = segment[labelUnit.Length..].TrimStart(' ', '\t', '】', ']', ':');
            }
            segment = segment.TrimStart(' ', '\t');
            // The value may start on the line after the label.
            if (segment.StartsWith('\n'))
            {
                segment = segment[1..].TrimStart(' ', '\t');
            }
            var lineEnd = segment.IndexOf('\n');
            if (lineEnd >= 0)
            {
                segment = segment[..lineEnd];
            }
            // A new unlabelled bracket or an inline "name:" closes the
            // current value.
            var nextLabel = UnstoredLabel.Match(segment);
            if (nextLabel.Success)
            {
                segment = segment[..nextLabel.Index];
            }
            var value = segment.Trim().TrimEnd(' ', '\t', '【', '[', ',', ';', '、', '|', '。', '!', '◆', '◇', '▪', '•', '・');
            // When the next label is on the same line, a separating slash is dropped: "5年 / 建坪30"
            // gives "5年".
            if (i + 1 < found.Count && lineEnd < 0)
            {
                value = value.TrimEnd('/', ' ', '\t');
            }
            // Empty, overlong and NUL-bearing values are not stored.
            if (value.Length <= 500 && value.Length > 0 && !value.Contains('\0', StringComparison.Ordinal))
            {
                if (!rows.TryGetValue(key, out var values))
                    rows[key] = values = [];
                values.Add((label, labelUnit.Groups["unit"].Value, value));
            }
        }
    }

    IEnumerable<(string Label, string Unit, string Value)> Rows(string key) =>
        rows.TryGetValue(key, out var values) ? values : [];
    /// <summary>
    /// One distinct non-empty value, ignoring case, or "" for none or several: ["5樓","5樓"] gives
    /// "5樓", ["5樓","6樓"] gives "".
    /// </summary>
    static string Unique(IEnumerable<string> values)
    {
        var unique = values.Where(value => value.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(2).ToArray();
        return unique.Length == 1 ? unique[0] : "";
    }
    public string Text(string key) => Unique(Rows(key).Select(row => row.Value));
    public bool Has(string key) => rows.ContainsKey(key);
    static string FirstClause(string value)
    {
        // An alternative after the first clause ("土地70.8坪或234.4平方公尺")
        // makes the value ambiguous instead of truncating it to one unit.
        var clauses = ClauseEnd.Split(value, 2);
        // A second clause starting with 或, a digit, 坐/座 or a direction voids the value: "30坪,25坪"
        // gives "", while "30坪,近捷運" gives "30坪".
        return clauses.Length == 2 && Regex.IsMatch(clauses[1].TrimStart(), @"^(?:或|[\d坐座]|[東西南北])")
            ? "" : clauses[0].Trim();
    }

    /// <summary>
    /// Null when there are no rows, when any row fails to parse or lacks a unit, or when rows
    /// convert to different numbers.
    /// </summary>
    public decimal? Area(string key)
    {
        decimal? result = null;
        foreach (var row in Rows(key))
        {
            var match = Amount.Match(FirstClause(row.Value));
            if (!match.Success || !decimal.TryParse(match.Groups["n"].Value, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var number)
                || number is <= 0 or > 1000000000M)
            {
                return null;
            }
            // A unit printed with the value wins; otherwise the unit after the
            // label, or a 坪 in the label itself, declares it.
            var unit = match.Groups["unit"].Value;
            if (unit.Length == 0)
            {
                // E.g. "建坪 30" takes 坪 from the label, while "面積 30" has no unit and gives null.
                unit = row.Unit.Length > 0 ? row.Unit : row.Label.Contains('坪') ? "坪" : "";
            }
            // A printed unit that differs from the label's "(unit)" is treated as a conflict
            // rather than resolved.
            if (unit.Length == 0 || (row.Unit.Length > 0 && !unit.Equals(row.Unit, StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }
            // Case-folded so M2 matches; square metres times 0.3025, so 100 m2 gives 30.25, and
            // 100 sq ft gives 2.81031696, rounded to 2.8103.
            var pyeong = unit.ToLowerInvariant() switch
            {
                "坪" => number,
                "平方公尺" or "平方米" or "m2" => decimal.Round(number * 0.3025M, 4),
                _ => decimal.Round(number * 0.09290304M * 0.3025M, 4),
            };
            // Equality is exact after rounding, so 30坪 and 99.17 m2 (29.9989) conflict.
            if (result is not null && result != pyeong) return null;
            result = pyeong;
        }
        return result;
    }

    /// <summary>The labelled building age when every age row agrees, otherwise
    /// an empty string.</summary>
    public string Age()
    {
        var values = Rows("屋齡").Concat(Rows("屋齡/建築完成日期"))
            .Select(row => FirstClause(row.Value))
            .Where(value => !DateValue.IsMatch(value)).ToArray();
        // Compared without spaces, leading 約/大約/為 or trailing 左右, but returned as first written:
        // "約5年" and "5年左右" agree and give "約5年".
        return values.Length == 0 || values.Any(v => !AgeValue.IsMatch(v)) ? ""
            : Unique(values.Select(v => Regex.Replace(v, @"\s|^(?:約為?|大約|為)|左右$", "")))
                .Length > 0 ? values[0] : "";
    }

    public string CompletionDate()
    {
        // Also counts date-shaped age readings and narrative dates such as "本戶於民國88年5月3日完工".
        var values = Rows("建築完成日期").Select(row => FirstClause(row.Value))
            .Concat(Rows("屋齡").Concat(Rows("屋齡/建築完成日期"))
            .Select(row => FirstClause(row.Value)).Where(value => DateValue.IsMatch(value)))
            .Concat(NarrativeDate.Matches(source).Select(match => match.Groups["date"].Value));
        List<string> dates = [];
        foreach (var value in values)
        {
            var match = DateValue.Match(value);
            // A labelled value that is not a full date, such as a bare year, gives "".
            if (!match.Success) return "";
            var year = int.Parse(match.Groups["y"].Value, System.Globalization.CultureInfo.InvariantCulture);
            var month = int.Parse(match.Groups["m"].Value, System.Globalization.CultureInfo.InvariantCulture);
            var day = int.Parse(match.Groups["d"].Value, System.Globalization.CultureInfo.InvariantCulture);
            var era = match.Groups["era"].Value;
            // 民國, or a year of at most three digits without an era, means a Republic of China year
            // plus 1911, so "88年5月3日" becomes 1999/05/03.
            var roc = era == "民國" || (era != "西元" && match.Groups["y"].Length <= 3);
            if (year == 0 || (roc && year > 999) || (!roc && year < 1000)) return "";
            if (roc) year += 1911;
            // The month is checked first because DaysInMonth throws on an invalid one;
            // "2001-02-30" gives "".
            if (month is < 1 or > 12 || day < 1 ||
                day > DateTime.DaysInMonth(year, month))
            {
                return "";
            }
            // One output format lets "88年5月3日" and "1999/5/3" count as the same date.
            dates.Add(new DateOnly(year, month, day)
                .ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture));
        }
        return Unique(dates);
    }

    /// <summary>The labelled or narrative orientation (e.g. 本戶朝西), together
    /// with a bearing in the headline; empty when they disagree.</summary>
    public string Orientation(string description = "")
    {
        List<string> values = [];
        foreach (var row in Rows("朝向"))
        {
            var match = DirectionValue.Match(FirstClause(row.Value));
            // Every labelled 朝向 value must be a bearing on its own, or the answer is "".
            if (!match.Success) return "";
            values.Add(match.Groups["v"].Value);
        }
        values.AddRange(NarrativeDirection.Matches(source).Select(match => match.Groups["v"].Value));
        // The headline comes from the caller's description, normalized like the listing text.
        var headline = HeadlineDirection.Match(description.Normalize(NormalizationForm.FormKC));
        if (headline.Success) values.Add(headline.Groups["v"].Value);
        var raw = values.Select(v => Regex.Replace(v, @"\s", "").Replace('座', '坐')).ToArray();
        // Distinct full bearings, with 座 folded to 坐 and 向 to 朝; two of them, such as 坐北朝南 and
        // 坐東朝西, give "".
        var bearings = raw.Where(v => v.StartsWith('坐'))
            .Select(v => v.Replace('向', '朝')).Distinct().ToArray();
        // All readings must share one final facing once a trailing 向 is dropped: 坐北朝南, 朝南 and 南向
        // all give 南; no readings at all gives "".
        if (Unique(raw.Select(v => Regex.Match(v.TrimEnd('向'), @"(?:東北|東南|西北|西南|東|西|南|北)$").Value))
                .Length == 0 || bearings.Length > 1)
        {
            return "";
        }
        return bearings.Length == 1 ? bearings[0] : raw[0];
    }
}
