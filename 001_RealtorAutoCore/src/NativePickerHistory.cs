/*
 * Builds a one-time in-memory picture of recently seen share-picker menus, recent and same-day
 * shares per group, enabled joined groups, existing posts and automated listings, then answers
 * ranking and cooldown questions from it. The constructor does all loading up front, so a new
 * instance is needed to see later changes. Rank calls Possible, which calls Available, which calls
 * DailyLimitReached, and all of them measure against the same fixed moment. Static helpers
 * separately store one menu observation and describe why sharing is waiting.
 */
namespace RealtorAuto.Core;
/// <summary>Historical interpretation of observed picker menus.</summary>
public sealed class NativePickerHistory
{
  public NativePickerHistory(LocalStore store, DateTimeOffset now)
  {
    // Fixing at and dayStart here means every later cooldown and same-day check in this instance
    // measures from construction time, not call time.
    pickerQueue=new(store); at=LocalStore.Ms(now);
    var (start,end)=TaiwanClock.DayRange(now); dayStart=LocalStore.Ms(start);
    using var connection=store.Open();
    // Keeps menus seen in the last 30 minutes, plus complete menus with no search box seen since
    // the Taiwan day began; if several rows share an account and listing, the one read last wins.
    using(var cmd=LocalStore.Command(connection,null,"SELECT account_id,listing_id,observed_at,complete,group_ids,search_visible,names_hash FROM NativePickerMenus\nWHERE observed_at>$cut OR (complete=1 AND search_visible=0 AND observed_at>=$start)",("$cut",at-30*60000L),("$start",dayStart)))
      using(var r=cmd.ExecuteReader()) while(r.Read()) { var m=new Menu(r.GetString(0),r.GetString(1),r.GetInt64(2),r.GetBoolean(3),DataJson.Deserialize<string[]>(r.GetString(4))!,r.GetBoolean(5),r.GetString(6)); menus[(m.Account,m.Listing)]=m; }
    // Per group and property, keeps the latest submit time (or creation time if never submitted)
    // and whether it was created today; failed or proven-absent intents count only if submitted.
    using(var cmd=LocalStore.Command(connection,null,"SELECT group_id,property_id,MAX(COALESCE(submitted_at,created_at)),MAX(created_at>=$start AND created_at<$end) FROM ActionIntents\nWHERE kind='Share' AND group_id IS NOT NULL AND (state NOT IN ('Failed','ProvenAbsent') OR submitted_at IS NOT NULL)\n  AND (created_at>=$start OR COALESCE(submitted_at,created_at)>=$recent) GROUP BY group_id,property_id",("$start",dayStart),("$end",LocalStore.Ms(end)),("$recent",at-7*60000L)))
      using(var r=cmd.ExecuteReader()) while(r.Read())
      {
        var group=r.GetString(0); if(!recent.TryGetValue(group,out var seen)) recent[group]=seen=[]; var property=Guid.Parse(r.GetString(1)); seen[property]=r.GetInt64(2);
        // Only today's rows enter the daily set, so every group in today also appears in recent.
        if(r.GetBoolean(3)) { if(!today.TryGetValue(group,out var done)) today[group]=done=[]; done.Add(property); }
      }
    // A listing becomes a recovery candidate when its account saw an unavailable picker in the
    // last two hours for a different listing, and a native share for it, clicked within a week and
    // after any empty picker for it, reached at least 20 distinct groups at one click time.
    using(var cmd=LocalStore.Command(connection,null,"SELECT i.account_id,s.listing_id FROM UnavailableSharePickers w\nJOIN ActionIntents i ON i.account_id=w.account_id AND i.kind='Share'\nJOIN FacebookShareKinds k ON k.intent_id=i.id AND k.kind='Native'\nJOIN ShareReceiptSources s ON s.intent_id=i.id JOIN FacebookSendClicks f ON f.intent_id=i.id\nLEFT JOIN EmptySharePickers e ON e.account_id=w.account_id AND e.listing_id=s.listing_id\nWHERE w.seen_at >= $recent AND f.clicked_at >= $since AND f.clicked_at > COALESCE(e.seen_at,0)\n    AND s.listing_id != w.listing_id\nGROUP BY i.account_id,s.listing_id,f.clicked_at HAVING COUNT(DISTINCT i.group_id)>=$full",("$recent",at-2*3600000L),("$since",at-7L*24*3600000L),("$full",20)))
      using(var r=cmd.ExecuteReader()) while(r.Read()) recoveryCandidates.Add((r.GetString(0),r.GetString(1)));
    // With no menus, Rank finds neither a menu nor a fresh pair and returns 2, and Possible is
    // never called, so the remaining lookups are skipped.
    if(menus.Count==0) return;
    // Union of group ids across all of an account's loaded menus, passed to the picker queue when
    // options are computed.
    foreach(var account in menus.Values.GroupBy(m=>m.Account)) observedGroups[account.Key]=account.SelectMany(m=>m.Groups).Distinct().ToArray();
    // Keyed by account and property; if a property has several verified listings, the last row
    // read wins.
    using(var cmd=LocalStore.Command(connection,null,"SELECT l.account_id,f.property_id,l.id,f.snapshot_id,COALESCE(l.verified_at,0)\nFROM PropertyAutomation f JOIN MarketplaceListings l ON l.property_id=f.property_id AND l.state='Verified'\nWHERE f.enabled=1"))
      using(var r=cmd.ExecuteReader()) while(r.Read()) automatic[(r.GetString(0),Guid.Parse(r.GetString(1)))]=(r.GetString(2),Guid.Parse(r.GetString(3)),r.GetInt64(4));
    using(var cmd=LocalStore.Command(connection,null,"SELECT e.account_id,e.group_id FROM EnabledAccountGroups e JOIN GroupMemberships m ON m.account_id=e.account_id AND m.group_id=e.group_id\nWHERE m.state='Joined' AND m.needs_reconciliation=0"))
      using(var r=cmd.ExecuteReader()) while(r.Read()) { if(!enabled.ContainsKey(r.GetString(0))) enabled[r.GetString(0)]=[]; enabled[r.GetString(0)].Add(r.GetString(1)); }
    using(var cmd=LocalStore.Command(connection,null,"SELECT property_id,group_id FROM GroupPosts WHERE state!='Deleted'\nUNION SELECT property_id,group_id FROM ActionIntents WHERE kind='Share' AND group_id IS NOT NULL AND state IN ('InFlight','Submitted','Unknown','Pending','Sent','Verified')"))
      using(var r=cmd.ExecuteReader()) while(r.Read()) { var p=Guid.Parse(r.GetString(0)); if(!posted.ContainsKey(p)) posted[p]=[]; posted[p].Add(r.GetString(1)); }
  }
  public int UsesToday(string group)=>today.TryGetValue(group,out var ids)?ids.Count:0;
  /// <summary>
  /// Caps a group at 10 distinct properties per day: with 10 already shared, a new property is
  /// refused but any of those 10 still passes.
  /// </summary>
  public bool DailyLimitReached(string group,Guid property)=>today.TryGetValue(group,out var done)&&done.Count>=10&&!done.Contains(property);
  public bool Available(string group,Guid property,int jitter)
  {
    // No recent history means free; the daily check can sit behind this return because today never
    // holds a group absent from recent.
    if(!recent.TryGetValue(group,out var used)) return true; if(DailyLimitReached(group,property)) return false;
    // Only a different property blocks: with jitter 30 the window is 330 s, so a share 300 s ago
    // still blocks and one 340 s ago does not.
    return !used.Any(e=>e.Key!=property&&e.Value+(300L+jitter)*1000L>at);
  }
  public int Rank(string account,string listing,Guid property)
  {
    if(menus.TryGetValue((account,listing),out var menu))
    {
      // At least 20 sharable groups gives 0 and any smaller positive count gives 1.
      var possible=Possible(menu,property); if(possible>=20) return 0; if(possible>0) return 1;
      // With no sharable group, -1 applies to a complete menu without search that is under 15
      // minutes old, or was seen today and listed groups.
      if(menu.Complete&&!menu.Searchable&&(at-menu.At<15*60000||(menu.At>=dayStart&&menu.Groups.Length>0))) return -1;
    }
    var fresh=menus.Values.Where(m=>m.Account==account).OrderByDescending(m=>m.At).Take(2).ToArray();
    // Fallback for -1: the account's two newest menus, the newest under 90 s old, both complete,
    // searchless, non-empty and offering nothing here, sharing at least 75% of the larger list (20
    // and 16 groups need 15 in common), with no automation verified after the newer one.
    return fresh.Length==2&&at-fresh[0].At<90000&&fresh.All(m=>m.Complete&&!m.Searchable&&m.Groups.Length>0&&Possible(m,property)==0)&&
        fresh[0].Groups.Intersect(fresh[1].Groups).Count()>=.75*Math.Max(fresh[0].Groups.Length,fresh[1].Groups.Length)&&
        (!automatic.TryGetValue((account,property),out var race)||race.At<=fresh[0].At)?-1:2;
  }
  /// <summary>
  /// Without an automation row, counts groups that are enabled, not already posted for this
  /// property and off cooldown with zero jitter; otherwise counts groups in the cached picker-queue
  /// options that are off cooldown with that option's jitter.
  /// </summary>
  private int Possible(Menu menu,Guid property)
  { if(!automatic.TryGetValue((menu.Account,property),out var row)) return menu.Groups.Count(g=>enabled.TryGetValue(menu.Account,out var ids)&&ids.Contains(g)&&posted.GetValueOrDefault(property)?.Contains(g)!=true&&Available(g,property,0)); var eligible=options.TryGetValue((menu.Account,property),out var known)?known:options[(menu.Account,property)]=pickerQueue.ObservedOptions(property,row.Snapshot,menu.Account,row.Listing,LocalStore.At(at),observedGroups[menu.Account]); return menu.Groups.Count(g=>eligible.TryGetValue(g,out var option)&&Available(g,property,option.JitterSeconds)); }
  internal bool PreviouslySentFullBatch(string account,string listing)=>recoveryCandidates.Contains((account,listing));
  public static string? WaitingDescription(LocalStore store,DateTimeOffset now)
  {
    // Picks the newest result from the last 30 minutes on a complete menu that offered groups, for
    // an account with enabled groups that is not held; a stop reason with the fixed prefix is
    // returned as is, otherwise a message built from the offered count.
    using var connection=store.Open(); using var cmd=LocalStore.Command(connection,null,"SELECT r.offered,r.stop_reason FROM LastSharePickerResult r JOIN NativePickerMenus m USING(account_id,listing_id)\nWHERE m.complete=1 AND (r.checked=0 OR r.stop_reason LIKE '選單只提供%') AND r.offered>0 AND r.observed_at>$cut\n  AND EXISTS(SELECT 1 FROM EnabledAccountGroups e WHERE e.account_id=r.account_id)\n  AND NOT EXISTS(SELECT 1 FROM HeldFacebookAccounts h WHERE h.id=r.account_id)\nORDER BY r.observed_at DESC LIMIT 1",("$cut",LocalStore.Ms(now.AddMinutes(-30)))); using var r=cmd.ExecuteReader(); return r.Read()?(r.GetString(1).StartsWith("選單只提供",StringComparison.Ordinal)?r.GetString(1):$"上次選單的 {r.GetInt32(0)} 個社團都無法送出，等候其他可分享的社團"):null;
  }
  public static void Record(LocalStore store,string account,string listing,DateTimeOffset time,bool complete,string namesHash,string[] groupIds,bool searchVisible)
  {
    // Values are positional, so their order must match the table's column order.
    using var connection=store.Open(); LocalStore.Execute(connection,null,"INSERT OR REPLACE INTO NativePickerMenus VALUES($a,$l,$at,$complete,$hash,$groups,$search)",("$a",account),("$l",listing),("$at",LocalStore.Ms(time)),("$complete",complete?1:0),("$hash",namesHash),("$groups",DataJson.Serialize(groupIds)),("$search",searchVisible?1:0));
  }
  private readonly NativePickerQueue pickerQueue; private readonly long at,dayStart; private readonly Dictionary<(string,string),Menu> menus=[]; private readonly Dictionary<string,string[]> observedGroups=[];
  private readonly Dictionary<(string,Guid),(string Listing,Guid Snapshot,long At)> automatic=[]; private readonly Dictionary<(string,Guid),Dictionary<string,NativePickerQueue.Option>> options=[];
  private readonly Dictionary<string,HashSet<string>> enabled=[]; private readonly Dictionary<Guid,HashSet<string>> posted=[];
  private readonly Dictionary<string,Dictionary<Guid,long>> recent=[]; private readonly Dictionary<string,HashSet<Guid>> today=[]; private readonly HashSet<(string,string)> recoveryCandidates=[];
  /// <summary>
  /// One menu observation; Groups are the group ids it offered, and Searchable is whether a search
  /// box was shown.
  /// </summary>
  private sealed record Menu(string Account,string Listing,long At,bool Complete,string[] Groups,bool Searchable,string Signature);
}
