/*
 * Keeps on-site listing drafts in step with the cloud, and manages the Facebook groups each
 * registered account has joined. For drafts, cached records are turned into display rows with a
 * sync status. A sync pushes pending edits, pulls remote copies, reconciles photos both ways and
 * then pulls again. A deletion is a local edit that is then synced. Conflicts are summarised as
 * text. For groups, registered accounts are scanned one after another, each result is merged into
 * the group memberships, and the filtered groups can be switched on or off within the plan's group
 * limit. The draft code shares the cloud member and token, `fieldSyncGate` and the `stop` token;
 * the group code shares `manualBrowserBusy` and the current filters.
 */
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using RealtorAuto.Automation;
using RealtorAuto.Core;
using Microsoft.Playwright;
using Velopack;
using QRCoder;
using SkiaSharp;

namespace RealtorAuto.Desktop;

public sealed partial class AppViewModel:Notify,IDisposable
{
 void RefreshFieldRows()
 {
  // With no signed-in member, the rows and selection are cleared so no earlier member's drafts
  // stay on screen.
  var member=cloud.Member;if(member is null){FieldDrafts.Clear();SelectedFieldDraft=null;ConfigureFieldProjectionEditor();return;}
  // The selected id is kept because the row objects are rebuilt; the selection is restored by id
  // afterwards.
  var selected=SelectedFieldDraft?.Document.Id;
  var formalIds=Store.GetProperties(true).Select(p=>p.Id).ToHashSet();
  var rows=FieldCache.All(member.Id).Select(r=>
  {
   var doc=DataJson.Deserialize<FieldPropertyDocument>(r.Json);
   // A live photo counts as unfinished if it is not uploaded, has no cached local path, or its
   // file is missing. For example, with three live photos where one is uploaded but its local file
   // is gone, the count is 1.
   var failedMedia=doc.Photos.Count(p=>!p.Deleted&&(!p.Uploaded||FieldCache.Media(member.Id,doc.Id,p.Id)is not {} media||!File.Exists(media)));
   // Deleted drafts that are neither pending nor in conflict are hidden; a deletion still waiting
   // to sync stays visible.
   if(doc.Deleted&&!r.Pending&&r.ConflictJson is null)return null;
   // Status precedence is conflict, then error, then pending deletion, then pending upload, then
   // photo progress.
   var status=r.ConflictJson is not null?"兩端都有修改，請處理":
    r.Error is not null?"同步未完成："+r.Error:
    doc.Deleted?"已在這台電腦刪除，等待同步":
    r.Pending?"已存本機，等待上傳":
    failedMedia>0?$"資料已同步；{failedMedia} 張照片尚未完成":"資料與照片全部已同步";
   return new FieldDraftRow(doc,status,formalIds.Contains(doc.Id));
  }).OfType<FieldDraftRow>().OrderByDescending(r=>r.Document.UpdatedAt).ToArray();
  // Rows are ordered newest `UpdatedAt` first before they replace the bound collection.
  Replace(FieldDrafts,rows);
  // If the earlier draft no longer exists, the selection becomes null.
  SelectedFieldDraft=FieldDrafts.FirstOrDefault(r=>r.Document.Id==selected);
  ConfigureFieldProjectionEditor();
 }
 /// <summary>
 /// Returns the remote documents after a full pass. Returns null when there is no token or member,
 /// an edit is open, another sync holds the gate, the signed-in identity changed, or the pass
 /// failed. `waitForCurrent` waits for a running sync instead of skipping.
 /// </summary>
 async Task<FieldPropertyDocument[]?> SyncFieldDraftsAsync(bool waitForCurrent = false)
 {
  // The token and member are captured before any await, so a sign-in switch during the wait can be
  // detected.
  var binding=cloud.Token;if(binding is null||cloud.Member is not{}member||fieldEditing)return null;
  // A timeout of 0 makes a concurrent call return null at once, while -1 waits without limit.
  if(!await fieldSyncGate.WaitAsync(waitForCurrent?-1:0,stop.Token))return null;
  // The `finally` block releases the gate and schedules the next automatic sync 30 seconds later,
  // whether the pass succeeded, failed or was cancelled.
  try
  {
   // This check is repeated after the gate is acquired, because the member, token or editing flag
   // may have changed while waiting.
   if(cloud.Member?.Id!=member.Id||cloud.Token!=binding||fieldEditing)return null;
   using var fieldClient=new CloudClient(cloud.BaseUrl,binding);
   FieldSyncStatus="正在同步現場草稿與照片…";
   // First, push pending records; records already holding a conflict are left alone until that
   // conflict is resolved.
   foreach(var record in FieldCache.All(member.Id).Where(r=>r.Pending&&r.ConflictJson is null))
   {
    try
    {
     var document=DataJson.Deserialize<FieldPropertyDocument>(record.Json);
     var result=await fieldClient.SaveFieldAsync(new FieldSaveRequest(record.MutationId!.Value,record.Version,document),stop.Token);
     // On success, the cache stores the server's returned document and version under the same
     // mutation id.
     FieldCache.Acknowledge(member.Id,record.Id,record.MutationId.Value,DataJson.Serialize(result.Document),result.Document.Version);
    }
    catch(FieldConflictException conflict)
    {
     // The server's current copy, when given, is kept as `ConflictJson`. This shows the conflict
     // status and excludes the record from later pushes and from photo work.
     FieldCache.Error(member.Id,record.Id,conflict.Message,conflict.Current is null?null:DataJson.Serialize(conflict.Current));
    }
    catch(Exception error) when(error is not OperationCanceledException)
    {
     // Other failures store only the message. Cancellation is not caught here, so it ends the
     // whole pass.
     FieldCache.Error(member.Id,record.Id,error.Message,null);
    }
   }
   // Second, pull every remote document into the cache.
   var remote=await fieldClient.RequestAsync<FieldPropertyDocument[]>("api/field/properties",null,stop.Token);
   foreach(var document in remote)FieldCache.Receive(member.Id,document.Id,DataJson.Serialize(document),document.Version);
   // Third, reconcile photos, but only for drafts that are not pending, not in conflict and not
   // deleted.
   foreach(var record in FieldCache.All(member.Id).Where(r=>!r.Pending&&r.ConflictJson is null))
   {
    var document=DataJson.Deserialize<FieldPropertyDocument>(record.Json);if(document.Deleted)continue;
    var mediaFailed=false;
    foreach(var photo in document.Photos.Where(p=>!p.Deleted))
    {
     try
     {
      var local=FieldCache.Media(member.Id,document.Id,photo.Id);
      // A photo that is not yet uploaded but has a local file is uploaded as JPEG.
      if(!photo.Uploaded&&local is not null&&File.Exists(local))await fieldClient.UploadFieldPhotoAsync(document.Id,photo.Id,photo.Id,await File.ReadAllBytesAsync(local,stop.Token),"image/jpeg",stop.Token);
      else if(photo.Uploaded&&(local is null||!File.Exists(local)))
      {
       // An uploaded photo with no local file is downloaded. Its SHA-256 hex must match
       // `photo.Sha256`, ignoring case, or the photo counts as failed.
       var data=await fieldClient.DownloadFieldPhotoAsync(document.Id,photo.Id,stop.Token);
       if(!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).Equals(photo.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("照片校驗未通過，保留待重試。");
       var folder=Path.Combine(Store.Workspace,"field-media",SafeMember(member.Id),document.Id.ToString("N"));
       Directory.CreateDirectory(folder);local=Path.Combine(folder,photo.Id.ToString("N")+".jpg");
       // The bytes go to a `.part` file that is then moved over the final name, so the recorded
       // path never points at a half-written file.
       var temp=local+".part";await File.WriteAllBytesAsync(temp,data,stop.Token);File.Move(temp,local,true);
       FieldCache.Media(member.Id,document.Id,photo.Id,local);
      }
     }
     catch(Exception ex) when(ex is not OperationCanceledException)
     {
      // One failed photo does not stop the others; the error is recorded on the draft.
      mediaFailed=true;
      FieldCache.Error(member.Id,document.Id,"照片未完成："+ex.Message,null);
     }
    }
    // The error is cleared only when every photo in this pass succeeded, so an earlier photo error
    // stays until a clean pass.
    if(!mediaFailed)FieldCache.ClearError(member.Id,document.Id);
   }
   // Fourth, pull again so the cache and the return value reflect the server state after the
   // uploads.
   remote=await fieldClient.RequestAsync<FieldPropertyDocument[]>("api/field/properties",null,stop.Token);
   foreach(var document in remote)FieldCache.Receive(member.Id,document.Id,DataJson.Serialize(document),document.Version);
   // Rows are refreshed only if the same member is still signed in.
   if(cloud.Member?.Id==member.Id)
   {
    RefreshFieldRows();
    FieldSyncStatus="現場草稿已核對雲端；逐筆狀態如下。同步不會製作廣告、啟用物件或變更已排貼文。";
   }
   return remote;
  }
  catch(Exception error) when(!stop.IsCancellationRequested)
  {
   // A failure outside shutdown keeps the local data, shows the reason and refreshes the rows.
   if(cloud.Member?.Id==member.Id){FieldSyncStatus="同步尚未完成，已存本機的資料保留，下次連線會重試："+error.Message;RefreshFieldRows();}
   return null;
  }
  finally{fieldSyncGate.Release();nextFieldSync=DateTimeOffset.UtcNow.AddSeconds(30);}
 }
 async Task DeleteFieldDraftAsync(FieldDraftRow row)
 {
  var member=FieldMember();
  // Drafts already turned into formal properties cannot be removed this way.
  if(Store.GetProperties(true).Any(p=>p.Id==row.Document.Id))throw new InvalidOperationException("這筆已轉成正式物件，不能用刪除現場草稿來移除。");
  var record=FieldCache.Get(member,row.Document.Id)??throw new InvalidOperationException("找不到這筆現場草稿，請重新同步。");
  var document=DataJson.Deserialize<FieldPropertyDocument>(record.Json);
  if(document.Deleted||record.ConflictJson is not null)throw new InvalidOperationException("這筆正在刪除或有兩端修改衝突，請先處理同步狀態。");
  // No is the default button; any answer other than Yes cancels.
  if(MessageBox.Show($"刪除「{row.Title}」的現場草稿？\n\n同步後，手機也會移除這筆資料與草稿照片。","刪除現場草稿",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)!=MessageBoxResult.Yes)return;
  // After the modal dialog, the member and the cached record must still equal what was read before
  // it opened.
  if(FieldMember()!=member||FieldCache.Get(member,document.Id)!=record)throw new InvalidOperationException("這筆草稿在確認時已更新。請重新核對再刪除。");
  // Deletion is written locally as `Deleted=true`, and the list then shows it as waiting to sync.
  FieldCache.Edit(member,document.Id,DataJson.Serialize(document with{Deleted=true}));RefreshFieldRows();
  // This sync call does not wait, so if another sync is running the outcome is simply whatever the
  // cache holds afterwards.
  await SyncFieldDraftsAsync();
  var result=FieldCache.Get(member,document.Id);
  // A missing record or one still pending falls through to the "saved locally" message.
  Message=result?.ConflictJson is not null?"這筆刪除與手機的修改有衝突，請先選擇保留的版本。":
   result is not null&&!result.Pending&&DataJson.Deserialize<FieldPropertyDocument>(result.Json).Deleted?"草稿已刪除，雲端已確認，手機同步後也會移除。":
   "刪除已存到這台電腦，等連線後會接續同步。";
 }
 /// <summary>
 /// Compares rent, price and address, then each schema field outside `facts.` by its serialized
 /// JSON. Each value is shown as Text, then Number, then State, else "待確認". Output stops at 18
 /// lines, so 20 differences give 18 lines plus a note that 2 more exist.
 /// </summary>
 static string FieldDifferences(FieldPropertyDocument local,FieldPropertyDocument remote)
 {
  var lines=new List<string>();
  if(local.Facts.MonthlyRent!=remote.Facts.MonthlyRent)lines.Add($"月租：本機 {local.Facts.MonthlyRent} ／雲端 {remote.Facts.MonthlyRent}");
  if(local.Facts.SalePriceWan!=remote.Facts.SalePriceWan)lines.Add($"售價：本機 {local.Facts.SalePriceWan} ／雲端 {remote.Facts.SalePriceWan}");
  if(local.Facts.Address!=remote.Facts.Address)lines.Add($"地址：本機 {local.Facts.Address} ／雲端 {remote.Facts.Address}");
  foreach(var field in RealtorAuto.Core.FieldSchema.Fields.Where(f=>!f.Key.StartsWith("facts.",StringComparison.Ordinal)))
  {
   var lcl=local.Details.GetValueOrDefault(field.Key);var rmt=remote.Details.GetValueOrDefault(field.Key);
   if(DataJson.Serialize(lcl)!=DataJson.Serialize(rmt))lines.Add($"{field.Label}：本機 {lcl?.Text??lcl?.Number?.ToString()??lcl?.State.ToString()??"待確認"} ／雲端 {rmt?.Text??rmt?.Number?.ToString()??rmt?.State.ToString()??"待確認"}");
  }
  if(remote.Deleted)lines.Add("雲端已刪除此草稿。");
  return string.Join("\n",lines.Take(18))+(lines.Count>18?$"\n另有 {lines.Count-18} 項差異，請先取消並核對兩份內容。":"");
 }
 public ObservableCollection<GroupRow> Groups {get;}=[];
 public ObservableCollection<string> MyGroupRegions {get;}=[];
 public ObservableCollection<string> MyGroupTypes {get;}=[];
 /// <summary>
 /// Null values are ignored. A real change clears the last status and reloads the rows.
 /// </summary>
 public string FilterRegion {get=>filterRegion;set { if(value!=null && Set(ref filterRegion,value)){GroupChangeStatus="";ReloadGroups();}}}
 public string FilterType {get=>filterType;set { if(value!=null && Set(ref filterType,value)){GroupChangeStatus="";ReloadGroups();}}}
 /// <summary>
 /// A null account is ignored, so the previous account stays in view.
 /// </summary>
 public string? ViewedGroupAccountId
 {
  get=>viewedGroupAccountId;
  set
  {
   if(value is not null&&Set(ref viewedGroupAccountId,value))
   {
    GroupChangeStatus="";
    ReloadGroups();
   }
  }
 }
 public string? ScanStatus {get=>scanStatus;private set=>Set(ref scanStatus,value);}
 public string? MyGroupsSummary {get;private set;}
 public string? GroupChangeStatus {get=>groupChangeStatus;private set=>Set(ref groupChangeStatus,value);}
 /// <summary>
 /// These commands stay `null!` until `InitializeGroupCommands` runs, so it must run before any
 /// binding uses them.
 /// </summary>
 public ActionCommand ScanGroupsCommand {get;private set;}=null!;
 public ActionCommand EnableMyGroupsCommand {get;private set;}=null!;
 public ActionCommand DisableMyGroupsCommand {get;private set;}=null!;
 void InitializeGroupCommands()
 {
  ScanGroupsCommand=Command(ScanRegisteredAccountsAsync);
  EnableMyGroupsCommand=Command(()=>SetDisplayedGroups(true));
  DisableMyGroupsCommand=Command(()=>SetDisplayedGroups(false));
 }
 async Task ScanRegisteredAccountsAsync()
 {
  var accounts=Store.GetAccounts(false);
  if(accounts.Count==0){ScanStatus="請先到「我的」連接 Facebook 帳號。";return;}
  // The manual browser flag blocks other browser work; the `finally` block restores it.
  manualBrowserBusy=true;Changed(nameof(IsRunning));
  var results=new List<string>();
  try
  {
   ScanStatus="正在準備掃描所有已登錄帳號…";
   // Polls every 250 ms until background browser work finishes; cancellation throws.
   while(browserBusy){stop.Token.ThrowIfCancellationRequested();await Task.Delay(250,stop.Token);}
   foreach(var account in accounts)
   {
    stop.Token.ThrowIfCancellationRequested();
    var name=FacebookAccountSlots.FirstOrDefault(s=>s.Account?.Id==account.Id)?.Label??account.DisplayName;
    // The counter uses `results.Count`, which also counts held and failed accounts, so the third
    // account shows "第 3/5" out of five.
    var prefix=$"第 {results.Count+1}/{accounts.Count} 個帳號 · {name}";
    if(Store.IsFacebookAccountHeld(account.Id)){results.Add(name+" 已暫停");continue;}
    ScanStatus=prefix+"，掃描中…";
    SetForegroundActivity(name+" 正在掃描已加入的社團");
    // `Progress<T>` posts its callbacks later, so the `scanning` flag drops messages that arrive
    // after this account's scan has ended.
    var started=DateTimeOffset.UtcNow;var scanning=true;
    try
    {
     var progress=new Progress<string>(message=>{if(scanning)ScanStatus=prefix+" · "+message;});
     var result=await scanAccountGroups(Store,account,progress,stop.Token);
     ApplyGroupScan(account,result);
     results.Add($"{name} {(result.Complete?"完成":"部分完成")} {result.Groups.Length} 個");
    }
    catch(AccountVerificationException verification)
    {
     // A verification failure pauses the worker, and the loop stops if the worker state reports
     // paused.
     Store.SetPaused(true,verification.PauseReason);
     results.Add(name+"："+verification.Message);
     if(Store.GetWorkerState().Paused)break;
    }
    catch(Exception ex) when(!stop.IsCancellationRequested)
    {
     var error=PlainMessage.ForUser(ex.Message);
     // On other failures, a saved result written at or after this scan started is applied, so
     // partial progress is kept.
     try
     {var saved=ReadSavedGroupScan(account);if(saved is not null&&saved.At>=started)ApplyGroupScan(account,saved);}
     catch(Exception readEx){error+="。上次的結果未能讀取："+PlainMessage.ForUser(readEx.Message);}
     results.Add($"{name} 未完成 · {error}");
    }
    finally{scanning=false;}
    // Rows are reloaded after each account, so results appear as each scan finishes.
    ReloadGroups();
   }
   ScanStatus=Message=string.Join("；",results);
  }
  finally
  {
   SetForegroundActivity(null);manualBrowserBusy=false;Changed(nameof(IsRunning));
  }
 }
 GroupScanResult? ReadSavedGroupScan(FacebookAccount account)
 {
  var path=JoinedGroupScanner.ResultPath(Store,account.Id);
  return File.Exists(path)?DataJson.Deserialize<GroupScanResult>(File.ReadAllText(path)):null;
 }
 void ApplyGroupScan(FacebookAccount account,GroupScanResult result)
 {
  if(account.Id!=result.AccountId)throw new InvalidDataException("掃描結果與帳號不符。");
  // The first time an account is seen here, its initial scan time and group ids are recorded in
  // `firstGroupScans`, if an initial result exists.
  if(!firstGroupScans.ContainsKey(account.Id)&&JoinedGroupScanner.InitialResult(Store,account.Id) is {} legacy)
   firstGroupScans[account.Id]=(legacy.At,legacy.Groups.Select(g=>g.Id).ToHashSet());
  // `refreshToken` is true only for a complete scan whose distinct ids match the expected count
  // and with no unresolved entries. An expected 40 with 40 distinct ids gives true; 39 ids gives
  // false.
  var refreshToken=result.Complete&&result.ExpectedCount==result.Groups.Select(g=>g.Id).Distinct().Count()&&result.Unresolved is not{Length:>0};
  new GroupMemberships(Store).ObserveJoinedScan(account.Id,result.Groups,result.At,true,refreshToken);
 }
 void ImportPreviousGroupScans()
 {
  foreach(var account in Store.GetAccounts(false))
  {
   try
   {
    var saved=ReadSavedGroupScan(account);var old=JoinedGroupScanner.InitialResult(Store,account.Id);
    // An older initial result is replayed before the saved one, so observations arrive in time
    // order. A read error for one account is shown and the loop moves to the next.
    if(old is not null&&saved is not null&&old.At<saved.At)
     new GroupMemberships(Store).ObserveJoinedScan(account.Id,old.Groups,old.At,true);
    if(saved is not null)ApplyGroupScan(account,saved);
   }
   catch(Exception ex)
   {ScanStatus=$"{account.DisplayName} 的舊清單未能讀取，請重新掃描。"+PlainMessage.ForUser(ex.Message);}
  }
 }
 /// <summary>
 /// Acts only on rows in the default collection view, so the current filtering applies. The limit
 /// is the member's `MaxGroups`, or 100 when there is none.
 /// </summary>
 Task SetDisplayedGroups(bool enabled)
 {
  try
  {
   var accountId=ViewedGroupAccountId??throw new InvalidOperationException("請先選擇已登錄帳號。");
   var ids=CollectionViewSource.GetDefaultView(Groups).Cast<GroupRow>().Select(row=>row.Group.Id).ToArray();
   var updated=Store.SetAccountGroupsEnabled(accountId,ids,enabled,cloud.Member?.MaxGroups??100);
   var action=enabled?"啟用":"取消啟用";
   Message=GroupChangeStatus=ids.Length==0?"目前篩選下沒有社團。":
    updated.Skipped>0?$"這次啟用 {updated.Changed} 個。方案上限為 {cloud.Member?.MaxGroups??100} 個不同社團，還有 {updated.Skipped} 個未啟用。":
    updated.Changed==0?$"清單中的社團都已{action}。":$"這次已{action} {updated.Changed} 個社團。";
  }
  catch(Exception exception) {Message=GroupChangeStatus=PlainMessage.ForUser(exception.Message);}
  return Task.CompletedTask;
 }
 internal void ChangeGroupAvailability(GroupRow row)
 {
  try
  {
   var accountId=ViewedGroupAccountId;
   // A row that is no longer in `Groups`, or a missing account, is ignored.
   if(accountId is null||!Groups.Contains(row))return;
   Store.SetAccountGroupsEnabled(accountId,[row.Group.Id],!row.Group.Enabled,cloud.Member?.MaxGroups??100,false);
   Message=GroupChangeStatus=$"「{row.Group.Name}」已{(row.Group.Enabled?"取消啟用":"啟用")}。";
  }
  catch(Exception exception) {Message=GroupChangeStatus=PlainMessage.ForUser(exception.Message);}
  // Rows are reloaded even after a failure, so they match the store again.
  ReloadGroups();
 }
}
