/*
 * Background checking of a held Facebook account: how often a hold is looked at again, and how a
 * stored check note is shown. FacebookRestrictedWork parks the queued work of an account whose
 * restriction is confirmed, so nothing is sent from it until the hold is resolved.
 */
using Microsoft.Data.Sqlite;

namespace RealtorAuto.Core;

public sealed partial class FacebookRecoveryQueue
{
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
