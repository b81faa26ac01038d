/*
 * Keeps per-owner rows in a SQLite table, each pairing a connected account with a bundled-catalog
 * group it should join, and hands them out one at a time. Enqueue adds rows as Queued. Claim picks
 * one for an eligible account and marks it Running in the same transaction. Finish then deletes
 * the row or flags it Attention, while Defer returns it to Queued. Recover flags leftover Running
 * rows, and CancelWaiting and ClearResolved prune rows. All state lives in the table, and each
 * method opens its own connection.
 */
using Microsoft.Data.Sqlite;

namespace RealtorAuto.Core;

/// <summary>隨附目錄社團的自動加入佇列。</summary>
public sealed class CatalogJoinQueue
{
    readonly LocalStore store;

    public CatalogJoinQueue(LocalStore store) => this.store = store;

    /// <summary>一次排所有還沒進過的帳號 × 指定社團。已 Attention 的項目會重新排隊。</summary>
    public int Enqueue(string owner, IEnumerable<string> groupIds)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(owner);
        // Duplicates are dropped so each group is inserted once. An empty selection or any id
        // outside the catalog rejects the whole call before the database is touched.
        var groups = groupIds.Distinct().ToArray();
        var catalog = BundledGroupCatalog.Groups.Select(g => g.Id).ToHashSet();
        if (groups.Length == 0 || groups.Any(id => !catalog.Contains(id))) throw new ArgumentException("請先在內建清單勾選社團。");
        using var c = store.Open();
        // The account check and all inserts share one transaction, so a thrown check leaves
        // nothing queued.
        using var t = c.BeginTransaction();
        using var check = LocalStore.Command(c, t,
            "SELECT COUNT(*) FROM FacebookAccounts WHERE id NOT IN (SELECT account_id FROM RemovedAccounts)");
        if (Convert.ToInt32(check.ExecuteScalar()) == 0)
            throw new InvalidOperationException("請先到「我的」連接 Facebook 帳號。");
        var queued = 0;
        // A row is added per non-removed account not already Joined, Pending or Submitting for the
        // group, or awaiting reconciliation. The ordinal is the table's maximum plus one, or 1
        // when empty, so later groups sort after earlier ones. On conflict only Attention rows are
        // requeued; Queued or Running rows stay as they are.
        foreach (var g in groups)
            queued += LocalStore.Execute(c, t, @"INSERT INTO CatalogJoinQueue(owner,account_id,group_id,profile_url,state,ordinal)
SELECT $owner,a.id,$g,a.profile_url,'Queued',COALESCE((SELECT MAX(ordinal)+1 FROM CatalogJoinQueue),1)
FROM FacebookAccounts a WHERE a.id NOT IN (SELECT account_id FROM RemovedAccounts)
AND NOT EXISTS(SELECT 1 FROM GroupMemberships m WHERE m.account_id=a.id AND m.group_id=$g
    AND (m.state IN ('Joined','Pending','Submitting') OR m.needs_reconciliation=1))
ON CONFLICT(owner,account_id,group_id) DO UPDATE SET state='Queued',ordinal=excluded.ordinal,profile_url=excluded.profile_url
WHERE CatalogJoinQueue.state='Attention'",
                ("$owner", owner), ("$g", g));
        t.Commit();
        return queued;
    }

    public int Count(string owner, string state)
    {
        using var c = store.Open();
        using var cmd = LocalStore.Command(c, null,
            "SELECT COUNT(*) FROM CatalogJoinQueue WHERE owner=$o AND state=$s", ("$o", owner), ("$s", state));
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public CatalogJoinWork? Claim(string owner, DateTimeOffset now)
    {
        // This count uses its own connection, before the transaction below.
        if (Count(owner, "Queued") == 0) return null; // 無佇列就不必探帳號
        var accounts = store.GetAccounts(false);
        using var c = store.Open();
        using var t = c.BeginTransaction();
        using var paused = LocalStore.Command(c, t,
            "SELECT 1 FROM WorkerState,QueueControl WHERE paused=1 OR cancel_until>$now", ("$now", LocalStore.Ms(now)));
        if (paused.ExecuteScalar() is not null) return null;
        // 已確認加入或待審的項目移出佇列
        LocalStore.Execute(c, t, @"DELETE FROM CatalogJoinQueue WHERE owner=$o AND state='Queued' AND EXISTS
(SELECT 1 FROM GroupMemberships m WHERE m.account_id=CatalogJoinQueue.account_id AND m.group_id=CatalogJoinQueue.group_id
 AND m.state IN ('Joined','Pending') AND m.needs_reconciliation=0)", ("$o", owner));
        foreach (var a in accounts)
        {
            // Skipping accounts that are held, cooling down, or already busy keeps each account to
            // one group at a time.
            if (LocalStore.IsFacebookAccountHeld(c, t, a.Id) || GroupMemberships.Earliest(c, t, a.Id, now) > now
                || GroupMemberships.HasActiveAttempt(c, t, a.Id) || GroupMemberships.HasBlockingPublication(c, t, a.Id)) continue;
            // The profile_url must match the account's current one, and groups awaiting
            // reconciliation wait. The lowest ordinal wins, with group_id breaking ties.
            using var sel = LocalStore.Command(c, t, @"SELECT group_id FROM CatalogJoinQueue WHERE owner=$o AND account_id=$a AND profile_url=$url AND state='Queued'
AND NOT EXISTS(SELECT 1 FROM GroupMemberships m WHERE m.account_id=$a AND m.group_id=CatalogJoinQueue.group_id AND m.needs_reconciliation=1)
ORDER BY ordinal,group_id LIMIT 1", ("$o", owner), ("$a", a.Id), ("$url", a.ProfileUrl));
            if (sel.ExecuteScalar() is not string groupId) continue;
            // Selecting and marking Running before committing means a later Claim cannot return
            // the same row. The first eligible account in GetAccounts order wins.
            LocalStore.Execute(c, t, "UPDATE CatalogJoinQueue SET state='Running' WHERE owner=$o AND account_id=$a AND group_id=$g",
                ("$o", owner), ("$a", a.Id), ("$g", groupId));
            t.Commit();
            return new CatalogJoinWork(a, groupId);
        }
        t.Commit();
        return null;
    }

    public void Finish(string owner, CatalogJoinWork work, bool needsAttention)
    {
        using var c = store.Open();
        var state = needsAttention ? "UPDATE CatalogJoinQueue SET state='Attention'" : "DELETE FROM CatalogJoinQueue";
        // Only Running rows match, so a row already flagged by Recover or cancelled is left
        // untouched.
        LocalStore.Execute(c, null, state + " WHERE owner=$o AND account_id=$a AND group_id=$g AND state='Running'",
            ("$o", owner), ("$a", work.Account.Id), ("$g", work.GroupId));
    }

    public void Defer(string owner, CatalogJoinWork work)
    {
        using var c = store.Open();
        // The ordinal is kept, so the deferred group stays first in line for that account.
        LocalStore.Execute(c, null, "UPDATE CatalogJoinQueue SET state='Queued' WHERE owner=$o AND account_id=$a AND group_id=$g AND state='Running'",
            ("$o", owner), ("$a", work.Account.Id), ("$g", work.GroupId));
    }

    public void Recover()
    {
        using var c = store.Open();
        // This covers every owner. Items interrupted mid-run become Attention, which Enqueue can
        // requeue.
        LocalStore.Execute(c, null, "UPDATE CatalogJoinQueue SET state='Attention' WHERE state='Running'");
    }

    /// <summary>取消等待中的項目。</summary>
    public int CancelWaiting(string owner)
    {
        using var c = store.Open();
        // Running and Attention rows are kept.
        return LocalStore.Execute(c, null, "DELETE FROM CatalogJoinQueue WHERE owner=$o AND state IN ('Queued','AccountHeld')", ("$o", owner));
    }

    /// <summary>移除已確認加入或待審的 Attention 項目。</summary>
    public void ClearResolved(string owner, string accountId)
    {
        using var c = store.Open();
        // Only Attention rows whose membership is confirmed and needs no reconciliation are
        // removed.
        LocalStore.Execute(c, null, @"DELETE FROM CatalogJoinQueue WHERE owner=$o AND account_id=$a AND state='Attention'
AND EXISTS(SELECT 1 FROM GroupMemberships m WHERE m.account_id=$a AND m.group_id=CatalogJoinQueue.group_id
    AND m.state IN ('Pending','Joined') AND m.needs_reconciliation=0)", ("$o", owner), ("$a", accountId));
    }
}
