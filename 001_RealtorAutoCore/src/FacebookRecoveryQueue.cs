/*
 * Background checking of a held Facebook account: how often a hold is looked at again, and how a
 * stored check note is shown. FacebookRestrictedWork parks the queued work of an account whose
 * restriction is confirmed, so nothing is sent from it until the hold is resolved.
 */
using Microsoft.Data.Sqlite;

namespace RealtorAuto.Core;

public sealed record FacebookRecoveryState(long Revision, DateTimeOffset NextAt, string? Note, string? HumanAccount);

/// <summary>
/// With no account id the queue is the global check of a worker pause (FacebookPauseCheck);
/// otherwise it is that account's hold row. Every check claims the row's revision first, so a
/// later pause or hold change makes the stale pass's Wait and ResumeVerified do nothing.
/// </summary>
public sealed partial class FacebookRecoveryQueue(LocalStore store, string? accountId = null)
{
    private string ReasonMatches => accountId is null
        ? "EXISTS(SELECT 1 FROM WorkerState WHERE paused=1 AND reason=$r)" : "reason=$r";
    private string Table => accountId is null ? "FacebookPauseCheck" : "FacebookAccountHolds";
    private string Key => accountId is null ? "id=1" : "id=$a";

    private int Update(string set, string where, params (string, object?)[] args)
    {
        using var db = store.Open();
        return LocalStore.Execute(db, null, $"UPDATE {Table} SET {set} WHERE {Key} AND {where}", [("$a", accountId), .. args]);
    }

    /// <summary>An account with no hold row reads as revision 0, due at once.</summary>
    public FacebookRecoveryState State()
    {
        using var db = store.Open();
        using var command = LocalStore.Command(db, null, $"SELECT revision,next_at,note,human_account FROM {Table} WHERE {Key}", ("$a", accountId));
        using var reader = command.ExecuteReader();
        return reader.Read()
            ? new(reader.GetInt64(0), DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(1)),
                reader.IsDBNull(2) ? null : reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3))
            : new(0, DateTimeOffset.FromUnixTimeMilliseconds(0), null, null);
    }

    /// <summary>
    /// Takes a due check for the pause that still carries this reason: the revision is bumped and
    /// returned, and the next check moves one unconfirmed interval ahead until Wait books the real
    /// one. Null when the check is not due or the reason has changed.
    /// </summary>
    public long? Claim(string reason, DateTimeOffset now)
    {
        using var db = store.Open();
        using var command = LocalStore.Command(db, null,
            $"UPDATE {Table} SET revision=revision+1,next_at=$next WHERE {Key} AND next_at<=$now AND {ReasonMatches} RETURNING revision",
            ("$a", accountId), ("$r", reason), ("$now", LocalStore.Ms(now)), ("$next", LocalStore.Ms(now + UnconfirmedCheckInterval)));
        return command.ExecuteScalar() is long revision ? revision : null;
    }

    /// <summary>Books the next check, its note and the account needing a person, for the claimed revision only.</summary>
    public void Wait(long revision, DateTimeOffset nextAt, string? note, string? humanAccount) =>
        Update("next_at=$at,note=$note,human_account=$h", "revision=$rev",
            ("$at", LocalStore.Ms(nextAt)), ("$note", note), ("$h", humanAccount), ("$rev", revision));

    /// <summary>
    /// Lifts the pause once every account was checked healthy, when the claimed revision and the
    /// reason are still current; an account hold is lifted only while the account is still listed.
    /// Work parked as AccountHeld is claimed again by the queue once no hold names its account.
    /// </summary>
    public bool ResumeVerified(long revision, string reason, string issueReason, IEnumerable<FacebookAccount> accounts, DateTimeOffset now)
    {
        if (accountId is not null && !accounts.Any(a => a.Id == accountId)) return false;
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        var resumed = LocalStore.Execute(db, tx, accountId is null
                ? $"UPDATE {Table} SET last_resume=$now WHERE {Key} AND revision=$rev AND {ReasonMatches}"
                : $"UPDATE {Table} SET reason=NULL,revision=revision+1,last_resume=$now,note=NULL,human_account=NULL,task_id=NULL WHERE {Key} AND revision=$rev AND {ReasonMatches}",
            ("$a", accountId), ("$r", reason), ("$rev", revision), ("$now", LocalStore.Ms(now))) == 1;
        if (resumed && accountId is null) LocalStore.SetWorkerPause(db, tx, false, null);
        tx.Commit();
        return resumed;
    }

    /// <summary>After the person visited the status page, the pause that still has this reason is checked again at once.</summary>
    public void RecheckAfterManualVisit(string reason) =>
        Update("revision=revision+1,next_at=0,human_account=NULL", ReasonMatches, ("$r", reason));

    /// <summary>The status page showed full Marketplace access: noted for the revision read before it opened; the booked check decides the resume.</summary>
    public void NoteMarketplaceFullAccess(string reason, long revision) =>
        Update("note=$note", $"revision=$rev AND {ReasonMatches}", ("$r", reason), ("$rev", revision),
            ("$note", "Marketplace 內頁顯示完整權限，等候排定的查證確認後恢復原排程。"));

    /// <summary>
    /// Share work held while this account's hold still carries the given reason: the Share tasks
    /// parked as AccountHeld on its plans.
    /// </summary>
    private const string HeldShares = """
        FROM HeldFacebookAccounts h JOIN PublicationPlans p ON p.account_id=h.id
        JOIN TaskQueue t ON t.plan_id=p.id AND t.kind='Share' AND t.state='AccountHeld'
        WHERE h.id=$a AND h.reason=$r
        """;

    public bool HasHeldShareWork(string encodedReason)
    {
        using var db = store.Open();
        using var command = LocalStore.Command(db, null, "SELECT 1 " + HeldShares + " LIMIT 1", ("$a", accountId), ("$r", encodedReason));
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// The account's Verified Marketplace listing of a property whose share work is held, to reopen
    /// its share picker; null when no such listing exists.
    /// </summary>
    public (Guid SnapshotId, string ListingUrl)? HeldShareSource(string encodedReason)
    {
        using var db = store.Open();
        using var command = LocalStore.Command(db, null, $"""
            SELECT l.snapshot_id,l.url FROM MarketplaceListings l
            WHERE l.account_id=$a AND l.state='Verified' AND l.property_id IN (
                SELECT s.property_id FROM PublicationSnapshots s WHERE s.id IN (SELECT p.snapshot_id {HeldShares}))
            ORDER BY l.verified_at DESC LIMIT 1
            """, ("$a", accountId), ("$r", encodedReason));
        using var reader = command.ExecuteReader();
        return reader.Read() ? (Guid.Parse(reader.GetString(0)), reader.GetString(1)) : null;
    }

    /// <summary>A confirmed restriction is looked at again after this long.</summary>
    public static readonly TimeSpan RestrictionCheckInterval = TimeSpan.FromHours(6);
    /// <summary>An unconfirmed hold is looked at again after 900000 ms, as the hold rows use.</summary>
    public static readonly TimeSpan UnconfirmedCheckInterval = TimeSpan.FromMinutes(15);

    /// <summary>An empty or blank note shows nothing.</summary>
    public static string? DisplayNote(string? note) => string.IsNullOrWhiteSpace(note) ? null : note.Trim();
}

public static class FacebookRestrictedWork
{
    /// <summary>Holds the queued tasks of every account whose restriction is already confirmed.</summary>
    public static void Initialize(SqliteConnection db, SqliteTransaction tx) => LocalStore.Execute(db, tx, """
        UPDATE TaskQueue SET state='AccountHeld' WHERE state='Queued' AND plan_id IN (
            SELECT p.id FROM PublicationPlans p JOIN ConfirmedFacebookRestrictions r ON r.id=p.account_id)
        """);

    /// <summary>Holds the queued tasks of one account's plans.</summary>
    public static void Park(SqliteConnection db, SqliteTransaction tx, string accountId) => LocalStore.Execute(db, tx, """
        UPDATE TaskQueue SET state='AccountHeld' WHERE state='Queued' AND plan_id IN (
            SELECT id FROM PublicationPlans WHERE account_id=$a)
        """, ("$a", accountId));
}
