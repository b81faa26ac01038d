/*
 * Fills the portal's listing editor through a Playwright page in a fixed order, and stops on
 * anything doubtful. CheckAsync reads the open form and stops unless address values, required
 * checkboxes and fixed radio options already fit the approved plan. WriteAsync repeats that check
 * and then fills the community, numbers, choices, title and description. UploadAsync adds one
 * photo per call and accepts it only when a single upload-complete request, its JSON reply and the
 * new thumbnail agree. SaveAsync presses the confirm button once and judges the outcome from
 * notices, dialogs, URL and in-flight requests. Each step calls Guard first, and every doubt
 * throws InvalidOperationException instead of retrying.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

/// <summary>
/// One accepted upload: the thumbnail source read right after it (often a local-sha256: placeholder),
/// the URL the site returned and its file id.
/// </summary>
public sealed record Portal591StagedPhoto(string Preview, string Url, long FileId);

public static class Portal591EditorWriter
{
    /// <summary>
    /// Each alternative in a CSS selector list needs its own prefix, so Numeric and TextInput
    /// repeat this whole string before every added suffix.
    /// </summary>
    private const string Inputs = "input:visible:not([disabled]):not([type=hidden]):not([type=checkbox]):not([type=radio]):not([type=search]):not([type=file]):not([role=combobox])";
    /// <summary>
    /// CheckAsync compares these keys with RequireValues before anything is written; WriteAsync
    /// never fills address fields, so they must already match.
    /// </summary>
    private static readonly string[] AddressKeys = ["city", "district", "road", "lane", "alley", "number", "numberPart", "floor", "unit"];
    /// <summary>
    /// Notices hold visible status and toast texts, each trimmed and cut to 500 characters;
    /// BlockingDialogs counts visible modal wrappers.
    /// </summary>
    internal sealed record SaveView(string Url, string[] Notices, int BlockingDialogs);

    /// <summary>
    /// An element counts only when it has layout boxes and is not visibility-hidden, and dialogs
    /// also need aria-hidden other than true. Empty texts are dropped. The evaluate call can throw
    /// while the page navigates, which SaveAsync tolerates only after the URL has changed.
    /// </summary>
    internal static async Task<SaveView> ReadSaveView(IPage page)
        => DataJson.Deserialize<SaveView>(await page.EvaluateAsync<string>("""
            () => JSON.stringify({url:location.href,notices:Array.from(document.querySelectorAll('[role="status"],[role="alert"],.ant-message-notice-content,.ant-notification-notice-message,.ant-notification-notice-description'))
              .filter(e=>e.getClientRects().length>0&&getComputedStyle(e).visibility!=='hidden').map(e=>(e.innerText||'').trim().slice(0,500)).filter(Boolean),
              blockingDialogs:Array.from(document.querySelectorAll('[role="dialog"][aria-modal="true"],.ant-modal-wrap')).filter(e=>e.getClientRects().length>0&&getComputedStyle(e).visibility!=='hidden'&&e.getAttribute('aria-hidden')!=='true').length})
            """));

    /// <summary>
    /// Any failure or error word, in either Chinese script, anywhere in the text is enough.
    /// </summary>
    internal static bool IsSaveFailure(string notice)
        => Regex.IsMatch(notice, "失敗|失败|錯誤|错误|未成功|無法儲存|无法保存");

    /// <summary>
    /// Needs both a save, modify or update word and a success or complete word, in either order:
    /// "修改成功" matches, "成功" alone does not.
    /// </summary>
    internal static bool IsSaveSuccess(string notice)
        => Regex.IsMatch(notice, "(?:修改|儲存|保存|更新).*(?:成功|完成)|(?:成功|完成).*(?:修改|儲存|保存|更新)");

    /// <summary>
    /// Cancellation is checked before the URL, and the URL must still belong to the same listing
    /// id; this runs before page actions so that leaving the listing stops the flow.
    /// </summary>
    private static void Guard(IPage page, string id, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Portal591EditorReader.RequireUrl(page.Url, id);
    }
    /// <summary>
    /// Zero and several matches both throw, so a caller never acts on an arbitrary first element;
    /// the count is only a snapshot at call time.
    /// </summary>
    private static async Task<ILocator> One(ILocator locator, string label)
        => await locator.CountAsync() == 1 ? locator : throw new InvalidOperationException($"{label}無法唯一確認，已停止；不會任選第一個欄位。");
    /// <summary>
    /// Uniqueness is not checked here; callers pass the result through One or count the controls
    /// inside it.
    /// </summary>
    private static ILocator Group(IPage page, string key)
        => page.Locator($"[data-position='{key}']:visible");
    private static ILocator Numeric(ILocator row)
        => row.Locator($"{Inputs}[role=spinbutton],{Inputs}[type=number]");
    internal static ILocator TextInput(ILocator row)
        => row.Locator($"{Inputs}:not([role=spinbutton]):not([type=number])");
    internal static async Task<ILocator> Row(IPage page, string label)
        => await FindRow(page, label) ?? throw new InvalidOperationException($"{label}欄位無法確認。");

    /// <summary>
    /// Tries a label with an exact title first, then falls back to visible labels whose text spells
    /// the label with optional spaces between characters and an optional trailing help marker.
    /// Returns null only when no label exists; several labels or rows throw.
    /// </summary>
    internal static async Task<ILocator?> FindRow(IPage page, string label)
    {
        var labels = page.Locator($"label[title='{label}']:visible");
        if (await labels.CountAsync() == 0)
        {
            // For "管理費" this accepts "管 理 費" and "管理費(說明)" but not "管理費用", since the pattern is
            // anchored at both ends.
            var pattern = $"^\\s*{string.Join("\\s*", label.Select(c => Regex.Escape(c.ToString())))}(?:\\s*(?:\\(\\s*說明\\s*\\)|說明))?\\s*$";
            labels = page.Locator("label:visible").Filter(new() { HasTextRegex = new(pattern) });
        }
        if (await labels.CountAsync() == 0) return null;
        // The label must be unique before it is used as the Has filter, or the row filter could
        // match rows of other labels.
        await One(labels, label);
        // 没有固定的字段字母；只在同一行同时含有这个说明标签时选取控件。
        return await One(page.Locator(".ant-form-row:visible").Filter(new() { Has = labels }), label);
    }

    /// <summary>
    /// Only reads the box: it must be unique by exact accessible name, visible and in the expected
    /// state. It is never clicked, so the user keeps that decision.
    /// </summary>
    private static async Task RequireBox(IPage page, string name, bool expected)
    {
        var box = await One(page.GetByRole(AriaRole.Checkbox, new() { Name = name, Exact = true }), name);
        if (!await box.IsVisibleAsync() || await box.IsCheckedAsync() != expected) throw new InvalidOperationException($"「{name}」尚未核對，已停止；不會代替你接受或改選這個項目。");
    }

    /// <summary>
    /// Changes nothing on the page; it returns the form snapshot that WriteAsync then compares
    /// field by field.
    /// </summary>
    public static async Task<Portal591EditorSnapshot> CheckAsync(IPage page, PortalDraftPlan plan, Portal591SaleFields fields, CancellationToken ct)
    {
        // Only listings on this portal with an existing id can be written back.
        if (plan.Identity.Portal != PropertyPortal.Sale591 || plan.ExistingId is null) throw new InvalidOperationException("請先核對 591 原關閉物件編號。");
        var id = plan.ExistingId;
        Guard(page, id, ct);
        var expected = Portal591Backfill.Expected(plan, fields);
        var before = await Portal591EditorReader.ReadAsync(page, id, ct, false);
        Portal591Backfill.RequireValues(before, expected, AddressKeys);
        // Uploads only append, so any existing photo would end up mixed with the new set.
        if (before.PhotoUrls.Length != 0) throw new InvalidOperationException("原物件已有照片，已停止；不清空或混入未知照片。");
        // 单位、完工类型、朝向和管理费周期没有空白语义；现值不同时拒绝覆盖。
        foreach (var key in new[] { "areaUnit", "ageType", "direction", "managementPeriod" })
            if ((key != "managementPeriod" || expected["managementFee"] != "0") && before.Values[key] != expected[key])
                throw new InvalidOperationException("原表單的坪數單位、完工類型、朝向或管理費週期不同，請先人工核對；本次沒有回填。");
        // The declaration box must already be ticked by the user, while the other two must still
        // be unticked.
        await RequireBox(page, "我已閲讀並確認經紀業資料無誤", true);
        await RequireBox(page, "開放式格局", false);
        await RequireBox(page, "無法申請貸款", false);
        // Each entry pairs a row with the radio label it must offer. The management fee maps "0"
        // to 無 and any other value to 有.
        var fixedChoices = new (ILocator row, string label)[]
        {
            (Group(page, "house_area"), expected["areaParking"]), (Group(page, "price"), expected["priceParking"]),
            (await Row(page, "管理費"), expected["managementFee"] == "0" ? "無" : "有"), (await Row(page, "帶租約"), expected["lease"]),
            (await Row(page, "裝潢程度"), expected["decoration"]), (await Row(page, "委託書"), expected["entrustment"]),
            (await Row(page, "服務費"), expected["serviceFee"])
        };
        foreach (var (row, label) in fixedChoices)
        {
            // 591 的可點文字不一定是 native radio；必須唯一，並且仍然可選。
            var option = await One(row.GetByRole(AriaRole.Radio, new() { Name = label, Exact = true }), label);
            // Options are only checked for presence here; Choose in WriteAsync clicks them later.
            if (!await option.IsVisibleAsync() || !await option.IsEnabledAsync())
                throw new InvalidOperationException("原表單的必要選項還沒準備好，這次先不回填。");
        }
        return before;
    }

    public static async Task WriteAsync(IPage page, PortalDraftPlan plan, Portal591SaleFields fields, CancellationToken ct)
    {
        // A started plan with a timestamp and matching ExistingId and ExternalId must exist before
        // the portal is touched. This method fills but never saves; SaveAsync is separate.
        if (plan.State != PortalDraftState.Submitted || plan.SubmittedAt is null || plan.ExistingId is null || plan.ExistingId != plan.ExternalId)
            throw new InvalidOperationException("尚未保存這次回填的開始紀錄，不能寫入 591。");
        // Rerunning the check means every write starts from a form that passed the same rules a
        // moment ago.
        var current = await CheckAsync(page, plan, fields, ct);
        var id = plan.ExistingId;
        var expected = Portal591Backfill.Expected(plan, fields);
        // The community picker is used only when the current value differs, which avoids opening
        // the dropdown when nothing would change.
        if (current.Values["community"] != expected["community"])
        {
            var input = await One(TextInput(Group(page, "community_name")), "社區名稱");
            var trigger = await One(Group(page, "community_name").Locator(".community-select-trigger:visible"), "社區名稱選擇器");
            Guard(page, id, ct);
            await FacebookClick.ClickSpacedAsync(trigger, ct: ct);
            await input.FillAsync(expected["community"]);
            var option = page.Locator(".ant-dropdown:visible .select-drop-item").Filter(new() { Has = page.GetByText(expected["community"], new() { Exact = true }) });
            var manual = page.Locator(".ant-dropdown:visible").GetByRole(AriaRole.Link, new() { Name = "找不到社區？手動填寫", Exact = true });
            // Polls every 200 ms for up to 10 seconds, since dropdown results load after typing.
            var deadline = DateTimeOffset.UtcNow.AddSeconds(10);
            var selected = false;
            while (DateTimeOffset.UtcNow < deadline)
            {
                Guard(page, id, ct);
                var count = await option.CountAsync();
                // Several items with the same exact name cannot be told apart, so no item is
                // clicked.
                if (count > 1) throw new InvalidOperationException("相同社區名稱有多筆結果，請先核對；這次不會任選第一筆。");
                if (count == 1 && await option.IsVisibleAsync())
                {
                    await FacebookClick.ClickSpacedAsync(option, ct: ct);
                    selected = true;
                    break;
                }
                // The manual-entry link counts only when no exact match exists and it is unique
                // and visible; it is pressed once.
                if (count == 0 && await manual.CountAsync() == 1 && await manual.IsVisibleAsync())
                {
                    // 591 未必有原社區；只按一次看到的明確入口，不靠下拉長度或固定座標猜測。
                    await FacebookClick.ClickSpacedAsync(manual, ct: ct);
                    selected = true;
                    break;
                }
                await Task.Delay(200, ct);
            }
            if (!selected) throw new InvalidOperationException("591 找不到已核准的社區名稱，也沒有可確認的手動填寫入口。已停止，請只查證原筆資料。");
            // Either path must end with exactly one visible selected value equal to the approved
            // name, waiting up to 10 seconds.
            var chosen = Group(page, "community_name").Locator(".select-value:visible")
                .Filter(new() { HasTextRegex = new($"^\\s*{Regex.Escape(expected["community"])}\\s*$") });
            await chosen.WaitForAsync(new() { State = WaitForSelectorState.Visible, Timeout = 10000 });
            await One(chosen, "已選取的核准社區名稱");
        }
        // Keys map to numeric controls by position. The layout group must hold exactly four,
        // filled as rooms, halls, bathrooms, balconies.
        await FillNumbers(Group(page, "total_floor"), ["totalFloor"]);
        await FillNumbers(Group(page, "layout"), ["rooms", "halls", "bathrooms", "balconies"]);
        await FillNumbers(Group(page, "age"), ["rocYear", "month", "day"]);
        await FillNumbers(Group(page, "house_area"), ["houseArea"]);
        // These rows have no data-position group, so each is found through its label.
        foreach (var (label, key) in new[] { ("主建物", "mainArea"), ("附屬建物", "attachedArea"), ("共有部分", "sharedArea"), ("土地坪數土地持分坪數", "landArea") })
        {
            // 原值一樣時保留現有 591 欄位，不因冗餘寫入改變格式。
            var row = await Row(page, label); await FillNumbers(row, [key]);
        }
        await Choose(Group(page, "house_area"), expected["areaParking"]);
        await Choose(Group(page, "price"), expected["priceParking"]);
        // The price group holds both the parking radio and a text input for the price.
        await FillText(TextInput(Group(page, "price")), expected["price"], "售價");
        var down = await Row(page, "自備款"); await FillNumbers(down, ["downPaymentPercent"]);
        // 管理費沒有公開允許的空白語義；只重送同一個固定無/有選項（若已相同）。
        var management = await Row(page, "管理費"); await Choose(management, expected["managementFee"] == "0" ? "無" : "有");
        // The fee number is written only for a non-zero fee; with 無 it is left untouched.
        if (expected["managementFee"] != "0") await FillNumbers(management, ["managementFee"]);
        var lease = await Row(page, "帶租約"); await Choose(lease, expected["lease"]);
        var decoration = await Row(page, "裝潢程度"); await Choose(decoration, expected["decoration"]);
        var entrustment = await Row(page, "委託書"); await Choose(entrustment, expected["entrustment"]);
        var serviceFee = await Row(page, "服務費"); await Choose(serviceFee, expected["serviceFee"]);
        var title = await Row(page, "廣告標題"); await FillText(TextInput(title), expected["title"], "廣告標題");
        // The editor is cleared before the description is written, so the URL is checked again
        // first.
        Guard(page, id, ct);
        // 原說明可能留在可編輯區；這裡只刪除這個原生可編輯區的內容。
        var editor = await One(page.Locator("#are-wrapper[contenteditable=true][role=textbox]:visible"), "完整說明");
        // Select-all then Backspace clears the editor, and only this one editor.
        await editor.PressAsync("ControlOrMeta+A"); await editor.PressAsync("Backspace");
        Guard(page, id, ct);
        // If any text remains, the method stops before adding the new description, so old and new
        // text are never mixed.
        if (!string.IsNullOrWhiteSpace(await editor.InnerTextAsync()))
            throw new InvalidOperationException("591 完整說明尚未清空，這次停止；不附加新文字、不上傳照片、不儲存。");
        // Tab moves focus out of the editor after filling, as FillText does after each change.
        await editor.FillAsync(plan.Description); await editor.PressAsync("Tab");

        // Writes only when the current value differs: current "3" with expected "3" leaves the
        // field alone and sends no input events.
        async Task FillText(ILocator locator, string value, string label)
        {
            Guard(page, id, ct);
            locator = await One(locator, label);
            if (!await locator.IsVisibleAsync() || !await locator.IsEditableAsync())
                throw new InvalidOperationException($"{label}尚未可以填寫，已停止。");
            if (await locator.InputValueAsync() != value)
            {
                await locator.FillAsync(value);
                await locator.PressAsync("Tab");
            }
        }

        async Task FillNumbers(ILocator row, string[] keys)
        {
            var controls = Numeric(row);
            // A differing count means the layout no longer fits the key order, so nothing in that
            // group is filled.
            if (await controls.CountAsync() != keys.Length) throw new InvalidOperationException("591 數字欄位格式已改變，已停止。");
            foreach (var (key, index) in keys.Select((k, i) => (k, i)))
                await FillText(controls.Nth(index), expected[key], "房屋數字欄位");
        }

        async Task Choose(ILocator row, string value)
        {
            Guard(page, id, ct);
            // The radio must be unique by exact name; a click on an already checked radio resends
            // the same choice.
            await FacebookClick.CheckSpacedAsync(await One(row.GetByRole(AriaRole.Radio, new() { Name = value, Exact = true }), value), ct: ct);
        }
    }

    /// 兩部分只覆蓋服務發出的本機佔位值；遠端縮圖若重複影像也會保留順序。
    public static Portal591EditorSnapshot ResolveStagedPhotos(Portal591EditorSnapshot snapshot, IReadOnlyList<Portal591StagedPhoto> staged)
        => snapshot with { PhotoUrls = ResolveStagedPhotos(snapshot.PhotoUrls, staged) };

    /// <summary>
    /// Works by index: a source at position i is replaced by staged[i].Url only when it starts with
    /// local-sha256: and equals staged[i].Preview. A placeholder P at index 0 with
    /// staged[0].Preview P becomes staged[0].Url; any other value stays as read.
    /// </summary>
    internal static string[] ResolveStagedPhotos(string[] sources, IReadOnlyList<Portal591StagedPhoto> staged)
        => sources.Select((value, i) => value.StartsWith("local-sha256:", StringComparison.Ordinal)
            && i < staged.Count && staged[i].Preview == value ? staged[i].Url : value).ToArray();

    /// <summary>
    /// Photos go to the house-photo field, not the layout field. The reader passes true to
    /// ReadAsync. The caller passes the returned array back as previousUrls and reuses the same
    /// staged list.
    /// </summary>
    public static Task<string[]> UploadAsync(IPage page, string id, PhotoFile photo, string[] previousUrls, CancellationToken ct, List<Portal591StagedPhoto>? staged = null)
        => UploadFormPhotoAsync(page, photo, previousUrls, ct, staged ?? [], () => Guard(page, id, ct),
            async () => (await Portal591EditorReader.ReadAsync(page, id, ct, true)).PhotoUrls, false);

    /// <summary>
    /// The event handlers can run on other threads, so the shared counters are changed with
    /// Interlocked and read with Volatile.
    /// </summary>
    internal static async Task<string[]> UploadFormPhotoAsync(
        IPage page, PhotoFile photo, string[] previousUrls, CancellationToken ct, List<Portal591StagedPhoto> staged,
        Action guard, Func<Task<string[]>> readPhotos, bool layout = false)
    {
        guard();
        PublicationService.VerifyPhoto(photo);
        var extension = Path.GetExtension(photo.Path).ToLowerInvariant();
        // Lower-casing lets .JPG and .Png pass; any other extension stops before the page is
        // touched.
        if (extension is not ".jpg" and not ".jpeg" and not ".png") throw new InvalidOperationException("591 房屋照片必須是 JPG 或 PNG。");
        var completed = new ConcurrentQueue<IResponse>();
        var requests = new ConcurrentDictionary<IRequest, byte>();
        var armed = 0; var requestCount = 0; var navigationEpoch = 0; var failed = 0;
        var mainFrame = page.MainFrame;
        // Any main-frame navigation makes the epoch non-zero, and GuardLoad throws from then on.
        EventHandler<IFrame> navigated = (_, frame) => { if (ReferenceEquals(frame, mainFrame)) Interlocked.Increment(ref navigationEpoch); };
        EventHandler<IRequest> request = (_, item) =>
        {
            // Requests are ignored until armed is set just before the file is handed over, so
            // earlier traffic cannot be taken for this upload.
            if (Volatile.Read(ref armed) == 0 || item.Url != "https://user.591.com.tw/home/file/uploadComplete" || item.Method != "POST") return;
            // If reading the request's frame throws, the upload is marked failed instead of being
            // guessed.
            try { if (!ReferenceEquals(item.Frame, mainFrame)) return; }
            catch (PlaywrightException) { Interlocked.Exchange(ref failed, 1); return; }
            // TryAdd counts the same request object once; a second distinct request makes
            // requestCount 2.
            if (requests.TryAdd(item, 0)) Interlocked.Increment(ref requestCount);
        };
        EventHandler<IResponse> response = (_, item) =>
        {
            if (requests.ContainsKey(item.Request)) completed.Enqueue(item);
        };
        EventHandler<IRequest> requestFailed = (_, item) =>
        {
            if (requests.ContainsKey(item)) Interlocked.Exchange(ref failed, 1);
        };
        // Stops on navigation, a changed main frame, a failed tracked request or more than one
        // upload-complete request.
        void GuardLoad()
        {
            guard();
            if (Volatile.Read(ref navigationEpoch) != 0 || !ReferenceEquals(page.MainFrame, mainFrame))
                throw new InvalidOperationException("照片處理期間頁面已重新載入或切換，這次停止；不儲存、不重送。");
            if (Volatile.Read(ref failed) != 0) throw new InvalidOperationException("這張照片的完成請求中斷，請只查證，不重送。");
            if (Volatile.Read(ref requestCount) > 1) throw new InvalidOperationException("本次出現多個照片完成請求，無法唯一對應；請只查證。");
        }
        // Handlers are attached before the first read and removed in finally on every path.
        page.FrameNavigated += navigated; page.Request += request; page.Response += response; page.RequestFailed += requestFailed;
        try
        {
            // Before uploading, the form's photos, with this run's placeholders resolved, must
            // equal previousUrls.
            Portal591Backfill.RequirePhotos(ResolveStagedPhotos(await readPhotos(), staged), previousUrls);
            // 591 的格局圖與房屋照片使用不同欄位；只選各自唯一的上傳控件，不用 .first()。
            var input = layout
                ? page.Locator("[data-position='layout-pic']:visible .ant-upload-wrapper.inline-block input[type=file]")
                : page.Locator("[data-position='pictures'] .ant-upload-wrapper[title='點擊上傳照片'] input[type=file]");
            var upload = await One(input, layout ? "格局圖上傳欄位" : "房屋照片上傳欄位");
            // 讀檔和上線前再次驗證內容與大小，避免轉檔後、上傳間換檔。
            var bytes = await File.ReadAllBytesAsync(photo.Path, ct);
            if (bytes.Length > 25_000_000 || !string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)), photo.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("照片內容已改變或超過網站大小限制，這次沒有送出照片。");
            GuardLoad();
            // Arming comes after the final GuardLoad, so only requests caused by this upload are
            // tracked.
            Interlocked.Exchange(ref armed, 1);
            // .png sends image/png; .jpg and .jpeg send image/jpeg.
            await upload.SetInputFilesAsync(new FilePayload
            {
                Name = Path.GetFileName(photo.Path),
                MimeType = Path.GetExtension(photo.Path).Equals(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg",
                Buffer = bytes
            });
            GuardLoad();
            // 前端增加縮圖可能晚於正式上傳 API；不 reload、不重送，只短期等待同一證據一致。
            var deadline = DateTimeOffset.UtcNow.AddSeconds(45);
            while (DateTimeOffset.UtcNow < deadline)
            {
                GuardLoad();
                if (completed.Count > 1) throw new InvalidOperationException("本次出現多個照片完成回應，無法唯一對應；請只查證，不重送。");
                try
                {
                    var raw = await readPhotos(); GuardLoad(); var latest = ResolveStagedPhotos(raw, staged);
                    // With 3 previous photos, only 3 (still waiting) or 4 are allowed; anything
                    // else means the set was changed elsewhere.
                    if (latest.Length < previousUrls.Length || latest.Length > previousUrls.Length + 1)
                        throw new InvalidOperationException("上傳期間照片數量或順序已改變，已停止；不會刪除照片或補送。");
                    // Existing photos must keep their order; only the tail may be new.
                    Portal591Backfill.RequirePhotos(latest.Take(previousUrls.Length).ToArray(), previousUrls);
                    // Needs both the extra thumbnail and a reply; until both exist the loop keeps
                    // waiting.
                    if (latest.Length == previousUrls.Length + 1 && completed.TryPeek(out var reply))
                    {
                        if (!reply.Ok) throw new InvalidOperationException("591 沒有確認這張照片上傳完成，請只查證。");
                        var text = await reply.TextAsync().WaitAsync(TimeSpan.FromSeconds(10), ct); GuardLoad();
                        // 上传完成体只用于核对；大正文不解析、不记录。
                        if (text.Length > 16 * 1024) throw new InvalidOperationException("照片完成回應格式不符，已停止。");
                        using var document = JsonDocument.Parse(text);
                        var root = document.RootElement;
                        // The reply must have numeric status 1, a positive int64 data.file_id and
                        // a string data.cover_pic, as in
                        // {"status":1,"data":{"file_id":42,"cover_pic":"..."}}.
                        if (!root.TryGetProperty("status", out var status) || !status.TryGetInt32(out var code) || code != 1
                            || !root.TryGetProperty("data", out var data) || !data.TryGetProperty("file_id", out var fileIdElement)
                            || !fileIdElement.TryGetInt64(out var fileId) || fileId <= 0
                            || !data.TryGetProperty("cover_pic", out var coverElement) || coverElement.ValueKind != JsonValueKind.String)
                            throw new InvalidOperationException("照片完成回應缺少成功狀態或照片編號，請只查證。");
                        var uploadedUrl = coverElement.GetString()!;
                        Portal591Backfill.RequirePhotos([uploadedUrl], [uploadedUrl]);
                        // Rejects a URL already among the earlier photos, a file id already
                        // staged, a non-absolute URL, a path outside /house/, or anything other
                        // than exactly one reply and one request.
                        if (previousUrls.Contains(uploadedUrl, StringComparer.Ordinal) || staged.Any(p => p.FileId == fileId)
                            || !Uri.TryCreate(uploadedUrl, UriKind.Absolute, out var url) || !url.AbsolutePath.StartsWith("/house/", StringComparison.Ordinal)
                            || completed.Count != 1 || Volatile.Read(ref requestCount) != 1)
                            throw new InvalidOperationException("照片完成回應與新增縮圖不符，請只查證。");
                        // 本次若有重複影像，縮圖按順序比對后可能回傳更早那張遠端網址。
                        if (!raw[^1].StartsWith("local-sha256:", StringComparison.Ordinal)) Portal591Backfill.RequirePhotos([raw[^1]], [uploadedUrl]);
                        // Recording the preview, URL and file id lets later reads resolve the
                        // placeholder and catch a reused file id.
                        staged.Add(new(raw[^1], uploadedUrl, fileId));
                        return [.. previousUrls, uploadedUrl];
                    }
                }
                catch (InvalidDataException) { }
                await Task.Delay(250, ct);
            }
            throw new InvalidOperationException("這張照片的上傳結果還未確認，已停止；請先查看原筆資料，不要重送。");
        }
        finally
        {
            // Disarm and unsubscribe always run, so no handler outlives this upload.
            Interlocked.Exchange(ref armed, 0);
            page.FrameNavigated -= navigated; page.Request -= request; page.Response -= response; page.RequestFailed -= requestFailed;
        }
    }

    /// <summary>
    /// The declaration box is re-read, dialogs are counted, and the button must be unique, visible
    /// and enabled. URL and dialogs are checked again after focusing, since focus can change the
    /// page.
    /// </summary>
    private static async Task<ILocator> ReadyToSave(IPage page, string id, CancellationToken ct)
    {
        Guard(page, id, ct);
        // 一定讓使用者自己核對儲存宣告。
        await RequireBox(page, "我已閲讀並確認經紀業資料無誤", true);
        if ((await ReadSaveView(page)).BlockingDialogs != 0) throw new InvalidOperationException("591 有其他提示或驗證視窗，這次先停止；不操作被遮住的儲存按鈕。");
        var button = await One(page.GetByRole(AriaRole.Button, new() { Name = "確認修改", Exact = true }), "原物件確認修改按鈕");
        if (!await button.IsVisibleAsync() || !await button.IsEnabledAsync()) throw new InvalidOperationException("591 尚未可以確認修改，已停止；不重送。");
        // Focus lets SaveAsync press Enter on this exact button.
        await button.FocusAsync();
        // 與前面的值或視窗狀態都要在最後一次確認時仍相同。
        Guard(page, id, ct);
        if ((await ReadSaveView(page)).BlockingDialogs != 0) throw new InvalidOperationException("591 出現其他視窗，這次先停止；不儲存。");
        return button;
    }

    /// 只確認驗證和唯一可操作按鈕，不按下網站儲存；供重新開始前避免重複送出原編輯器。
    public static async Task CheckSaveReadyAsync(IPage page, string id, CancellationToken ct)
        => await ReadyToSave(page, id, ct);

    /// <summary>
    /// Presses the button once. It returns only on a new success notice or a URL change, once no
    /// tracked request is pending; every other outcome throws without pressing again.
    /// </summary>
    public static async Task SaveAsync(IPage page, string id, CancellationToken ct)
    {
        var button = await ReadyToSave(page, id, ct);
        // 按下前的畫面只用來排除舊提示和比對網址，不當成這次儲存的結果。
        var initial = await ReadSaveView(page);
        // pending holds in-flight mutating requests to the portal, observedRequests turns 1 at the
        // first one, and requestFailed records a failed tracked request.
        var pending = new ConcurrentDictionary<IRequest, byte>();
        var observedRequests = 0;
        var requestFailed = 0;
        EventHandler<IRequest> requestStarted = (_, request) =>
        {
            if (!IsObservableSaveRequest(request)) return;
            pending.TryAdd(request, 0);
            Interlocked.Exchange(ref observedRequests, 1);
        };
        EventHandler<IRequest> requestFinished = (_, request) => pending.TryRemove(request, out byte _);
        EventHandler<IRequest> requestAborted = (_, request) =>
        {
            if (pending.TryRemove(request, out byte _)) Interlocked.Exchange(ref requestFailed, 1);
        };
        page.Request += requestStarted; page.RequestFinished += requestFinished; page.RequestFailed += requestAborted;
        try
        {
            Guard(page, id, ct);
            // Enter is sent once; no path in the loop sends it again.
            await button.PressAsync("Enter");
            var deadline = DateTimeOffset.UtcNow.AddSeconds(45);
            while (DateTimeOffset.UtcNow < deadline)
            {
                ct.ThrowIfCancellationRequested();
                if (page.IsClosed) throw new InvalidOperationException("591 儲存視窗已關閉，結果尚未確認；不重送。");
                // 登出/重新載入可能讓 evaluate 執行上下文消失；此時稍候再讀。
                SaveView current; try { current = await ReadSaveView(page); } catch (PlaywrightException) when (page.Url != initial.Url) { await Task.Delay(100, ct); continue; }
                // 儲存可能登出、重新導向或顯示登入/驗證；這裡只看公開網址，不記錄其中值。
                if (!Uri.TryCreate(current.Url, UriKind.Absolute, out var locationUri)
                    || locationUri.Scheme != Uri.UriSchemeHttps
                    || locationUri.Host != "user.591.com.tw"
                    || !locationUri.IsDefaultPort
                    || locationUri.UserInfo.Length != 0)
                    throw new InvalidOperationException("591 儲存後離開預期網站，結果尚未確認；不重送。");
                if (current.BlockingDialogs != 0)
                    throw new InvalidOperationException("591 儲存後出現其他提示視窗，結果尚未確認；不再操作儲存。");
                // Results are judged only when no tracked request is still in flight.
                if (pending.IsEmpty)
                {
                    // Before any request is seen, notices shown before the press are ignored; a
                    // leftover success toast with no request cannot count as success. After one is
                    // seen, every current notice counts.
                    var notices = current.Notices
                        .Where(n => Volatile.Read(ref observedRequests) != 0 || !initial.Notices.Contains(n, StringComparer.Ordinal)).ToArray();
                    // Failure is checked before success, so a screen showing both is treated as
                    // failed.
                    if (Volatile.Read(ref requestFailed) != 0 || notices.Any(IsSaveFailure))
                        throw new InvalidOperationException("591 回報儲存失敗或連線中斷，結果尚未確認；已保留紀錄，不再按確認修改。");
                    if (notices.Any(IsSaveSuccess) || current.Url != initial.Url) return;
                }
                await Task.Delay(100, ct);
            }
            throw new InvalidOperationException("591 尚未顯示儲存完成，已保留待查證；不重新按確認修改。");
        }
        finally
        {
            page.Request -= requestStarted; page.RequestFinished -= requestFinished; page.RequestFailed -= requestAborted;
        }
    }

    /// <summary>
    /// Only POST, PUT, PATCH and DELETE to the portal's domain or a subdomain count. A host like
    /// x591.com.tw fails, because the suffix check includes the leading dot.
    /// </summary>
    internal static bool IsObservableSaveRequest(IRequest request)
    {
        if (request.Method != "POST" && request.Method != "PUT" && request.Method != "PATCH" && request.Method != "DELETE")
            return false;
        if (!Uri.TryCreate(request.Url, UriKind.Absolute, out var url)) return false;
        return url.Host == "591.com.tw" || url.Host.EndsWith(".591.com.tw", StringComparison.Ordinal);
    }
}
