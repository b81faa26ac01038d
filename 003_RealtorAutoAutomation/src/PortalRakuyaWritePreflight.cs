/*
 * Turns a previewed plan and a fresh readback of the original listing into a write check. It
 * refuses when the plan is not previewed, the readback is incomplete, or the before and after
 * inventories differ.
 */
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

public static class PortalRakuyaWritePreflight
{
    public static PortalRakuyaWriteCheck Capture(
        PortalDraftPlan plan, PortalRakuyaOriginalReadback? current, DateTimeOffset now)
    {
        if (plan.State != PortalDraftState.Confirmed || plan.RakuyaReview == null || current == null)
            throw new InvalidOperationException("請先確認樂屋完整原物件預覽，再重新讀取原網站資料；這次沒有開始回填。");
        // The serialize-and-deserialize round trip yields a new object, so later changes to
        // current do not reach the check.
        var readback = DataJson.Deserialize<PortalRakuyaOriginalReadback>(DataJson.Serialize(current));
        // Before and after are compared by the hash of their serialized form; one listing added
        // between the two reads changes the hash and stops the write.
        if (readback.Before == null || readback.After == null || readback.Editor == null || readback.Editor.Values == null ||
            readback.Editor.PhotoUrls == null || readback.Editor.LayoutPhotoUrls == null || DataJson.Hash(readback.Before) != DataJson.Hash(readback.After))
            throw new InvalidOperationException("樂屋寫入前的原資料或前後完整清單不一致，請重新核對；這次沒有開始回填。");
        var result = new PortalRakuyaWriteCheck(
            plan.Id, plan.ContentHash, readback.Editor.Id, readback.After.Email,
            readback.CheckedAt, DataJson.Serialize(readback.After), readback.Editor.Values, readback.Editor.PhotoUrls, readback.Editor.LayoutPhotoUrls, readback.StartedAt);
        // Validated against the plan and the current time; if it throws, no check is returned.
        result.Require(plan, now);
        return result;
    }
}
