/*
 * Finds verified marketplace listings that are due for re-publication and queues publish tasks for
 * them. After a reported listing deletion, it also queues a single replacement publish task.
 * Schedule and QueueReplacement both write inside one SQLite transaction. Each one reuses a
 * confirmed plan or creates one through CreatePlan, then hands the plan to SchedulerQueue.Add.
 * CurrentSnapshot reads which snapshot a running delete task should re-publish, using the shared
 * ActiveSnapshot subquery. MarketplaceShareBudget separately splits a daily share budget across
 * properties in rounds of PerRound shares.
 */
using Microsoft.Data.Sqlite;
using System.Data;
namespace RealtorAuto.Core;
public sealed class MarketplaceRenewal(LocalStore store)
{
    /// <summary>
    /// Listings verified at or before now minus this many days are owed a new publication; for
    /// example, now on day 30 gives a cutoff of day 16.
    /// </summary>
    public const int IntervalDays = 14;
    /// <summary>
    /// Correlated scalar subquery that refers to the outer TaskQueue row, so it only works embedded
    /// in a query over TaskQueue. It yields the property's approved automation snapshot only when
    /// all of these hold: the task's source listing is still Verified, its plan is not cancelled,
    /// automation is enabled, the property is not archived, the listing's snapshot equals the
    /// approved one or maps to it through a retained version, the task has no cleanup target and
    /// the account is not removed. Otherwise it yields NULL.
    /// </summary>
    internal const string ActiveSnapshot = """
        (SELECT a.snapshot_id FROM DeletionTaskSources source JOIN MarketplaceListings l ON l.id=source.listing_id
         JOIN PublicationPlans p ON p.id=TaskQueue.plan_id AND p.account_id=l.account_id AND p.snapshot_id=l.snapshot_id
         JOIN PropertyAutomation a ON a.property_id=l.property_id AND a.enabled=1
         JOIN Properties property ON property.id=l.property_id AND property.archived=0
         WHERE source.task_id=TaskQueue.id AND l.state='Verified' AND p.cancelled=0
           AND (a.snapshot_id=l.snapshot_id OR EXISTS(SELECT 1 FROM RetainedListingVersions v
               WHERE v.listing_id=l.id AND v.original_snapshot=l.snapshot_id AND v.approved_snapshot=a.snapshot_id))
           AND NOT EXISTS(SELECT 1 FROM CleanupTargets c WHERE c.task_id=TaskQueue.id)
           AND NOT EXISTS(SELECT 1 FROM RemovedAccounts r WHERE r.account_id=l.account_id))
        """;
    /// <summary>
    /// Returns null when the task is not a running DeleteListing task with reshare enabled, or when
    /// the subquery yields NULL.
    /// </summary>
    public PublicationSnapshot? CurrentSnapshot(Guid taskId)
    {
        using var db = store.Open();
        using var read = LocalStore.Command(db, null, "SELECT " + ActiveSnapshot + """
             FROM TaskQueue WHERE id=$id AND kind='DeleteListing'
              AND reshare_after_delete=1 AND state='Running'
            """, ("$id", taskId.ToString()));
        // A missing task row and a NULL subquery result both leave snapshot null.
        var snapshot = read.ExecuteScalar() as string;
        return snapshot is null ? null : new PublicationService(store).GetSnapshot(Guid.Parse(snapshot));
    }
    /// <summary>
    /// Returns how many publish tasks were newly added. The cancellations and every new plan and
    /// task commit together in this single transaction.
    /// </summary>
    internal int Schedule(DateTimeOffset now)
    {
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        // Legacy periodic deletion of Group posts is disabled: pending tasks whose
        // intent was never submitted are cancelled.
        LocalStore.Execute(db, tx, """
            UPDATE TaskQueue SET state='Cancelled',error='已停用舊版社團貼文定期刪除。'
            WHERE kind='DeleteGroupPost' AND reshare_after_delete=1 AND state IN ('Queued','Running','NeedsUser')
              AND NOT EXISTS(SELECT 1 FROM ActionIntents i WHERE i.id=TaskQueue.intent_id AND i.submitted_at IS NOT NULL)
            """);
        // Picks listings verified before the cutoff whose stored URL exactly matches a purely
        // numeric item id, excluding Land in both the current property data and the snapshot's
        // version. It also requires an approved snapshot, an unpaused worker with no active cancel
        // window, an account that is neither removed nor restricted, no listing-scope or
        // whole-scope deletion run, and no active task sourced from the listing. Column four is
        // the newest confirmed, started, uncancelled plan for the same snapshot and account, or
        // NULL. Oldest verification comes first.
        using var cmd = LocalStore.Command(db, tx, """
            SELECT l.id,l.snapshot_id,l.account_id,
               (SELECT p.id FROM PublicationPlans p WHERE p.snapshot_id=l.snapshot_id AND p.account_id=l.account_id
                  AND p.cancelled=0 AND p.confirmed_at IS NOT NULL AND p.started_at IS NOT NULL
                ORDER BY p.created_at DESC LIMIT 1)
            FROM MarketplaceListings l JOIN PropertyAutomation a ON a.property_id=l.property_id AND a.enabled=1
            JOIN Properties property ON property.id=l.property_id AND property.archived=0
            JOIN PublicationSnapshots original ON original.id=l.snapshot_id AND original.property_id=property.id
            JOIN PropertyVersions version ON version.id=original.version_id
            WHERE l.state='Verified' AND l.verified_at<=$cutoff AND l.url='https://www.facebook.com/marketplace/item/' || l.id || '/'
              AND l.id<>'' AND l.id NOT GLOB '*[^0-9]*'
              AND json_extract(property.data_json,'$.facts.template') IS NOT 'Land'
              AND json_extract(version.data_json,'$.facts.template') IS NOT 'Land'
              AND (a.snapshot_id=l.snapshot_id OR EXISTS(SELECT 1 FROM RetainedListingVersions v
                  WHERE v.listing_id=l.id AND v.original_snapshot=l.snapshot_id AND v.approved_snapshot=a.snapshot_id))
              AND NOT EXISTS(SELECT 1 FROM WorkerState WHERE paused=1)
              AND NOT EXISTS(SELECT 1 FROM QueueControl WHERE cancel_until>$now)
              AND NOT EXISTS(SELECT 1 FROM RemovedAccounts r WHERE r.account_id=l.account_id)
              AND NOT EXISTS(SELECT 1 FROM ConfirmedFacebookRestrictions r WHERE r.id=l.account_id)
              AND NOT EXISTS(SELECT 1 FROM FacebookDeletionRuns r WHERE r.listing_id=l.id AND r.scope IN ('Listing','Whole'))
              AND NOT EXISTS(SELECT 1 FROM DeletionTaskSources source JOIN TaskQueue t ON t.id=source.task_id
                 WHERE source.listing_id=l.id AND t.state IN ('Queued','AccountHeld','Running','AwaitingReview','NeedsUser'))
              ORDER BY l.verified_at,l.id
            """, ("$cutoff", LocalStore.Ms(now.AddDays(-IntervalDays))), ("$now", LocalStore.Ms(now)));
        // Rows are read fully into this list before plans and tasks are written on the same
        // connection and transaction.
        var owed = new List<(string Listing, Guid Snapshot, string Account, Guid? Replacement)>();
        using (var read = cmd.ExecuteReader())
            while (read.Read())
            {
                owed.Add((read.GetString(0), Guid.Parse(read.GetString(1)), read.GetString(2),
                    read.IsDBNull(3) ? null : Guid.Parse(read.GetString(3))));
            }
        int created = 0;
        foreach (var row in owed)
        {
            // Reuses the confirmed plan found by the query; otherwise creates one that is already
            // marked confirmed and started at now.
            Guid plan = row.Replacement ?? CreatePlan(db, tx, row.Snapshot, row.Account, now);
            // Counts only the adds that SchedulerQueue.Add reports as successful, so a listing
            // whose task was not added does not inflate the result.
            if (SchedulerQueue.Add(db, tx, plan, ActionKind.Publish, null, null, now, true)) created++;
        }
        tx.Commit();
        return created;
    }
    /// <summary>
    /// Runs inside the caller's transaction and never commits. The query matches only when the task
    /// is a reshare-enabled DeleteListing task whose listing is now Deleted and has a Reported
    /// listing-scope deletion run for the same intent, account and URL. It also requires the
    /// account to have no other live listing of the property, where live means any state other than
    /// Deleted or SellerAbsent.
    /// </summary>
    internal static void QueueReplacement(SqliteConnection db, SqliteTransaction tx, ScheduledTask task, DateTimeOffset now)
    {
        using var money = LocalStore.Command(db, tx, """
            SELECT a.snapshot_id,l.account_id,l.property_id FROM TaskQueue t
            JOIN DeletionTaskSources source ON source.task_id=t.id
            JOIN MarketplaceListings l ON l.id=source.listing_id AND l.state='Deleted'
            JOIN FacebookDeletionRuns r ON r.intent_id=t.intent_id AND r.listing_id=l.id AND r.account_id=l.account_id
                AND r.target_url=l.url AND r.scope='Listing' AND r.outcome='Reported'
            JOIN PropertyAutomation a ON a.property_id=l.property_id AND a.enabled=1
            JOIN Properties property ON property.id=l.property_id AND property.archived=0
            WHERE t.id=$task AND t.kind='DeleteListing' AND t.reshare_after_delete=1
              AND (a.snapshot_id=l.snapshot_id OR EXISTS(SELECT 1 FROM RetainedListingVersions v
                    WHERE v.listing_id=l.id AND v.original_snapshot=l.snapshot_id AND v.approved_snapshot=a.snapshot_id))
              AND NOT EXISTS(SELECT 1 FROM RemovedAccounts r WHERE r.account_id=l.account_id)
              AND NOT EXISTS(SELECT 1 FROM MarketplaceListings active WHERE active.property_id=l.property_id
                   AND active.account_id=l.account_id AND active.state NOT IN ('Deleted','SellerAbsent'))
            """, ("$task", task.Id.ToString()));
        Guid snapshot; string account; Guid property;
        using (var read = money.ExecuteReader())
        {
            // No row means either that no replacement is wanted or that the property still has a
            // live listing on this account.
            if (!read.Read()) return;
            snapshot = Guid.Parse(read.GetString(0)); account = read.GetString(1);
            property = Guid.Parse(read.GetString(2));
        }
        // An imported listing for this property and account also stops the replacement.
        if (LocalStore.ImportedListingId(db, tx, property, account) is not null) return;
        // Prevents duplicates: an uncancelled plan for the same snapshot and account that already
        // has an active publish task means a replacement is queued.
        using var replacement = LocalStore.Command(db, tx, """
            SELECT 1 FROM TaskQueue t JOIN PublicationPlans p ON p.id=t.plan_id
            WHERE p.snapshot_id=$snapshot AND p.account_id=$account AND p.cancelled=0
              AND t.kind='Publish' AND t.state IN ('Queued','AccountHeld','Running','AwaitingReview','NeedsUser')
            """, ("$snapshot", snapshot.ToString()), ("$account", account));
        if (replacement.ExecuteScalar() is not null) return;
        var plan = CreatePlan(db, tx, snapshot, account, now);
        SchedulerQueue.Add(db, tx, plan, ActionKind.Publish, null, null, now, false);
    }
    /// <summary>
    /// Stamps created, confirmed and started with the same time, so Schedule's plan lookup can
    /// reuse this plan later. The serialized plan record is stored in data_json.
    /// </summary>
    private static Guid CreatePlan(SqliteConnection db, SqliteTransaction tx, Guid snapshot, string account, DateTimeOffset now)
    {
        var plan = new PublicationPlan(Guid.NewGuid(), snapshot, account, [], now, now);
        LocalStore.Execute(db, tx, """
            INSERT INTO PublicationPlans(id,snapshot_id,account_id,created_at,confirmed_at,started_at,data_json)
            VALUES($id,$snapshot,$account,$at,$at,$at,$data)
            """, ("$id", plan.Id.ToString()), ("$snapshot", snapshot.ToString()), ("$account", account),
            ("$at", LocalStore.Ms(now)), ("$data", DataJson.Serialize(plan)));
        return plan.Id;
    }
}
/// <summary>
/// UsedToday counts shares spent against PerProperty. SentToday, when set, replaces UsedToday for
/// round position and tie-breaking.
/// </summary>
public sealed record MarketplaceShareCandidate(
    Guid PropertyId, string Title, bool FirstDay, int AvailableGroups, int UsedToday = 0, int SharedGroups = 0)
{
    public int? SentToday { get; init; }
}
public sealed record MarketplaceShareAllocation(MarketplaceShareCandidate Property, int Shares);
public static class MarketplaceShareBudget
{
    public const int PerAccount = 900;
    public const int PerProperty = 80;
    public const int MaxPropertiesPerGroupPerDay = 10;
    public const int PerRound = 20;
    /// <summary>
    /// Round index for a running count; for example, 45 sent is round 2.
    /// </summary>
    internal static int Round(int sent) => sent / PerRound;
    /// <summary>
    /// Shares left before the next round boundary: 45 sent leaves 20 - 5 = 15, and 40 sent leaves a
    /// full 20, never 0.
    /// </summary>
    internal static int RemainingInRound(int sent) => PerRound - sent % PerRound;
    /// <summary>
    /// Throws on a negative budget and returns an empty array for no candidates. Rows are sorted by
    /// PropertyId, so the ranking and the day rotation do not depend on input order.
    /// </summary>
    public static MarketplaceShareAllocation[] Allocate(int budget, DateOnly day, IEnumerable<MarketplaceShareCandidate> candidates)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(budget);
        var rows = candidates.OrderBy(x => x.PropertyId).ToArray();
        if (rows.Length == 0) return [];
        // Per-property cap is the remaining PerProperty allowance, at most the available groups
        // and never below zero; for example, UsedToday 70 with 30 groups gives min(10, 30) = 10.
        var limits = rows.Select(row => Math.Min(Math.Max(0, PerProperty - row.UsedToday), row.AvailableGroups)).ToArray();
        var sentToday = rows.Select(row => row.SentToday ?? row.UsedToday).ToArray();
        var assigned = new int[rows.Length];
        // Rotates the last tie-break by day; with 3 rows and DayNumber 7 the offset is 1, so index
        // 1 ranks first among otherwise equal rows.
        var offset = day.DayNumber % rows.Length;
        while (budget > 0)
        {
            // Ranks rows below their cap by lowest round, then fewest shared groups, then fewest
            // sent, then first-day properties, then rotated position.
            var next = Enumerable.Range(0, rows.Length)
                .Where(i => assigned[i] < limits[i])
                .OrderBy(i => Round(sentToday[i] + assigned[i]))
                .ThenBy(i => rows[i].SharedGroups + assigned[i])
                .ThenBy(i => sentToday[i] + assigned[i])
                .ThenByDescending(i => rows[i].FirstDay)
                .ThenBy(i => (i - offset + rows.Length) % rows.Length)
                .FirstOrDefault(-1);
            // Every row has reached its cap, and the leftover budget stays unassigned.
            if (next < 0) break;
            var rowRemaining = RemainingInRound(sentToday[next] + assigned[next]);
            // A grant never crosses a round boundary, so other rows in the same round can catch
            // up. For example, with 45 sent, cap 30 and budget 100, the grant is 15. Every grant
            // is at least 1, which guarantees that the loop ends.
            var grant = Math.Min(budget, Math.Min(limits[next] - assigned[next], rowRemaining));
            assigned[next] += grant;
            budget -= grant;
        }
        // Keeps PropertyId order and includes rows that received zero shares.
        return rows.Select((row, i) => new MarketplaceShareAllocation(row, assigned[i])).ToArray();
    }
}
