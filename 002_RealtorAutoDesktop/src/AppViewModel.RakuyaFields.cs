/*
 * Holds the field-by-field comparison between a saved local property and a closed listing's
 * original readback. ClearRakuyaFieldCheck resets the result and rows, and chooses its message by
 * whether a result existed. RakuyaFieldInput gathers the inputs, requiring a readback for the
 * currently selected item and no unsaved property or brand edits.
 */
using System.Collections.ObjectModel;
using RealtorAuto.Automation;
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

public sealed partial class AppViewModel
{
    private PortalRakuyaFields? rakuyaFieldResult;
    private string rakuyaFieldStatus =
        "先選取本機物件，再讀取上方樂屋關閉物件的原資料，就能逐項查看準備填入的內容。這一步只比較，不會儲存網站。";

    public ObservableCollection<PortalRakuyaFieldRow> PortalRakuyaFieldRows { get; } = [];
    public PortalRakuyaFields? RakuyaFieldResult
    {
        get => rakuyaFieldResult;
        private set => Set(ref rakuyaFieldResult, value);
    }
    public string RakuyaFieldStatus
    {
        get => rakuyaFieldStatus;
        private set => Set(ref rakuyaFieldStatus, value);
    }
    public ActionCommand CompareRakuyaFieldsCommand { get; private set; } = null!;

    private void ClearRakuyaFieldCheck()
    {
        // Read before the reset so the status can say a previous comparison was dropped, instead
        // of repeating the first-use guidance.
        var hadResult = lastRakuyaFieldHash is not null;
        lastRakuyaFieldHash = null;
        RakuyaFieldResult = null;
        PortalRakuyaFieldRows.Clear();
        RakuyaFieldStatus = hadResult
            ? "資料已改變，前次欄位比較已收起，請重新比較。"
            : "先選取本機物件，再讀取上方樂屋關閉物件的原資料，就能逐項查看準備填入的內容。這一步只比較，不會儲存網站。";
    }

    /// <summary>
    /// The readback must come from the same alias, and its item must hash the same as the current
    /// selection, which ties the original to the listing now chosen.
    /// </summary>
    private (PropertyDraft Draft, BrandProfile Brand, PortalRakuyaAccount Account,
        PortalRakuyaOriginalReadback Original) RakuyaFieldInput()
    {
        var selection = CaptureRakuyaOriginalSelection();
        var account = selection.Account;
        var item = selection.Item;
        if (lastRakuyaOriginalRead is not { } read ||
            read.Alias != account.Alias ||
            DataJson.Hash(read.Item) != DataJson.Hash(item))
        {
            throw new InvalidOperationException(
                "請先讀取這筆樂屋關閉物件的原資料，再比較準備填入的內容。");
        }
        var property = RequiredPortalProperty();
        // The editor is compared against the required property returned here, and that saved copy
        // is what gets compared.
        if (DataJson.Hash(Editor.Build()) != DataJson.Hash(property))
        {
            throw new InvalidOperationException(
                "房屋資料或照片有尚未儲存的修改，請先儲存物件草稿再比較。");
        }
        // Brand contact data goes into the comparison too, so unsaved brand edits block it the
        // same way unsaved property edits do.
        var brand = Store.GetBrand();
        if (DataJson.Hash(BuildBrand()) != DataJson.Hash(brand))
        {
            throw new InvalidOperationException(
                "品牌聯絡資料有尚未儲存的修改，請先到「我的」儲存刊登資料，再比較。");
        }
        return (property, brand, account, read.Original);
    }
}
