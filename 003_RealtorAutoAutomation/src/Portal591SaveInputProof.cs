/*
 * Verifies, without sending anything, that an already submitted 591 sale plan has a recorded proof
 * of its earlier save that matches every piece of evidence. Check wraps CheckCore, which works
 * through a fixed chain. It reads the proof file beside the workspace and checks it against the
 * plan and the receipt bytes. It then hashes a reviewed binary, opens a read-only copy of the old
 * SQLite database to find exactly one matching draft, and confirms one matching draft in the
 * current store. Last, it compares a saved portal readback against the receipt. Any failed step
 * throws, so no partial evidence is ever returned.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

/// <summary>
/// Exact verifier for an already submitted 591 save.  An absent proof or a
/// mismatch is reported as an error and nothing is sent again.
/// </summary>
public static class Portal591SaveInputProof
{
    private const string ReviewedAssemblySha256 = "2A481F13BE87B2B401F5C84904F7C23751B5321B5D9B583E11DF0DF8A715CB0D";
    private const string ReviewedCompleteErrorSha256 = "C06E3AD3C62E1B468BC6D2CE2AA9561538E0581B225E8D885CAE215DC9711497";

    /// <summary>
    /// Proof location is derived only from the workspace and plan id, so each plan has at most one
    /// proof file.
    /// </summary>
    public static string PathFor(LocalStore store, Guid planId) =>
        Path.Combine(store.Workspace, "portal-backfill", "591",
            $"{planId}.save-input-not-dispatched.json");

    /// <summary>
    /// Returns the checked evidence together with the readback's inventory and editor snapshots.
    /// </summary>
    public static Portal591CheckedSaveInput Check(
        LocalStore store, PortalDraftPlan plan, byte[] originalReceipt, DateTimeOffset now)
    {
        try
        {
            return CheckCore(store, plan, originalReceipt, now);
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException
            or SqliteException or ArgumentException or FormatException or KeyNotFoundException
            or OverflowException)
        {
            // Only the listed exception types are rewrapped; Require's own
            // InvalidOperationException is outside the filter and passes through unchanged.
            throw new InvalidOperationException(
                "原儲存輸入的證據尚未完整核對，仍只能查證，這次沒有再次送出。", ex);
        }
    }

    private static Portal591CheckedSaveInput CheckCore(
        LocalStore store, PortalDraftPlan plan, byte[] originalReceipt, DateTimeOffset now)
    {
        string Hash(byte[] bytes) =>
            Convert.ToHexString(SHA256.HashData(bytes));
        // Resolves a proof-supplied relative path and demands it stay inside the workspace;
        // appending a separator stops a sibling such as "workspace2" from passing the prefix test,
        // and "..\x" resolving outside is rejected.
        string Portal(string relative)
        {
            Require(!string.IsNullOrWhiteSpace(relative) && !Path.IsPathFullyQualified(relative));
            var path = Path.GetFullPath(Path.Combine(store.Workspace, relative));
            Require(path.StartsWith(Path.TrimEndingDirectorySeparator(store.Workspace) +
                Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
            return path;
        }
        bool SameHash(string? err, string fee) =>
            string.Equals(err, fee, StringComparison.OrdinalIgnoreCase);

        byte[] ReadBounded(string path)
        {
            using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Zero-byte and over 20 MiB files are rejected before allocating; FileShare.Read
            // blocks writers while the bytes are read.
            if (input.Length is <= 0 or > 20 * 1024 * 1024)
                throw new InvalidDataException("證據檔大小不符。");
            var raw = new byte[checked((int)input.Length)]; input.ReadExactly(raw); return raw;
        }

        var proofPath = PathFor(store, plan.Id);
        var proofBytes = ReadBounded(proofPath);
        // The proof itself gets a tighter 64 KiB cap, and the strict decoder throws on invalid
        // UTF-8.
        Require(proofBytes.Length <= 65_536);
        var proof = DataJson.Deserialize<Portal591HistoricalSaveProof>(
            new UTF8Encoding(false, true).GetString(proofBytes));
        // Plans never continued fall back to their submission time as the lower bound for later
        // timestamps.
        var continuedAt = plan.ContinuedAt ?? plan.SubmittedAt;
        // The original worker session must have closed after continuation and before review, and
        // its process must no longer be running.
        Require(plan.Identity.Portal == PropertyPortal.Sale591 &&
            plan.State == PortalDraftState.Submitted &&
            plan.SubmittedAt.HasValue && plan.ConfirmedAt.HasValue &&
            plan.ExistingId is not null && plan.ExternalId == plan.ExistingId &&
            proof.SchemaVersion == 1 && proof.PlanId == plan.Id &&
            SameHash(Hash(originalReceipt), proof.OriginalReceiptSha256) && proof.ReviewedAt <= now &&
            proof.OriginalSessionClosedAt >= continuedAt && proof.OriginalSessionClosedAt <= proof.ReviewedAt &&
            proof.OriginalWorkerPid > 0 && !ProcessIsRunning(proof.OriginalWorkerPid));

        using var receipt = JsonDocument.Parse(originalReceipt);
        var value = receipt.RootElement;
        Require(value.GetProperty("planId").GetGuid() == plan.Id &&
            value.GetProperty("contentHash").GetString() == plan.ContentHash &&
            value.GetProperty("saveAttempted").GetBoolean());
        // The proof's recorded binary hash must equal the reviewed constant, and the file on disk
        // must hash to it too.
        var assemblyPath = Portal(proof.HistoricalAssemblyPath);
        var assembly = ReadBounded(assemblyPath);
        Require(SameHash(proof.HistoricalAssemblySha256, ReviewedAssemblySha256) &&
            SameHash(Hash(assembly), ReviewedAssemblySha256));
        var sourcePath = Portal(proof.HistoricalSourcePath);
        var source = ReadBounded(sourcePath);
        // Checks the SQLite header magic and a 4096-byte page size, then confines the tail to one
        // page within the header's page count; offset 8190 with length 4 spans pages 1 and 2 and
        // is rejected.
        Require(SameHash(Hash(source), proof.HistoricalSourceSha256) && source.Length >= 100 &&
            source.AsSpan(0, 16).SequenceEqual("SQLite format 3\0"u8) &&
            BinaryPrimitives.ReadUInt16BigEndian(source.AsSpan(16, 2)) == 4_096 &&
            proof.TailOffset >= 0 && proof.TailLength is > 0 and <= 4_096 &&
            proof.TailOffset <= source.LongLength - proof.TailLength &&
            proof.TailOffset / 4_096 == (proof.TailOffset + proof.TailLength - 1) / 4_096 &&
            proof.TailOffset + proof.TailLength <=
                BinaryPrimitives.ReadUInt32BigEndian(source.AsSpan(28, 4)) * 4_096L);
        var tail = source.AsSpan(checked((int)proof.TailOffset), proof.TailLength).ToArray();
        // The tail is the end of a stored JSON record, from the sourceHash key to the closing
        // brace; prefixing "{" below turns it into a parseable object.
        Require(SameHash(Hash(tail), proof.TailSha256) &&
            tail.AsSpan().StartsWith("\"sourceHash\":"u8) && tail[^1] == (byte)'}');
        var targetFragment = "{" + new UTF8Encoding(false, true).GetString(tail);
        using var target = JsonDocument.Parse(targetFragment);
        var tv = target.RootElement;
        Require(MatchesPlan(tv, plan) && JsonSerializer.Deserialize<PortalDraftState>(
            tv.GetProperty("state"), DataJson.Options) == PortalDraftState.Submitted);
        var error = tv.GetProperty("error").GetString() ?? "";
        // The stored error text must be under 1900 characters and hash exactly to the reviewed
        // value.
        Require(error.Length < 1_900 && SameHash(Hash(Encoding.UTF8.GetBytes(error)), ReviewedCompleteErrorSha256));

        // Pooling is off so disposal releases the file before it is hashed again.
        using (var historical = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = sourcePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false
        }.ToString()))
        {
            historical.Open();
            using var quick = LocalStore.Command(historical, null, "PRAGMA quick_check");
            // quick_check returns the single row "ok" only when the database passes.
            Require(quick.ExecuteScalar()?.ToString() == "ok");
            using var rows = LocalStore.Command(historical, null, "SELECT data_json FROM PortalDrafts");
            using var reader = rows.ExecuteReader();
            var matches = new List<Guid>();
            while (reader.Read())
            {
                using var candidate = JsonDocument.Parse(reader.GetString(0));
                if (MatchesPlan(candidate.RootElement, plan))
                    matches.Add(candidate.RootElement.GetProperty("id").GetGuid());
            }
            // Exactly one historical draft may match the plan's fields, and it must carry the
            // plan's own id; duplicates fail.
            Require(matches.Count == 1 && matches[0] == plan.Id);
        }
        // Re-hashing after the query confirms the source file was not altered while open.
        Require(SameHash(Hash(ReadBounded(sourcePath)), proof.HistoricalSourceSha256));
        // The current store must hold exactly one draft with the same hashes, timestamps and ids.
        Require(new PortalDrafts(store).All().Count(p =>
            p.SourceHash == plan.SourceHash && p.ContentHash == plan.ContentHash &&
            p.PreparedAt == plan.PreparedAt && p.ConfirmedAt == plan.ConfirmedAt &&
            p.SubmittedAt == plan.SubmittedAt && p.ExternalId == plan.ExternalId &&
            p.ContinuedAt == plan.ContinuedAt && p.ExistingId == plan.ExistingId) == 1);
        new PortalDrafts(store).ValidateSaveResolutionSource(plan.Id);

        var unappliedPath = Portal(proof.UnappliedReadbackPath);
        var unappliedBytes = ReadBounded(unappliedPath);
        Require(SameHash(Hash(unappliedBytes), proof.UnappliedReadbackSha256));
        using var unapplied = JsonDocument.Parse(unappliedBytes);
        var readback = unapplied.RootElement;
        var appliedAt = readback.GetProperty("at").GetDateTimeOffset();
        // The readback must be read-only, belong to this plan, fall between continuation and
        // review, and list the receipt's photo URLs in the same order.
        Require(readback.GetProperty("readOnly").GetBoolean() && readback.GetProperty("planId").GetGuid() == plan.Id &&
            readback.GetProperty("saveAttempted").GetBoolean() && appliedAt >= continuedAt && appliedAt <= proof.ReviewedAt &&
            readback.GetProperty("recordedPhotoUrls").EnumerateArray().Select(x => x.GetString())
                .SequenceEqual(value.GetProperty("photoUrls").EnumerateArray().Select(x => x.GetString()), StringComparer.Ordinal));
        var before = DataJson.Deserialize<Portal591InventorySnapshot>(value.GetProperty("before").GetRawText());
        var after = DataJson.Deserialize<Portal591InventorySnapshot>(readback.GetProperty("after").GetRawText());
        var actual = DataJson.Deserialize<Portal591EditorSnapshot>(readback.GetProperty("actual").GetRawText());
        // The broker must match the receipt, the inventory must be unchanged from before the save,
        // and the editor must show the existing listing with no photos.
        Require(after.BrokerId == value.GetProperty("brokerId").GetString() &&
            SameInventory(before, after) && actual.Id == plan.ExistingId && actual.PhotoUrls.Length == 0);

        // The returned evidence records the hash of the exact proof bytes that were checked.
        return new Portal591CheckedSaveInput(new PortalSaveInputEvidence(
            proof.OriginalReceiptSha256, Hash(proofBytes), plan.SourceHash, plan.ContentHash,
            plan.SubmittedAt.Value, plan.ContinuedAt, proof.ReviewedAt), after, actual);
    }

    /// <summary>
    /// Items are sorted by id before hashing, so the comparison ignores item order but not item
    /// content.
    /// </summary>
    public static bool SameInventory(Portal591InventorySnapshot left, Portal591InventorySnapshot right) =>
        left.BrokerId == right.BrokerId && left.Points == right.Points &&
        DataJson.Hash(left.Items.OrderBy(i => i.Id, StringComparer.Ordinal).ToArray()) ==
        DataJson.Hash(right.Items.OrderBy(i => i.Id, StringComparer.Ordinal).ToArray());

    /// <summary>
    /// Photo URLs compare in order, while editor values are sorted by key before hashing.
    /// </summary>
    public static bool SameEditor(Portal591EditorSnapshot left, Portal591EditorSnapshot right) =>
        left.Id == right.Id && left.PhotoUrls.SequenceEqual(right.PhotoUrls, StringComparer.Ordinal) &&
        DataJson.Hash(left.Values.OrderBy(p => p.Key, StringComparer.Ordinal).ToArray()) ==
        DataJson.Hash(right.Values.OrderBy(p => p.Key, StringComparer.Ordinal).ToArray());

    /// <summary>
    /// Every field is compared to the plan; a missing key makes GetProperty throw
    /// KeyNotFoundException, which Check rewraps.
    /// </summary>
    private static bool MatchesPlan(JsonElement value, PortalDraftPlan plan)
    {
        // A JSON null maps to a null date so it equals an unset plan timestamp.
        DateTimeOffset? Date(JsonElement f, string key) =>
            f.GetProperty(key).ValueKind == JsonValueKind.Null
                ? null : f.GetProperty(key).GetDateTimeOffset();
        return value.GetProperty("sourceHash").GetString() == plan.SourceHash &&
            value.GetProperty("contentHash").GetString() == plan.ContentHash &&
            Date(value, "preparedAt") == plan.PreparedAt &&
            value.GetProperty("existingId").GetString() == plan.ExistingId &&
            Date(value, "confirmedAt") == plan.ConfirmedAt &&
            Date(value, "submittedAt") == plan.SubmittedAt &&
            value.GetProperty("externalId").GetString() == plan.ExternalId &&
            Date(value, "continuedAt") == plan.ContinuedAt;
    }

    private static bool ProcessIsRunning(int id)
    {
        try
        {
            using var process = Process.GetProcessById(id);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            // No process with this id exists, so it counts as not running.
            return false;
        }
        catch (Win32Exception)
        {
            // When the process state cannot be read, it is treated as running, which fails the
            // proof check.
            return true;
        }
        catch (InvalidOperationException)
        {
            return true;
        }
    }

    internal static void Require(bool condition)
    {
        if (!condition) throw new InvalidOperationException("原儲存輸入的證據與這筆作業不符，仍只能查證。");
    }
}
