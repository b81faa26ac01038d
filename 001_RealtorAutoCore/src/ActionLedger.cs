/*
 * Records and gates automated Marketplace publishing, group sharing and deletion in one local
 * SQLite store. Each action is checked against quotas and the confirmed plan, written as an
 * InFlight intent, then moved to Submitted, Unknown, Sent, Pending, Verified or Failed as clicks,
 * receipts and deletion reports arrive. Most public methods open their own connection and
 * transaction and call static helpers that take both, so checks and writes see one snapshot and
 * are rolled back together when a check throws. Shares run SubmitShareBatch, then
 * RecordSendClicks, then RecordShare or RecordSellerReview, and deletions run SubmitDeletion then
 * FinishDeletion. The single GroupShareBatchClock row, today's send-click counts and the
 * ActionIntents table are the shared state that spaces batches and caps daily volume.
 */
using System.Data;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace RealtorAuto.Core;

public sealed partial class ActionLedger(LocalStore store)
{
    /// <summary>
    /// Largest number of groups in one share batch. It is also the number of contiguous submissions
    /// the fallback in ShareCooldownUntil must find before it reports a cooldown.
    /// </summary>
    public const int ShareBatchSize = 20;
    /// <summary>
    /// Message thrown by SubmitShareBatch when linkShare is requested.
    /// </summary>
    public const string SingleShareDisabled = "一般單一社團分享已停用。請使用「在更多地方上架」批次排程。";
    /// <summary>
    /// Bounds in seconds for the random gap drawn after each batch, with the upper bound inclusive.
    /// The upper bound also limits a task's jitterSeconds, and the minimum floors the stored
    /// interval when the cooldown is read.
    /// </summary>
    private const int MinimumNewShareBatchSeconds = 90, MaximumNewShareBatchSeconds = 120;
    /// <summary>
    /// Message ReadShareTarget raises when the reported post evidence belongs to an earlier post
    /// rather than this share.
    /// </summary>
    public const string PreviousShareUrlMessage = "這個網址屬於先前的社團貼文，請核對這次分享的新網址。";
    /// <summary>
    /// Largest pause between two consecutive submissions that still lets the fallback count them as
    /// one batch.
    /// </summary>
    private static readonly TimeSpan LegacyShareBatchGap = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Equal to the 90-second minimum. The newest fallback submission must lie within this window
    /// of now, and the same length is added to it to give the cooldown end.
    /// </summary>
    private static readonly TimeSpan MaximumShareBatchInterval = TimeSpan.FromSeconds(MinimumNewShareBatchSeconds);

    /// <summary>
    /// Opens its own connection and calls the shared helper without a transaction. A null result
    /// means no batch cooldown applies at now.
    /// </summary>
    public DateTimeOffset? ShareCooldownUntil(DateTimeOffset now)
    {
        using var db = store.Open();
        return ShareCooldownUntil(db, null, now);
    }

    /// <summary>
    /// Prefers the GroupShareBatchClock row. When that row exists, the method returns its cooldown
    /// end or null and never consults intents. Only when there is no clock row does it infer a
    /// batch from the newest 20 submitted shares.
    /// </summary>
    internal static DateTimeOffset? ShareCooldownUntil(
        SqliteConnection db, SqliteTransaction? tx, DateTimeOffset now)
    {
        // Times are stored in milliseconds, so the 90-second floor is passed as 90000 and MAX
        // picks the longer wait. For example, submitted_at 10:00:00 with interval_ms 105000 gives
        // 10:01:45.
        using (var currentBatch = LocalStore.Command(db, tx,
            "SELECT submitted_at+MAX(interval_ms,$minimum) FROM GroupShareBatchClock WHERE id=1",
            ("$minimum", MinimumNewShareBatchSeconds * 1000)))
        if (((object?)currentBatch.ExecuteScalar()) is long current)
        {
            var cooldown = LocalStore.At(current);
            // A cooldown end that is already past means no cooldown.
            return cooldown > now ? cooldown : null;
        }

        // Walks the submissions newest first. With now 12:00:00 and 20 submissions from 11:59:30
        // back in 10-second steps, all pass and the result is 11:59:30 + 90 s = 12:01:00. A gap of
        // 30 s anywhere, or a newest entry 90 s or more old, stops the count below 20 and yields
        // null.
        using var cmd = LocalStore.Command(db, tx,
            "SELECT submitted_at FROM ActionIntents WHERE kind='Share' AND submitted_at IS NOT NULL\r\nORDER BY submitted_at DESC LIMIT $size",
            ("$size", ShareBatchSize));
        using var reader = cmd.ExecuteReader();
        // last starts at now, so the first comparison measures the age of the newest submission.
        var last = now;
        var first = now;
        var count = 0;
        while (reader.Read())
        {
            var candidate = LocalStore.At(reader.GetInt64(0));
            // A pause between confirmations ends the contiguous batch; the newest 20 remain.
            if (count == 0 ? last - candidate >= MaximumShareBatchInterval : last - candidate >= LegacyShareBatchGap)
                break;
            // Rows arrive newest first, so first holds the newest submission time.
            if (count++ == 0)
                first = candidate;
            last = candidate;
        }
        // Because the newest counted entry is under 90 s old, first + 90 s is always later than
        // now when all 20 are found.
        return count == ShareBatchSize ? first + MaximumShareBatchInterval : null;
    }

    /// <summary>
    /// Returns intents ordered by creation time, for one account or for all accounts when accountId
    /// is null.
    /// </summary>
    public IReadOnlyList<ActionIntent> GetIntents(string? accountId = null)
    {
        using var db = store.Open();
        return ReadIntents(db, null, accountId);
    }

    /// <summary>
    /// Maps each column into an ActionIntent. Nullable columns (group, submission time, evidence
    /// URL, external id, error) become null. The kind and state text must parse as enum names, or
    /// Enum.Parse throws.
    /// </summary>
    private static List<ActionIntent> ReadIntents(
        SqliteConnection db, SqliteTransaction? tx, string? accountId = null)
    {
        using var cmd = LocalStore.Command(db, tx,
            "SELECT id,property_id,account_id,kind,group_id,snapshot_id,plan_id,state,created_at,submitted_at,evidence_url,external_id,error FROM ActionIntents WHERE $a IS NULL OR account_id=$a ORDER BY created_at",
            ("$a", accountId));
        using var reader = cmd.ExecuteReader();
        var result = new List<ActionIntent>();
        while (reader.Read())
            result.Add(new ActionIntent(Guid.Parse(reader.GetString(0)), Guid.Parse(reader.GetString(1)),
                reader.GetString(2), Enum.Parse<ActionKind>(reader.GetString(3)), reader.IsDBNull(4) ? null : reader.GetString(4),
                Guid.Parse(reader.GetString(5)), Guid.Parse(reader.GetString(6)), Enum.Parse<IntentState>(reader.GetString(7)),
                LocalStore.At(reader.GetInt64(8)), reader.IsDBNull(9) ? null : LocalStore.At(reader.GetInt64(9)),
                reader.IsDBNull(10) ? null : reader.GetString(10), reader.IsDBNull(11) ? null : reader.GetString(11),
                reader.IsDBNull(12) ? null : reader.GetString(12)));
        return result;
    }

    /// <summary>
    /// Runs the full quota check in a deferred transaction, so every count comes
    /// from one snapshot, and records nothing. insideBatch, exactRenewal and deferGroupChoice keep
    /// their false defaults here.
    /// </summary>
    public QuotaDecision CheckQuota(Guid propertyId, string accountId, string? groupId, ActionKind kind,
        DateTimeOffset now, int jitterSeconds = 0, int accountActionsRequired = 1,
        bool needsRenewalDelete = false, bool wholeWithdrawal = false, bool marketplaceRenewal = false)
    {
        using var db = store.Open();
        using var tx = db.BeginTransaction(deferred: true);
        return CheckQuota(db, tx, propertyId, accountId, groupId, kind, now, jitterSeconds, accountActionsRequired,
            needsRenewalDelete, wholeWithdrawal: wholeWithdrawal, marketplaceRenewal: marketplaceRenewal);
    }

    /// Tests whether an already-built sequential batch fits without recording anything.
    public QuotaDecision CheckNativeBatchQuota(Guid property, string account, DateTimeOffset now)
    {
        using var db = store.Open();
        using var tx = db.BeginTransaction(deferred: true);
        // deferGroupChoice lets the group be null and skips the per-group limits. The duplicate,
        // claim, daily account and property caps, and batch cooldown checks still run for a single
        // share.
        return CheckQuota(db, tx, property, account, null, ActionKind.Share, now, 0, 1, false, deferGroupChoice: true);
    }

    /// <summary>
    /// Overload that discards the remaining round budget.
    /// </summary>
    public int NativeBatchTarget(Guid property, string account, int eligibleGroups, DateTimeOffset now)
        => NativeBatchTarget(property, account, eligibleGroups, now, out _);

    /// <summary>
    /// Finds the largest batch size, capped by the property's remaining round budget and by
    /// eligibleGroups, that passes the quota check with that many account actions. Every cap
    /// involved adds the count to a daily total, so a passing size implies all smaller sizes pass.
    /// That lets a binary search find the limit.
    /// </summary>
    public int NativeBatchTarget(Guid property, string account, int eligibleGroups, DateTimeOffset now, out int roundRemaining)
    {
        using var db = store.Open();
        using var tx = db.BeginTransaction(deferred: true);
        bool Fits(int count) => CheckQuota(
            db, tx, property, account, null, ActionKind.Share, now, 0, count, false,
            deferGroupChoice: true).Allowed;
        // The round budget is based on today's send clicks for this property, not on submissions.
        // roundRemaining is set even when the method returns 0.
        roundRemaining = MarketplaceShareBudget.RemainingInRound(
            GroupShareSendsByProperty(db, tx, now, property).GetValueOrDefault(property));
        var target = Math.Min(roundRemaining, eligibleGroups);
        if (target <= 0) return 0;
        if (Fits(target)) return target;
        var low = 0;
        // Keeps low as a passing size and high as the largest candidate. For target 20 with sizes
        // up to 7 passing: mid 10 fails (high 9), mid 5 passes (low 5), mid 7 passes (low 7), mid
        // 8 fails (high 7), so the result is 7. mid rounds up, so it is never 0, which CheckQuota
        // would reject.
        var high = target - 1;
        while (low < high)
        {
            var mid = (low + high + 1) / 2;
            if (Fits(mid)) low = mid; else high = mid - 1;
        }
        return low;
    }

    /// <summary>
    /// An intent uses quota unless it ended Failed or ProvenAbsent without being submitted.
    /// </summary>
    static bool Counts(ActionIntent intent) =>
        intent.State is not (IntentState.Failed or IntentState.ProvenAbsent) || intent.SubmittedAt is not null;

    /// <summary>
    /// Counts today's FacebookInteractions rows for one account, or for all accounts when accountId
    /// is null. Returns 0 when that table is absent from the schema. Rows that ended Failed or
    /// ProvenAbsent count only if they had been submitted.
    /// </summary>
    internal static int LegacyOperationsToday(SqliteConnection db, SqliteTransaction tx,
        string? accountId, DateTimeOffset now)
    {
        using var exists = LocalStore.Command(db, tx,
            "SELECT 1 FROM sqlite_schema WHERE type='table' AND name='FacebookInteractions'");
        if (exists.ExecuteScalar() is null) return 0;
        // TaiwanClock.DayRange gives a half-open [start, end) day, the same window the other daily
        // counts use.
        var (start, end) = TaiwanClock.DayRange(now);
        using var cmd = LocalStore.Command(db, tx,
            "SELECT COUNT(*) FROM FacebookInteractions\r\n" +
            "WHERE ($account IS NULL OR account_id=$account) AND created_at >= $start AND created_at < $end\r\n" +
            "AND (state NOT IN ('Failed','ProvenAbsent') OR submitted_at IS NOT NULL)",
            ("$account", accountId), ("$start", LocalStore.Ms(start)), ("$end", LocalStore.Ms(end)));
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Reads every intent once and keeps today's shares that pass Counts. The account map holds
    /// each id's remaining daily share allowance. The property map holds each property's share
    /// count today, and properties with none are absent.
    /// </summary>
    public (Dictionary<string, int> Account, Dictionary<Guid, int> Property) ShareBudgetUsage(
        IEnumerable<string> accountIds, DateTimeOffset now)
    {
        using var db = store.Open();
        using var tx = db.BeginTransaction(deferred: true);
        var (start, end) = TaiwanClock.DayRange(now);
        var used = ReadIntents(db, tx).Where(i => i.Kind == ActionKind.Share && Counts(i)
            && i.CreatedAt >= start && i.CreatedAt < end).ToArray();
        var account = RemainingShareQuota(used, accountIds, now);
        var property = used.GroupBy(i => i.PropertyId).ToDictionary(g => g.Key, g => g.Count());
        return (account, property);
    }

    /// <summary>
    /// Remaining daily share allowance per account out of 900, clamped at zero. An account with 905
    /// counted shares today gets 0, and one with none gets 900. Distinct stops ToDictionary from
    /// throwing on repeated ids, and a missing lookup key yields an empty group.
    /// </summary>
    public static Dictionary<string, int> RemainingShareQuota(
        IEnumerable<ActionIntent> intents, IEnumerable<string> accountIds, DateTimeOffset now)
    {
        var (start, end) = TaiwanClock.DayRange(now);
        var used = intents.Where(i => i.Kind == ActionKind.Share && Counts(i)
            && i.CreatedAt >= start && i.CreatedAt < end).ToLookup(i => i.AccountId);
        return accountIds.Distinct().ToDictionary(id => id, id => Math.Max(0, 900 - used[id].Count()));
    }

    /// <summary>
    /// Runs the checks in a fixed order and returns the first refusal with the earliest time worth
    /// retrying: now for conflicts, end of the Taiwan day for daily caps, the group gap for
    /// spacing, the batch clock for cooldowns. Out-of-range arguments throw instead. insideBatch
    /// skips the cooldown and deferGroupChoice skips the group checks. needsRenewalDelete treats a
    /// delete-before-reshare as a share that also spends one non-share action. wholeWithdrawal and
    /// marketplaceRenewal narrow which earlier intents block.
    /// </summary>
    private static QuotaDecision CheckQuota(SqliteConnection db, SqliteTransaction tx,
        Guid propertyId, string accountId, string? groupId, ActionKind kind, DateTimeOffset now,
        int jitterSeconds, int accountActionsRequired, bool needsRenewalDelete, bool insideBatch = false,
        bool exactRenewal = false, bool wholeWithdrawal = false, bool deferGroupChoice = false,
        bool marketplaceRenewal = false)
    {
        // jitterSeconds must be 0–120, the range the batch clock draws from.
        // accountActionsRequired must be 1–900, the account's whole daily share cap.
        if (jitterSeconds is < 0 or > MaximumNewShareBatchSeconds)
            throw new ArgumentOutOfRangeException(nameof(jitterSeconds));
        if (accountActionsRequired is < 1 or > 900)
            throw new ArgumentOutOfRangeException(nameof(accountActionsRequired));
        // A non-share action waits while GroupMemberships reports an active membership attempt for
        // the account; shares are not held back by it.
        if (kind != ActionKind.Share && GroupMemberships.HasActiveAttempt(db, tx, accountId))
            return new(false, "正在送出入會申請，稍後自動繼續。", now);

        // Only intents that pass Counts take part in the checks below.
        var intents = ReadIntents(db, tx).Where(Counts).ToArray();
        // Refuses a share when the same property already has a live share intent (InFlight,
        // Submitted, Pending, Unknown or Sent) for the same group, whichever account made it.
        if (kind == ActionKind.Share && intents.Any(i => i.Kind == ActionKind.Share && i.PropertyId == propertyId
                && i.GroupId == groupId && i.State is IntentState.InFlight or IntentState.Submitted
                    or IntentState.Pending or IntentState.Unknown or IntentState.Sent))
            return new(false, "這個物件在此社團已有分享紀錄，已略過重複送出。", now);
        // A current publish or share does not bind withdrawal/deletion.
        bool RelevantToClaim(ActionIntent i) =>
            i.Kind == ActionKind.DeleteListing || i.Kind == ActionKind.Publish && (!wholeWithdrawal || i.State == IntentState.Submitted)
                || (kind == ActionKind.DeleteListing && (!marketplaceRenewal || i.Kind is not ActionKind.Share)
                        && (!wholeWithdrawal || i.State == IntentState.Submitted)
                    || needsRenewalDelete && (!exactRenewal || i.Kind is not ActionKind.Share)
                        && (i.Kind != ActionKind.DeleteGroupPost || i.GroupId == groupId))
                    && i.State != IntentState.Pending
                || i.GroupId is not null && i.GroupId == groupId;
        // True only for a DeleteListing intent that has a SellerListingAbsences row. It runs one
        // query for each such intent the filter reaches.
        bool SellerAbsenceFailure(ActionIntent intent)
        {
            if (intent.Kind != ActionKind.DeleteListing) return false;
            using var check = LocalStore.Command(db, tx,
                "SELECT 1 FROM SellerListingAbsences WHERE intent_id=$i",
                ("$i", intent.Id.ToString()));
            return check.ExecuteScalar() is not null;
        }
        // Only an active claim, pending result, or unknown state blocks a repeated Marketplace
        // publication for the same property/account. A seller-reported absence means the
        // listing is empty, not an unresolved claim.
        var activeMarketplaceClaim = intents
            .Where(i => i.AccountId == accountId && i.PropertyId == propertyId
                        && i.State is IntentState.InFlight or IntentState.Submitted or IntentState.Pending or IntentState.Unknown)
            .Where(RelevantToClaim)
            .Where(intent => !SellerAbsenceFailure(intent))
            .Any();
        // A blocking claim is a live intent (InFlight, Submitted, Pending or Unknown) for this
        // account and property that passes RelevantToClaim. Most intents count, with exclusions
        // for Pending rows, shares during renewals, other groups' post deletions and, in a whole
        // withdrawal, non-Submitted rows. For example, an InFlight Publish of the property blocks
        // a new share into any group.
        if (activeMarketplaceClaim)
            return new(false, "這筆物件的同一個刊登或社團正在處理，稍後會再核對。", now);
        var (start, end) = TaiwanClock.DayRange(now);
        // sameDay keeps counted intents created in today's Taiwan day. Daily caps go by creation
        // time, so an intent created yesterday but submitted today is not included.
        var sameDay = intents.Where(i => i.CreatedAt >= start && i.CreatedAt < end).ToArray();
        // The 400-action check covers non-share actions and renewal deletes. It is skipped for a
        // DeleteListing that is part of a whole withdrawal.
        if ((!wholeWithdrawal || kind != ActionKind.DeleteListing) && (!(kind == ActionKind.Share) | needsRenewalDelete))
        {
            var accountActionsToday = GroupMemberships.DailyNonShareActions(db, tx, accountId, now);
            // A renewal delete adds one action; otherwise accountActionsRequired is added, which
            // is 2 for a Marketplace renewal. With 399 actions today, 399 + 2 = 401 exceeds 400,
            // so the renewal waits until the day ends.
            if (accountActionsToday + (needsRenewalDelete ? 1 : accountActionsRequired) > 400)
                return new(false, "此帳號今天的刊登及刪文等操作已無足夠額度（每日 400 次）。", end);
        }
        if (kind == ActionKind.Share)
        {
            // Without deferGroupChoice a share must name a group. A blank id throws rather than
            // returning a refusal.
            if (!deferGroupChoice && string.IsNullOrWhiteSpace(groupId))
                throw new ArgumentException("分享必須指定社團。");
            var accountShareToday = sameDay.Count(i => i.AccountId == accountId && i.Kind == ActionKind.Share);
            // Here accountActionsRequired stands for the batch size, so 895 shares today plus a
            // batch of 6 is refused.
            if (accountShareToday + accountActionsRequired > 900)
                return new(false, "此帳號今天的社團分享額度不足（每日 900 次）。", end);
            var propertyShareToday = sameDay.Count(i => i.PropertyId == propertyId && i.Kind == ActionKind.Share);
            // The property cap counts shares from all accounts. With 75 today, a batch of 6 (81)
            // is refused while 5 passes this cap.
            if (propertyShareToday + accountActionsRequired > 80)
                return new(false, "此物件今天可用的分享額度不足（所有帳號合計每日 80 次）。", end);
        }
        if (kind == ActionKind.Share && !deferGroupChoice)
        {
            // A group takes at most 10 distinct properties per day, but a property already shared
            // there today may continue.
            var sameGroupProperties = sameDay
                .Where(x => x.GroupId == groupId && x.Kind == ActionKind.Share)
                .Select(x => x.PropertyId).Distinct().ToArray();
            if (sameGroupProperties.Length >= 10 && !sameGroupProperties.Contains(propertyId))
                return new(false, "同社團每日最多 10 個不同物件。", end);
            // Spacing looks at all counted intents, not only today's. It uses the latest share of
            // a different property in the same group, timed by submission or, if never submitted,
            // by creation. For example, latest at 10:00:00 with jitter 45 gives a ready time of
            // 10:05:45.
            var latest = intents
                .Where(x => x.GroupId == groupId && x.Kind == ActionKind.Share && x.PropertyId != propertyId)
                .OrderByDescending(x => x.SubmittedAt ?? x.CreatedAt).FirstOrDefault();
            if (latest != null)
            {
                var ready = (latest.SubmittedAt ?? latest.CreatedAt)
                    .AddSeconds(300 + jitterSeconds);
                if (now < ready)
                    return new(false, "等待同社團至少 5 分鐘與 0–120 秒隨機間隔。", ready);
            }
        }
        // Renewal deletes and shares started inside SubmitShareBatch skip the cooldown here.
        // SubmitShareBatch checks it once before its loop.
        if (kind == ActionKind.Share && !needsRenewalDelete && !insideBatch)
        {
            if (ShareCooldownUntil(db, tx, now) is { } cooldown)
                return new(false, $"社團批次冷卻中，待倒數結束後接續。", cooldown);
        }
        return new(true, null, now);
    }

    /// <summary>
    /// Validates the confirmed source before opening the transaction. It then records the InFlight
    /// intent and, when taskId is given, links it to that Running task, committing only if every
    /// check in the inner Begin passes.
    /// </summary>
    public ActionIntent Begin(PublicationPlan plan, PublicationSnapshot snapshot, ActionKind kind,
        string? groupId, DateTimeOffset now, int jitterSeconds = 0, Guid? taskId = null)
    {
        ValidateSource(plan, snapshot, kind);
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        var intent = Begin(db, tx, plan, snapshot, kind, groupId, now, jitterSeconds, taskId);
        tx.Commit();
        return intent;
    }

    /// <summary>
    /// Starts one user-selected renewal step on an expired group post. DeleteGroupPost deletes the
    /// post; Share posts it again after its deletion was verified.
    /// </summary>
    public ActionIntent BeginSelectedRenewal(PublicationPlan plan, PublicationSnapshot snapshot,
        GroupPost original, ActionKind kind, DateTimeOffset now)
    {
        // Before the database is consulted, the passed post must agree with the snapshot, with the
        // plan's account and group list, and with the group and listing ids parsed from its own
        // URLs.
        if (kind is not (ActionKind.DeleteGroupPost or ActionKind.Share) || original.SnapshotId != snapshot.Id
            || original.PropertyId != snapshot.PropertyId || original.AccountId != plan.AccountId
            || FacebookUrls.GroupPost(original.PostUrl)?.Item1 != original.GroupId
            || FacebookUrls.ListingId(original.ListingUrl) != original.ListingId
            || !plan.GroupIds.Contains(original.GroupId))
            throw new InvalidOperationException("換文必須使用同一份原刊登與社團貼文。");
        // selectedRenewal lets an archived property through.
        ValidateSource(plan, snapshot, kind, selectedRenewal: true);
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        // A row exists only if:<br>- post and listing still match in storage and the listing is
        // Verified;<br>- the post has expired;<br>- the worker is paused with the exact reason
        // text the query names;<br>- the account is not removed;<br>- no open cleanup task targets
        // either URL;<br>- a verified share of this plan produced the post.<br>Also, either the
        // post is Verified and kind is DeleteGroupPost, or it is Deleted with a verified deletion
        // intent and kind is Share.
        using var validate = LocalStore.Command(db, tx,
            "SELECT 1 FROM GroupPosts g JOIN MarketplaceListings l ON g.listing_id=l.id\r\nJOIN PublicationPlans p ON p.id=$plan JOIN WorkerState w ON w.id=1\r\nWHERE g.id=$id AND g.post_url=$url AND g.listing_url=l.url AND l.url=$listing\r\n  AND l.state='Verified' AND g.account_id=l.account_id AND g.property_id=l.property_id\r\n  AND g.snapshot_id=p.snapshot_id AND g.property_id=$property AND g.account_id=$account\r\n  AND g.group_id=$group AND g.expire_at<=$now AND w.paused=1 AND w.reason='使用者暫停'\r\n  AND NOT EXISTS(SELECT 1 FROM RemovedAccounts WHERE account_id=g.account_id)\r\n  AND NOT EXISTS(SELECT 1 FROM TaskQueue t JOIN CleanupTargets c ON c.task_id=t.id\r\n    WHERE c.url IN (g.post_url,l.url) AND t.state NOT IN ('Done','Cancelled'))\r\n  AND EXISTS(SELECT 1 FROM ActionIntents i WHERE i.plan_id=p.id AND i.kind='Share'\r\n    AND i.state='Verified' AND i.evidence_url=g.post_url)\r\n  AND (g.state='Verified' AND $kind='DeleteGroupPost' OR g.state='Deleted' AND $kind='Share'\r\n    AND EXISTS(SELECT 1 FROM ActionIntents i WHERE i.plan_id=p.id AND i.kind='DeleteGroupPost'\r\n      AND i.state='Verified' AND i.evidence_url=g.post_url))",
            ("$plan", plan.Id.ToString()), ("$id", original.Id.ToString()), ("$url", original.PostUrl),
            ("$listing", original.ListingUrl), ("$property", original.PropertyId.ToString()),
            ("$account", original.AccountId), ("$group", original.GroupId), ("$now", LocalStore.Ms(now)),
            ("$kind", kind.ToString()));
        if (validate.ExecuteScalar() is null)
            throw new InvalidOperationException("原貼文狀態或清理排程已改變，這次單篇換文已停止。");
        // Inserts a fresh task that is Running, due now and without jitter. For a delete it
        // carries the post id and reshare_after_delete=1, which the inner Begin reads so the
        // delete is quota-checked as a renewal delete.
        var task = Guid.NewGuid();
        LocalStore.Execute(db, tx,
            "INSERT INTO TaskQueue(id,plan_id,kind,group_id,post_id,state,not_before,jitter_seconds,reshare_after_delete)\r\nVALUES($id,$plan,$kind,$group,$post,'Running',$now,0,$renew)",
            ("$id", task.ToString()), ("$plan", plan.Id.ToString()), ("$kind", kind.ToString()),
            ("$group", original.GroupId), ("$post", kind == ActionKind.DeleteGroupPost ? original.Id.ToString() : null),
            ("$now", LocalStore.Ms(now)), ("$renew", kind == ActionKind.DeleteGroupPost ? 1 : 0));
        // The selected task remains running only for this exact action.
        var intent = Begin(db, tx, plan, snapshot, kind, original.GroupId, now, 0, task, selectedRenewal: true);
        tx.Commit();
        return intent;
    }

    /// <summary>
    /// Throws unless the plan is bound to this snapshot and confirmed. Both the stored property and
    /// the snapshot's version must pass RequireSupportedProperty. An archived property may not
    /// publish or share except in a selected renewal.
    /// </summary>
    private void ValidateSource(PublicationPlan plan, PublicationSnapshot snapshot, ActionKind kind,
        bool selectedRenewal = false)
    {
        if (plan.SnapshotId != snapshot.Id || plan.ConfirmedAt is null)
            throw new InvalidOperationException("這份貼文尚未確認，或內容已改變。請重新預覽後確認刊登。");
        var property = store.GetProperty(snapshot.PropertyId);
        property.Facts.RequireSupportedProperty();
        new PublicationService(store).GetVersion(snapshot.VersionId).Facts.RequireSupportedProperty();
        if (property.Archived && !selectedRenewal && kind is ActionKind.Publish or ActionKind.Share)
            throw new InvalidOperationException("物件已封存。");
    }

    /// <summary>
    /// Every action start runs through here, inside the caller's transaction, so a throw leaves
    /// nothing written. It re-reads stored state instead of trusting the passed objects, then
    /// checks quota, inserts the InFlight intent and claims the task.
    /// </summary>
    private static ActionIntent Begin(SqliteConnection db, SqliteTransaction tx, PublicationPlan plan,
        PublicationSnapshot snapshot, ActionKind kind, string? groupId, DateTimeOffset now,
        int jitterSeconds, Guid? taskId, bool insideBatch = false, bool selectedRenewal = false)
    {
        // VerifyImportedListing never receives an intent.
        if (kind == ActionKind.VerifyImportedListing)
            throw new InvalidOperationException("核對原刊登是唯讀操作。");
        // Publish and Share throw PropertyDisabledException when automation is disabled for the
        // property, unless this is a selected renewal.
        if (!selectedRenewal && kind is ActionKind.Publish or ActionKind.Share
            && PropertyAutomation.Disabled(db, tx, snapshot.PropertyId))
            throw new PropertyDisabledException();

        // The passed plan and snapshot must hash the same as the stored rows. Any edit after
        // confirmation, or a missing row, stops the action.
        var currentPlan = LocalStore.ReadJson<PublicationPlan>(db, tx,
            "SELECT data_json FROM PublicationPlans WHERE id=$id", ("$id", plan.Id.ToString()));
        var currentSnapshot = LocalStore.ReadJson<PublicationSnapshot>(db, tx,
            "SELECT data_json FROM PublicationSnapshots WHERE id=$id", ("$id", snapshot.Id.ToString()));
        if (currentPlan is null || currentSnapshot is null ||
            DataJson.Hash(currentPlan) != DataJson.Hash(plan) ||
            DataJson.Hash(currentSnapshot) != DataJson.Hash(snapshot))
            throw new InvalidOperationException("目前內容與上次確認的資料不一致，沒有發文。請重新預覽後再確認。");
        // The plan must be started and confirmed. It must also be either not cancelled or served
        // by a matching Running cleanup deletion task: same id, plan and kind, with cleanup
        // targets, no reshare, and the account not removed. With a null taskId that clause never
        // matches, so a cancelled plan is refused.
        using (var confirmed = LocalStore.Command(db, tx,
            "SELECT COUNT(*) FROM PublicationPlans WHERE id=$id AND started_at IS NOT NULL AND confirmed_at IS NOT NULL AND\r\n  (cancelled=0 OR EXISTS(SELECT 1 FROM CleanupTargets c JOIN TaskQueue t ON t.id=c.task_id\r\n     WHERE t.id=$task AND t.plan_id=$id AND t.kind=$kind AND t.state='Running'\r\n       AND t.kind IN ('DeleteListing','DeleteGroupPost') AND t.reshare_after_delete=0\r\n       AND NOT EXISTS(SELECT 1 FROM RemovedAccounts WHERE account_id=$account)))",
            ("$id", plan.Id.ToString()), ("$task", taskId?.ToString()), ("$kind", kind.ToString()),
            ("$account", plan.AccountId)))
            if (Convert.ToInt32(confirmed.ExecuteScalar()) != 1)
                throw new InvalidOperationException("計畫尚未開始或已取消。");
        // A priority listing deletion bypasses the worker pause and the account hold, and is
        // quota-checked as a whole withdrawal.
        var priorityListing = kind == ActionKind.DeleteListing && taskId is { } taskForPriority &&
            PropertyCleanup.IsPriorityListing(db, tx, taskForPriority, plan.Id, running: true);
        bool marketplaceRenewal = false;
        // For a DeleteListing whose task is Running with reshare_after_delete=1, the query returns
        // 1 when the listing still qualifies for republishing and 0 otherwise. It qualifies if
        // Verified, the plan is live, automation is on with a matching or approved snapshot, the
        // property is not archived, there are no cleanup targets, and the account is not removed.
        // No task row gives null.
        if (kind == ActionKind.DeleteListing && taskId is { } sourceTask)
        {
            using var disabled = LocalStore.Command(db, tx,
                "SELECT CASE WHEN (SELECT a.snapshot_id FROM DeletionTaskSources source JOIN MarketplaceListings l ON l.id=source.listing_id\n JOIN PublicationPlans p ON p.id=TaskQueue.plan_id AND p.account_id=l.account_id AND p.snapshot_id=l.snapshot_id\n JOIN PropertyAutomation a ON a.property_id=l.property_id AND a.enabled=1\n JOIN Properties property ON property.id=l.property_id AND property.archived=0\n WHERE source.task_id=TaskQueue.id AND l.state='Verified' AND p.cancelled=0\n   AND (a.snapshot_id=l.snapshot_id OR EXISTS(SELECT 1 FROM RetainedListingVersions v\n       WHERE v.listing_id=l.id AND v.original_snapshot=l.snapshot_id AND v.approved_snapshot=a.snapshot_id))\n   AND NOT EXISTS(SELECT 1 FROM CleanupTargets c WHERE c.task_id=TaskQueue.id)\n   AND NOT EXISTS(SELECT 1 FROM RemovedAccounts r WHERE r.account_id=l.account_id)) IS NULL THEN 0 ELSE 1 END\r\nFROM TaskQueue WHERE id=$task AND plan_id=$plan AND state='Running' AND reshare_after_delete=1",
                ("$task", sourceTask.ToString()), ("$plan", plan.Id.ToString()));
            if (disabled.ExecuteScalar() is long status)
            {
                // A renewal whose listing no longer qualifies is treated as disabled automation.
                if (status != 1) throw new PropertyDisabledException();
                marketplaceRenewal = true;
            }
        }
        // A paused worker stops every action except selected renewals and priority listing
        // deletions.
        using (var pause = LocalStore.Command(db, tx, "SELECT paused FROM WorkerState WHERE id=1"))
            if (Convert.ToInt32(pause.ExecuteScalar()) == 1 && !selectedRenewal && !priorityListing)
                throw new InvalidOperationException("排程已暫停。");
        // An account hold stops every action except priority listing deletions.
        if (!priorityListing && LocalStore.IsFacebookAccountHeld(db, tx, plan.AccountId))
            throw new InvalidOperationException("此 Facebook 帳號的工作已暫停。");
        bool delete = selectedRenewal && kind == ActionKind.DeleteGroupPost;
        // delete starts true only for a selected renewal's group-post deletion. When a task is
        // given it is replaced by that task's reshare_after_delete flag, and a missing task row
        // makes it false.
        if (kind == ActionKind.DeleteGroupPost && taskId is { } taskGuid)
        {
            using var renew = LocalStore.Command(db, tx, "SELECT reshare_after_delete FROM TaskQueue WHERE id=$id AND plan_id=$plan",
                ("$id", taskGuid.ToString()), ("$plan", plan.Id.ToString()));
            delete = renew.ExecuteScalar() is long relationship && relationship == 1;
        }
        // A share must target a group in the confirmed plan. The property must have no undeleted
        // post in that group, whichever account made it.
        if (kind == ActionKind.Share)
        {
            if (!plan.GroupIds.Contains(groupId!)) throw new InvalidOperationException("社團未包含在已確認計畫。");
            using var occupied = LocalStore.Command(db, tx,
                "SELECT COUNT(*) FROM GroupPosts WHERE property_id=$p AND group_id=$g AND state!='Deleted'",
                ("$p", snapshot.PropertyId.ToString()), ("$g", groupId!));
            if (Convert.ToInt32(occupied.ExecuteScalar()) != 0)
                throw new InvalidOperationException("此物件在該社團已有貼文，必須先確認舊文已刪除。");
        }
        // A delete-before-reshare is checked as a Share with needsRenewalDelete. A Marketplace
        // renewal asks for room for two account actions.
        var quota = CheckQuota(db, tx, snapshot.PropertyId, plan.AccountId, groupId,
            delete ? ActionKind.Share : kind, now, jitterSeconds, marketplaceRenewal ? 2 : 1, delete, insideBatch, selectedRenewal,
            wholeWithdrawal: priorityListing, marketplaceRenewal: marketplaceRenewal);
        if (!quota.Allowed) throw new QuotaException(quota);
        // Publish is refused when this account already has an imported listing, or an active (not
        // Deleted or SellerAbsent) listing of the property.
        if (kind == ActionKind.Publish)
        {
            if (LocalStore.ImportedListingId(db, tx, snapshot.PropertyId, plan.AccountId) is not null)
                throw new InvalidOperationException("此帳號已有這筆物件的原刊登。");
            using var active = LocalStore.Command(db, tx,
                "SELECT COUNT(*) FROM MarketplaceListings WHERE property_id=$p AND account_id=$a AND state NOT IN ('Deleted','SellerAbsent')",
                ("$p", snapshot.PropertyId.ToString()), ("$a", plan.AccountId));
            if (Convert.ToInt32(active.ExecuteScalar()) != 0)
                throw new InvalidOperationException("已有 Marketplace 刊登，請先查證既有刊登，禁止重送。");
        }
        // The intent starts InFlight with no submission time; WriteSubmitted moves it on later.
        var intent = new ActionIntent(Guid.NewGuid(), snapshot.PropertyId, plan.AccountId, kind, groupId,
            snapshot.Id, plan.Id, IntentState.InFlight, now);
        LocalStore.Execute(db, tx,
            "INSERT INTO ActionIntents(id,property_id,account_id,kind,group_id,snapshot_id,plan_id,state,created_at)\r\nVALUES($id,$p,$a,$kind,$g,$s,$plan,'InFlight',$at)",
            ("$id", intent.Id.ToString()), ("$p", intent.PropertyId.ToString()), ("$a", intent.AccountId),
            ("$kind", kind.ToString()), ("$g", groupId), ("$s", snapshot.Id.ToString()), ("$plan", plan.Id.ToString()),
            ("$at", LocalStore.Ms(now)));
        // IS lets a null group match a task without a group. The task must be Running and
        // unclaimed, and exactly one row must change or the whole start rolls back.
        if (taskId is not null && LocalStore.Execute(db, tx,
            "UPDATE TaskQueue SET intent_id=$intent WHERE id=$task AND plan_id=$plan AND kind=$kind\r\n  AND group_id IS $group AND state='Running' AND intent_id IS NULL",
            ("$intent", intent.Id.ToString()), ("$task", taskId.ToString()), ("$plan", plan.Id.ToString()),
            ("$kind", kind.ToString()), ("$group", groupId)) != 1)
            throw new InvalidOperationException("排程工作與動作不符。");
        return intent;
    }

    /// <summary>
    /// Submits up to 20 groups for one listing as a single native batch in one transaction, so any
    /// failing task throws and nothing of the batch is kept. Each intent leaves the call Unknown,
    /// with a submission time and a receipt source, and its task Unconfirmed, waiting for
    /// RecordSendClicks.
    /// </summary>
    public Guid[] SubmitShareBatch(PublicationPlan plan, PublicationSnapshot snapshot, string listingId,
        IReadOnlyList<ScheduledTask> tasks, DateTimeOffset now, string[]? priorPostIds = null,
        bool selectedCheck = false, bool linkShare = false, string? shortReason = null)
    {
        // Tasks must be shares with distinct, non-null groups. For example, 21 tasks, or two tasks
        // for the same group, are rejected before any query.
        if (tasks.Count is < 1 or > ShareBatchSize
            || tasks.Any(t => t.Kind != ActionKind.Share || t.GroupId is null) || tasks.Select(t => t.GroupId).Distinct().Count() != tasks.Count)
            throw new ArgumentException("分享批次必須是同一刊登的 1 至 20 個不同社團。");
        if (linkShare)
            throw new InvalidOperationException(SingleShareDisabled);
        ValidateSource(plan, snapshot, ActionKind.Share);
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        // The cooldown is checked once for the whole batch; the per-task Begin calls skip it
        // through insideBatch.
        if (ShareCooldownUntil(db, tx, now) is { } cooldown)
            throw new QuotaException(new(false, "社團批次間隔中。", cooldown));
        // The round budget uses today's send clicks for the property. If RemainingInRound returns
        // 12, a 13-task batch is refused and must be reallocated.
        var sent = GroupShareSendsByProperty(db, tx, now, snapshot.PropertyId).GetValueOrDefault(snapshot.PropertyId);
        if (tasks.Count > MarketplaceShareBudget.RemainingInRound(sent))
            throw new QuotaException(new(false, "此物件本輪的剩餘分享次數已變更，請重新分配本批。", now));
        // A selected check needs exactly one task, in a group this account has Joined with no
        // pending reconciliation.
        if (selectedCheck)
        {
            using var membership = LocalStore.Command(db, tx,
                "SELECT state FROM GroupMemberships WHERE account_id=$a AND group_id=$g AND needs_reconciliation=0",
                ("$a", plan.AccountId), ("$g", tasks[0].GroupId!));
            if (tasks.Count != 1 || membership.ExecuteScalar() as string != MembershipState.Joined.ToString())
                throw new InvalidOperationException("單筆實測需要一個此帳號已加入的社團。");
        }
        var ids = new List<Guid>(tasks.Count);
        foreach (var task in tasks)
        {
            // Tasks may come from other plans, but each must share the passed plan's account and
            // snapshot.
            var taskPlan = task.PlanId == plan.Id ? plan : LocalStore.ReadJson<PublicationPlan>(db, tx,
                "SELECT data_json FROM PublicationPlans WHERE id=$id", ("$id", task.PlanId.ToString()));
            if (taskPlan is null || taskPlan.AccountId != plan.AccountId || taskPlan.SnapshotId != snapshot.Id)
                throw new InvalidOperationException("這批分享包含不同帳號或不同物件內容，未送出。");
            // Claims the task from Queued to Running only if it is due and unclaimed, its group is
            // enabled for the account, and no queue cancel window is open.
            if (LocalStore.Execute(db, tx,
                "UPDATE TaskQueue SET state='Running',error=NULL WHERE id=$task AND plan_id=$plan AND kind='Share'\r\n  AND group_id=$group AND state='Queued' AND intent_id IS NULL AND not_before<=$now\r\n  AND EXISTS(SELECT 1 FROM EnabledAccountGroups WHERE account_id=$account AND group_id=$group)\r\n  AND NOT EXISTS(SELECT 1 FROM QueueControl WHERE cancel_until>$now)",
                ("$task", task.Id.ToString()), ("$plan", taskPlan.Id.ToString()),
                ("$group", task.GroupId!), ("$now", LocalStore.Ms(now)), ("$account", plan.AccountId)) != 1)
                throw new InvalidOperationException("批次中的社團或排程已變更，這一批尚未送出。");
            // The quota checks see intents inserted earlier in this loop, so the daily counts grow
            // across the batch.
            var intent = Begin(db, tx, taskPlan, snapshot, ActionKind.Share, task.GroupId, now, task.JitterSeconds, task.Id, insideBatch: true);
            ids.Add(intent.Id);
            // WriteSubmitted first ties the intent to the listing, which needs it still InFlight,
            // then marks it Submitted with the batch time.
            WriteSubmitted(db, tx, intent.Id, now, listingId);
            LocalStore.Execute(db, tx,
                "INSERT INTO FacebookShareKinds VALUES($id,'Native')",
                ("$id", intent.Id.ToString()));
            // Every intent in the batch shares one submitted_at. NativeShareBaselines and receipt
            // matching later use that time to recognise the batch.
            LocalStore.Execute(db, tx, "UPDATE ActionIntents SET state='Unknown' WHERE id=$id", ("$id", intent.Id.ToString()));
            LocalStore.Execute(db, tx, "UPDATE TaskQueue SET state='Unconfirmed',error=NULL WHERE id=$id", ("$id", task.Id.ToString()));
        }
        // Links the single free, not-waiting selected check for this listing to the new intent,
        // provided the worker is not paused.
        if (selectedCheck && LocalStore.Execute(db, tx,
            "UPDATE SelectedShareChecks SET intent_id=$i WHERE listing_id=$listing AND intent_id IS NULL AND wait_reason IS NULL\r\n  AND NOT EXISTS(SELECT 1 FROM WorkerState WHERE paused=1)",
            ("$i", ids[0].ToString()), ("$listing", listingId)) != 1)
            throw new InvalidOperationException("單筆實測的狀態已變更。");
        // Restarts the batch clock with a random gap of 90 to 120 seconds inclusive, stored in
        // milliseconds. Next excludes its upper bound, hence the +1.
        LocalStore.Execute(db, tx,
            "INSERT INTO GroupShareBatchClock(id,submitted_at,interval_ms) VALUES(1,$now,$interval)\r\nON CONFLICT(id) DO UPDATE SET submitted_at=excluded.submitted_at,interval_ms=excluded.interval_ms",
            ("$now", LocalStore.Ms(now)),
            ("$interval", Random.Shared.Next(MinimumNewShareBatchSeconds, MaximumNewShareBatchSeconds + 1) * 1000));
        // Keys the baseline by account, listing and submission time and stores the prior post ids
        // as JSON, or null. Later receipts use it to reject posts that already existed.
        LocalStore.Execute(db,tx,"INSERT INTO NativeShareBaselines VALUES($account,$listing,$now,$prior)",
            ("$account",plan.AccountId),("$listing",listingId),("$now",LocalStore.Ms(now)),("$prior",priorPostIds is null?null:DataJson.Serialize(priorPostIds)));
        // A short-batch reason is stored only when the batch has fewer than 20 tasks and a reason
        // was given.
        if (tasks.Count < ShareBatchSize && !string.IsNullOrWhiteSpace(shortReason))
            LocalStore.Execute(db,tx,"INSERT INTO ShortShareBatches VALUES($account,$listing,$now,$reason)",
                ("$account",plan.AccountId),("$listing",listingId),("$now",LocalStore.Ms(now)),("$reason",shortReason));
        tx.Commit();
        return ids.ToArray();
    }

    /// <summary>
    /// Records a send click for each submitted Publish or Share intent and skips ids not yet
    /// submitted. A repeat click keeps its first time and can only raise accepted from 0 to 1.
    /// Share intents with a click move from Unknown or Submitted to Sent, and their tasks become
    /// Done.
    /// </summary>
    public void RecordSendClicks(IReadOnlyList<Guid> ids, DateTimeOffset now, bool accepted = false)
    {
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        foreach (var id in ids)
        {
            LocalStore.Execute(db, tx, "INSERT INTO FacebookSendClicks(intent_id,clicked_at,accepted)\r\nSELECT id,$at,$ok FROM ActionIntents WHERE id=$id AND submitted_at IS NOT NULL AND kind IN ('Publish','Share')\r\nON CONFLICT(intent_id) DO UPDATE SET accepted=MAX(accepted,excluded.accepted)", ("$id",id.ToString()),("$at",LocalStore.Ms(now)),("$ok",accepted?1:0));
            LocalStore.Execute(db, tx, "UPDATE ActionIntents SET state='Sent',error=NULL WHERE id=$id AND kind='Share' AND state IN ('Unknown','Submitted')\r\nAND EXISTS(SELECT 1 FROM FacebookSendClicks WHERE intent_id=$id)", ("$id",id.ToString()));
            LocalStore.Execute(db, tx, "UPDATE TaskQueue SET state='Done',error=NULL WHERE intent_id=$id AND kind='Share'\r\nAND state IN ('Unconfirmed','Running','AwaitingReview','NeedsUser')\r\nAND EXISTS(SELECT 1 FROM FacebookSendClicks WHERE intent_id=$id)", ("$id",id.ToString()));
        }
        // The batch clock restarts from the first id's click time if that intent is a native or
        // link share, and never moves back. For example, a submit at 10:00:00 with a 100 s gap
        // cools until 10:01:40; a click at 10:00:50 moves that to 10:02:30.
        if (ids.Count > 0) LocalStore.Execute(db, tx, "UPDATE GroupShareBatchClock SET submitted_at=MAX(submitted_at,(\r\n    SELECT c.clicked_at FROM FacebookSendClicks c WHERE c.intent_id=$id))\r\nWHERE id=1 AND EXISTS(SELECT 1 FROM FacebookShareKinds k JOIN FacebookSendClicks c ON c.intent_id=k.intent_id\r\n    WHERE k.intent_id=$id AND k.kind IN ('Native','Link'))", ("$id",ids[0].ToString()));
        tx.Commit();
    }

    /// <summary>
    /// Total groups across all batches clicked in the window.
    /// </summary>
    public int CountGroupShareSends(DateTimeOffset start, DateTimeOffset end)
        => GroupShareSendBatches(start, end).Sum(batch => batch.GroupCount);

    /// <summary>
    /// Today's clicked shares, counted per property.
    /// </summary>
    public Dictionary<Guid, int> GroupShareSendsByProperty(DateTimeOffset now)
    {
        using var db = store.Open();
        return GroupShareSendsByProperty(db, null, now);
    }

    /// <summary>
    /// Counts click rows, and intent_id is their conflict key, so each clicked share counts once.
    /// property narrows the result to one key, and properties without clicks are absent.
    /// </summary>
    private static Dictionary<Guid, int> GroupShareSendsByProperty(SqliteConnection db,
        SqliteTransaction? tx, DateTimeOffset now, Guid? property = null)
    {
        var (start, end) = TaiwanClock.DayRange(now);
        using var cmd = LocalStore.Command(db, tx,
            "SELECT i.property_id, COUNT(*)\r\n" +
            "FROM FacebookSendClicks c JOIN ActionIntents i ON i.id=c.intent_id\r\n" +
            "WHERE c.clicked_at >= $start AND c.clicked_at < $end AND i.kind='Share'\r\n" +
            "  AND ($property IS NULL OR i.property_id=$property)\r\n" +
            "GROUP BY i.property_id",
            ("$start", LocalStore.Ms(start)), ("$end", LocalStore.Ms(end)),
            ("$property", property?.ToString()));
        using var reader = cmd.ExecuteReader();
        var result = new Dictionary<Guid, int>();
        while (reader.Read()) result.Add(Guid.Parse(reader.GetString(0)), reader.GetInt32(1));
        return result;
    }

    /// <summary>
    /// Groups clicked shares into batches by click time, account, snapshot, submission time and
    /// short-batch reason, newest first. Uses the snapshot's title, or a fallback label when none
    /// is stored.
    /// </summary>
    public GroupShareSendBatch[] GroupShareSendBatches(DateTimeOffset start, DateTimeOffset end)
    {
        using var db = store.Open();
        using var cmd = LocalStore.Command(db, null,
            "SELECT c.clicked_at,i.account_id,json_extract(s.data_json,'$.title'),COUNT(*),n.reason\r\n" +
            "FROM FacebookSendClicks c JOIN ActionIntents i ON i.id=c.intent_id\r\n" +
            "JOIN PublicationSnapshots s ON s.id=i.snapshot_id\r\n" +
            "LEFT JOIN ShareReceiptSources r ON r.intent_id=i.id\r\n" +
            "LEFT JOIN ShortShareBatches n ON n.account_id=i.account_id AND n.listing_id=r.listing_id AND n.submitted_at=i.submitted_at\r\n" +
            "WHERE c.clicked_at >= $start AND c.clicked_at < $end AND i.kind='Share'\r\n" +
            "GROUP BY c.clicked_at,i.account_id,i.snapshot_id,i.submitted_at,n.reason\r\n" +
            "ORDER BY c.clicked_at DESC,i.account_id,i.snapshot_id",
            ("$start",LocalStore.Ms(start)),("$end",LocalStore.Ms(end)));
        using var reader=cmd.ExecuteReader();var result=new List<GroupShareSendBatch>();
        while(reader.Read())result.Add(new(LocalStore.At(reader.GetInt64(0)),reader.GetString(1),
            reader.IsDBNull(2)?"舊物件名稱未記錄":reader.GetString(2),reader.GetInt32(3),
            reader.IsDBNull(4)?null:reader.GetString(4)));
        return result.ToArray();
    }

    /// <summary>
    /// Maps each intent clicked in the window to whether its click was accepted. intent_id is
    /// unique through RecordSendClicks' conflict key, so Add does not meet a repeated key.
    /// </summary>
    public Dictionary<Guid, bool> SendClicks(DateTimeOffset start, DateTimeOffset end)
    {
        using var db = store.Open();
        using var cmd = LocalStore.Command(db, null,
            "SELECT intent_id,accepted FROM FacebookSendClicks WHERE clicked_at>=$s AND clicked_at<$e",
            ("$s",LocalStore.Ms(start)),("$e",LocalStore.Ms(end)));
        using var reader=cmd.ExecuteReader();var result=new Dictionary<Guid,bool>();
        while(reader.Read())result.Add(Guid.Parse(reader.GetString(0)),reader.GetInt32(1)==1);
        return result;
    }

    /// <summary>
    /// Returns the unresolved share intents of one account and listing that belong to a native
    /// batch. Each maps to its batch baseline's prior post ids, or null when there is no baseline
    /// or it stored none.
    /// </summary>
    public Dictionary<Guid, string[]?> NativeShareReceipts(string account, string listing)
    {
        using var db = store.Open();
        // A match needs either a baseline at the same submission time, or another share of the
        // same listing and account submitted at the same time to a different group.
        using var cmd = LocalStore.Command(db, null,
            "SELECT i.id,b.prior_post_ids FROM ActionIntents i JOIN ShareReceiptSources s ON s.intent_id=i.id\r\n" +
            // A recovered clicked batch has one timestamp and different group ids. Match the
            // complete native batch, not a second attempt against the same group.
            "LEFT JOIN NativeShareBaselines b ON b.account_id=i.account_id AND b.listing_id=s.listing_id AND b.submitted_at=i.submitted_at\r\n" +
            "WHERE i.account_id=$a AND s.listing_id=$l AND i.kind='Share' AND i.state IN ('Unknown','Pending','Submitted','Sent')\r\n" +
            "AND (b.submitted_at IS NOT NULL OR EXISTS (\r\n    SELECT 1 FROM ActionIntents other JOIN ShareReceiptSources os ON os.intent_id=other.id\r\n    WHERE other.submitted_at=i.submitted_at AND other.kind='Share' AND other.account_id=i.account_id\r\n    AND os.listing_id=s.listing_id AND other.group_id<>i.group_id))",
            ("$a", account), ("$l", listing));
        using var reader = cmd.ExecuteReader();
        var result = new Dictionary<Guid, string[]?>();
        while (reader.Read()) result.Add(Guid.Parse(reader.GetString(0)),
            reader.IsDBNull(1) ? null : DataJson.Deserialize<string[]>(reader.GetString(1)));
        return result;
    }

    /// A visible group-seller review is not a failed or successful share. Keep the exact submitted
    /// intent pending.
    public void RecordSellerReview(ActionIntent intent, string listingId, string postId)
    {
        using var db = store.Open();
        // Changes only the exact submitted share that has a receipt source for this listing, and
        // only if its stored post id is empty or the same and no GroupPosts row has that URL.
        // Otherwise nothing changes and no error is raised.
        LocalStore.Execute(db, null,
            "UPDATE ActionIntents SET state='Pending',external_id=$post,error=NULL\r\n" +
            "WHERE id=$id AND account_id=$account AND group_id=$group AND kind='Share' AND state IN ('Submitted','Unknown','Pending','Sent')\r\n" +
            "  AND (external_id IS NULL OR external_id=$post) AND submitted_at IS NOT NULL\r\n" +
            "  AND EXISTS(SELECT 1 FROM ShareReceiptSources WHERE intent_id=$id AND listing_id=$listing)\r\n" +
            "  AND NOT EXISTS(SELECT 1 FROM GroupPosts WHERE group_id=$group AND post_url=$url)",
            ("$post", postId), ("$id", intent.Id.ToString()), ("$group", intent.GroupId),
            ("$account", intent.AccountId), ("$listing", listingId),
            ("$url", $"https://www.facebook.com/groups/{intent.GroupId}/posts/{postId}/"));
    }

    /// <summary>
    /// Marks one intent submitted. With a listing id it is handled as a link share: checked against
    /// the batch cooldown, tied to that listing and tagged Link.
    /// </summary>
    public void MarkSubmitted(Guid id, DateTimeOffset now, string? shareListingId = null)
    {
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        if (shareListingId != null && ShareCooldownUntil(db, tx, now) is { } cooldown)
            throw new QuotaException(new(false, "社團批次間隔中。", cooldown));
        WriteSubmitted(db, tx, id, now, shareListingId);
        if (shareListingId != null)
            LocalStore.Execute(db,tx,"INSERT INTO FacebookShareKinds VALUES($id,'Link')",("$id",id.ToString()));
        tx.Commit();
    }

    /// <summary>
    /// The receipt insert must run before the state update, because it only accepts an InFlight
    /// share against a Verified listing of the same account and property, and exactly one row must
    /// be added.
    /// </summary>
    private static void WriteSubmitted(SqliteConnection db, SqliteTransaction tx, Guid id,
        DateTimeOffset now, string? shareListingId)
    {
        if (shareListingId != null && LocalStore.Execute(db, tx,
            "INSERT INTO ShareReceiptSources(intent_id,listing_id)\r\nSELECT i.id,l.id FROM ActionIntents i JOIN MarketplaceListings l\r\n  ON l.account_id=i.account_id AND l.property_id=i.property_id\r\nWHERE i.id=$id AND i.kind='Share' AND i.state='InFlight' AND l.id=$listing AND l.state='Verified'",
            ("$id", id.ToString()), ("$listing", shareListingId)) != 1)
            throw new InvalidOperationException("原 Marketplace 刊登已改變，未送出分享。");
        // InFlight becomes Submitted only if:<br>- the account is not held, or this is a
        // whole-scope DeleteListing whose Submitted run still has its Running cleanup task
        // targeting a live listing whose property has automation off and a cleanup request;<br>- a
        // Publish or Share is not for a property with automation off and a cleanup request;<br>- a
        // Publish finds no active listing or import for the account.<br>Otherwise it throws.
        if (LocalStore.Execute(db, tx,
            "UPDATE ActionIntents AS i SET state='Submitted',submitted_at=$at WHERE id=$id AND state='InFlight'\r\n  AND (NOT EXISTS(SELECT 1 FROM HeldFacebookAccounts h WHERE h.id=i.account_id)\r\n    OR i.kind='DeleteListing' AND EXISTS(\r\n        SELECT 1 FROM FacebookDeletionRuns r JOIN TaskQueue ON TaskQueue.intent_id=r.intent_id\r\n        WHERE r.intent_id=i.id AND r.account_id=i.account_id AND r.scope='Whole' AND r.outcome='Submitted'\r\n        AND TaskQueue.state='Running' AND (TaskQueue.kind='DeleteListing' AND TaskQueue.reshare_after_delete=0 AND EXISTS(\n    SELECT 1 FROM CleanupTargets c JOIN DeletionTaskSources d ON d.task_id=c.task_id\n    JOIN PublicationPlans p ON p.id=TaskQueue.plan_id\n    JOIN PublicationSnapshots s ON s.id=p.snapshot_id\n    JOIN MarketplaceListings l ON l.id=d.listing_id AND l.url=c.url\n        AND l.account_id=p.account_id AND l.property_id=s.property_id\n    JOIN PropertyAutomation a ON a.property_id=l.property_id AND a.enabled=0\n    WHERE c.task_id=TaskQueue.id AND l.state NOT IN ('Deleted','SellerAbsent')\n    AND EXISTS(SELECT 1 FROM PropertyCleanupRequests r WHERE r.property_id=l.property_id)\n    AND NOT EXISTS(SELECT 1 FROM RemovedAccounts r WHERE r.account_id=p.account_id)\n))))\r\n  AND (i.kind NOT IN ('Publish','Share') OR NOT EXISTS(\r\n    SELECT 1 FROM PropertyCleanupRequests c JOIN PropertyAutomation f ON f.property_id=c.property_id\r\n    WHERE c.property_id=i.property_id AND f.enabled=0))\r\n  AND (kind!='Publish' OR (\r\n    NOT EXISTS(SELECT 1 FROM MarketplaceListings l WHERE l.property_id=i.property_id AND l.account_id=i.account_id AND l.state NOT IN ('Deleted','SellerAbsent'))\r\n    AND NOT EXISTS(SELECT 1 FROM MarketplaceImports m LEFT JOIN MarketplaceListings l ON l.id=m.listing_id\r\n        WHERE m.property_id=i.property_id AND m.account_id=i.account_id AND (l.id IS NULL OR l.state NOT IN ('Deleted','SellerAbsent')))))",
            ("$at", LocalStore.Ms(now)), ("$id", id.ToString())) != 1)
            throw new InvalidOperationException("動作狀態已改變。");
    }

    /// <summary>
    /// Finds a share's source listing URL in three steps: its receipt source, else the listing URL
    /// on the GroupPosts row its evidence points to, else the account's only listing of the
    /// property. The last query yields null for zero or several listings, since HAVING COUNT(*)=1
    /// drops the single aggregate row.
    /// </summary>
    public string? GetShareSourceUrl(ActionIntent intent)
    {
        using var db = store.Open();
        using (var cmd = LocalStore.Command(db, null,
            "SELECT l.url FROM MarketplaceListings l JOIN ShareReceiptSources s ON s.listing_id=l.id\r\n  WHERE s.intent_id=$id AND l.property_id=$property AND l.account_id=$account",
            ("$id", intent.Id.ToString()), ("$property", intent.PropertyId.ToString()), ("$account", intent.AccountId)))
            if (cmd.ExecuteScalar() is string url) return url;
        if (intent.EvidenceUrl is { } evidence)
        {
            using var byEvidence=LocalStore.Command(db,null,
                "SELECT listing_url FROM GroupPosts WHERE post_url=$url AND group_id=$group\r\n  AND snapshot_id=$snapshot AND property_id=$property AND account_id=$account",
                ("$url",evidence),("$group",intent.GroupId),("$snapshot",intent.SnapshotId.ToString()),
                ("$property",intent.PropertyId.ToString()),("$account",intent.AccountId));
            if(byEvidence.ExecuteScalar() is string linked) return linked;
        }
        using var only = LocalStore.Command(db, null,
            "SELECT MIN(url) FROM MarketplaceListings WHERE property_id=$property AND account_id=$account\r\n  HAVING COUNT(*)=1",
            ("$property", intent.PropertyId.ToString()), ("$account", intent.AccountId));
        return only.ExecuteScalar() as string;
    }

    /// <summary>
    /// Deletion runs still Submitted for this intent take outcome Restricted or Unknown, with the
    /// error as detail. The intent becomes Failed if never submitted and Unknown otherwise, so a
    /// submitted action stays open for checking. Intents in other states are left alone.
    /// </summary>
    public void Fail(Guid id, string error, bool restricted = false)
    {
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        LocalStore.Execute(db, tx, "UPDATE FacebookDeletionRuns SET outcome=$outcome,detail=$error WHERE intent_id=$id AND outcome='Submitted';\r\nUPDATE ActionIntents SET state=CASE WHEN submitted_at IS NULL THEN 'Failed' ELSE 'Unknown' END,error=$error\r\nWHERE id=$id AND state IN ('InFlight','Submitted','Unknown')",
            ("$error", error), ("$outcome", restricted ? "Restricted" : "Unknown"), ("$id", id.ToString()));
        tx.Commit();
    }

    /// <summary>
    /// Deletion runs still Submitted for Submitted or Unknown intents become Unknown. Then InFlight
    /// or Submitted intents become Failed if never submitted and Unknown otherwise. Returns the
    /// number of intents changed.
    /// </summary>
    public int RecoverInterrupted()
    {
        using var db = store.Open();
        LocalStore.Execute(db,null,"UPDATE FacebookDeletionRuns SET outcome='Unknown',detail='上次操作中斷，已保留所選位置，結果待確認。' WHERE outcome='Submitted' AND intent_id IN(SELECT id FROM ActionIntents WHERE state IN ('Submitted','Unknown'))");
        return LocalStore.Execute(db, null,
            "UPDATE ActionIntents SET state=CASE WHEN submitted_at IS NULL THEN 'Failed' ELSE 'Unknown' END,error=CASE WHEN submitted_at IS NULL THEN '送出前中斷，可重新安排。' ELSE '上次送出後中斷，等待核對結果。' END WHERE state IN ('InFlight','Submitted')");
    }

    /// <summary>
    /// Records a Publish result. Verified, Pending and Rejected map to intent states Verified,
    /// Pending and Failed, with the canonical item URL as evidence and the listing id as external
    /// id.
    /// </summary>
    public void RecordListing(ActionIntent intent, string listingUrl, PostState state, DateTimeOffset now)
    {
        if (intent.Kind != ActionKind.Publish || state is not (PostState.Verified or PostState.Pending or PostState.Rejected))
            throw new ArgumentException("刊登結果無效。");
        // Rebuilds the URL from the parsed listing id, so any form of the same listing's URL is
        // stored the same way.
        var listingId = FacebookUrls.ListingId(listingUrl) ?? throw new ArgumentException("缺少穩定的 Marketplace Listing ID。");
        var canonical = "https://www.facebook.com/marketplace/item/" + listingId + "/";
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        Complete(db, tx, intent.Id, state == PostState.Verified ? IntentState.Verified : state == PostState.Rejected ? IntentState.Failed : IntentState.Pending, canonical, listingId);
        // A rejection also writes an error on the intent and cancels its task.
        if (state == PostState.Rejected)
        {
            LocalStore.Execute(db, tx, "UPDATE ActionIntents SET error=$e WHERE id=$id",
                ("$e", "Facebook 判定為重複項目，未發布。已停止這筆分享。"), ("$id", intent.Id.ToString()));
            LocalStore.Execute(db, tx, "UPDATE TaskQueue SET state='Cancelled',error=$e WHERE intent_id=$id",
                ("$e", "Facebook 判定為重複項目，未發布。已停止這筆分享。"), ("$id", intent.Id.ToString()));
        }
        // An import that ties this listing id to another account or property stops the record.
        using var owner = LocalStore.Command(db, tx, "SELECT 1 FROM MarketplaceImports WHERE listing_id=$id AND (account_id!=$a OR property_id!=$p)",
            ("$id", listingId), ("$a", intent.AccountId), ("$p", intent.PropertyId.ToString()));
        if (owner.ExecuteScalar() is not null) throw new InvalidOperationException("刊登網址已屬於另一個帳號或物件。");
        // Upsert: a new id is inserted even when rejected. An existing row is updated only if it
        // has the same property, account and snapshot and is not Deleted or SellerAbsent;
        // otherwise zero rows change and the call throws. verified_at is null unless Verified.
        if (LocalStore.Execute(db, tx, "INSERT INTO MarketplaceListings VALUES($id,$p,$s,$a,$url,$state,$at,$checked)\r\nON CONFLICT(id) DO UPDATE SET state=$state,verified_at=$at,last_checked_at=$checked\r\nWHERE property_id=excluded.property_id AND account_id=excluded.account_id AND snapshot_id=excluded.snapshot_id AND state NOT IN ('Deleted','SellerAbsent')",
            ("$id", listingId), ("$p", intent.PropertyId.ToString()), ("$s", intent.SnapshotId.ToString()),
            ("$a", intent.AccountId), ("$url", canonical), ("$state", state.ToString()),
            ("$at", state == PostState.Verified ? LocalStore.Ms(now) : null), ("$checked", LocalStore.Ms(now))) != 1)
            throw new InvalidOperationException("刊登網址與原本記錄的帳號、物件或版本不符。");
        PropertyCleanup.TrackLateReceipt(db, tx, intent, canonical, null, now);
        tx.Commit();
    }

    /// <summary>
    /// Validates post evidence against a share intent without recording anything; it throws on any
    /// mismatch.
    /// </summary>
    public void CheckShareTarget(ActionIntent intent, string listingUrl, string postUrl)
    {
        using var db = store.Open(); ReadShareTarget(db, null, intent, listingUrl, postUrl);
    }

    /// <summary>
    /// Returns the canonical post URL, the post and listing ids, and the id of a GroupPosts row
    /// already at that URL, if any.
    /// </summary>
    private static (string PostUrl, string PostId, string ListingId, Guid? ReceiptId) ReadShareTarget(
        SqliteConnection db, SqliteTransaction? tx, ActionIntent intent, string listingUrl, string postUrl)
    {
        // The post URL must parse and belong to the intent's group; the canonical form is rebuilt
        // from the parsed ids.
        var group = FacebookUrls.GroupPost(postUrl);
        if (group is null || intent.Kind != ActionKind.Share || group.Value.GroupId != intent.GroupId)
            throw new ArgumentException("社團貼文證據不符合目標社團。");
        var listingId = FacebookUrls.ListingId(listingUrl) ?? throw new ArgumentException("刊登網址無效。");
        var canonical = $"https://www.facebook.com/groups/{group.Value.GroupId}/posts/{group.Value.PostId}/";
        // Selects a live share (Submitted, Pending, Unknown or Sent) matching property, account,
        // group and snapshot, and excludes one whose receipt source names another listing. Its
        // columns are: evidence URL, GroupPosts row at the URL, whether that row is this intent's
        // Pending match, external id, and whether the post id was in the batch baseline.
        using var cmd = LocalStore.Command(db, tx,
            "SELECT i.evidence_url, g.id,\r\n       g.state='Pending' AND g.property_id=i.property_id AND g.account_id=i.account_id\r\n       AND g.group_id=i.group_id AND g.snapshot_id=i.snapshot_id AND g.listing_id=$listing,\r\n       i.external_id, EXISTS(\r\n           SELECT 1 FROM NativeShareBaselines b, json_each(b.prior_post_ids) old\r\n           WHERE b.account_id=i.account_id AND b.listing_id=$listing\r\n           AND b.submitted_at=i.submitted_at AND old.value=$post)\r\nFROM ActionIntents i LEFT JOIN GroupPosts g ON g.post_url=$url\r\nWHERE i.id=$id AND i.kind='Share' AND i.state IN ('Submitted','Pending','Unknown','Sent')\r\n      AND i.property_id=$property AND i.account_id=$account AND i.group_id=$group AND i.snapshot_id=$snapshot\r\n      AND NOT EXISTS(SELECT 1 FROM ShareReceiptSources s WHERE s.intent_id=i.id AND s.listing_id!=$listing)",
            ("$url", canonical), ("$post", group.Value.PostId), ("$listing", listingId),
            ("$id", intent.Id.ToString()), ("$property", intent.PropertyId.ToString()),
            ("$account", intent.AccountId), ("$group", intent.GroupId), ("$snapshot", intent.SnapshotId.ToString()));
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) throw new InvalidOperationException("找不到這次已送出且仍待查證的社團分享。");
        var evidence = reader.IsDBNull(0) ? null : reader.GetString(0);
        // A post listed in the baseline existed before this batch, so it cannot be this share's
        // result.
        if (reader.GetBoolean(4)) throw new InvalidOperationException(PreviousShareUrlMessage);
        // Once evidence or an external id is stored, only that same post may be reported again.
        if (evidence is not null && evidence != canonical ||
            !reader.IsDBNull(3) && reader.GetString(3) != group.Value.PostId)
            throw new InvalidOperationException("這次分享已有貼文網址，請核對原網址。");
        // An existing row at this URL is reused only if this intent already stored the URL and the
        // row is its Pending match. For example, a first RecordShare as Pending creates the row,
        // and a later Verified report updates that same row.
        var receipt = reader.IsDBNull(1) ? (Guid?)null : Guid.Parse(reader.GetString(1));
        // A receipt identifier alone is not proof. The row must still match the exact intent,
        // post URL, submitted attempt, and user-confirmed listing.
        if (receipt != null && (evidence != canonical || !reader.GetBoolean(2))) throw new InvalidOperationException(PreviousShareUrlMessage);
        return (canonical, group.Value.PostId, listingId, receipt);
    }

    /// <summary>
    /// Records a share result, which must be Verified or Pending, in one transaction.
    /// </summary>
    public GroupPost RecordShare(ActionIntent intent, string listingUrl, string postUrl, PostState state, DateTimeOffset now)
    {
        if (state is not (PostState.Verified or PostState.Pending))
            throw new ArgumentException("社團貼文狀態無效。");
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        var target = ReadShareTarget(db, tx, intent, listingUrl, postUrl);
        // Publication time is set only when verified, and the post expires 168 hours later. A
        // pending post has neither value.
        var published = state == PostState.Verified ? now : (DateTimeOffset?)null;
        // Reuses the existing receipt row's id when ReadShareTarget found one, so the upsert
        // updates it instead of adding a second row.
        var post = new GroupPost(target.ReceiptId ?? Guid.NewGuid(), intent.PropertyId, intent.SnapshotId,
            intent.AccountId, intent.GroupId, target.ListingId, listingUrl, target.PostUrl, state, published,
            published?.AddHours(168), now);
        // Complete runs before the upsert and throws if the intent is no longer live, for example
        // already Verified, so nothing is written.
        Complete(db, tx, intent.Id, state == PostState.Verified ? IntentState.Verified : IntentState.Pending, post.PostUrl, target.PostId);
        LocalStore.Execute(db, tx,
            "INSERT INTO GroupPosts VALUES($id,$p,$s,$a,$g,$listing,$listingUrl,$url,$state,$at,$expire,$checked)\r\nON CONFLICT(id) DO UPDATE SET state=$state,published_verified_at=$at,expire_at=$expire,last_checked_at=$checked",
            ("$id", post.Id.ToString()), ("$p", post.PropertyId.ToString()), ("$s", post.SnapshotId.ToString()),
            ("$a", post.AccountId), ("$g", post.GroupId), ("$listing", target.ListingId), ("$listingUrl", listingUrl), ("$url", post.PostUrl),
            ("$state", state.ToString()), ("$at", post.PublishedVerifiedAt is { } v ? LocalStore.Ms(v) : null),
            ("$expire", post.ExpireAt is { } x ? LocalStore.Ms(x) : null), ("$checked", LocalStore.Ms(now)));
        PropertyCleanup.TrackLateReceipt(db, tx, intent, post.PostUrl, post.Id, now);
        tx.Commit();
        return post;
    }

    /// <summary>
    /// Moves a live intent (Submitted, Unknown, Pending or Sent) to its result, stores evidence and
    /// external id, and clears the error. An InFlight or already resolved intent throws, which
    /// refuses premature and repeated reports.
    /// </summary>
    private static void Complete(SqliteConnection db, SqliteTransaction tx, Guid id, IntentState state, string? url, string? externalId)
    {
        if (LocalStore.Execute(db, tx, "UPDATE ActionIntents SET state=$state,evidence_url=$url,external_id=$external,error=NULL\r\nWHERE id=$id AND state IN ('Submitted','Unknown','Pending','Sent')",
            ("$state", state.ToString()), ("$url", url), ("$external", externalId), ("$id", id.ToString())) != 1)
            throw new InvalidOperationException("這筆工作尚未送出，或結果已經確認，現在不需要再查詢。");
    }

    /// <summary>
    /// Marks a group post deleted after verifying its DeleteGroupPost intent. Intent and post must
    /// agree on group, property and account, and the post URL must parse to the post's group.
    /// </summary>
    public void RecordGroupDeleted(ActionIntent intent, GroupPost post, DateTimeOffset now)
    {
        if (intent.Kind != ActionKind.DeleteGroupPost || intent.GroupId != post.GroupId ||
            intent.PropertyId != post.PropertyId || intent.AccountId != post.AccountId)
            throw new ArgumentException("刪除範圍不符。");
        if (FacebookUrls.GroupPost(post.PostUrl)?.GroupId != post.GroupId)
            throw new ArgumentException("只可刪除已追蹤的社團貼文。");
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        Complete(db, tx, intent.Id, IntentState.Verified, post.PostUrl, FacebookUrls.GroupPost(post.PostUrl)!.Value.PostId);
        // Exactly one tracked row with the same id, account, property, URL and group must change.
        if (LocalStore.Execute(db, tx, "UPDATE GroupPosts SET state='Deleted',last_checked_at=$at WHERE id=$id AND account_id=$a AND property_id=$p AND post_url=$url AND group_id=$g",
            ("$at", LocalStore.Ms(now)), ("$id", post.Id.ToString()), ("$a", intent.AccountId), ("$p", intent.PropertyId.ToString()), ("$url", post.PostUrl), ("$g", intent.GroupId)) != 1)
            throw new InvalidOperationException("社團貼文的原始紀錄與刪除範圍不同。");
        tx.Commit();
    }

    /// <summary>
    /// Verifies a listing deletion. With a cleanup target for this intent, the URL must equal it;
    /// without one, the account must have no undeleted group posts of the property.
    /// </summary>
    public void RecordListingDeleted(ActionIntent intent, string listingUrl, DateTimeOffset now)
    {
        var listingId = FacebookUrls.ListingId(listingUrl) ?? throw new ArgumentException("Marketplace ID 無效。");
        var cleanupTarget = new PropertyCleanup(store).Target(null, intent: intent.Id);
        // GetGroupPosts reads through its own connection before this method's transaction begins.
        if (intent.Kind != ActionKind.DeleteListing || (cleanupTarget is not null
            ? cleanupTarget != listingUrl
            : GetGroupPosts(intent.PropertyId).Any(p => p.AccountId == intent.AccountId && p.State != PostState.Deleted)))
            throw new InvalidOperationException("請先刪除這筆物件所有有記錄的社團貼文，再刪除 Marketplace 原刊登。");
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        Complete(db, tx, intent.Id, IntentState.Verified, listingUrl, listingId);
        // The listing row must match id, property and account, and exactly one row must change.
        if (LocalStore.Execute(db, tx, "UPDATE MarketplaceListings SET state='Deleted',last_checked_at=$at WHERE id=$id AND property_id=$p AND account_id=$a",
            ("$at", LocalStore.Ms(now)), ("$id", listingId), ("$p", intent.PropertyId.ToString()), ("$a", intent.AccountId)) != 1)
            throw new InvalidOperationException("刊登刪除範圍不符。");
        tx.Commit();
    }

    /// <summary>
    /// All group posts, or those of one property, with no ordering.
    /// </summary>
    public IReadOnlyList<GroupPost> GetGroupPosts(Guid? propertyId = null)
    {
        using var db = store.Open();
        using var cmd = LocalStore.Command(db, null,
            "SELECT id,property_id,snapshot_id,account_id,group_id,listing_id,listing_url,post_url,state,published_verified_at,expire_at,last_checked_at FROM GroupPosts WHERE $p IS NULL OR property_id=$p",
            ("$p", propertyId?.ToString()));
        using var reader = cmd.ExecuteReader();
        var result = new List<GroupPost>();
        while (reader.Read()) result.Add(new GroupPost(Guid.Parse(reader.GetString(0)), Guid.Parse(reader.GetString(1)),
            Guid.Parse(reader.GetString(2)), reader.GetString(3), reader.GetString(4), reader.GetString(5), reader.GetString(6), reader.GetString(7),
            Enum.Parse<PostState>(reader.GetString(8)), reader.IsDBNull(9) ? null : LocalStore.At(reader.GetInt64(9)),
            reader.IsDBNull(10) ? null : LocalStore.At(reader.GetInt64(10)), reader.IsDBNull(11) ? null : LocalStore.At(reader.GetInt64(11))));
        return result;
    }

    /// <summary>
    /// Returns an active (not Deleted or SellerAbsent) listing of the property for the account, or
    /// null. With several, the query does not fix which one comes back.
    /// </summary>
    public (string Id, string Url, string State)? GetListing(Guid propertyId, string accountId)
    {
        using var db = store.Open();
        using var cmd = LocalStore.Command(db, null,
            "SELECT id,url,state FROM MarketplaceListings WHERE property_id=$p AND account_id=$a AND state NOT IN ('Deleted','SellerAbsent')",
            ("$p", propertyId.ToString()), ("$a", accountId));
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? (reader.GetString(0), reader.GetString(1), reader.GetString(2)) : null;
    }

    /// <summary>
    /// Checks a deletion request against the selected places and stored state. It then records a
    /// Submitted FacebookDeletionRuns row and marks the intent Submitted in one transaction.
    /// </summary>
    public void SubmitDeletion(ActionIntent intent, string listingId, string target, bool whole,
        DeletionPlace[] selected, DateTimeOffset now)
    {
        // Places must be non-empty with distinct group ids, where a null id counts once. Each
        // group id must be ASCII digits only, and any post URL must parse to its own group.
        if (selected.Length == 0 || selected.DistinctBy(p => p.GroupId).Count() != selected.Length ||
            selected.Any(p => p.GroupId is { } group && (group.Length == 0 || !group.All(char.IsAsciiDigit) ||
                p.PostUrl is { } postUrl && FacebookUrls.GroupPost(postUrl)?.Item1 != group)))
            throw new InvalidOperationException("刪除位置不明確，已保留原刊登。");
        var listingAction = intent.Kind == ActionKind.DeleteListing;
        // A listing deletion must target this listing's URL with exactly one listing place, and
        // may add group places only when whole is set. Whole with the listing plus two groups
        // passes; the same three without whole fails.
        var aggregateMenu = listingAction && FacebookUrls.ListingId(target) == listingId &&
            selected.Count(p => p.GroupId is null) == 1 &&
            (whole || selected.Length == 1);
        // A group-post deletion is never whole and names exactly its own post in its own group.
        var groupScopedRemoval = !listingAction && intent.Kind == ActionKind.DeleteGroupPost && !whole && selected.Length == 1 &&
            selected[0].PostUrl == target && selected[0].GroupId == intent.GroupId &&
            FacebookUrls.GroupPost(target)?.Item1 == intent.GroupId;
        if (!aggregateMenu && !groupScopedRemoval)
            throw new InvalidOperationException("所選位置超過原任務範圍。");
        var cleanup = new PropertyCleanup(store);
        // whole requires the cleanup target recorded for this intent to equal this target, and
        // paused deletions stop both kinds.
        if (whole && cleanup.Target(null, intent: intent.Id) != target || cleanup.DeletionsPaused)
            throw new InvalidOperationException("原清理目標已變更或刪除已暫停。");
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        // A row exists only if:<br>- the listing belongs to this account and property, and for a
        // listing action is active at this URL with the same snapshot unless whole;<br>- a whole
        // deletion has a qualifying Running cleanup task, or a non-whole one has the worker
        // unpaused and account not held;<br>- no cancel window is open;<br>- all of this intent's
        // tasks are Running, and any reshare task is a DeleteListing whose listing still
        // qualifies;<br>- a group action has an undeleted post at the target.
        using var cmd = LocalStore.Command(db, tx,
            "SELECT 1 FROM MarketplaceListings l WHERE id=$listing AND account_id=$a AND property_id=$p\r\nAND ($listingAction=0 OR state NOT IN ('Deleted','SellerAbsent') AND url=$target AND ($whole=1 OR snapshot_id=$snapshot))\r\nAND ($whole=1 AND EXISTS(SELECT 1 FROM TaskQueue WHERE intent_id=$i AND state='Running' AND (TaskQueue.kind='DeleteListing' AND TaskQueue.reshare_after_delete=0 AND EXISTS(\n    SELECT 1 FROM CleanupTargets c JOIN DeletionTaskSources d ON d.task_id=c.task_id\n    JOIN PublicationPlans p ON p.id=TaskQueue.plan_id\n    JOIN PublicationSnapshots s ON s.id=p.snapshot_id\n    JOIN MarketplaceListings l ON l.id=d.listing_id AND l.url=c.url\n        AND l.account_id=p.account_id AND l.property_id=s.property_id\n    JOIN PropertyAutomation a ON a.property_id=l.property_id AND a.enabled=0\n    WHERE c.task_id=TaskQueue.id AND l.state NOT IN ('Deleted','SellerAbsent')\n    AND EXISTS(SELECT 1 FROM PropertyCleanupRequests r WHERE r.property_id=l.property_id)\n    AND NOT EXISTS(SELECT 1 FROM RemovedAccounts r WHERE r.account_id=p.account_id)\n)))\r\n    OR $whole=0 AND NOT EXISTS(SELECT 1 FROM WorkerState WHERE paused=1)\r\n        AND NOT EXISTS(SELECT 1 FROM HeldFacebookAccounts WHERE id=$a))\r\nAND NOT EXISTS(SELECT 1 FROM QueueControl WHERE cancel_until>$now)\r\nAND NOT EXISTS(SELECT 1 FROM TaskQueue WHERE intent_id=$i AND state!='Running')\r\nAND NOT EXISTS(SELECT 1 FROM TaskQueue WHERE intent_id=$i AND reshare_after_delete=1\r\n    AND (kind!='DeleteListing' OR (SELECT a.snapshot_id FROM DeletionTaskSources source JOIN MarketplaceListings l ON l.id=source.listing_id\n JOIN PublicationPlans p ON p.id=TaskQueue.plan_id AND p.account_id=l.account_id AND p.snapshot_id=l.snapshot_id\n JOIN PropertyAutomation a ON a.property_id=l.property_id AND a.enabled=1\n JOIN Properties property ON property.id=l.property_id AND property.archived=0\n WHERE source.task_id=TaskQueue.id AND l.state='Verified' AND p.cancelled=0\n   AND (a.snapshot_id=l.snapshot_id OR EXISTS(SELECT 1 FROM RetainedListingVersions v\n       WHERE v.listing_id=l.id AND v.original_snapshot=l.snapshot_id AND v.approved_snapshot=a.snapshot_id))\n   AND NOT EXISTS(SELECT 1 FROM CleanupTargets c WHERE c.task_id=TaskQueue.id)\n   AND NOT EXISTS(SELECT 1 FROM RemovedAccounts r WHERE r.account_id=l.account_id)) IS NULL))\r\nAND ($listingAction=1 OR EXISTS(SELECT 1 FROM GroupPosts g WHERE g.account_id=$a AND g.property_id=$p\r\n     AND g.listing_id=l.id AND g.post_url=$target AND g.state!='Deleted'))",
            ("$listing", listingId), ("$target", target), ("$a", intent.AccountId), ("$p", intent.PropertyId.ToString()),
            ("$listingAction", listingAction ? 1 : 0), ("$whole", whole ? 1 : 0), ("$snapshot", intent.SnapshotId.ToString()),
            ("$i", intent.Id.ToString()), ("$now", LocalStore.Ms(now)));
        if (cmd.ExecuteScalar() is null) throw new InvalidOperationException("舊刊登已改變或工作已暫停。");
        // The (account, target URL) conflict key allows one run per target, so a second attempt
        // inserts nothing and throws. The run must exist before WriteSubmitted, whose held-account
        // exception for whole deletions looks for it.
        if (LocalStore.Execute(db,tx,"INSERT INTO FacebookDeletionRuns VALUES($i,$a,$listing,$target,$scope,$selected,'[]','Submitted','已送出，等待本次畫面回報。',$at)\r\nON CONFLICT(account_id,target_url) DO NOTHING",
            ("$i",intent.Id.ToString()),("$a",intent.AccountId),("$listing",listingId),("$target",target),
            ("$scope",whole?"Whole":listingAction?"Listing":"Group"),("$selected",DataJson.Serialize(selected)),("$at",LocalStore.Ms(now)))!=1)
            throw new InvalidOperationException("這筆原刊登已有刪除紀錄，已略過重送。");
        WriteSubmitted(db, tx, intent.Id, now, null);
        tx.Commit();
    }

    /// <summary>
    /// Applies the reported places to a Submitted deletion run in one transaction.
    /// </summary>
    public void FinishDeletion(ActionIntent intent, DeletionPlace[] reported, string detail, DateTimeOffset now)
    {
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        using var cmd = LocalStore.Command(db, tx,
            "SELECT listing_id,target_url,selected,outcome FROM FacebookDeletionRuns WHERE intent_id=$id AND account_id=$a",
            ("$id", intent.Id.ToString()), ("$a", intent.AccountId));
        string listing, target;
        DeletionPlace[] authorized;
        using (var reader = cmd.ExecuteReader())
        {
            if (!reader.Read()) throw new InvalidOperationException("缺少原刪除範圍。");
            // A run no longer Submitted, whether already reported, failed or recovered, is left as
            // is, so repeat calls change nothing.
            if (reader.GetString(3) != "Submitted") return;
            listing = reader.GetString(0);
            target = reader.GetString(1);
            authorized = DataJson.Deserialize<DeletionPlace[]>(reader.GetString(2))!;
        }
        // The reported places must be a set of what SubmitDeletion authorized. Anything outside
        // that set cannot authorize updating our records.
        if (reported.Distinct().Count() != reported.Length
            || reported.Except(authorized).Any())
            throw new InvalidOperationException("Facebook 回報的位置超過本次勾選範圍。");
        var at = LocalStore.Ms(now);
        // A null group id means the listing itself. A group place deletes the post at its URL.
        // Without a URL, it deletes any undeleted post in that group produced by a native share of
        // this listing submitted no later than the run.
        foreach (var place in reported)
            if (place.GroupId is null)
                LocalStore.Execute(db, tx,
                    "UPDATE MarketplaceListings SET state='Deleted',last_checked_at=$at WHERE id=$l AND account_id=$a AND property_id=$p AND url=$url",
                    ("$at", at), ("$l", listing), ("$a", intent.AccountId), ("$p", intent.PropertyId.ToString()),
                    ("$url", target));
            else
                // A group name/ID identifies the selection, not a unique post.
                LocalStore.Execute(db, tx,
                    "UPDATE GroupPosts AS g SET state='Deleted',last_checked_at=$at WHERE listing_id=$l AND property_id=$p\r\nAND account_id=$a AND group_id=$group AND state!='Deleted' AND\r\n(post_url=$url OR $url IS NULL AND EXISTS(\r\n    SELECT 1 FROM ActionIntents i JOIN ShareReceiptSources s ON s.intent_id=i.id\r\n    LEFT JOIN FacebookShareKinds k ON k.intent_id=i.id\r\n    WHERE i.evidence_url=g.post_url AND s.listing_id=$l AND i.account_id=$a AND i.group_id=$group\r\n      AND i.submitted_at<=(SELECT at FROM FacebookDeletionRuns WHERE intent_id=$intent)\r\n      AND (k.kind='Native' OR k.kind IS NULL AND EXISTS(SELECT 1 FROM NativeShareBaselines b\r\n      WHERE b.account_id=$a AND b.listing_id=$l AND b.submitted_at=i.submitted_at))))",
                    ("$at", at), ("$l", listing), ("$p", intent.PropertyId.ToString()), ("$a", intent.AccountId),
                    ("$group", place.GroupId), ("$url", place.PostUrl), ("$intent", intent.Id.ToString()));
        // Cleanup group-post tasks without reshare whose posts are now deleted become Done. The
        // run then stores the report: Reported if every authorized place came back, Unknown if
        // none did, Partial otherwise; 3 authorized with 2 reported gives Partial.
        LocalStore.Execute(db,tx,"UPDATE TaskQueue SET state='Done',error='Facebook 已回報刪除所選位置。'\r\nWHERE kind='DeleteGroupPost' AND reshare_after_delete=0 AND id IN(SELECT task_id FROM CleanupTargets)\r\n  AND post_id IN(SELECT id FROM GroupPosts WHERE listing_id=$l AND account_id=$a AND property_id=$p AND state='Deleted');\r\nUPDATE FacebookDeletionRuns SET reported=$reported,outcome=$outcome,detail=$detail WHERE intent_id=$i;",
            ("$l", listing), ("$p", intent.PropertyId.ToString()), ("$a", intent.AccountId), ("$i", intent.Id.ToString()),
            ("$reported", DataJson.Serialize(reported)), ("$outcome", reported.Length == authorized.Length
                ? "Reported" : reported.Length == 0 ? "Unknown" : "Partial"), ("$detail", detail));
        // The intent is verified only if its own target was reported: the listing place for a
        // DeleteListing, or the target post URL for a group deletion. Otherwise it becomes Unknown
        // with the detail as its error.
        if (reported.Any(p => intent.Kind == ActionKind.DeleteListing ? p.GroupId is null : p.PostUrl == target))
            Complete(db, tx, intent.Id, IntentState.Verified, target, intent.Kind == ActionKind.DeleteListing
                ? listing : FacebookUrls.GroupPost(target)!.Value.PostId);
        else LocalStore.Execute(db, tx, "UPDATE ActionIntents SET state='Unknown',error=$why WHERE id=$i AND state IN ('Submitted','Unknown')",
            ("$why", detail), ("$i", intent.Id.ToString()));
        tx.Commit();
    }
}
