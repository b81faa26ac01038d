/*
 * Derives a listing's search fields: sale or rent label, city and district, a whole-number price
 * and a building type.
 */
namespace RealtorAuto.Core;

public sealed record CleanupSummary(int Listings, int Groups, int Attention);

public sealed record PropertyListFields(
    string TransactionType,
    string City,
    string District,
    string PriceText,
    decimal? PriceNtd,
    string BuildingType)
{
    public static PropertyListFields From(PublicProperty facts)
    {
        var area = TaiwanAdministrativeAreas.Resolve(facts.Region, facts.Address);
        var isSale = facts.Kind == PropertyKind.Sale;
        var amount = isSale ? facts.SalePriceWan : facts.MonthlyRent;
        var unit = isSale ? 10_000m : 1m;
        // Sale prices count in ten thousands, so 1234.5 becomes 12,345,000; a missing,
        // non-positive or long-overflowing amount gives null.
        var total = amount > 0 && amount <= long.MaxValue / unit ? amount * unit : null;
        // A fraction left after scaling, as 0.12345 giving 1234.5, also drops the price.
        if (total is { } value && value != decimal.Truncate(value))
        {
            total = null;
        }

        // The first non-blank value among the keys, in listed order, wins; otherwise the template
        // picks a default.
        var buildingType = BuildingTypeKeys.Select(key => facts.AdditionalFacts.GetValueOrDefault(key)?.Trim())
                               .FirstOrDefault(value => !string.IsNullOrEmpty(value))
                           ?? facts.Template switch
                           {
                               PropertyTemplate.Townhouse => "透天",
                               PropertyTemplate.Shop or PropertyTemplate.RentalShop => "店面",
                               PropertyTemplate.Land => "土地",
                               _ => "",
                           };

        // Display price is kept only when the numeric price survived.
        return new(
            isSale ? "出售" : "出租",
            area.City,
            area.District,
            total.HasValue ? facts.DisplayPrice : "",
            total,
            buildingType);
    }

    private static readonly string[] BuildingTypeKeys = ["房屋型態", "591房屋型態", "建物型態", "房屋類型", "住宅類型", "建物類型", "物件類型"];
}
