/*
 * Keeps an agent's workspace state in one SQLite file: properties and their versions, linked
 * accounts and their identity keys, groups and per-account group settings, marketplace imports and
 * the publication task queue. The constructor creates the schema, adds columns that older files
 * lack and runs one-time steps whose names are recorded in LocalMigrations, all before any other
 * call can use the store. Every public method opens its own connection through Open. Where a
 * method both checks and writes, it does both inside one transaction so the check and the write
 * see the same rows. Most rows keep a JSON copy in data_json next to indexed columns that are
 * written together with it. Accounts and properties are removed softly through RemovedAccounts and
 * RemovedProperties, and property or account changes cancel or pause queued work through
 * CancelPropertyTasks, RemoveAccount and SetWorkerPause.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Text;

namespace RealtorAuto.Core;

/// <summary>
/// Holds no open connection between calls; its only state is the workspace path and the connection
/// string, so everything shared between callers lives in the database file and its triggers.
/// </summary>
public sealed class LocalStore
{
    /// <summary>
    /// Reads the EnabledAccountGroups view. It yields a pair only when the group is enabled, the
    /// account is not removed, and no membership row for the pair is outside 'Joined' or awaiting
    /// reconciliation. The group must also have either no GroupAccountSettings rows at all or an
    /// enabled row for this account. An unknown or removed account gives an empty set.
    /// </summary>
    public HashSet<string> EnabledGroupIds(string accountId)
    {
        using var db = Open();
        using var command = Command(db, null, "SELECT group_id FROM EnabledAccountGroups WHERE account_id=$a", ("$a", accountId));
        using var reader = command.ExecuteReader();
        var result = new HashSet<string>();
        while (reader.Read()) result.Add(reader.GetString(0));
        return result;
    }
    /// <summary>
    /// Asks the same view about one pair, so the answer always agrees with
    /// EnabledGroupIds(accountId).Contains(groupId) without loading the whole set.
    /// </summary>
    public bool IsGroupEnabled(string accountId, string groupId)
    {
        using var db = Open();
        using var command = Command(db, null, "SELECT 1 FROM EnabledAccountGroups WHERE account_id=$a AND group_id=$g", ("$a", accountId), ("$g", groupId));
        return command.ExecuteScalar() is not null;
    }
    /// <summary>
    /// Turns the listed groups on or off for one account in a single transaction. It returns how
    /// many changed and, when enabling with enableUpToLimit, how many were skipped for the limit.
    /// Ids already in the requested state count as neither. A throw leaves every group untouched,
    /// because Commit is reached only after the loop. The limit counts groups enabled anywhere in
    /// the store, not per account, so turning on a group that another account already uses never
    /// consumes a slot.
    /// </summary>
    public (int Changed, int Skipped) SetAccountGroupsEnabled(
        string accountId, IEnumerable<string> groupIds, bool enabled, int? limit, bool enableUpToLimit = false)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        // A removed account is refused up front, so no setting rows are ever written for it.
        using (var present = Command(db, tx, "SELECT 1 FROM FacebookAccounts WHERE id=$a AND id NOT IN (SELECT account_id FROM RemovedAccounts)", ("$a", accountId)))
            if (present.ExecuteScalar() is null) throw new InvalidOperationException("這個 Facebook 帳號已移除。");
        HashSet<string> assigned;
        // The starting state is what the view reports, not the raw settings table. A group the
        // view hides because membership is unsettled therefore counts as not assigned.
        using (var current = Command(db, tx, "SELECT group_id FROM EnabledAccountGroups WHERE account_id=$a", ("$a", accountId)))
        using (var reader = current.ExecuteReader()) {
            assigned = [];
            while (reader.Read()) assigned.Add(reader.GetString(0));
        }
        using var count = Command(db, tx, "SELECT COUNT(*) FROM MyGroups WHERE enabled=1");
        // When disabling, the count is never consulted and stays 0.
        int enabledCount = enabled ? Convert.ToInt32(count.ExecuteScalar()) : 0;
        int changed = 0, skipped = 0;
        // Distinct keeps a repeated id from being processed, and counted in changed, twice.
        foreach (var id in groupIds.Distinct())
        {
            // Skips ids whose current state already matches: enabling a group the account already
            // sees, or disabling one it does not see. Example: assigned = {g1}, enabled = true,
            // ids g1 and g2; only g2 is processed.
            if (assigned.Contains(id) == enabled) continue;
            // An id missing from MyGroups aborts the whole batch, since the caller's list no
            // longer matches the store.
            var group = ReadJson<MyGroup>(db, tx, "SELECT data_json FROM MyGroups WHERE id=$g", ("$g", id))
                ?? throw new InvalidOperationException("請重新整理社團清單。");
            if (enabled)
            {
                // Only a group not yet enabled anywhere can push the store past the limit; a null
                // limit means no cap.
                if (!group.Enabled && limit is { } max)
                {
                    if (enabledCount >= max)
                    {
                        // Example with max 3 and enabledCount 3. Without enableUpToLimit the call
                        // throws and nothing is saved. With it the id is skipped and the loop
                        // continues, so later ids already enabled elsewhere can still be turned
                        // on.
                        if (!enableUpToLimit) throw new InvalidOperationException($"方案最多可啟用 {max} 個不同社團。請先取消其他社團，再啟用這個社團。");
                        skipped++;
                        continue;
                    }
                }
                // Enabling needs a recorded 'Joined' membership with no pending reconciliation.
                // The view alone would also accept a pair with no membership row at all, but this
                // check does not.
                using var membership = Command(db, tx, "SELECT 1 FROM GroupMemberships WHERE group_id=$g AND account_id=$a AND state='Joined' AND needs_reconciliation=0", ("$g", id), ("$a", accountId));
                if (membership.ExecuteScalar() is null) throw new InvalidOperationException("社團入會狀態已變更，請重新掃描。");
            }
            // A globally enabled group with no settings rows is visible to every account through
            // the view. Before this account's row is written, every non-removed account gets an
            // explicit enabled row. Otherwise this account's row would become the group's only
            // row, and switching it off would hide the group from all the others. When settings
            // already exist, this step inserts nothing.
            if (group.Enabled) Execute(db, tx, """
                INSERT INTO GroupAccountSettings(group_id,account_id,enabled)
                SELECT $g,id,1 FROM FacebookAccounts WHERE id NOT IN (SELECT account_id FROM RemovedAccounts)
                AND NOT EXISTS(SELECT 1 FROM GroupAccountSettings WHERE group_id=$g)
                """, ("$g", id));
            // Upserts this account's own flag, replacing any earlier value for the pair.
            Execute(db, tx, """
                INSERT INTO GroupAccountSettings VALUES($g,$a,$on)
                ON CONFLICT(group_id,account_id) DO UPDATE SET enabled=excluded.enabled
                """, ("$g", id), ("$a", accountId), ("$on", enabled ? 1 : 0));
            // Checks whether any non-removed account still has the group switched on after the
            // write; rows of removed accounts are ignored so they cannot keep a group on.
            using var remaining = Command(db, tx, "SELECT 1 FROM GroupAccountSettings WHERE group_id=$g AND enabled=1 AND account_id NOT IN (SELECT account_id FROM RemovedAccounts) LIMIT 1", ("$g", id));
            bool any = remaining.ExecuteScalar() is not null;
            // MyGroups.enabled follows the settings: the first enabled account turns the group on
            // and the last disabled one turns it off, with the JSON copy rewritten so both agree.
            // enabledCount rises only when a group newly turns on, so later ids in the same call
            // see that slot as used.
            if (any != group.Enabled)
            {
                Execute(db, tx, "UPDATE MyGroups SET enabled=$on,data_json=$j WHERE id=$g", ("$g", id), ("$on", any ? 1 : 0), ("$j", DataJson.Serialize(group with { Enabled = any })));
                if (any) enabledCount++;
            }
            // Turning a group off for this account cancels its still-queued share tasks there, and
            // its queued tasks marked to reshare after a delete. Only tasks under this account's
            // publication plans are affected; running tasks and other states are left alone.
            if (!enabled) Execute(db, tx, """
                UPDATE TaskQueue SET state='Cancelled',error='此帳號已停用社團' WHERE group_id=$g AND state='Queued'
                AND (kind='Share' OR reshare_after_delete=1) AND plan_id IN (SELECT id FROM PublicationPlans WHERE account_id=$a)
                """, ("$g", id), ("$a", accountId));
            changed++;
        }
        tx.Commit();
        return (changed, skipped);
    }
    /// <summary>
    /// Creates the identity table on demand, inside the caller's transaction, before any read of
    /// it. Each account holds at most one identity key, and a key can belong to only one account.
    /// </summary>
    static void EnsureFacebookIdentities(SqliteConnection db, SqliteTransaction? tx)
        => Execute(db, tx, """
            CREATE TABLE IF NOT EXISTS FacebookIdentities(
                account_id TEXT PRIMARY KEY REFERENCES FacebookAccounts(id), identity_key TEXT NOT NULL UNIQUE)
            """);
    /// <summary>
    /// Lists non-removed accounts that still lack an identity key, ordered by id. The table is
    /// ensured first so the NOT IN subquery has a table to read even on files created before it
    /// existed.
    /// </summary>
    public IReadOnlyList<FacebookAccount> GetAccountsAwaitingIdentity()
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        EnsureFacebookIdentities(db, tx);
        using var command = Command(db, tx, """
            SELECT data_json FROM FacebookAccounts
            WHERE id NOT IN (SELECT account_id FROM FacebookIdentities)
              AND id NOT IN (SELECT account_id FROM RemovedAccounts) ORDER BY id
            """);
        var accounts = new List<FacebookAccount>();
        using var reader = command.ExecuteReader();
        while (reader.Read()) accounts.Add(DataJson.Deserialize<FacebookAccount>(reader.GetString(0)));
        tx.Commit();
        return accounts;
    }
    /// <summary>
    /// Wraps the lookup in its own transaction after ensuring the identity table, and commits even
    /// though nothing else is written so that the table creation is kept.
    /// </summary>
    public string? FindFacebookAccount(FacebookProfileIdentity identity)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        EnsureFacebookIdentities(db, tx);
        var account = FindFacebookAccount(db, tx, identity);
        tx.Commit();
        return account;
    }
    /// <summary>
    /// Matches accounts either by any of the identity's three URL forms against the stored
    /// profile_url, or by its key. Removed accounts are included, so a removed slot still claims
    /// its identity. Each account yields at most one row because account_id is the identity table's
    /// key. A second row therefore means two different accounts match, which throws instead of
    /// picking one. No match returns null.
    /// </summary>
    static string? FindFacebookAccount(SqliteConnection db, SqliteTransaction tx, FacebookProfileIdentity identity)
    {
        using var cmd = Command(db, tx, """
            SELECT a.id FROM FacebookAccounts a LEFT JOIN FacebookIdentities i ON i.account_id=a.id
            WHERE a.profile_url IN ($url,$numericUrl,$numericPath) OR i.identity_key=$key
            """, ("$url", identity.Url), ("$numericUrl", identity.NumericUrl), ("$numericPath", identity.NumericPath), ("$key", identity.Key));
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        string id = reader.GetString(0);
        if (reader.Read()) throw new InvalidOperationException("現有名額的 Facebook 身分有衝突，請先核對已連接的帳號。");
        return id;
    }
    /// <summary>
    /// Builds the account with a profile folder under the workspace, named by the hash of its id.
    /// It then saves the account with the identity, so the binding is checked and the key stored in
    /// the same transaction as the account row.
    /// </summary>
    public FacebookAccount RegisterVerifiedAccount(string id, string name, FacebookProfileIdentity identity)
    {
        var account = new FacebookAccount(id, identity.Url, name, Path.Combine(Workspace, "profiles", DataJson.Hash<string>(id)));
        SaveAccount(account, identity);
        return account;
    }
    /// <summary>
    /// Confirms that an existing, non-removed account is still the identity the browser reports,
    /// then stores the key if the account had none. An account that already has a key keeps it; a
    /// differing key is rejected by AssertFacebookBinding before any write.
    /// </summary>
    public void VerifyFacebookAccount(string id, FacebookProfileIdentity identity)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        using (var exists = Command(db, tx, "SELECT 1 FROM FacebookAccounts WHERE id=$id AND id NOT IN (SELECT account_id FROM RemovedAccounts)", ("$id", id)))
            if (exists.ExecuteScalar() is null) throw new InvalidOperationException("這個 Facebook 名額已移除，請重新連接帳號。");
        AssertFacebookBinding(db, tx, id, identity);
        RememberFacebookIdentity(db, tx, id, identity);
        tx.Commit();
    }
    /// <summary>
    /// Throws unless the identity may be bound to id. First, no other account may already match it.
    /// If id has no account row yet, adding it is refused while any non-removed account still lacks
    /// a key, so existing slots must be verified before new ones are added. For an existing row,
    /// the stored URL must equal one of the identity's three forms. When the account already has a
    /// key, a URL mismatch is tolerated only if identity.Url equals NumericUrl or NumericPath, and
    /// the stored key must always equal identity.Key.
    /// </summary>
    static void AssertFacebookBinding(SqliteConnection db, SqliteTransaction tx, string id, FacebookProfileIdentity identity)
    {
        EnsureFacebookIdentities(db, tx);
        string? owner = FindFacebookAccount(db, tx, identity);
        if (owner is not null && owner != id) throw new InvalidOperationException("這個 Facebook 帳號已連接在另一個名額。");
        using var cmd = Command(db, tx, """
            SELECT a.profile_url,i.identity_key FROM FacebookAccounts a LEFT JOIN FacebookIdentities i ON a.id=i.account_id
            WHERE a.id=$id
            """, ("$id", id));
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) {
            reader.Close();
            using var legacy = Command(db, tx, """
                SELECT 1 FROM FacebookAccounts WHERE id NOT IN (SELECT account_id FROM FacebookIdentities)
                    AND id NOT IN (SELECT account_id FROM RemovedAccounts) LIMIT 1
                """);
            if (legacy.ExecuteScalar() is not null) throw new InvalidOperationException("請先確認原本連接的 Facebook 帳號，再新增名額。");
            return;
        }
        // Example: the stored URL equals NumericUrl and the account has no key, so the binding is
        // accepted. Second example: the stored URL matches no form, a key exists, and identity.Url
        // equals identity.NumericPath; this is accepted only if the keys are equal.
        string stored = reader.GetString(0);
        bool canUpgrade = !reader.IsDBNull(1);
        if ((stored != identity.Url && stored != identity.NumericUrl && stored != identity.NumericPath
                && (!canUpgrade || (identity.Url != identity.NumericUrl && identity.Url != identity.NumericPath)))
            || (canUpgrade && reader.GetString(1) != identity.Key))
            throw new InvalidOperationException("目前的 Facebook 身分與原先連接的帳號不同，請切回原帳號。");
    }
    /// <summary>
    /// The upsert targets account_id only, so an account keeps its first key. A key already held by
    /// another account still violates the UNIQUE constraint on identity_key and throws.
    /// </summary>
    static void RememberFacebookIdentity(SqliteConnection db, SqliteTransaction tx, string id, FacebookProfileIdentity identity)
        => Execute(db, tx, "INSERT INTO FacebookIdentities(account_id,identity_key) VALUES($id,$key) ON CONFLICT(account_id) DO NOTHING",
            ("$id", id), ("$key", identity.Key));
    /// <summary>
    /// Absolute path of the workspace folder; the database file and the per-account profile folders
    /// are placed under it.
    /// </summary>
    public string Workspace { get; }

    readonly string connectionString;
    /// <summary>
    /// Creates the workspace folder and database file if they are missing, then brings the schema
    /// up to date. Each step is written to be repeatable: CREATE ... IF NOT EXISTS, INSERT OR
    /// IGNORE, column probes, or a named LocalMigrations marker.
    /// </summary>
    public LocalStore(string workspace)
    {
        Workspace = Path.GetFullPath(workspace);
        Directory.CreateDirectory(Workspace);
        // The ForeignKeys and DefaultTimeout settings apply to every connection Open creates, and
        // ReadWriteCreate lets the first run create the file.
        connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(Workspace, "realtorauto.db"),
            Mode = SqliteOpenMode.ReadWriteCreate, ForeignKeys = true, DefaultTimeout = 15,
        }.ToString();
        // Open applies WAL mode and the busy timeout before any schema statement runs.
        using var db = Open();
        // A property row may carry a sale price only for 'Sale' and a monthly rent only for
        // 'Rental'. Triggers make versions and snapshots impossible to update or delete. Partial
        // unique indexes allow one live listing per property and account, and one live group post
        // per property, account and group. Single-row tables use CHECK(id=1). Changing
        // WorkerState's paused flag or reason bumps FacebookPauseCheck's revision and sets its
        // next check to last_resume plus 900000 ms. A fresh pause also bumps every held account's
        // revision.
        Execute(db, null, """
            CREATE TABLE IF NOT EXISTS Properties(
                id TEXT PRIMARY KEY, kind TEXT NOT NULL CHECK(kind IN ('Sale','Rental')),
                sale_price_wan TEXT, monthly_rent TEXT, archived INTEGER NOT NULL,
                data_json TEXT NOT NULL, updated_at INTEGER NOT NULL,
                CHECK((kind='Sale' AND sale_price_wan IS NOT NULL AND monthly_rent IS NULL) OR
                      (kind='Rental' AND monthly_rent IS NOT NULL AND sale_price_wan IS NULL)));
            CREATE TABLE IF NOT EXISTS PropertyVersions(
                id TEXT PRIMARY KEY, property_id TEXT NOT NULL REFERENCES Properties(id),
                number INTEGER NOT NULL, content_hash TEXT NOT NULL, created_at INTEGER NOT NULL,
                data_json TEXT NOT NULL, UNIQUE(property_id,number));
            CREATE TABLE IF NOT EXISTS PublicationSnapshots(
                id TEXT PRIMARY KEY, version_id TEXT NOT NULL REFERENCES PropertyVersions(id),
                property_id TEXT NOT NULL REFERENCES Properties(id), content_hash TEXT NOT NULL UNIQUE,
                created_at INTEGER NOT NULL, data_json TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS BrandProfile(id INTEGER PRIMARY KEY CHECK(id=1),data_json TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS AchievementEvents(event_key TEXT PRIMARY KEY,kind TEXT NOT NULL,xp INTEGER NOT NULL CHECK(xp>0),at INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS MonsterEvents(event_key TEXT PRIMARY KEY,kind TEXT NOT NULL CHECK(kind IN ('TimelinePost','SocialPost','Evolution')),at INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS FacebookAccounts(id TEXT PRIMARY KEY,profile_url TEXT NOT NULL UNIQUE,
                profile_dir TEXT NOT NULL UNIQUE,data_json TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS RemovedAccounts(account_id TEXT PRIMARY KEY REFERENCES FacebookAccounts(id));
            CREATE TABLE IF NOT EXISTS MarketplaceInspectionDay(account_id TEXT PRIMARY KEY REFERENCES FacebookAccounts(id), day INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS MarketplaceInspectionRuns(account_id TEXT NOT NULL REFERENCES FacebookAccounts(id),
                day INTEGER NOT NULL, slot INTEGER NOT NULL, started_at INTEGER NOT NULL, completed_at INTEGER,
                PRIMARY KEY(account_id,day,slot));
            CREATE TABLE IF NOT EXISTS MyGroups(id TEXT PRIMARY KEY,enabled INTEGER NOT NULL,data_json TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS GroupAccountSettings(group_id TEXT NOT NULL REFERENCES MyGroups(id),account_id TEXT NOT NULL REFERENCES FacebookAccounts(id),enabled INTEGER NOT NULL,PRIMARY KEY(group_id,account_id));
            CREATE VIEW IF NOT EXISTS EnabledAccountGroups AS
                SELECT a.id account_id,g.id group_id FROM FacebookAccounts a JOIN MyGroups g ON g.enabled=1
                WHERE NOT EXISTS(SELECT 1 FROM RemovedAccounts r WHERE r.account_id=a.id)
                AND NOT EXISTS(SELECT 1 FROM GroupMemberships m WHERE m.group_id=g.id AND m.account_id=a.id AND (m.state<>'Joined' OR m.needs_reconciliation<>0))
                AND (NOT EXISTS(SELECT 1 FROM GroupAccountSettings s WHERE s.group_id=g.id)
                OR EXISTS(SELECT 1 FROM GroupAccountSettings s WHERE s.group_id=g.id AND s.account_id=a.id AND s.enabled=1));
            CREATE TABLE IF NOT EXISTS CatalogJoinQueue(account_id TEXT NOT NULL REFERENCES FacebookAccounts(id),group_id TEXT NOT NULL,
                owner TEXT NOT NULL, profile_url TEXT NOT NULL, state TEXT NOT NULL, ordinal INTEGER NOT NULL, PRIMARY KEY(owner,account_id,group_id));
            CREATE TABLE IF NOT EXISTS GroupMemberships(account_id TEXT NOT NULL REFERENCES FacebookAccounts(id),group_id TEXT NOT NULL,state TEXT NOT NULL,needs_reconciliation INTEGER NOT NULL DEFAULT 0,data_json TEXT NOT NULL,PRIMARY KEY(account_id,group_id));
            CREATE TABLE IF NOT EXISTS GroupJoinAttempts(id TEXT PRIMARY KEY,account_id TEXT NOT NULL REFERENCES FacebookAccounts(id),group_id TEXT NOT NULL,started_at INTEGER NOT NULL,dispatched_at INTEGER,state TEXT NOT NULL,delay_ms INTEGER NOT NULL DEFAULT 300000);
            CREATE INDEX IF NOT EXISTS ix_group_join_quota ON GroupJoinAttempts(account_id,started_at);
            CREATE TABLE IF NOT EXISTS PublicationPlans(id TEXT PRIMARY KEY,snapshot_id TEXT NOT NULL REFERENCES PublicationSnapshots(id),
                account_id TEXT NOT NULL REFERENCES FacebookAccounts(id),created_at INTEGER NOT NULL,
                confirmed_at INTEGER,started_at INTEGER,cancelled INTEGER NOT NULL DEFAULT 0,data_json TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS ActionIntents(id TEXT PRIMARY KEY,property_id TEXT NOT NULL REFERENCES Properties(id),
                account_id TEXT NOT NULL REFERENCES FacebookAccounts(id),kind TEXT NOT NULL,group_id TEXT,
                snapshot_id TEXT NOT NULL REFERENCES PublicationSnapshots(id),plan_id TEXT NOT NULL REFERENCES PublicationPlans(id),
                state TEXT NOT NULL,created_at INTEGER NOT NULL,submitted_at INTEGER,evidence_url TEXT,external_id TEXT,error TEXT);
            CREATE INDEX IF NOT EXISTS ix_intents_quota ON ActionIntents(account_id,created_at);
            CREATE INDEX IF NOT EXISTS ix_intents_property_group ON ActionIntents(property_id,group_id);
            CREATE INDEX IF NOT EXISTS ix_snapshots_property ON PublicationSnapshots(property_id);
            CREATE INDEX IF NOT EXISTS ix_plans_snapshot ON PublicationPlans(snapshot_id);
            CREATE INDEX IF NOT EXISTS ix_share_submission_time ON ActionIntents(submitted_at DESC)
                WHERE kind='Share' AND submitted_at IS NOT NULL;
            CREATE TABLE IF NOT EXISTS RemovedProperties(property_id TEXT PRIMARY KEY REFERENCES Properties(id));
            CREATE TABLE IF NOT EXISTS ListingReceiptChecks(intent_id TEXT PRIMARY KEY REFERENCES ActionIntents(id), attempts INTEGER NOT NULL, next_at INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS SelectedShareChecks(listing_id TEXT PRIMARY KEY REFERENCES MarketplaceListings(id),
                intent_id TEXT UNIQUE REFERENCES ActionIntents(id), checked_at INTEGER, detail TEXT, wait_reason TEXT);
            CREATE TABLE IF NOT EXISTS LastSharePickerResult(account_id TEXT NOT NULL,listing_id TEXT NOT NULL,observed_at INTEGER NOT NULL,
                candidates INTEGER NOT NULL,offered INTEGER NOT NULL,matched INTEGER NOT NULL,quota_skipped INTEGER NOT NULL,
                checked INTEGER NOT NULL,stop_reason TEXT NOT NULL,PRIMARY KEY(account_id,listing_id));
            CREATE TABLE IF NOT EXISTS NativePickerMenus(account_id TEXT NOT NULL, listing_id TEXT NOT NULL,
                observed_at INTEGER NOT NULL, complete INTEGER NOT NULL, names_hash TEXT NOT NULL, group_ids TEXT NOT NULL,
                search_visible INTEGER NOT NULL,PRIMARY KEY(account_id,listing_id));
            CREATE TABLE IF NOT EXISTS GroupShareSearchWaits(account_id TEXT NOT NULL,target TEXT NOT NULL,next_at INTEGER NOT NULL,
                reason TEXT NOT NULL,PRIMARY KEY(account_id,target));
            CREATE TABLE IF NOT EXISTS EmptySharePickers(account_id TEXT NOT NULL,listing_id TEXT NOT NULL,seen_at INTEGER NOT NULL,
                PRIMARY KEY(account_id,listing_id));
            CREATE TABLE IF NOT EXISTS SharePickerNotices(account_id TEXT PRIMARY KEY, listing_id TEXT NOT NULL, observed_at INTEGER NOT NULL, notice TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS UnavailableSharePickers(account_id TEXT PRIMARY KEY,listing_id TEXT NOT NULL,seen_at INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS SharePickerPauses(account_id TEXT PRIMARY KEY,paused_at INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS SharePickerThrottles(account_id TEXT PRIMARY KEY,retry_at INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS SellerLookupWaits(account_id TEXT PRIMARY KEY,next_at INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS PublishRetryCounts(task_id TEXT PRIMARY KEY REFERENCES TaskQueue(id), attempts INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS EnrichedActiveDraft(snapshot_id TEXT PRIMARY KEY REFERENCES PublicationSnapshots(id),facts_hash TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS PropertyActivationNotes(property_id TEXT PRIMARY KEY REFERENCES Properties(id),note TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS RequestedActivations(property_id TEXT PRIMARY KEY REFERENCES Properties(id),member TEXT NOT NULL,note TEXT NOT NULL,next_at INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS OwnerListingDeletionReceipts(
                task_id TEXT PRIMARY KEY REFERENCES TaskQueue(id), listing_id TEXT NOT NULL, member TEXT NOT NULL,
                recorded_at INTEGER NOT NULL, completion_notice TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS AfterCleanupActivations(property_id TEXT PRIMARY KEY REFERENCES RequestedActivations(property_id) ON DELETE CASCADE,
                member TEXT NOT NULL,requested_at INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS FacebookSendClicks(intent_id TEXT PRIMARY KEY REFERENCES ActionIntents(id),clicked_at INTEGER NOT NULL,accepted INTEGER NOT NULL DEFAULT 0);
            CREATE INDEX IF NOT EXISTS ix_facebook_send_click_time ON FacebookSendClicks(clicked_at);
            CREATE TABLE IF NOT EXISTS MarketplaceImports(listing_id TEXT PRIMARY KEY,account_id TEXT NOT NULL REFERENCES FacebookAccounts(id),
                property_id TEXT NOT NULL REFERENCES Properties(id),imported_at INTEGER NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_marketplace_import_property ON MarketplaceImports(property_id,account_id);
            CREATE TABLE IF NOT EXISTS MarketplaceImportTitles(listing_id TEXT PRIMARY KEY REFERENCES MarketplaceImports(listing_id),title TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS LocalMigrations(name TEXT PRIMARY KEY);
            CREATE TABLE IF NOT EXISTS MarketplaceListings(id TEXT PRIMARY KEY,property_id TEXT NOT NULL REFERENCES Properties(id),
                snapshot_id TEXT NOT NULL REFERENCES PublicationSnapshots(id),account_id TEXT NOT NULL REFERENCES FacebookAccounts(id),
                url TEXT NOT NULL,state TEXT NOT NULL,verified_at INTEGER,last_checked_at INTEGER);
            CREATE UNIQUE INDEX IF NOT EXISTS ix_live_listing ON MarketplaceListings(property_id,account_id) WHERE state NOT IN ('Deleted','SellerAbsent');
            CREATE TABLE IF NOT EXISTS SellerListingAbsences(listing_id TEXT PRIMARY KEY REFERENCES MarketplaceListings(id),
                task_id TEXT NOT NULL UNIQUE REFERENCES TaskQueue(id),intent_id TEXT UNIQUE REFERENCES ActionIntents(id),
                observed_at INTEGER NOT NULL,recorded_at INTEGER NOT NULL,source TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS MarketplaceGroupCounts(listing_id TEXT PRIMARY KEY REFERENCES MarketplaceListings(id),
                min_groups INTEGER NOT NULL,max_groups INTEGER NOT NULL,observed_at INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS MarketplaceGroupCountScans(account_id TEXT PRIMARY KEY REFERENCES FacebookAccounts(id),scanned_at INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS ShareReceiptSources(intent_id TEXT PRIMARY KEY REFERENCES ActionIntents(id),
                listing_id TEXT NOT NULL REFERENCES MarketplaceListings(id));
            CREATE TABLE IF NOT EXISTS GroupShareBatchClock(id INTEGER PRIMARY KEY CHECK(id=1), submitted_at INTEGER NOT NULL,
                interval_ms INTEGER NOT NULL DEFAULT 90000);
            CREATE TABLE IF NOT EXISTS NativeShareBaselines(account_id TEXT NOT NULL,listing_id TEXT NOT NULL,submitted_at INTEGER NOT NULL,
                prior_post_ids TEXT,PRIMARY KEY(account_id,listing_id,submitted_at));
            CREATE TABLE IF NOT EXISTS ShortShareBatches(account_id TEXT NOT NULL,listing_id TEXT NOT NULL,submitted_at INTEGER NOT NULL,
                reason TEXT NOT NULL,PRIMARY KEY(account_id,listing_id,submitted_at),
                FOREIGN KEY(account_id,listing_id,submitted_at) REFERENCES NativeShareBaselines(account_id,listing_id,submitted_at));
            CREATE TABLE IF NOT EXISTS RetainedListingVersions(listing_id TEXT NOT NULL REFERENCES MarketplaceListings(id),
                original_snapshot TEXT NOT NULL REFERENCES PublicationSnapshots(id),approved_snapshot TEXT NOT NULL REFERENCES PublicationSnapshots(id),
                PRIMARY KEY(listing_id,original_snapshot,approved_snapshot));
            CREATE TABLE IF NOT EXISTS GroupPosts(id TEXT PRIMARY KEY,property_id TEXT NOT NULL REFERENCES Properties(id),
                snapshot_id TEXT NOT NULL REFERENCES PublicationSnapshots(id),account_id TEXT NOT NULL REFERENCES FacebookAccounts(id),
                group_id TEXT NOT NULL REFERENCES MyGroups(id),listing_id TEXT NOT NULL,listing_url TEXT NOT NULL,
                post_url TEXT NOT NULL UNIQUE,state TEXT NOT NULL,published_verified_at INTEGER,expire_at INTEGER,last_checked_at INTEGER,
                CHECK((state='Verified' AND published_verified_at IS NOT NULL AND expire_at IS NOT NULL) OR state!='Verified'));
            CREATE UNIQUE INDEX IF NOT EXISTS ix_live_group_post ON GroupPosts(property_id,account_id,group_id) WHERE state!='Deleted';
            CREATE TABLE IF NOT EXISTS ClientLogs(id TEXT PRIMARY KEY,property_id TEXT NOT NULL REFERENCES Properties(id),
                at INTEGER NOT NULL,data_json TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS TaskQueue(id TEXT PRIMARY KEY,plan_id TEXT NOT NULL REFERENCES PublicationPlans(id),
                kind TEXT NOT NULL,group_id TEXT,post_id TEXT,state TEXT NOT NULL,not_before INTEGER NOT NULL,error TEXT);
            CREATE INDEX IF NOT EXISTS ix_taskqueue_state_due ON TaskQueue(state,not_before,id);
            CREATE INDEX IF NOT EXISTS ix_taskqueue_plan_group ON TaskQueue(plan_id,group_id);
            CREATE INDEX IF NOT EXISTS ix_taskqueue_open_destination ON TaskQueue(plan_id,kind,group_id,post_id)
                WHERE state IN ('Queued','Running','AwaitingReview','NeedsUser');
            CREATE TABLE IF NOT EXISTS PlanSchedules(plan_id TEXT PRIMARY KEY REFERENCES PublicationPlans(id),enabled INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS FacebookShareKinds(intent_id TEXT PRIMARY KEY REFERENCES ActionIntents(id),kind TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS FacebookDeletionRuns(intent_id TEXT PRIMARY KEY REFERENCES ActionIntents(id),account_id TEXT NOT NULL,listing_id TEXT NOT NULL,target_url TEXT NOT NULL,scope TEXT NOT NULL,selected TEXT NOT NULL,reported TEXT NOT NULL,outcome TEXT NOT NULL,detail TEXT NOT NULL,at INTEGER NOT NULL,UNIQUE(account_id,target_url));
            CREATE TABLE IF NOT EXISTS DeletionTaskSources(task_id TEXT PRIMARY KEY REFERENCES TaskQueue(id),listing_id TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS CleanupTargets(task_id TEXT PRIMARY KEY REFERENCES TaskQueue(id),url TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS PropertyCleanupRequests(member_id TEXT NOT NULL,property_id TEXT NOT NULL REFERENCES Properties(id),
                requested_at INTEGER NOT NULL,social_pending INTEGER NOT NULL,social_status TEXT NOT NULL,attention INTEGER NOT NULL,
                PRIMARY KEY(member_id,property_id));
            CREATE TABLE IF NOT EXISTS PropertyAutomation(property_id TEXT PRIMARY KEY REFERENCES Properties(id),enabled INTEGER NOT NULL,
                snapshot_id TEXT REFERENCES PublicationSnapshots(id),changed_at INTEGER NOT NULL,configuration_hash TEXT NOT NULL DEFAULT '');
            CREATE TABLE IF NOT EXISTS TimelineActivation(snapshot_id TEXT PRIMARY KEY REFERENCES PublicationSnapshots(id),member_key TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS ShareImports(share_key TEXT PRIMARY KEY,property_id TEXT NOT NULL REFERENCES Properties(id));
            CREATE TABLE IF NOT EXISTS QueueControl(id INTEGER PRIMARY KEY CHECK(id=1),cancel_until INTEGER);
            CREATE TABLE IF NOT EXISTS TimelineActions(id TEXT PRIMARY KEY,snapshot_id TEXT NOT NULL REFERENCES PublicationSnapshots(id),
                account_id TEXT NOT NULL REFERENCES FacebookAccounts(id),kind TEXT NOT NULL,state TEXT NOT NULL,
                created_at INTEGER NOT NULL,submitted_at INTEGER,data_json TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_timeline_quota ON TimelineActions(account_id,created_at);
            INSERT OR IGNORE INTO QueueControl VALUES(1,NULL);
            CREATE TABLE IF NOT EXISTS WorkerState(id INTEGER PRIMARY KEY CHECK(id=1),paused INTEGER NOT NULL,reason TEXT);
            INSERT OR IGNORE INTO WorkerState VALUES(1,0,NULL);
            CREATE TABLE IF NOT EXISTS FacebookPauseCheck(id INTEGER PRIMARY KEY CHECK(id=1), revision INTEGER NOT NULL DEFAULT 0,
                next_at INTEGER NOT NULL DEFAULT 0, last_resume INTEGER NOT NULL DEFAULT 0, note TEXT, human_account TEXT, task_id TEXT);
            INSERT OR IGNORE INTO FacebookPauseCheck(id) VALUES(1);
            CREATE TABLE IF NOT EXISTS FacebookAccountHolds(id TEXT PRIMARY KEY, reason TEXT, revision INTEGER NOT NULL DEFAULT 1,
                next_at INTEGER NOT NULL DEFAULT 0, last_resume INTEGER NOT NULL DEFAULT 0, note TEXT, human_account TEXT, task_id TEXT);
            CREATE VIEW IF NOT EXISTS HeldFacebookAccounts AS SELECT * FROM FacebookAccountHolds WHERE reason IS NOT NULL;
            CREATE VIEW IF NOT EXISTS ConfirmedFacebookRestrictions AS SELECT * FROM HeldFacebookAccounts
              WHERE reason LIKE 'Facebook/account/%' AND substr(reason,instr(reason,char(10))+1) IN (
                'Facebook 顯示因過度使用而暫時功能受限。已停止操作，等待 Facebook 解除限制。',
                'Facebook 顯示帳號功能受限，已暫停自動操作。請查看 Facebook 的限制通知。',
                'Facebook 的 Marketplace 權限內頁顯示功能受限。',
                'Facebook 帳號狀態顯示社團功能受限，正在等待官方解除。',
                'Facebook 顯示帳號已被鎖住、停用或暫時封鎖。',
                'Facebook 已限制這個帳號，並提供本人申訴或複查的入口。');
            CREATE TRIGGER IF NOT EXISTS invalidate_account_probes AFTER UPDATE ON WorkerState
              WHEN NEW.paused=1 AND OLD.paused=0 BEGIN
                UPDATE FacebookAccountHolds SET revision=revision+1 WHERE reason IS NOT NULL;
              END;
            CREATE TRIGGER IF NOT EXISTS reset_facebook_pause_check AFTER UPDATE ON WorkerState
              WHEN NEW.paused<>OLD.paused OR NEW.reason IS NOT OLD.reason BEGIN
                UPDATE FacebookPauseCheck SET revision=revision+1,next_at=last_resume+900000,note=NULL,human_account=NULL,task_id=NULL WHERE id=1;
              END;
            CREATE TRIGGER IF NOT EXISTS immutable_versions_update BEFORE UPDATE ON PropertyVersions BEGIN SELECT RAISE(ABORT,'Immutable version'); END;
            CREATE TRIGGER IF NOT EXISTS immutable_versions_delete BEFORE DELETE ON PropertyVersions BEGIN SELECT RAISE(ABORT,'Immutable version'); END;
            CREATE TRIGGER IF NOT EXISTS immutable_snapshots_update BEFORE UPDATE ON PublicationSnapshots BEGIN SELECT RAISE(ABORT,'Immutable snapshot'); END;
            CREATE TRIGGER IF NOT EXISTS immutable_snapshots_delete BEFORE DELETE ON PublicationSnapshots BEGIN SELECT RAISE(ABORT,'Immutable snapshot'); END;
            """);
        // Gives each non-archived property that has an enabled schedule on an uncancelled plan an
        // enabled PropertyAutomation row. With a single MAX aggregate, SQLite takes the bare s.id
        // from the row holding the maximum, so the snapshot recorded is the newest plan's.
        // Properties that already have a row, enabled or not, are left as they are.
        Execute(db, null, """
            INSERT OR IGNORE INTO PropertyAutomation(property_id,enabled,snapshot_id,changed_at)
            SELECT s.property_id,1,s.id,MAX(p.created_at) FROM PublicationPlans p
            JOIN PublicationSnapshots s ON s.id=p.snapshot_id JOIN PlanSchedules q ON q.plan_id=p.id
            JOIN Properties d ON d.id=s.property_id WHERE q.enabled=1 AND p.cancelled=0 AND d.archived=0 GROUP BY s.property_id;
            """);
        var columns = new HashSet<string>();
        using (var list = Command(db, null, "PRAGMA table_info(TaskQueue)"))
        using (var reader = list.ExecuteReader()) while (reader.Read()) columns.Add(reader.GetString(1));
        // The batch clock probe and its column add run in a short transaction of their own; COUNT
        // comes back as a 64-bit integer, hence the cast to long.
        using (var tx = db.BeginTransaction()) {
            using var check = Command(db, tx, "SELECT COUNT(*) FROM pragma_table_info('GroupShareBatchClock') WHERE name='interval_ms'");
            if ((long)check.ExecuteScalar()! == 0) Execute(db, tx, "ALTER TABLE GroupShareBatchClock ADD COLUMN interval_ms INTEGER NOT NULL DEFAULT 90000");
            tx.Commit(); }
        // TaskQueue as created above lacks these three columns, so a new file also gets them here.
        // The index created at the end of this block needs intent_id, so these adds must come
        // first.
        if (!columns.Contains("intent_id")) Execute(db, null, "ALTER TABLE TaskQueue ADD COLUMN intent_id TEXT REFERENCES ActionIntents(id)");
        if (!columns.Contains("jitter_seconds")) Execute(db, null, "ALTER TABLE TaskQueue ADD COLUMN jitter_seconds INTEGER NOT NULL DEFAULT 0");
        if (!columns.Contains("reshare_after_delete")) Execute(db, null, "ALTER TABLE TaskQueue ADD COLUMN reshare_after_delete INTEGER NOT NULL DEFAULT 0");
        var attemptColumns = new HashSet<string>();
        using (var list = Command(db, null, "PRAGMA table_info(GroupJoinAttempts)"))
        using (var reader = list.ExecuteReader()) while (reader.Read()) attemptColumns.Add(reader.GetString(1));
        // GroupJoinAttempts tables without the dispatch time or delay columns get them here, with
        // the same delay default as the CREATE statement.
        if (!attemptColumns.Contains("dispatched_at")) Execute(db, null, "ALTER TABLE GroupJoinAttempts ADD COLUMN dispatched_at INTEGER");
        if (!attemptColumns.Contains("delay_ms")) Execute(db, null, "ALTER TABLE GroupJoinAttempts ADD COLUMN delay_ms INTEGER NOT NULL DEFAULT 300000");
        var membershipColumns = new HashSet<string>();
        using (var list = Command(db, null, "PRAGMA table_info(GroupMemberships)"))
        using (var reader = list.ExecuteReader()) while (reader.Read()) membershipColumns.Add(reader.GetString(1));
        // When the reconciliation flag is added, memberships in one of the listed uncertain states
        // that carry an attempt id are flagged. The flag is set in both the column and the JSON,
        // so the view and the stored record agree that the pair must be rechecked.
        if (!membershipColumns.Contains("needs_reconciliation")) Execute(db, null, """
            ALTER TABLE GroupMemberships ADD COLUMN needs_reconciliation INTEGER NOT NULL DEFAULT 0;
            UPDATE GroupMemberships SET needs_reconciliation=1,data_json=json_set(data_json,'$.requiresReconciliation',json('true'))
            WHERE state IN ('Submitting','Unknown','NeedsManual','Unavailable') AND json_extract(data_json,'$.attemptId') IS NOT NULL;
            """);
        Execute(db, null, "CREATE INDEX IF NOT EXISTS ix_taskqueue_intent ON TaskQueue(intent_id) WHERE intent_id IS NOT NULL");
        // This step opens and commits its own transaction, so it has to run before
        // runtimeMigration begins; the connection cannot hold two transactions at once.
        MigrateImportedListingTasks(db);
        // Every later step shares this one transaction. Each named step first inserts its name
        // into LocalMigrations, which affects one row only the first time, so its body runs once
        // per database. If anything throws before Commit, the markers roll back with the changes
        // and the steps run again on the next start.
        using var runtimeMigration = db.BeginTransaction();
        // Releases plain queued share tasks held with the per-group message: their due time is
        // pulled back to now at most and the error is cleared. Empty-picker records are also
        // dropped when seen within 60000 ms after a complete picker observation. That observation
        // must have listed at least one group, shown no search box and be the same observation as
        // the last picker result for that account and listing.
        if (Execute(db, runtimeMigration, "INSERT OR IGNORE INTO LocalMigrations VALUES('ten-properties-per-group-per-day')") == 1) {
            Execute(db, runtimeMigration, """
                UPDATE TaskQueue SET not_before=MIN(not_before,$now),error=NULL
                WHERE kind='Share' AND state='Queued' AND intent_id IS NULL AND post_id IS NULL AND reshare_after_delete=0
                  AND error='同社團每日最多 2 個不同物件。';
                DELETE FROM EmptySharePickers AS e WHERE EXISTS (
                    SELECT 1 FROM NativePickerMenus m JOIN LastSharePickerResult r USING(account_id,listing_id)
                    WHERE m.account_id=e.account_id AND m.listing_id=e.listing_id AND m.complete=1 AND m.search_visible=0
                      AND json_array_length(m.group_ids)>0 AND m.observed_at=r.observed_at
                      AND e.seen_at BETWEEN m.observed_at AND m.observed_at+60000);
                """,
                ("$now", Ms(DateTimeOffset.UtcNow)));
        }
        // Installs a trigger that fires when a listing's state becomes 'Deleted' or
        // 'SellerAbsent'. It marks matching pending Publish intents as 'ProvenAbsent' and cancels
        // their open Publish tasks; a match needs the same listing id, URL, property and account.
        // The UPDATE that sets state to itself then fires the trigger once for listings already
        // retired that still have pending intents. An UPDATE OF trigger fires whenever the column
        // is assigned, even to the same value.
        if (Execute(db, runtimeMigration, "INSERT OR IGNORE INTO LocalMigrations VALUES('close-retired-listing-reviews')") == 1) {
            Execute(db, runtimeMigration, """
                CREATE TRIGGER close_retired_listing_reviews AFTER UPDATE OF state ON MarketplaceListings
                WHEN NEW.state IN ('Deleted','SellerAbsent')
                BEGIN
                    UPDATE ActionIntents SET state='ProvenAbsent',error=CASE NEW.state WHEN 'Deleted'
                        THEN 'Facebook 已回報原刊登已刪除，結束原刊登審核追蹤。'
                        ELSE '賣家後台查無原刊登，已封存審核工作；刪除結果依原紀錄保留。' END
                    WHERE kind='Publish' AND state='Pending' AND external_id=NEW.id AND evidence_url=NEW.url
                      AND property_id=NEW.property_id AND account_id=NEW.account_id;
                    UPDATE TaskQueue SET state='Cancelled',error='原刊登已封存，結束審核追蹤。'
                    WHERE kind='Publish' AND state IN ('Queued','AwaitingReview','NeedsUser','Unconfirmed') AND intent_id IN (
                        SELECT id FROM ActionIntents WHERE kind='Publish' AND state='ProvenAbsent'
                          AND external_id=NEW.id AND evidence_url=NEW.url AND property_id=NEW.property_id AND account_id=NEW.account_id);
                END;
                UPDATE MarketplaceListings SET state=state WHERE state IN ('Deleted','SellerAbsent') AND EXISTS (
                    SELECT 1 FROM ActionIntents i WHERE i.kind='Publish' AND i.state='Pending'
                      AND i.external_id=MarketplaceListings.id AND i.evidence_url=MarketplaceListings.url
                      AND i.property_id=MarketplaceListings.property_id AND i.account_id=MarketplaceListings.account_id);
                """);
        }
        // CREATE INDEX IF NOT EXISTS keeps whatever definition an index of that name already has.
        // Dropping and rebuilding it guarantees the predicate shown, which excludes both retired
        // states.
        if (Execute(db, runtimeMigration, "INSERT OR IGNORE INTO LocalMigrations VALUES('archive-absent-seller-listings')") == 1) {
            Execute(db, runtimeMigration, """
                DROP INDEX IF EXISTS ix_live_listing;
                CREATE UNIQUE INDEX ix_live_listing ON MarketplaceListings(property_id,account_id) WHERE state NOT IN ('Deleted','SellerAbsent');
                """);
        }
        // Share intents left 'Submitted' or 'Unknown' that have a recorded send click are settled
        // as 'Sent', with their error cleared.
        if (Execute(db, runtimeMigration, "INSERT OR IGNORE INTO LocalMigrations VALUES('end-automatic-group-readback')") == 1) {
            Execute(db, runtimeMigration, """
                UPDATE ActionIntents SET state='Sent',error=NULL WHERE kind='Share' AND state IN ('Submitted','Unknown')
                  AND EXISTS(SELECT 1 FROM FacebookSendClicks f WHERE f.intent_id=ActionIntents.id)
                """);
            // Runs on the same transaction, so its changes commit or roll back together with this
            // step's marker.
            SchedulerQueue.CloseDispatchedShares(db, runtimeMigration);
        }
        // Moves two kinds of task to 'NeedsUser' so they wait for a person instead of running
        // again. The first is queued group-post deletions that have a cleanup target. The second
        // is delete tasks whose intent was submitted but is still 'Unknown' or 'Submitted'.
        if (Execute(db, runtimeMigration, "INSERT OR IGNORE INTO LocalMigrations VALUES('bounded-native-deletions-v1')") == 1) {
            Execute(db, runtimeMigration, """
                UPDATE TaskQueue SET state='NeedsUser',error='未納入原生刪除回報，已保留待處理。'
                WHERE kind='DeleteGroupPost' AND state='Queued' AND id IN(SELECT task_id FROM CleanupTargets);
                UPDATE TaskQueue SET state='NeedsUser',error='刪除要求已送出，結果待確認。'
                WHERE kind IN ('DeleteListing','DeleteGroupPost') AND state IN ('Queued','Running','AwaitingReview') AND intent_id IN
                (SELECT id FROM ActionIntents WHERE submitted_at IS NOT NULL AND state IN ('Unknown','Submitted'));
                """);
        }
        // Links cleanup DeleteListing tasks to the listing they target. The listing's URL must
        // equal the cleanup URL, and it must belong to the plan's account and the snapshot's
        // property. Its id must be non-empty and all digits, since GLOB '*[^0-9]*' matches any id
        // containing a non-digit. Its URL must be exactly the canonical item URL built from that
        // id. INSERT OR IGNORE leaves any existing source row for a task unchanged.
        if (Execute(db, runtimeMigration, "INSERT OR IGNORE INTO LocalMigrations VALUES('bind-legacy-manual-cleanup-listings')") == 1) {
            Execute(db, runtimeMigration, """
                INSERT OR IGNORE INTO DeletionTaskSources(task_id,listing_id)
                SELECT t.id,l.id FROM CleanupTargets c JOIN TaskQueue t ON t.id=c.task_id
                JOIN PublicationPlans p ON p.id=t.plan_id JOIN PublicationSnapshots s ON s.id=p.snapshot_id
                JOIN MarketplaceListings l ON l.url=c.url AND l.account_id=p.account_id AND l.property_id=s.property_id
                WHERE t.kind='DeleteListing' AND t.reshare_after_delete=0
                  AND l.id<>'' AND l.id NOT GLOB '*[^0-9]*'
                  AND l.url='https://www.facebook.com/marketplace/item/' || l.id || '/'
                """);
        }
        // Runs on every start, not once: a global pause whose reason names an account is turned
        // into that account's hold, and the global pause is lifted.
        using (var legacy = Command(db, runtimeMigration, "SELECT reason FROM WorkerState WHERE paused=1")) {
            string? reason = legacy.ExecuteScalar() as string;
            // FacebookAccountPause.Read decides whether a reason belongs to one account; a null or
            // unrecognised reason leaves the global pause as it is.
            string? account = reason is null ? null : FacebookAccountPause.Read(reason)?.AccountId;
            if (account is not null) {
                // The hold copies next_at, last_resume, note, human_account and task_id from
                // FacebookPauseCheck and bumps revision. This has to happen before the WorkerState
                // update that follows, because clearing the pause fires the trigger that resets
                // those FacebookPauseCheck fields.
                Execute(db, runtimeMigration, """
                    INSERT INTO FacebookAccountHolds(id,reason,revision,next_at,last_resume,note,human_account,task_id)
                    SELECT $account,$reason,revision+1,next_at,last_resume,note,human_account,task_id FROM FacebookPauseCheck WHERE id=1
                    ON CONFLICT(id) DO UPDATE SET reason=excluded.reason,revision=FacebookAccountHolds.revision+1,
                      next_at=excluded.next_at,last_resume=excluded.last_resume,note=excluded.note,human_account=excluded.human_account,task_id=excluded.task_id
                    """, ("$account", account), ("$reason", reason));
                Execute(db, runtimeMigration, "UPDATE WorkerState SET paused=0,reason=NULL WHERE id=1");
            }
        }
        // Makes certain holds due at once. A hold qualifies when it has the given note, a reason
        // ending in the given text (the leading % in the LIKE pattern matches any prefix) and no
        // human account. A selected-share check with no intent must also wait on exactly that
        // reason for a listing of the held account. Setting next_at to 0 and bumping revision puts
        // these holds ahead of any later time.
        if (Execute(db, runtimeMigration, "INSERT OR IGNORE INTO LocalMigrations VALUES('recheck-share-picker-after-wording-only-hold')") == 1) {
            Execute(db, runtimeMigration, """
                UPDATE FacebookAccountHolds SET revision=revision+1,next_at=0
                WHERE note='上次操作遇到功能限制，正在等候 Facebook 確認解除。' AND reason LIKE $reason AND human_account IS NULL
                  AND EXISTS(SELECT 1 FROM SelectedShareChecks s JOIN MarketplaceListings l ON l.id=s.listing_id
                             WHERE s.intent_id IS NULL AND s.wait_reason=FacebookAccountHolds.reason AND l.account_id=FacebookAccountHolds.id)
                """, ("$reason", "%Facebook 顯示因過度使用而暫時功能受限。已停止操作，等待 Facebook 解除限制。"));
        }
        // Caps the next check of confirmed restrictions at ten minutes from now. Example: a held
        // account due in 60 minutes is moved to now plus 10 minutes, while one due in 5 minutes is
        // not selected by next_at>$limit and keeps its time. The global check is lowered with MIN
        // in the same way and never raised.
        if (Execute(db, runtimeMigration, "INSERT OR IGNORE INTO LocalMigrations VALUES('facebook-restriction-ten-minute-check')") == 1) {
            var now = DateTimeOffset.UtcNow; long nextMs = Ms(now.AddMinutes(10));
            List<(string Id, string Reason)> stale = [];
            // Holds are read into a list first and then filtered in C#, because
            // FacebookAccountPause.Read decides which reasons are confirmed restrictions.
            using (var read = Command(db, runtimeMigration, "SELECT id,reason FROM HeldFacebookAccounts WHERE next_at>$limit", ("$limit", nextMs)))
            using (var reader = read.ExecuteReader()) while (reader.Read()) stale.Add((reader.GetString(0), reader.GetString(1)));
            foreach (var held in stale) if (FacebookAccountPause.Read(held.Reason)?.IsConfirmedRestriction == true)
                Execute(db, runtimeMigration, "UPDATE FacebookAccountHolds SET next_at=$at WHERE id=$id", ("$at", nextMs), ("$id", held.Id));
            using var global = Command(db, runtimeMigration, "SELECT reason FROM WorkerState WHERE paused=1");
            if (FacebookAccountPause.Read(global.ExecuteScalar() as string)?.IsConfirmedRestriction == true)
                Execute(db, runtimeMigration, "UPDATE FacebookPauseCheck SET next_at=MIN(next_at,$at) WHERE id=1", ("$at", nextMs));
        }
        // Requeues cleanup DeleteListing tasks parked with the given error, but only while every
        // guard holds. The cleanup URL must match a live listing linked to the task, whose account
        // and property match the task's plan and snapshot. A cleanup request must exist and
        // automation must be off for the property. No deletion run may exist for that URL and no
        // DeleteListing intent for the pair may have been submitted. The account must not be
        // removed.
        if (Execute(db, runtimeMigration, "INSERT OR IGNORE INTO LocalMigrations VALUES('seller-row-cleanup-controls-v2')") == 1) {
            Execute(db, runtimeMigration, """
                UPDATE TaskQueue SET state='Queued',error=NULL WHERE kind='DeleteListing' AND state='NeedsUser'
                  AND reshare_after_delete=0 AND intent_id IS NULL AND error=$error
                  AND EXISTS(SELECT 1 FROM CleanupTargets c JOIN DeletionTaskSources d ON d.task_id=c.task_id
                    JOIN MarketplaceListings l ON l.id=d.listing_id AND l.url=c.url AND l.state NOT IN ('Deleted','SellerAbsent')
                    JOIN PublicationPlans p ON p.id=TaskQueue.plan_id AND p.account_id=l.account_id
                    JOIN PublicationSnapshots s ON s.id=p.snapshot_id AND s.property_id=l.property_id
                    JOIN PropertyCleanupRequests r ON r.property_id=l.property_id
                    JOIN PropertyAutomation a ON a.property_id=l.property_id AND a.enabled=0
                    WHERE c.task_id=TaskQueue.id
                      AND NOT EXISTS(SELECT 1 FROM FacebookDeletionRuns f WHERE f.account_id=l.account_id AND f.target_url=c.url)
                      AND NOT EXISTS(SELECT 1 FROM ActionIntents i WHERE i.account_id=l.account_id AND i.property_id=l.property_id
                          AND i.kind='DeleteListing' AND i.submitted_at IS NOT NULL)
                      AND NOT EXISTS(SELECT 1 FROM RemovedAccounts WHERE account_id=l.account_id))
                """, ("$error", "這一筆商品的更多選項：等待 15 秒仍找不到控制項，請在本機檢查 Facebook 介面。"));
        }
        // Tasks deferred to exactly the end of the current day, as TaiwanClock.DayRange reports
        // it, that carry the earlier quota message become due now. Tasks deferred to any other
        // time keep their time.
        if (Execute(db, runtimeMigration, "INSERT OR IGNORE INTO LocalMigrations VALUES('raise-daily-share-budget-to-600')") == 1) {
            DateTimeOffset now = DateTimeOffset.UtcNow, midnight = TaiwanClock.DayRange(now).End;
            Execute(db, runtimeMigration, """
                UPDATE TaskQueue SET not_before=$now,error=NULL
                WHERE kind='Share' AND state='Queued' AND intent_id IS NULL AND not_before=$midnight
                  AND error='此帳號今天的社團分享額度不足（每日 400 次）。'
                """, ("$now", Ms(now)), ("$midnight", Ms(midnight)));
        }
        // Each raise has its own marker named by the new limit, so these two calls run once each
        // and in this order. Waits written under the 600 message are released first, then those
        // under the 750 message.
        ReleaseObsoleteShareQuotaWaits(db, runtimeMigration, previousLimit: 600, newLimit: 750);
        ReleaseObsoleteShareQuotaWaits(db, runtimeMigration, previousLimit: 750, newLimit: 900);
        // Removes seller lookup waits whose due time is exactly an empty picker's seen_at plus
        // 600000 ms for the same account; all other waits are kept.
        if (Execute(db, runtimeMigration, "INSERT OR IGNORE INTO LocalMigrations VALUES('empty-picker-waits-per-listing')") == 1) {
            Execute(db, runtimeMigration, """
                DELETE FROM SellerLookupWaits WHERE EXISTS(SELECT 1 FROM EmptySharePickers e
                  WHERE e.account_id=SellerLookupWaits.account_id AND e.seen_at+600000=SellerLookupWaits.next_at)
                """);
        }
        // A lookup wait due exactly 1800000 ms after the account's unavailable picker was seen,
        // and still in the future, becomes a SharePickerPauses row stamped with that seen time.
        // The wait is then deleted by the same arithmetic against the pause, so the account keeps
        // the pause and no longer has the wait.
        if (Execute(db, runtimeMigration, "INSERT OR IGNORE INTO LocalMigrations VALUES('replace-picker-retry-loop')") == 1) {
            Execute(db, runtimeMigration, """
                INSERT OR IGNORE INTO SharePickerPauses
                SELECT u.account_id,u.seen_at FROM UnavailableSharePickers u JOIN SellerLookupWaits w USING(account_id)
                WHERE w.next_at=u.seen_at+1800000 AND w.next_at>$now;
                DELETE FROM SellerLookupWaits WHERE EXISTS (SELECT 1 FROM SharePickerPauses p
                    WHERE p.account_id=SellerLookupWaits.account_id AND p.paused_at+1800000=SellerLookupWaits.next_at);
                """, ("$now", Ms(DateTimeOffset.UtcNow)));
        }
        // Moves each pause's start forward to the account's unavailable-picker time when that time
        // is later. COALESCE keeps paused_at when the account has no such row, and MAX never moves
        // it back.
        if (Execute(db, runtimeMigration, "INSERT OR IGNORE INTO LocalMigrations VALUES('picker-retry-30-seconds')") == 1)
            Execute(db, runtimeMigration, """
                UPDATE SharePickerPauses SET paused_at=MAX(paused_at,COALESCE(
                    (SELECT u.seen_at FROM UnavailableSharePickers u WHERE u.account_id=SharePickerPauses.account_id),
                    paused_at))
                """);
        // Both markers are inserted on every pass, so both are recorded even when only one
        // backfill mode runs. If the description marker is new, the full backfill runs; if only
        // the headline marker is new, headlineOnly is true. Example: a file whose description
        // marker already exists gets descriptionBackfill false and headlineBackfill true, so it
        // gets a headline-only pass.
        bool descriptionBackfill = Execute(db, runtimeMigration, "INSERT OR IGNORE INTO LocalMigrations VALUES('marketplace-description-field-backfill-v1')") == 1;
        bool headlineBackfill = Execute(db, runtimeMigration, "INSERT OR IGNORE INTO LocalMigrations VALUES('marketplace-headline-orientation-v1')") == 1;
        if (descriptionBackfill || headlineBackfill) BackfillMarketplaceDescriptions(db, runtimeMigration, !descriptionBackfill);
        // Runs inside the same transaction, so whatever it writes is committed only together with
        // the steps above.
        FacebookRestrictedWork.Initialize(db, runtimeMigration);
        runtimeMigration.Commit();
    }
    /// <summary>
    /// Releases share tasks parked by an earlier daily limit, once per new limit, and returns at
    /// once when the marker for newLimit already exists. Affected tasks are plain queued shares
    /// with no intent, no post and no reshare flag, whose error is the old message alone or after
    /// the picker prefix. They must be already due or parked at the end of the current day, and
    /// their plan must not be cancelled. Example: previousLimit 750 builds the message containing
    /// 750, and a task parked until tonight with it becomes due now.
    /// </summary>
    static void ReleaseObsoleteShareQuotaWaits(SqliteConnection db, SqliteTransaction? tx, int previousLimit, int newLimit)
    {
        if (Execute(db, tx, "INSERT OR IGNORE INTO LocalMigrations VALUES($name)", ("$name", $"raise-daily-share-budget-to-{newLimit}")) == 0)
            return;
        var now = DateTimeOffset.UtcNow;
        string oldMessage = $"此帳號今天的社團分享額度不足（每日 {previousLimit} 次）。";
        Execute(db, tx, """
            UPDATE TaskQueue SET not_before=MIN(not_before,$now),error=NULL
            WHERE kind='Share' AND state='Queued' AND intent_id IS NULL AND post_id IS NULL AND reshare_after_delete=0
              AND error IN ($quota,$pickerQuota) AND (not_before<=$now OR not_before=$midnight)
              AND EXISTS (SELECT 1 FROM PublicationPlans p WHERE p.id=TaskQueue.plan_id AND p.cancelled=0)
            """, ("$quota", oldMessage), ("$pickerQuota", "稍後重查 Facebook 批次上架選單。" + oldMessage),
            ("$now", Ms(now)), ("$midnight", Ms(TaiwanClock.DayRange(now).End)));
    }
    /// <summary>
    /// Runs once per database. Open Publish tasks whose intent is missing, or failed before
    /// anything was submitted, become queued VerifyImportedListing tasks with no intent. This
    /// applies only when the plan is not cancelled and the plan's account already has an import of
    /// the same property. The marker check before the transaction avoids opening one on every
    /// start, and the insert result inside it guards the write.
    /// </summary>
    static void MigrateImportedListingTasks(SqliteConnection db)
    {
        using (var done = Command(db, null, "SELECT 1 FROM LocalMigrations WHERE name='reuse-imported-marketplace-listings'")) if (done.ExecuteScalar() is not null) return;
        using var tx = db.BeginTransaction();
        // Returning without Commit disposes the transaction and rolls it back; nothing has been
        // written at that point.
        if (Execute(db, tx, "INSERT OR IGNORE INTO LocalMigrations VALUES('reuse-imported-marketplace-listings')") == 0) return;
        Execute(db, tx, """
            UPDATE TaskQueue AS t SET kind='VerifyImportedListing',state='Queued',error=NULL,intent_id=NULL
            WHERE t.kind='Publish' AND t.state IN ('Queued','Running','NeedsUser','AwaitingReview')
              AND (t.intent_id IS NULL OR EXISTS(SELECT 1 FROM ActionIntents i WHERE i.id=t.intent_id AND i.state='Failed' AND i.submitted_at IS NULL))
              AND EXISTS(SELECT 1 FROM PublicationPlans p JOIN PublicationSnapshots s ON s.id=p.snapshot_id
                JOIN MarketplaceImports m ON m.property_id=s.property_id AND m.account_id=p.account_id
                WHERE p.id=t.plan_id AND p.cancelled=0);
            """);
        tx.Commit();
    }
    public SqliteConnection Open()
    {
        var db = new SqliteConnection(connectionString);
        db.Open();
        try { Execute(db, null, "PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=15000;"); }
        catch { db.Dispose(); throw; }
        return db;
    }
    /// <summary>
    /// Returns ExecuteNonQuery's affected-row count; the one-time steps compare it with 1 or 0 to
    /// tell a new LocalMigrations insert from an existing one.
    /// </summary>
    public static int Execute(SqliteConnection db, SqliteTransaction? tx, string sql, params (string Name, object? Value)[] args)
    {
        using var command = Command(db, tx, sql, args);
        return command.ExecuteNonQuery();
    }
    /// <summary>
    /// Binds each named pair as a parameter and maps null to DBNull, so SQL sees NULL. The caller
    /// must dispose the command. tx must be the connection's open transaction when one exists,
    /// because the library refuses a command without it while a transaction is pending.
    /// </summary>
    public static SqliteCommand Command(SqliteConnection db, SqliteTransaction? tx, string sql, params (string Name, object? Value)[] args)
    {
        var command = db.CreateCommand();
        command.Transaction = tx; command.CommandText = sql;
        foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }
    /// <summary>
    /// Every INTEGER time column holds Unix milliseconds produced by Ms; At turns them back into
    /// UTC offsets.
    /// </summary>
    public static long Ms(DateTimeOffset value) => value.ToUnixTimeMilliseconds();
    public static DateTimeOffset At(long value) => DateTimeOffset.FromUnixTimeMilliseconds(value);
    /// <summary>
    /// Reads the first column of the first row. No row, or a NULL or non-text value, yields
    /// default(T), which is null for the record types stored here.
    /// </summary>
    public static T? ReadJson<T>(SqliteConnection db, SqliteTransaction? tx, string sql, params (string Name, object? Value)[] args)
    {
        using var command = Command(db, tx, sql, args);
        return command.ExecuteScalar() is string json ? DataJson.Deserialize<T>(json) : default;
    }
    /// <summary>
    /// Validation runs before any connection is opened. Saving an archived draft cancels the
    /// property's pending work in the same transaction, so the archived flag and the cancellations
    /// commit together.
    /// </summary>
    public void SaveProperty(PropertyDraft draft)
    {
        ValidateDraft(draft);
        using var db = Open();
        using var tx = db.BeginTransaction();
        SaveProperty(db, tx, draft);
        if (draft.Archived) CancelPropertyTasks(db, tx, draft.Id);
        tx.Commit();
    }
    /// <summary>
    /// True when the listing id is known either as an import or as a published listing, for any
    /// account and in any state.
    /// </summary>
    public bool HasMarketplaceSource(string listingId)
    {
        using var db = Open();
        using var command = Command(db, null, """
            SELECT 1 FROM MarketplaceImports WHERE listing_id=$id UNION ALL SELECT 1 FROM MarketplaceListings WHERE id=$id LIMIT 1
            """, ("$id", listingId));
        return command.ExecuteScalar() is not null;
    }
    public PropertyDraft? GetMarketplaceImport(string accountId, string listingId)
    {
        using var db = Open();
        return KnownMarketplaceProperty(db, null, accountId, listingId);
    }
    /// <summary>
    /// Collects every account and property pair the listing id maps to, from imports and from
    /// published listings; UNION merges identical pairs. The first pair must belong to this
    /// account, its property must be neither archived nor removed, and the listing must not be
    /// retired. Otherwise the result is null and any further pair is not examined. A second
    /// distinct pair after a usable first one means the id maps to two properties or accounts,
    /// which throws.
    /// </summary>
    static PropertyDraft? KnownMarketplaceProperty(SqliteConnection db, SqliteTransaction? tx, string account, string id)
    {
        using var command = Command(db, tx, """
            SELECT k.account_id,k.property_id,p.data_json,p.archived,
                EXISTS(SELECT 1 FROM RemovedProperties r WHERE r.property_id=k.property_id),
                EXISTS(SELECT 1 FROM MarketplaceListings l WHERE l.id=$id AND l.state IN ('Deleted','SellerAbsent'))
            FROM (SELECT account_id,property_id FROM MarketplaceImports WHERE listing_id=$id
                  UNION SELECT account_id,property_id FROM MarketplaceListings WHERE id=$id) k
            JOIN Properties p ON p.id=k.property_id
            """, ("$id", id));
        using var reader = command.ExecuteReader();
        if (!reader.Read() || reader.GetString(0) != account || reader.GetBoolean(3) || reader.GetBoolean(4) || reader.GetBoolean(5)) return null;
        var property = DataJson.Deserialize<PropertyDraft>(reader.GetString(2));
        if (reader.Read()) throw new MarketplaceImportAmbiguousException();
        return property;
    }
    /// <summary>
    /// Same as the full overload, discarding whether an existing property was repaired.
    /// </summary>
    public bool ImportMarketplaceProperty(string accountId, string listingId, PropertyDraft draft)
        => ImportMarketplaceProperty(accountId, listingId, draft, out _);
    /// <summary>
    /// Returns true only when the listing produced a new property. It returns false when the
    /// listing id is taken but not usable for this account, or when the matching property is
    /// archived or removed. It also returns false when an existing property was matched, and then
    /// repaired tells whether that property's facts or photos were filled in. Nothing commits until
    /// the end, so a throw rolls back the mapping and any new property.
    /// </summary>
    public bool ImportMarketplaceProperty(string accountId, string listingId, PropertyDraft draft, out bool repaired,
        string? sellerTitle = null, Guid? expectedProperty = null)
    {
        repaired = false;
        // The source URL must be exactly the canonical item URL, trailing slash included, and
        // FacebookUrls.ListingId must read the same id back from it. Otherwise the import is
        // refused before any database work.
        if (draft.Facts.SourceUrl != "https://www.facebook.com/marketplace/item/" + listingId + "/" || FacebookUrls.ListingId(draft.Facts.SourceUrl) != listingId) throw new ArgumentException("匯入的原刊登網址不符。");
        ValidateDraft(draft);
        using var db = Open();
        using var tx = db.BeginTransaction();
        using (var account = Command(db, tx, "SELECT 1 FROM FacebookAccounts WHERE id=$a AND NOT EXISTS(SELECT 1 FROM RemovedAccounts WHERE account_id=$a)", ("$a", accountId)))
            if (account.ExecuteScalar() is null) throw new InvalidOperationException("帳號已移除，停止匯入。");
        // A known mapping for this listing is tried first; it yields a property only for this
        // account and only while neither the listing nor the property is retired.
        var existing = KnownMarketplaceProperty(db, tx, accountId, listingId);
        if (existing is null)
        {
            // Reaching this point with the id already mapped means KnownMarketplaceProperty
            // rejected it: the mapping belongs to another account, or the listing is retired, or
            // the property is archived or removed. The import is refused rather than adding a
            // second mapping.
            using var occupied = Command(db, tx, "SELECT 1 FROM MarketplaceImports WHERE listing_id=$id UNION ALL SELECT 1 FROM MarketplaceListings WHERE id=$id LIMIT 1",
                ("$id", listingId));
            if (occupied.ExecuteScalar() is not null) return false;
            // Falls back to properties whose stored source URL equals this one, ignoring a
            // trailing slash. Sorting by the archived-or-removed flag puts live properties first,
            // so an archived or removed first row means every match is, and the import stops. A
            // second live match makes the choice ambiguous and throws.
            using var cmd = Command(db, tx, """
                SELECT p.data_json,p.archived OR EXISTS(SELECT 1 FROM RemovedProperties r WHERE r.property_id=p.id)
                FROM Properties p WHERE rtrim(json_extract(p.data_json,'$.facts.sourceUrl'),'/')=$url
                ORDER BY 2 ASC
                """, ("$url", draft.Facts.SourceUrl.TrimEnd('/')));
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                if (reader.GetBoolean(1)) return false;
                existing = DataJson.Deserialize<PropertyDraft>(reader.GetString(0));
                if (reader.Read() && !reader.GetBoolean(1)) throw new MarketplaceImportAmbiguousException();
            }
        }
        if (existing is null)
        {
            // Last fallback: MarketplacePropertyIdentity.Find looks for a match among the live
            // properties of the same kind, passed in insertion order by rowid.
            var active = new List<PropertyDraft>();
            using (var load = Command(db, tx, """
                SELECT data_json FROM Properties p WHERE archived=0 AND kind=$kind AND NOT EXISTS(SELECT 1 FROM RemovedProperties r WHERE r.property_id=p.id) ORDER BY p.rowid
                """, ("$kind", draft.Facts.Kind.ToString()))) using (var reader = load.ExecuteReader()) while (reader.Read()) active.Add(DataJson.Deserialize<PropertyDraft>(reader.GetString(0)));
            existing = MarketplacePropertyIdentity.Find(draft, active);
            // When the caller names the property it expects, a different match, or no match at
            // all, is treated as ambiguous instead of creating a new property.
            if (expectedProperty is not null && (existing?.Id != expectedProperty))
                throw new MarketplaceImportAmbiguousException();
            // Only now, with no match by mapping, URL or identity, is the draft saved as a new
            // property, which still goes through the address-uniqueness check.
            if (existing is null) SaveProperty(db, tx, draft);
        }
        // DO NOTHING keeps any existing mapping for the listing id. The property recorded is the
        // match if there is one, otherwise the draft itself.
        Execute(db, tx, "INSERT INTO MarketplaceImports VALUES($id,$a,$p,$at) ON CONFLICT(listing_id) DO NOTHING",
            ("$id", listingId), ("$a", accountId), ("$p", (existing ?? draft).Id.ToString()), ("$at", Ms(DateTimeOffset.UtcNow)));
        // Repeats the expected-property check for the paths where the match came from a known
        // mapping or the source URL, which skipped the check above. The throw rolls back the
        // mapping just written.
        if (expectedProperty is not null && (existing?.Id != expectedProperty))
            throw new MarketplaceImportAmbiguousException();
        // A blank seller title writes nothing. Otherwise the title is stored, and an existing
        // title is replaced only when it differs.
        if (!string.IsNullOrWhiteSpace(sellerTitle))
            Execute(db, tx, """
                INSERT INTO MarketplaceImportTitles VALUES($id,$title) ON CONFLICT(listing_id) DO UPDATE SET title=excluded.title WHERE title<>excluded.title
                """, ("$id", listingId), ("$title", sellerTitle));
        if (existing is not null)
        {
            // Only missing facts are filled from the draft, and the draft's photos are used only
            // when the property has none, so values already on the property are kept.
            var merged = existing with { Facts = MarketplaceImportFacts.FillMissing(existing.Facts, draft.Facts),
                OriginalPhotos = existing.OriginalPhotos.Length == 0 ? draft.OriginalPhotos : existing.OriginalPhotos };
            // An unchanged merge still commits, so the mapping and title written above are kept.
            if (DataJson.Hash(merged) == DataJson.Hash(existing)) { tx.Commit(); return false; }
            ValidateDraft(merged);
            // The merged property is saved, and its enrichment recorded for any active automation,
            // before repaired is set.
            SaveProperty(db, tx, merged);
            RememberMarketplaceEnrichment(db, tx, existing, merged);
            tx.Commit(); repaired = true; return false;
        }
        tx.Commit();
        return true;
    }
    /// <summary>
    /// Maps property id to note for the member. It includes all of the member's requests and,
    /// unless requestsOnly is true, every non-empty stand-alone note for properties the member has
    /// no request for. A property never appears from both sources, so its request note is the one
    /// returned.
    /// </summary>
    public Dictionary<Guid, string> ActivationNotes(string member, bool requestsOnly = false)
    {
        using var db = Open();
        using var cmd = Command(db, null, """
            SELECT property_id,note FROM RequestedActivations WHERE member=$m
            UNION ALL SELECT n.property_id,n.note FROM PropertyActivationNotes n WHERE $only=0 AND n.note!=''
              AND NOT EXISTS(SELECT 1 FROM RequestedActivations r WHERE r.property_id=n.property_id AND r.member=$m)
            """, ("$m", member), ("$only", requestsOnly ? 1 : 0));
        using var reader = cmd.ExecuteReader();
        var notes = new Dictionary<Guid, string>();
        while (reader.Read()) notes[Guid.Parse(reader.GetString(0))] = reader.GetString(1);
        return notes;
    }
    /// <summary>
    /// Records or replaces the single request for a property. The property must exist, be
    /// unarchived and not be removed; otherwise the SELECT yields no row and nothing is written,
    /// without an error. A later call overwrites the member, note and due time.
    /// </summary>
    public void RequestActivation(Guid id, string member, string note, DateTimeOffset due)
    {
        using var db = Open();
        Execute(db, null, """
            INSERT INTO RequestedActivations SELECT id,$m,$note,$at FROM Properties p WHERE id=$id AND archived=0
            AND NOT EXISTS(SELECT 1 FROM RemovedProperties WHERE property_id=p.id)
            ON CONFLICT(property_id) DO UPDATE SET member=$m,note=$note,next_at=$at
            """, ("$m", member), ("$id", id.ToString()), ("$note", note), ("$at", Ms(due)));
    }
    /// <summary>
    /// Claims one due request for the member. Requests not waiting on cleanup come first, because
    /// EXISTS sorts false before true; then the earliest due time, then the id. The same statement
    /// pushes the claimed row 30 minutes ahead, so it is not due again while it is handled.
    /// Example: claimed at 10:00, its next_at becomes 10:30.
    /// </summary>
    public Guid? ClaimActivation(string member, DateTimeOffset now)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        using var cmd = Command(db, tx, """
            UPDATE RequestedActivations SET next_at=$retry WHERE property_id=(
                SELECT r.property_id FROM RequestedActivations r
                WHERE r.member=$m AND r.next_at<=$at ORDER BY EXISTS(SELECT 1 FROM AfterCleanupActivations w WHERE w.property_id=r.property_id),r.next_at,r.property_id LIMIT 1)
            RETURNING property_id
            """, ("$m", member), ("$at", Ms(now)), ("$retry", Ms(now.AddMinutes(30))));
        var value = cmd.ExecuteScalar() as string;
        var id = value is null ? (Guid?)null : Guid.Parse(value);
        // When PropertyCleanup.RestartWaiting returns true for the claimed property, the request
        // is set to retry in one minute instead and the caller gets null, as if nothing were due.
        if (id is Guid deferred && PropertyCleanup.RestartWaiting(db, tx, deferred))
        {
            Execute(db, tx, "UPDATE RequestedActivations SET next_at=$next WHERE property_id=$id", ("$next", Ms(now.AddMinutes(1))), ("$id", value!));
            id = null;
        }
        tx.Commit();
        return id;
    }
    /// <summary>
    /// Updates the note only while the request still belongs to this member; otherwise nothing
    /// changes.
    /// </summary>
    public void DescribeRequestedActivation(Guid id, string member, string note)
    {
        using var db = Open();
        Execute(db, null, """
            UPDATE RequestedActivations SET note=$note WHERE property_id=$id AND member=$m
            """, ("$id", id.ToString()), ("$m", member), ("$note", note));
    }
    /// <summary>
    /// Builds the canonical item URL from the listing id chosen by ImportedListingId, or returns
    /// null when the account has no usable import of the property.
    /// </summary>
    public string? ImportedListingUrl(Guid propertyId, string accountId)
    {
        using var db = Open();
        string? listingId = ImportedListingId(db, null, propertyId, accountId);
        return listingId is null ? null : "https://www.facebook.com/marketplace/item/" + listingId + "/";
    }
    /// <summary>
    /// Returns true only when the evidence shows that the listing belongs to a different property
    /// than target. The listing must be recorded as this account's, under another property, in
    /// 'Verified' or 'Pending' state. The observed title and price must equal that owner's
    /// snapshot, and the owner's title and price must both differ from the target's. Differing
    /// address keys then decide. Without both keys, two positive building areas that differ decide.
    /// A failed step anywhere returns false.
    /// </summary>
    public bool IsDifferentSellerProperty(string accountId, string listingId, string observedTitle, long observedPrice, PublicationSnapshot target)
    {
        // NFKC folds compatibility forms, such as full-width and half-width characters, into one
        // form before trimming, so titles that differ only that way compare equal.
        static string Title(string value) => value.Normalize(NormalizationForm.FormKC).Trim();
        using var db = Open();
        using var owner = Command(db, null, """
            SELECT snapshot_id FROM MarketplaceListings WHERE id=$id AND account_id=$account
              AND property_id!=$property AND state IN ('Verified','Pending')
            """, ("$id", listingId), ("$account", accountId), ("$property", target.PropertyId.ToString()));
        if (owner.ExecuteScalar() is not string id) return false;
        var service = new PublicationService(this);
        PublicationSnapshot snapshot = service.GetSnapshot(Guid.Parse(id));
        if (Title(observedTitle) != Title(snapshot.Title) || observedPrice != snapshot.PriceYuan
            || Title(snapshot.Title) == Title(target.Title) || snapshot.PriceYuan == target.PriceYuan) return false;
        var ownerFacts = service.GetVersion(snapshot.VersionId).Facts;
        var targetFacts = service.GetVersion(target.VersionId).Facts;
        string? ownerAddress = PropertyAddress.Key(ownerFacts), targetAddress = PropertyAddress.Key(targetFacts);
        if (ownerAddress is not null && targetAddress is not null && ownerAddress != targetAddress) return true;
        // Area falls back from the recorded building size to the registered area read from the
        // features text. A zero, negative or missing area on either side cannot prove a
        // difference.
        decimal? ownerArea = ownerFacts.BuildingPing ?? MarketplaceImportFacts.RegisteredBuildingArea(ownerFacts.Features);
        decimal? targetArea = targetFacts.BuildingPing ?? MarketplaceImportFacts.RegisteredBuildingArea(targetFacts.Features);
        return ownerArea is > 0 && targetArea is > 0 && ownerArea != targetArea;
    }
    /// <summary>
    /// Picks one usable import of the property for the account and skips imports whose listing is
    /// retired. Ordering by l.id IS NULL puts imports that already have a listing row first, then
    /// the earliest imported, then the earliest inserted.
    /// </summary>
    internal static string? ImportedListingId(SqliteConnection db, SqliteTransaction? tx, Guid propertyId, string accountId)
    {
        using var cmd = Command(db, tx, """
            SELECT m.listing_id FROM MarketplaceImports m LEFT JOIN MarketplaceListings l ON l.id=m.listing_id
            WHERE m.property_id=$p AND m.account_id=$a AND (l.id IS NULL OR l.state NOT IN ('Deleted','SellerAbsent'))
            ORDER BY l.id IS NULL,m.imported_at,m.rowid LIMIT 1
            """, ("$p", propertyId.ToString()), ("$a", accountId));
        return cmd.ExecuteScalar() as string;
    }
    /// <summary>
    /// Returns the seller title saved at import, or null if none was given.
    /// </summary>
    public string? ImportedSellerTitle(string listingId)
    {
        using var db = Open();
        using var cmd = Command(db, null, "SELECT title FROM MarketplaceImportTitles WHERE listing_id=$id", ("$id", listingId));
        return cmd.ExecuteScalar() as string;
    }
    /// <summary>
    /// Records an imported listing as the published listing for a started plan. The import must
    /// match the snapshot's property and the plan's account, and the plan must be uncancelled and
    /// started on this snapshot. Any automation row must be on and point at this snapshot, and the
    /// account must not be removed. All checks and writes share one transaction, so a failure at
    /// any later step also undoes the task update.
    /// </summary>
    public void UseImportedListing(Guid? taskId, PublicationPlan plan, PublicationSnapshot snapshot, string url, DateTimeOffset checkedAt)
    {
        string listingId = FacebookUrls.ListingId(url) ?? throw new ArgumentException("匯入的刊登編號無效。");
        using var db = Open(); using var tx = db.BeginTransaction();
        using (var source = Command(db, tx, """
            SELECT 1 FROM MarketplaceImports m JOIN PublicationPlans p ON p.account_id=m.account_id
            WHERE m.listing_id=$id AND m.property_id=$property AND m.account_id=$account
              AND p.id=$plan AND p.snapshot_id=$snapshot AND p.cancelled=0 AND p.started_at IS NOT NULL
              AND NOT EXISTS(SELECT 1 FROM PropertyAutomation a WHERE a.property_id=$property AND (a.enabled=0 OR a.snapshot_id!=$snapshot))
              AND NOT EXISTS(SELECT 1 FROM RemovedAccounts r WHERE r.account_id=$account)
            """, ("$id", listingId), ("$property", snapshot.PropertyId.ToString()), ("$account", plan.AccountId),
                ("$plan", plan.Id.ToString()), ("$snapshot", snapshot.Id.ToString())))
            if (source.ExecuteScalar() is null) throw new InvalidOperationException("匯入來源或啟用狀態已變更，暫停沿用刊登。");
        // With a task id, exactly one running VerifyImportedListing task of this plan with no
        // intent must be closed as Done. Any other count means the task has moved on, and the call
        // fails.
        if (taskId is Guid id && Execute(db, tx, """
            UPDATE TaskQueue SET state='Done',error='已核對並沿用原 Marketplace 刊登。'
            WHERE id=$task AND kind='VerifyImportedListing' AND state='Running' AND intent_id IS NULL AND plan_id=$plan
            """, ("$task", id.ToString()), ("$plan", plan.Id.ToString())) != 1) throw new InvalidOperationException("匯入來源或啟用狀態已變更，暫停沿用刊登。");
        // Inserts the listing as 'Verified'. For an existing id, the conditional update only
        // refreshes last_checked_at when property, account and snapshot match and the listing is
        // still 'Verified'. Otherwise no row is affected and the count check throws.
        if (Execute(db, tx, """
            INSERT INTO MarketplaceListings(id,property_id,snapshot_id,account_id,url,state,verified_at,last_checked_at)
            VALUES($id,$property,$snapshot,$account,$url,'Verified',$at,$at)
            ON CONFLICT(id) DO UPDATE SET last_checked_at=excluded.last_checked_at
            WHERE property_id=excluded.property_id AND account_id=excluded.account_id AND snapshot_id=excluded.snapshot_id AND state='Verified'
            """, ("$id", listingId), ("$property", snapshot.PropertyId.ToString()), ("$snapshot", snapshot.Id.ToString()),
            ("$account", plan.AccountId), ("$url", url), ("$at", Ms(checkedAt))) != 1)
            throw new InvalidOperationException("原刊登記錄已變更，稍後重新核對。");
        tx.Commit();
    }
    /// <summary>
    /// Saves an edit only when the stored property still hashes the same as expected, so a
    /// concurrent edit is caught. Returns true when the facts or the photo list changed while
    /// automation was on. In that case the property's pending work is cancelled and automation
    /// switched off before the save.
    /// </summary>
    public bool SaveEditedProperty(PropertyDraft draft, PropertyDraft expected)
    {
        ValidateDraft(draft);
        if (draft.Id != expected.Id) throw new ArgumentException("物件編號不符。");
        using var db = Open(); using var tx = db.BeginTransaction();
        if (DataJson.Hash(ReadJson<PropertyDraft>(db, tx, "SELECT data_json FROM Properties WHERE id=$id", ("$id", draft.Id.ToString()))) != DataJson.Hash(expected))
            throw new InvalidOperationException("這筆物件剛有更新，請重新開啟後核對修改。");
        bool factsChanged = DataJson.Hash(draft.Facts) != DataJson.Hash(expected.Facts) || !draft.OriginalPhotos.SequenceEqual(expected.OriginalPhotos);
        using (var active = Command(db, tx, "SELECT 1 FROM PropertyAutomation WHERE property_id=$p AND enabled=1", ("$p", draft.Id.ToString())))
        {
            bool automated = factsChanged && active.ExecuteScalar() is not null;
            if (automated) CancelPropertyTasks(db, tx, draft.Id);
            SaveProperty(db, tx, draft);
            // Makes any pending activation request due at once. When the cancel above ran, it has
            // already deleted the request, so this matters only when automation stayed on.
            Execute(db, tx, "UPDATE RequestedActivations SET next_at=0 WHERE property_id=$p", ("$p", draft.Id.ToString()));
            tx.Commit();
            return automated;
        }
    }
    /// <summary>
    /// Accepts a draft only when no live property has its id. A removed property with that id is
    /// brought back: its removal mark is deleted first, because SaveProperty refuses removed ids.
    /// </summary>
    public void PromoteFieldProperty(PropertyDraft draft)
    {
        ValidateDraft(draft);
        using var db = Open(); using var tx = db.BeginTransaction();
        using (var exists = Command(db, tx, "SELECT 1 FROM Properties WHERE id=$id AND id NOT IN (SELECT property_id FROM RemovedProperties)", ("$id", draft.Id.ToString())))
            if (exists.ExecuteScalar() is not null) throw new InvalidOperationException("這筆正式物件剛有更新，請重新核對。");
        Execute(db, tx, "DELETE FROM RemovedProperties WHERE property_id=$id", ("$id", draft.Id.ToString()));
        SaveProperty(db, tx, draft);
        tx.Commit();
    }
    /// <summary>
    /// A draft whose source is a marketplace item URL on that host is validated with a missing
    /// region allowed. The id must not be empty and there may be at most 30
    /// photos. Each photo path must exist as a file at the time of the call.
    /// </summary>
    static void ValidateDraft(PropertyDraft draft)
    {
        draft.Facts.RequireSupportedProperty();
        bool facebookSource = Uri.TryCreate(draft.Facts.SourceUrl, UriKind.Absolute, out var source)
            && source.Host == "www.facebook.com" && source.AbsolutePath.StartsWith("/marketplace/item/", StringComparison.Ordinal);
        draft.Facts.Validate(allowMissingRegion: facebookSource);
        if (draft.Id == Guid.Empty) throw new ArgumentException("物件 ID 無效。");
        if (draft.OriginalPhotos.Length > 30) throw new ArgumentException("單一物件最多 30 張照片。");
        foreach (var photo in draft.OriginalPhotos)
            if (!File.Exists(photo)) throw new FileNotFoundException("照片不存在。", photo);
    }
    /// <summary>
    /// Refuses removed ids, then rejects a full address already used by any other non-removed
    /// property, archived ones included. The check deserializes every other row, so its cost grows
    /// with the table. The upsert rewrites every column and stores prices as invariant-culture
    /// text, so the value does not depend on the machine's culture. The table's CHECK fails the
    /// write if the kind and price columns disagree.
    /// </summary>
    static void SaveProperty(SqliteConnection db, SqliteTransaction tx, PropertyDraft draft)
    {
        using (var removed = Command(db, tx, "SELECT 1 FROM RemovedProperties WHERE property_id=$id", ("$id", draft.Id.ToString())))
            if (removed.ExecuteScalar() is not null) throw new InvalidOperationException("這筆物件已從清單刪除，請重新選取物件。");
        string? address = PropertyAddress.Key(draft.Facts);
        if (address is not null)
        {
            using var command = Command(db, tx, "SELECT data_json FROM Properties WHERE id!=$id AND id NOT IN (SELECT property_id FROM RemovedProperties)",
                ("$id", draft.Id.ToString()));
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var other = DataJson.Deserialize<PropertyDraft>(reader.GetString(0));
                if (PropertyAddress.Key(other.Facts) == address)
                    throw new InvalidOperationException("同一完整門牌只能建立一個物件。已存在「" + other.Facts.Title + "」，請到物件列表開啟原物件修改。");
            }
        }
        Execute(db, tx, """
            INSERT INTO Properties VALUES($id,$kind,$sale,$rent,$archived,$json,$at)
            ON CONFLICT(id) DO UPDATE SET kind=$kind,sale_price_wan=$sale,monthly_rent=$rent,archived=$archived,data_json=$json,updated_at=$at;
            """, ("$id", draft.Id.ToString()), ("$kind", draft.Facts.Kind.ToString()),
            ("$sale", draft.Facts.SalePriceWan?.ToString(CultureInfo.InvariantCulture)),
            ("$rent", draft.Facts.MonthlyRent?.ToString(CultureInfo.InvariantCulture)),
            ("$archived", draft.Archived ? 1 : 0), ("$json", DataJson.Serialize(draft)), ("$at", Ms(DateTimeOffset.UtcNow)));
    }
    /// <summary>
    /// Returns the property created earlier for this share key, or null when the key is unknown.
    /// </summary>
    public Guid? FindShareImport(string shareKey)
    {
        using var db = Open();
        using var command = Command(db, null, "SELECT property_id FROM ShareImports WHERE share_key=$k", ("$k", shareKey));
        return command.ExecuteScalar() is string id ? Guid.Parse(id) : null;
    }
    /// <summary>
    /// Idempotent per share key: a known key returns its existing property without saving the
    /// draft. Otherwise the draft is saved and linked in one transaction. Validation runs first, so
    /// a bad draft throws even for a known key.
    /// </summary>
    public Guid SaveShareImport(string shareKey, PropertyDraft draft)
    {
        PublicProperty.Require(shareKey, "分享收據", 64);
        ValidateDraft(draft);
        using var db = Open();
        using var tx = db.BeginTransaction();
        using (var command = Command(db, tx, "SELECT property_id FROM ShareImports WHERE share_key=$k", ("$k", shareKey)))
            if (command.ExecuteScalar() is string id) return Guid.Parse(id);
        SaveProperty(db, tx, draft);
        Execute(db, tx, "INSERT INTO ShareImports VALUES($k,$p)", ("$k", shareKey), ("$p", draft.Id.ToString()));
        tx.Commit();
        return draft.Id;
    }
    /// <summary>
    /// Returns archived and removed properties too; only an unknown id throws.
    /// </summary>
    public PropertyDraft GetProperty(Guid id)
    {
        using var db = Open();
        return ReadJson<PropertyDraft>(db, null, "SELECT data_json FROM Properties WHERE id=$id", ("$id", id.ToString()))
            ?? throw new KeyNotFoundException("找不到物件。");
    }

    /// <summary>
    /// Removes a property only when the stored copy still hashes the same as expected. Pending work
    /// is cancelled, the row is archived with its JSON updated to match, and a removal mark is
    /// added. After that SaveProperty refuses the id, and only PromoteFieldProperty can bring it
    /// back.
    /// </summary>
    public void RemovePropertyFromList(PropertyDraft expected)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        string id = expected.Id.ToString();
        var current = ReadJson<PropertyDraft>(db, tx, "SELECT data_json FROM Properties WHERE id=$id", ("$id", id));
        if (DataJson.Hash(current) != DataJson.Hash(expected)) throw new InvalidOperationException("物件剛有更新，請重新核對後再刪除。");
        CancelPropertyTasks(db, tx, expected.Id);
        Execute(db, tx, "UPDATE Properties SET archived=1,data_json=$json,updated_at=$at WHERE id=$id",
            ("$json", DataJson.Serialize(expected with { Archived = true })), ("$id", id), ("$at", Ms(DateTimeOffset.UtcNow)));
        Execute(db, tx, "INSERT OR IGNORE INTO RemovedProperties VALUES($id)", ("$id", id));
        tx.Commit();
    }

    /// <summary>
    /// Newest first by updated_at, which every save refreshes. Removed properties are never
    /// returned, and archived ones only on request.
    /// </summary>
    public IReadOnlyList<PropertyDraft> GetProperties(bool includeArchived = false)
    {
        using var db = Open();
        using var command = Command(db, null, "SELECT data_json FROM Properties WHERE (archived=0 OR $all=1) AND id NOT IN (SELECT property_id FROM RemovedProperties) ORDER BY updated_at DESC",
            ("$all", includeArchived ? 1 : 0));
        using var reader = command.ExecuteReader();
        var list = new List<PropertyDraft>();
        while (reader.Read()) list.Add(DataJson.Deserialize<PropertyDraft>(reader.GetString(0)));
        return list;
    }
    /// <summary>
    /// The brand is a single row with id 1; saving replaces it after the brand's own validation.
    /// </summary>
    public void SaveBrand(BrandProfile brand)
    {
        brand.Validate();
        using var db = Open();
        Execute(db, null, "INSERT INTO BrandProfile VALUES(1,$json) ON CONFLICT(id) DO UPDATE SET data_json=$json",
            ("$json", DataJson.Serialize(brand)));
    }
    /// <summary>
    /// Throws when no brand has been saved yet.
    /// </summary>
    public BrandProfile GetBrand()
    {
        using var db = Open();
        return ReadJson<BrandProfile>(db, null, "SELECT data_json FROM BrandProfile WHERE id=1")
            ?? throw new InvalidOperationException("請先完整儲存品牌與法定揭露資料。");
    }
    public void SaveAccount(FacebookAccount account) => SaveAccount(account, null);
    /// <summary>
    /// The profile folder must be exactly the workspace's profiles folder for the hash of the
    /// account id, compared case-insensitively as full paths. The profile URL is stored in
    /// canonical form. With an identity the binding rules apply; without one, an existing account
    /// may not switch to a different profile URL. Saving also deletes any removal mark, so
    /// registering a removed account again brings it back.
    /// </summary>
    void SaveAccount(FacebookAccount account, FacebookProfileIdentity? identity)
    {
        FacebookUrls.ValidateProfile(account.ProfileUrl);
        PublicProperty.Require(account.Id, "Facebook 帳號 ID", 100);
        PublicProperty.Require(account.DisplayName, "帳號名稱", 150);
        var expectedDirectory = Path.GetFullPath(Path.Combine(Workspace, "profiles", DataJson.Hash(account.Id)));
        if (!string.Equals(Path.GetFullPath(account.UserDataDir), expectedDirectory, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Profile 必須使用這個帳號專屬的工作區資料夾。");
        using var db = Open(); using var tx = db.BeginTransaction();
        string profile = FacebookUrls.CanonicalProfile(account.ProfileUrl);
        if (identity is not null) AssertFacebookBinding(db, tx, account.Id, identity);
        else using (var existing = Command(db, tx, "SELECT profile_url FROM FacebookAccounts WHERE id=$id", ("$id", account.Id)))
        if (existing.ExecuteScalar() is string url && url != profile)
            throw new InvalidOperationException("這個名額已連接另一個個人檔案，請從 Facebook 登入畫面重新確認身分。");
        Execute(db, tx, "INSERT INTO FacebookAccounts VALUES($id,$url,$dir,$json) ON CONFLICT(id) DO UPDATE SET profile_url=$url,profile_dir=$dir,data_json=$json",
            ("$id", account.Id), ("$url", profile), ("$dir", expectedDirectory), ("$json", DataJson.Serialize(account)));
        if (identity is not null) RememberFacebookIdentity(db, tx, account.Id, identity);
        Execute(db, tx, "DELETE FROM RemovedAccounts WHERE account_id=$id", ("$id", account.Id));
        tx.Commit();
    }
    /// <summary>
    /// Returns removed accounts too; only an unknown id throws.
    /// </summary>
    public FacebookAccount GetAccount(string id)
    {
        using var db = Open();
        return ReadJson<FacebookAccount>(db, null, "SELECT data_json FROM FacebookAccounts WHERE id=$id", ("$id", id))
            ?? throw new KeyNotFoundException("找不到 Facebook 帳號。");
    }
    /// <summary>
    /// Ordered by id; removed accounts are included only when includeRemoved is true.
    /// </summary>
    public IReadOnlyList<FacebookAccount> GetAccounts(bool includeRemoved = false)
    {
        using var db = Open();
        using var command = Command(db, null, "SELECT data_json FROM FacebookAccounts WHERE $all=1 OR id NOT IN (SELECT account_id FROM RemovedAccounts) ORDER BY id",
            ("$all", includeRemoved ? 1 : 0));
        using var reader = command.ExecuteReader();
        var list = new List<FacebookAccount>();
        while (reader.Read()) list.Add(DataJson.Deserialize<FacebookAccount>(reader.GetString(0)));
        return list;
    }
    /// <summary>
    /// Held accounts whose slot is not removed, soonest next check first, then by id.
    /// </summary>
    public IReadOnlyList<(string AccountId, string Reason)> GetFacebookHolds()
    {
        using var db = Open();
        using var command = Command(db, null, """
            SELECT id,reason FROM HeldFacebookAccounts h WHERE NOT EXISTS(SELECT 1 FROM RemovedAccounts r WHERE r.account_id=h.id)
            ORDER BY next_at,id
            """);
        using var reader = command.ExecuteReader();
        var holds = new List<(string AccountId, string Reason)>();
        while (reader.Read()) holds.Add((reader.GetString(0), reader.GetString(1)));
        return holds;
    }
    /// <summary>
    /// Reads holds and accounts through separate connections and returns the non-removed accounts
    /// that have no hold.
    /// </summary>
    public IReadOnlyList<FacebookAccount> GetRunnableFacebookAccounts()
    {
        var held = GetFacebookHolds().Select(h => h.AccountId).ToHashSet(StringComparer.Ordinal);
        return GetAccounts().Where(a => !held.Contains(a.Id)).ToArray();
    }
    public bool IsFacebookAccountHeld(string id)
    {
        using var db = Open();
        return IsFacebookAccountHeld(db, null, id);
    }
    /// <summary>
    /// Applies no removed-account filter, unlike GetFacebookHolds; any row with a hold reason
    /// counts.
    /// </summary>
    internal static bool IsFacebookAccountHeld(SqliteConnection db, SqliteTransaction? tx, string id)
    {
        using var command = Command(db, tx, "SELECT 1 FROM HeldFacebookAccounts WHERE id=$id", ("$id", id));
        return command.ExecuteScalar() is not null;
    }
    public bool IsFacebookRestrictionConfirmed(string accountId)
    {
        using var db = Open();
        using var command = Command(db, null, "SELECT 1 FROM ConfirmedFacebookRestrictions WHERE id=$id", ("$id", accountId));
        return command.ExecuteScalar() is not null;
    }
    public void RemoveAccount(string id) => RemoveAccount(id, false);
    /// <summary>
    /// Removes an account only when nothing for it is left unresolved; GetAccount throws first for
    /// an unknown id.
    /// </summary>
    public void RemoveAccount(string id, bool pauseWorker)
    {
        GetAccount(id);
        using var db = Open(); using var tx = db.BeginTransaction();
        // The pause must be written in the same transaction, because the check below counts an
        // unpaused worker as unresolved work; without a pause in place, removal always fails. Only
        // a running worker is paused, so an existing reason is kept, and the pause fires the
        // WorkerState triggers.
        if (pauseWorker) Execute(db, tx, "UPDATE WorkerState SET paused=1,reason='使用者暫停' WHERE id=1 AND paused=0");
        // Sum of everything that must be settled first: live listings and undeleted group posts.
        // It also counts intents in flight or awaiting an outcome, and timeline posts still live
        // without a verified trash or delete action. Running tasks, an unpaused worker and
        // memberships awaiting reconciliation count too. Any nonzero total aborts the removal.
        const string unresolvedWork = """
            (SELECT COUNT(*) FROM MarketplaceListings WHERE account_id=$id AND state NOT IN ('Deleted','SellerAbsent'))+
            (SELECT COUNT(*) FROM GroupPosts WHERE account_id=$id AND state!='Deleted')+
            (SELECT COUNT(*) FROM ActionIntents WHERE account_id=$id AND state IN ('InFlight','Submitted','Unknown','Pending'))+
            (SELECT COUNT(*) FROM TimelineActions a WHERE a.account_id=$id AND (a.state IN ('InFlight','Submitted','Unknown') OR
              a.kind='Publish' AND a.state='Verified' AND NOT EXISTS(SELECT 1 FROM TimelineActions d WHERE d.kind IN ('MoveToTrash','DeletePermanently') AND d.state='Verified' AND json_extract(d.data_json,'$.parentId')=a.id)))+
            (SELECT COUNT(*) FROM TaskQueue t JOIN PublicationPlans p ON p.id=t.plan_id WHERE p.account_id=$id AND t.state='Running')+
            (SELECT COUNT(*) FROM WorkerState WHERE paused=0)
            +(SELECT COUNT(*) FROM GroupMemberships WHERE account_id=$id AND needs_reconciliation=1)
            """;
        using (var check = Command(db, tx, $"SELECT {unresolvedWork}", ("$id", id)))
            if ((long)check.ExecuteScalar()! != 0) throw new InvalidOperationException("請先暫停工作、查明上次操作結果，並處理這個帳號仍有記錄的刊登，再移除帳號。");
        // Disables the account's schedules, cancels its queued and account-held tasks, cancels its
        // plans and marks it removed. Tasks in other states keep their state.
        Execute(db, tx, """
            UPDATE PlanSchedules SET enabled=0 WHERE plan_id IN (SELECT id FROM PublicationPlans WHERE account_id=$id);
            UPDATE TaskQueue SET state='Cancelled' WHERE state IN ('Queued','AccountHeld') AND plan_id IN (SELECT id FROM PublicationPlans WHERE account_id=$id);
            UPDATE PublicationPlans SET cancelled=1 WHERE account_id=$id; INSERT OR IGNORE INTO RemovedAccounts VALUES($id);
            """, ("$id", id));
        // Clearing the reason drops the account from HeldFacebookAccounts; revision is bumped and
        // the task link cleared with it.
        Execute(db, tx, "UPDATE FacebookAccountHolds SET revision=revision+1,reason=NULL,task_id=NULL WHERE id=$id", ("$id", id));
        Execute(db, tx, "DELETE FROM CatalogJoinQueue WHERE account_id=$a", ("$a", id));
        // Runs after the account is marked removed. A group that was enabled only through this
        // account now has no enabled non-removed setting, so it is switched off, JSON included.
        // Groups with no settings rows are not touched here.
        using (var cmd = Command(db, tx, """
            SELECT data_json FROM MyGroups g WHERE g.enabled=1 AND EXISTS
            (SELECT 1 FROM GroupAccountSettings s WHERE s.account_id=$a AND s.group_id=g.id)
            AND NOT EXISTS(SELECT 1 FROM GroupAccountSettings s WHERE s.group_id=g.id AND s.enabled=1
               AND s.account_id NOT IN (SELECT account_id FROM RemovedAccounts))
            """, ("$a", id)))
        using (var reader = cmd.ExecuteReader()) { var changed = new List<MyGroup>(); while (reader.Read()) changed.Add(DataJson.Deserialize<MyGroup>(reader.GetString(0)));
            foreach (var group in changed) Execute(db, tx, "UPDATE MyGroups SET enabled=0,data_json=$j WHERE id=$g", ("$g", group.Id), ("$j", DataJson.Serialize(group with { Enabled = false }))); }
        tx.Commit();
    }
    /// <summary>
    /// Uses the same profile folder rule as RegisterVerifiedAccount but saves without an identity,
    /// so only the rule that the profile URL may not change applies.
    /// </summary>
    public FacebookAccount RegisterAccount(string id, string profileUrl, string name)
    {
        var account = new FacebookAccount(id, profileUrl, name, Path.Combine(Workspace, "profiles", DataJson.Hash(id)));
        SaveAccount(account);
        return account;
    }
    public void SaveGroup(MyGroup group) => SaveGroups([group]);
    public void SaveGroups(IEnumerable<MyGroup> groups, int? maxEnabled = null) => WriteGroups(groups, maxEnabled, false);
    public void ImportScannedGroups(IEnumerable<MyGroup> groups, int? maxEnabled) => WriteGroups(groups, maxEnabled, true);
    /// <summary>
    /// Validates every group before touching the database, then keeps the first entry for each id.
    /// During a scan import, the stored record wins, enabled flag included. The scanned name
    /// replaces only a stored name that starts with the placeholder prefix literal. Scanned tags
    /// replace only stored tags that are blank. All writes share one transaction.
    /// </summary>
    void WriteGroups(IEnumerable<MyGroup> groups, int? maxEnabled, bool importingScan)
    {
        var values = groups.ToArray();
        foreach (var group in values)
        {
            if (FacebookUrls.GroupId(group.Url) != group.Id) throw new ArgumentException("社團 ID 與網址不符。");
            PublicProperty.Require(group.Name, "社團名稱", 200);
            if (group.RegionTag.Length > 200 || group.PropertyTypeTag.Length > 200) throw new ArgumentException("社團標籤最多 200 字。");
        }
        values = values.DistinctBy(g => g.Id).ToArray();
        using var db = Open(); using var tx = db.BeginTransaction();
        if (importingScan)
            // A library scan observes membership and display text, never whether the operator has enabled it locally.
            for (int i = 0; i < values.Length; i++)
                if (ReadJson<MyGroup>(db, tx, "SELECT data_json FROM MyGroups WHERE id=$id", ("$id", values[i].Id)) is { } old)
                    values[i] = old with { Name = old.Name.StartsWith("社團 ", StringComparison.Ordinal) ? values[i].Name : old.Name,
                        RegionTag = string.IsNullOrWhiteSpace(old.RegionTag) ? values[i].RegionTag : old.RegionTag,
                        PropertyTypeTag = string.IsNullOrWhiteSpace(old.PropertyTypeTag) ? values[i].PropertyTypeTag : old.PropertyTypeTag };
        // Simulates the enabled set after this save. The limit is enforced only when the save
        // turns on a group not already enabled, so saves that keep or lower the count pass even
        // above the limit. Example: limit 5 with 6 enabled; a save that only disables groups
        // passes. Enabling a new group while the other six stay on gives 7 and throws.
        var enabled = new HashSet<string>();
        using (var read = Command(db, tx, "SELECT id FROM MyGroups WHERE enabled=1"))
        using (var reader = read.ExecuteReader()) while (reader.Read()) enabled.Add(reader.GetString(0));
        bool creates = values.Any(g => g.Enabled && !enabled.Contains(g.Id));
        foreach (var group in values) if (group.Enabled) enabled.Add(group.Id); else enabled.Remove(group.Id);
        if (maxEnabled is int limit && enabled.Count > limit && creates)
            throw new InvalidOperationException($"啟用後共有 {enabled.Count} 個社團，超過方案上限 {limit} 個。請減少勾選，或取消「匯入後啟用」。本次未儲存任何變更。");
        // The URL is stored in the canonical form built from the id, which the check above proved
        // matches the given URL.
        foreach (var group in values)
            Execute(db, tx, "INSERT INTO MyGroups VALUES($id,$enabled,$json) ON CONFLICT(id) DO UPDATE SET enabled=$enabled,data_json=$json", ("$id", group.Id),
                ("$enabled", group.Enabled ? 1 : 0), ("$json", DataJson.Serialize(group with { Url = "https://www.facebook.com/groups/" + group.Id })));
        tx.Commit();
    }
    public IReadOnlyList<MyGroup> GetGroups()
    {
        using var db = Open();
        using var command = Command(db, null, "SELECT data_json FROM MyGroups ORDER BY id");
        using var reader = command.ExecuteReader();
        var list = new List<MyGroup>();
        while (reader.Read()) list.Add(DataJson.Deserialize<MyGroup>(reader.GetString(0)));
        return list;
    }
    /// <summary>
    /// Loads every group and picks the one with this id; the id is the table key, so at most one
    /// can match.
    /// </summary>
    public MyGroup GetGroup(string id) => GetGroups().SingleOrDefault(x => x.Id == id) ?? throw new KeyNotFoundException("找不到社團。");
    /// <summary>
    /// The property must exist, archived or not, because GetProperty throws for an unknown id.
    /// </summary>
    public void SaveClientLog(ClientLog log)
    {
        GetProperty(log.PropertyId);
        PublicProperty.Require(log.PublicFeedback, "回饋", 2000);
        using var db = Open();
        Execute(db, null, "INSERT INTO ClientLogs VALUES($id,$property,$at,$json)", ("$id", log.Id.ToString()),
            ("$property", log.PropertyId.ToString()), ("$at", Ms(log.At)), ("$json", DataJson.Serialize(log)));
    }
    /// <summary>
    /// The range is half-open: from is included, to is not, and the logs come back in time order.
    /// </summary>
    public IReadOnlyList<ClientLog> GetClientLogs(Guid propertyId, DateTimeOffset from, DateTimeOffset to)
    {
        using var db = Open();
        using var command = Command(db, null, "SELECT data_json FROM ClientLogs WHERE property_id=$p AND at>=$from AND at<$to ORDER BY at",
            ("$p", propertyId.ToString()), ("$from", Ms(from)), ("$to", Ms(to)));
        using var reader = command.ExecuteReader();
        var logs = new List<ClientLog>();
        while (reader.Read()) logs.Add(DataJson.Deserialize<ClientLog>(reader.GetString(0)));
        return logs;
    }
    public void SetPaused(bool paused, string? reason = null)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        SetWorkerPause(db, tx, paused, reason);
        tx.Commit();
    }
    /// <summary>
    /// A pause whose reason FacebookAccountPause.Read ties to one account becomes that account's
    /// hold and leaves the global worker running. Any other pause, and every resume, writes
    /// WorkerState.
    /// </summary>
    internal static void SetWorkerPause(SqliteConnection db, SqliteTransaction tx, bool paused, string? reason)
    {
        var holdingAccount = paused ? FacebookAccountPause.Read(reason) : null;
        bool confirmsRestriction = holdingAccount?.IsConfirmedRestriction ?? false;
        // Only a confirmed restriction gets a due time, now plus
        // FacebookRecoveryQueue.RestrictionCheckInterval; otherwise the value is 0.
        long restrictionStatusAt = confirmsRestriction
            ? Ms(DateTimeOffset.UtcNow + FacebookRecoveryQueue.RestrictionCheckInterval)
            : 0;
        if (holdingAccount?.AccountId is { } holdingAccountId)
        {
            // A new hold row is inserted with next_at as computed, so an unconfirmed hold starts
            // at 0. An existing row is updated only when it holds no reason, or when this pause
            // confirms a restriction the account does not yet have confirmed. Then next_at becomes
            // the restriction time or last_resume plus 900000 ms, and the pending check fields are
            // cleared. Other existing holds keep their first reason.
            Execute(db, tx, """
                INSERT INTO FacebookAccountHolds(id,reason,next_at) VALUES($a,$reason,$next)
                ON CONFLICT(id) DO UPDATE SET reason=excluded.reason,revision=revision+1,
                    next_at=CASE WHEN excluded.next_at>0 THEN excluded.next_at ELSE last_resume+900000 END,
                    task_id=NULL,note=NULL,human_account=NULL
                WHERE FacebookAccountHolds.reason IS NULL OR ($confirmed=1 AND
                    NOT EXISTS(SELECT 1 FROM ConfirmedFacebookRestrictions WHERE id=$a))
                """, ("$a", holdingAccountId), ("$reason", reason), ("$confirmed", confirmsRestriction ? 1 : 0), ("$next", restrictionStatusAt));
            if (confirmsRestriction) FacebookRestrictedWork.Park(db, tx, holdingAccountId);
        }
        else
        {
            // A change to paused or reason fires the trigger that clears FacebookPauseCheck's
            // note, so after any real change the conditional note write below can apply.
            Execute(db, tx, "UPDATE WorkerState SET paused=$p,reason=$r WHERE id=1", ("$p", paused), ("$r", reason));
            if (confirmsRestriction)
                Execute(db, tx, "UPDATE FacebookPauseCheck SET next_at=$at,note=$note WHERE id=1 AND note IS NULL",
                    ("$at", restrictionStatusAt), ("$note", "Facebook 暫時限制此帳號使用功能。工作台會稍後查看限制是否解除。"));
        }
    }
    /// <summary>
    /// Relies on the singleton row that the constructor always inserts.
    /// </summary>
    public (bool Paused, string? Reason) GetWorkerState()
    {
        using var db = Open();
        using var command = Command(db, null, "SELECT paused,reason FROM WorkerState WHERE id=1");
        using var reader = command.ExecuteReader();
        reader.Read();
        return (reader.GetInt32(0) == 1, reader.IsDBNull(1) ? null : reader.GetString(1));
    }
    /// <summary>
    /// Leaves an existing pause and its reason as they are; only a running worker is paused.
    /// </summary>
    public void PauseForShutdown()
    {
        using var db = Open();
        Execute(db, null, "UPDATE WorkerState SET paused=1,reason='關閉工作台，重開後接續' WHERE id=1 AND paused=0");
    }
    public void CancelPropertyTasks(Guid propertyId)
    {
        using var db = Open(); using var tx = db.BeginTransaction();
        CancelPropertyTasks(db, tx, propertyId); tx.Commit();
    }
    /// <summary>
    /// Deletes the property's activation requests and notes, switches automation off (creating the
    /// row if needed) and disables its plan schedules. Queued and account-held tasks are cancelled.
    /// NeedsUser tasks are cancelled too, except deletions, when their intent is missing or failed
    /// before submission. Tasks with a cleanup target are never cancelled here, so cleanup can
    /// still finish.
    /// </summary>
    internal static void CancelPropertyTasks(SqliteConnection db, SqliteTransaction tx, Guid propertyId)
    {
        Execute(db, tx, "DELETE FROM RequestedActivations WHERE property_id=$p", ("$p", propertyId.ToString()));
        Execute(db, tx, "DELETE FROM PropertyActivationNotes WHERE property_id=$p", ("$p", propertyId.ToString()));
        Execute(db, tx, "INSERT INTO PropertyAutomation(property_id,enabled,changed_at) VALUES($p,0,$at) ON CONFLICT(property_id) DO UPDATE SET enabled=0,changed_at=$at", ("$p", propertyId.ToString()), ("$at", Ms(DateTimeOffset.UtcNow)));
        Execute(db, tx, "UPDATE PlanSchedules SET enabled=0 WHERE plan_id IN (SELECT p.id FROM PublicationPlans p JOIN PublicationSnapshots s ON p.snapshot_id=s.id WHERE s.property_id=$p)", ("$p", propertyId.ToString()));
        Execute(db, tx, """
            UPDATE TaskQueue SET state='Cancelled',error='物件已取消啟用，尚未開始的工作已取消。' WHERE
              (state IN ('Queued','AccountHeld') OR (TaskQueue.state='NeedsUser' AND TaskQueue.kind NOT IN ('DeleteListing','DeleteGroupPost') AND (TaskQueue.intent_id IS NULL OR EXISTS
                (SELECT 1 FROM ActionIntents i WHERE i.id=TaskQueue.intent_id AND i.state='Failed' AND i.submitted_at IS NULL))))
              AND NOT EXISTS(SELECT 1 FROM CleanupTargets WHERE task_id=TaskQueue.id)
              AND plan_id IN
              (SELECT p.id FROM PublicationPlans p JOIN PublicationSnapshots s ON p.snapshot_id=s.id WHERE s.property_id=$p);
            """, ("$p", propertyId.ToString()));
    }

    /// <summary>
    /// Makes two passes over the non-removed properties inside the migration transaction. The first
    /// records every property's address key and collects repairs for live imported properties. The
    /// second writes the repairs, keeping the old address where the repaired one would be shared.
    /// Writes go straight to the table without SaveProperty's uniqueness check, so the address map
    /// is what keeps a repair from taking another property's address.
    /// </summary>
    static void BackfillMarketplaceDescriptions(SqliteConnection db, SqliteTransaction tx, bool headlineOnly)
    {
        var repairs = new List<(PropertyDraft Original, PublicProperty Updated)>();
        var addresses = new Dictionary<string, HashSet<Guid>>(StringComparer.Ordinal);
        // Groups property ids by address key. A property whose repair changes its key is recorded
        // under both the old and the new key.
        void NoteAddress(PublicProperty facts, Guid id)
        {
            if (PropertyAddress.Key(facts) is { } address)
                (addresses.TryGetValue(address, out var owners) ? owners : addresses[address] = []).Add(id);
        }
        // The second column is true for an unarchived property with an import whose listing URL
        // equals its source URL, whose account is not removed and whose listing is not retired.
        using (var command = Command(db, tx, """
            SELECT p.data_json, p.archived=0 AND EXISTS (
                SELECT 1 FROM MarketplaceImports m
                WHERE m.property_id=p.id
                  AND json_extract(p.data_json,'$.facts.sourceUrl')='https://www.facebook.com/marketplace/item/' || m.listing_id || '/'
                  AND NOT EXISTS (SELECT 1 FROM RemovedAccounts a WHERE a.account_id=m.account_id)
                  AND NOT EXISTS (SELECT 1 FROM MarketplaceListings l WHERE l.id=m.listing_id AND l.state IN ('Deleted','SellerAbsent'))
            )
            FROM Properties p WHERE NOT EXISTS (SELECT 1 FROM RemovedProperties r WHERE r.property_id=p.id)
            """))
        using (var reader = command.ExecuteReader())
            while (reader.Read())
            {
                var draft = DataJson.Deserialize<PropertyDraft>(reader.GetString(0));
                NoteAddress(draft.Facts, draft.Id);
                // Land templates and properties with no features text are never repaired, though
                // their addresses were recorded just above.
                if (reader.GetBoolean(1) && draft.Facts.Template != PropertyTemplate.Land
                    && !string.IsNullOrWhiteSpace(draft.Facts.Features))
                    try
                    {
                        PublicProperty? repair;
                        if (headlineOnly)
                        {
                            // Headline mode only fills a blank orientation, and skips the property
                            // when the same parser also returns text for empty input.
                            if (!string.IsNullOrWhiteSpace(draft.Facts.Orientation)) continue;
                            var fields = new MarketplaceDescriptionFields(draft.Facts.Features);
                            string orientation = fields.Orientation(draft.Facts.Features);
                            if (orientation.Length == 0 || fields.Orientation("").Length > 0) continue;
                            repair = draft.Facts with { Orientation = orientation };
                        }
                        else
                        {
                            // Full mode reads import facts again from the stored title, price,
                            // features and URL, fills only missing fields, and keeps the features
                            // text unchanged.
                            var imported = MarketplaceImportFacts.Read(draft.Facts.ListingTitle, draft.Facts.PriceYuan, draft.Facts.Features,
                                draft.Facts.SourceUrl, "");
                            if (imported is null) continue;
                            repair = MarketplaceImportFacts.FillMissing(draft.Facts, imported) with { Features = draft.Facts.Features };
                        }
                        // A repair that fails validation throws ArgumentException, and the catch
                        // below skips that property.
                        repair.Validate(true);
                        if (DataJson.Hash(repair) != DataJson.Hash(draft.Facts))
                        {
                            repairs.Add((draft, repair));
                            NoteAddress(repair, draft.Id);
                        }
                    }
                    catch (ArgumentException) { }
            }
        foreach (var (draft, repair) in repairs)
        {
            var merged = repair;
            string? address = PropertyAddress.Key(repair);
            // Example: property A's repair gives address key K, and property B already has K, so K
            // has two owners. A then keeps its old address and region, unless its old key was
            // already K.
            if (address is not null && addresses[address].Count > 1 && PropertyAddress.Key(draft.Facts) != address)
                merged = repair with { Address = draft.Facts.Address, Region = draft.Facts.Region };
            // After the address is restored, the merged facts may equal the originals, and then
            // nothing is written.
            if (DataJson.Hash(merged) == DataJson.Hash(draft.Facts)) continue;
            var updated = draft with { Facts = merged };
            Execute(db, tx, "UPDATE Properties SET data_json=$json WHERE id=$id", ("$json", DataJson.Serialize(updated)),
                ("$id", draft.Id.ToString()));
            RememberMarketplaceEnrichment(db, tx, draft, updated);
        }
    }
    /// <summary>
    /// Stores, for a property's active snapshot, the hash of its enriched facts. It acts only when
    /// the photos are unchanged and automation is on with a snapshot. The facts before the change
    /// must equal either that version's facts or the last recorded hash, and every photo must still
    /// verify against the version's photo record. Because a recorded hash is accepted as the prior
    /// state, successive enrichments chain. Any verification failure returns without writing.
    /// </summary>
    static void RememberMarketplaceEnrichment(SqliteConnection db, SqliteTransaction tx, PropertyDraft prior, PropertyDraft updated)
    {
        if (!prior.OriginalPhotos.SequenceEqual(updated.OriginalPhotos)) return;
        using var read = Command(db, tx, """
            SELECT s.id,v.data_json,e.facts_hash FROM PropertyAutomation a
            JOIN PublicationSnapshots s ON s.id=a.snapshot_id AND s.property_id=a.property_id
            JOIN PropertyVersions v ON v.id=s.version_id AND v.property_id=s.property_id
            LEFT JOIN EnrichedActiveDraft e ON e.snapshot_id=s.id
            WHERE a.property_id=$p AND a.enabled=1
            """, ("$p", prior.Id.ToString()));
        using var reader = read.ExecuteReader();
        if (!reader.Read()) return;
        string snapshot = reader.GetString(0);
        var live = DataJson.Deserialize<PropertyVersion>(reader.GetString(1));
        string? existing = reader.IsDBNull(2) ? null : reader.GetString(2);
        string oldFacts = DataJson.Hash(prior.Facts);
        if (oldFacts != DataJson.Hash(live.Facts) && oldFacts != existing) return;
        if (prior.OriginalPhotos.Length != live.OriginalPhotos.Length) return;
        try
        {
            // Each live photo record is checked with its path replaced by the property's photo at
            // the same index, so the files must match in order, not just in count.
            for (int index = 0; index < prior.OriginalPhotos.Length; index++)
                PublicationService.VerifyPhoto(live.OriginalPhotos[index] with { Path = prior.OriginalPhotos[index] });
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException) { return; }
        Execute(db, tx, """
            INSERT INTO EnrichedActiveDraft(snapshot_id,facts_hash) VALUES($snapshot,$hash)
            ON CONFLICT(snapshot_id) DO UPDATE SET facts_hash=$hash
            """, ("$snapshot", snapshot), ("$hash", DataJson.Hash(updated.Facts)));
    }
}
