/*
 * Builds an owner progress report for one property over the half-open period [from, to). It reads
 * the property, its action intents, its MarketplaceListings rows, its group posts, its saved
 * versions and its client logs. These become a list of text lines, and the lines are joined into
 * plain text. The HTML output is that same text, encoded and placed inside a styled pre block.
 */
using Microsoft.Data.Sqlite;

namespace RealtorAuto.Core;
public sealed record OwnerReport(string Text,string Html);
public static class OwnerReports
{
    /// <summary>
    /// The end date in the heading uses to minus one tick, so a `to` at midnight shows the previous
    /// day as the last day covered.
    /// </summary>
    public static OwnerReport Create(LocalStore store,Guid propertyId,DateTimeOffset from,DateTimeOffset to){
        if(to<=from)throw new ArgumentException("報告結束時間必須晚於開始時間。");
        // closedWithdrawals holds intent ids already linked to a SellerListingAbsences row for
        // this property. Those intents no longer count as pending deletes.
        PropertyDraft p=store.GetProperty(propertyId);var ledger=new ActionLedger(store);var intents=ledger.GetIntents().Where(x=>x.PropertyId==propertyId).ToArray();HashSet<Guid> closedWithdrawals;
        using var c=store.Open();using var withdrawals=LocalStore.Command(c,null,"SELECT a.intent_id FROM SellerListingAbsences a JOIN MarketplaceListings l ON a.listing_id=l.id WHERE l.property_id=$p AND a.intent_id IS NOT NULL",("$p",propertyId.ToString()));using(var wr=withdrawals.ExecuteReader())for(closedWithdrawals=[];wr.Read();)closedWithdrawals.Add(Guid.Parse(wr.GetString(0)));var posts=ledger.GetGroupPosts(propertyId).Where(x=>x.PublishedVerifiedAt>=from&&x.PublishedVerifiedAt<to).ToArray();
        var lines=new List<string>{p.Facts.Title,$"工作報告｜{TimeZoneInfo.ConvertTime(from,TaiwanClock.Zone):yyyy/MM/dd}－{TimeZoneInfo.ConvertTime(to.AddTicks(-1),TaiwanClock.Zone):yyyy/MM/dd}","目前價格："+p.Facts.DisplayPrice};
        // Listings come newest-checked first. A listing shows "delete pending" only if two things
        // hold: its state is not already Deleted or SellerAbsent, and an open DeleteListing intent
        // exists for the same account and snapshot that is not in closedWithdrawals.
        using var cmd=LocalStore.Command(c,null,"SELECT account_id,url,state,last_checked_at,snapshot_id FROM MarketplaceListings WHERE property_id=$p ORDER BY last_checked_at DESC",("$p",propertyId.ToString()));using var rows=cmd.ExecuteReader();var any=false;
        while(rows.Read()){any=true;var account=store.GetAccount(rows.GetString(0));var state=Enum.Parse<PostState>(rows.GetString(2));var snapshot=Guid.Parse(rows.GetString(4));bool deleteDecidedAbsent=state is PostState.Deleted or PostState.SellerAbsent;bool deleteAction=!deleteDecidedAbsent&&intents.Any(i=>!closedWithdrawals.Contains(i.Id)&&i.AccountId==account.Id&&i.SnapshotId==snapshot&&i.Kind==ActionKind.DeleteListing&&i.State is IntentState.Unknown or IntentState.Submitted or IntentState.InFlight);
            var when=rows.IsDBNull(3)?"尚無查證時間":$"最近查證 {TimeZoneInfo.ConvertTime(LocalStore.At(rows.GetInt64(3)),TaiwanClock.Zone):MM/dd HH:mm}";lines.Add($"Marketplace（{account.DisplayName}）：{(deleteAction?"是否刪除仍待確認":ListingLabel(state))}（{when}）");lines.Add(rows.GetString(1));}
        // With no listing rows, an open Publish intent in Unknown, Submitted or InFlight
        // state chooses the "publish pending" wording over "no record".
        if(!any)lines.Add(intents.Any(i=>i.Kind==ActionKind.Publish&&i.State is IntentState.Unknown or IntentState.Submitted or IntentState.InFlight)?"Marketplace：是否刊登仍待確認，尚無已確認的刊登網址。":"Marketplace：還沒有能確認的刊登紀錄。");
        if(posts.Length==0)lines.Add("期間社團分享：尚無已查證紀錄。");
        else{lines.Add($"期間已查證社團分享：{posts.Length} 篇。");foreach(var post in posts)lines.Add($"・{store.GetGroup(post.GroupId).Name}｜{PostLabel(post.State)}｜{post.PostUrl}");}
        // This counts every Verified post for the property, regardless of the report period, and
        // shows the latest LastCheckedAt among them.
        var verified=ledger.GetGroupPosts(propertyId).Where(x=>x.State==PostState.Verified).ToArray();if(verified.Length==0)lines.Add("最近確認仍存在的社團貼文：目前沒有紀錄。");else lines.Add($"最近確認仍存在的社團貼文：{verified.Length} 篇（最近確認 {TimeZoneInfo.ConvertTime(verified.Max(x=>x.LastCheckedAt)!.Value,TaiwanClock.Zone):MM/dd HH:mm}；這是貼文篇數，不是瀏覽人數）。");
        // All versions created before `to` are read in number order, so `previous` can be a
        // version from before `from`. Versions before `from` only serve as the baseline for the
        // first reported version's diff. A version with PriceDropWan above 0 shows the drop;
        // without any earlier version, it is marked as the first save.
        using var history=LocalStore.Command(c,null,"SELECT data_json FROM PropertyVersions WHERE property_id=$p AND created_at<$t ORDER BY number",("$p",propertyId.ToString()),("$t",LocalStore.Ms(to)));PropertyVersion? previous=null;using var old=history.ExecuteReader();
        while(old.Read()){var version=DataJson.Deserialize<PropertyVersion>(old.GetString(0));if(version.CreatedAt>=from){lines.Add($"調整紀錄：{TimeZoneInfo.ConvertTime(version.CreatedAt,TaiwanClock.Zone):MM/dd HH:mm} 第 {version.Number} 版，{version.Facts.DisplayPrice}"+(version.PriceDropWan is >0?$"，降價 {version.PriceDropWan} 萬 / {version.PriceDropPercent}%":previous is null?"（第一次儲存確認內容）":""));
            // Photos are compared by their Sha256 sequence, so reordering the same photos also
            // counts as a change.
            if(previous is not null){lines.AddRange(PropertyChanges.Between(previous.Facts,version.Facts).Select(change=>"・"+change));if(!previous.OriginalPhotos.Select(p=>p.Sha256).SequenceEqual(version.OriginalPhotos.Select(p=>p.Sha256)))lines.Add($"・物件照片內容或順序已更新（{version.OriginalPhotos.Length} 張）。");}}
            // This runs for every row, including rows before `from`.
            previous=version;}
        var logs=store.GetClientLogs(propertyId,from,to);
        if(logs.Count==0)lines.Add("帶看／詢問：期間尚無已記錄回饋。");
        else foreach(var log in logs)lines.Add($"{TimeZoneInfo.ConvertTime(log.At,TaiwanClock.Zone):MM/dd HH:mm}｜{log.Source}\n回饋：{log.PublicFeedback}");
        // HtmlEncode keeps report text, such as URLs and feedback, from being read as markup.
        var text=string.Join('\n',lines);var html="<!doctype html><html lang='zh-Hant'><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'><title>屋主工作報告</title><style>body{font:17px/1.8 system-ui;background:#f3f7fb;color:#20354b;padding:24px}main{max-width:760px;margin:auto;padding:32px;background:white;border-radius:20px}pre{white-space:pre-wrap;font:inherit;overflow-wrap:anywhere}@media print{body{background:white;padding:0}}</style><main><pre>"+System.Net.WebUtility.HtmlEncode(text)+"</pre></main></html>";
        return new OwnerReport(text,html);
    }
    /// <summary>
    /// Any state not matched falls back to the "still needs confirmation" label.
    /// </summary>
    static string ListingLabel(PostState state)=>state switch{PostState.Verified=>"已確認刊登",PostState.Pending=>"審核中",PostState.Deleted=>"已確認刪除",PostState.SellerAbsent=>"賣家後台查無原刊登，刪除結果未確認",_=>"結果還需確認"};
    static string PostLabel(PostState state)=>state switch{PostState.Verified=>"最近確認貼文仍存在",PostState.Deleted=>"已確認移除",PostState.Pending=>"審核中",_=>"結果還需確認"};
}
