/*
 * Computes and records how widely each verified listing has been shared to groups. ReadCoverage
 * combines local posts and send clicks with the last stored seller-page range. Observe stores
 * seller-page ranges, matching rows that lack an id by normalized title and price when a complete
 * inventory is supplied. StartInventoryRead limits these reads to one per account per local day by
 * advancing the scan time only when it falls before today's start.
 */
using System.Text;
using Microsoft.Data.Sqlite;

namespace RealtorAuto.Core;

/// <summary>
/// Observe skips a row whose Minimum is negative or whose Maximum is below Minimum.
/// </summary>
public sealed record SellerGroupCount(
    string? ListingId, string Title, long Price, int Minimum, int Maximum);

/// <summary>Read-only Seller metadata; success coverage alone never becomes exact.</summary>
public sealed class MarketplaceGroupCounts(LocalStore store)
{
    /// <summary>
    /// Visible maps listing ids to their coverage, and Known maps property ids to the largest
    /// coverage among their listings.
    /// </summary>
    public (Dictionary<Guid, int> Known, Dictionary<string, int> Visible) ReadCoverage()
    {
        Dictionary<Guid, int> known = [];
        Dictionary<string, int> visible = [];
        using SqliteConnection db = store.Open();
        // Group posts carry sent_at 0, so they never count as newer than an observation. A
        // listing's figure is the larger of its distinct destinations and the stored minimum plus
        // distinct groups clicked after that observation: a minimum of 3 with two later clicks to
        // new groups gives 5.
        const string sql =
            """
            WITH destinations AS (
              SELECT p.listing_id,p.group_id,0 AS sent_at FROM GroupPosts p WHERE p.state!='Deleted'
              UNION ALL
              SELECT s.listing_id,i.group_id,f.clicked_at FROM ShareReceiptSources s
              JOIN FacebookSendClicks f ON f.intent_id=s.intent_id JOIN ActionIntents i ON i.id=s.intent_id
              WHERE i.group_id IS NOT NULL AND NOT EXISTS (
                SELECT 1 FROM GroupPosts p WHERE p.state='Deleted' AND p.post_url=i.evidence_url)
            ), by_property AS (
              SELECT l.property_id,COUNT(DISTINCT d.group_id) AS known FROM MarketplaceListings l
              JOIN destinations d ON l.id=d.listing_id WHERE l.state='Verified' GROUP BY l.property_id
            )
            SELECT l.property_id,l.id,COALESCE(p.known,0),MAX(COUNT(DISTINCT d.group_id),
              COALESCE(o.min_groups,0)+COUNT(DISTINCT CASE WHEN d.sent_at>COALESCE(o.observed_at,0) THEN d.group_id END))
            FROM MarketplaceListings l LEFT JOIN destinations d ON d.listing_id=l.id
            LEFT JOIN MarketplaceGroupCounts o ON o.listing_id=l.id LEFT JOIN by_property p ON p.property_id=l.property_id
            WHERE l.state='Verified' GROUP BY l.id
            """;
        using SqliteCommand command = LocalStore.Command(db, null, sql);
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            Guid property = Guid.Parse(reader.GetString(0));
            int total = reader.GetInt32(3);
            visible[reader.GetString(1)] = total;
            // A property keeps the maximum over its listings and its property-wide distinct group
            // count.
            known[property] = Math.Max(known.GetValueOrDefault(property), Math.Max(total, reader.GetInt32(2)));
        }
        return (known, visible);
    }
    public bool StartInventoryRead(string account, DateTimeOffset now)
    {
        using SqliteConnection db = store.Open();
        // Returns true when the account has no scan or its last scan predates the local day's
        // start. A second call on the same day changes no row and returns false.
        return LocalStore.Execute(db, null,
            """
            INSERT INTO MarketplaceGroupCountScans VALUES($a,$now) ON CONFLICT(account_id) DO UPDATE SET scanned_at=excluded.scanned_at
            WHERE scanned_at<$start
            """, ("$a", account), ("$now", LocalStore.Ms(now)), ("$start", LocalStore.Ms(TaiwanClock.DayRange(now).Start))) == 1;
    }

    public void Observe(string account, IReadOnlyCollection<SellerGroupCount> rows, DateTimeOffset at,
        bool completeInventory = false)
    {
        // Empty input opens no connection.
        if (rows.Count == 0) return;
        using SqliteConnection db = store.Open();
        using SqliteTransaction tx = db.BeginTransaction();
        var matches = new Dictionary<(string Title, long Price), HashSet<string>>();
        // The inventory is loaded only when it is complete and some row lacks an id, because
        // partial pages cannot show that a title match is unique.
        if (completeInventory && rows.Any(row => row.ListingId is null))
        {
            const string inventory =
                """
                SELECT l.id,s.data_json,t.title FROM MarketplaceListings l JOIN PublicationSnapshots s ON s.id=l.snapshot_id
                LEFT JOIN MarketplaceImportTitles t ON t.listing_id=l.id WHERE l.account_id=$a AND l.state='Verified'
                """;
            using SqliteCommand sql = LocalStore.Command(db, tx, inventory, ("$a", account));
            using SqliteDataReader reader = sql.ExecuteReader();
            while (reader.Read())
            {
                PublicationSnapshot saved = DataJson.Deserialize<PublicationSnapshot>(reader.GetString(1));
                // Both the snapshot title and any imported title are indexed. With no imported
                // title, the key repeats and the set absorbs the duplicate.
                foreach (string title in new[] { saved.Title,
                    reader.IsDBNull(2) ? saved.Title : reader.GetString(2) })
                {
                    var key = (Norm(title), saved.PriceYuan);
                    if (!matches.TryGetValue(key, out HashSet<string>? ids)) matches[key] = ids = [];
                    ids.Add(reader.GetString(0));
                }
            }
        }
        // Counts seller rows per key, so two rows with the same title and price make that key
        // ambiguous.
        Dictionary<(string Title, long Price), int> titleMatches = rows
            .GroupBy(r => (Title: Norm(r.Title), r.Price)).ToDictionary(g => g.Key, g => g.Count());
        foreach (SellerGroupCount row in rows)
        {
            if (row.Minimum < 0 || row.Maximum < row.Minimum) continue;
            string? listing = row.ListingId;
            if (listing is null)
            {
                var key = (Norm(row.Title), row.Price);
                // Skips the row unless exactly one seller row and exactly one listing share its
                // key.
                if (titleMatches[key] != 1 || !matches.TryGetValue(key, out HashSet<string>? ids) || ids.Count != 1) continue;
                listing = ids.Single();
            }
            const string observe =
                """
                INSERT INTO MarketplaceGroupCounts SELECT id,$lo,$hi,$at FROM MarketplaceListings
                WHERE id=$id AND account_id=$a AND state='Verified'
                ON CONFLICT(listing_id) DO UPDATE SET min_groups=excluded.min_groups,max_groups=excluded.max_groups,observed_at=excluded.observed_at
                WHERE excluded.observed_at>=observed_at
                """;
            // The listing is selected by account and verified state, so an id from another account
            // writes nothing. An existing count is replaced only by an equal or newer observation.
            LocalStore.Execute(db, tx, observe, ("$id", listing), ("$a", account),
                ("$lo", row.Minimum), ("$hi", row.Maximum), ("$at", LocalStore.Ms(at)));
        }
        tx.Commit();
    }
    /// <summary>
    /// Applies NFKC and then removes whitespace, so full-width "Ａ Ｂ" becomes "AB".
    /// </summary>
    internal static string Norm(string value) => string.Concat(value.Normalize(NormalizationForm.FormKC)
        .Where(ch => !char.IsWhiteSpace(ch)));
}
