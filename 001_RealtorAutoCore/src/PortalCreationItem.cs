/*
 * Describes one portal creation item: id, title, yuan price, area and a rental flag that defaults
 * to sale.
 */
namespace RealtorAuto.Core;

public sealed record PortalCreationItem(
    string Id,
    string Title,
    long PriceYuan,
    PortalCreationArea Area,
    bool Rental = false);
