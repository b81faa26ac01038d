/*
 * Stores and checks a one-to-one link between a local alias and a numeric broker id in a SQLite
 * table. It also fills fixed listing defaults into a property's facts. Aliases are normalized
 * before every lookup or bind, so "Main " and "main" reach the same row. Parsers for orientation
 * and the service-fee disclosure return null whenever the input is not an exact known form.
 */
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace RealtorAuto.Core;

public sealed record Portal591Account(string Alias,string BrokerId,DateTimeOffset ConnectedAt);
public sealed class Portal591Accounts
{
    readonly LocalStore store;
    /// <summary>
    /// The table is created on construction. Its alias primary key and unique broker_id keep each
    /// side bound at most once.
    /// </summary>
    public Portal591Accounts(LocalStore store){this.store=store;using var c=store.Open();LocalStore.Execute(c,null,"CREATE TABLE IF NOT EXISTS Portal591Accounts(alias TEXT PRIMARY KEY,broker_id TEXT NOT NULL UNIQUE,data_json TEXT NOT NULL)");}
    /// <summary>
    /// The value is trimmed and lowercased first, then any remaining whitespace or control
    /// character inside it is rejected; for example, " Main " becomes "main", while "my acct"
    /// throws.
    /// </summary>
    public static string Alias(string alias){alias=alias.Trim().ToLowerInvariant();PublicProperty.Require(alias,"591 帳號代稱",100);if(alias.Any(char.IsWhiteSpace)||alias.Any(char.IsControl))throw new ArgumentException("591 帳號代稱請勿包含空白或控制字元。");return alias;}
    public Portal591Account? Find(string alias){alias=Alias(alias);using var c=store.Open();using var cmd=LocalStore.Command(c,null,"SELECT data_json FROM Portal591Accounts WHERE alias=$a",("$a",alias));return cmd.ExecuteScalar() is string json?DataJson.Deserialize<Portal591Account>(json):null;}
    public Portal591Account[] All(){using var c=store.Open();using var cmd=LocalStore.Command(c,null,"SELECT data_json FROM Portal591Accounts ORDER BY alias");using var r=cmd.ExecuteReader();var a=new List<Portal591Account>();while(r.Read())a.Add(DataJson.Deserialize<Portal591Account>(r.GetString(0)));return a.ToArray();}
    /// <summary>
    /// The broker id must be 1 to 20 digits without a leading zero: "123" passes, "0123" and "12a"
    /// throw.
    /// </summary>
    public Portal591Account Bind(string alias,string brokerId,DateTimeOffset now)
    {alias=Alias(alias);if(!Regex.IsMatch(brokerId,"\\A[1-9][0-9]{0,19}\\z",RegexOptions.CultureInvariant))throw new ArgumentException("591 營業員身分編號不正確。");
        // Inside the transaction, any row matching the alias or the broker id must be exactly this
        // pair. Otherwise it throws before writing, leaving the existing link untouched.
        using var c=store.Open();using var tx=c.BeginTransaction();using var find=LocalStore.Command(c,tx,"SELECT data_json FROM Portal591Accounts WHERE alias=$a OR broker_id=$b",("$a",alias),("$b",brokerId));using(var r=find.ExecuteReader())while(r.Read()){var existing=DataJson.Deserialize<Portal591Account>(r.GetString(0));if(existing.Alias!=alias||existing.BrokerId!=brokerId)throw new InvalidOperationException("這個代稱或 591 身分已連接到另一筆帳號，請使用原代稱；原連接已保留。");}
        // Since the check above passed, a conflict can only be the same pair, and the update just
        // refreshes ConnectedAt to `now`.
        var account=new Portal591Account(alias,brokerId,now);LocalStore.Execute(c,tx,"INSERT INTO Portal591Accounts VALUES($a,$b,$j) ON CONFLICT(alias) DO UPDATE SET data_json=$j",("$a",alias),("$b",brokerId),("$j",DataJson.Serialize(account)));tx.Commit();return account;
    }
}
public static class Portal591Defaults
{
    public const string Lease="否",Decoration="簡易裝潢",DownPaymentPercent="20";
    public const string Summary="591 固定填不帶租約、自備款 20%。表單有裝潢欄位時填簡易裝潢。";
    /// <summary>
    /// Returns the trimmed value only when it exactly matches, case-sensitively, one of the options
    /// of the facts.orientation field; otherwise returns null.
    /// </summary>
    public static string? KnownOrientation(string? value)=>!string.IsNullOrWhiteSpace(value)&&FieldSchema.Fields.First(f=>f.Key=="facts.orientation").Options?.Contains(value.Trim(),StringComparer.Ordinal)==true?value.Trim():null;
    /// <summary>
    /// Returns null when the marker appears more than once. With no marker, both indexes are -1, so
    /// the whole text is parsed.
    /// </summary>
    public static bool? BuyerPaysServiceFee(string disclosure)
    {int first=disclosure.IndexOf("【服務費提示】",StringComparison.Ordinal);if(first!=disclosure.LastIndexOf("【服務費提示】",StringComparison.Ordinal))return null;
        // Whitespace, star symbols, full stops and exclamation marks are removed, and the
        // full-width slash becomes "/", so the text must then equal a known phrase exactly.
        string value=first<0?disclosure:disclosure[(first+"【服務費提示】".Length)..];value=Regex.Replace(value,@"[\s★☆。！!]","").Replace('／','/');
        // Extra words around a recognized phrase make the result null.
        return value switch{"收取服務費" or "向買方收取服務費" or "依委託契約收取服務費"=>true,"不收服務費" or "不收取服務費" or "免收買方服務費" or "不向買方收取服務費"=>false,_ when Regex.IsMatch(value,@"\A購買(?:/承租)?(?:住)?(?:本屋|本房屋)會產生仲介服務費\z")=>true,_ when Regex.IsMatch(value,@"\A購買(?:/承租)?(?:住)?(?:本屋|本房屋)不會產生仲介服務費\z")=>false,_=>null};
    }
    /// <summary>
    /// AdditionalFacts is copied, not modified. Decoration is dropped only for a new listing whose
    /// 房屋現況 is 廠房 or empty; otherwise it is set.
    /// </summary>
    public static PublicProperty Apply(PublicProperty facts,bool createNew=false){var values=new Dictionary<string,string>(facts.AdditionalFacts){["帶租約"]=Lease,["自備款比例"]=DownPaymentPercent+"%"};var category=values.GetValueOrDefault("房屋現況")?.Trim();if(createNew&&(category=="廠房"||string.IsNullOrEmpty(category)))values.Remove("裝潢程度");else values["裝潢程度"]=Decoration;return facts with{AdditionalFacts=values};}
}
