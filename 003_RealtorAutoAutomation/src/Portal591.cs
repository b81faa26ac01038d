/*
 * Declares the 591 inventory states and the browser contract used for 591 sale listings. It reads
 * inventory and editor snapshots, checks and writes sale fields, uploads photos one by one and
 * saves.
 */
using System.Text.Json.Serialization;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

public enum Portal591InventoryState { Open, Closed, Deal }

public interface IPortal591BackfillBrowser
{
    Task<Portal591InventorySnapshot> ReadInventoryAsync(string brokerId, Action<string> progress, CancellationToken ct);
    Task<Portal591EditorSnapshot> ReadSaleEditorAsync(string id, CancellationToken ct);
    Task<Portal591EditorSnapshot> ReadCurrentSaleEditorAsync(string id, CancellationToken ct);
    /// <summary>
    /// Check and write take the same plan and fields, so a check can run against exactly what a
    /// write would apply.
    /// </summary>
    Task CheckSaleEditorAsync(PortalDraftPlan plan, Portal591SaleFields fields, CancellationToken ct);
    Task WriteSaleFieldsAsync(PortalDraftPlan plan, Portal591SaleFields fields, CancellationToken ct);
    Task<string[]> UploadSalePhotoAsync(string id, PhotoFile photo, string[] previousUrls, CancellationToken ct);
    Task CheckSaveReadyAsync(string id, CancellationToken ct);
    Task SaveSaleAsync(string id, CancellationToken ct);
}
