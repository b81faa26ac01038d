/*
 * Enables automatic publishing for saved property snapshots and rebuilds that schedule when its
 * inputs change. Enable and SynchronizeSnapshot both run Arrange. Arrange checks land, account and
 * plan limits, cleanup state and the cancellation boundary, then in one transaction gives each
 * enabled group to one eligible account and writes plans, queued tasks, the automation row, a note
 * and the request cleanup. A schedule fingerprint covers accounts, groups, memberships, import
 * sources, listing states, blocked accounts and the last cancellation, and is saved as
 * configuration_hash. DueSnapshots recomputes it to find changed snapshots. A ':more:' tail on the
 * saved hash lists accounts whose share queue was capped.
 */
using Microsoft.Data.Sqlite;

namespace RealtorAuto.Core;

/// <summary>
/// Holds only the LocalStore; each call opens its own connection, so calls share no in-memory state
/// beyond the database.
/// </summary>
public sealed class PropertyAutomation
{
    /// <summary>
    /// Error text that marks share tasks deferred by the group picker. StockedShareQueues ignores
    /// such rows while their not_before is still ahead, and Arrange relabels them PickerDeferred.
    /// </summary>
    public const string GroupPickerDeferred = "這一輪在批次上架清單未能選用此社團，稍後自動再查。";

    LocalStore store;
    public PropertyAutomation(LocalStore store) { this.store = store; }
    /// <summary>
    /// Holds only rows with enabled=1. A property with enabled=0 and one with no row at all are
    /// both absent, so use IsExplicitlyDisabled to tell them apart.
    /// </summary>
    public HashSet<Guid> EnabledIds()
    {
        using var db = store.Open(); using var cmd = LocalStore.Command(db, null, "SELECT property_id FROM PropertyAutomation WHERE enabled=1"); using var r = cmd.ExecuteReader(); var ids = new HashSet<Guid>();
        while (r.Read()) ids.Add(Guid.Parse(r.GetString(0)));
        return ids;
    }
    /// <summary>
    /// Maps property id to enabled snapshot id. With a null member, every enabled row with a
    /// snapshot is returned. With a member, the result holds that member's activations, plus
    /// snapshots with no TimelineActivation row when includeLegacy is true.
    /// </summary>
    public Dictionary<Guid, Guid> EnabledSnapshots(string? timelineMember = null, bool includeLegacy = true)
    {
        using var db = store.Open();
        using var cmd = LocalStore.Command(db, null, """
SELECT a.property_id,a.snapshot_id FROM PropertyAutomation a
LEFT JOIN TimelineActivation t ON t.snapshot_id=a.snapshot_id
WHERE a.enabled=1 AND a.snapshot_id IS NOT NULL AND
    ($member IS NULL OR t.member_key=$member OR ($legacy=1 AND t.snapshot_id IS NULL))
""", ("$member", timelineMember), ("$legacy", includeLegacy));
        using var reader = cmd.ExecuteReader();
        var rows = new Dictionary<Guid, Guid>();
        while (reader.Read()) rows.Add(Guid.Parse(reader.GetString(0)), Guid.Parse(reader.GetString(1)));
        return rows;
    }
    public bool IsExplicitlyDisabled(Guid id) { using var db = store.Open(); return Disabled(db, null, id); }
    /// <summary>
    /// True only when a row exists and its enabled is 0. A missing row makes ExecuteScalar return
    /// null, which counts as not disabled. SQLite integers come back as long, hence the pattern.
    /// </summary>
    internal static bool Disabled(SqliteConnection db, SqliteTransaction? tx, Guid id)
    {
        using var cmd = LocalStore.Command(db, tx, "SELECT enabled FROM PropertyAutomation WHERE property_id=$p", ("$p", id.ToString()));
        return cmd.ExecuteScalar() is long enabled && enabled == 0;
    }
    /// <summary>
    /// Fetches the property, discarding the result, then cancels its tasks. Arrange uses it for
    /// land properties during sync.
    /// </summary>
    public void Disable(Guid propertyId) { _ = store.GetProperty(propertyId); store.CancelPropertyTasks(propertyId); }
    /// <summary>
    /// True when this account has a Verified listing for the property and is not in
    /// RemovedAccounts, and the listing either carries this snapshot or has a
    /// RetainedListingVersions row approving this snapshot over its original one. Arrange writes
    /// those rows when the versions differ only in ways it accepts.
    /// </summary>
    public bool ListingReadyForShare(PublicationSnapshot snapshot, string accountId)
    {
        using var db = store.Open(); using var command = LocalStore.Command(db, null, """
SELECT EXISTS(SELECT 1 FROM MarketplaceListings l
    WHERE l.property_id=$p AND l.account_id=$a AND l.state='Verified'
    AND NOT EXISTS(SELECT 1 FROM RemovedAccounts r WHERE r.account_id=$a)
    AND (l.snapshot_id=$s OR EXISTS(SELECT 1 FROM RetainedListingVersions v
        WHERE v.listing_id=l.id AND v.original_snapshot=l.snapshot_id AND v.approved_snapshot=$s)))
""", ("$p", snapshot.PropertyId.ToString()), ("$s", snapshot.Id.ToString()), ("$a", accountId));
        return Convert.ToInt32(command.ExecuteScalar()) == 1;
    }
    /// <summary>
    /// Counts share work per account for the day around now, as TaiwanClock.DayRange gives it. The
    /// first half counts share tasks on live plans that have no linked intent and are due before
    /// the day ends. The second counts share intents created that day, except failed ones that were
    /// never submitted. Arrange uses the result only as a tie-breaker.
    /// </summary>
    static Dictionary<string, int> DailyShareWork(SqliteConnection db, SqliteTransaction tx, DateTimeOffset now)
    {
        var (start, end) = TaiwanClock.DayRange(now); using var cmd = LocalStore.Command(db, tx, """
SELECT account_id,COUNT(*) FROM (
    SELECT p.account_id FROM TaskQueue t JOIN PublicationPlans p ON p.id=t.plan_id
    WHERE t.kind='Share' AND p.cancelled=0 AND t.intent_id IS NULL AND t.not_before<$end
      AND t.state IN ('Queued','Running','AwaitingReview','NeedsUser')
    UNION ALL
    SELECT account_id FROM ActionIntents WHERE kind='Share' AND created_at>=$start AND created_at<$end
      AND (state!='Failed' OR submitted_at IS NOT NULL)
) GROUP BY account_id
""", ("$start", LocalStore.Ms(start)), ("$end", LocalStore.Ms(end)));
        using var reader = cmd.ExecuteReader();
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        while (reader.Read()) result.Add(reader.GetString(0), reader.GetInt32(1));
        return result;
    }
    /// <summary>
    /// The explicit path runs Arrange with syncing=false, so blocking conditions throw to the
    /// caller instead of returning an empty result.
    /// </summary>
    public PropertyScheduleResult Enable(Guid snapshotId, DateTimeOffset now, int? maxProperties, int maxAccounts,
        bool socialRotationEnabled = false, string? timelineMember = null, string? requestedBy = null)
        => Arrange(snapshotId, now, maxProperties, maxAccounts, false, socialRotationEnabled, timelineMember, requestedBy);
    /// <summary>
    /// Does nothing while a queue cancellation is active. Otherwise it re-arranges every enabled
    /// snapshot, with no member filter.
    /// </summary>
    public void Synchronize(DateTimeOffset now, int? maxProperties, int maxAccounts)
    {
        if (new SchedulerQueue(store).CancelledUntil(now) is not null) return;
        foreach (var entry in EnabledSnapshots()) SynchronizeSnapshot(entry.Value, now, maxProperties, maxAccounts);
    }
    /// <summary>
    /// Runs Arrange in syncing mode. Invalid-operation, IO and argument errors are caught and
    /// stored as the property's note, so one failing snapshot does not stop Synchronize's loop;
    /// other exception types still propagate.
    /// </summary>
    public void SynchronizeSnapshot(Guid id, DateTimeOffset now, int? maxProperties, int maxAccounts)
    {
        try { _ = Arrange(id, now, maxProperties, maxAccounts, true, false); }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or ArgumentException)
        {
            // INSERT ... SELECT writes the note only while an enabled automation row still points
            // at this snapshot; otherwise no row is written.
            using var db = store.Open(); LocalStore.Execute(db, null, """
INSERT INTO PropertyActivationNotes SELECT property_id,$note FROM PropertyAutomation WHERE snapshot_id=$s AND enabled=1
ON CONFLICT(property_id) DO UPDATE SET note=$note
""", ("$note", "這筆暫緩，稍後自動檢查。" + exception.Message), ("$s", id.ToString()));
        }
    }
    (MyGroup[] Groups, Dictionary<string, Dictionary<string, GroupMembership>> Memberships, string Configuration) GroupConfiguration(FacebookAccount[] accounts)
    {
        // Ordinal ordering by id keeps both the fingerprint and the later group-assignment order
        // stable between runs.
        var groups = store.GetGroups()
            .Where(g => g.Enabled).OrderBy(g => g.Id, StringComparer.Ordinal).ToArray();
        // For each account, keeps only memberships in groups enabled for that account, keyed by
        // group id.
        var memberships = accounts.ToDictionary(a => a.Id, a =>
        {
            var enabled = store.EnabledGroupIds(a.Id);
            return new GroupMemberships(store).All(a.Id).Where(m => enabled.Contains(m.GroupId)).ToDictionary(m => m.GroupId);
        });
        // Any change in accounts, enabled groups, or a membership's state or reconciliation flag
        // changes this hash and makes each enabled snapshot due again.
        var fingerprint = DataJson.Hash(new
        {
            Accounts = accounts.Select(a => a.Id),
            Groups = groups.Select(g => g.Id),
            Memberships = accounts.SelectMany(a => memberships[a.Id].Values.OrderBy(m => m.GroupId).Select(m =>
                new { a.Id, m.GroupId, m.State, m.RequiresReconciliation }))
        });
        return (groups, memberships, fingerprint);
    }
    /// <summary>
    /// Extends the configuration hash in layers. First come the per-account imported listing ids,
    /// then each listing's id:state plus the blocked account set, then the cancellation boundary
    /// when one is given. The import sources and blocked set are returned through out parameters so
    /// Arrange can reuse them.
    /// </summary>
    static string ScheduleFingerprint(SqliteConnection db, SqliteTransaction tx, Guid property, FacebookAccount[] accounts,
        string configuration, long? lastCancellation, out Dictionary<string, string?> sources, out HashSet<string> blocked)
    {
        sources = accounts.ToDictionary(a => a.Id, a => LocalStore.ImportedListingId(db, tx, property, a.Id));
        configuration = DataJson.Hash(new { fingerprint = configuration, sources });
        // Blocked accounts have an unfinished Publish or DeleteListing intent for this property
        // that no seller-absence record settles. Every id in ConfirmedFacebookRestrictions is
        // added too.
        blocked = [];
        using var reserved = LocalStore.Command(db, tx, """
SELECT DISTINCT account_id FROM ActionIntents i WHERE property_id=$p AND kind IN ('Publish','DeleteListing')
  AND NOT EXISTS(SELECT 1 FROM SellerListingAbsences a WHERE a.intent_id=i.id)
  AND state IN ('InFlight','Submitted','Unknown','Pending')
UNION SELECT id FROM ConfirmedFacebookRestrictions
""", ("$p", property.ToString()));
        using (var r = reserved.ExecuteReader())
            while (r.Read()) blocked.Add(r.GetString(0));
        // Ordered by id so the same listings always hash the same way.
        using var listingCommand = LocalStore.Command(db, tx, "SELECT id||':'||state FROM MarketplaceListings WHERE property_id=$p ORDER BY id", ("$p", property.ToString()));
        using var listings = listingCommand.ExecuteReader();
        var listingStates = new List<string>();
        while (listings.Read()) listingStates.Add(listings.GetString(0));
        // The blocked set is sorted because HashSet enumeration order is not defined.
        configuration = DataJson.Hash(new { fingerprint = configuration, listingKeys = listingStates, reserved = blocked.Order(StringComparer.Ordinal) });
        // Mixing in a cancellation boundary that has passed changes every fingerprint once per
        // cancellation, so each enabled property is re-arranged after it ends.
        return lastCancellation is null ? configuration
            : DataJson.Hash(new { fingerprint = configuration, lastCancelledDayEnd = lastCancellation.Value });
    }
    /// <summary>
    /// Reads cancel_until from the single QueueControl row. Both a missing row and a NULL value
    /// give null.
    /// </summary>
    static long? CancellationBoundary(SqliteConnection db, SqliteTransaction tx)
    {
        using SqliteCommand command = LocalStore.Command(db, tx, "SELECT cancel_until FROM QueueControl WHERE id=1");
        return command.ExecuteScalar() as long?;
    }
    // Share queues that already hold a full stock of runnable rows. Rows
    // still deferred by the group picker do not count toward that stock.
    static HashSet<(Guid, string)> StockedShareQueues(SqliteConnection db, SqliteTransaction tx,
        Guid? snapshot, DateTimeOffset now)
    {
        using SqliteCommand c = LocalStore.Command(db, tx, """
SELECT p.snapshot_id,p.account_id FROM PublicationPlans p JOIN TaskQueue t ON t.plan_id=p.id
WHERE ($s IS NULL OR p.snapshot_id=$s) AND p.cancelled=0 AND t.kind='Share' AND t.state IN ('Queued','Running')
  AND (t.state='Running' OR t.not_before<=$now OR t.error IS NOT $unavailable)
GROUP BY p.snapshot_id,p.account_id HAVING COUNT(*) >= $stock
""", ("$s", snapshot?.ToString()), ("$now", LocalStore.Ms(now)), ("$unavailable", GroupPickerDeferred), ("$stock", 40));
        // A (snapshot, account) pair counts as stocked at 40 or more rows, the same cap Arrange
        // uses. With a null snapshot, all snapshots are checked in one query.
        using var r = c.ExecuteReader();
        var stocked = new HashSet<(Guid, string)>();
        while (r.Read()) stocked.Add((Guid.Parse(r.GetString(0)), r.GetString(1)));
        return stocked;
    }
    /// <summary>
    /// The tail after ':more:' is a JSON array of capped account ids. A refill is needed while any
    /// of them lacks a stocked queue. Example: tail ["A","B"] with only (snapshot, A) stocked
    /// returns true.
    /// </summary>
    static bool NeedsRefill(Guid snapshot, string savedAccounts, HashSet<(Guid, string)> stocked)
        => DataJson.Deserialize<string[]>(savedAccounts).Any(account => !stocked.Contains((snapshot, account)));
    /// <summary>
    /// Only reads: returns the snapshots whose recomputed fingerprint differs from the saved one.
    /// It returns an empty array when there are no accounts or a cancellation is still ahead.
    /// </summary>
    public Guid[] DueSnapshots(DateTimeOffset now)
    {
        var accounts = store.GetAccounts(false).OrderBy(a => a.Id, StringComparer.Ordinal).ToArray();
        if (accounts.Length == 0) return [];
        var configuration = GroupConfiguration(accounts).Configuration;
        using var db = store.Open();
        // All the per-row queries run inside one read transaction.
        using var tx = db.BeginTransaction(deferred: true);
        var boundary = CancellationBoundary(db, tx);
        // A null boundary compares false, so having no cancellation lets the scan proceed.
        if (boundary > LocalStore.Ms(now)) return [];
        using var command = LocalStore.Command(db, tx, "SELECT property_id,snapshot_id,configuration_hash FROM PropertyAutomation WHERE enabled=1 AND snapshot_id IS NOT NULL");
        using var reader = command.ExecuteReader();
        HashSet<(Guid, string)>? stocked = null; // Queried once on first use.
        var due = new List<Guid>();
        while (reader.Read())
        {
            var property = Guid.Parse(reader.GetString(0)); var snapshot = Guid.Parse(reader.GetString(1));
            var saved = reader.GetString(2);
            // Passes the boundary even when it has passed, matching what Arrange hashes once the
            // cancellation is over.
            var current = ScheduleFingerprint(db, tx, property, accounts, configuration, boundary, out _, out _);
            if (saved == current) continue;
            // A saved hash of current + ':more:' + accounts means the inputs are unchanged but
            // some queue was capped. The snapshot is due only when a listed account has run below
            // stock.
            var suffix = current + ":more:";
            if (saved.StartsWith(suffix, StringComparison.Ordinal))
            {
                stocked ??= StockedShareQueues(db, tx, null, now);
                if (!NeedsRefill(snapshot, saved[suffix.Length..], stocked)) continue;
            }
            // Properties still cleaning up an old listing are left out; Arrange would return
            // nothing for them during sync anyway.
            if (!PropertyCleanup.HasOutstandingListing(db, tx, property))
                due.Add(snapshot);
        }
        return [.. due];
    }
    /// <summary>
    /// Shared core of Enable and SynchronizeSnapshot. With syncing=true, blocking conditions return
    /// an empty result, and only an enabled row already on this snapshot is re-arranged. Database
    /// writes after the transaction opens are committed together at the end, so a throw before the
    /// commit leaves none of them.
    /// </summary>
    PropertyScheduleResult Arrange(Guid snapshotId, DateTimeOffset now, int? maxProperties, int maxAccounts,
        bool syncing, bool socialRotationEnabled = false, string? timelineMember = null, string? requestedBy = null)
    {
        var publications = new PublicationService(store);
        var publication = publications.GetSnapshot(snapshotId);
        // Land is checked on both the live property and the snapshot's version. During sync, a
        // land property has its tasks cancelled instead of raising an error.
        if (store.GetProperty(publication.PropertyId).Facts.Template == PropertyTemplate.Land
            || publications.GetVersion(publication.VersionId).Facts.Template == PropertyTemplate.Land)
        {
            if (!syncing) throw new InvalidOperationException("土地物件已停止支援。既有資料可查閱。");
            Disable(publication.PropertyId);
            return new(0, 0, [], []);
        }
        var accounts = store.GetAccounts(false).OrderBy(a => a.Id, StringComparer.Ordinal).ToArray();
        // Sync with no accounts returns nothing. An explicit enable can still go ahead without
        // accounts when social rotation is on.
        if (accounts.Length == 0 & syncing) return new(0, 0, [], []);
        if (accounts.Length == 0 && !socialRotationEnabled)
            throw new InvalidOperationException("請先連接 Facebook 帳號，或開啟 Instagram／Threads 輪播，再勾選啟用。");
        if (accounts.Length > maxAccounts)
            throw new InvalidOperationException($"目前方案最多使用 {maxAccounts} 個 Facebook 帳號，請先移除超出的帳號。");
        var (allGroups, memberships, configurationFingerprint) = GroupConfiguration(accounts);
        using var db = store.Open(); using var tx = db.BeginTransaction();
        // Old listings still being removed, or a restart still waiting, block both paths.
        if (PropertyCleanup.HasOutstandingListing(db, tx, publication.PropertyId) ||
            PropertyCleanup.RestartWaiting(db, tx, publication.PropertyId))
        {
            if (syncing) return new(0, 0, [], []);
            throw new InvalidOperationException("舊刊登的清理尚未確認完成。可查看下架進度，或選擇清理完成後自動啟用。");
        }
        var cancelledUntil = CancellationBoundary(db, tx);
        // While a cancellation is still ahead, sync returns only the account ids.
        if (syncing && cancelledUntil > LocalStore.Ms(now))
            return new(0, 0, [], accounts.Select(a => a.Id).ToArray());
        // Only a boundary already reached is hashed, matching DueSnapshots, which stops early on
        // one still ahead.
        configurationFingerprint = ScheduleFingerprint(db, tx, publication.PropertyId, accounts, configurationFingerprint,
            cancelledUntil is { } cancelled && cancelled <= LocalStore.Ms(now) ? cancelled : null,
            out var importSources, out var reserved);
        // A named requester must have a RequestedActivations row for this property; the row is
        // deleted just before commit.
        if (requestedBy is not null)
        {
            using (var requested = LocalStore.Command(db, tx, "SELECT 1 FROM RequestedActivations WHERE property_id=$p AND member=$m", ("$p", publication.PropertyId.ToString()), ("$m", requestedBy)))
                if (requested.ExecuteScalar() is null) throw new PropertyDisabledException();
        }
        // These defaults describe a property with no automation row: not enabled, an empty hash
        // and no snapshot.
        var alreadyEnabled = false; var enabledFingerprint = string.Empty; Guid? enabledSnapshot = null;
        using (var currentCommand = LocalStore.Command(db, tx, "SELECT enabled,configuration_hash,snapshot_id FROM PropertyAutomation WHERE property_id=$p", ("$p", publication.PropertyId.ToString())))
        using (var current = currentCommand.ExecuteReader())
            if (current.Read())
            {
                alreadyEnabled = current.GetInt32(0) == 1;
                enabledFingerprint = current.GetString(1);
                enabledSnapshot = current.IsDBNull(2) ? null : Guid.Parse(current.GetString(2));
            }
        // Once enabled, a manual or login refresh must not silently replace
        // the saved photos or copy. Only a user's explicit Stop/Enable cycle
        // can commit a new snapshot.
        if (alreadyEnabled && !syncing && enabledSnapshot != snapshotId)
            throw new InvalidOperationException("這筆物件已依原先儲存的內容啟用。修改資料後，請先取消啟用，再重新勾選。");
        // Sync never enables a property or switches its snapshot.
        if (syncing && (!alreadyEnabled || enabledSnapshot != snapshotId))
            return new(0, 0, [], accounts.Select(a => a.Id).ToArray());
        var pendingRefill = configurationFingerprint + ":more:";
        // Returns early when the saved hash equals the new fingerprint. It also returns early when
        // the hash is that fingerprint plus a ':more:' tail and every listed account is still
        // stocked for this snapshot. && binds tighter than ||, so these are two separate
        // alternatives.
        if (alreadyEnabled && enabledFingerprint == configurationFingerprint ||
            alreadyEnabled && enabledFingerprint.StartsWith(pendingRefill, StringComparison.Ordinal) &&
            !NeedsRefill(snapshotId, enabledFingerprint[pendingRefill.Length..], StockedShareQueues(db, tx, snapshotId, now)))
            return new(0, 0, [], accounts.Select(a => a.Id).ToArray());
        // Only other enabled properties are counted, so re-arranging one already enabled never
        // hits the limit. With a limit of 3 and three others enabled, enabling this one throws.
        using (var count = LocalStore.Command(db, tx, "SELECT COUNT(*) FROM PropertyAutomation WHERE enabled=1 AND property_id!=$p", ("$p", publication.PropertyId.ToString())))
            if (maxProperties is { } plan && (int)(long)count.ExecuteScalar()! >= plan)
                throw new InvalidOperationException($"目前方案最多啟用 {plan} 筆物件；請先取消其他物件的勾選。草稿與既有刊登都會保留。");
        publications.VerifyCurrent(publication);
        var accountIds = accounts.Select(a => a.Id).ToHashSet();
        var snapshotAccounts = new Dictionary<string, Guid>(); var approved = new List<(string Account, string Listing, string Old)>();
        // Live listings of connected accounts only. A non-Verified listing blocks its account. A
        // Verified one marks the account as already listed, and if it is on another snapshot it
        // goes to the version check below.
        using (var rows = LocalStore.Command(db, tx, "SELECT account_id,snapshot_id,state,id FROM MarketplaceListings WHERE property_id=$p AND state NOT IN ('Deleted','SellerAbsent')", ("$p", publication.PropertyId.ToString())).ExecuteReader())
            while (rows.Read())
            {
                var account = rows.GetString(0);
                if (!accountIds.Contains(account)) continue;
                if (rows.GetString(2) != PostState.Verified.ToString()) { reserved.Add(account); continue; }
                var existing = Guid.Parse(rows.GetString(1));
                if (existing != publication.Id) approved.Add((account, rows.GetString(3), rows.GetString(1)));
                snapshotAccounts[account] = publication.Id;
            }
        foreach (var a in approved)
        {
            // Compares the listing's original snapshot and version with the current ones to decide
            // whether the account may share the new snapshot through its existing listing.
            var old = publications.GetSnapshot(Guid.Parse(a.Old)); var oldVersion = publications.GetVersion(old.VersionId); var current = publications.GetVersion(publication.VersionId);
            using var fill = LocalStore.Command(db, tx, """
SELECT 1 FROM EnrichedActiveDraft e WHERE e.facts_hash=$hash
  AND EXISTS (SELECT 1 FROM MarketplaceImports m
      WHERE m.property_id=$property AND m.listing_id=$id AND m.account_id=$account)
  AND (e.snapshot_id=$original OR EXISTS (SELECT 1 FROM RetainedListingVersions v
      WHERE v.listing_id=$id AND v.original_snapshot=$original AND v.approved_snapshot=e.snapshot_id))
""", ("$property", publication.PropertyId.ToString()),
                ("$id", a.Listing), ("$account", a.Account), ("$original", a.Old),
                ("$hash", DataJson.Hash(current.Facts)));
            // bareSupplement is true only when four things hold. The account's import source is
            // this listing, and title and price are unchanged. An enriched draft with the current
            // facts hash exists for the listing's original or approved snapshot. Filling gaps in
            // the old facts from the current ones reproduces the current facts exactly.
            var bareSupplement = importSources[a.Account] == a.Listing && old.Title == publication.Title &&
                old.PriceYuan == publication.PriceYuan && fill.ExecuteScalar() is not null &&
                DataJson.Hash(MarketplaceImportFacts.FillMissing(oldVersion.Facts, current.Facts))
                    == DataJson.Hash(current.Facts);
            // The account is blocked when property or brand disclosure differ, when facts differ
            // beyond marketing copy without bareSupplement, or when the ordered photo hashes and
            // sizes differ. Otherwise the new snapshot is recorded as approved for that listing.
            if (old.PropertyId != publication.PropertyId || old.Brand.Disclosure != publication.Brand.Disclosure ||
                (!bareSupplement && DataJson.Hash(oldVersion.Facts with { MarketingCopy = current.Facts.MarketingCopy }) != DataJson.Hash(current.Facts) ||
                !oldVersion.OriginalPhotos.Select(p => (p.Sha256, p.Size)).SequenceEqual(current.OriginalPhotos.Select(p => (p.Sha256, p.Size))))) { reserved.Add(a.Account); continue; }
            LocalStore.Execute(db, tx, "INSERT OR IGNORE INTO RetainedListingVersions VALUES($l,$old,$s)", ("$l", a.Listing), ("$old", a.Old), ("$s", publication.Id.ToString()));
        }
        // Verified posts, plus submitted share intents whose outcome may already be visible, both
        // count as existing. UNION drops exact duplicates.
        var existingPosts = new List<(string Account, string Group, Guid Snapshot)>();
        using var posts = LocalStore.Command(db, tx, """
SELECT account_id,group_id,snapshot_id FROM GroupPosts WHERE property_id=$p AND state!='Deleted'
UNION
SELECT account_id,group_id,snapshot_id FROM ActionIntents WHERE property_id=$p AND kind='Share'
  AND submitted_at IS NOT NULL AND state IN ('Unknown','Sent','Submitted','Pending') AND group_id IS NOT NULL
""", ("$p", publication.PropertyId.ToString()));
        using (var r = posts.ExecuteReader())
            while (r.Read())
                existingPosts.Add((r.GetString(0), r.GetString(1), Guid.Parse(r.GetString(2))));
        // Open tasks of every snapshot of this property. A queued share still deferred by the
        // picker becomes PickerDeferred, so the stock count below skips it.
        var queued = new List<(string Account, ActionKind Kind, string? Group, string State)>();
        using (var r = LocalStore.Command(db, tx, """
SELECT p.account_id,t.kind,t.group_id,CASE WHEN t.state='Queued' AND t.error=$unavailable AND t.not_before>$now
    THEN 'PickerDeferred' ELSE t.state END FROM TaskQueue t JOIN PublicationPlans p ON p.id=t.plan_id
JOIN PublicationSnapshots s ON s.id=p.snapshot_id WHERE s.property_id=$p AND t.state IN ('Queued','AccountHeld','Running','AwaitingReview','NeedsUser')
""", ("$p", publication.PropertyId.ToString()), ("$unavailable", GroupPickerDeferred),
            ("$now", LocalStore.Ms(now))).ExecuteReader())
            while (r.Read()) queued.Add((r.GetString(0), Enum.Parse<ActionKind>(r.GetString(1)), r.IsDBNull(2) ? null : r.GetString(2), r.GetString(3)));
        var byAccount = accounts.ToDictionary(a => a.Id, _ => new List<string>());
        // Each account's starting load is its existing posts plus open share tasks for this
        // property.
        var load = accounts.ToDictionary(a => a.Id, a => existingPosts.Count(p => p.Account == a.Id) + queued.Count(t => t.Account == a.Id && t.Kind == ActionKind.Share));
        // Daily totals are read only when there are accounts to choose between and groups to
        // assign; otherwise an empty dictionary is used.
        var dailyLoad = accounts.Length > 1 && allGroups.Length > 0
            ? DailyShareWork(db, tx, now) : [];
        var unavailable = new List<string>();
        // The cursor is the account index after the last pick and rotates ties between accounts.
        var cursor = 0;
        foreach (var group in allGroups)
        {
            // A post that is on Facebook (or whose state is unknown) must not
            // be shared twice.
            if (existingPosts.Any(p => p.Group == group.Id) || queued.Any(t => t.Kind == ActionKind.Share && t.Group == group.Id)) continue;
            // Eligible accounts are unblocked ones that joined the group and need no
            // reconciliation. They are ordered by this property's load, then today's share work,
            // then distance from the cursor. Example with A, B, C and cursor 1 at equal loads:
            // B(0), C(1), A(2).
            var targets = accounts.Select((account, order) => (Account: account, Order: order))
                .Where(a => !reserved.Contains(a.Account.Id)
                    && memberships[a.Account.Id].TryGetValue(group.Id, out var m) && m.State == MembershipState.Joined && !m.RequiresReconciliation)
                .OrderBy(a => load[a.Account.Id]).ThenBy(a => dailyLoad.GetValueOrDefault(a.Account.Id))
                .ThenBy(a => (a.Order - cursor + accounts.Length) % accounts.Length).ToArray();
            // Groups with no eligible account are reported by name.
            if (targets.Length == 0) { unavailable.Add(group.Name); continue; }
            var target = targets[0]; var selected = target.Account.Id;
            // Raising the winner's counters spreads later groups in this loop across accounts, and
            // the cursor moves past the winner.
            byAccount[selected].Add(group.Id); load[selected]++;
            dailyLoad[selected] = dailyLoad.GetValueOrDefault(selected) + 1; cursor = (target.Order + 1) % accounts.Length;
        }
        // Re-enables the schedules of plans whose Verified share intent matches a Verified group
        // post of this snapshot. The post's account must still have the group enabled and must not
        // be removed.
        using (var commit = LocalStore.Command(db, tx, """
UPDATE PlanSchedules SET enabled=1 WHERE plan_id IN
(SELECT i.plan_id FROM ActionIntents i JOIN GroupPosts g ON g.post_url=i.evidence_url
 JOIN MyGroups m ON m.id=g.group_id WHERE g.property_id=$p AND g.state='Verified' AND g.snapshot_id=$s
 AND EXISTS(SELECT 1 FROM EnabledAccountGroups e WHERE e.account_id=g.account_id AND e.group_id=g.group_id)
 AND i.kind='Share' AND i.state='Verified'
 AND NOT EXISTS(SELECT 1 FROM RemovedAccounts r WHERE r.account_id=g.account_id));
""", ("$p", publication.PropertyId.ToString()), ("$s", publication.Id.ToString()))) commit.ExecuteNonQuery();
        // plans counts only Publish base tasks.
        int plans = 0, tasksCreated = 0; var batches = new Dictionary<string, List<(Guid Plan, string Group)>>();
        var missingSchedule = new List<string>();
        for (int a = 0; a < accounts.Length; a++)
        {
            var account = accounts[a];
            // An account with an imported listing gets VerifyImportedListing as its base task;
            // others get Publish.
            var baseTask = importSources[account.Id] is null ? ActionKind.Publish : ActionKind.VerifyImportedListing;
            // A base task is needed only if the account is not blocked, has no live Verified
            // listing and has no open task of the same kind.
            var createBase = !reserved.Contains(account.Id) && !snapshotAccounts.ContainsKey(account.Id) &&
                !queued.Any(t => t.Account == account.Id && t.Kind == baseTask);
            var groups = byAccount[account.Id];
            // The 40-share cap applies only when some account has an imported listing. Example: 25
            // queued or running shares and 30 assigned groups give a stock of 15, so 15 groups are
            // kept and the account is recorded for a refill.
            if (importSources.Values.Any(id => id is not null))
            {
                var queuedShares = queued.Count(t => t.Account == account.Id && t.Kind == ActionKind.Share &&
                    t.State is "Queued" or "Running");
                var stock = Math.Max(0, 40 - queuedShares);
                if (groups.Count > stock)
                {
                    missingSchedule.Add(account.Id);
                    groups = [.. groups.Take(stock)];
                }
            }
            // Plans hold at most 80 groups each. An account with a base task but no groups still
            // gets one empty plan to carry that task.
            var parts = groups.Chunk(80).ToList();
            if (parts.Count == 0 & createBase) parts.Add([]);
            batches[account.Id] = [];
            foreach (var part in parts)
            {
                var plan = new PublicationPlan(Guid.NewGuid(), publication.Id, account.Id, part, now, now);
                LocalStore.Execute(db, tx, "INSERT INTO PublicationPlans(id,snapshot_id,account_id,created_at,confirmed_at,started_at,data_json) VALUES($id,$s,$a,$at,$at,$at,$j)", ("$id", plan.Id.ToString()), ("$s", publication.Id.ToString()), ("$a", account.Id), ("$at", LocalStore.Ms(now)), ("$j", DataJson.Serialize(plan)));
                LocalStore.Execute(db, tx, "INSERT INTO PlanSchedules VALUES($p,1)", ("$p", plan.Id.ToString()));
                if (createBase)
                {
                    // The base task goes on the account's first plan only, staggered 10 ms per
                    // account index.
                    SchedulerQueue.Add(db, tx, plan.Id, baseTask, null, null, now.AddMilliseconds(a * 10), false);
                    if (baseTask == ActionKind.Publish) plans++;
                    createBase = false;
                }
                batches[account.Id].AddRange(part.Select(g => (Plan: plan.Id, Group: g)));
            }
        }
        // Round-robin the batches across accounts: A1,B1,A2,B2,...
        // with a small stagger between the queued shares.
        foreach (var round in Enumerable.Range(0, batches.Values.Select(v => v.Count).DefaultIfEmpty().Max()))
            foreach (var account in accounts)
                if (round < batches[account.Id].Count)
                {
                    // Each round takes the next group from each account's list in turn. not_before
                    // starts 100 ms after now and grows 10 ms for every share queued so far.
                    var item = batches[account.Id][round]; SchedulerQueue.Add(db, tx, item.Plan, ActionKind.Share, item.Group, null, now.AddMilliseconds(100 + tasksCreated * 10), false); tasksCreated++;
                }
        // Saves the plain fingerprint, or fingerprint + ':more:' + a JSON list of capped accounts.
        // DueSnapshots and the early return above parse that tail back.
        LocalStore.Execute(db, tx, "INSERT INTO PropertyAutomation(property_id,enabled,snapshot_id,changed_at,configuration_hash) VALUES($p,1,$s,$at,$h)\nON CONFLICT(property_id) DO UPDATE SET enabled=1,snapshot_id=$s,changed_at=$at,configuration_hash=$h", ("$p", publication.PropertyId.ToString()), ("$s", publication.Id.ToString()), ("$at", LocalStore.Ms(now)), ("$h", missingSchedule.Count > 0 ? pendingRefill + DataJson.Serialize(missingSchedule) : configurationFingerprint));
        // Records or replaces the member that activated this snapshot, which EnabledSnapshots
        // filters on.
        if (timelineMember is not null)
            LocalStore.Execute(db, tx, "INSERT INTO TimelineActivation(snapshot_id,member_key) VALUES($s,$member)\nON CONFLICT(snapshot_id) DO UPDATE SET member_key=excluded.member_key", ("$s", snapshotId.ToString()), ("$member", timelineMember));
        // An empty note clears any earlier note, including a deferral note written by
        // SynchronizeSnapshot.
        var publicationNote = reserved.Count == 0 ? "" : "已啟用。已有刊登或已送出，同一筆不會重刊；原刊登版本不同時暫緩分享。";
        // Adds a hint when no account has a joined, reconciled membership in any enabled group.
        if (accounts.Length > 0 && memberships.Values.All(groupsForAccount => !groupsForAccount.Values.Any(m =>
            m.State == MembershipState.Joined && !m.RequiresReconciliation)))
            publicationNote += " 各帳號目前都沒有可分享的社團。可到「社團 → 我的社團」啟用已加入的社團。";
        LocalStore.Execute(db, tx, "INSERT INTO PropertyActivationNotes VALUES($p,$note) ON CONFLICT(property_id) DO UPDATE SET note=$note", ("$p", publication.PropertyId.ToString()), ("$note", publicationNote));
        LocalStore.Execute(db, tx, "DELETE FROM RequestedActivations WHERE property_id=$p", ("$p", publication.PropertyId.ToString()));
        tx.Commit();
        // Plans counts Publish base tasks only, and Tasks counts the shares queued in this call.
        return new(plans, tasksCreated, unavailable.ToArray(), accounts.Select(a => a.Id).ToArray());
    }
}
