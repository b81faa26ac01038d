/*
 * Runs two read-only checks of a closed listing on the Rakuya portal. PortalRakuyaOriginalRead
 * takes a snapshot of a selected closed item in this order: read the inventory, read the editor
 * twice, then read the inventory again. It throws NeedsUserException whenever any pair of these
 * reads disagrees or the editor's title or price disagrees with the selection.
 * PortalRakuyaPersistenceRead makes two full passes over a stored draft plan's target,
 * re-downloading every photo, and hands both passes to PortalDrafts as proof. If that proof fails
 * after a save step, the plan is marked for review.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

/// <summary>
/// Before and After bracket the editor read, and Editor holds the second of the two matching editor
/// reads. StartedAt is left out of the JSON when null.
/// </summary>
public sealed record PortalRakuyaOriginalReadback(
    DateTimeOffset CheckedAt,
    PortalRakuyaInventorySnapshot Before,
    PortalRakuyaEditorSnapshot Editor,
    PortalRakuyaInventorySnapshot After,
    [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    DateTimeOffset? StartedAt = null);

public static class PortalRakuyaOriginalRead
{
    /// <summary>
    /// Disposes the reader when the capture finishes or throws. CaptureAsync leaves disposal to its
    /// caller.
    /// </summary>
    public static async Task<PortalRakuyaOriginalReadback> ReadAsync(
        IPortalRakuyaOriginalReader reader, string expectedEmail,
        PortalRakuyaInventoryItem selected, Action<string>? progress, CancellationToken ct)
    {
        await using (reader)
            return await CaptureAsync(reader, expectedEmail, selected, progress, ct);
    }

    internal static async Task<PortalRakuyaOriginalReadback> CaptureAsync(
        IPortalRakuyaOriginalReader reader, string expectedEmail,
        PortalRakuyaInventoryItem selected, Action<string>? progress, CancellationToken ct)
    {
        var startedAt = DateTimeOffset.UtcNow;
        ct.ThrowIfCancellationRequested();
        // The inventory's Email must equal this normalized value exactly.
        expectedEmail = PortalRakuyaAccounts.Email(expectedEmail);
        if (selected.State != PortalRakuyaInventoryState.Closed)
            throw new NeedsUserException("請選取停售關閉物件。這個入口不會關閉原公開刊登或可售庫存。");
        PortalRakuyaEditorReader.RequireUrl(selected.EditUrl, selected.Id);
        progress?.Invoke("正在重新核對樂屋帳號、點數與完整清單…");
        var before = await reader.ReadInventoryAsync(expectedEmail, progress, ct);
        // The Count check runs before Single, so Single cannot throw here. Hashing the listed
        // entry against the selection rejects any change in state, title or price made since the
        // item was chosen.
        if (before.Email != expectedEmail ||
            before.Items.Count(i => i.Id == selected.Id) != 1 ||
            DataJson.Hash(before.Items.Single(i => i.Id == selected.Id)) !=
            DataJson.Hash(selected))
            throw new NeedsUserException("選取的樂屋物件、帳號或關閉狀態已變動，請重讀清單後再核對。");
        progress?.Invoke("正在查看原物件欄位、房屋照片與格局圖，再重新載入核對一次…");
        var first = await reader.ReadEditorAsync(selected.Id, ct);
        var second = await reader.ReadEditorAsync(selected.Id, ct);
        // A missing listprice gives null, which TryParse rejects. AllowDecimalPoint rejects signs
        // and thousands separators. The field is in units of ten thousand: "1288.5" becomes
        // 12,885,000, which must equal PriceYuan.
        if (first.Id != selected.Id ||
            DataJson.Hash(first) != DataJson.Hash(second) ||
            first.Values.GetValueOrDefault("hname")?.Trim() != selected.Title.Trim() ||
            !decimal.TryParse(first.Values.GetValueOrDefault("listprice"),
                NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var yuanWan) ||
            yuanWan * 10_000m != selected.PriceYuan)
            throw new NeedsUserException("兩次樂屋原資料、照片或清單上的標題與價格不一致，請核對後重新讀取。");
        var after = await reader.ReadInventoryAsync(expectedEmail, progress, ct);
        ct.ThrowIfCancellationRequested();
        // Any change to points or any item between the two inventory reads fails the whole
        // capture.
        if (DataJson.Hash(before) != DataJson.Hash(after))
            throw new NeedsUserException("樂屋帳號、點數或物件清單在讀取前後有變動，這次不標記核對成功。");
        // Returns the second editor read, which the hash check has already shown equals the first.
        return new(DateTimeOffset.UtcNow, before, second, after, startedAt);
    }
}

public sealed class PortalRakuyaPersistenceRead
{
    private readonly LocalStore store;
    private readonly Func<Uri, CancellationToken, Task<byte[]>>? readPhoto;
    private readonly TimeProvider? clockProvider;
    /// <summary>
    /// Without an injected TimeProvider, timestamps come from the system clock.
    /// </summary>
    private TimeProvider Clock => clockProvider ?? TimeProvider.System;
    public PortalRakuyaPersistenceRead(
        LocalStore store, Func<Uri, CancellationToken, Task<byte[]>>? readPhoto = null,
        TimeProvider? clock = null)
    {
        this.store = store;
        this.readPhoto = readPhoto;
        this.clockProvider = clock;
    }
    /// <summary>
    /// Trims the text and collapses each whitespace run to one space, so "A  B " compares equal to
    /// "A B".
    /// </summary>
    private static string Text(string text) =>
        System.Text.RegularExpressions.Regex.Replace(text.Trim(), "\\s+", " ");
    private static void RequireInventoryTarget(
        PortalRakuyaInventorySnapshot inventory, PortalRakuyaPersistenceTarget target)
    {
        if (inventory.Email != target.MemberEmail)
            throw new InvalidOperationException("樂屋會員與原儲存紀錄不同，已停止唯讀查證。");
        var item = inventory.Items.SingleOrDefault(i => i.Id == target.ExistingId);
        // A missing item gives a null State, which is not Closed. The || short-circuit then throws
        // before item.Title is touched.
        if (item?.State != PortalRakuyaInventoryState.Closed ||
            Text(item.Title) != Text(target.ExpectedValues["hname"]) ||
            !decimal.TryParse(target.ExpectedValues["listprice"], System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var wan) ||
            wan * 10_000m != item.PriceYuan)
            throw new InvalidOperationException("樂屋原物件、關閉狀態、標題或售價尚未符合原儲存內容；只查證，不重送。");
    }
    private static void RequireEditor(PortalRakuyaEditorSnapshot editor, PortalRakuyaPersistenceTarget target)
    {
        // Sorting both field sets by ordinal key ignores their order, but any extra, missing or
        // differing pair still fails. Each photo section must match in exact order, so a photo
        // moved between sections also fails.
        if (editor.Id != target.ExistingId || editor.Values is null || editor.PhotoUrls is null ||
            editor.LayoutPhotoUrls is null ||
            !editor.Values.OrderBy(p => p.Key, StringComparer.Ordinal).SequenceEqual(
                target.ExpectedValues.OrderBy(p => p.Key, StringComparer.Ordinal)) ||
            !editor.PhotoUrls.SequenceEqual(target.HousingSources, StringComparer.Ordinal) ||
            !editor.LayoutPhotoUrls.SequenceEqual(target.LayoutSources, StringComparer.Ordinal))
            throw new InvalidOperationException("樂屋重新開啟後的全部欄位或照片分區／順序不符，尚未完成查證；不會重新儲存。");
    }
    private async Task<PortalRakuyaPersistencePass> ReadPassAsync(
        PortalRakuyaPersistenceTarget target, IPortalRakuyaOriginalReader reader, int number,
        Action<string>? progress, CancellationToken ct)
    {
        var start = Clock.GetUtcNow();
        ct.ThrowIfCancellationRequested();
        progress?.Invoke($"正在第 {number}/2 次唯讀核對樂屋完整清單與點數…");
        var before = await reader.ReadInventoryAsync(target.MemberEmail, progress, ct);
        ct.ThrowIfCancellationRequested(); RequireInventoryTarget(before, target);
        var beforeJson = DataJson.Serialize(before);
        var editorStart = Clock.GetUtcNow();
        progress?.Invoke($"正在第 {number}/2 次重新開啟原物件，核對全部欄位與兩區照片…");
        // Round-trips the snapshot through DataJson, so the checks and the readback use the
        // serialized form rather than the reader's own object.
        var edit = DataJson.Deserialize<PortalRakuyaEditorSnapshot>(
            DataJson.Serialize(await reader.ReadEditorAsync(target.ExistingId, ct)))!;
        var editCheckedAt = Clock.GetUtcNow();
        ct.ThrowIfCancellationRequested(); RequireEditor(edit, target);
        var view = new PortalRakuyaStepReadback(
            target.ExistingId, target.MemberEmail, editorStart, editCheckedAt,
            edit.Values, edit.PhotoUrls, edit.LayoutPhotoUrls);
        // House photos come first and layout photos follow. The split by PhotoUrls.Length when the
        // result is built relies on this order.
        var sources = edit.PhotoUrls.Concat(edit.LayoutPhotoUrls).ToArray();
        var uris = sources.Select(PortalRakuyaFrozenReview.PhotoUri).ToArray();
        var files = new List<PortalRakuyaReviewPhoto>(); var prepared = new PortalRakuyaReviewPreparation(store);
        long total = 0;
        for (var i = 0; i < sources.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Invoke($"正在第 {number}/2 次重新下載網站照片 {i + 1}/{sources.Length}，沒有再次上傳或儲存…");
            // An injected readPhoto replaces the default download.
            var bytes = await (readPhoto ?? PortalRakuyaReviewPreparation.ReadPhotoAsync)(uris[i], ct);
            ct.ThrowIfCancellationRequested();
            // The cap is checked before a photo is added: with 60 MB already read, a 50 MB photo
            // fails. A null result also fails.
            if (bytes is null || bytes.Length + total > 104_857_600L)
                throw new InvalidDataException("這次網站照片讀取未完成或合計超過100 MB，沒有標記成功。");
            total += bytes.Length;
            files.Add(new(sources[i], prepared.Freeze(bytes)));
        }
        var after = await reader.ReadInventoryAsync(target.MemberEmail, progress, ct);
        ct.ThrowIfCancellationRequested();
        // The closing inventory read is stored serialized next to the opening one. It is not
        // compared here.
        return new(
            Guid.NewGuid(), start, Clock.GetUtcNow(), beforeJson, view,
            files.Take(edit.PhotoUrls.Length).ToArray(),
            files.Skip(edit.PhotoUrls.Length).ToArray(),
            DataJson.Serialize(after));
    }
    public async Task<PortalDraftPlan> ReconcileAsync(
        Guid planId, IPortalRakuyaOriginalReader reader, Action<string>? progress, CancellationToken ct)
    {
        // Declared outside the try so the catch can look up the plan. It stays null if the failure
        // comes before it is built.
        PortalDrafts? drafts = null;
        try
        {
            PortalRakuyaPersistenceProof proof;
            await using (reader)
            {
                drafts = new(store);
                ct.ThrowIfCancellationRequested();
                var plan = drafts.Get(planId);
                var target = drafts.RakuyaPersistenceTarget(planId, Clock.GetUtcNow());
                // A plan already in NeedsReview with a stored proof reuses that proof and skips
                // the portal reads. The target is still built first, and building it may throw.
                if (plan.State == PortalDraftState.NeedsReview &&
                    plan.RakuyaPersistence is { } saved)
                {
                    proof = saved;
                }
                else
                {
                    var first = await ReadPassAsync(target, reader, 1, progress, ct);
                    var second = await ReadPassAsync(target, reader, 2, progress, ct);
                    proof = new PortalRakuyaPersistenceProof(
                        target.PlanId, target.ContentHash, target.SaveStepId, [first, second]);
                }
            }
            ct.ThrowIfCancellationRequested();
            // Runs after the reader is disposed, so verification makes no further portal calls.
            return drafts.VerifyRakuyaClosed(planId, proof, Clock.GetUtcNow());
        }
        catch
        {
            var plan = drafts?.All().SingleOrDefault(p => p.Id == planId);
            // A plan is marked for review only when it is Running or ClosedPendingProof and has a
            // Save step. Otherwise the state is left as it is.
            if (plan?.State is PortalDraftState.Submitted or PortalDraftState.NeedsReview &&
                plan.RakuyaSteps?.Any(s => s.Request.Kind == PortalRakuyaStepKind.Save) == true)
            {
                drafts!.NeedsReview(planId, "樂屋儲存後的兩次完整唯讀查證尚未完成，請查看原紀錄；沒有重新上傳、刪除照片或再次儲存。");
            }
            // Rethrows the original exception in every case, including after marking the plan.
            throw;
        }
    }
}
