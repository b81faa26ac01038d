/*
 * The share tasks that an automated property still has queued for one account, seen from the
 * native share picker: for each group that the picker offered, the open Share task of that
 * snapshot's plan and the jitter it was queued with.
 */
namespace RealtorAuto.Core;

public sealed class NativePickerQueue(LocalStore store)
{
    public sealed record Option(Guid TaskId, string GroupId, int JitterSeconds);

    public Dictionary<string, Option> ObservedOptions(Guid propertyId, Guid snapshotId, string accountId,
        string listingId, DateTimeOffset now, string[] observedGroups)
    {
        var offered = observedGroups.ToHashSet(StringComparer.Ordinal);
        var options = new Dictionary<string, Option>(StringComparer.Ordinal);
        using var db = store.Open();
        using var command = LocalStore.Command(db, null, """
            SELECT t.id,t.group_id,t.jitter_seconds FROM TaskQueue t JOIN PublicationPlans p ON p.id=t.plan_id
            WHERE p.snapshot_id=$s AND p.account_id=$a AND t.kind='Share' AND t.group_id IS NOT NULL
                AND t.state IN ('Queued','AccountHeld') ORDER BY t.not_before,t.id
            """, ("$s", snapshotId.ToString()), ("$a", accountId));
        using var reader = command.ExecuteReader();
        while (reader.Read())
            if (offered.Contains(reader.GetString(1)) && !options.ContainsKey(reader.GetString(1)))
                options[reader.GetString(1)] = new Option(Guid.Parse(reader.GetString(0)), reader.GetString(1), reader.GetInt32(2));
        return options;
    }
}
