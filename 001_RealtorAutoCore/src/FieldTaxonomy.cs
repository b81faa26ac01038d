/*
 * Declares records for listing categories and per-platform form-field rules, plus a converter for
 * PublicProperty. The converter sends both reading and writing through one cached options
 * instance, whose resolver strips the title and price members from PublicProperty's contract.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace RealtorAuto.Core;

public sealed record FieldBranch(
    string Kind,
    string LegalUse,
    string Category,
    string[] BuildingForms,
    string Status,
    string Source,
    string CheckedAt,
    string[]? VerifiedBuildingForms = null)
{
    /// <summary>
    /// Ignored by JSON, so a deserialized branch carries the empty dictionary until code sets it
    /// through init.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyDictionary<string, string> SaleFormUrls { get; init; } = new Dictionary<string, string>();
}

public sealed record FieldPlatformRule(
    string Kind,
    string[] Categories,
    string Field,
    string PlatformLabel,
    string Type,
    string Unit,
    string RequiredWhen,
    string[] Options,
    string Source,
    string Status,
    decimal? Min = null,
    decimal? Max = null,
    int? MaxLength = null,
    string Requirement = "Unverified",
    FieldCondition? ShowWhen = null);

// Writes and reads a property without its listing title and prices, so a
// draft is seeded only with the property facts and the operator supplies
// the title and price.
public sealed class FieldFactsConverter : JsonConverter<PublicProperty>
{
    private static readonly JsonSerializerOptions DraftOptions = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        var resolver = new DefaultJsonTypeInfoResolver();
        resolver.Modifiers.Add(info =>
        {
            if (info.Type != typeof(PublicProperty))
            {
                return;
            }

            // Names are matched after DataJson.Options' naming policy has been applied, which is
            // why they are camelCase. ToArray takes a snapshot of the matches so that removing
            // them does not disturb the enumeration.
            foreach (var p in info.Properties.Where(p =>
                p.Name == "priceYuan"
                || p.Name == "listingTitle"
                || p.Name == "displayPrice").ToArray())
            {
                info.Properties.Remove(p);
            }
        });
        // Copies the shared options but swaps in this resolver, so only this instance sees the
        // trimmed contract.
        return new JsonSerializerOptions(DataJson.Options) { TypeInfoResolver = resolver };
    }

    /// <summary>
    /// Title and price members in the input are not bound to the result.
    /// </summary>
    public override PublicProperty Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
        => JsonSerializer.Deserialize<PublicProperty>(ref reader, DraftOptions)!;

    public override void Write(
        Utf8JsonWriter writer,
        PublicProperty value,
        JsonSerializerOptions options)
        => JsonSerializer.Serialize(writer, value, DraftOptions);
}
