/*
 * Turns verified activity in the local SQLite store into experience points, a level from 1 to 99
 * and badge progress. Refresh copies qualifying rows from brand, property and action tables into
 * AchievementEvents, which carry XP, and MonsterEvents, which only count. It then totals both
 * tables inside one transaction. The other public methods each write a single event on their own
 * connection, with keys built from source identifiers so INSERT OR IGNORE can skip repeats.
 */
using Microsoft.Playwright;
using System.Text.Json;

namespace RealtorAuto.Core;

public sealed record AchievementBadge(string Name, string Description, int Current, int Target)
{
    /// <summary>
    /// The shown count is capped at the target, so 3 of 10 shares reads 3 / 10 until the badge
    /// unlocks.
    /// </summary>
    public bool Unlocked => Current >= Target;
    public string Progress => Unlocked ? "已解鎖" : $"{Math.Min(Current, Target)} / {Target}";
}

public sealed record AchievementProgress(int Xp, int Level, int LevelXp, int NextLevelXp, AchievementBadge[] Badges,
    int TotalPosts = 0)
{
    public bool Mature => TotalPosts >= 10000;
    public string PostCountLabel =>
        $"累積 {TotalPosts:N0} 篇已確認貼文";
    public string Label => $"Lv.{Level} · {Xp:N0} 經驗值";
    /// <summary>
    /// With LevelXp 50 and NextLevelXp 300 this reports 250 more points to the next level.
    /// </summary>
    public string Next => Level != 99 ? $"再 {NextLevelXp - LevelXp:N0} 經驗值升到 Lv.{Level + 1}" : "已達最高等級";
}

public sealed class Achievements
{
    private LocalStore store;
    public Achievements(LocalStore store) => this.store = store;

    /// <summary>Adds every verified event, then computes the level ladder and badges.</summary>
    public AchievementProgress Refresh()
    {
        using var c = store.Open();
        // Passing false for deferred takes the write lock at once, and if anything below throws
        // before Commit, disposing the transaction rolls back the inserted events.
        using var tx = c.BeginTransaction(false);
        // Each source row maps to one key, so repeated refreshes add nothing new, given a unique
        // key column; publishes and shares count only with both an external id and an evidence
        // URL, and timeline posts go to MonsterEvents without XP.
        LocalStore.Execute(c, tx, """
            INSERT OR IGNORE INTO AchievementEvents
            SELECT 'brand:ready','Brand',80,$now FROM BrandProfile;
            INSERT OR IGNORE INTO AchievementEvents
            SELECT 'property:'||id,'Property',30,updated_at FROM Properties
            WHERE json_array_length(data_json,'$.originalPhotos')>0;
            INSERT OR IGNORE INTO AchievementEvents
            SELECT 'publish:'||external_id,'Publish',80,created_at FROM ActionIntents
            WHERE kind='Publish' AND state='Verified' AND external_id IS NOT NULL AND evidence_url IS NOT NULL;
            INSERT OR IGNORE INTO AchievementEvents
            SELECT 'share:'||evidence_url,'Share',25,created_at FROM ActionIntents
            WHERE kind='Share' AND state='Verified' AND external_id IS NOT NULL AND evidence_url IS NOT NULL;
            INSERT OR IGNORE INTO MonsterEvents
            SELECT 'timeline:post:'||json_extract(data_json,'$.postUrl'),'TimelinePost',created_at FROM TimelineActions
            WHERE kind='Publish' AND state='Verified' AND json_extract(data_json,'$.postUrl') IS NOT NULL;
            """, ("$now", LocalStore.Ms(DateTimeOffset.UtcNow)));
        var values = new Dictionary<string, int>();
        int xp = 0;
        using (var command = LocalStore.Command(c, tx, "SELECT kind,COUNT(*),SUM(xp) FROM AchievementEvents GROUP BY kind"))
        using (var reader = command.ExecuteReader())
            while (reader.Read())
            {
                values[reader.GetString(0)] = reader.GetInt32(1);
                // Checked arithmetic turns an XP overflow into an exception instead of a wrapped
                // total.
                xp = checked(xp + reader.GetInt32(2));
            }
        // Counts merge into the same dictionary, so a kind present in both tables keeps the
        // MonsterEvents count.
        using (var command = LocalStore.Command(c, tx, "SELECT kind,COUNT(*) FROM MonsterEvents GROUP BY kind"))
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                values[reader.GetString(0)] = reader.GetInt32(1);
        tx.Commit();
        // For 350 XP the loop passes Threshold(2)=100 and Threshold(3)=300 but not
        // Threshold(4)=600, giving level 3.
        int level = 1;
        while (level < 99 && xp >= Threshold(level + 1)) level++;
        int posts = values.GetValueOrDefault("Publish") + values.GetValueOrDefault("Share")
            + values.GetValueOrDefault("TimelinePost") + values.GetValueOrDefault("SocialPost");
        // At level 99 NextLevelXp equals LevelXp, floored at 1, so the bar reads full.
        return new(xp, level, xp - Threshold(level), level == 99 ? Math.Max(1, xp - Threshold(level))
            : Threshold(level + 1) - Threshold(level),
            [new("整裝出發", "完整儲存刊登品牌資料", values.GetValueOrDefault("Brand"), 1),
             new("第一間好房", "建立一筆含照片的物件", values.GetValueOrDefault("Property"), 1),
             new("刊登起步", "一筆 Marketplace 刊登已確認成功", values.GetValueOrDefault("Publish"), 1),
             new("泡泡出發", "第一篇社團分享已確認成功", values.GetValueOrDefault("Share"), 1),
             new("穩健推廣", "累計十篇已確認的社團分享", values.GetValueOrDefault("Share"), 10),
             new("用心回報", "匯出一份屋主工作報告", values.GetValueOrDefault("Report"), 1),
             new("成熟進化", "累積一萬篇已確認的刊登與貼文", posts, 10000)
             ],
            posts);
    }

    public void RecordSocialPost(SocialJobInfo job)
    {
        // Only verified jobs with a post id and a URL count, and the key uses the canonical URL
        // rather than the raw one.
        if (job.State != SocialJobState.Verified || string.IsNullOrWhiteSpace(job.PostId) || job.PostUrl == null) return;
        var url = SocialUrls.Canonical(job.Platform, job.PostUrl, job.Username);
        using var c = store.Open();
        LocalStore.Execute(c, null, "INSERT OR IGNORE INTO MonsterEvents VALUES($key,'SocialPost',$at)",
            new("$key", $"social-post:{job.Platform}:{url}"), new("$at", LocalStore.Ms(DateTimeOffset.UtcNow)));
    }

    public bool ClaimEvolutionCelebration()
    {
        using var c = store.Open();
        // Returns true only on the call that inserts the row, because once the key exists the
        // insert affects no rows.
        return LocalStore.Execute(c, null, """
            INSERT OR IGNORE INTO MonsterEvents
            SELECT 'monster:mature','Evolution',$at
            WHERE (SELECT COUNT(*) FROM AchievementEvents WHERE kind IN ('Publish','Share'))+
                  (SELECT COUNT(*) FROM MonsterEvents WHERE kind IN ('TimelinePost','SocialPost'))>=10000
            """, ("$at", LocalStore.Ms(DateTimeOffset.UtcNow))) == 1;
    }

    /// <summary>
    /// The key holds the property and the day, so each property earns report XP at most once per
    /// day.
    /// </summary>
    public void RecordReport(Guid propertyId, DateOnly day) =>
        Record("Report", $"{propertyId}:{day:yyyy-MM-dd}", 20);

    private void Record(string kind, string key, int xp)
    {
        using var c = store.Open();
        LocalStore.Execute(c, null, "INSERT OR IGNORE INTO AchievementEvents VALUES($key,$kind,$xp,$at)",
            new("$key", $"{kind}:{key}"), new("$kind", kind), new("$xp", xp),
            new("$at", LocalStore.Ms(DateTimeOffset.UtcNow)));
    }

    // Cumulative level thresholds: 50n(n-1), i.e. 0, 100, 300, 600, ...
    private static int Threshold(int level) => 50 * (level - 1) * level;
}

/// <summary>
/// Describes one batch of group shares sent from an account, with the group count and a short
/// reason.
/// </summary>
public sealed record GroupShareSendBatch(
    DateTimeOffset ClickedAt,
    string AccountId,
    string Title,
    int GroupCount,
    string ShortReason);
