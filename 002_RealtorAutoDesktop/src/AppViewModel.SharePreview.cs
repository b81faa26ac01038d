/*
 * Drives three parts of the main window's view model: a modal preview of how many group shares
 * each enabled listing could still get today, the mascot's state, color and notices, and showing a
 * 591 inventory snapshot for comparison with a saved local draft. The preview gathers accounts,
 * ledger usage, memberships and MarketplaceListings rows into one candidate per draft and passes
 * them to MarketplaceShareBudget.Allocate. RefreshMonster derives MonsterState from achievements
 * and the busy flags. Changes to mascot state, progress or ReducedMotion zero nextHeartbeat. The
 * 591 part keeps the last read snapshot with its alias, and comparing needs that read plus a saved
 * draft.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text.Json;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using RealtorAuto.Core;
using RealtorAuto.Automation;

namespace RealtorAuto.Desktop;

public sealed partial class AppViewModel:Notify,IDisposable
{
    private void InitializeMarketplaceBudgetCommand()
    {
        // Every "today" test below uses the Taiwan day containing now, not the UTC day.
        PreviewMarketplaceBudgetCommand=Command(()=>{var now=DateTimeOffset.UtcNow;var day=TaiwanClock.DayRange(now);var accounts=Store.GetAccounts();var ledger=new ActionLedger(Store);
            var (accountRemaining,propertySent)=ledger.ShareBudgetUsage(accounts.Select(a=>a.Id),now); var propertySharesToday=ledger.GroupShareSendsByProperty(now);
            // An account counts only with remaining budget and no hold. Its groups must be joined,
            // need no reconciliation and be enabled. Indexing accountRemaining assumes
            // ShareBudgetUsage returned an entry for every account id passed in.
            var available=accounts.Where(account=>accountRemaining[account.Id]>0 && !Store.IsFacebookAccountHeld(account.Id)).ToDictionary(a=>a.Id,a=>{var activeGroups=Store.EnabledGroupIds(a.Id);return new GroupMemberships(Store).All(a.Id).Where(g=>g.State==MembershipState.Joined&& !g.RequiresReconciliation&& activeGroups.Contains(g.GroupId)).Select(g=>g.GroupId).ToArray();});
            var posts=ledger.GetGroupPosts().Where(p=>p.State!=PostState.Deleted).ToLookup(p=>p.PropertyId);var enabled=new PropertyAutomation(Store).EnabledIds();
            var properties=Store.GetProperties().Where(p=>enabled.Contains(p.Id)&& p.Facts.Template!=PropertyTemplate.Land);
            using var connection=Store.Open();var rows=new List<MarketplaceShareCandidate>(); var coverage=new MarketplaceGroupCounts(Store).ReadCoverage().Item1;
            foreach(var draft in properties){using var command=connection.CreateCommand();command.CommandText="SELECT account_id, verified_at, state FROM MarketplaceListings WHERE property_id=$id";command.Parameters.AddWithValue("$id",draft.Id.ToString());using var reader=command.ExecuteReader();
                // verifiedAt is the earliest verified_at over all of this draft's rows, whatever
                // their state. Only rows in state Verified for an available account add that
                // account's groups. With no timestamps it stays long.MaxValue.
                long verifiedAt=long.MaxValue;var eligibleAccounts=new HashSet<string>(StringComparer.Ordinal);while(reader.Read()){if(!reader.IsDBNull(1))verifiedAt=Math.Min(verifiedAt,reader.GetInt64(1));if(reader.GetString(2)=="Verified"&&available.TryGetValue(reader.GetString(0),out var groups))eligibleAccounts.UnionWith(groups);}
                // Groups that already hold a non-cancelled post for this property are not offered
                // again, so AvailableGroups counts only fresh groups across all eligible accounts.
                eligibleAccounts.ExceptWith(posts[draft.Id].Select(p=>p.GroupId));
                // FirstDay holds when the earliest verification falls in [day.Start, day.End). For
                // example, verified at 09:00 Taiwan today is true, and yesterday's date is false.
                // A draft never verified keeps long.MaxValue, which is never below day.End.
                rows.Add(new MarketplaceShareCandidate(draft.Id,draft.Facts.ListingTitle,verifiedAt>=day.Start.ToUnixTimeMilliseconds()&&verifiedAt<day.End.ToUnixTimeMilliseconds(),eligibleAccounts.Count,propertySent.GetValueOrDefault(draft.Id),coverage.GetValueOrDefault(draft.Id)){SentToday=propertySharesToday.GetValueOrDefault(draft.Id)});}
            // Accounts whose group list is empty add nothing, so their leftover budget is not
            // counted as usable capacity.
            var accountCapacity=available.Where(item=>item.Value.Length>0).Sum(item=>accountRemaining[item.Key]);
            // day.Start is moved to UTC+8 before taking its date, so the date passed to Allocate
            // is the Taiwan calendar date.
            var today=DateOnly.FromDateTime(day.Start.ToOffset(TimeSpan.FromHours(8)).Date);var plan=MarketplaceShareBudget.Allocate(accountCapacity,today,rows);
            // The figures 900, 20 and 80 are written into the summary text here. Editing the
            // allocation limits elsewhere does not update this text.
            var text=$"每日社團分享額度 {accounts.Count} × {900} = {accounts.Count*900:N0} 次。\n"+
                $"有可用社團的帳號合計剩餘 {accountCapacity:N0} 次分享。依目前資料，預估還可分配最多 {plan.Sum(row=>row.Shares):N0} 次分享。"+
                $"\n每筆物件每輪最多 {20} 次，依已分享社團數由少到多輪流分配。每日每物件最多 {80} 次，所有帳號合計。"+
                "\n實際送出數依可使用的 Marketplace 原刊登與批次選單決定。";
            var panel=new DockPanel{Margin=new Thickness(20)};var summary=new TextBlock{Text=text,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)};
            DockPanel.SetDock(summary,Dock.Top);panel.Children.Add(summary);
            var grid=new DataGrid{ItemsSource=plan,AutoGenerateColumns=false,IsReadOnly=true};
            grid.Columns.Add(new DataGridTextColumn{Header="物件",Binding=new System.Windows.Data.Binding("Property.Title"),Width=new DataGridLength(1,DataGridLengthUnitType.Star)});
            grid.Columns.Add(new DataGridCheckBoxColumn{Header="上架首日",Binding=new System.Windows.Data.Binding("Property.FirstDay")});
            grid.Columns.Add(new DataGridTextColumn{Header="可用社團",Binding=new System.Windows.Data.Binding("Property.AvailableGroups")});
            grid.Columns.Add(new DataGridTextColumn{Header="今日已用",Binding=new System.Windows.Data.Binding("Property.UsedToday")});
            grid.Columns.Add(new DataGridTextColumn{Header="今日已送出",Binding=new System.Windows.Data.Binding("Property.SentToday")});
            grid.Columns.Add(new DataGridTextColumn{Header="預估可再分享",Binding=new System.Windows.Data.Binding("Shares")});panel.Children.Add(grid);
            var window=new Window{Title="每日社團分享額度試算",Owner=System.Windows.Application.Current.MainWindow,Width=760,Height=480,WindowStartupLocation=WindowStartupLocation.CenterOwner,Content=panel};
            // ShowDialog blocks until the window closes, so the command completes only after the
            // preview is dismissed.
            window.ShowDialog();return Task.CompletedTask;});
    }

    public AchievementProgress? MonsterProgress{get=>monsterProgress;private set=>Set(ref monsterProgress,value);}
    /// <summary>
    /// Only a real change, as reported by Set, zeroes nextHeartbeat. Assigning the same state again
    /// leaves it alone.
    /// </summary>
    public string MonsterState{get=>monsterState;private set{if(Set(ref monsterState,value))Interlocked.Exchange(ref nextHeartbeat,0);}}
    public string MonsterNotice{get=>monsterNotice;private set=>Set(ref monsterNotice,value);}
    public Choice<string>[] MonsterColors{get;}=[new("綠色","green"),new("橘色","orange"),new("藍色","blue"),new("紫羅蘭","violet")];
    private string MonsterChoicePath=>Path.Combine(Store.Workspace,"monster-choice.json");
    /// <summary>
    /// A missing file or a missing or non-string "color" leaves monsterColor as it was. Unreadable
    /// or malformed files reset it to green.
    /// </summary>
    private void LoadMonsterChoice()
    {
        try
        {
            if(!File.Exists(MonsterChoicePath))return;
            using var document=JsonDocument.Parse(File.ReadAllText(MonsterChoicePath));
            if(document.RootElement.ValueKind==JsonValueKind.Object&&document.RootElement.TryGetProperty("color",out var color)&&color.ValueKind==JsonValueKind.String)
                monsterColor=MonsterMotion.NormalizeColor(color.GetString());
        }
        catch(Exception exception) when(exception is IOException or JsonException or UnauthorizedAccessException){monsterColor="green";}
    }
    public string MonsterColor=>monsterColor;
    public bool ReducedMotion
    {
        get=>preferences.ReducedMotion;
        // Setting the current value is a no-op. Otherwise the preferences record is replaced and
        // saved before the change is announced.
        set{if(preferences.ReducedMotion==value)return;preferences=preferences with{ReducedMotion=value};preferences.Save();Changed(nameof(ReducedMotion));Interlocked.Exchange(ref nextHeartbeat,0);}
    }
    /// <summary>
    /// Celebration, evolution and state are all decided from one achievements refresh. The first
    /// call, with no prior progress, never celebrates.
    /// </summary>
    private void RefreshMonster(bool paused)
    {
        var achievements=new Achievements(Store);
        var refreshed=achievements.Refresh();
        var prior=MonsterProgress;
        if(prior!=null&&refreshed.Xp>prior.Xp)
        {
            celebrateUntil=DateTimeOffset.UtcNow.AddSeconds(8);
            // A badge is new only when it is unlocked now and the prior progress listed the same
            // name as locked. Names missing from the prior list are not reported.
            var newBadges=refreshed.Badges.Where(b=>b.Unlocked&&prior.Badges.Any(p=>p.Name==b.Name&&!p.Unlocked)).Select(b=>b.Name).ToArray();
            MonsterNotice=newBadges.Length>0?"新成就："+string.Join("、",newBadges):$"工作已記錄，增加 {refreshed.Xp-prior.Xp} 經驗值。";
        }
        var userAction=!string.IsNullOrWhiteSpace(NeedsUser);
        // Evolution is checked at most once per session. evolutionChecked is set even when no
        // celebration is claimed. While the user has a pending action, the check waits for a later
        // refresh.
        if(refreshed.Mature&&!userAction&&!evolutionChecked)
        {
            if(achievements.ClaimEvolutionCelebration()){evolveUntil=DateTimeOffset.UtcNow.AddSeconds(7);MonsterNotice="累積一萬篇已確認貼文，你的怪獸進化了！";}
            evolutionChecked=true;
        }
        // Comparing hashes avoids raising a change and resetting the heartbeat when the refreshed
        // progress is identical.
        if(DataJson.Hash(refreshed)!=DataJson.Hash(MonsterProgress))
        {
            MonsterProgress=refreshed;
            Interlocked.Exchange(ref nextHeartbeat,0);
        }
        // Precedence is NeedsUser, Evolving, Working, Completed, Paused, then Idle. For example,
        // XP gained while a task runs shows Working. Completed appears only if the work ends
        // within the 8-second celebration window.
        MonsterState=userAction?"NeedsUser":DateTimeOffset.UtcNow<evolveUntil?"Evolving":foregroundWorking||manualBrowserBusy||activeBackgroundWork!=null||activePosting!=null||Tasks.Any(t=>t.State=="Running")?"Working":DateTimeOffset.UtcNow<celebrateUntil?"Completed":paused?"Paused":"Idle";
    }

    private Portal591Accounts Portal591Accounts=>portal591Accounts??=new Portal591Accounts(Store);
    public string Portal591Status{get=>portal591Status;private set=>Set(ref portal591Status,value);}
    public ObservableCollection<Portal591ItemRow> Portal591Items{get;}
    public ActionCommand Connect591Command{get;private set;}=null!;
    public ActionCommand Read591InventoryCommand{get;private set;}=null!;
    public string Comparison591Status{get=>comparison591Status;private set=>Set(ref comparison591Status,value);}
    public ObservableCollection<Portal591CandidateRow> Portal591Candidates{get;}=new();
    public Portal591CandidateRow? Selected591Candidate{get=>selected591Candidate;set=>Set(ref selected591Candidate,value);}
    public ActionCommand Compare591PropertyCommand{get;private set;}=null!;
    public ActionCommand Use591ClosedIdCommand{get;private set;}=null!;
    /// <summary>
    /// Resets the field check and the candidate list, and nulls the comparison hash, so no earlier
    /// match stays visible after the inputs change.
    /// </summary>
    private void Clear591Comparison()
    {
        Clear591FieldCheck();
        Portal591Candidates.Clear();Selected591Candidate=null;comparison591Hash=null;
        Comparison591Status="讀完網站清單後，可以比對目前選取的本機物件。相近結果仍須核對地址與照片。";
    }
    /// <summary>
    /// Drops the stored snapshot too, so comparing fails until the inventory is read again.
    /// </summary>
    private void Clear591Inventory()
    {
        last591Read=null;
        Clear591Comparison();
        Portal591Items.Clear();
        Portal591Status="請核對平台與帳號代稱；已連接過的同一代稱可以直接讀取清單。";
    }
    /// <summary>
    /// A broker mismatch throws. A snapshot for a portal or alias that is no longer selected is
    /// discarded with false, and the current display is left untouched.
    /// </summary>
    public bool Show591Inventory(Portal591Account account,Portal591InventorySnapshot snapshot,DateTimeOffset at)
    {
        if(account.BrokerId!=snapshot.BrokerId)throw new InvalidOperationException("網站清單的 591 身分不符，請重新讀取。");
        if(PortalTarget!=PropertyPortal.Sale591||PortalAccount.Trim().ToLowerInvariant()!=account.Alias)return false;
        // The previous comparison is cleared before the new snapshot is stored, because its
        // candidates came from the old item list.
        Clear591Comparison();
        last591Read=(account.Alias,at,snapshot);
        Replace(Portal591Items,snapshot.Items.Select(i=>new Portal591ItemRow(i)));
        Portal591Status=Message=$"已讀完「{account.Alias}」的 {snapshot.Items.Length} 筆物件（{TimeZoneInfo.ConvertTime(at,TaiwanClock.Zone):HH:mm}）；591 點數 {snapshot.Points}。這是網站清單，沒有更動刊登或本機房屋資料。";
        return true;
    }
    private (PropertyDraft Property,Portal591InventorySnapshot Snapshot) Comparison591Input()
    {
        var alias=Require591Alias();var property=RequiredPortalProperty();
        // The snapshot must come from the same alias as the one selected now. Otherwise items from
        // another account would be compared.
        if(last591Read is not {} read||read.Account!=alias)throw new InvalidOperationException("請先用這個 591 代稱讀取完整網站清單，再比對本機物件。");
        // The editor's current build must hash-equal the stored draft. Any unsaved edit blocks
        // comparison.
        if(DataJson.Hash(Editor.Build())!=DataJson.Hash(property))
            throw new InvalidOperationException("房屋資料有尚未儲存的修改。請先儲存草稿，再比對，避免使用錯誤資料。");
        return (property,read.Snapshot);
    }
    /// <summary>
    /// Id, Facts and PortalExistingId together decide whether a stored comparison still matches. A
    /// change to any of them changes the hash.
    /// </summary>
    private string Comparison591Hash(PropertyDraft property)=>DataJson.Hash(new{property.Id,property.Facts,PortalExistingId});
    private string Require591Alias()
    {
        if(PortalTarget!=PropertyPortal.Sale591)throw new InvalidOperationException("這個入口用來連接 591。樂屋帳號連接功能仍在準備中。");
        return Portal591Accounts.Alias(PortalAccount);
    }
}
