/*
 * Checks a recheck snapshot against a confirmed Rakuya draft plan and its frozen review before
 * write-back. Require throws InvalidOperationException on any mismatch or stale timing, then calls
 * the review's Verify.
 */
namespace RealtorAuto.Core;

public sealed record PortalRakuyaWriteCheck(
    Guid PlanId,
    string ContentHash,
    string ExistingId,
    string MemberEmail,
    DateTimeOffset CheckedAt,
    string InventoryJson,
    Dictionary<string, string> OriginalValues,
    string[] HousingSourceUrls,
    string[] LayoutSourceUrls,
    DateTimeOffset? StartedAt = null)
{
    /// <summary>
    /// StartedAt must fall between ConfirmedAt and CheckedAt, CheckedAt must not be in the future,
    /// and both must be at most 60 seconds old; e.g. started 10:00:05 passes at now 10:01:05 but
    /// fails at 10:01:06.
    /// </summary>
    public void Require(PortalDraftPlan plan, DateTimeOffset now)
    {
        var frozen = plan.RakuyaReview;
        // Null checks come before the members they guard because || short-circuits; original
        // values are sorted by key so dictionary order is ignored, while photo URLs must keep
        // their order.
        if (plan.Identity.Portal != PropertyPortal.Rakuya ||
            frozen is null ||
            plan.ConfirmedAt is null ||
            PlanId != plan.Id ||
            ContentHash != plan.ContentHash ||
            ExistingId != plan.ExistingId ||
            ExistingId != frozen.ExistingId ||
            MemberEmail != frozen.MemberEmail ||
            StartedAt is null ||
            StartedAt.Value < plan.ConfirmedAt.Value ||
            StartedAt.Value > CheckedAt ||
            now - StartedAt.Value > TimeSpan.FromSeconds(60) ||
            CheckedAt < plan.ConfirmedAt.Value ||
            CheckedAt > now ||
            now - CheckedAt > TimeSpan.FromSeconds(60) ||
            InventoryJson != frozen.InventoryJson ||
            OriginalValues is null ||
            HousingSourceUrls is null ||
            LayoutSourceUrls is null ||
            !OriginalValues.OrderBy(p => p.Key, StringComparer.Ordinal)
                .SequenceEqual(frozen.OriginalValues.OrderBy(p => p.Key, StringComparer.Ordinal)) ||
            !HousingSourceUrls.SequenceEqual(frozen.OriginalHousing.Select(p => p.SourceUrl), StringComparer.Ordinal) ||
            !LayoutSourceUrls.SequenceEqual(frozen.OriginalLayouts.Select(p => p.SourceUrl), StringComparer.Ordinal))
            throw new InvalidOperationException(
                "確認後的樂屋帳號、原編號、完整清單、點數、原欄位或照片尚未完整重新核對，或資料已變動。請重新查看原物件；這次沒有開始回填。");
        // Runs only after every recheck comparison has passed.
        frozen.Verify();
    }
}
