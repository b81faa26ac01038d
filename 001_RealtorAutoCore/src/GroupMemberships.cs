/*
 * Keeps a per-account, per-group membership ledger in SQLite and gates new join attempts. Begin is
 * the only way to create a Submitting row. Inside one transaction it checks the account lease,
 * pause or cancel state, the current membership, other in-flight work, spacing and the daily cap,
 * then records an attempt and a Submitting membership flagged for reconciliation. DispatchFinished
 * stamps when the request went out. Observe, ObserveJoinedScan, BeginManualReadback and
 * RecoverInterrupted later overwrite the membership, and Save mirrors each new state onto the
 * linked GroupJoinAttempts row. Earliest and CountToday turn the attempts table into the next
 * allowed time.
 */
namespace RealtorAuto.Core;

using Microsoft.Data.Sqlite;

/// <summary>每個 Facebook 帳號的社團狀態與入會嘗試的裁決紀錄。</summary>
public sealed class GroupMemberships
{
    private readonly LocalStore store;
    /// <summary>
    /// Maximum join attempts per account per Taiwan day, as counted by CountToday; reaching it
    /// pushes Earliest to the start of the next day.
    /// </summary>
    public const int DailyJoinLimit = 50;
    // Per-account volume ceilings matched to the per-window pacing gaps. Beyond this, another account or a
    // later day is required, keeping each account inside its own conservative human-paced envelope.
    internal const int DailyNonShareLimit = 400;

    public GroupMemberships(LocalStore store) => this.store = store;

    /// <summary>
    /// Returns null when no row exists for this account and group; no account lookup is made here.
    /// </summary>
    public GroupMembership? Get(string accountId, string groupId)
    {
        using var db = store.Open();
        return Read(db, null, accountId, groupId);
    }

    /// <summary>
    /// Rows come back ordered by group id; an account with no rows gives an empty list.
    /// </summary>
    public IReadOnlyList<GroupMembership> All(string accountId)
    {
        using var db = store.Open();
        using var command = LocalStore.Command(
            db,
            null,
            "SELECT data_json FROM GroupMemberships WHERE account_id=$a ORDER BY group_id",
            ("$a", accountId));
        using var rows = command.ExecuteReader();
        var result = new List<GroupMembership>();
        while (rows.Read()) result.Add(DataJson.Deserialize<GroupMembership>(rows.GetString(0)));
        return result;
    }

    /// <summary>只計算仍存在 Joined 發現結果的帳號；移除帳號後不得繼續卡住共同名額。</summary>
    public int JoinedGroupCount()
    {
        using var db = store.Open();
        // Counts distinct groups, so a group joined by two accounts counts once; rows still
        // flagged for reconciliation are left out even when their state reads Joined.
        using var command = LocalStore.Command(
            db,
            null,
            """
            SELECT COUNT(DISTINCT membership.group_id) FROM GroupMemberships membership
            JOIN FacebookAccounts account ON account.id=membership.account_id
            WHERE membership.state='Joined' AND membership.needs_reconciliation=0
            AND NOT EXISTS (SELECT 1 FROM RemovedAccounts removed WHERE removed.account_id=account.id)
            """);
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>已知最早的送出時間。舊資料沒有紀錄時，送出時間本身就是可用的保守下限。</summary>
    public IReadOnlyDictionary<string, DateTimeOffset> FirstJoinAttempts(string accountId)
    {
        // Groups with no attempt are absent from the result; GROUP BY yields each group once, so
        // Add cannot collide.
        using var db = store.Open();
        using var command = LocalStore.Command(
            db,
            null,
            "SELECT group_id,MIN(started_at) FROM GroupJoinAttempts WHERE account_id=$a GROUP BY group_id",
            ("$a", accountId));
        using var rows = command.ExecuteReader();
        var result = new Dictionary<string, DateTimeOffset>();
        while (rows.Read()) result.Add(rows.GetString(0), LocalStore.At(rows.GetInt64(1)));
        return result;
    }

    /// <summary>Apply a truthful scan of this account's joined-groups page.</summary>
    public void ObserveJoinedScan(
        string accountId,
        IEnumerable<MyGroup> groups,
        DateTimeOffset at,
        bool saveToMyGroups = false,
        bool complete = false)
    {
        // The account is looked up before the transaction opens; the returned value is discarded.
        store.GetAccount(accountId);
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        // Group ids seen in this scan; when complete is set, any stored Joined row missing from
        // this set is demoted below.
        var observed = new HashSet<string>();
        foreach (var group in groups)
        {
            // A group whose id does not match its URL throws, and because the transaction is never
            // committed the whole scan is discarded.
            Validate(group);
            var existing = Read(db, tx, accountId, group.Id);
            observed.Add(group.Id);
            // INSERT OR IGNORE leaves an existing MyGroups row, including its enabled flag,
            // untouched.
            if (saveToMyGroups)
            {
                // 掃描僅記錄帳號有哪些社團，並不代表已啟用自動發文；使用者之後仍需自行確認並啟用。
                LocalStore.Execute(
                    db,
                    tx,
                    "INSERT OR IGNORE INTO MyGroups(id,enabled,data_json) VALUES($g,0,$j)",
                    ("$g", group.Id),
                    ("$j", DataJson.Serialize(group with { Enabled = false })));
            }
            // A result from a request made after this scan won the race; older evidence must not undo it.
            if (existing?.UpdatedAt >= at) continue;
            // The attempt id is carried over so Save also moves the linked attempt to Joined; the
            // reconciliation flag is cleared because the scan is direct evidence.
            Save(
                db,
                tx,
                new GroupMembership(accountId, group.Id, MembershipState.Joined, at, existing?.AttemptId, "由此帳號的已加入社團清單確認。", false));
        }
        // Only a complete scan can show absence; a partial scan never demotes a row.
        if (complete)
        {
            using var joined = LocalStore.Command(
                db,
                tx,
                "SELECT data_json FROM GroupMemberships WHERE account_id=$a AND state='Joined'",
                ("$a", accountId));
            var previous = new List<GroupMembership>();
            // Rows are collected first and saved only after the reader is disposed, so the writes
            // happen after the reader is closed.
            using (var rows = joined.ExecuteReader())
            {
                while (rows.Read())
                {
                    var membership = DataJson.Deserialize<GroupMembership>(rows.GetString(0));
                    // Rows updated at or after the scan time are kept, because they are newer than
                    // this evidence.
                    if (!observed.Contains(membership.GroupId) && membership.UpdatedAt < at)
                        previous.Add(membership);
                }
            }
            foreach (var membership in previous)
            {
                // AttemptId is cleared so that Save does not rewrite the old attempt's state to
                // NotMember.
                Save(db, tx, membership with
                {
                    State = MembershipState.NotMember,
                    UpdatedAt = at,
                    Note = "這次完整的已加入社團清單沒有這個社團。",
                    AttemptId = null
                });
            }
        }
        tx.Commit();
    }

    /// <summary>
    /// Returns null when no row exists for the pair.
    /// </summary>
    private static GroupMembership? Read(SqliteConnection db, SqliteTransaction? tx, string account, string group) =>
        LocalStore.ReadJson<GroupMembership>(
            db,
            tx,
            "SELECT data_json FROM GroupMemberships WHERE account_id=$a AND group_id=$g",
            ("$a", account),
            ("$g", group));

    /// <summary>
    /// Upsert keyed by (account_id, group_id). State and the reconciliation flag are copied from
    /// the JSON into columns, so HasUnresolved, HasActiveAttempt and JoinedGroupCount can filter
    /// without deserializing.
    /// </summary>
    private static void Save(SqliteConnection db, SqliteTransaction? tx, GroupMembership item)
    {
        LocalStore.Execute(
            db,
            tx,
            "INSERT INTO GroupMemberships(account_id,group_id,state,needs_reconciliation,data_json) VALUES($a,$g,$s,$r,$j) ON CONFLICT(account_id,group_id) DO UPDATE SET state=$s,needs_reconciliation=$r,data_json=$j",
            ("$a", item.AccountId),
            ("$g", item.GroupId),
            ("$s", item.State.ToString()),
            ("$r", item.RequiresReconciliation ? 1 : 0),
            ("$j", DataJson.Serialize(item)));
        // 社團狀態為唯一的持久狀態來源；入會嘗試的狀態會與之同步以供稽核。
        if (item.AttemptId is { } id)
        {
            // The WHERE clause also matches the account and group, so an attempt id belonging to
            // another pair updates nothing.
            LocalStore.Execute(
                db,
                tx,
                "UPDATE GroupJoinAttempts SET state=$s WHERE id=$id AND account_id=$a AND group_id=$g",
                ("$s", item.State.ToString()),
                ("$id", id.ToString()),
                ("$a", item.AccountId),
                ("$g", item.GroupId));
        }
    }

    public GroupMembership Observe(
        string accountId,
        MyGroup group,
        MembershipState state,
        string? note,
        DateTimeOffset now)
    {
        store.GetAccount(accountId);
        Validate(group);
        // Submitting is refused because only Begin also inserts the attempt row and runs the
        // pacing checks.
        if (state == MembershipState.Submitting) throw new ArgumentException("送出狀態只能由 Begin 建立。");
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        var existing = Read(db, tx, accountId, group.Id);
        // The flag clears once a definite outcome (NotMember, Pending or Joined) is observed. Any
        // other state, such as Unknown or Unavailable, keeps a flag that was already set, and an
        // unflagged row stays unflagged.
        var needs = (existing?.RequiresReconciliation ?? false)
            && state is not (MembershipState.NotMember or MembershipState.Pending or MembershipState.Joined);
        var result = new GroupMembership(accountId, group.Id, state, now, existing?.AttemptId, note, needs);
        Save(db, tx, result);
        // A confirmed join registers the group in MyGroups as disabled; an existing row is left as
        // it is.
        if (state == MembershipState.Joined)
        {
            LocalStore.Execute(
                db,
                tx,
                "INSERT INTO MyGroups(id,enabled,data_json) VALUES($id,0,$j) ON CONFLICT(id) DO NOTHING",
                ("$id", group.Id),
                ("$j", DataJson.Serialize(group with { Enabled = false })));
        }
        tx.Commit();
        return result;
    }

    public Guid Begin(string accountId, MyGroup group, DateTimeOffset now)
    {
        store.GetAccount(accountId);
        Validate(group);
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        // Every Facebook action uses one exclusive lease. Joins never share an account browser with publishing or marketplace work.
        if (LocalStore.IsFacebookAccountHeld(db, tx, accountId)) throw new JoinDeferredException(now.AddMinutes(1));
        // The cross join yields a row when any combination has paused set or a cancel window later
        // than now; either case defers by one minute rather than failing.
        using (var busy = LocalStore.Command(
            db,
            tx,
            "SELECT 1 FROM WorkerState,QueueControl WHERE paused=1 OR cancel_until>$now",
            ("$now", LocalStore.Ms(now))))
        {
            if (busy.ExecuteScalar() is not null) throw new JoinDeferredException(now.AddMinutes(1));
        }
        var existing = Read(db, tx, accountId, group.Id);
        // Only a row explicitly in NotMember may start. A missing row also throws, so a group must
        // be verified first.
        if (existing is not { State: MembershipState.NotMember }) throw new InvalidOperationException("請先重新查證社團尚未加入，不能重送已申請、已加入或結果未明的項目。");
        // Join and publication mutate the same Facebook browser. Either one must finish before the other starts.
        if (HasActiveAttempt(db, tx, accountId)) throw new InvalidOperationException("此帳號正在處理前一筆入會申請。");
        if (HasBlockingPublication(db, tx, accountId)) throw new InvalidOperationException("這個 Facebook 帳號還有進行中或待確認的操作。");
        // Applies the spacing and daily cap; the exception carries the time to retry at.
        var earliest = Earliest(db, tx, accountId, now);
        if (now < earliest) throw new JoinDeferredException(earliest);
        // This check spans every account, so a Submitting attempt anywhere defers this join by a
        // minute.
        using var active = LocalStore.Command(db, tx, "SELECT 1 FROM GroupJoinAttempts WHERE state='Submitting' LIMIT 1");
        if (active.ExecuteScalar() is not null) throw new JoinDeferredException(now.AddMinutes(1));
        var id = Guid.NewGuid();
        // Random gap of 300,000 to 600,000 ms inclusive (5 to 10 minutes), stored per attempt;
        // Earliest adds it to this attempt's dispatch or start time.
        var delay = Random.Shared.Next(300_000, 600_001);
        LocalStore.Execute(
            db,
            tx,
            "INSERT INTO GroupJoinAttempts(id,account_id,group_id,started_at,state,delay_ms) VALUES($id,$a,$g,$at,'Submitting',$delay)",
            ("$id", id.ToString()),
            ("$a", accountId),
            ("$g", group.Id),
            ("$at", LocalStore.Ms(now)),
            ("$delay", delay));
        // The membership is flagged from the start, so an interruption before any result stays
        // visible to HasUnresolved and RecoverInterrupted.
        Save(db, tx, new GroupMembership(accountId, group.Id, MembershipState.Submitting, now, id, "準備送出；尚未確認結果。", true));
        // The attempt row and the membership commit together, so neither exists without the other.
        tx.Commit();
        return id;
    }

    internal static bool HasBlockingPublication(SqliteConnection db, SqliteTransaction? tx, string accountId)
    {
        // Share intents are excluded; any other InFlight intent for the account blocks.
        using var command = LocalStore.Command(
            db,
            tx,
            "SELECT 1 FROM ActionIntents WHERE account_id=$a AND state='InFlight' AND kind!='Share' LIMIT 1",
            ("$a", accountId));
        return command.ExecuteScalar() is not null;
    }

    public int RecoverInterrupted(DateTimeOffset? at = null)
    {
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        var submitting = new List<GroupMembership>();
        using (var command = LocalStore.Command(
            db,
            tx,
            "SELECT data_json FROM GroupMemberships WHERE state='Submitting'"))
        using (var rows = command.ExecuteReader())
            while (rows.Read()) submitting.Add(DataJson.Deserialize<GroupMembership>(rows.GetString(0)));
        // 中斷可能發生在送出後、送出前兩種情形；兩者都佔用每日額度。
        var now = at ?? DateTimeOffset.UtcNow;
        // Every Submitting attempt, for all accounts, gets a dispatch time of at least the
        // recovery time, so its delay runs from now. For example, an attempt started at 09:00,
        // recovered at 09:30, with a 6-minute delay, allows the next join no earlier than 09:36.
        LocalStore.Execute(
            db,
            tx,
            "UPDATE GroupJoinAttempts SET dispatched_at=MAX(COALESCE(dispatched_at,started_at),$at) WHERE state='Submitting'",
            ("$at", LocalStore.Ms(now)));
        // Memberships become Unknown and stay flagged; Save also moves each linked attempt out of
        // Submitting, so Begin's global Submitting check stops deferring.
        foreach (var item in submitting)
        {
            Save(
                db,
                tx,
                item with
                {
                    State = MembershipState.Unknown,
                    UpdatedAt = now,
                    RequiresReconciliation = true,
                    Note = "上次入會動作中斷，請先查詢狀態，不會自動重送。"
                });
        }
        tx.Commit();
        // Returns how many memberships were moved to Unknown; zero when nothing was in flight.
        return submitting.Count;
    }

    public int AttemptsToday(string accountId, DateTimeOffset now)
    {
        using var db = store.Open();
        return CountToday(db, null, accountId, now);
    }

    /// <summary>計數以 Facebook Enter 已送出為準，而非申請結果。</summary>
    public void DispatchFinished(string accountId, Guid attemptId, DateTimeOffset now)
    {
        using var db = store.Open();
        // MAX keeps the later of an earlier stamp and now, so a repeated call never moves the
        // dispatch time backwards. An update count other than one means the id is not this
        // account's attempt, and the method throws.
        if (LocalStore.Execute(
                db,
                null,
                "UPDATE GroupJoinAttempts SET dispatched_at=MAX(COALESCE(dispatched_at,started_at),$at) WHERE id=$id AND account_id=$a",
                ("$at", LocalStore.Ms(now)),
                ("$id", attemptId.ToString()),
                ("$a", accountId))
            != 1)
        {
            throw new InvalidOperationException("找不到原始入會嘗試，已停止後續操作。");
        }
    }

    public void BeginManualReadback(string accountId, MyGroup group, DateTimeOffset now)
    {
        store.GetAccount(accountId);
        Validate(group);
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        var existing = Read(db, tx, accountId, group.Id);
        // Overwrites any current state with NeedsManual and sets the flag, so Begin refuses this
        // group until Observe records NotMember.
        Save(db, tx, new GroupMembership(accountId, group.Id, MembershipState.NeedsManual, now, existing?.AttemptId, "Facebook 手動處理中；關閉後需重新查證。", true));
        tx.Commit();
    }

    public DateTimeOffset EarliestNextAttempt(string accountId, DateTimeOffset now)
    {
        using var db = store.Open();
        return Earliest(db, null, accountId, now);
    }

    internal static DateTimeOffset Earliest(SqliteConnection db, SqliteTransaction? tx, string accountId, DateTimeOffset now)
    {
        // Takes the latest dispatch-or-start time plus delay across every account's attempts; the
        // account filter applies only to the daily count.
        using var command = LocalStore.Command(db, tx, "SELECT MAX(COALESCE(dispatched_at,started_at)+delay_ms) FROM GroupJoinAttempts");
        // With no attempts, MAX is NULL and not a long, so the baseline falls back to now.
        var last = command.ExecuteScalar() is long value ? LocalStore.At(value) : now;
        // A daily-limit deferral targets the next Taiwan day.
        var next = TaiwanClock.DayRange(now).Item2;
        // At the cap, the time moves to the start of the next Taiwan day unless spacing already
        // lands later. For example, with 50 attempts today and a next slot of 15:10, the result
        // becomes the next day's start.
        if (CountToday(db, tx, accountId, now) >= DailyJoinLimit && last < next) last = next;
        // Never returns a past time; Begin defers only while now is earlier than the result.
        return last > now ? last : now;
    }

    public static int CountToday(
        SqliteConnection db,
        SqliteTransaction? tx,
        string accountId,
        DateTimeOffset now)
    {
        // An attempt counts by its dispatch time when stamped, otherwise by its start time, within
        // the half-open Taiwan day containing now.
        var (from, to) = TaiwanClock.DayRange(now);
        using var command = LocalStore.Command(
            db,
            tx,
            "SELECT COUNT(*) FROM GroupJoinAttempts WHERE account_id=$a AND COALESCE(dispatched_at,started_at) >= $from AND COALESCE(dispatched_at,started_at) < $to",
            ("$a", accountId),
            ("$from", LocalStore.Ms(from)),
            ("$to", LocalStore.Ms(to)));
        return Convert.ToInt32(command.ExecuteScalar());
    }

    internal static int DailyNonShareActions(
        SqliteConnection db,
        SqliteTransaction? tx,
        string accountId,
        DateTimeOffset now)
    {
        var (from, to) = TaiwanClock.DayRange(now);
        // Failed intents count only if they were submitted; Share intents never count.
        using var command = LocalStore.Command(
            db,
            tx,
            "SELECT COUNT(*) FROM ActionIntents WHERE account_id=$a AND kind!='Share' AND created_at >= $from AND created_at < $to AND (state!='Failed' OR submitted_at IS NOT NULL)",
            ("$a", accountId), ("$from", LocalStore.Ms(from)), ("$to", LocalStore.Ms(to)));
        // Legacy ledger operations and timeline posts for the same Taiwan day are added to the
        // intent count.
        return Convert.ToInt32(command.ExecuteScalar()) +
            ActionLedger.LegacyOperationsToday(db, tx, accountId, now) + TimelinePosts.CountToday(db, tx, accountId, now);
    }
    public static bool HasUnresolved(SqliteConnection db, SqliteTransaction? tx, string accountId)
    {
        // True while any of the account's memberships is flagged, whatever its state.
        using var command = LocalStore.Command(db, tx, "SELECT COUNT(*) FROM GroupMemberships WHERE account_id=$a AND needs_reconciliation=1", ("$a", accountId));
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    internal static bool HasActiveAttempt(SqliteConnection db, SqliteTransaction? tx, string accountId)
    {
        // Checks this account's memberships rather than attempts; Begin's later attempt-table
        // check covers every account.
        using var command = LocalStore.Command(db, tx, "SELECT 1 FROM GroupMemberships WHERE account_id=$a AND state='Submitting' LIMIT 1", ("$a", accountId));
        return command.ExecuteScalar() is not null;
    }

    private static void Validate(MyGroup group)
    {
        // The stored id must equal the id that FacebookUrls.GroupId extracts from the URL; the
        // name then goes through PublicProperty.Require with a 200 limit.
        if (FacebookUrls.GroupId(group.Url) != group.Id) throw new ArgumentException("社團 ID 與網址不符。");
        PublicProperty.Require(group.Name, "社團名稱", 200);
    }

    /// <summary>
    /// A null or unlisted state falls through to the not-yet-verified label.
    /// </summary>
    public static string Label(MembershipState? state) => state switch
    {
        MembershipState.NotMember => "尚未加入",
        MembershipState.Submitting => "送出中",
        MembershipState.Pending => "已申請／待核准",
        MembershipState.Joined => "已加入",
        MembershipState.NeedsManual => "需手動處理",
        MembershipState.Unknown => "結果未明／待查證",
        MembershipState.Unavailable => "目前無法存取",
        _ => "尚未查證"
    };
}
