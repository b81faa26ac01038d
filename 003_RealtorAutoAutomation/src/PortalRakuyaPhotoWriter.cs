/*
 * Performs one photo add or remove step on a listing editor through a Playwright page, and saves
 * read-only inventory snapshots as JSON files. ApplyAsync checks the saved plan and the observed
 * account, reads the editor, prepares the file or finds the remove button, records the step start,
 * acts, then polls until the editor changes and records the result. A main-frame navigation
 * counter and the Current guard run between awaits, so navigation, a URL change, a session failure
 * or cancellation stops the step. Once a start is recorded, any failure marks the plan for review
 * before rethrowing. The receipt class runs a read and disposes its session afterwards, then
 * writes a partial file and renames it.
 */
namespace RealtorAuto.Automation;

using Microsoft.Playwright;
using RealtorAuto.Core;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

internal sealed class PortalRakuyaPhotoWriter
{
    private LocalStore store;
    private readonly TimeProvider time;
    public PortalRakuyaPhotoWriter(LocalStore store, TimeProvider? clock = null)
    {
        this.store = store;
        this.time = clock ?? TimeProvider.System;
    }
    /// <summary>
    /// Every failed check throws this one exception, so callers see the same stop whatever the
    /// cause.
    /// </summary>
    private static InvalidOperationException Stop() =>
        new("樂屋照片分區、檔案或操作結果尚未唯一核對，已停止；請先查看原紀錄，不會重新刪除或上傳。");
    /// <summary>
    /// Requires exactly one file input with this id. The housing input must allow multiple files
    /// with maxfilecount 25, and the layout input must allow one file with maxfilecount 1. forWrite
    /// false skips the enabled check for read-only use.
    /// </summary>
    private static async Task<ILocator> Input(IPage page, string prefix, bool housing, bool forWrite = true)
    {
        var input = page.Locator($"input[type='file'][id='{prefix}']");
        if (await input.CountAsync() != 1 || (forWrite && !await input.IsEnabledAsync()) ||
            await input.GetAttributeAsync("maxfilecount") != (housing ? "25" : "1") ||
            await input.EvaluateAsync<bool>("e=>e.multiple") != housing) throw Stop();
        return input;
    }
    /// <summary>
    /// Reads the browser's FileList as name and size strings. NumberStyles.None rejects signs and
    /// spaces, and exactly one file must match the payload's name and byte length.
    /// </summary>
    private static async Task<(string Name, long Size)> Selection(IPage page, string prefix, bool housing, FilePayload payload, CancellationToken ct)
    {
        var values = await (await Input(page, prefix, housing, false).WaitAsync(ct))
            .EvaluateAsync<string[][]>("e=>Array.from(e.files||[]).map(f=>[f.name,String(f.size)])").WaitAsync(ct);
        if (values.Length != 1 || values[0].Length != 2 || values[0][0] != payload.Name ||
            !long.TryParse(values[0][1], NumberStyles.None, CultureInfo.InvariantCulture, out var size) || size != payload.Buffer.Length) throw Stop();
        return (values[0][0], size);
    }
    /// <summary>
    /// Polls every 200 ms for up to 45 s and returns the first read where the key-sorted values,
    /// the housing URLs or the layout URLs differ from before. For example, a new layout URL alone
    /// ends the loop. The guard runs around each read, so navigation or cancellation stops polling.
    /// </summary>
    private static async Task<PortalRakuyaEditorSnapshot> ChangedEditor(
        IPage page, PortalRakuyaStepReadback before, Action guard, CancellationToken ct)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (clock.Elapsed < TimeSpan.FromSeconds(45))
        {
            guard();
            var editor = await PortalRakuyaEditorReader.ReadAsync(page, before.ExistingId, ct);
            guard();
            if (!(editor.Values.OrderBy(p => p.Key, StringComparer.Ordinal)
                .SequenceEqual(before.Values.OrderBy(p => p.Key, StringComparer.Ordinal)) &&
                editor.PhotoUrls.SequenceEqual(before.HousingSourceUrls, StringComparer.Ordinal) &&
                editor.LayoutPhotoUrls.SequenceEqual(before.LayoutSourceUrls, StringComparer.Ordinal))) return editor;
            await Task.Delay(200, ct);
        }
        throw Stop();
    }
    private static async Task<ILocator> Remove(IPage page, string prefix, string source)
    {
        // Each entry holds a frame id followed by the currentSrc of every preview image in that
        // frame.
        var frames = await page.Locator($".file-preview-frame.file-preview-success[id^='{prefix}uploaded-']")
            .EvaluateAllAsync<string[][]>("es=>es.map(e=>[e.id,...Array.from(e.querySelectorAll('img.file-preview-image')).map(i=>i.currentSrc||'')])");
        // Length 2 keeps only frames with exactly one image, whose source must equal the requested
        // URL.
        var owned = frames.Where(f => f.Length == 2 && f[1] == source).ToArray();
        // The id must match the prefix, then "uploaded-", then 1 to 160 letters, digits,
        // underscores or hyphens before it is placed in a selector.
        if (owned.Length != 1 || !Regex.IsMatch(owned[0][0], "\\A" + prefix + "uploaded-[A-Za-z0-9_-]{1,160}\\z", RegexOptions.CultureInvariant)) throw Stop();
        var frame = page.Locator($"[id='{owned[0][0]}']");
        var button = frame.Locator("button[type='button'].kv-file-remove[title='刪除圖片']");
        if (await frame.CountAsync() != 1 || !await frame.IsVisibleAsync() || await button.CountAsync() != 1 ||
            !await button.IsVisibleAsync() || !await button.IsEnabledAsync()) throw Stop();
        return button;
    }
    private static async Task<FilePayload> Payload(PhotoFile photo, CancellationToken ct)
    {
        // Accepts 1 to 20,000,000 bytes with a .png, .jpg or .jpeg extension in any case.
        if (photo.Size is < 1 or > 20_000_000 || Path.GetExtension(photo.Path).ToLowerInvariant() is not (".png" or ".jpg" or ".jpeg")) throw Stop();
        await using var file = File.OpenRead(photo.Path);
        if (file.Length != photo.Size) throw Stop();
        var bytes = new byte[checked((int)photo.Size)];
        await file.ReadExactlyAsync(bytes, ct);
        // ReadByte returning -1 confirms nothing follows the expected length. ToHexString yields
        // uppercase hex and the comparison is ordinal, so the recorded hash must match exactly.
        if (file.ReadByte() != -1 || Convert.ToHexString(SHA256.HashData(bytes)) != photo.Sha256) throw Stop();
        return new FilePayload
        {
            Name = Path.GetFileName(photo.Path),
            MimeType = Path.GetExtension(photo.Path).ToLowerInvariant() == ".png" ? "image/png" : "image/jpeg",
            Buffer = bytes
        };
    }
    public async Task<PortalRakuyaStep> ApplyAsync(
        IPage page, Guid planId, PortalRakuyaStepRequest request, string observedMemberEmail, CancellationToken ct,
        Action? ensureSession = null)
    {
        var journal = new PortalDrafts(store);
        PortalRakuyaStep? started = null;
        var frame = page.MainFrame;
        var navigated = 0;
        // Counts main-frame navigations. Interlocked is used here and Volatile in Current because
        // the event can fire while a step is awaiting.
        void Navigated(object? _, IFrame changed) { if (changed == frame) Interlocked.Increment(ref navigated); }
        page.FrameNavigated += Navigated;
        try
        {
            ct.ThrowIfCancellationRequested();
            var plan = journal.Get(planId);
            // The plan must be saved, target the expected portal, and have an existing listing id
            // and a review whose member email matches both the observed email and the stored
            // account.
            if (request is null || request.Kind is not (
                    PortalRakuyaStepKind.UploadHousing or PortalRakuyaStepKind.UploadLayout or
                    PortalRakuyaStepKind.RemoveHousing or PortalRakuyaStepKind.RemoveLayout) ||
                plan.State != PortalDraftState.ClosedVerified || plan.Identity.Portal != PropertyPortal.Rakuya ||
                plan.ExistingId is null || plan.RakuyaReview is null || plan.RakuyaReview.MemberEmail != observedMemberEmail ||
                new PortalRakuyaAccounts(store).Find(plan.Identity.AccountId)?.Email != observedMemberEmail) throw Stop();
            // For example, RemoveLayoutPhoto gives housing false and upload false, so the prefix
            // is layout_image_input.
            var housing = request.Kind is PortalRakuyaStepKind.UploadHousing or PortalRakuyaStepKind.RemoveHousing;
            var upload = request.Kind is PortalRakuyaStepKind.UploadHousing or PortalRakuyaStepKind.UploadLayout;
            var prefix = housing ? "surface_image_input" : "layout_image_input";
            void Current()
            {
                ct.ThrowIfCancellationRequested();
                ensureSession?.Invoke();
                PortalRakuyaEditorReader.RequireUrl(page.Url, plan.ExistingId);
                if (Volatile.Read(ref navigated) != 0 || page.MainFrame != frame) throw Stop();
            }
            Current();
            var began = time.GetUtcNow();
            var editor = await PortalRakuyaEditorReader.ReadAsync(page, plan.ExistingId, ct);
            Current();
            // The before readback keeps the time window of the read along with the values and both
            // URL lists.
            var before = new PortalRakuyaStepReadback(plan.ExistingId, observedMemberEmail, began, time.GetUtcNow(),
                editor.Values, editor.PhotoUrls, editor.LayoutPhotoUrls);
            FilePayload? payload = null;
            // These checks run before the step is recorded, so a failure here leaves no record and
            // no review flag.
            if (upload)
            {
                if (request.NewPhotoIndex is not int photoIndex || photoIndex < 0 || photoIndex >= plan.Photos.Length) throw Stop();
                await Input(page, prefix, housing).WaitAsync(ct);
                payload = await Payload(plan.Photos[photoIndex], ct);
            }
            else
            {
                if (request.OriginalSourceUrl is null) throw Stop();
                await Remove(page, prefix, request.OriginalSourceUrl).WaitAsync(ct);
            }
            Current();
            // From here on, any exception marks the plan for review.
            started = journal.BeginRakuyaStep(plan.Id, request, before, time.GetUtcNow());
            Current();
            if (upload)
            {
                // The input is checked again right before writing in case the page changed after
                // the first check.
                var input = await Input(page, prefix, housing).WaitAsync(ct);
                Current();
                await input.SetInputFilesAsync(payload!).WaitAsync(ct);
                Current();
                // Confirms the browser holds exactly this file before waiting for the editor to
                // change.
                await Selection(page, prefix, housing, payload!, ct);
                Current();
            }
            else
            {
                var button = await Remove(page, prefix, request.OriginalSourceUrl!).WaitAsync(ct);
                Current();
                await FacebookClick.ClickSpacedAsync(button, null, ct);
                Current();
            }
            var readStarted = time.GetUtcNow();
            // Current is passed as the guard, so each poll also checks the session, URL and
            // navigation.
            var next = await ChangedEditor(page, before, Current, ct);
            Current();
            PortalRakuyaUploadMatch? match = null;
            if (upload)
            {
                var selected = await Selection(page, prefix, housing, payload!, ct);
                Current();
                var oldUrls = housing ? before.HousingSourceUrls : before.LayoutSourceUrls;
                var newUrls = housing ? next.PhotoUrls : next.LayoutPhotoUrls;
                // New URLs are compared against both old lists, so a URL that only moved between
                // lists does not count as added.
                var added = newUrls.Except(before.HousingSourceUrls.Concat(before.LayoutSourceUrls), StringComparer.Ordinal).ToArray();
                // For example, 3 housing URLs before and 4 after with one unseen URL gives a
                // match. 4 after with no unseen URL stops.
                if (newUrls.Length != oldUrls.Length + 1 || added.Length != 1) throw Stop();
                match = new PortalRakuyaUploadMatch(selected.Name, selected.Size, added[0]);
            }
            var after = new PortalRakuyaStepReadback(plan.ExistingId, observedMemberEmail, readStarted, time.GetUtcNow(),
                next.Values, next.PhotoUrls, next.LayoutPhotoUrls);
            // Cancellation is checked before the result is recorded, and the catch then marks the
            // plan for review.
            ct.ThrowIfCancellationRequested();
            return journal.ObserveRakuyaStep(plan.Id, started.Id, after, time.GetUtcNow(), match);
        }
        catch
        {
            if (started is not null)
                journal.NeedsReview(planId, "樂屋照片操作已留下紀錄，結果尚未完整確認；請先唯讀查證，不會重新移除、上傳或儲存。");
            throw;
        }
        finally { page.FrameNavigated -= Navigated; }
    }
}

public static class PortalRakuyaReadReceipt
{
    /// <summary>
    /// Disposes the session when the read ends, whether it succeeds or throws. A null session is
    /// allowed. Cancellation is checked before and after the read, because the read itself takes no
    /// token.
    /// </summary>
    public static async Task<PortalRakuyaInventorySnapshot> ReadClosedAsync(
        IAsyncDisposable? session, Func<Task<PortalRakuyaInventorySnapshot>> read, CancellationToken ct)
    {
        await using var _ = session;
        ct.ThrowIfCancellationRequested();
        var snapshot = await read();
        ct.ThrowIfCancellationRequested();
        return snapshot;
    }
    public static async Task<string> SaveAsync(
        string folder, string alias, PortalRakuyaInventorySnapshot snapshot, DateTimeOffset at, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Directory.CreateDirectory(folder);
        // The timestamp plus a random GUID in N format gives each receipt its own name.
        var final = Path.Combine(folder, at.ToString("yyyyMMddTHHmmssfffZ") + "-" + Guid.NewGuid().ToString("N") + ".json");
        var temporary = final + ".partial";
        try
        {
            // The JSON goes to a .partial file first and is renamed only after cancellation is
            // checked. File.Move without overwrite throws if the final name already exists.
            await File.WriteAllTextAsync(temporary, DataJson.Serialize(new { alias, checkedAt = at, snapshot }), ct);
            ct.ThrowIfCancellationRequested();
            File.Move(temporary, final);
            return final;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
