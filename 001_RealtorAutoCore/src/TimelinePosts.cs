/*
 * Keeps the records of posts on an agent's own timeline and moves each one through its states:
 * preview (null state), InFlight, Submitted, then Verified, Failed or Unknown. Publish and removal
 * records are inserted as previews, claimed by Begin, marked by Submitted once sent, and settled
 * by Verified or Failed. The record's JSON holds its full contents, and the table columns copy the
 * fields that queries filter on. Each state change runs in an immediate transaction and updates
 * only if the stored state still matches the expected one, so two callers cannot both advance the
 * same record. NextRotation chooses the daily rotation's listing and account, and PrepareRotation
 * records that choice.
 */
using System.Data.Common;
using System.Web;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace RealtorAuto.Core;
public sealed class TimelinePosts(LocalStore store){private readonly LocalStore localStore=store;
 public TimelineAction[] All(){using var db=localStore.Open(); return Read(db,null);}
 /// <summary>
 /// Rebuilds every record from data_json in order of creation, breaking ties by id, and ignores the
 /// other columns.
 /// </summary>
 private static TimelineAction[] Read(SqliteConnection db,SqliteTransaction? tx){using var command=LocalStore.Command(db,tx,"SELECT data_json FROM TimelineActions ORDER BY created_at,id");using var r=command.ExecuteReader();var list=new List<TimelineAction>();while(r.Read())list.Add(DataJson.Deserialize<TimelineAction>(r.GetString(0)));return list.ToArray();}
 public TimelineAction Get(Guid id)=>All().Single(a=>a.Id==id);
 /// <summary>
 /// Counts records that an account created on the current Taiwan day and that are in progress,
 /// verified, or were ever submitted. Previews and unsent failures are left out.
 /// </summary>
 public static int CountToday(SqliteConnection db,SqliteTransaction? tx,string accountId,DateTimeOffset now){var (s,e)=TaiwanClock.DayRange(now);using var command=LocalStore.Command(db,tx,"SELECT COUNT(*) FROM TimelineActions WHERE ($a IS NULL OR account_id=$a) AND created_at >= $s AND created_at < $e AND (state IN ('InFlight','Submitted','Unknown','Verified') OR submitted_at IS NOT NULL)",("$a",accountId),("$s",LocalStore.Ms(s)),("$e",LocalStore.Ms(e)));return Convert.ToInt32(command.ExecuteScalar());}
 public static bool HasUnresolved(SqliteConnection db,SqliteTransaction? tx,string accountId){using var command=LocalStore.Command(db,tx,"SELECT COUNT(*) FROM TimelineActions WHERE ($a IS NULL OR account_id=$a) AND state IN ('InFlight','Submitted','Unknown')",("$a",accountId));return Convert.ToInt32(command.ExecuteScalar())>0;}
 public TimelineAction Prepare(Guid snapshotId,string accountId,DateTimeOffset now)=>Prepare(snapshotId,accountId,now,false);
 public TimelineAction PrepareRotation(Guid snapshotId,string accountId,DateTimeOffset now)=>Prepare(snapshotId,accountId,now,true);
 private TimelineAction Prepare(Guid snapshotId,string accountId,DateTimeOffset now,bool dailyRotation)
 {
  // Checks the snapshot against current data before anything is stored. It also copies the
  // account's profile URL into the record, so Begin can detect that the account changed.
  var snapshot=new PublicationService(localStore).GetSnapshot(snapshotId);new PublicationService(localStore).VerifyCurrent(snapshot);var account=localStore.GetAccount(accountId);
  var item=new TimelineAction(Guid.NewGuid(),snapshotId,accountId,account.ProfileUrl,TimelineActionKind.Publish,null,now,null,null,null,null,dailyRotation,null);
  // The rotation check and the insert share one immediate transaction, so two rotation previews
  // cannot both pass the once-a-day check.
  if(dailyRotation){using var db=localStore.Open();using var tx=db.BeginTransaction(deferred:false);RequireRotationReady(db,tx,item,now);SaveNew(db,tx,item);tx.Commit();return item;}
  SaveNew(item);return item;
 }
 public (Guid,string)? NextRotation(DateTimeOffset now,string? memberKey=null,bool includeLegacy=true)
 {
  // Guid.Empty excludes no real record, because ids come from Guid.NewGuid.
  using(var day=localStore.Open())if(RotationAttemptedToday(day,null,Guid.Empty,now))return null;
  var enabled=new PropertyAutomation(localStore).EnabledSnapshots(memberKey,includeLegacy);
  var properties=localStore.GetProperties(false).Where(p=>enabled.ContainsKey(p.Id)&&p.Facts.Template!=PropertyTemplate.Land).ToArray();
  var accounts=localStore.GetRunnableFacebookAccounts();
  if(properties.Length==0||accounts.Count==0)return null;
  var publications=new PublicationService(localStore);var existing=All();
  // Covers every kind, removals included: a property with any unresolved record is skipped until
  // that record is resolved.
  var pendingProperties=existing.Where(a=>a.State is IntentState.InFlight or IntentState.Submitted or IntentState.Unknown).Select(a=>a.SnapshotId).Distinct().Select(id=>publications.GetSnapshot(id).PropertyId).ToHashSet();
  var posted=existing.Where(a=>a.Kind==TimelineActionKind.Publish&&a.State==IntentState.Verified).ToArray();
  var postedProperties=posted.Select(a=>a.SnapshotId).Distinct().ToDictionary(id=>id,id=>publications.GetSnapshot(id).PropertyId);
  var byProperty=posted.ToLookup(a=>postedProperties[a.SnapshotId]);
  // For a property never posted, Max over an empty group yields null, and null sorts before any
  // time, so unposted listings go first. Older snapshots come next, then lower property ids.
  // FirstOrDefault verifies candidates one at a time and stops at the first that still matches.
  var snapshot=properties.Where(p=>!pendingProperties.Contains(p.Id)).Select(p=>publications.GetSnapshot(enabled[p.Id])).OrderBy(s=>byProperty[s.PropertyId].Max(a=>a.SubmittedAt)).ThenBy(s=>s.CreatedAt).ThenBy(s=>s.PropertyId).FirstOrDefault(s=>RotationSnapshotStillMatches(publications,s));
  if(snapshot is null)return null;
  var byAccount=posted.ToLookup(a=>a.AccountId);
  // Picks the account whose last verified post is oldest, or that has never posted. Ties are
  // broken by ordinal id.
  var account=accounts.OrderBy(a=>byAccount[a.Id].Max(x=>x.SubmittedAt)).ThenBy(a=>a.Id,StringComparer.Ordinal).First();
  return (snapshot.Id,account.Id);
 }
 /// <summary>
 /// Only these three exception types mark a snapshot as stale. Any other error propagates out of
 /// NextRotation.
 /// </summary>
 private static bool RotationSnapshotStillMatches(PublicationService publications,PublicationSnapshot snapshot)
 {try{publications.VerifyCurrent(snapshot);return true;}catch(Exception ex)when(ex is IOException or InvalidOperationException or InvalidDataException){return false;}}
 /// <summary>
 /// A Publish record other than except counts when it was submitted today, or created today and
 /// still unresolved, or created today as a rotation preview or failure. Manual previews and unsent
 /// manual failures do not use up the day.
 /// </summary>
 private static bool RotationAttemptedToday(SqliteConnection db,SqliteTransaction? tx,Guid except,DateTimeOffset now)
 {var (start,end)=TaiwanClock.DayRange(now);using var command=LocalStore.Command(db,tx,"SELECT EXISTS(SELECT 1 FROM TimelineActions WHERE id<>$id AND kind='Publish' AND (\n    submitted_at >= $start AND submitted_at < $end OR\n    created_at >= $start AND created_at < $end AND (state IN ('InFlight','Submitted','Unknown') OR\n        state IN ('Preview','Failed') AND json_extract(data_json,'$.dailyRotation')=1)))",("$id",except.ToString()),("$start",LocalStore.Ms(start)),("$end",LocalStore.Ms(end)));return Convert.ToInt32(command.ExecuteScalar())!=0;}
 private static void RequireRotationReady(SqliteConnection db,SqliteTransaction? tx,TimelineAction item,DateTimeOffset now)
 {
  // Passes only if the snapshot is still the enabled one for an unarchived property and the queue
  // is not inside a cancel window at now.
  using var command=LocalStore.Command(db,tx,"SELECT EXISTS(SELECT 1 FROM PropertyAutomation a JOIN Properties p ON a.property_id=p.id\n  WHERE a.enabled=1 AND a.snapshot_id=$snapshot AND p.archived=0)\n  AND NOT EXISTS(SELECT 1 FROM QueueControl WHERE id=1 AND cancel_until>$now)",("$snapshot",item.SnapshotId.ToString()),("$now",LocalStore.Ms(now)));
  if(Convert.ToInt32(command.ExecuteScalar())==0)throw new PropertyDisabledException();
  // Passing the item's own id lets Begin and Submitted recheck the same rotation record without
  // counting it against itself.
  if(RotationAttemptedToday(db,tx,item.Id,now))throw new InvalidOperationException("今天已有個人動態牆發文紀錄，輪播將在下一天接續。");
 }
 /// <summary>
 /// Removal copies the parent's snapshot, account, profile and post URL. Permanent chooses Delete
 /// over Remove. Only a verified publish with a submit time and a post URL can be removed.
 /// </summary>
 public TimelineAction PrepareRemoval(Guid parentId,DateTimeOffset now,bool permanent=false)
 {var parent=Get(parentId);if(parent.Kind!=TimelineActionKind.Publish||parent.State!=IntentState.Verified||parent.SubmittedAt is null||parent.PostUrl is null)throw new InvalidOperationException("只能撤回軟體這次實際發佈、並已確認成功的個人貼文。");var item=new TimelineAction(Guid.NewGuid(),parent.SnapshotId,parent.AccountId,parent.ProfileUrl,permanent?TimelineActionKind.DeletePermanently:TimelineActionKind.MoveToTrash,parentId,now,null,null,parent.PostUrl);SaveNew(item);return item;}
 private void SaveNew(TimelineAction item){using var db=localStore.Open();SaveNew(db,null,item);}
 private static void SaveNew(SqliteConnection db,SqliteTransaction? tx,TimelineAction item)
 {
  // The VALUES list has no column names, so it depends on the table's column order. New rows
  // always start as 'Preview' with no submit time.
  LocalStore.Execute(db,tx,"INSERT INTO TimelineActions VALUES($id,$snapshot,$a,$kind,'Preview',$at,NULL,$j)",("$id",item.Id.ToString()),("$snapshot",item.SnapshotId.ToString()),("$a",item.AccountId),("$kind",item.Kind.ToString()),("$at",LocalStore.Ms(item.CreatedAt)),("$j",DataJson.Serialize(item)));
 }
 public TimelineAction Begin(Guid id,DateTimeOffset now)
 {
  // A preview can start only once, and only within 30 minutes after it was created. A creation
  // time later than now is also refused.
  var item=Get(id);var account=localStore.GetAccount(item.AccountId);if(item.State is not null||now<item.CreatedAt||now-item.CreatedAt>TimeSpan.FromMinutes(30))throw new InvalidOperationException("這份預覽已使用或超過 30 分鐘，請重新預覽。");
  if(account.ProfileUrl!=item.ProfileUrl)throw new InvalidOperationException("Facebook 帳號已變更，請重新預覽。");
  // A publish needs its snapshot to be current. A removal only needs the property version to still
  // be supported.
  var publications=new PublicationService(localStore);var snapshot=publications.GetSnapshot(item.SnapshotId);if(item.Kind==TimelineActionKind.Publish)publications.VerifyCurrent(snapshot);else publications.GetVersion(snapshot.VersionId).Facts.RequireSupportedProperty();
  // The account must be free before the claim: not paused, removed or held, and with no other
  // in-flight action. It must also be under 400 non-share actions today.
  using var db=localStore.Open();using var tx=db.BeginTransaction(deferred:false);EnsureReady(db,tx,item.AccountId);if(GroupMemberships.DailyNonShareActions(db,tx,item.AccountId,now)>=400)throw new InvalidOperationException("這個帳號今天的刊登及刪文等操作已達 400 次。");
  var all=Read(db,tx);
  if(item.DailyRotation)
  {
   RequireRotationReady(db,tx,item,now);
   // Rotation is blocked by an unresolved record for the same property on any account, not just
   // this one.
   if(all.Any(a=>a.Id!=id&&a.State is IntentState.InFlight or IntentState.Submitted or IntentState.Unknown&&publications.GetSnapshot(a.SnapshotId).PropertyId==snapshot.PropertyId))throw new InvalidOperationException("這筆物件有上次個人貼文等候核對。");
  }
  else if(item.Kind==TimelineActionKind.Publish)
  {
   var propertyId=new PublicationService(localStore).GetSnapshot(item.SnapshotId).PropertyId;
   // A manual publish is refused if this account has an active or verified post of the same
   // property. The exception is a post that already has a verified removal child.
   if(all.Any(a=>a.AccountId==item.AccountId&&a.Kind==TimelineActionKind.Publish&&a.State is IntentState.InFlight or IntentState.Submitted or IntentState.Verified or IntentState.Unknown&&new PublicationService(localStore).GetSnapshot(a.SnapshotId).PropertyId==propertyId&&!all.Any(d=>d.ParentId==a.Id&&d.State==IntentState.Verified)))throw new InvalidOperationException("這筆物件在此帳號已有個人貼文或待查證紀錄，請先查看或撤回原紀錄。");
  }
  else
  {
   var parent=all.SingleOrDefault(a=>a.Id==item.ParentId);
   // When the parent is missing, parent?.Kind is null and so differs from Publish, which refuses
   // the request. A removal is also refused if a sibling removal is pending or verified.
   if(parent?.Kind!=TimelineActionKind.Publish||parent.State!=IntentState.Verified||parent.SubmittedAt is null||parent.PostUrl!=item.PostUrl||parent.SnapshotId!=item.SnapshotId||parent.AccountId!=item.AccountId||all.Any(a=>a.ParentId==item.ParentId&&a.Id!=item.Id&&a.State is IntentState.InFlight or IntentState.Submitted or IntentState.Verified or IntentState.Unknown))throw new InvalidOperationException("撤回範圍已改變，或這筆貼文已有撤回紀錄，請先查看結果。");
  }
  // CreatedAt is reset to the start time, so later per-day counts use it. Expecting "Preview"
  // makes a second concurrent Begin fail.
  var next=item with{State=IntentState.InFlight,CreatedAt=now};Write(db,tx,next,"Preview");tx.Commit();return next;
 }
 /// <summary>
 /// Adds the pause flag and the removed, held and in-flight counts, so any nonzero part blocks the
 /// account.
 /// </summary>
 private static void EnsureReady(SqliteConnection db,SqliteTransaction? tx,string accountId){using var availability=LocalStore.Command(db,tx,"SELECT (SELECT paused FROM WorkerState WHERE id=1)+(SELECT COUNT(*) FROM RemovedAccounts WHERE account_id=$a)+(SELECT COUNT(*) FROM HeldFacebookAccounts WHERE id=$a)+(SELECT COUNT(*) FROM ActionIntents WHERE account_id=$a AND state='InFlight')",("$a",accountId));if(Convert.ToInt32(availability.ExecuteScalar())>0||GroupMemberships.HasActiveAttempt(db,tx,accountId))throw new InvalidOperationException("工作已暫停，或這個帳號有結果未確認的操作，請先查看結果。");}
 public TimelineAction Submitted(Guid id,DateTimeOffset now)=>Submitted(id,now,null);
 public TimelineAction Submitted(Guid id,DateTimeOffset now,IEnumerable<string>? priorPostUrls)
 {
  using var db=localStore.Open();using var tx=db.BeginTransaction(deferred:false);
  var item=Read(db,tx).Single(a=>a.Id==id);
  // In-flight intents are not checked here, because this record is itself in flight.
  using(var availability=LocalStore.Command(db,tx,"SELECT (SELECT paused FROM WorkerState WHERE id=1)+(SELECT COUNT(*) FROM RemovedAccounts WHERE account_id=$a)+(SELECT COUNT(*) FROM HeldFacebookAccounts WHERE id=$a)",("$a",item.AccountId)))if(Convert.ToInt32(availability.ExecuteScalar())>0||item.State!=IntentState.InFlight||item.SubmittedAt is not null)throw new InvalidOperationException("目前已暫停或狀態改變，沒有再次送出。");
  // Rotation requires the list of posts seen before sending, even if it is empty. Verified needs
  // it to tell the new post apart from older ones.
  if(item.DailyRotation){RequireRotationReady(db,tx,item,now);if(priorPostUrls is null)throw new InvalidOperationException("尚未核對原有貼文，沒有送出。");}
  // An unrecognised prior URL makes CanonicalPost throw before the commit, so the record stays
  // InFlight.
  var priors=priorPostUrls?.Select(url=>CanonicalPost(url,item.ProfileUrl)).Distinct(StringComparer.Ordinal).ToArray();var next=item with{State=IntentState.Submitted,SubmittedAt=now,PriorPostUrls=priors};Write(db,tx,next,item.State.ToString());tx.Commit();return next;
 }
 public TimelineAction Verified(Guid id,string url)
 {
  using var db=localStore.Open();using var tx=db.BeginTransaction(deferred:false);
  var item=Read(db,tx).Single(a=>a.Id==id);var canonical=CanonicalPost(url,item.ProfileUrl);
  // For rotation, the URL must not be one of the earlier posts or one that another publish record
  // already holds.
  if(item.DailyRotation&&(item.PriorPostUrls is null||item.PriorPostUrls.Contains(canonical,StringComparer.Ordinal)||Read(db,tx).Any(previous=>previous.Id!=item.Id&&previous.Kind==TimelineActionKind.Publish&&previous.PostUrl==canonical)))throw new InvalidOperationException("這個網址已是原有個人貼文，尚未確認本次輪播的新貼文。");
  // A removal can only be verified against the very post URL it set out to remove.
  if(item.SubmittedAt is null||item.State is not(IntentState.Submitted or IntentState.Unknown)||item.Kind!=TimelineActionKind.Publish&&item.PostUrl!=canonical)throw new InvalidOperationException("沒有本次已送出操作與原貼文固定網址，不可標記成功。");
  var next=item with{State=IntentState.Verified,PostUrl=canonical,Error=null};Write(db,tx,next,item.State.ToString());tx.Commit();return next;
 }
 public void Failed(Guid id,string reason)
 {
  // Acts on unresolved records and on rotation previews, and silently ignores everything else.
  // Anything already sent becomes Unknown instead of Failed, so it is later checked but never sent
  // again.
  using var db=localStore.Open();using var tx=db.BeginTransaction(deferred:false);var item=Read(db,tx).Single(a=>a.Id==id);if(item.State is not(IntentState.InFlight or IntentState.Submitted or IntentState.Unknown)&&(!item.DailyRotation||item.State is not null))return;var next=item with{State=item.SubmittedAt is null?IntentState.Failed:IntentState.Unknown,Error=reason};Write(db,tx,next,item.State?.ToString()??"Preview");tx.Commit();
 }
 /// <summary>
 /// Returns how many InFlight or Submitted records were found. Each of them is failed or marked
 /// Unknown through Failed.
 /// </summary>
 public int RecoverInterrupted(){var unfinished=All().Where(a=>a.State is IntentState.InFlight or IntentState.Submitted).ToArray();foreach(var action in unfinished)Failed(action.Id,"上次操作中途停止；已送出但未查明時只查證，不重送。");return unfinished.Length;}
 /// <summary>
 /// A compare-and-set on state: zero rows updated means another writer changed the record, and that
 /// throws.
 /// </summary>
 private static void Write(SqliteConnection db,SqliteTransaction? tx,TimelineAction item,string expected)
 {if(LocalStore.Execute(db,tx,"UPDATE TimelineActions SET state=$s,created_at=$at,submitted_at=$sent,data_json=$j WHERE id=$id AND state=$old",("$s",item.State?.ToString()??"Preview"),("$at",LocalStore.Ms(item.CreatedAt)),("$sent",item.SubmittedAt is null?null:LocalStore.Ms(item.SubmittedAt.Value)),("$j",DataJson.Serialize(item)),("$id",item.Id.ToString()),("$old",expected))!=1)throw new InvalidOperationException("貼文紀錄已變更，沒有重送。");}
 public static string CanonicalPost(string url,string profileUrl)
 {
  // The expected owner is the numeric id for a profile.php profile, or otherwise the path segment.
  var post=FacebookUrls.Parse(url);var profile=new Uri(FacebookUrls.CanonicalProfile(profileUrl));var expected=profile.AbsolutePath=="/profile.php"?HttpUtility.ParseQueryString(profile.Query)["id"]:profile.AbsolutePath.Trim('/');
  // Both the owner in /{owner}/posts/{id} and the returned URL use the expected owner's form. The
  // owner match ignores case.
  var permanent=Regex.Match(post.AbsolutePath,"^/([^/]+)/posts/([A-Za-z0-9]+)/?$");if(permanent.Success&&string.Equals(permanent.Groups[1].Value,expected,StringComparison.OrdinalIgnoreCase))return $"https://www.facebook.com/{expected}/posts/{permanent.Groups[2].Value}/";
  var query=HttpUtility.ParseQueryString(post.Query);if(post.AbsolutePath=="/permalink.php"||post.AbsolutePath=="/story.php"){var idValue=query["id"];var story=query["story_fbid"];if(Regex.IsMatch(idValue??"","^\\d+$")&&Regex.IsMatch(story??"","^[A-Za-z0-9]+$")&&idValue==expected)return $"https://www.facebook.com/{expected}/posts/{story}/";}
  throw new ArgumentException("這個網址不是此帳號的個人貼文固定網址。");
 }
}
