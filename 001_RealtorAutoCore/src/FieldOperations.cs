/*
 * Keeps per-member field documents and local photo paths in two SQLite tables created on
 * construction. A local edit stores the JSON with a fresh mutation id, marking the row pending.
 * Acknowledge clears that id only if it still matches the one sent. Receive overwrites rows with
 * nothing pending, and parks differing-version cloud JSON as a conflict on pending rows. Resolve
 * settles a conflict by taking the cloud copy or by keeping the local copy restamped for
 * resending.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace RealtorAuto.Core;

/// <summary>
/// MemberId comes from the query argument, not the row; a non-null MutationId means a local edit
/// still awaits acknowledgement.
/// </summary>
public sealed record DesktopFieldRecord(string MemberId, Guid Id, string Json, long Version,
    Guid? MutationId, string? ConflictJson, string? Error)
{
    public bool Pending => MutationId is not null;
}

public sealed class DesktopFieldSyncStore
{
    readonly LocalStore store;

    public DesktopFieldSyncStore(LocalStore store)
    {
        this.store = store;
        using var connection = store.Open();
        // Composite keys give each member their own copy of a document or photo path.
        LocalStore.Execute(connection, null, """
CREATE TABLE IF NOT EXISTS FieldDocuments(member_id TEXT NOT NULL,id TEXT NOT NULL,json TEXT NOT NULL,
  version INTEGER NOT NULL,mutation_id TEXT,conflict_json TEXT,error TEXT,PRIMARY KEY(member_id,id));
CREATE TABLE IF NOT EXISTS FieldLocalMedia(member_id TEXT NOT NULL,property_id TEXT NOT NULL,photo_id TEXT NOT NULL,
  path TEXT NOT NULL,PRIMARY KEY(member_id,property_id,photo_id));
""");
    }

    public IReadOnlyList<DesktopFieldRecord> All(string member)
    {
        using var connection = store.Open();
        using var command = LocalStore.Command(connection, null,
            "SELECT id,json,version,mutation_id,conflict_json,error FROM FieldDocuments WHERE member_id=$m",
            ("$m", member));
        using var reader = command.ExecuteReader();
        var result = new List<DesktopFieldRecord>();
        while (reader.Read()) result.Add(new DesktopFieldRecord(member, Guid.Parse(reader.GetString(0)), reader.GetString(1), reader.GetInt64(2),
            reader.IsDBNull(3) ? null : Guid.Parse(reader.GetString(3)), reader.IsDBNull(4) ? null : reader.GetString(4),
            reader.IsDBNull(5) ? null : reader.GetString(5)));
        return result;
    }

    /// <summary>
    /// Filters all the member's rows in memory; the primary key rules out duplicates, so
    /// SingleOrDefault will not throw.
    /// </summary>
    public DesktopFieldRecord? Get(string member, Guid id) =>
        All(member).SingleOrDefault(r => r.Id == id);

    /// <summary>
    /// Searches across all members, unlike the other lookups.
    /// </summary>
    public bool Contains(Guid id)
    {
        using var connection = store.Open();
        using var command = LocalStore.Command(connection, null,
            "SELECT 1 FROM FieldDocuments WHERE id=$id LIMIT 1", ("$id", id.ToString()));
        return command.ExecuteScalar() is not null;
    }

    public void Edit(string member, Guid id, string json)
    {
        // Parsing only validates; malformed JSON throws before anything is written.
        using var document = JsonDocument.Parse(json);
        using var connection = store.Open();
        using var tx = connection.BeginTransaction();
        using var read = LocalStore.Command(connection, tx,
            "SELECT version,conflict_json FROM FieldDocuments WHERE member_id=$m AND id=$id",
            ("$m", member), ("$id", id.ToString()));
        // The version only feeds the insert branch, where no row exists, so it stays 0; the update
        // branch leaves version untouched.
        var version = 0L;
        using (var reader = read.ExecuteReader()) if (reader.Read()) version = reader.GetInt64(0);
        // Each edit gets a new mutation id, so an acknowledgement of an earlier send stops
        // matching.
        LocalStore.Execute(connection, tx, """
INSERT INTO FieldDocuments VALUES($m,$id,$j,$v,$mutation,NULL,NULL)
ON CONFLICT(member_id,id) DO UPDATE SET json=$j,mutation_id=$mutation,error=NULL;
""", ("$m", member), ("$id", id.ToString()), ("$j", json), ("$v", version), ("$mutation", Guid.NewGuid().ToString()));
        tx.Commit();
    }

    public void Acknowledge(string member, Guid id, Guid sentMutation, string json, long version)
    {
        using var connection = store.Open();
        using var tx = connection.BeginTransaction();
        // Example: send mutation A, then edit to B; an ack of A at version 5 keeps B's JSON,
        // writes 5 into the column and $.version, and leaves B pending.
        LocalStore.Execute(connection, tx, """
UPDATE FieldDocuments SET json=CASE WHEN mutation_id=$mutation THEN $j ELSE json_set(json,'$.version',$v) END,
  version=$v,mutation_id=CASE WHEN mutation_id=$mutation THEN NULL ELSE mutation_id END,error=NULL
WHERE member_id=$m AND id=$id;
""", ("$m", member), ("$id", id.ToString()), ("$mutation", sentMutation.ToString()), ("$j", json), ("$v", version));
        tx.Commit();
    }

    public void Receive(string member, Guid id, string json, long version)
    {
        using var connection = store.Open();
        using var tx = connection.BeginTransaction();
        // Example: a pending row at version 3 receiving version 4 keeps its JSON and version and
        // stores the cloud JSON in conflict_json; receiving version 3 changes nothing.
        LocalStore.Execute(connection, tx, """
INSERT INTO FieldDocuments VALUES($m,$id,$j,$v,NULL,NULL,NULL)
ON CONFLICT(member_id,id) DO UPDATE SET
  conflict_json=CASE WHEN mutation_id IS NOT NULL AND version!=$v THEN $j ELSE conflict_json END,
  json=CASE WHEN mutation_id IS NULL THEN $j ELSE json END,
  version=CASE WHEN mutation_id IS NULL THEN $v ELSE version END;
""", ("$m", member), ("$id", id.ToString()), ("$j", json), ("$v", version));
        tx.Commit();
    }

    public void Error(string member, Guid id, string message, string? conflict = null)
    {
        using var connection = store.Open();
        // A null conflict leaves any stored conflict_json in place.
        LocalStore.Execute(connection, null,
            "UPDATE FieldDocuments SET error=$e,conflict_json=COALESCE($c,conflict_json) WHERE member_id=$m AND id=$id",
            ("$m", member), ("$id", id.ToString()), ("$e", message), ("$c", conflict));
    }

    public void ClearError(string member, Guid id)
    {
        using var connection = store.Open();
        // Errors on conflicted rows survive, so only Resolve clears them.
        LocalStore.Execute(connection, null,
            "UPDATE FieldDocuments SET error=NULL WHERE member_id=$m AND id=$id AND conflict_json IS NULL",
            ("$m", member), ("$id", id.ToString()));
    }

    public void Resolve(string member, Guid id, bool useCloud, string cloudJson, long cloudVersion)
    {
        using var connection = store.Open();
        // Keeping local sets a fresh mutation, so the local JSON at the cloud version is pending
        // again; taking cloud leaves nothing pending.
        LocalStore.Execute(connection, null, """
UPDATE FieldDocuments SET json=CASE WHEN $use=1 THEN $j ELSE json_set(json,'$.version',$v) END,version=$v,
  mutation_id=CASE WHEN $use=1 THEN NULL ELSE $mutation END,conflict_json=NULL,error=NULL
WHERE member_id=$m AND id=$id;
""", ("$m", member), ("$id", id.ToString()), ("$use", useCloud ? 1 : 0), ("$j", cloudJson),
        ("$v", cloudVersion), ("$mutation", Guid.NewGuid().ToString()));
    }

    public void Media(string member, Guid property, Guid photo, string path)
    {
        using var connection = store.Open();
        // Registering the same photo again replaces its path.
        LocalStore.Execute(connection, null, """
INSERT INTO FieldLocalMedia VALUES($m,$p,$id,$path)
ON CONFLICT(member_id,property_id,photo_id) DO UPDATE SET path=$path;
""", ("$m", member), ("$p", property.ToString()), ("$id", photo.ToString()), ("$path", path));
    }

    public string? Media(string member, Guid property, Guid photo)
    {
        using var connection = store.Open();
        using var command = LocalStore.Command(connection, null,
            "SELECT path FROM FieldLocalMedia WHERE member_id=$m AND property_id=$p AND photo_id=$id",
            ("$m", member), ("$p", property.ToString()), ("$id", photo.ToString()));
        // Null when no path is recorded.
        return command.ExecuteScalar() as string;
    }
}
