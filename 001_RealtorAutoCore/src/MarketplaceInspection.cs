/*
 * Schedules each account's marketplace check twice per Taiwan day and records runs in the local
 * store. ScheduledAt fixes a per-account time for each slot. Next picks the due account, TryStart
 * claims the run, and Finish stamps its completion. Finish matches the exact start milliseconds,
 * so its startedAt must be the now passed to TryStart.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace RealtorAuto.Core;

public sealed class MarketplaceInspection(LocalStore store)
{
    private static readonly TimeSpan MinimumGap = TimeSpan.FromHours(8);
    /// <summary>
    /// Adds the first two hash bytes, read little-endian, modulo 240 as minutes after hour 6 or
    /// hour 18 of the day. Each slot therefore spans four hours, and the same inputs always give
    /// the same time.
    /// </summary>
    public static DateTimeOffset ScheduledAt(String accountId, DateTimeOffset date, Int32 slot = 0)
    {
        if (slot is < 0 or > 1) throw new ArgumentOutOfRangeException(nameof(slot));
        var day = TaiwanClock.DayRange(date).Start;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(FormattableString.Invariant(
            $"{accountId}:{day:yyyy-MM-dd}:{slot}")));
        return day.AddHours(slot == 0 ? 6 : 18).AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(hash) % 240);
    }

    public Boolean WorkAllowed(DateTimeOffset now)
    {
        using var connection = store.Open();
        using var command = LocalStore.Command(connection, null, """
            SELECT EXISTS(SELECT 1 FROM WorkerState w JOIN QueueControl q ON q.id=w.id
            WHERE w.paused=0 AND (q.cancel_until IS NULL OR q.cancel_until<=$now))
            """, ("$now", LocalStore.Ms(now)));
        return (Int64)command.ExecuteScalar()! == 1;
    }

    /// <summary>
    /// Skips accounts already checked today, in this slot or within eight hours. For example, at
    /// 18:30 a run started at 11:00 blocks the account until 19:00. Among due accounts, the
    /// earliest scheduled one wins, with ties broken by id.
    /// </summary>
    public FacebookAccount? Next(DateTimeOffset now)
    {
        if (Slot(now) is not { } slot || !WorkAllowed(now)) return null;
        using var connection = store.Open();
        using var command = LocalStore.Command(connection, null, """
            SELECT account_id FROM MarketplaceInspectionDay WHERE day >= $day
            UNION
            SELECT account_id FROM MarketplaceInspectionRuns
            WHERE day>$day OR (day=$day AND slot=$slot) OR started_at>$earliest
            """, ("$day", Day(now)), ("$slot", slot), ("$earliest", LocalStore.Ms(now - MinimumGap)));
        var done = new HashSet<String>(StringComparer.Ordinal);
        using (var reader = command.ExecuteReader()) while (reader.Read()) done.Add(reader.GetString(0));
        return store.GetRunnableFacebookAccounts()
            .Where(account => !done.Contains(account.Id))
            .Where(account => ScheduledAt(account.Id, now, slot) <= now)
            .OrderBy(account => ScheduledAt(account.Id, now, slot))
            .ThenBy(account => account.Id, StringComparer.Ordinal).FirstOrDefault();
    }

    /// <summary>
    /// Repeats Next's checks inside one INSERT and adds held and removed accounts. A second claim
    /// for the same account, day and slot inserts nothing, and the method returns true only when
    /// one row was inserted.
    /// </summary>
    public Boolean TryStart(String accountId, DateTimeOffset now)
    {
        if (Slot(now) is not { } slot || ScheduledAt(accountId, now, slot) > now) return false;
        using var connection = store.Open();
        return LocalStore.Execute(connection, null, """
            INSERT INTO MarketplaceInspectionRuns(account_id,day,slot,started_at)
            SELECT a.id,$day,$slot,$now FROM FacebookAccounts a
            WHERE a.id=$id AND NOT EXISTS(SELECT 1 FROM HeldFacebookAccounts h WHERE h.id=a.id)
            AND NOT EXISTS(SELECT 1 FROM RemovedAccounts r WHERE r.account_id=a.id)
            AND NOT EXISTS(SELECT 1 FROM MarketplaceInspectionDay d WHERE d.account_id=a.id AND d.day >= $day)
            AND NOT EXISTS(SELECT 1 FROM MarketplaceInspectionRuns run WHERE run.account_id=a.id
                AND (run.day>$day OR run.started_at>$earliest))
            AND EXISTS(SELECT 1 FROM WorkerState w JOIN QueueControl q ON q.id=w.id
                WHERE w.paused=0 AND (q.cancel_until IS NULL OR q.cancel_until<=$now))
            ON CONFLICT(account_id,day,slot) DO NOTHING
            """, ("$id", accountId), ("$day", Day(now)), ("$slot", slot), ("$now", LocalStore.Ms(now)),
            ("$earliest", LocalStore.Ms(now - MinimumGap))) == 1;
    }

    /// <summary>
    /// An already completed row is left unchanged.
    /// </summary>
    public void Finish(String accountId, DateTimeOffset startedAt, DateTimeOffset completedAt)
    {
        using var connection = store.Open();
        LocalStore.Execute(connection, null, """
            UPDATE MarketplaceInspectionRuns SET completed_at=$end
            WHERE account_id=$id AND day=$day AND started_at=$start AND completed_at IS NULL
            """, ("$id", accountId), ("$day", Day(startedAt)), ("$start", LocalStore.Ms(startedAt)), ("$end", LocalStore.Ms(completedAt)));
    }

    /// <summary>
    /// Slot 0 runs from 06:00 to 13:59 and slot 1 from 18:00 to 23:59, so a time scheduled by 09:59
    /// still has hours left to start.
    /// </summary>
    private static Int32? Slot(DateTimeOffset now) { var hour = TimeZoneInfo.ConvertTime(now, TaiwanClock.Zone).Hour; return hour is >= 6 and < 14 ? 0 : hour is >= 18 ? 1 : null; }
    private static Int32 Day(DateTimeOffset now) => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, TaiwanClock.Zone).DateTime).DayNumber;
}
