/*
 * Resolves a city and district from free-text region and address strings, using a
 * city-to-districts table read from an embedded script resource. Both inputs are normalized first:
 * NFKC, no whitespace, 臺 folded to 台, and the postal prefix stripped. The region is then preferred
 * over the address, and a city is inferred from the district when the district is unique to one
 * city.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
namespace RealtorAuto.Core;

internal static partial class TaiwanAdministrativeAreas
{
    private static Dictionary<string,string[]> Load()
    {
        using var stream=typeof(TaiwanAdministrativeAreas).Assembly.GetManifestResourceStream("RealtorAuto.FieldRegions.js")!;
        using var reader=new StreamReader(stream);var text=reader.ReadToEnd();
        // Takes the object literal from the first { through the first "};" and parses it as JSON.
        var json=text[text.IndexOf('{')..(text.IndexOf("};",StringComparison.Ordinal)+1)];
        return JsonSerializer.Deserialize<Dictionary<string,string[]>>(json)!.ToDictionary(
            entry=>entry.Key.Replace('臺','台'),
            entry=>entry.Value.Select(name=>name.Replace('臺','台')).OrderByDescending(name=>name.Length).ToArray(),
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Strips an optional 台灣 and a postal code of three digits, optionally followed by two or three
    /// more, so "100台北市…" becomes "台北市…".
    /// </summary>
    [GeneratedRegex("^(?:台灣)?(?:\\d{3}(?:-?\\d{2,3})?)?(?:台灣)?")]
    private static partial Regex PostalPrefix();

    private static string Normalize(string value)=>PostalPrefix().Replace(new string(value.Normalize(System.Text.NormalizationForm.FormKC).Where(c=>!char.IsWhiteSpace(c)).ToArray()).Replace('臺','台'),"",1);
    private static string Prefix(string value,IEnumerable<string> names)=>names.FirstOrDefault(name=>value.StartsWith(name,StringComparison.Ordinal))??"";
    /// <summary>
    /// Leading separators after the city are skipped. With no city, the district is searched among
    /// every city's districts.
    /// </summary>
    private static string District(string value,string cityPrefix,string city)=>
        Prefix(value[cityPrefix.Length..].TrimStart('/',',','、','，','-'),city == ""?DistrictNames:Cities[city]);

    internal static (string City,string District) Resolve(string region,string address)
    {
        region=Normalize(region);address=Normalize(address);
        var regionalCity=Prefix(region,Cities.Keys); var addressCity=Prefix(address,Cities.Keys);
        var city=regionalCity.Length>0?regionalCity:addressCity;
        var district=District(region,regionalCity,city);
        // The address is used as a fallback only when it names no city or the same city, which
        // avoids pairing a district with the wrong city.
        if(district.Length==0&&(addressCity.Length==0||addressCity==city))district=District(address,addressCity,city);
        if(city.Length==0&&district.Length>0)
        {
            // Taking two is enough to tell whether the district belongs to exactly one city.
            var candidates=Cities.Where(entry=>entry.Value.Contains(district)).Take(2).ToArray();
            if(candidates.Length==1)city=candidates[0].Key;
        }
        return(city,district);
    }

    /// <summary>
    /// Cities must be declared before DistrictNames, because static fields are initialized in
    /// textual order.
    /// </summary>
    private static readonly Dictionary<string,string[]> Cities=Load();
    internal static readonly string[] DistrictNames=Cities.Values.SelectMany(names=>names).Distinct(StringComparer.Ordinal).OrderByDescending(name=>name.Length).ToArray();
}
