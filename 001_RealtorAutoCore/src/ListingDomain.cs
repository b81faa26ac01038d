/*
 * Holds the data records for property drafts, agent branding, photo files and numbered listing
 * versions, serialized with System.Text.Json. BrandProfile checks its five required text fields
 * and its portrait size in Validate, and builds its disclosure block from those same fields.
 */
using System.Text.Json.Serialization;

namespace RealtorAuto.Core;

public sealed record PropertyDraft
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public PublicProperty Facts { get; init; } = new();
    public string[] OriginalPhotos { get; init; } = [];
    /// <summary>
    /// WhenWritingNull leaves this key out of the JSON while the value is null; CoverLayout,
    /// LineId, DisplayName and LineQrPath work the same way.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PortalLayoutPhoto { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CoverLayout? CoverLayout { get; init; }
    public string OwnerPrivateNotes { get; init; } = "";
    public decimal? OwnerFloorPrice { get; init; }
    public bool Archived { get; init; }
}

public sealed record BrandProfile
{
    public string AgentName { get; init; } = "";
    public string Contact { get; init; } = "";
    public string Brokerage { get; init; } = "";
    public string LicenseNumber { get; init; } = "";
    public string ServiceFeeNotice { get; init; } = "";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LineId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DisplayName { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LineQrPath { get; init; }
    public string? LogoPath { get; init; }
    public string? PortraitPath { get; init; }
    public string AccentColor { get; init; } = "#387BA6";
    public bool PortraitOnLeft { get; init; }
    public string PortraitSize { get; init; } = "Medium";

    /// <summary>
    /// Checks each required field through PublicProperty.Require with a label and a length cap,
    /// such as 60 for AgentName. It then throws ArgumentException unless PortraitSize is Small,
    /// Medium or Large; the default Medium passes.
    /// </summary>
    public void Validate()
    {
        PublicProperty.Require(AgentName, "姓名", 60);
        PublicProperty.Require(Contact, "聯絡方式", 120);
        PublicProperty.Require(Brokerage, "經紀業名稱", 150);
        PublicProperty.Require(LicenseNumber, "營業員／經紀人證號", 150);
        PublicProperty.Require(ServiceFeeNotice, "服務費提示", 300);
        if (PortraitSize is not ("Small" or "Medium" or "Large")) throw new ArgumentException("人像尺寸無效。");
    }

    /// <summary>
    /// Builds five newline-separated lines, one per required field, each after its bracketed label.
    /// Validate is not called here, so an empty field still gets its label.
    /// </summary>
    public string Disclosure =>
        $"【聯絡人】{AgentName}\n【聯絡方式】{Contact}\n【經紀業名稱】{Brokerage}\n【營業員／經紀人證號】{LicenseNumber}\n【服務費提示】{ServiceFeeNotice}";
}

public sealed record PhotoFile(string Path, string Sha256, long Size);

/// <summary>
/// PriceDropWan and PriceDropPercent are nullable, so a version can carry no price-drop figures.
/// </summary>
public sealed record PropertyVersion(
    Guid Id,
    Guid PropertyId,
    int Number,
    string ContentHash,
    PublicProperty Facts,
    PhotoFile[] OriginalPhotos,
    DateTimeOffset CreatedAt,
    decimal? PriceDropWan,
    decimal? PriceDropPercent);
