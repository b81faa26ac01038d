/*
 * Reduces a listing to what rotation posts may show publicly. Address text is compacted, then
 * split into a city-plus-district location and a bare road name. ForRotation rebuilds the listing
 * from those parts and drops every line that still carries lane, number, floor or unit detail.
 * HasDetail is the shared test behind that filtering and behind the caption checks.
 */
using System.Text.RegularExpressions;
namespace RealtorAuto.Core;

public static partial class SocialStreetAddress
{
    public const string UpdateNotice = "IG／Threads 輪播的地址只公開到路名。請更新貼文怪獸，再從新版安排輪播。";
    /// <summary>
    /// Matches a leading city or county name and accepts both 臺 and 台 spellings.
    /// </summary>
    [GeneratedRegex("^(?:[臺台]北市|新北市|基隆市|桃園市|新竹[市縣]|苗栗縣|[臺台]中市|彰化縣|南投縣|雲林縣|嘉義[市縣]|[臺台]南市|高雄市|屏東縣|宜蘭縣|花蓮縣|[臺台]東縣|澎湖縣|金門縣|連江縣)")]
    private static partial Regex City();
    /// <summary>
    /// The lazy quantifier stops at the first 大道, 路 or 街, so only the road name is captured.
    /// </summary>
    [GeneratedRegex("^[\\u3400-\\u9fffA-Za-z0-9]+?(?:大道|路|街)")]
    private static partial Regex Road();
    /// <summary>
    /// Detects house-level detail in Chinese or English, such as numbered 段, 巷, 號 or 樓 markers,
    /// "no. 5", "3F" or "#12".
    /// </summary>
    [GeneratedRegex(@"(?:[0-9零〇一二三四五六七八九十百千兩甲乙丙丁之地下頂]+(?:段|巷|弄|衖|號|号|楼|樓|層|室|戶|鄰)|(?:巷|弄|衖|號|樓之|室之)[0-9零〇一二三四五六七八九十百]|(?:路|街|大道)[0-9]+|(?:路|街|大道)[\u3400-\u9fff]{1,8}(?:巷|弄|衖)|(?:no\.|lane|alley|ln\.|aly\.|unit|apt\.?|sec\.?|section|floor)[.\s#-]*[0-9]+|[0-9]+(?:f(?![a-z])|stfloor|ndfloor|rdfloor|thfloor)|#[0-9]+)",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant)]
    private static partial Regex Detail();
    /// <summary>
    /// NFKC folds full-width digits and letters to ASCII and every whitespace character is dropped,
    /// so "３ 樓" becomes "3樓".
    /// </summary>
    private static string Compact(string value)=>new(value.Normalize(System.Text.NormalizationForm.FormKC).Where(c=>!char.IsWhiteSpace(c)).ToArray());
    private static (string Location,string RemainingAddress) Parts(string value)
    {
        var compact=Compact(value);
        var city=City().Match(compact).Value;
        compact=compact[city.Length..];
        // Districts are matched on the 台 form, but the slice is taken from the original text; a
        // single-character replace keeps the lengths equal.
        var normalized=compact.Replace('臺','台');
        var districtLength=TaiwanAdministrativeAreas.DistrictNames.FirstOrDefault(name=>normalized.StartsWith(name,StringComparison.Ordinal))?.Length??0;
        var district=compact[..districtLength];
        // For example, "台北市大安區忠孝東路四段100號" yields ("台北市大安區", "忠孝東路"), provided 大安區 is in the
        // district list.
        var road=Road().Match(compact[district.Length..]).Value;
        // Discards a road match that swallowed lane, number, village or district markers, so no
        // detail can leak through the road part.
        if(road.IndexOfAny(new[]{'巷','弄','衖','號','樓','室','戶','鄰','段','棟','村','里','區'})>=0)road="";
        return (city+district,road);
    }
    public static bool HasDetail(string text)
    {
        var compact=Compact(text);
        return compact.IndexOfAny(new[]{'巷','弄','衖'})>=0||Detail().IsMatch(compact)||Regex.IsMatch(compact,"(?:[A-Z0-9甲乙丙丁一二三四五六七八九十]+(?:棟|座|室)|(?:棟|室)[A-Z0-9]+|no\\.?[0-9]+)",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
    }
    /// <summary>
    /// The caption must end with the exact disclosure, and the title and caption body are
    /// URL-decoded before they are checked.
    /// </summary>
    public static bool AllowedCaption(string title,string caption,string disclosure)=>
        caption.EndsWith(disclosure,StringComparison.Ordinal)&&!HasDetail(Uri.UnescapeDataString(title))&&!HasDetail(Uri.UnescapeDataString(caption[..^disclosure.Length]));
    public static bool CanReuseCaption(string title,string caption,string disclosure,PublicProperty source)
    {
        if(!AllowedCaption(title,caption,disclosure))return false;
        var address=Compact(Uri.UnescapeDataString(source.Address));
        // An empty source address means there is nothing to leak.
        if(address.Length==0)return true;
        var rotation=ForRotation(source);
        // When the full address already reduces to no more than the rotation address or region,
        // repeating it is harmless.
        if(Compact(rotation.Address).Contains(address,StringComparison.Ordinal)||Compact(rotation.Region).Contains(address,StringComparison.Ordinal))return true;
        return !Compact(Uri.UnescapeDataString(title+"\n"+caption[..^disclosure.Length])).Contains(address,StringComparison.Ordinal);
    }
    public static PublicProperty ForRotation(PublicProperty source)
    {
        var regional=Parts(source.Region); var concrete=Parts(source.Address);
        var city=regional.Location.Length>0?regional.Location:concrete.Location;
        var road=concrete.RemainingAddress.Length>0?concrete.RemainingAddress:regional.RemainingAddress;
        // The address's own city wins when the region names a different city.
        if(concrete.Location.Length>0&&City().IsMatch(concrete.Location)&&!city.Replace('臺','台').StartsWith(concrete.Location.Replace('臺','台'),StringComparison.Ordinal))city=concrete.Location;
        // When the address gave only a district and the region gave a bare city, the district is
        // appended.
        if(concrete.Location.Length>0&&!City().IsMatch(concrete.Location)&&city==City().Match(city).Value)city+=concrete.Location;
        var location=city+road;
        string text(string text)
        {
            if(!string.IsNullOrWhiteSpace(source.Address)&&source.Address!=location)text=text.Replace(source.Address,location,StringComparison.Ordinal);
            // Lines containing % are also checked after URL-decoding, which catches encoded
            // addresses.
            return string.Join('\n',text.Split('\n').Where(line=>!HasDetail(line)&&(!line.Contains('%')||!HasDetail(Uri.UnescapeDataString(line))))).Trim();
        }
        var title=text(source.Title);
        // Floor and SourceUrl are always cleared. Extra facts are dropped if their key is private,
        // looks like an address or location field, or has detail, and also if their cleaned value
        // ends up empty.
        return source with
        {
            Title=string.IsNullOrWhiteSpace(title)?(location.Length>0?location:"精選")+"物件":title,
            Region=city.Length>0?city:"地區未公開",
            Address=road.Length>0?location:"",
            Floor="",
            Layout=text(source.Layout),Age=text(source.Age),Parking=text(source.Parking),Orientation=text(source.Orientation),
            ManagementFee=text(source.ManagementFee),Deposit=text(source.Deposit),Utilities=text(source.Utilities),Equipment=text(source.Equipment),
            PetsAndCooking=text(source.PetsAndCooking),Features=text(source.Features),MarketingCopy=text(source.MarketingCopy),SourceUrl=null,
            AdditionalFacts=source.AdditionalFacts.Where(p=>!SharePackageBuilder.IsPrivateField(p.Key)&&!Regex.IsMatch(p.Key,"址|位置|樓|層|門牌|段|巷|弄|室號|戶號|棟別|地號")&&!HasDetail(p.Key)).Select(p=>KeyValuePair.Create(p.Key,text(p.Value))).Where(p=>p.Value.Length>0).ToDictionary()
        };
    }
}
