/*
 * Opens the portal account of a creation plan for checking: the account's inventory as the journal
 * compares it, and one saved listing read back from its editor with its photos frozen.
 */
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

    /// <summary>The 591 form's photos in section order: housing photos, then the layout photo when the plan has one.</summary>
    private static async Task<string[]> ReadPrepared591SectionsAsync(IPage page, PortalDraftPlan plan) =>
        [.. await Read591PhotosAsync(page), .. await Read591LayoutPhotosAsync(page, plan.PhotoSections?.LayoutIndex is not null)];
}
