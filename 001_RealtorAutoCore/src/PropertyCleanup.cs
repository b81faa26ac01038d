/*
 * Tracks the withdrawal of a disabled property from Marketplace listings and group shares in the
 * local SQLite store, and reports what is left to remove. Start cancels the property's tasks,
 * turns each live listing and group post it can tie to a plan into a deletion task through
 * Enqueue, and records a cleanup request whose requested_at becomes the cutoff; TrackLateReceipt
 * adds tasks for publishes reported after that cutoff. A deletion is closed through
 * RecordOwnerDeletionNotice or ArchiveSellerListing, which mark the listing Deleted or
 * SellerAbsent and move any pending restart's next_at to now. RequestRestartAfterCleanup ties a
 * restart to the current request timestamp, and RestartWaiting keeps it waiting until, among other
 * checks, the social result stored by SocialResult equals SocialClean and Remainders returns
 * nothing. Remainders, PendingListingStatus and Status read the same tables to build the progress
 * text.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace RealtorAuto.Core;

/// <summary>物件生命週期：把社團內容清理與啟用後清理接到同一個狀態。</summary>
public sealed class PropertyCleanup
{
    /// <summary>
    /// Store used to open connections and to locate the workspace folder; each public method opens
    /// and disposes its own connection rather than sharing one.
    /// </summary>
    private LocalStore store;

    /// <summary>
    /// Must stay identical to the literal inside the LIKE pattern of DispatchableListingState, and
    /// ListingTaskStatus uses it to decide whether a task is blocked, so changing one without the
    /// other makes the SQL and the status text disagree.
    /// </summary>
    public const string FacebookBlockedPrefix = "Facebook 此次未開放刪除。";
    /// <summary>
    /// SQL fragment spliced into queries whose FROM names TaskQueue without an alias. AND binds
    /// tighter than OR, so it accepts every Queued task, or an AccountHeld task whose error does
    /// not start with the blocked prefix; an AccountHeld task carrying that error is never
    /// dispatchable.
    /// </summary>
    internal const string DispatchableListingState = """
(TaskQueue.state='Queued' OR TaskQueue.state='AccountHeld'
    AND COALESCE(TaskQueue.error,'') NOT LIKE 'Facebook 此次未開放刪除。%')
""";
    // 只接受可證明的「使用者同步停止後的舊刊登」命中；保留檢查是硬邊界，不受列出順序影響。
    internal const string PriorityListingTask = """
(TaskQueue.kind='DeleteListing' AND TaskQueue.reshare_after_delete=0 AND EXISTS(
    SELECT 1 FROM CleanupTargets c JOIN DeletionTaskSources d ON d.task_id=c.task_id
    JOIN PublicationPlans p ON p.id=TaskQueue.plan_id
    JOIN PublicationSnapshots s ON s.id=p.snapshot_id
    JOIN MarketplaceListings l ON l.id=d.listing_id AND l.url=c.url
        AND l.account_id=p.account_id AND l.property_id=s.property_id
    JOIN PropertyAutomation a ON a.property_id=l.property_id AND a.enabled=0
    WHERE c.task_id=TaskQueue.id AND l.state NOT IN ('Deleted','SellerAbsent')
    AND EXISTS(SELECT 1 FROM PropertyCleanupRequests r WHERE r.property_id=l.property_id)
    AND NOT EXISTS(SELECT 1 FROM RemovedAccounts r WHERE r.account_id=p.account_id)
))
""";
    /// <summary>
    /// Stored as the RequestedActivations note by RequestRestartAfterCleanup.
    /// </summary>
    public const string RestartNote = "已安排清理完成後自動啟用。舊刊登仍待確認，物件目前停用。";
    /// <summary>
    /// RestartWaiting compares social_status with this exact text, so a restart proceeds only if
    /// SocialResult is called with it verbatim.
    /// </summary>
    public const string SocialClean = "IG／Threads 的原發布紀錄已全部核對並清理。";
    /// <summary>
    /// Saved as the error of the deletion task that ArchiveSellerListing cancels.
    /// </summary>
    public const string SellerAbsentNote = "賣家後台查無這筆原刊登。已封存原編號，Facebook 未回報刪除完成。";

    /// <summary>任一舊刊登刪除任務尚未完成、且舊刊登仍未刪除或封存時回傳 true。</summary>
    internal static bool HasOutstandingListing(SqliteConnection db, SqliteTransaction? tx, Guid property)
    {
        // Matches listings to tasks by URL through CleanupTargets rather than by source id, so any
        // unfinished DeleteListing task aimed at a live listing URL of this property counts,
        // whichever plan holds it.
        using var command = LocalStore.Command(db, tx, """
            SELECT 1 FROM CleanupTargets c JOIN TaskQueue t ON t.id=c.task_id JOIN MarketplaceListings l ON l.url=c.url
            WHERE t.kind='DeleteListing' AND t.state NOT IN ('Done','Cancelled') AND l.property_id=$p AND l.state NOT IN ('Deleted','SellerAbsent') LIMIT 1
            """, ("$p", property.ToString()));
        return command.ExecuteScalar() is not null;
    }

    /// <summary>本機跨行程暫停旗標。</summary>
    public bool DeletionsPaused
        => File.Exists(Path.Combine(store.Workspace, "pause-facebook-deletions"));

    /// <summary>完全綁定時回傳 Facebook 商品編號；清理網址與來源編號不符時回傳 null。</summary>
    public string? BoundListing(Guid task)
    {
        // The source id comes from DeletionTaskSources here, while the URL comes from Target,
        // which opens its own connection.
        using var db = store.Open();
        using var command = LocalStore.Command(db, null, "SELECT listing_id FROM DeletionTaskSources WHERE task_id=$id", ("$id", task.ToString()));
        var listing = command.ExecuteScalar() as string;
        var target = Target(task);
        var fromTarget = target is not null ? FacebookUrls.ListingId(target) : null;
        // With no cleanup URL the source id is returned as is, and may be null when the task has
        // no source row.
        if (target is null) return listing;
        // Example: source "123" and a URL whose id is "123" returns "123"; no source row also
        // returns the URL id; source "456" against "123", or a URL with no parsable id, returns
        // null.
        return fromTarget is not null && (listing is null || listing == fromTarget) ? fromTarget : null;
    }

    /// <summary>有刪除執行、清理目標或停用清理請求的舊刊登，阻擋同帳號重新刊登。</summary>
    public bool BlocksRelist(string account, string listing)
    {
        using var db = store.Open();
        // Any string with a non-digit character is treated as a manual record whose title sits
        // before the first U+001F separator. An empty string passes All and takes the id path
        // below.
        if (!listing.All(char.IsAsciiDigit))
        {
            // 人工紀錄只能在有刪除執行或停用清理請求時以標題比對；不能替未知商品建立身分。
            var key = TitleKey(listing.Split('\u001f')[0]);
            // Evidence rows are this account's listings that had a Whole or Listing deletion run,
            // or belong to a disabled property with a cleanup request; both the snapshot title and
            // the imported title are returned for comparison.
            using var evidence = LocalStore.Command(db, null, """
                SELECT json_extract(s.data_json,'$.title'),t.title FROM MarketplaceListings l
                JOIN PublicationSnapshots s ON s.id=l.snapshot_id LEFT JOIN MarketplaceImportTitles t ON t.listing_id=l.id
                WHERE l.account_id=$a AND (EXISTS(SELECT 1 FROM FacebookDeletionRuns d WHERE d.listing_id=l.id AND d.scope IN ('Whole','Listing'))
                OR EXISTS(SELECT 1 FROM PropertyCleanupRequests r JOIN PropertyAutomation f ON f.property_id=r.property_id
                    WHERE r.property_id=l.property_id AND f.enabled=0))
                """, ("$a", account));
            using var rows = evidence.ExecuteReader();
            while (rows.Read())
                if (key.Length == 0 || Enumerable.Range(0, 2).Any(i => !rows.IsDBNull(i) && TitleKey(rows.GetString(i)) == key))
                    return true;
            return false;
        }
        // Numeric ids block when the listing belongs to this account and had a Whole or Listing
        // deletion run, has a cleanup target in any state, or belongs to a disabled property with
        // a cleanup request.
        using var command = LocalStore.Command(db, null, """
            SELECT 1 FROM MarketplaceListings l WHERE l.id=$l AND l.account_id=$a AND (
            EXISTS(SELECT 1 FROM FacebookDeletionRuns r WHERE r.listing_id=l.id AND r.scope IN ('Whole','Listing'))
            OR EXISTS(SELECT 1 FROM CleanupTargets c WHERE c.url=l.url)
            OR EXISTS(SELECT 1 FROM PropertyCleanupRequests r JOIN PropertyAutomation f ON f.property_id=r.property_id
              WHERE r.property_id=l.property_id AND f.enabled=0))
            """, ("$l", listing), ("$a", account));
        return command.ExecuteScalar() is not null;
    }

    /// <summary>來自任務、紀錄或應有社團貼文藍圖；沒有永久網址或 Facebook 確認的一律列出。</summary>
    public CleanupRemainder[] Remainders(Guid property)
    {
        using var db = store.Open();
        // Runs outside a transaction; RestartWaiting calls the private overload with its own
        // transaction instead.
        return Remainders(db, null, property);
    }

    /// <summary>
    /// Works in two modes: without a cleanup request only tasks waiting on the user are listed;
    /// with one, every trace that cannot yet be shown deleted is listed.
    /// </summary>
    private static CleanupRemainder[] Remainders(SqliteConnection db, SqliteTransaction? tx, Guid property)
    {
        using var cleanupRequested = LocalStore.Command(db, tx,
            "SELECT 1 FROM PropertyCleanupRequests WHERE property_id=$p LIMIT 1",
            ("$p", property.ToString()));
        // No cleanup request: only DeleteGroupPost and DeleteListing tasks in NeedsUser or
        // AwaitingReview whose post or listing is still live are reported, and UNION drops
        // identical rows.
        if (cleanupRequested.ExecuteScalar() is null)
        {
            using var oneClick = LocalStore.Command(db, tx, """
                SELECT g.account_id,g.post_url,COALESCE(t.error,'原社團貼文的刪除待確認') FROM TaskQueue t
                JOIN GroupPosts g ON g.id=t.post_id WHERE g.property_id=$p AND t.kind='DeleteGroupPost'
                AND t.state IN ('NeedsUser','AwaitingReview') AND g.state!='Deleted'
                UNION SELECT p.account_id,l.url,COALESCE(t.error,'原 Marketplace 刊登的刪除待確認') FROM TaskQueue t
                JOIN PublicationPlans p ON p.id=t.plan_id JOIN DeletionTaskSources d ON d.task_id=t.id
                JOIN MarketplaceListings l ON l.id=d.listing_id WHERE l.property_id=$p AND t.kind='DeleteListing'
                AND t.state IN ('NeedsUser','AwaitingReview') AND l.state NOT IN ('Deleted','SellerAbsent')
                """, ("$p", property.ToString()));
            using var oneClickReader = oneClick.ExecuteReader();
            var result = new List<CleanupRemainder>();
            while (oneClickReader.Read())
                result.Add(new(oneClickReader.GetString(0), "原刊登", oneClickReader.GetString(1), oneClickReader.GetString(2)));
            return [.. result];
        }
        // Five branches feed the CTE: live group posts with their share kind; submitted shares
        // with no post URL unless a later native deletion run reported that group; groups selected
        // in a Whole run but never reported and not already covered by a live group post; live
        // listings with no open cleanup task; and open DeleteListing tasks of this property, with
        // the task id carried in entry_detail.
        using var command = LocalStore.Command(db, tx, """
            WITH remaining(account_id,kind,target,entry_detail) AS (
            SELECT g.account_id,
              COALESCE((SELECT COALESCE(k.kind,CASE WHEN b.listing_id IS NOT NULL THEN 'Native' END) FROM ActionIntents i
                LEFT JOIN FacebookShareKinds k ON k.intent_id=i.id LEFT JOIN NativeShareBaselines b ON b.account_id=i.account_id
                AND b.listing_id=g.listing_id AND b.submitted_at=i.submitted_at
                WHERE i.kind='Share' AND i.evidence_url=g.post_url AND i.account_id=g.account_id AND i.property_id=g.property_id LIMIT 1),'Unknown'),
              g.post_url,'未取得本位置的刪除回報' FROM GroupPosts g WHERE g.property_id=$p AND g.state!='Deleted'
            UNION ALL SELECT i.account_id,COALESCE(k.kind,CASE WHEN b.listing_id IS NOT NULL THEN 'Native' ELSE 'Unknown' END),
                COALESCE(i.evidence_url,'社團 '||i.group_id),'缺少可核對的貼文網址'
              FROM ActionIntents i LEFT JOIN ShareReceiptSources s ON s.intent_id=i.id LEFT JOIN FacebookShareKinds k ON k.intent_id=i.id
              LEFT JOIN NativeShareBaselines b ON b.account_id=i.account_id AND b.listing_id=s.listing_id AND b.submitted_at=i.submitted_at
              WHERE i.kind='Share' AND i.property_id=$p AND i.submitted_at IS NOT NULL AND i.evidence_url IS NULL
              AND NOT EXISTS(SELECT 1 FROM FacebookDeletionRuns r,json_each(r.reported) j WHERE r.listing_id=s.listing_id AND r.account_id=i.account_id
                AND COALESCE(k.kind,CASE WHEN b.listing_id IS NOT NULL THEN 'Native' END)='Native'
                AND i.submitted_at<=r.at AND json_extract(j.value,'$.groupId')=i.group_id
                AND (i.external_id IS NULL OR json_extract(j.value,'$.postUrl') LIKE '%/'||i.external_id||'/'))
            UNION ALL SELECT r.account_id,'Native',COALESCE(json_extract(j.value,'$.postUrl'),'社團 '||json_extract(j.value,'$.groupId')),
                '本次已勾選，未收到此位置的完成回報' FROM FacebookDeletionRuns r JOIN ActionIntents a ON a.id=r.intent_id,json_each(r.selected) j
              WHERE a.property_id=$p AND r.scope='Whole' AND json_extract(j.value,'$.groupId') IS NOT NULL AND NOT EXISTS(
                 SELECT 1 FROM json_each(r.reported) h WHERE json_extract(h.value,'$.groupId')=json_extract(j.value,'$.groupId'))
              AND NOT EXISTS(SELECT 1 FROM GroupPosts g WHERE g.account_id=r.account_id AND g.listing_id=r.listing_id AND g.group_id=json_extract(j.value,'$.groupId') AND g.post_url=json_extract(j.value,'$.postUrl') AND g.state!='Deleted')
            UNION ALL SELECT l.account_id,'Listing',l.url,'缺少可綁定這筆舊刊登的清理任務'
              FROM MarketplaceListings l WHERE l.property_id=$p AND l.state NOT IN ('Deleted','SellerAbsent') AND NOT EXISTS(
                  SELECT 1 FROM CleanupTargets c JOIN TaskQueue t ON t.id=c.task_id WHERE c.url=l.url AND t.state NOT IN ('Done','Cancelled'))
            UNION ALL SELECT i.account_id,'ListingTask',c.url,t.id
              FROM CleanupTargets c JOIN TaskQueue t ON t.id=c.task_id JOIN PublicationPlans i ON i.id=t.plan_id
              JOIN PublicationSnapshots s ON s.id=i.snapshot_id WHERE s.property_id=$p AND t.kind='DeleteListing' AND t.state NOT IN ('Done','Cancelled'))
            SELECT r.account_id,r.kind,r.target,r.entry_detail,t.state,t.error,i.submitted_at,h.reason,h.next_at,h.note,h.human_account
            FROM remaining r LEFT JOIN TaskQueue t ON r.kind='ListingTask' AND t.id=r.entry_detail
            LEFT JOIN ActionIntents i ON i.id=t.intent_id
            LEFT JOIN HeldFacebookAccounts h ON r.kind='ListingTask' AND h.id=r.account_id
            """, ("$p", property.ToString()));
        // The outer joins add task, intent and held-account columns only for ListingTask rows;
        // ListingTaskStatus reads them by name, so the aliases state, error, submitted_at, reason,
        // next_at, note and human_account must stay.
        using var reader = command.ExecuteReader();
        var total = new List<CleanupRemainder>();
        while (reader.Read())
        {
            var kind = reader.GetString(1);
            // Only ListingTask rows get composed status text; every other kind shows the fixed
            // detail from its branch, and an unknown share kind is labelled as an unknown source.
            total.Add(new(reader.GetString(0), kind switch
            {
                "Native" => "原生刊登位置",
                "Link" => "分享連結貼文",
                "Standalone" => "獨立圖文",
                "Listing" or "ListingTask" => "Marketplace",
                _ => "來源不明"
            }, reader.GetString(2), kind == "ListingTask" ? ListingTaskStatus(reader) : reader.GetString(3)));
        }
        return [.. total];
    }

    /// <summary>
    /// The store is the only state the instance holds.
    /// </summary>
    public PropertyCleanup(LocalStore store) => this.store = store;

    public bool IsPriorityListing(ScheduledTask task)
    {
        using var db = store.Open();
        // Called with running false, so Queued and dispatchable AccountHeld tasks that have no
        // intent also count.
        return IsPriorityListing(db, null, task.Id, task.PlanId);
    }

    internal static bool IsPriorityListing(SqliteConnection db, SqliteTransaction? tx, Guid task, Guid plan,
        bool running = false)
    {
        // With running true only a Running task qualifies; with false a task also qualifies when
        // it has no intent yet and passes DispatchableListingState. The task id and plan id must
        // both match.
        using var command = LocalStore.Command(db, tx, $"""
            SELECT 1 FROM TaskQueue WHERE id=$task AND plan_id=$plan AND {PriorityListingTask}
            AND (state='Running' OR ($running=0 AND intent_id IS NULL AND {DispatchableListingState}))
            """,
            ("$task", task.ToString()), ("$plan", plan.ToString()), ("$running", running ? 1 : 0));
        return command.ExecuteScalar() is not null;
    }

    public CleanupSummary Start(Guid propertyId, DateTimeOffset now, string member)
    {
        using var db = store.Open();
        // Task cancellation, target reading, enqueuing and the request upsert share one
        // transaction, so nothing is kept unless the commit at the end is reached.
        using var tx = db.BeginTransaction();
        LocalStore.CancelPropertyTasks(db, tx, propertyId);
        // Targets are live listings (tagged Publish) and live group posts (tagged Share). The plan
        // is taken from the newest Verified or Pending intent with the same account, snapshot,
        // kind, URL and group, where IS lets a null group match a listing; an imported listing can
        // instead reuse the plan of a completed Publish task that has no intent.
        using var cmd = LocalStore.Command(db, tx, """
            WITH Targets(kind,id,account_id,snapshot_id,group_id,url) AS (
              SELECT 'Publish',id,account_id,snapshot_id,NULL,url FROM MarketplaceListings WHERE property_id=$p AND state NOT IN ('Deleted','SellerAbsent')
              UNION ALL
              SELECT 'Share',id,account_id,snapshot_id,group_id,post_url FROM GroupPosts WHERE property_id=$p AND state!='Deleted')
            SELECT t.kind,t.id,t.group_id,t.url,
              COALESCE((SELECT i.plan_id FROM ActionIntents i JOIN PublicationPlans p ON p.id=i.plan_id
               WHERE i.property_id=$p AND i.account_id=t.account_id AND i.snapshot_id=t.snapshot_id AND i.kind=t.kind
                 AND i.evidence_url=t.url AND i.group_id IS t.group_id AND i.state IN ('Verified','Pending')
               ORDER BY i.created_at DESC LIMIT 1),
               (SELECT p.id FROM MarketplaceImports m JOIN PublicationPlans p ON p.account_id=m.account_id
                JOIN TaskQueue q ON q.plan_id=p.id WHERE t.kind='Publish' AND m.property_id=$p
                AND m.listing_id=t.id AND m.account_id=t.account_id AND p.snapshot_id=t.snapshot_id
                AND q.kind='Publish' AND q.state='Done' AND q.intent_id IS NULL LIMIT 1)),
              EXISTS(SELECT 1 FROM RemovedAccounts a WHERE a.account_id=t.account_id),
              t.account_id,t.snapshot_id,
              EXISTS(SELECT 1 FROM MarketplaceImports m JOIN PublicationSnapshots s ON s.id=t.snapshot_id
                WHERE t.kind='Publish' AND s.property_id=$p AND m.listing_id=t.id AND m.account_id=t.account_id AND m.property_id=$p)
            FROM Targets t
            """, ("$p", propertyId.ToString()));
        // Holds the targets that can be queued; Plan stays null only for imported listings, since
        // any other target without a plan is counted as blocked.
        var pending = new List<(ActionKind Kind, Guid? Plan, string Account, Guid Snapshot, string? Group, Guid? Post, string Url)>();
        var blocked = 0;
        using (var reader = cmd.ExecuteReader())
        {
            while (reader.Read())
            {
                var isPublish = reader.GetString(0) == "Publish";
                var originalListing = reader.GetString(1);
                var url = reader.GetString(3);
                // Precedence reads as removed account, or (no plan and not imported), or a listing
                // whose URL id differs from its stored id. Example: an imported listing with no
                // plan passes and later gets a plan from ImportedCleanupPlan.
                if (reader.GetBoolean(5) || (reader.IsDBNull(4) && !reader.GetBoolean(8)
                    || isPublish && FacebookUrls.ListingId(url) != originalListing))
                { blocked++; continue; }
                // For a group post, the id read from column 1 is the GroupPosts id and is kept as
                // the post; listings carry neither group nor post.
                pending.Add((isPublish ? ActionKind.DeleteListing : ActionKind.DeleteGroupPost,
                    reader.IsDBNull(4) ? null : Guid.Parse(reader.GetString(4)),
                    reader.GetString(6), Guid.Parse(reader.GetString(7)),
                    isPublish ? null : reader.GetString(2),
                    isPublish ? null : Guid.Parse(originalListing), url));
            }
        }
        foreach (var target in pending)
        {
            // A null plan only comes from an imported listing whose URL id was just checked to
            // equal its stored id, so ImportedCleanupPlan always gets a listing id here.
            var plan = target.Plan ?? ImportedCleanupPlan(db, tx, target.Snapshot, target.Account,
                target.Url, now);
            // Running this before Enqueue matters: a NeedsUser task cancelled here without a
            // submission no longer counts as present, so Enqueue queues a fresh task for the same
            // URL.
            if (target.Kind == ActionKind.DeleteListing) ReprioritizeUnsubmittedListing(db, tx, plan, target.Url, now);
            // The null-forgiving group is harmless for listings because the listing branch of
            // Enqueue never reads it.
            Enqueue(db, tx, plan, target.Kind, target.Group!, target.Post, target.Url, now);
        }
        // Publish and Share intents still in flight, or Pending without a post URL, are added to
        // the attention count rather than queued.
        using var stillRunning = LocalStore.Command(db, tx, """
            SELECT COUNT(*) FROM ActionIntents WHERE property_id=$p AND kind IN ('Publish','Share')
            AND (state IN ('Unknown','InFlight','Submitted') OR state='Pending' AND evidence_url IS NULL)
            """, ("$p", propertyId.ToString()));
        blocked += Convert.ToInt32(stillRunning.ExecuteScalar());
        // The upsert rewrites requested_at to now, which becomes the cutoff that PendingCutoff,
        // SocialResult, TrackLateReceipt and RestartWaiting compare against; social checking is
        // reset to pending.
        LocalStore.Execute(db, tx, """
            INSERT INTO PropertyCleanupRequests(member_id,property_id,requested_at,social_pending,social_status,attention)
            VALUES($m,$p,$at,1,'正在核對 IG／Threads 的原發布紀錄。',$attention)
            ON CONFLICT(member_id,property_id) DO UPDATE SET requested_at=excluded.requested_at,
                social_pending=1,social_status=excluded.social_status,attention=excluded.attention
            """, ("$m", member), ("$p", propertyId.ToString()), ("$at", LocalStore.Ms(now)), ("$attention", blocked));
        tx.Commit();
        // Counts are of targets handed to Enqueue, which can skip one that is already present, so
        // they can exceed the tasks actually created.
        return new(
            pending.Count(t => t.Kind == ActionKind.DeleteListing),
            pending.Count(t => t.Kind == ActionKind.DeleteGroupPost), blocked);
    }

    // 匯入舊刊登時尚無本機任務 ID；重用同一原編號與 URL 的計畫，否則建立已取消的清理計畫。
    private static Guid ImportedCleanupPlan(SqliteConnection db, SqliteTransaction tx, Guid snapshot, string account,
        string url, DateTimeOffset now)
    {
        // Reuses the newest plan on this account that already has a DeleteListing task with the
        // same target URL and source id.
        using var command = LocalStore.Command(db, tx, """
            SELECT p.id FROM PublicationPlans p JOIN TaskQueue q ON q.plan_id=p.id
            JOIN CleanupTargets c ON c.task_id=q.id JOIN DeletionTaskSources d ON d.task_id=q.id
            WHERE p.account_id=$a AND q.kind='DeleteListing' AND c.url=$url AND d.listing_id=$listing
            ORDER BY p.created_at DESC LIMIT 1
            """, ("$a", account), ("$url", url), ("$listing", FacebookUrls.ListingId(url)!));
        if (command.ExecuteScalar() is string existing) return Guid.Parse(existing);
        // Otherwise a plan with no steps is stored as cancelled, with created, confirmed and
        // started all set to now, so the cleanup task queued next has a plan id to reference.
        var plan = new PublicationPlan(Guid.NewGuid(), snapshot, account, [], now, now);
        LocalStore.Execute(db, tx, """
            INSERT INTO PublicationPlans(id,snapshot_id,account_id,created_at,confirmed_at,started_at,cancelled,data_json)
            VALUES($id,$s,$a,$at,$at,$at,1,$json)
            """, ("$id", plan.Id.ToString()), ("$s", snapshot.ToString()), ("$a", account),
                ("$at", LocalStore.Ms(now)), ("$json", DataJson.Serialize(plan)));
        return plan.Id;
    }

    /// <summary>尚未送出的舊刊登刪除任務提前到現在；未送出且待使用者處理的舊任務改為取消。</summary>
    private static void ReprioritizeUnsubmittedListing(SqliteConnection db, SqliteTransaction tx, Guid plan, string url,
        DateTimeOffset now)
    {
        // First statement: Queued or AccountHeld tasks with no intent for this URL and source id
        // keep the earlier of their not_before and now, and lose their error. Second: NeedsUser
        // tasks are cancelled only if nothing was ever submitted, either no intent or a matching
        // Failed intent with no submission time, the listing is still live, no deletion run exists
        // for it, and no other task submitted a deletion for that account and property.
        LocalStore.Execute(db, tx, $"""
            UPDATE TaskQueue AS q SET not_before=MIN(not_before,$now),error=NULL
            WHERE q.plan_id=$plan AND q.kind='DeleteListing' AND q.reshare_after_delete=0
              AND q.state IN ('Queued','AccountHeld') AND q.intent_id IS NULL
              AND EXISTS(SELECT 1 FROM CleanupTargets c JOIN DeletionTaskSources d ON d.task_id=c.task_id
                WHERE c.task_id=q.id AND c.url=$url AND d.listing_id=$listing);
            UPDATE TaskQueue AS q SET state='Cancelled'
            WHERE q.plan_id=$plan AND q.kind='DeleteListing' AND q.reshare_after_delete=0 AND q.state='NeedsUser'
              AND EXISTS(SELECT 1 FROM CleanupTargets c JOIN DeletionTaskSources d ON d.task_id=c.task_id
                JOIN MarketplaceListings l ON l.id=d.listing_id LEFT JOIN ActionIntents i ON i.id=q.intent_id
                WHERE c.task_id=q.id AND c.url=$url AND l.url=$url AND l.id=$listing AND l.state NOT IN ('Deleted','SellerAbsent')
                AND (q.intent_id IS NULL OR i.state='Failed' AND i.submitted_at IS NULL AND l.account_id=i.account_id
                    AND i.property_id=l.property_id AND i.kind=q.kind AND i.plan_id=q.plan_id)
                AND NOT EXISTS(SELECT 1 FROM FacebookDeletionRuns r WHERE r.listing_id=l.id AND r.account_id=l.account_id)
                AND NOT EXISTS(SELECT 1 FROM TaskQueue other JOIN ActionIntents sent ON sent.id=other.intent_id
                  LEFT JOIN DeletionTaskSources src ON src.task_id=other.id
                  WHERE sent.account_id=l.account_id AND sent.property_id=l.property_id AND sent.kind=q.kind
                    AND sent.submitted_at IS NOT NULL AND (src.listing_id=l.id OR src.listing_id IS NULL)))
            """, ("$plan", plan.ToString()), ("$url", url),
            ("$listing", FacebookUrls.ListingId(url)!), ("$now", LocalStore.Ms(now)));
    }

    private static void Enqueue(SqliteConnection db, SqliteTransaction tx, Guid plan, ActionKind kind, string group,
        Guid? post, string url, DateTimeOffset now)
    {
        // Listing deletions are deduplicated across every plan of the target plan's account, not
        // only the given plan.
        if (kind == ActionKind.DeleteListing)
        {
            var listing = FacebookUrls.ListingId(url);
            // Present means a non-cancelled task, or a cancelled one whose intent was submitted,
            // holding this source id or URL, or a Whole deletion run already recorded for the
            // listing on this account.
            using var present = LocalStore.Command(db, tx, """
                SELECT 1 FROM DeletionTaskSources d JOIN TaskQueue q ON q.id=d.task_id
                JOIN PublicationPlans p ON p.id=q.plan_id JOIN PublicationPlans target ON target.id=$plan AND target.account_id=p.account_id
                LEFT JOIN ActionIntents i ON i.id=q.intent_id
                WHERE d.listing_id=$listing AND q.kind='DeleteListing' AND (q.state!='Cancelled' OR i.submitted_at IS NOT NULL)
                UNION ALL SELECT 1 FROM CleanupTargets c JOIN TaskQueue q ON q.id=c.task_id
                  JOIN PublicationPlans p ON p.id=q.plan_id JOIN PublicationPlans target ON target.id=$plan AND target.account_id=p.account_id
                  LEFT JOIN ActionIntents i ON i.id=q.intent_id
                  WHERE c.url=$url AND q.kind='DeleteListing' AND (q.state!='Cancelled' OR i.submitted_at IS NOT NULL)
                UNION ALL SELECT 1 FROM FacebookDeletionRuns r JOIN PublicationPlans p ON p.id=$plan
                  WHERE r.account_id=p.account_id AND r.listing_id=$listing AND r.scope='Whole' LIMIT 1
                """, ("$listing", listing!), ("$plan", plan.ToString()), ("$url", url));
            // A URL without a listing id is skipped without error.
            if (listing is null || present.ExecuteScalar() is not null) return;
            var taskId = Guid.NewGuid().ToString();
            // The task is due now with no jitter; the positional inserts assume
            // DeletionTaskSources and CleanupTargets list the task id first.
            LocalStore.Execute(db, tx, """
                INSERT INTO TaskQueue(id,plan_id,kind,state,not_before,jitter_seconds,reshare_after_delete)
                    VALUES($id,$plan,'DeleteListing','Queued',$at,0,0);
                INSERT INTO DeletionTaskSources VALUES($id,$listing);
                INSERT INTO CleanupTargets VALUES($id,$url);
                """, ("$id", taskId), ("$plan", plan.ToString()), ("$listing", listing), ("$url", url),
                ("$at", LocalStore.Ms(now)));
            return;
        }
        // Other kinds are deduplicated only within the same plan, kind and URL, counting cancelled
        // tasks only when their intent was submitted.
        using var duplicate = LocalStore.Command(db, tx, """
            SELECT 1 FROM CleanupTargets c JOIN TaskQueue t ON t.id=c.task_id
            WHERE t.plan_id=$plan AND t.kind=$kind AND c.url=$url AND (t.state!='Cancelled' OR EXISTS(SELECT 1 FROM ActionIntents i WHERE i.id=t.intent_id AND i.submitted_at IS NOT NULL)) LIMIT 1
            """, ("$plan", plan.ToString()), ("$kind", kind.ToString()), ("$url", url));
        if (duplicate.ExecuteScalar() is not null) return;
        SchedulerQueue.Add(db, tx, plan, kind, group, post, now, reshareAfterDelete: false);
        // Attaches the URL to every open task of this plan, kind and post, including tasks that
        // existed before; OR IGNORE keeps any existing row for a task.
        LocalStore.Execute(db, tx, """
            INSERT OR IGNORE INTO CleanupTargets(task_id,url)
            SELECT id,$url FROM TaskQueue WHERE plan_id=$plan AND kind=$kind AND post_id IS $post
              AND reshare_after_delete=0 AND state IN ('Queued','AccountHeld','Running','NeedsUser','AwaitingReview')
            """, ("$url", url), ("$plan", plan.ToString()), ("$kind", kind.ToString()),
            ("$post", post?.ToString()));
        if (kind != ActionKind.DeleteGroupPost) return;
        // Cleanup group-post deletions that are Queued or AccountHeld are moved straight to
        // NeedsUser, which is what places them in the waiting list of Remainders. A null post
        // matches no row because post_id=NULL is never true.
        LocalStore.Execute(db, tx, """
            UPDATE TaskQueue SET state='NeedsUser',error='待清理：未取得原生位置的刪除回報。'
            WHERE plan_id=$plan AND post_id=$post AND state IN ('Queued','AccountHeld') AND id IN(SELECT task_id FROM CleanupTargets)
            """, ("$plan", plan.ToString()), ("$post", post?.ToString()));
    }

    /// <summary>停用清理請求之後才回報的發布／分享，補排對應的刪除任務。</summary>
    internal static void TrackLateReceipt(SqliteConnection db, SqliteTransaction tx, ActionIntent intent,
        string url, Guid? post, DateTimeOffset now)
    {
        // Only reacts when the cleanup request came at or after the intent was created, the
        // property is disabled and the account is not removed. Example: intent created 10:00 and
        // request at 10:05 queues a deletion; a request at 09:50 does not.
        using var cleanup = LocalStore.Command(db, tx, """
            SELECT 1 FROM PropertyCleanupRequests c JOIN PropertyAutomation a ON c.property_id=a.property_id
            WHERE c.property_id=$p AND c.requested_at>=$started AND a.enabled=0
              AND NOT EXISTS(SELECT 1 FROM RemovedAccounts WHERE account_id=$account) LIMIT 1
            """, ("$p", intent.PropertyId.ToString()), ("$started", LocalStore.Ms(intent.CreatedAt)),
            ("$account", intent.AccountId));
        if (cleanup.ExecuteScalar() is null) return;
        // A null post means a listing, and the group id is then ignored by Enqueue.
        Enqueue(db, tx, intent.PlanId, post is null ? ActionKind.DeleteListing : ActionKind.DeleteGroupPost,
            intent.GroupId!, post, url, now);
    }

    /// <summary>物件已停用且有清理請求，尚未安排清理後啟用。</summary>
    public bool HasStoppedRequest(Guid property, string member)
    {
        using var db = store.Open();
        // Limited to this member's request and to properties that have no after-cleanup activation
        // yet.
        using var command = LocalStore.Command(db, null, """
            SELECT 1 FROM PropertyCleanupRequests r JOIN PropertyAutomation a ON a.property_id=r.property_id
            WHERE r.property_id=$p AND r.member_id=$m AND a.enabled=0
            AND NOT EXISTS(SELECT 1 FROM AfterCleanupActivations w WHERE w.property_id=r.property_id)
            """, ("$p", property.ToString()), ("$m", member));
        return command.ExecuteScalar() is not null;
    }

    /// <summary>停用清理請求仍有效時安排清理完成後自動啟用；已有安排則更新。</summary>
    public bool RequestRestartAfterCleanup(Guid property, string member, DateTimeOffset now)
    {
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        // Requires this member's request, a property that is not archived, disabled and not
        // removed; requested_at is read back as the cut.
        using var command = LocalStore.Command(db, tx, """
            SELECT r.requested_at FROM PropertyCleanupRequests r JOIN Properties p ON p.id=r.property_id AND p.archived=0
            JOIN PropertyAutomation a ON a.property_id=p.id AND a.enabled=0
            WHERE r.member_id=$m AND p.id=$p AND NOT EXISTS(SELECT 1 FROM RemovedProperties d WHERE d.property_id=p.id)
            """, ("$p", property.ToString()), ("$m", member));
        // Returns false, leaving the transaction uncommitted, when no such request exists.
        if (command.ExecuteScalar() is not long cut) return false;
        // Both upserts key on property, so a later call replaces the member, note and cut.
        // AfterCleanupActivations keeps the request timestamp, which RestartWaiting must find
        // unchanged: a new Start rewrites requested_at and the restart stays waiting until this is
        // called again.
        LocalStore.Execute(db, tx, """
            INSERT INTO RequestedActivations(property_id,member,note,next_at) VALUES($p,$m,$note,$at)
                ON CONFLICT(property_id) DO UPDATE SET member=$m,note=$note,next_at=$at;
            INSERT INTO AfterCleanupActivations(property_id,member,requested_at) VALUES($p,$m,$cut)
                ON CONFLICT(property_id) DO UPDATE SET member=$m,requested_at=$cut
            """, ("$p", property.ToString()), ("$m", member), ("$note", RestartNote),
            ("$at", LocalStore.Ms(now)), ("$cut", cut));
        tx.Commit();
        return true;
    }

    internal static bool RestartWaiting(SqliteConnection db, SqliteTransaction? tx, Guid property)
    {
        // Yields 1 only when the request with the stored cut has finished social checking with the
        // clean text, no listing is live, and no Publish or Share intent is in flight; a submitted
        // share stops counting once its post URL appears as a Deleted group post.
        using var command = LocalStore.Command(db, tx, """
            SELECT EXISTS(SELECT 1 FROM PropertyCleanupRequests r WHERE r.property_id=w.property_id AND r.member_id=w.member
                AND r.requested_at=w.requested_at AND r.social_pending=0 AND r.social_status=$clean)
              AND NOT EXISTS(SELECT 1 FROM MarketplaceListings l WHERE l.property_id=w.property_id AND l.state NOT IN ('Deleted','SellerAbsent'))
              AND NOT EXISTS(SELECT 1 FROM ActionIntents i WHERE i.property_id=w.property_id AND i.kind IN ('Publish','Share')
                AND (i.state IN ('Unknown','InFlight','Submitted') OR i.state='Pending' AND i.evidence_url IS NULL)
                AND (i.kind='Publish' OR i.submitted_at IS NULL OR i.evidence_url IS NOT NULL AND NOT EXISTS(
                    SELECT 1 FROM GroupPosts g WHERE g.account_id=i.account_id AND g.property_id=i.property_id
                    AND g.post_url=i.evidence_url AND g.state='Deleted')))
            FROM AfterCleanupActivations w WHERE w.property_id=$p
            """, ("$p", property.ToString()), ("$clean", SocialClean));
        // No activation row gives no scalar and returns false. A 0 returns true. A 1 still returns
        // true while Remainders lists anything, for example one group post left live.
        return command.ExecuteScalar() is long value && (value == 0 || Remainders(db, tx, property).Length != 0);
    }

    /// <summary>Facebook 只回報商品已刪除但不能開啟原刊登時，登記同編號、同原文的使用者確認。</summary>

    public void RecordOwnerDeletionNotice(string member, Guid property, string account, string url,
        string enteredId, string notice, DateTimeOffset now)
    {
        // The entered id is trimmed and must equal the id parsed from the selected URL; a URL with
        // no id always fails.
        var listing = FacebookUrls.ListingId(url);
        if (listing is null || enteredId.Trim() != listing)
            throw new InvalidOperationException("通知的商品編號與所選舊刊登不同。");
        // TrimEnd strips every trailing mark, so a notice ending in "!!" or "。." still matches;
        // the comparison ignores case.
        var normalized = notice.Trim().TrimEnd('。', '！', '!', '.');
        string[] accepted = ["Marketplace 刊登已刪除",
            "此商品已刪除",
            "商品已刪除",
            "已刪除商品",
            "已從 Marketplace 刪除",
            "Marketplace：已刪除",
            "Listing deleted from Marketplace",
            "Deleted from Marketplace"];
        if (!accepted.Contains(normalized, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("請登記 Facebook 明確回報這筆商品已刪除的原文。「無法購買」或找不到商品時，請保留待確認。");
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        // The task must be an open DeleteListing task awaiting the user, bound to this listing's
        // id and URL, on this account and property, with the property disabled and this member's
        // cleanup request present; with several matches ExecuteScalar takes the first.
        using var command = LocalStore.Command(db, tx, """
            SELECT t.id FROM CleanupTargets c JOIN TaskQueue t ON t.id=c.task_id
            JOIN DeletionTaskSources d ON d.task_id=t.id JOIN MarketplaceListings l ON l.id=d.listing_id
            JOIN PublicationPlans p ON p.id=t.plan_id JOIN PublicationSnapshots s ON s.id=p.snapshot_id
            JOIN PropertyAutomation a ON a.property_id=l.property_id AND a.enabled=0
            JOIN PropertyCleanupRequests r ON r.property_id=a.property_id AND r.member_id=$m
            WHERE s.property_id=$p AND l.property_id=$p AND l.account_id=$a AND p.account_id=$a
              AND l.id=$l AND l.url=$url AND c.url=l.url AND l.state NOT IN ('Deleted','SellerAbsent')
              AND t.kind='DeleteListing' AND t.reshare_after_delete=0 AND t.state IN ('NeedsUser','AwaitingReview')
            """, ("$p", property.ToString()), ("$a", account), ("$l", listing), ("$url", url), ("$m", member));
        if (command.ExecuteScalar() is not string task)
            throw new InvalidOperationException("這筆舊刊登的狀態已變更，請查看最新進度。");
        // Stores the trimmed original notice, not the normalized one; the intent is verified only
        // while still Unknown, and next_at moves to now only when an after-cleanup activation
        // exists for the property.
        LocalStore.Execute(db, tx, """
            INSERT INTO OwnerListingDeletionReceipts(task_id,listing_id,member,recorded_at,completion_notice) VALUES($task,$l,$m,$at,$notice);
            UPDATE MarketplaceListings SET state='Deleted',last_checked_at=$at WHERE id=$l AND account_id=$a AND property_id=$p;
            UPDATE ActionIntents SET state='Verified',evidence_url=$url,external_id=$l,error=$reason
              WHERE id=(SELECT intent_id FROM TaskQueue WHERE id=$task) AND property_id=$p AND account_id=$a AND kind='DeleteListing' AND state='Unknown';
            UPDATE TaskQueue SET state='Done',error=$reason WHERE id=$task;
            UPDATE RequestedActivations SET next_at=$at WHERE property_id=$p AND member=$m
              AND property_id IN (SELECT property_id FROM AfterCleanupActivations);
            """, ("$task", task), ("$l", listing), ("$m", member), ("$at", LocalStore.Ms(now)), ("$notice", notice.Trim()),
            ("$a", account), ("$p", property.ToString()), ("$url", url), ("$reason", "使用者已核對原商品編號並登記 Facebook 的刪除完成通知。"));
        tx.Commit();
    }

    public Guid[] Pending(string member)
    {
        using var db = store.Open();
        // Lists this member's properties whose social check is still pending, including those that
        // SocialResult set to retry.
        using var command = LocalStore.Command(db, null,
            "SELECT property_id FROM PropertyCleanupRequests WHERE member_id=$m AND social_pending=1",
            ("$m", member));
        using var reader = command.ExecuteReader();
        var result = new List<Guid>();
        while (reader.Read()) result.Add(Guid.Parse(reader.GetString(0)));
        return [.. result];
    }

    public DateTimeOffset? PendingCutoff(string member, Guid property)
    {
        using var db = store.Open();
        // Returns null once the check is no longer pending; the value is the cutoff SocialResult
        // must echo back.
        using var command = LocalStore.Command(db, null,
            "SELECT requested_at FROM PropertyCleanupRequests WHERE member_id=$m AND property_id=$p AND social_pending=1",
            ("$m", member), ("$p", property.ToString()));
        return command.ExecuteScalar() is long value ? LocalStore.At(value) : null;
    }

    /// <summary>寫入 IG／Threads 核對結果；需重試時保留待處理。</summary>
    public void SocialResult(string member, Guid property, DateTimeOffset cutoff, bool retry, string status)
    {
        using var db = store.Open();
        // Matches requested_at exactly, so a result computed for an older cutoff updates nothing
        // after Start has run again; retry true keeps the request pending.
        LocalStore.Execute(db, null, """
            UPDATE PropertyCleanupRequests SET social_pending=$retry,social_status=$status WHERE member_id=$m AND property_id=$p AND requested_at=$at
            """, ("$m", member), ("$p", property.ToString()), ("$at", LocalStore.Ms(cutoff)),
            ("$retry", retry ? 1 : 0), ("$status", status));
    }

    /// <summary>畫面狀態只回頭查仍影響物件清理的 Marketplace 舊刊登。</summary>
    public string PendingListingStatus(string member, Guid? property, Func<string, string> accountName, bool activeOnly = false)
    {
        using var db = store.Open();
        // Each row is an open DeleteListing cleanup task whose source listing is live and matches
        // the URL, account and property; Unconfirmed is also listed, and activeOnly keeps only
        // Queued, AccountHeld and Running.
        using var command = LocalStore.Command(db, null, $"""
            SELECT json_extract(prop.data_json,'$.facts.title') title,
                p.account_id,r.property_id,d.listing_id,t.state,t.error,i.submitted_at,h.reason,h.next_at,h.note,h.human_account
            FROM CleanupTargets ct JOIN TaskQueue t ON t.id=ct.task_id AND t.kind='DeleteListing'
            JOIN PublicationPlans p ON p.id=t.plan_id JOIN PublicationSnapshots s ON s.id=p.snapshot_id
            JOIN PropertyCleanupRequests r ON r.property_id=s.property_id JOIN Properties prop ON prop.id=r.property_id
            JOIN DeletionTaskSources d ON d.task_id=t.id JOIN MarketplaceListings l ON l.id=d.listing_id
                AND l.property_id=r.property_id AND l.account_id=p.account_id AND l.url=ct.url AND l.state NOT IN ('Deleted','SellerAbsent')
            LEFT JOIN ActionIntents i ON i.id=t.intent_id LEFT JOIN HeldFacebookAccounts h ON h.id=p.account_id
            WHERE r.member_id=$m AND ($p IS NULL OR r.property_id=$p)
                AND t.state IN ('Queued','AccountHeld','Running','NeedsUser','Unconfirmed','AwaitingReview')
                AND ($active=0 OR t.state IN ('Queued','AccountHeld','Running'))
            ORDER BY r.requested_at DESC,r.property_id,p.account_id
            """,
            ("$m", member), ("$p", property?.ToString()), ("$active", activeOnly ? 1 : 0));
        using var reader = command.ExecuteReader();
        var lines = new List<string>(); string? heading = null;
        while (reader.Read())
        {
            var listingProperty = reader.GetString(2);
            // A heading is added only when all properties are listed and the property id changes,
            // which relies on the ORDER BY keeping each property's rows together.
            if (property is null && heading != listingProperty) lines.Add("下架清理 · " + reader.GetString(0));
            heading = listingProperty;
            lines.Add($"{accountName(reader.GetString(1))} · 商品 {reader.GetString(3)} · {ListingTaskStatus(reader)}");
        }
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Reads columns by name, so any query passed here must select state, error, submitted_at,
    /// reason, note, human_account and next_at with those aliases.
    /// </summary>
    private static string ListingTaskStatus(SqliteDataReader reader)
    {
        var state = reader.GetString(reader.GetOrdinal("state"));
        // NULL columns come back as DBNull, so as string yields null and is long fails for them.
        var error = reader["error"] as string;
        var blocked = error?.StartsWith(FacebookBlockedPrefix, StringComparison.Ordinal) == true;
        // A recorded submission wins over every other state; the blocked error is appended when
        // present. Times are shown in TaiwanClock.Zone.
        if (reader["submitted_at"] is long submitted) return
            $"已記錄刪除提交（{TimeZoneInfo.ConvertTime(LocalStore.At(submitted), TaiwanClock.Zone):MM/dd HH:mm:ss}），尚無明確完成回報。" + (blocked ? error : "");
        // A held-account reason plus Queued, or AccountHeld without the blocked prefix, reports
        // priority queuing; AND binds tighter than ||.
        if (reader["reason"] is string && (state == "Queued" || state == "AccountHeld" && !blocked))
            return "尚未送出刪除。已排入優先清理，將以原帳號確認 Facebook 是否允許刪除。" + FacebookRecoveryQueue.DisplayNote(reader["note"] as string);
        var reason = reader["reason"] as string;
        // NeedsUser with a held-account reason is reported as not sent when the error is blocked
        // or equals the pause reason; guidance then prefers the human-account step, then a future
        // next_at, then waiting for the workbench.
        if (reason is not null && state == "NeedsUser" && (blocked || error != null && error
                == FacebookAccountPause.Read(reason)?.Reason))
            return "尚未送出刪除。" + error +
                FacebookRecoveryQueue.DisplayNote(reader["note"] as string) +
                (reader["human_account"] is string ? "請到「我的」查看 Facebook 要求的步驟。" :
                reader["next_at"] is long next && next > LocalStore.Ms(DateTimeOffset.UtcNow)
                    ? $"工作台最早於 {TimeZoneInfo.ConvertTime(LocalStore.At(next), TaiwanClock.Zone):MM/dd HH:mm:ss} 自動確認。"
                    : "等待工作台確認帳號狀態。");
        // Any remaining state falls through to matching on known error texts, ending with the
        // generic pending text plus the error.
        return state switch
        {
            "AccountHeld" => "尚未送出刪除。帳號已確認受限，解除後會重新排入優先清理。" +
                FacebookRecoveryQueue.DisplayNote(reader["note"] as string),
            "Queued" => "已排入優先清理，尚未送出刪除。",
            "Running" => "正在處理原刊登。",
            _ when error == "Facebook 沒有列出可確認的刪除位置，已保留待清理。" =>
                "尚未送出刪除。Facebook 確認視窗中的刊登範圍無法核對，已保留原刊登。",
            _ when error?.StartsWith("這一筆賣家商品") == true =>
                "賣家清單找不到能核對原編號的商品。尚未送出刪除，已保留待處理。",
            _ when error?.StartsWith("這一筆商品的更多選項") == true =>
                "尚未送出刪除，找不到這筆刊登的操作選單。",
            _ => "尚待清理。" + error
        };
    }

    public string Status(string member, Guid property, bool paused, Func<string, string>? accountName = null)
    {
        using var db = store.Open();
        // Columns are social status, attention count, live listing count, live group post count
        // and the most urgent open cleanup-task state, with Running ahead of NeedsUser ahead of
        // the rest.
        using var info = LocalStore.Command(db, null, """
            SELECT social_status,attention,
              (SELECT COUNT(*) FROM MarketplaceListings WHERE property_id=$p AND state NOT IN ('Deleted','SellerAbsent')),
              (SELECT COUNT(*) FROM GroupPosts WHERE property_id=$p AND state!='Deleted'),
              (SELECT t.state FROM TaskQueue t JOIN CleanupTargets c ON c.task_id=t.id
               JOIN PublicationPlans plan ON plan.id=t.plan_id JOIN PublicationSnapshots s ON s.id=plan.snapshot_id
               WHERE s.property_id=$p AND t.state IN ('Running','Queued','AccountHeld','NeedsUser','AwaitingReview')
               ORDER BY CASE t.state WHEN 'Running' THEN 0 WHEN 'NeedsUser' THEN 1 ELSE 2 END LIMIT 1)
            FROM PropertyCleanupRequests WHERE member_id=$m AND property_id=$p
            """, ("$m", member), ("$p", property.ToString()));
        using var reader = info.ExecuteReader();
        // Without this member's request there is no row and the status is empty.
        if (!reader.Read()) return "";

        var removal = ArchivedSellerStatus(db, property, accountName ?? (id => id));
        using var active = LocalStore.Command(db, null, "SELECT enabled FROM PropertyAutomation WHERE property_id=$p",
            ("$p", property.ToString()));
        // Archived listings on an enabled property replace the progress text with the archive
        // lines alone; a property without an automation row falls through.
        if (removal.Length > 0 && active.ExecuteScalar() is long enabled && enabled == 1)
            return "物件已重新啟用。舊刊登處理紀錄保留如下。" + Environment.NewLine + removal;

        var listings = reader.GetInt32(2);
        var posts = reader.GetInt32(3);
        var runningState = reader.IsDBNull(4) ? "" : reader.GetString(4);
        // Queued and AccountHeld both show as queued; no open task shows as awaiting verification.
        var phase = runningState switch
        {
            "Running" => "正在清理",
            "NeedsUser" => "待清理",
            "AwaitingReview" => "等待平台確認",
            _ when runningState.Length > 0 => "已排入清理",
            _ => "待核對"
        };
        var summary = listings + posts == 0
            ? "本機目前沒有尚待刪除的已知刊登網址。"
            : $"{phase} · Marketplace {listings} 筆、社團分享 {posts} 筆。";
        // The paused note is only added while something is still live.
        if (paused && listings + posts > 0) summary += " 一般排程已暫停，手動清理仍可處理。";
        // The attention count is the blocked total stored by Start.
        if (reader.GetInt32(1) > 0) summary += $" 另有 {reader.GetInt32(1)} 筆需核對原帳號或發布結果。";
        // Shows only the newest deletion run reached through an intent of this property.
        using var diagnostics = LocalStore.Command(db, null,
            "SELECT r.account_id,r.listing_id,r.detail FROM FacebookDeletionRuns r JOIN ActionIntents i ON i.id=r.intent_id WHERE i.property_id=$p ORDER BY at DESC LIMIT 1",
            ("$p", property.ToString()));
        using var recent = diagnostics.ExecuteReader();
        var diagnostic = !recent.Read() ? null : $"最近一次刪除紀錄 · {accountName?.Invoke(recent.GetString(0)) ?? recent.GetString(0)} · 商品 {recent.GetString(1)} · {recent.GetString(2)}";
        // Opens a second connection while the reader above is still open.
        var pending = PendingListingStatus(member, property, accountName ?? (id => id));
        if (pending.Length > 0) summary += Environment.NewLine + pending;
        // Order: summary, pending task lines, archived listings, latest run, then the social
        // status last.
        return summary + (removal.Length == 0 ? "" : Environment.NewLine + removal)
            + (diagnostic is null ? "" : Environment.NewLine + diagnostic)
            + Environment.NewLine + reader.GetString(0);
    }

    public string? Target(Guid? task, Guid? intent = null)
    {
        // With both ids null nothing is queried. Otherwise the first URL of a task matching either
        // id is returned; a null intent never matches because intent_id=NULL is false.
        if (task is null && intent is null) return null;
        using var db = store.Open();
        using var command = LocalStore.Command(db, null, """
            SELECT c.url FROM CleanupTargets c JOIN TaskQueue t ON t.id=c.task_id
            WHERE t.id=$task OR t.intent_id=$intent
            """, ("$task", task?.ToString()), ("$intent", intent?.ToString()));
        return command.ExecuteScalar() as string;
    }

    public PublicationPlan? OriginalPlan(ScheduledTask task)
    {
        using var db = store.Open();
        // Yields the plan only for a delete task that has a cleanup target, is not a reshare, and
        // whose account is not removed.
        return LocalStore.ReadJson<PublicationPlan>(db, null, """
            SELECT p.data_json FROM PublicationPlans p JOIN TaskQueue t ON p.id=t.plan_id
            JOIN CleanupTargets c ON c.task_id=t.id WHERE t.id=$id AND t.plan_id=$plan
              AND t.kind IN ('DeleteListing','DeleteGroupPost') AND t.reshare_after_delete=0
              AND NOT EXISTS(SELECT 1 FROM RemovedAccounts a WHERE a.account_id=p.account_id)
            """, ("$id", task.Id.ToString()), ("$plan", task.PlanId.ToString()));
    }

    /// <summary>帳號自己的商品清單缺少原編號時封存證明；呼叫端必須先確認 Facebook 回傳檢視的時間。</summary>
    public void RecordSellerAbsence(string member, Guid property, string account, string url,
        DateTimeOffset observed, DateTimeOffset now)
        => ArchiveSellerListing(member, property, account, url, null, observed, now);

    /// <summary>執行中的刪除任務在賣家清單查無原編號時封存。</summary>
    public void RecordSellerAbsence(Guid runningTask, Guid property, string account, string url, DateTimeOffset now)
        => ArchiveSellerListing(null, property, account, url, runningTask, now, now);

    /// <summary>
    /// The member path (runningTask null) requires that member's request and a task waiting on the
    /// user; the running path requires the given Running task with no intent, and its member
    /// parameter stays unused.
    /// </summary>
    private void ArchiveSellerListing(string? member, Guid property, string account, string url,
        Guid? runningTask, DateTimeOffset observed, DateTimeOffset now)
    {
        // Both checks run before any connection is opened.
        var listing = FacebookUrls.ListingId(url) ?? throw new InvalidOperationException("這筆舊刊登缺少原商品編號。");
        if (observed > now) throw new ArgumentOutOfRangeException(nameof(observed));
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        // last_checked_at must not be later than the observation, so a view older than the last
        // check is rejected. Example: checked at 10:05 and observed at 10:00 yields no row.
        // Another Running or Queued task on the same listing also blocks.
        using var found = LocalStore.Command(db, tx, """
            SELECT DISTINCT t.id,t.intent_id FROM TaskQueue t JOIN CleanupTargets c ON c.task_id=t.id
            JOIN DeletionTaskSources d ON d.task_id=t.id JOIN MarketplaceListings l ON l.id=d.listing_id AND l.url=c.url
            JOIN PublicationPlans p ON p.id=t.plan_id AND p.account_id=l.account_id
            JOIN PublicationSnapshots s ON s.id=p.snapshot_id AND s.property_id=l.property_id
            JOIN PropertyAutomation a ON a.property_id=l.property_id AND a.enabled=0
            JOIN PropertyCleanupRequests r ON r.property_id=a.property_id
            WHERE l.property_id=$p AND l.account_id=$a AND l.id=$l AND l.url=$url AND t.kind='DeleteListing'
              AND l.state NOT IN ('Deleted','SellerAbsent') AND COALESCE(l.last_checked_at,0)<=$seen
              AND t.reshare_after_delete=0
              AND (($task IS NULL AND r.member_id=$m AND t.state IN ('NeedsUser','AwaitingReview')) OR
                   (t.id=$task AND t.state='Running' AND t.intent_id IS NULL))
              AND NOT EXISTS(SELECT 1 FROM DeletionTaskSources other JOIN TaskQueue q ON q.id=other.task_id
                  WHERE other.listing_id=l.id AND q.id!=t.id AND q.state IN ('Running','Queued'))
            """, ("$p", property.ToString()), ("$a", account), ("$l", listing), ("$url", url), ("$m", member),
            ("$task", runningTask?.ToString()), ("$seen", LocalStore.Ms(observed)));
        string task;
        string? intent;
        using (var reader = found.ExecuteReader())
        {
            // Throwing before the commit leaves the transaction uncommitted, and disposing it
            // rolls the work back.
            if (!reader.Read()) throw new InvalidOperationException("請重新選取該帳號目前待處理的舊刊登。");
            task = reader.GetString(0);
            intent = reader.IsDBNull(1) ? null : reader.GetString(1);
            // A second result row aborts without writing anything.
            if (reader.Read()) throw new InvalidOperationException("同一原編號有多筆待處理紀錄，暫緩封存。");
        }
        // The listing becomes SellerAbsent with last_checked_at set to the observation, the task
        // is cancelled with the note, and next_at moves to now only for the member holding an
        // after-cleanup activation; source tells the two paths apart.
        LocalStore.Execute(db, tx, """
            INSERT INTO SellerListingAbsences(listing_id,task_id,intent_id,observed_at,recorded_at,source)
                VALUES($l,$t,$i,$seen,$at,$source);
            UPDATE MarketplaceListings SET state='SellerAbsent',last_checked_at=$seen WHERE id=$l;
            UPDATE TaskQueue SET state='Cancelled',error=$note WHERE id=$t;
            UPDATE RequestedActivations SET next_at=$at WHERE property_id=$p
                AND EXISTS(SELECT 1 FROM AfterCleanupActivations w WHERE w.property_id=$p AND w.member=RequestedActivations.member);
            """, ("$l", listing), ("$t", task), ("$i", intent), ("$seen", LocalStore.Ms(observed)),
            ("$at", LocalStore.Ms(now)), ("$source", runningTask is null ? "OwnerInventory" : "SellerInventory"),
            ("$note", SellerAbsentNote), ("$p", property.ToString()));
        tx.Commit();
    }

    private static string ArchivedSellerStatus(SqliteConnection db, Guid property, Func<string, string> accountName)
    {
        // Only listings still SellerAbsent are listed, oldest record first, and an empty string
        // means none, which Status tests by length.
        using var command = LocalStore.Command(db, null, """
            SELECT l.account_id,l.id FROM SellerListingAbsences a JOIN MarketplaceListings l ON l.id=a.listing_id
            WHERE l.property_id=$p AND l.state='SellerAbsent' ORDER BY a.recorded_at,l.id
            """, ("$p", property.ToString()));
        using var reader = command.ExecuteReader();
        var lines = new List<string>();
        while (reader.Read()) lines.Add(accountName(reader.GetString(0)) + " · " + reader.GetString(1) + " · 查無舊刊登，刪除未獲 Facebook 確認");
        return string.Join(Environment.NewLine, lines);
    }

    // 標題比對鍵：去除「售／租」前綴與非字母數字後轉大寫，不把標題當商品編號。
    internal static string TitleKey(string value) =>
        new string(Regex.Replace(value.Normalize(NormalizationForm.FormKC),
                @"^\s*[【\[]\s*(?:售|租|出售|出租)\s*[】\]]", "")
            .Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
}
