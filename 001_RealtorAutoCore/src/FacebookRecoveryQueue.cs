/*
 * Background checking of a held Facebook account: how often a hold is looked at again, and how a
 * stored check note is shown. FacebookRestrictedWork parks the queued work of an account whose
 * restriction is confirmed, so nothing is sent from it until the hold is resolved.
 */
using Microsoft.Data.Sqlite;

namespace RealtorAuto.Core;

public sealed partial class FacebookRecoveryQueue(LocalStore store, string accountId)
{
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
