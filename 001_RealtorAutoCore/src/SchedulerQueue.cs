/*
 * Keeps a SQLite task queue, the TaskQueue table, reached through LocalStore, with nearly every
 * method opening its own connection and using a guarded UPDATE whose row count shows whether a
 * state change happened. Tasks enter as Queued through Add or EnqueueConfirmedPlan. Claim moves
 * them to Running only when holds, pauses, day cancellation and cleanup rules allow it. Complete,
 * SetState, PauseAfterFailure, the retry methods and Recover then move them to Done,
 * AwaitingReview, NeedsUser, AccountHeld, Cancelled or Unconfirmed. Per-account share-picker
 * pauses, throttles, empty-picker notes and seller-lookup waits are stored beside the queue, and
 * ActiveSharePickerWaits folds them into one wait time per plan. Timestamps are stored as integers
 * through LocalStore.Ms and read back through LocalStore.At, and Summary counts activity inside
 * TaiwanClock's day range.
 */
using Microsoft.Data.Sqlite;

namespace RealtorAuto.Core;

public sealed partial class SchedulerQueue(LocalStore store)
{
    /// <summary>
    /// ActiveSharePickerWaits adds this to SharePickerPauses.paused_at, so a pause recorded at
    /// 10:00:00 holds the account's plans until 10:00:30.
    /// </summary>
    public static readonly TimeSpan PickerRetryInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// An EmptySharePickers row newer than now minus this ten minutes defers that listing in
    /// ListingPickerDeferred and makes a plan wait until seen_at plus ten minutes in
    /// ActiveSharePickerWaits.
    /// </summary>
    private static readonly TimeSpan EmptyPickerDelay = TimeSpan.FromMinutes(10);
    private readonly LocalStore localStore = store;
    /// <summary>
    /// CancelToday writes this text as the error of every task it cancels, so those rows can be
    /// told apart from other Cancelled tasks.
    /// </summary>
    internal const string CancelTodayReason = "使用者取消今日未開始任務";
    /// <summary>
    /// A predicate that is true for a NeedsUser task that is not a deletion and has either no
    /// intent or an intent that failed before submission. ReadTasks selects it into
    /// CanRetryNotSubmitted, while RetryNotSubmitted and RetryInterruptedPublish repeat the same
    /// condition inline, so any change here must be copied to both.
    /// </summary>
    internal const string RetryEligible = """
        TaskQueue.state='NeedsUser' AND TaskQueue.kind NOT IN ('DeleteListing','DeleteGroupPost') AND (TaskQueue.intent_id IS NULL OR EXISTS
            (SELECT 1 FROM ActionIntents i WHERE i.id=TaskQueue.intent_id AND i.state='Failed' AND i.submitted_at IS NULL))
        """;
    /// <summary>
    /// A predicate for a DeleteListing cleanup task that is ready to run, and it needs a $now
    /// parameter. Because AND binds tighter than OR, a Queued row passes whatever its error is, but
    /// an AccountHeld row passes only if its error does not start with the fixed Facebook prefix.
    /// The EXISTS part needs a cleanup target whose URL matches a source listing of the task for
    /// the plan's account and property, with automation disabled, the listing not Deleted or
    /// SellerAbsent, a cleanup request present and the account not removed.
    /// </summary>
    private const string ReadyCleanup = """
        intent_id IS NULL AND not_before<=$now AND (TaskQueue.state='Queued' OR TaskQueue.state='AccountHeld'
            AND COALESCE(TaskQueue.error,'') NOT LIKE 'Facebook 此次未開放刪除。%') AND (TaskQueue.kind='DeleteListing' AND TaskQueue.reshare_after_delete=0 AND EXISTS(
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
    /// Returns the ids of plans whose account has a row in HeldFacebookAccounts, and an empty set
    /// when no account is held.
    /// </summary>
    public HashSet<Guid> PlansOnAccountHold()
    {
        using var db = localStore.Open();
        using var command = LocalStore.Command(db, null,
            "SELECT p.id FROM PublicationPlans p JOIN HeldFacebookAccounts h ON h.id=p.account_id");
        using var reader = command.ExecuteReader();
        var result = new HashSet<Guid>();
        while (reader.Read()) result.Add(Guid.Parse(reader.GetString(0)));
        return result;
    }

    /// <summary>
    /// Returns every task row, ordered by not_before and then id.
    /// </summary>
    public IReadOnlyList<ScheduledTask> Tasks() => ReadTasks("1=1");
    /// <summary>
    /// Single throws when no task has this id.
    /// </summary>
    public ScheduledTask GetTask(Guid id) =>
        ReadTasks("id=$task", ("$task", id.ToString())).Single();

    /// <summary>
    /// Leaves out AccountHeld, Done, Cancelled and Unconfirmed rows.
    /// </summary>
    public IReadOnlyList<ScheduledTask> ActiveTasks() =>
        ReadTasks("state IN ('Queued','Running','AwaitingReview','NeedsUser')");

    /// <summary>
    /// The predicate is pasted into the SQL text, so callers must pass only fixed fragments and
    /// supply values through parameters. The column order here must match the order of the
    /// ScheduledTask constructor arguments, and column 11 is RetryEligible evaluated for each row.
    /// </summary>
    private IReadOnlyList<ScheduledTask> ReadTasks(string predicate, params (string Name, object? Value)[] parameters)
    {
        using var db = localStore.Open();
        using var command = LocalStore.Command(db, null,
            $"SELECT id,plan_id,kind,group_id,post_id,state,not_before,error,intent_id,jitter_seconds,reshare_after_delete,({RetryEligible}) FROM TaskQueue WHERE {predicate} ORDER BY not_before,id",
            parameters);
        using var reader = command.ExecuteReader();
        var result = new List<ScheduledTask>();
        // Columns 3, 4, 7 and 8 may be NULL and map to null. Column 10 is stored as 0 or 1 and
        // becomes a bool, and column 11 is the 0 or 1 result of RetryEligible.
        while (reader.Read()) result.Add(new(
            Guid.Parse(reader.GetString(0)), Guid.Parse(reader.GetString(1)),
            Enum.Parse<ActionKind>(reader.GetString(2)),
            reader.IsDBNull(3) ? null : reader.GetString(3),
            reader.IsDBNull(4) ? null : Guid.Parse(reader.GetString(4)),
            reader.GetString(5), LocalStore.At(reader.GetInt64(6)),
            reader.IsDBNull(7) ? null : reader.GetString(7),
            reader.IsDBNull(8) ? null : Guid.Parse(reader.GetString(8)),
            reader.GetInt32(9), reader.GetInt32(10) != 0)
            { CanRetryNotSubmitted = reader.GetBoolean(11) });
        return result;
    }

    /// <summary>
    /// Returns cancel_until only while it is strictly later than now. The result is null when the
    /// QueueControl row is missing, the column is NULL or the time has passed.
    /// </summary>
    public DateTimeOffset? CancelledUntil(DateTimeOffset now)
    {
        using var db = localStore.Open();
        using var command = LocalStore.Command(db, null,
            "SELECT cancel_until FROM QueueControl WHERE id=1 AND cancel_until>$now", ("$now", LocalStore.Ms(now)));
        return command.ExecuteScalar() is long value ? LocalStore.At(value) : null;
    }

    /// <summary>
    /// True only when deletions are not paused, at least one ReadyCleanup row exists and no day
    /// cancellation is active. The &amp;&amp; order means the query runs only when deletions are
    /// not paused, and CancelledUntil opens a second connection.
    /// </summary>
    public bool HasReadyCleanup(DateTimeOffset now)
    {
        using var db = localStore.Open();
        using var command = LocalStore.Command(db, null,
            $"SELECT 1 FROM TaskQueue WHERE {ReadyCleanup} LIMIT 1", ("$now", LocalStore.Ms(now)));
        return !new PropertyCleanup(localStore).DeletionsPaused && command.ExecuteScalar() is not null
            && CancelledUntil(now) is null;
    }

    /// <summary>
    /// Maps the flag to WorkQueue.Cleanup or WorkQueue.All and hands the call to the WorkQueue
    /// overload.
    /// </summary>
    public IReadOnlyList<ScheduledTask> DueTasks(
        DateTimeOffset now, bool cleanupOnly = false) =>
        DueTasks(now, cleanupOnly ? WorkQueue.Cleanup : WorkQueue.All);

    /// <summary>
    /// Returns the tasks of the chosen queue that are due at now, in not_before order: ready
    /// cleanup deletions, Queued tasks without cleanup targets, or both. Nothing is due while the
    /// day is cancelled, and cleanup is left out while deletions are paused.
    /// </summary>
    public IReadOnlyList<ScheduledTask> DueTasks(DateTimeOffset now, WorkQueue queue)
    {
        if (CancelledUntil(now) is not null) return [];
        var predicates = new List<string>();
        if (queue != WorkQueue.Scheduled && !new PropertyCleanup(localStore).DeletionsPaused) predicates.Add($"({ReadyCleanup})");
        if (queue != WorkQueue.Cleanup) predicates.Add(
            "(state='Queued' AND not_before<=$now AND NOT EXISTS(SELECT 1 FROM CleanupTargets WHERE task_id=TaskQueue.id))");
        return predicates.Count == 0 ? [] : ReadTasks(string.Join(" OR ", predicates), ("$now", LocalStore.Ms(now)));
    }

    /// <summary>
    /// Starts the plan, then queues the first listing step and one Share for each group that still
    /// needs one, and finally enables the plan's schedule. Each Add commits in its own transaction,
    /// so a failure partway leaves the earlier tasks queued. Running this again skips those tasks
    /// through Add's duplicate check, and every task gets not_before equal to now.
    /// </summary>
    public void EnqueueConfirmedPlan(Guid planId, DateTimeOffset now)
    {
        var scheduling = new PublicationService(localStore);
        scheduling.StartPlan(planId, now);
        var plan = scheduling.GetPlan(planId);
        var snap = scheduling.GetSnapshot(plan.SnapshotId);
        var ledger = new ActionLedger(localStore);
        // A listing task is added only when the ledger has no listing for this property and
        // account. When an imported URL is recorded it becomes VerifyImportedListing, and when
        // none is recorded it becomes Publish.
        if (ledger.GetListing(snap.PropertyId, plan.AccountId) is null)
            Add(planId, localStore.ImportedListingUrl(snap.PropertyId, plan.AccountId)
                is null ? ActionKind.Publish : ActionKind.VerifyImportedListing,
                null, null, now);
        // A group is skipped when this account already has a post there that is not Deleted. For
        // example, with groups A and B and a live post only in A, a single Share task is queued,
        // for B.
        foreach (var group in plan.GroupIds)
            if (!ledger.GetGroupPosts(snap.PropertyId).Any(x => x.AccountId == plan.AccountId
                && x.GroupId == group && x.State != PostState.Deleted))
                Add(planId, ActionKind.Share, group, null, now);
        // Inserts an enabled PlanSchedules row, or turns an existing one back on. The positional
        // VALUES list expects exactly two columns.
        using var db = localStore.Open(); LocalStore.Execute(db, null,
            "INSERT INTO PlanSchedules VALUES($p,1) ON CONFLICT(plan_id) DO UPDATE SET enabled=1",
            ("$p", planId.ToString()));
    }

    /// <summary>
    /// Wraps the internal Add in its own transaction and ignores its result, so a duplicate request
    /// does nothing and raises no error.
    /// </summary>
    public void Add(
        Guid planId, ActionKind kind, string? groupId, Guid? postId, DateTimeOffset at,
        bool reshareAfterDelete = false)
    {
        using var db = localStore.Open();
        using var tx = db.BeginTransaction(false);
        Add(db, tx, planId, kind, groupId, postId, at, reshareAfterDelete);
        tx.Commit();
    }

    /// <summary>
    /// Returns false without inserting when an open task (Queued, AccountHeld, Running,
    /// AwaitingReview or NeedsUser) already has the same plan, kind, group and post. Done,
    /// Cancelled and Unconfirmed tasks do not block a new one.
    /// </summary>
    internal static bool Add(
        SqliteConnection db, SqliteTransaction tx,
        Guid planId, ActionKind kind, string? groupId, Guid? postId, DateTimeOffset at,
        bool reshareAfterDelete)
    {
        // IS compares NULL to NULL as equal, so two tasks that both have no group or no post count
        // as duplicates.
        using var duplicate = LocalStore.Command(db, tx,
            "SELECT COUNT(*) FROM TaskQueue WHERE plan_id=$p AND kind=$k AND group_id IS $g AND post_id IS $post AND state IN ('Queued','AccountHeld','Running','AwaitingReview','NeedsUser')",
            ("$p", planId.ToString()), ("$k", kind.ToString()), ("$g", groupId),
            ("$post", postId?.ToString()));
        if (Convert.ToInt32(duplicate.ExecuteScalar()) != 0) return false;
        var id = Guid.NewGuid().ToString();
        // New rows start Queued at the requested time. GetInt32(121) gives a jitter of 0 to 120
        // seconds inclusive, which is stored with the task.
        LocalStore.Execute(db, tx, "INSERT INTO TaskQueue(id,plan_id,kind,group_id,post_id,state,not_before,jitter_seconds,reshare_after_delete) VALUES($id,$p,$k,$g,$post,'Queued',$at,$j,$r)",
            ("$id", id), ("$p", planId.ToString()), ("$k", kind.ToString()), ("$g", groupId),
            ("$post", postId?.ToString()), ("$at", LocalStore.Ms(at)),
            ("$j", System.Security.Cryptography.RandomNumberGenerator.GetInt32(121)),
            ("$r", reshareAfterDelete ? 1 : 0));
        // For a deletion, every listing of the plan's snapshot and account that is not Deleted or
        // SellerAbsent is recorded as a source of the new task. ReadyCleanup and Claim join on
        // these rows, and if no listing matches then no source rows are written.
        if (kind == ActionKind.DeleteListing)
            LocalStore.Execute(db, tx, """
                INSERT INTO DeletionTaskSources SELECT $id,l.id FROM PublicationPlans p JOIN MarketplaceListings l ON l.snapshot_id=p.snapshot_id
                AND l.account_id=p.account_id AND l.state NOT IN ('Deleted','SellerAbsent') WHERE p.id=$p
                """, ("$id", id), ("$p", planId.ToString()));
        return true;
    }

    /// <summary>
    /// Hands the call to MarketplaceRenewal.Schedule and returns its count.
    /// </summary>
    public int ScheduleDue(DateTimeOffset now) =>
        new MarketplaceRenewal(localStore).Schedule(now);

    /// <summary>
    /// Claims a task by a conditional UPDATE to Running and returns true only when exactly one row
    /// changed. A second claimer finds the row already Running, updates nothing and gets false. The
    /// check uses the current UTC time rather than a caller's time, and it does not test
    /// not_before.
    /// </summary>
    public bool Claim(ScheduledTask task)
    {
        // Paused deletions are refused before any database work.
        if (task.Kind == ActionKind.DeleteListing
            && new PropertyCleanup(localStore).DeletionsPaused) return false;
        using var db = localStore.Open();
        // A row qualifies in one of two ways. It can be a ready cleanup deletion, which is allowed
        // from AccountHeld and is not blocked by held accounts or the worker pause. Otherwise it
        // must be a Queued task with no cleanup targets, on an account that is not held, while the
        // worker is not paused. On top of either, the day must not be cancelled, a reshare
        // deletion must find a Verified source listing whose approved snapshot still matches, and
        // a task that is not a plain deletion needs its property's automation enabled. For
        // example, a Queued Share on a held account fails both branches and the method returns
        // false.
        return LocalStore.Execute(db, null, """
            UPDATE TaskQueue SET state='Running',error=NULL WHERE id=$id AND intent_id IS NULL
            AND (((TaskQueue.kind='DeleteListing' AND TaskQueue.reshare_after_delete=0 AND EXISTS(
                SELECT 1 FROM CleanupTargets c JOIN DeletionTaskSources d ON d.task_id=c.task_id
                JOIN PublicationPlans p ON p.id=TaskQueue.plan_id
                JOIN PublicationSnapshots s ON s.id=p.snapshot_id
                JOIN MarketplaceListings l ON l.id=d.listing_id AND l.url=c.url
                    AND l.account_id=p.account_id AND l.property_id=s.property_id
                JOIN PropertyAutomation a ON a.property_id=l.property_id AND a.enabled=0
                WHERE c.task_id=TaskQueue.id AND l.state NOT IN ('Deleted','SellerAbsent')
                AND EXISTS(SELECT 1 FROM PropertyCleanupRequests r WHERE r.property_id=l.property_id)
                AND NOT EXISTS(SELECT 1 FROM RemovedAccounts r WHERE r.account_id=p.account_id)
            )) AND (TaskQueue.state='Queued' OR TaskQueue.state='AccountHeld'
                AND COALESCE(TaskQueue.error,'') NOT LIKE 'Facebook 此次未開放刪除。%')) OR
                (state='Queued' AND NOT EXISTS(SELECT 1 FROM CleanupTargets WHERE task_id=TaskQueue.id)
                 AND NOT EXISTS(SELECT 1 FROM PublicationPlans p JOIN HeldFacebookAccounts h ON h.id=p.account_id WHERE p.id=TaskQueue.plan_id)
                 AND NOT EXISTS(SELECT 1 FROM WorkerState WHERE paused=1)))
            AND NOT EXISTS(SELECT 1 FROM QueueControl WHERE cancel_until>$now)
            AND (reshare_after_delete=0 OR (kind='DeleteListing' AND (SELECT a.snapshot_id FROM DeletionTaskSources source JOIN MarketplaceListings l ON l.id=source.listing_id
             JOIN PublicationPlans p ON p.id=TaskQueue.plan_id AND p.account_id=l.account_id AND p.snapshot_id=l.snapshot_id
             JOIN PropertyAutomation a ON a.property_id=l.property_id AND a.enabled=1
             JOIN Properties property ON property.id=l.property_id AND property.archived=0
             WHERE source.task_id=TaskQueue.id AND l.state='Verified' AND p.cancelled=0
               AND (a.snapshot_id=l.snapshot_id OR EXISTS(SELECT 1 FROM RetainedListingVersions v
                   WHERE v.listing_id=l.id AND v.original_snapshot=l.snapshot_id AND v.approved_snapshot=a.snapshot_id))
               AND NOT EXISTS(SELECT 1 FROM CleanupTargets c WHERE c.task_id=TaskQueue.id)
               AND NOT EXISTS(SELECT 1 FROM RemovedAccounts r WHERE r.account_id=l.account_id)) IS NOT NULL))
            AND (kind IN ('DeleteListing','DeleteGroupPost') AND reshare_after_delete=0 OR NOT EXISTS
                (SELECT 1 FROM PublicationPlans p JOIN PublicationSnapshots s ON s.id=p.snapshot_id
                 JOIN PropertyAutomation a ON a.property_id=s.property_id WHERE p.id=TaskQueue.plan_id AND a.enabled=0))
            """, ("$id", task.Id.ToString()), ("$now", LocalStore.Ms(DateTimeOffset.UtcNow))) == 1;
    }

    /// <summary>
    /// Sets the error and pushes not_before to the later of its current value and earliest, so the
    /// time never moves back. For example, with not_before at 10:05 and earliest at 10:00 the time
    /// stays 10:05, but the error is still replaced. Rows that are not Queued and not ready
    /// cleanup, or that already have an intent, are left unchanged.
    /// </summary>
    public void DeferIfQueued(Guid id, string reason, DateTimeOffset earliest)
    {
        using var db = localStore.Open();
        LocalStore.Execute(db, null, """
            UPDATE TaskQueue SET error=$reason,not_before=MAX(not_before,$at) WHERE id=$id AND intent_id IS NULL
            AND (state='Queued' OR ((TaskQueue.kind='DeleteListing' AND TaskQueue.reshare_after_delete=0 AND EXISTS(
                SELECT 1 FROM CleanupTargets c JOIN DeletionTaskSources d ON d.task_id=c.task_id
                JOIN PublicationPlans p ON p.id=TaskQueue.plan_id
                JOIN PublicationSnapshots s ON s.id=p.snapshot_id
                JOIN MarketplaceListings l ON l.id=d.listing_id AND l.url=c.url
                    AND l.account_id=p.account_id AND l.property_id=s.property_id
                JOIN PropertyAutomation a ON a.property_id=l.property_id AND a.enabled=0
                WHERE c.task_id=TaskQueue.id AND l.state NOT IN ('Deleted','SellerAbsent')
                AND EXISTS(SELECT 1 FROM PropertyCleanupRequests r WHERE r.property_id=l.property_id)
                AND NOT EXISTS(SELECT 1 FROM RemovedAccounts r WHERE r.account_id=p.account_id)
            )) AND (TaskQueue.state='Queued' OR TaskQueue.state='AccountHeld'
                AND COALESCE(TaskQueue.error,'') NOT LIKE 'Facebook 此次未開放刪除。%')))
            """, ("$id", id.ToString()), ("$reason", reason), ("$at", LocalStore.Ms(earliest)));
    }

    /// <summary>
    /// Returns a Running VerifyImportedListing task with no intent to Queued with a fixed message.
    /// Unlike the other defers, it sets not_before to exactly earliest, which may be earlier than
    /// before.
    /// </summary>
    public void DeferImportCheck(Guid id, DateTimeOffset earliest)
    {
        using var db = localStore.Open();
        LocalStore.Execute(db, null, """
            UPDATE TaskQueue SET state='Queued',error='原刊登暫時無法核對，稍後自動再查。',not_before=$at
            WHERE id=$id AND kind='VerifyImportedListing' AND state='Running' AND intent_id IS NULL
            """, ("$id", id.ToString()), ("$at", LocalStore.Ms(earliest)));
    }

    /// <summary>
    /// Defers the listed Share tasks in one transaction, so either all the updates commit or none
    /// do. Only tasks that are Queued and have no intent change.
    /// </summary>
    public void DeferQueuedShares(
        IEnumerable<Guid> ids, string reason, DateTimeOffset earliest)
    {
        using var db = localStore.Open();
        using var tx = db.BeginTransaction(false);
        // The command is prepared once with an empty $id that is replaced for each id in the loop,
        // and the other parameters stay the same for every row.
        using var command = LocalStore.Command(db, tx, """
            UPDATE TaskQueue SET error=$reason,not_before=MAX(not_before,$at)
            WHERE id=$id AND kind='Share' AND state='Queued' AND intent_id IS NULL
            """, ("$reason", reason), ("$at", LocalStore.Ms(earliest)), ("$id", ""));
        foreach (var id in ids)
        {
            command.Parameters["$id"].Value = id.ToString();
            command.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Accepts only these five states and throws on any other, so Running, AccountHeld and
    /// Unconfirmed are set only by their own methods. The update ignores the task's current state
    /// and always overwrites the error, so passing no error clears it. not_before changes only when
    /// notBefore is given.
    /// </summary>
    public void SetState(Guid id, string state, string? error = null, DateTimeOffset? notBefore = null)
    {
        if (state is not ("Queued" or "Done" or "AwaitingReview" or "NeedsUser" or "Cancelled"))
            throw new ArgumentException("排程狀態無效。");
        using var db = localStore.Open();
        LocalStore.Execute(db, null, "UPDATE TaskQueue SET state=$s,error=$e,not_before=COALESCE($at,not_before) WHERE id=$id",
            ("$s", state), ("$e", error), ("$at", notBefore is null ? null : LocalStore.Ms(notBefore.Value)),
            ("$id", id.ToString()));
    }

    /// <summary>
    /// The order matters. The ledger recovers interrupted intents first, then the intents are read
    /// into a dictionary, then dispatched shares are closed, and only after that are the open tasks
    /// read. Because of this, shares already moved to Done or Unconfirmed are not visited in the
    /// loop.
    /// </summary>
    public void Recover()
    {
        var ledger = new ActionLedger(localStore);
        ledger.RecoverInterrupted();
        var intents = ledger.GetIntents().ToDictionary(i => i.Id);
        using (var db = localStore.Open()) CloseDispatchedShares(db, null);
        foreach (var task in ReadTasks("state IN ('Running','AwaitingReview','NeedsUser')"))
        {
            // Tasks that RetryEligible allows to retry are left for RetryNotSubmitted or
            // RetryInterruptedPublish.
            if (task.CanRetryNotSubmitted) continue;
            intents.TryGetValue(task.IntentId ?? Guid.Empty, out var intent);
            // A NeedsUser task whose error starts with the fixed Facebook prefix and whose intent
            // failed before submission keeps its state and message.
            if (task.State == "NeedsUser" && task.Error?.StartsWith(
                    "Facebook 此次未開放刪除。", StringComparison.Ordinal) == true
                && intent is { State: IntentState.Failed, SubmittedAt: null }) continue;
            // The first matching branch wins. A Running task with no intent goes back to Queued
            // and a verified intent completes its task. A submitted deletion becomes NeedsUser,
            // and a receipt wait or a Pending intent becomes AwaitingReview. Any other intent
            // becomes NeedsUser, while a task that has no intent and is not Running falls through
            // every branch unchanged.
            if (intent is null && task.State == "Running") SetState(task.Id, "Queued");
            else if (intent?.State == IntentState.Verified) Complete(task);
            else if (intent?.Kind is ActionKind.DeleteListing or ActionKind.DeleteGroupPost
                && intent.SubmittedAt is not null)
            {
                // An existing NeedsUser state and message are kept, so running recovery again does
                // not overwrite a deletion message.
                if (task.State != "NeedsUser")
                    SetState(task.Id, "NeedsUser", intent.Error
                        ?? "刪除要求已送出，結果待確認。");
            }
            else if (intent?.AwaitingMarketplaceReceipt == true && task.State != "AwaitingReview")
                SetState(task.Id, "AwaitingReview", ReceiptMessage(intent.Kind));
            else if (intent?.State == IntentState.Pending) SetState(task.Id, "AwaitingReview", "平台審核中，查證後才執行後續動作。");
            else if (intent is not null) SetState(task.Id, "NeedsUser", intent.Error ?? "這筆工作尚未完成。其他工作將繼續。");
        }
    }

    /// <summary>
    /// DeleteGroupPost and DeleteListing each get their own message, and every other kind, Publish
    /// included, gets the background URL check message.
    /// </summary>
    public static string ReceiptMessage(ActionKind kind) =>
        kind == ActionKind.DeleteGroupPost ? "社團刪除要求已送出，結果待確認。"
            : kind == ActionKind.DeleteListing ? "Marketplace 刪除要求已送出，結果待確認。"
            : "Marketplace 已送出，背景自動核對刊登網址。";

    // A dangerous Publish/Delete error can leave the worker fault-paused even
    // after the related intents and tasks were recovered. Clear only those
    // independently-resolved fault pauses so the already-safe Sync/background
    // work can resume without restarting or mis-recording an unsubmitted action.
    public void RecoverLegacyReceiptPause()
    {
        using var db = localStore.Open();
        // The fixed shutdown reason is cleared with no further check. The first four statements
        // here do not filter on WorkerState.id, while the last one does.
        LocalStore.Execute(db, null, "UPDATE WorkerState SET paused=0,reason=NULL WHERE paused=1 AND reason='關閉工作台，重開後接續'");
        // A timeout pause with a call log is cleared only when a submitted Share or
        // DeleteGroupPost intent recorded exactly this reason as its error and its task now waits
        // in AwaitingReview or NeedsUser.
        LocalStore.Execute(db, null, """
            UPDATE WorkerState SET paused=0,reason=NULL WHERE paused=1 AND reason LIKE 'Timeout%Call log:%' AND EXISTS(
              SELECT 1 FROM ActionIntents i JOIN TaskQueue q ON q.intent_id=i.id
              WHERE i.kind IN ('Share','DeleteGroupPost') AND i.submitted_at IS NOT NULL
                AND i.error=WorkerState.reason AND q.state IN ('AwaitingReview','NeedsUser'))
            """);
        // This timeout reason is cleared only when a submitted DeleteListing intent has exactly
        // the same error text.
        LocalStore.Execute(db, null, """
            UPDATE WorkerState SET paused=0,reason=NULL WHERE paused=1 AND reason LIKE 'Timeout%此商品已不存在%'
            AND EXISTS(SELECT 1 FROM ActionIntents WHERE kind='DeleteListing' AND submitted_at IS NOT NULL AND error=WorkerState.reason)
            """);
        // This reason is cleared when some membership still needs reconciliation and no timeline
        // action is InFlight, Submitted or Unknown. The embedded line breaks are only whitespace
        // inside the SQL.
        LocalStore.Execute(db, null,
            "UPDATE WorkerState SET paused=0,reason=NULL WHERE paused=1 AND reason='此帳號有待查證的入會或個人貼文紀錄，請先查看結果。'\r\n" +
            "AND EXISTS(SELECT 1 FROM GroupMemberships WHERE needs_reconciliation=1)\r\n" +
            "AND NOT EXISTS(SELECT 1 FROM TimelineActions WHERE state IN ('InFlight','Submitted','Unknown'))");
        // Either of the two fixed Publish receipt reasons is cleared on row 1 only when some
        // submitted Publish intent has reached Verified, Unknown or Pending.
        LocalStore.Execute(db, null, """
            UPDATE WorkerState SET paused=0,reason=NULL WHERE id=1 AND paused=1 AND reason IN
            ('剛才可能已送出，但還沒找到可確認的 Marketplace 刊登網址。請先到 Facebook 查看結果，軟體不會直接重送。',
             '已送出，賣家清單尚未顯示可核對的本次刊登網址。請稍後查看上次結果。')
            AND EXISTS(SELECT 1 FROM ActionIntents WHERE kind='Publish' AND submitted_at IS NOT NULL
                AND state IN ('Verified','Unknown','Pending'))
            """);
    }

    // An unverifiable Share intent and its unexecuted queue row are never
    // submit-eligible: without this closure a page crash between those writes
    // stalls the account forever. Done is correct
    // whenever Share's own click persisted or its verification settled;
    // otherwise stop so a repeated receipt cannot widen the action beyond the
    // one matching group (Share is never automatically resubmitted).
    internal static void CloseDispatchedShares(SqliteConnection db, SqliteTransaction? tx) =>
        LocalStore.Execute(db, tx, """
            UPDATE TaskQueue AS t SET state=CASE WHEN
                EXISTS(SELECT 1 FROM FacebookSendClicks f WHERE f.intent_id=t.intent_id)
                OR EXISTS(SELECT 1 FROM ActionIntents i WHERE i.id=t.intent_id AND i.state IN ('Verified','Pending'))
                THEN 'Done' ELSE 'Unconfirmed' END,error=NULL
            WHERE t.kind='Share' AND t.state IN ('Running','AwaitingReview','NeedsUser')
              AND EXISTS(SELECT 1 FROM ActionIntents i WHERE i.id=t.intent_id AND i.kind='Share' AND i.submitted_at IS NOT NULL)
            """);

    /// <summary>
    /// True while an empty-picker note for this account and listing is newer than now minus ten
    /// minutes. For example, a note seen at 10:00 defers the listing at 10:09, but not at 10:10,
    /// when the cutoff equals seen_at and the strict &gt; comparison fails.
    /// </summary>
    public bool ListingPickerDeferred(string accountId, string listingId, DateTimeOffset now)
    {
        using var db = localStore.Open();
        using var command = LocalStore.Command(db, null,
            "SELECT 1 FROM EmptySharePickers WHERE account_id=$a AND listing_id=$l AND seen_at>$cutoff",
            ("$a", accountId), ("$l", listingId), ("$cutoff", LocalStore.Ms(now - EmptyPickerDelay)));
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// True while the account's next_at is later than now. DeferSellerLookup sets that time thirty
    /// minutes ahead.
    /// </summary>
    public bool SellerLookupDeferred(string accountId, DateTimeOffset now)
    {
        using var db = localStore.Open();
        using var command = LocalStore.Command(db, null,
            "SELECT 1 FROM SellerLookupWaits WHERE account_id=$a AND next_at>$now",
            ("$a", accountId), ("$now", LocalStore.Ms(now)));
        return command.ExecuteScalar() is not null;
    }

    // The single snapshot read of everything that can hold a whole Facebook
    // account in one connection: account-keyed holds and plan-keyed retries.
    public Dictionary<Guid, DateTimeOffset> ActiveSharePickerWaits(DateTimeOffset now)
    {
        using var db = localStore.Open();
        // Each branch turns an account-level wait into rows for every plan on that account. Seller
        // waits and throttles use their stored time, pauses use paused_at plus thirty seconds and
        // empty pickers use seen_at plus ten minutes. The empty-picker branch applies only to
        // plans whose snapshot is for the same property as a Verified listing. UNION ALL can
        // return several rows for one plan.
        using var command = LocalStore.Command(db, null, """
            SELECT p.id,w.next_at FROM SellerLookupWaits w JOIN PublicationPlans p ON p.account_id=w.account_id
            WHERE w.next_at>$now
            UNION ALL
            SELECT p.id,b.paused_at+$retry FROM SharePickerPauses b JOIN PublicationPlans p ON p.account_id=b.account_id
            WHERE b.paused_at+$retry>$now
            UNION ALL
            SELECT p.id,b.retry_at FROM SharePickerThrottles b JOIN PublicationPlans p ON p.account_id=b.account_id
            WHERE b.retry_at>$now
            UNION ALL
            SELECT p.id,e.seen_at+$duration FROM EmptySharePickers e JOIN MarketplaceListings l ON l.id=e.listing_id
                AND l.account_id=e.account_id AND l.state='Verified'
                JOIN PublicationSnapshots s ON s.property_id=l.property_id
                JOIN PublicationPlans p ON p.account_id=e.account_id AND p.snapshot_id=s.id WHERE e.seen_at>$cutoff
            """, ("$now", LocalStore.Ms(now)), ("$retry", (long)PickerRetryInterval.TotalMilliseconds),
            ("$duration", (long)EmptyPickerDelay.TotalMilliseconds), ("$cutoff", LocalStore.Ms(now - EmptyPickerDelay)));
        using var reader = command.ExecuteReader();
        var waits = new Dictionary<Guid, DateTimeOffset>();
        while (reader.Read())
        {
            var id = Guid.Parse(reader.GetString(0));
            var until = LocalStore.At(reader.GetInt64(1));
            // Keeps the latest end time for each plan. The default DateTimeOffset is the minimum
            // value, so the first row always wins. For example, a pause ending at 10:00:30 and a
            // seller wait ending at 10:30 leave 10:30.
            if (until > waits.GetValueOrDefault(id)) waits[id] = until;
        }
        return waits;
    }

    /// <summary>
    /// Stores the latest picker counts. INSERT OR REPLACE replaces any row with the same key, and
    /// the positional VALUES list must follow the table's column order.
    /// </summary>
    public void RecordPickerResult(
        string account, string listing, int candidates, int offered,
        int matched, int quotaSkipped, int checkedCount, string? stopReason,
        DateTimeOffset now)
    {
        using var db = localStore.Open();
        LocalStore.Execute(db, null,
            "INSERT OR REPLACE INTO LastSharePickerResult VALUES($a,$l,$at,$c,$o,$m,$q,$checked,$reason)",
            ("$a", account), ("$l", listing), ("$at", LocalStore.Ms(now)),
            ("$c", candidates), ("$o", offered), ("$m", matched),
            ("$q", quotaSkipped), ("$checked", checkedCount), ("$reason", stopReason));
    }

    /// <summary>
    /// Upserts the note and overwrites seen_at instead of taking the maximum, so the caller's time
    /// always wins, even when it is earlier.
    /// </summary>
    public void NoteEmptySharePicker(string accountId, string listingId, DateTimeOffset now)
    {
        using var db = localStore.Open();
        LocalStore.Execute(db, null, """
            INSERT INTO EmptySharePickers(account_id,listing_id,seen_at) VALUES($a,$l,$at)
            ON CONFLICT(account_id,listing_id) DO UPDATE SET seen_at=excluded.seen_at
            """, ("$a", accountId), ("$l", listingId), ("$at", LocalStore.Ms(now)));
    }

    /// <summary>
    /// Looks only at a menu observation that is complete, not search-visible and stamped with the
    /// same observed_at as the last picker result. When no such row exists, the method returns
    /// without any change.
    /// </summary>
    public void RecordCompletedPicker(string accountId, string listingId)
    {
        using var db = localStore.Open();
        using var command = LocalStore.Command(db, null, """
            SELECT l.property_id,r.checked,m.observed_at FROM NativePickerMenus m
            JOIN LastSharePickerResult r USING(account_id,listing_id)
            JOIN MarketplaceListings l ON l.id=m.listing_id AND l.account_id=m.account_id
            WHERE m.account_id=$a AND m.listing_id=$l AND m.complete=1 AND m.search_visible=0
                AND m.observed_at=r.observed_at
            """, ("$a", accountId), ("$l", listingId));
        Guid propertyId;
        int checkedCount;
        long observedAt;
        // The reader is closed in its own block before the later writes on the same connection.
        using (var reader = command.ExecuteReader())
        {
            if (!reader.Read()) return;
            propertyId = Guid.Parse(reader.GetString(0));
            checkedCount = reader.GetInt32(1);
            observedAt = reader.GetInt64(2);
        }
        var observedTime = LocalStore.At(observedAt);
        // A reopen succeeded and found no joined group at all: remember it,
        // suppressing automatic reopen of the same known empty picker for ten
        // minutes without clearing the saved menu.
        if (checkedCount == 0 && new NativePickerHistory(localStore, observedTime)
            .Rank(accountId, listingId, propertyId) >= 0)
        {
            // The note uses the observation time, not the current time, so the ten-minute window
            // counts from when the empty picker was seen.
            NoteEmptySharePicker(accountId, listingId, observedTime);
            return;
        }
        // Removes only notes that are no newer than this observation, so an empty note recorded
        // later survives.
        LocalStore.Execute(db, null,
            "DELETE FROM EmptySharePickers WHERE account_id=$a AND listing_id=$l AND seen_at<=$at",
            ("$a", accountId), ("$l", listingId), ("$at", observedAt));
    }

    /// <summary>
    /// Records all three facts in one transaction. The pause keeps the later of the old and new
    /// paused_at, and the account's unavailable-listing row is replaced, so one listing is kept per
    /// account. The notice row is deleted and written again only when notice is not null, so a null
    /// notice clears it.
    /// </summary>
    public void NotePickerUnavailable(
        string account, string listing, DateTimeOffset now, string? notice = null)
    {
        using var db = localStore.Open();
        using var tx = db.BeginTransaction(false);
        LocalStore.Execute(db, tx, """
            INSERT INTO SharePickerPauses(account_id,paused_at) VALUES($a,$now)
              ON CONFLICT(account_id) DO UPDATE SET paused_at=MAX(paused_at,excluded.paused_at);
            INSERT INTO UnavailableSharePickers VALUES($a,$l,$now)
              ON CONFLICT(account_id) DO UPDATE SET listing_id=excluded.listing_id,seen_at=excluded.seen_at;
            """, ("$a", account), ("$l", listing), ("$now", LocalStore.Ms(now)));
        LocalStore.Execute(db, tx, """
            DELETE FROM SharePickerNotices WHERE account_id=$a;
            INSERT INTO SharePickerNotices SELECT $a,$l,$at,$notice WHERE $notice IS NOT NULL
            """, ("$a", account), ("$l", listing), ("$at", LocalStore.Ms(now)), ("$notice", notice));
        tx.Commit();
    }

    /// <summary>
    /// Clears the account's unavailable marker and pause together. Throttles and empty-picker notes
    /// are not touched.
    /// </summary>
    public void NotePickerOpened(string account)
    {
        using var db = localStore.Open();
        using var tx = db.BeginTransaction(false);
        LocalStore.Execute(db, tx, "DELETE FROM UnavailableSharePickers WHERE account_id=$a; DELETE FROM SharePickerPauses WHERE account_id=$a;", ("$a", account));
        tx.Commit();
    }

    /// <summary>
    /// MAX means a shorter throttle never shortens one already stored. For example, a stored 10:20
    /// stays when 10:10 is requested.
    /// </summary>
    public void DeferThrottledPicker(string account, DateTimeOffset until)
    {
        using var db = localStore.Open();
        LocalStore.Execute(db, null, """
            INSERT INTO SharePickerThrottles(account_id,retry_at) VALUES($a,$at)
            ON CONFLICT(account_id) DO UPDATE SET retry_at=MAX(retry_at,excluded.retry_at)
            """, ("$a", account), ("$at", LocalStore.Ms(until)));
    }

    /// <summary>
    /// Returns only throttles that have not expired. Dictionary.Add relies on account_id being
    /// unique, which the ON CONFLICT(account_id) upsert implies.
    /// </summary>
    public Dictionary<string, DateTimeOffset> PickerThrottles(DateTimeOffset now)
    {
        using var db = localStore.Open();
        using var command = LocalStore.Command(db, null,
            "SELECT account_id,retry_at FROM SharePickerThrottles WHERE retry_at>$now",
            ("$now", LocalStore.Ms(now)));
        using var reader = command.ExecuteReader();
        var result = new Dictionary<string, DateTimeOffset>();
        while (reader.Read()) result.Add(reader.GetString(0), LocalStore.At(reader.GetInt64(1)));
        return result;
    }

    /// <summary>
    /// Returns the raw millisecond paused_at values, which PickerCheckSource and
    /// ResumeCheckedPicker take back as a token to match the exact pause.
    /// </summary>
    public Dictionary<string, long> PausedSharePickers()
    {
        using var db = localStore.Open();
        using var command = LocalStore.Command(db, null, "SELECT account_id,paused_at FROM SharePickerPauses ORDER BY account_id");
        using var reader = command.ExecuteReader();
        var result = new Dictionary<string, long>();
        while (reader.Read()) result.Add(reader.GetString(0), reader.GetInt64(1));
        return result;
    }

    /// <summary>
    /// Returns null when the pause no longer has this paused_at or when no Verified listing with a
    /// snapshot and enabled automation exists. Listings whose last result found groups after any
    /// empty note come first. After that come listings other than the one marked unavailable, then
    /// the newest result and then the newest verification.
    /// </summary>
    public (Guid SnapshotId, string ListingUrl)? PickerCheckSource(
        string account, long pausedAt)
    {
        using var db = localStore.Open();
        using var command = LocalStore.Command(db, null, """
            SELECT l.snapshot_id,l.url FROM SharePickerPauses b JOIN MarketplaceListings l USING(account_id)
            JOIN PropertyAutomation a ON a.property_id=l.property_id AND a.enabled=1
            LEFT JOIN UnavailableSharePickers u ON u.account_id=b.account_id
            LEFT JOIN LastSharePickerResult r ON r.account_id=l.account_id AND r.listing_id=l.id
            LEFT JOIN EmptySharePickers e ON e.account_id=l.account_id AND e.listing_id=l.id
            WHERE b.account_id=$a AND b.paused_at=$at AND l.state='Verified' AND l.snapshot_id IS NOT NULL
            ORDER BY (r.checked>0 AND r.observed_at>COALESCE(e.seen_at,0)) IS TRUE DESC,
                     (l.id=u.listing_id) ASC,r.observed_at DESC,l.verified_at DESC LIMIT 1
            """, ("$a", account), ("$at", pausedAt));
        using var reader = command.ExecuteReader();
        return !reader.Read() ? null : (Guid.Parse(reader.GetString(0)),
            reader.GetString(1));
    }

    // The clear-and-run and the hold re-check share a transaction, so a hold
    // that lands between them cannot be cleared out from under it.
    public bool ResumeCheckedPicker(string account, long pausedAt)
    {
        using var db = localStore.Open();
        using var tx = db.BeginTransaction(false);
        // A held account returns false before any write, and disposing the uncommitted transaction
        // rolls it back.
        if (LocalStore.IsFacebookAccountHeld(db, tx, account)) return false;
        // Deletes only the pause that was checked. If NotePickerUnavailable moved paused_at later
        // in the meantime, nothing is deleted and the method returns false.
        var changed = LocalStore.Execute(db, tx,
            "DELETE FROM SharePickerPauses WHERE account_id=$a AND paused_at=$at",
            ("$a", account), ("$at", pausedAt));
        // The unavailable marker is cleared only when the pause itself was removed.
        if (changed == 1)
            LocalStore.Execute(db, tx, "DELETE FROM UnavailableSharePickers WHERE account_id=$a", ("$a", account));
        tx.Commit();
        return changed == 1;
    }

    /// <summary>
    /// Sets the wait to now plus thirty minutes, and MAX keeps any later wait already stored.
    /// </summary>
    public void DeferSellerLookup(string accountId, DateTimeOffset now)
    {
        using var db = localStore.Open();
        LocalStore.Execute(db, null, """
            INSERT INTO SellerLookupWaits(account_id,next_at) VALUES($a,$at)
            ON CONFLICT(account_id) DO UPDATE SET next_at=MAX(next_at,excluded.next_at)
            """, ("$a", accountId), ("$at", LocalStore.Ms(now.AddMinutes(30))));
    }

    /// <summary>
    /// Picks one submitted Publish intent in Unknown or Pending that is due for a receipt check,
    /// earliest next_at first and then oldest submission. It skips withdrawn properties, listings
    /// deleted since submission, removed or held accounts and a paused worker. The next check time
    /// and attempt count are written in the same transaction before the intent is returned.
    /// </summary>
    public ActionIntent? ClaimListingReceipt(DateTimeOffset now)
    {
        string id;
        int attempts;
        bool firstResiduals;
        TimeSpan wait;
        using var db = localStore.Open();
        using var tx = db.BeginTransaction(false);
        using (var select = LocalStore.Command(db, tx, """
            SELECT i.id,COALESCE(c.attempts,0),i.state FROM ActionIntents i
            LEFT JOIN ListingReceiptChecks c ON c.intent_id=i.id
            WHERE i.kind='Publish' AND i.state IN ('Unknown','Pending')
              AND i.submitted_at IS NOT NULL
              AND NOT EXISTS(SELECT 1 FROM PropertyCleanupRequests withdrawn JOIN PropertyAutomation f ON f.property_id=withdrawn.property_id
                WHERE withdrawn.property_id=i.property_id AND f.enabled=0)
              AND NOT EXISTS(SELECT 1 FROM FacebookDeletionRuns r WHERE r.account_id=i.account_id AND r.scope IN ('Whole','Listing')
                AND r.target_url=i.evidence_url AND r.at>=i.submitted_at)
              AND NOT EXISTS(SELECT 1 FROM RemovedAccounts a WHERE a.account_id=i.account_id)
              AND NOT EXISTS(SELECT 1 FROM HeldFacebookAccounts h WHERE h.id=i.account_id)
              AND NOT EXISTS(SELECT 1 FROM WorkerState WHERE paused=1)
              AND COALESCE(c.next_at,0)<=$now
            ORDER BY COALESCE(c.next_at,0),i.submitted_at LIMIT 1
            """, ("$now", LocalStore.Ms(now))))
        {
            // When no intent is due, the method returns null and the transaction is rolled back
            // without any write.
            using var reader = select.ExecuteReader(); if (!reader.Read()) return null;
            id = reader.GetString(0); attempts = reader.GetInt32(1); firstResiduals = reader.GetString(2) == "Pending";
        }
        // A Pending intent always waits thirty minutes. An Unknown intent waits 30 seconds, 2, 10
        // and then 30 minutes as attempts go from 0 to 3 or more. For example, the first check at
        // 10:00 stores attempts 1 and next_at 10:00:30, and the second check stores attempts 2 and
        // next_at 10:02:30.
        wait = firstResiduals ? TimeSpan.FromMinutes(30) : attempts switch { 0 => TimeSpan.FromSeconds(30), 1 => TimeSpan.FromMinutes(2), 2 => TimeSpan.FromMinutes(10), _ => TimeSpan.FromMinutes(30) };
        LocalStore.Execute(db, tx, """
            INSERT INTO ListingReceiptChecks VALUES($id,1,$at) ON CONFLICT(intent_id) DO UPDATE SET
                attempts=attempts+1,next_at=excluded.next_at
            """, ("$id", id), ("$at", LocalStore.Ms(now + wait)));
        tx.Commit();
        // Returns the intent only if it still awaits a receipt, and otherwise returns null even
        // though its check schedule was already moved forward.
        return new ActionLedger(localStore).GetIntents().SingleOrDefault(i => i.Id.ToString() == id && i.AwaitingMarketplaceReceipt);
    }

    /// <summary>
    /// Marks the listing's unstarted checks, which have no intent and no wait reason, with one
    /// fixed text in both columns. HasSelectedShareCheck then no longer finds them.
    /// </summary>
    public void RetireSingleShareCheck(string listingId)
    {
        using var db = localStore.Open();
        LocalStore.Execute(db, null,
            "UPDATE SelectedShareChecks SET wait_reason=$reason,detail=$reason\r\n" +
            "WHERE listing_id=$id AND intent_id IS NULL AND wait_reason IS NULL",
            ("$id", listingId), ("$reason", "已停用舊版指定只送一個社團的實測。"));
    }

    /// <summary>
    /// Matches the same unstarted rows that RetireSingleShareCheck marks.
    /// </summary>
    public bool HasSelectedShareCheck(string listingId)
    {
        using var db = localStore.Open();
        using var command = LocalStore.Command(db, null,
            "SELECT 1 FROM SelectedShareChecks WHERE listing_id=$id AND intent_id IS NULL AND wait_reason IS NULL",
            ("$id", listingId));
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Returns the Share intent with the oldest click that is in Sent state, has a receipt source
    /// for the listing, has not been checked and was clicked at least one minute ago. Withdrawn
    /// properties, removed or held accounts, a paused worker and an active day cancellation all
    /// exclude a candidate.
    /// </summary>
    public ActionIntent? NextSelectedShareCheck(DateTimeOffset now)
    {
        using var db = localStore.Open();
        using var command = LocalStore.Command(db, null, """
            SELECT r.intent_id FROM SelectedShareChecks r JOIN FacebookSendClicks f ON f.intent_id=r.intent_id
            JOIN ActionIntents i ON i.id=r.intent_id JOIN ShareReceiptSources s ON s.intent_id=i.id AND s.listing_id=r.listing_id
            WHERE r.checked_at IS NULL AND i.kind='Share' AND i.state='Sent' AND f.clicked_at<=$before
              AND NOT EXISTS(SELECT 1 FROM PropertyCleanupRequests withdrawn JOIN PropertyAutomation f ON f.property_id=withdrawn.property_id
                WHERE withdrawn.property_id=i.property_id AND f.enabled=0)
              AND NOT EXISTS(SELECT 1 FROM RemovedAccounts a WHERE a.account_id=i.account_id)
              AND NOT EXISTS(SELECT 1 FROM HeldFacebookAccounts h WHERE h.id=i.account_id)
              AND NOT EXISTS(SELECT 1 FROM WorkerState WHERE paused=1)
              AND NOT EXISTS(SELECT 1 FROM QueueControl WHERE cancel_until>$now)
            ORDER BY f.clicked_at LIMIT 1
            """, ("$before", LocalStore.Ms(now.AddMinutes(-1))), ("$now", LocalStore.Ms(now)));
        return command.ExecuteScalar() is string id ? new ActionLedger(localStore).GetIntents().SingleOrDefault(i => i.Id.ToString() == id) : null;
    }

    // Atomically timestamps the single read-only check.
    public bool BeginSelectedShareCheck(Guid intentId, DateTimeOffset now)
    {
        using var db = localStore.Open();
        // Succeeds only once for each intent, because a second call finds checked_at already set.
        // It also checks withdrawal, account hold, worker pause and day cancellation again at the
        // moment it claims.
        return LocalStore.Execute(db, null, """
            UPDATE SelectedShareChecks SET checked_at=$now,detail='開始核對指定社團' WHERE intent_id=$id AND checked_at IS NULL
            AND NOT EXISTS(SELECT 1 FROM ActionIntents i JOIN PropertyCleanupRequests c ON c.property_id=i.property_id
                JOIN PropertyAutomation f ON f.property_id=c.property_id WHERE i.id=$id AND f.enabled=0)
            AND NOT EXISTS(SELECT 1 FROM ActionIntents i JOIN HeldFacebookAccounts h ON h.id=i.account_id WHERE i.id=$id)
            AND NOT EXISTS(SELECT 1 FROM WorkerState WHERE paused=1)
            AND NOT EXISTS(SELECT 1 FROM QueueControl WHERE cancel_until>$now)
            """, ("$id", intentId.ToString()), ("$now", LocalStore.Ms(now))) == 1;
    }

    public void FinishSelectedShareCheck(Guid intentId, string detail)
    {
        using var db = localStore.Open();
        // Updates only checks that BeginSelectedShareCheck has already stamped, and does nothing
        // for any other.
        LocalStore.Execute(db, null, "UPDATE SelectedShareChecks SET detail=$detail WHERE intent_id=$id AND checked_at IS NOT NULL",
            ("$id", intentId.ToString()), ("$detail", detail));
    }

    // Unknown submission or unsafe evidence remains user-reviewed instead.
    public bool RetryInterruptedPublish(ScheduledTask task, DateTimeOffset now)
    {
        if (task.Kind != ActionKind.Publish) return false;
        using var db = localStore.Open();
        using var tx = db.BeginTransaction(false);
        using var count = LocalStore.Command(db, tx,
            "SELECT attempts FROM PublishRetryCounts WHERE task_id=$id",
            ("$id", task.Id.ToString()));
        // A task with no counter row reads as zero attempts.
        var attempts = Convert.ToInt32(count.ExecuteScalar() ?? 0);
        // Allows at most three automatic retries, after which the task stays in NeedsUser.
        if (attempts >= 3) return false;
        // The first retry waits 30 seconds, the second 2 minutes and the third 10 minutes.
        var delay = attempts == 0 ? TimeSpan.FromSeconds(30)
            : attempts == 1 ? TimeSpan.FromMinutes(2) : TimeSpan.FromMinutes(10);
        // Repeats the RetryEligible condition. When the task no longer qualifies, the method
        // returns false and the uncommitted transaction rolls back. On success it drops the intent
        // so a new one can be created.
        if (LocalStore.Execute(db, tx, """
            UPDATE TaskQueue SET state='Queued',intent_id=NULL,not_before=$at,error='連線中斷，稍後自動重新開啟。'
            WHERE id=$id AND TaskQueue.state='NeedsUser' AND TaskQueue.kind NOT IN ('DeleteListing','DeleteGroupPost') AND (TaskQueue.intent_id IS NULL OR EXISTS
                (SELECT 1 FROM ActionIntents i WHERE i.id=TaskQueue.intent_id AND i.state='Failed' AND i.submitted_at IS NULL))
            """, ("$id", task.Id.ToString()), ("$at", LocalStore.Ms(now + delay))) != 1)
            return false;
        // The counter is raised only after the task was requeued, and in the same transaction.
        LocalStore.Execute(db, tx,
            "INSERT INTO PublishRetryCounts VALUES($id,1) ON CONFLICT(task_id) DO UPDATE SET attempts=attempts+1",
            ("$id", task.Id.ToString()));
        tx.Commit();
        return true;
    }

    /// <summary>
    /// In one transaction, moves a Running task to NeedsUser and pauses the worker with
    /// workerReason, or with reason when workerReason is null.
    /// </summary>
    public void PauseAfterFailure(Guid taskId, string reason, string? workerReason = null)
    {
        using var db = localStore.Open();
        using var tx = db.BeginTransaction(false);
        LocalStore.Execute(db, tx, "UPDATE TaskQueue SET state='NeedsUser',error=$reason WHERE id=$id AND state='Running'",
            ("$reason", reason), ("$id", taskId.ToString()));
        LocalStore.SetWorkerPause(db, tx, true, workerReason ?? reason);

        // When the worker reason names an account, the task is recorded on that account's hold if
        // the hold has no task yet. The task then goes to AccountHeld and loses its intent, but
        // only when it is not a ready cleanup deletion, a confirmed restriction exists for that
        // account and the intent is absent or failed before submission.
        if (FacebookAccountPause.Read(workerReason)?.AccountId is string account)
        {
            // COALESCE keeps the first task already linked to the hold.
            LocalStore.Execute(db, tx, "UPDATE FacebookAccountHolds SET task_id=COALESCE(task_id,$id) WHERE id=$account AND reason=$reason",
                ("$id", taskId.ToString()), ("$account", account), ("$reason", workerReason));
            LocalStore.Execute(db, tx, """
                UPDATE TaskQueue SET state='AccountHeld',intent_id=NULL WHERE id=$id AND state='NeedsUser'
                  AND NOT (TaskQueue.kind='DeleteListing' AND TaskQueue.reshare_after_delete=0 AND EXISTS(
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
                  AND EXISTS(SELECT 1 FROM PublicationPlans p JOIN ConfirmedFacebookRestrictions h ON h.id=p.account_id
                      WHERE p.id=TaskQueue.plan_id AND h.id=$account)
                  AND (intent_id IS NULL OR EXISTS(SELECT 1 FROM ActionIntents i WHERE i.id=TaskQueue.intent_id
                      AND i.state='Failed' AND i.submitted_at IS NULL))
                """, ("$id", taskId.ToString()), ("$account", account));
        }
        else if (workerReason is not null)
            LocalStore.Execute(db, tx, "UPDATE FacebookPauseCheck SET task_id=$id WHERE id=1", ("$id", taskId.ToString()));
        tx.Commit();
    }

    /// <summary>
    /// Marks the task Done only when it is Running, AwaitingReview or NeedsUser and its intent is
    /// Verified. A task that is already Done returns quietly, and any other failure throws. GetTask
    /// throws first if the id does not exist.
    /// </summary>
    public void Complete(ScheduledTask task)
    {
        var current = GetTask(task.Id);
        var now = DateTimeOffset.UtcNow;
        using var db = localStore.Open();
        using var tx = db.BeginTransaction(false);
        if (LocalStore.Execute(db, tx, """
            UPDATE TaskQueue SET state='Done',error=NULL WHERE id=$id AND state IN ('Running','AwaitingReview','NeedsUser')
            AND EXISTS(SELECT 1 FROM ActionIntents i WHERE i.id=TaskQueue.intent_id AND i.state='Verified')
            """, ("$id", current.Id.ToString())) == 0)
        {
            using var state = LocalStore.Command(db, tx, "SELECT state FROM TaskQueue WHERE id=$id", ("$id", current.Id.ToString()));
            if (state.ExecuteScalar() as string == "Done") return;
            throw new InvalidOperationException("沒有真實查證成功的動作，不可完成排程。");
        }
        // Marketplace renewals queue their replacement in the same transaction, so Done and the
        // replacement are committed together.
        if (current.IsMarketplaceRenewal)
            MarketplaceRenewal.QueueReplacement(db, tx, current, now);
        tx.Commit();
    }

    /// <summary>
    /// Uses the same condition as RetryEligible, clears the intent and error and keeps not_before.
    /// It throws unless exactly one row changed.
    /// </summary>
    public void RetryNotSubmitted(Guid taskId)
    {
        using var db = localStore.Open();
        if (LocalStore.Execute(db, null,
            "UPDATE TaskQueue SET state='Queued',intent_id=NULL,error=NULL WHERE id=$id AND TaskQueue.state='NeedsUser' AND TaskQueue.kind NOT IN ('DeleteListing','DeleteGroupPost') AND (TaskQueue.intent_id IS NULL OR EXISTS\n    (SELECT 1 FROM ActionIntents i WHERE i.id=TaskQueue.intent_id AND i.state='Failed' AND i.submitted_at IS NULL))",
            ("$id", taskId.ToString())) != 1) throw new InvalidOperationException("只能重試尚未送出的失敗工作。請查看清單中的最新狀態。");
    }

    /// <summary>
    /// Moves cancel_until forward to the end of the TaiwanClock day, never back. It then cancels
    /// Queued and AccountHeld tasks that are due before that time. For example, at 15:00 a task due
    /// at 18:00 is cancelled, but one due at 09:00 tomorrow is kept. Running and review states are
    /// left as they are.
    /// </summary>
    public void CancelToday(DateTimeOffset now)
    {
        var tomorrow = TaiwanClock.DayRange(now).End;
        using var db = localStore.Open();
        using var tx = db.BeginTransaction(false);
        // Only changes an existing QueueControl row 1 and inserts none.
        LocalStore.Execute(db, tx, "UPDATE QueueControl SET cancel_until=MAX(COALESCE(cancel_until,0),$e) WHERE id=1", ("$e", LocalStore.Ms(tomorrow)));
        LocalStore.Execute(db, tx,
            "UPDATE TaskQueue SET state='Cancelled',error=$reason WHERE state IN ('Queued','AccountHeld') AND not_before<$e",
            ("$reason", CancelTodayReason), ("$e", LocalStore.Ms(tomorrow)));
        tx.Commit();
    }

    /// <summary>
    /// Calls LocalStore.SetPaused with false.
    /// </summary>
    public void Resume() => localStore.SetPaused(false);

    /// <summary>
    /// Counts intents and timeline posts created in the half-open range from start to end,
    /// filtering in memory after loading all of them. Verified, Unknown and Failed counts add posts
    /// and intents together, while Pending counts intents only. The fifth value adds failed
    /// intents, group join attempts and the legacy and timeline counts for the day. The queued
    /// count ignores the day.
    /// </summary>
    public DashboardSummary Summary(DateTimeOffset now)
    {
        var (start, end) = TaiwanClock.DayRange(now);
        var intents = new ActionLedger(localStore).GetIntents().Where(i => i.CreatedAt >= start && i.CreatedAt < end).ToArray();
        using var db = localStore.Open();
        using var joinCount = LocalStore.Command(db, null,
            "SELECT COUNT(*) FROM GroupJoinAttempts WHERE started_at >= $from AND started_at < $to",
            ("$from", LocalStore.Ms(start)), ("$to", LocalStore.Ms(end)));
        var joinsToday = Convert.ToInt32(joinCount.ExecuteScalar());
        var posts = new TimelinePosts(localStore).All().Where(i => i.CreatedAt >= start && i.CreatedAt < end).ToArray();
        return new(posts.Count(i => i.State == IntentState.Verified) + intents.Count(i => i.State == IntentState.Verified),
            intents.Count(i => i.State == IntentState.Pending),
            posts.Count(i => i.State == IntentState.Unknown) + intents.Count(i => i.State == IntentState.Unknown),
            posts.Count(i => i.State == IntentState.Failed) + intents.Count(i => i.State == IntentState.Failed),
            intents.Count(i => i.State == IntentState.Failed) + joinsToday
                + ActionLedger.LegacyOperationsToday(db, null, null, now) + TimelinePosts.CountToday(db, null, null, now),
            CountQueued(db));
    }

    private static int CountQueued(SqliteConnection db)
    {
        using var count = LocalStore.Command(db, null, "SELECT COUNT(*) FROM TaskQueue WHERE state='Queued'");
        // Counts every Queued task, including those whose not_before is in a later day.
        return Convert.ToInt32(count.ExecuteScalar());
    }
}
