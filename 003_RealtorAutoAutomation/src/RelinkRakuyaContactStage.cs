/*
 * Immutable records for a property portal's listing inventory: raw text rows read from a listing
 * page, the page's paging and load indicators, and parsed items with a numeric price and a state.
 */
namespace RealtorAuto.Automation;

public sealed record PortalRakuyaInventoryRow(
    string Title,
    string PublicUrl,
    string EditUrl,
    string Address,
    string PriceText,
    string Attributes,
    string Seller,
    string DateText);

public sealed record PortalRakuyaLoadProof(int Total, int PageSize, string[] RowIds);

/// <summary>
/// Record equality compares these array members by reference, so two pages with the same contents
/// in different arrays are not equal.
/// </summary>
public sealed record PortalRakuyaInventoryPage(
    string Url,
    string[] SignedInNames,
    string[] SearchValues,
    string[] Filters,
    bool Loading,
    string TotalText,
    string CurrentPage,
    string[] PageNumbers,
    PortalRakuyaInventoryRow[] Rows,
    string? EmptyText = null,
    PortalRakuyaLoadProof? LoadProof = null);

/// <summary>
/// Unlike the row's PriceText string, the price here is held as a whole number.
/// </summary>
public sealed record PortalRakuyaInventoryItem(
    string Id,
    string Title,
    long PriceYuan,
    string Address,
    string Attributes,
    string Seller,
    string DateText,
    PortalRakuyaInventoryState State,
    string PublicUrl,
    string EditUrl);
