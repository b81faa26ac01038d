/*
 * Opens the portal account of a creation plan for checking: the account's inventory as the journal
 * compares it, and one saved listing read back from its editor with its photos frozen. RunAsync
 * sends one confirmed creation plan through that session.
 */
using System.Globalization;
using Microsoft.Playwright;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

public sealed partial class PortalCreationBrowser
{
    /// <summary>
    /// 591 uses the bound broker id as the account witness and keeps the S/R prefix on item ids;
    /// Rakuya uses the bound email. An account that was never connected stops before a browser opens.
    /// </summary>
    private async Task<Session> OpenAsync(PortalDraftPlan plan, CancellationToken ct)
    {
        var alias = plan.Identity.AccountId;
        if (plan.Identity.Portal == PropertyPortal.Sale591)
        {
            var broker = new Portal591Accounts(store).Find(alias)?.BrokerId ?? throw new NeedsUserException("請先連接這個 591 帳號。");
            var portal = await Portal591Session.OpenAsync(store, alias, ct);
            return new(portal, portal.CreationPage, async token =>
            {
                var inventory = await portal.ReadCreationInventoryAsync(broker, token);
                return new(plan.Identity, inventory.BrokerId, inventory.Points, [.. inventory.Items.Select(i => new PortalCreationItem(i.Id, i.Title, i.PriceYuan,
                    i.State switch { Portal591InventoryState.Open => PortalCreationArea.Public, Portal591InventoryState.Closed => PortalCreationArea.Closed, _ => PortalCreationArea.Deal }, i.Rental))],
                    DateTimeOffset.UtcNow);
            }, async (rowId, photos, token) =>
            {
                var id = rowId.TrimStart('S');
                var page = portal.CreationPage();
                await page.GotoAsync("https://user.591.com.tw/post/two/sale/" + id, new() { WaitUntil = WaitUntilState.DOMContentLoaded });
                var saved = await ReadSaved591Async(page, id, photos, token, plan.PhotoSections?.LayoutIndex is not null);
                void Guard() => Portal591EditorReader.RequireUrl(page.Url, id);
                return new(rowId, saved.Title, saved.PriceYuan, saved.Address, saved.Description,
                    await ReadPhotos(saved.PhotoUrls, PropertyPortal.Sale591, token),
                    await Check591BuildingAreaAsync(page, plan.Facts.BuildingPing), await Read591BuyerFeeAsync(page), saved.LayoutCount,
                    await Check591ParkingChoicesAsync(page, plan.Facts, fill: false), saved.PhotoUrls,
                    await Check591DirectionAsync(page, plan.Facts.Orientation, fill: false, Guard));
            });
        }
        var email = new PortalRakuyaAccounts(store).Find(alias)?.Email ?? throw new NeedsUserException("請先連接這個樂屋帳號。");
        var rakuya = await PortalRakuyaSession.OpenAsync(store, alias, ct);
        return new(rakuya, rakuya.CreationPage, async token =>
        {
            var inventory = await rakuya.ReadInventoryAsync(email, _ => { }, token);
            return new(plan.Identity, inventory.Email, inventory.Points, [.. inventory.Items.Select(i => new PortalCreationItem(i.Id, i.Title, i.PriceYuan,
                i.State switch { PortalRakuyaInventoryState.Public => PortalCreationArea.Public, PortalRakuyaInventoryState.Stock => PortalCreationArea.Stock, _ => PortalCreationArea.Closed }))],
                DateTimeOffset.UtcNow);
        }, async (id, photos, token) =>
        {
            var edit = await rakuya.ReadEditorAsync(id, token);
            var page = rakuya.CreationPage();
            var sources = edit.PhotoUrls.Concat(edit.LayoutPhotoUrls).ToArray();
            if (sources.Length != photos) throw new NeedsUserException("樂屋已送出的新案照片尚未完整讀回，請查證原結果。");
            return new(id, edit.Values.GetValueOrDefault("hname", ""), Price(edit.Values.GetValueOrDefault("listprice", "0")),
                await ReadAddressAsync(page, false), await DescriptionInput(page, false).InnerTextAsync(),
                await ReadPhotos(sources, PropertyPortal.Rakuya, token), LayoutPhotoCount: edit.LayoutPhotoUrls.Length);
        });
    }

    /// <summary>
    /// Sends one confirmed creation plan. The baseline inventory is recorded before anything is
    /// typed; the form is filled and the photos uploaded; the person fills the address and looks
    /// the form over; every field and photo is read back against the plan, and the save is stamped
    /// in the journal before the single save click. The new listing is then looked up and read back
    /// as VerifyAsync does.
    /// </summary>
    public async Task<PortalDraftPlan> RunAsync(Guid planId, Func<string, CancellationToken, Task> askUser,
        Action<string> progress, CancellationToken ct)
    {
        var journal = new PortalDrafts(store);
        var plan = journal.Get(planId);
        if (!plan.CreateNew || plan.State != PortalDraftState.Confirmed)
            throw new NeedsUserException("請先核對這筆上拋預覽。");
        var sale591 = plan.Identity.Portal == PropertyPortal.Sale591;
        var session = await OpenAsync(plan, ct);
        await using var owned = session.Owned;
        progress("正在記錄網站目前的物件清單…");
        plan = journal.BeginCreation(plan.Id, await session.Inventory(ct), DateTimeOffset.UtcNow);
        var page = session.Page();
        void Guard() => RequireCreationPage(page.Url, plan.Identity.Portal);
        if (sale591)
        {
            var selection = Portal591SaleSelection.FromFacts(plan.Facts)
                ?? throw new NeedsUserException("這筆物件的 591 分類無法確認。");
            await page.GotoAsync(Sale591Picker, new() { WaitUntil = WaitUntilState.DOMContentLoaded });
            await Select591SaleCategoryAsync(page, selection, ct);
        }
        else
        {
            await page.GotoAsync(RakuyaCreate, new() { WaitUntil = WaitUntilState.DOMContentLoaded });
            Guard();
        }
        progress("正在填入標題、價格、說明與固定欄位…");
        await (await TitleInput(page, sale591)).FillAsync(plan.Facts.Title);
        await PriceInput(page, sale591).FillAsync(plan.Facts.SalePriceWan?.ToString(CultureInfo.InvariantCulture) ?? "");
        await DescriptionInput(page, sale591).FillAsync(plan.Description);
        string? direction = null;
        if (sale591)
        {
            await CheckFixed591SaleFieldsAsync(page, plan.Facts.AdditionalFacts.GetValueOrDefault("房屋現況"), fill: true, Guard);
            await Check591ParkingChoicesAsync(page, plan.Facts, fill: true);
            direction = await Check591DirectionAsync(page, plan.Facts.Orientation, fill: true, Guard);
            await Check591SingleFloorHomeAsync(page, plan.Facts, (input, value) => input.FillAsync(value), Guard);
        }
        else await GeneralRakuyaEntrustmentAsync(page, fill: true);
        progress("正在上傳照片…");
        var (staged, received) = await UploadPhotosAsync(page, plan, ct);
        await askUser($"請在網站填入地址「{plan.Facts.Address}」與樓層，並看過整份表單；完成後按繼續。尚未儲存。", ct);
        var parking = await RequirePreparedContent(page, plan, sale591, staged, received);
        if (sale591)
        {
            var initial = await ReadReady591SaveViewAsync(page);
            var save = SaveControl(page, PropertyPortal.Sale591);
            await RequireSaveControlReadyAsync(save, ct);
            var thumbnails = await Capture591ThumbnailsAsync(plan, staged, ct)
                ?? throw new NeedsUserException("591 的照片縮圖無法核對，這次沒有儲存。");
            plan = journal.RecordCreationSave(plan.Id, DateTimeOffset.UtcNow,
                await Read591BuyerFeeAsync(page, Portal591Defaults.BuyerPaysServiceFee(plan.Disclosure)), parking, thumbnails, direction);
            await save.ClickSpacedAsync(null, ct);
            await WaitFor591SaveAsync(page, initial, ct);
        }
        else
        {
            var stock = await RakuyaStockControlAsync(page);
            await RequireSaveControlReadyAsync(stock, ct);
            plan = journal.RecordCreationSave(plan.Id, DateTimeOffset.UtcNow, null);
            await SubmitRakuyaStockAsync(page, stock, () =>
            {
                if (page.IsClosed) throw new NeedsUserException("樂屋視窗已關閉，請查證這次上拋。");
            }, progress, ct);
        }
        progress("正在核對網站新增的物件…");
        return await VerifyAsync(journal, plan, session, ct);
    }

    /// <summary>The 591 form's photos in section order: housing photos, then the layout photo when the plan has one.</summary>
    private static async Task<string[]> ReadPrepared591SectionsAsync(IPage page, PortalDraftPlan plan) =>
        [.. await Read591PhotosAsync(page), .. await Read591LayoutPhotosAsync(page, plan.PhotoSections?.LayoutIndex is not null)];
}
