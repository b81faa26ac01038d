/*
 * Turns one field property document into the label strings that a list row shows: its title, sale
 * or rent category, price, count of open platform issues, ad permission and lifecycle status.
 */
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

public sealed record FieldDraftRow(
    FieldPropertyDocument Document,
    string Status,
    bool HasFormalProperty = false)
{
    public string Title => string.IsNullOrWhiteSpace(Document.Facts.Title) ? "未命名現場草稿" : Document.Facts.Title;
    public string Category => $"{(Document.Facts.Kind == PropertyKind.Rental ? "出租" : "出售")} · {Document.Classification.Category}";
    /// <summary>
    /// Only Rent shows the monthly rent; every other kind shows the sale price in 萬, both with
    /// thousands separators.
    /// </summary>
    public string Price => Document.Facts.Kind == PropertyKind.Rental
        ? $"{Document.Facts.MonthlyRent:N0} 元／月"
        : $"{Document.Facts.SalePriceWan:N0} 萬元";
    /// <summary>
    /// With 3 issues this reads "591 尚有 3 項待補／確認"; with 0 it shows the completed text.
    /// </summary>
    public string DataStatus => FieldSchema.PlatformIssues(Document).Length is var issues && issues > 0
        ? $"591 尚有 {issues} 項待補／確認"
        : "591 格式檢查已補齊（未送出網站）";

    /// <summary>
    /// A missing detail or an unlisted state falls through to the pending label.
    /// </summary>
    public string AdPermission => Document.Details.GetValueOrDefault("onlineAdPermission")?.State switch
    {
        FieldAnswerState.Yes => "允許網路廣告",
        FieldAnswerState.No => "不允許網路廣告",
        FieldAnswerState.NotApplicable => "不適用",
        _ => "廣告權限待確認"
    };

    public bool CanOpen => !Document.Deleted;

    /// <summary>
    /// Deletion outranks HasFormalProperty.
    /// </summary>
    public string PropertyStatus => !Document.Deleted
        ? !HasFormalProperty ? "草稿" : "已轉成正式物件"
        : "刪除待確認";

    public override string ToString() => Title;
}
