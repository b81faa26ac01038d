/*
 * Holds one immutable listing draft for either the Rakuya portal or 591, plus optional review,
 * write-check, step, persistence and creation data that only some flows fill in. Every display
 * label is worked out from Identity.Portal, Entrustment, State and the photo data. PhotoLabel uses
 * PhotoSections when they are present and falls back to plain numbering when they are not.
 * StateLabel gives an extra message for confirmed Rakuya drafts that are not creating a new
 * listing.
 */
using System;
using System.Text.Json.Serialization;

namespace RealtorAuto.Core;

/// <summary>
/// The optional members after State default to null, or false for CreateNew, and the JsonIgnore
/// conditions leave them out of written JSON while they keep those defaults.
/// </summary>
public sealed record PortalDraftPlan(
    Guid Id,
    Guid PropertyId,
    PortalIdentity Identity,
    PortalEntrustment Entrustment,
    PublicProperty Facts,
    string Description,
    string Disclosure,
    PhotoFile[] Photos,
    string SourceHash,
    string ContentHash,
    DateTimeOffset PreparedAt,
    string? ExistingId = null,
    PortalDraftState State = PortalDraftState.Prepared,
    DateTimeOffset? ConfirmedAt = null,
    DateTimeOffset? SubmittedAt = null,
    string? ExternalId = null,
    DateTimeOffset? VerifiedAt = null,
    string? Error = null,
    DateTimeOffset? ContinuedAt = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    PortalPhotoSections? PhotoSections = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    PortalRakuyaFrozenReview? RakuyaReview = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    PortalRakuyaWriteCheck? RakuyaPrewrite = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    PortalRakuyaStep[]? RakuyaSteps = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    PortalRakuyaPersistenceProof? RakuyaPersistence = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool CreateNew = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    PortalCreationInventory? CreationBaseline = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    DateTimeOffset? CreationSaveStartedAt = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    PortalCreationLookup? LastCreationLookup = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? CreationBuyerPaysFee = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Portal591ParkingChoices? CreationParking = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Portal591CreationPhoto[]? CreationPhotos591 = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? CreationDirection591 = null)
{
    // Any portal value other than Rakuya is labelled as 591.
    public string PortalLabel => Identity.Portal == PropertyPortal.Rakuya ? "樂屋網" : "591";
    // Ignored by JSON. It yields the Rakuya destination text for Rakuya drafts and the other
    // destination text for every other portal.
    [JsonIgnore]
    public string CreationDestination =>
        Identity.Portal == PropertyPortal.Rakuya
            ? "可售庫存"
            : "關閉中的物件";
    // Any entrustment other than Exclusive gets the general label.
    public string EntrustmentLabel => Entrustment == PortalEntrustment.Exclusive ? "專任委託" : "一般委託";

    public string PhotoLabel(int index)
    {
        // The index must lie from 0 to Photos.Length - 1, so with 3 photos an index of 3 throws.
        if (index < 0 || index >= Photos.Length)
            throw new ArgumentOutOfRangeException(nameof(index));
        var sections = PhotoSections;
        if (sections is not null)
        {
            // The sections are checked against the current photo count and portal each time before
            // their label is used.
            sections.Validate(Photos.Length, Identity.Portal);
            return sections.Label(index);
        }

        // The fallback is 1-based, so index 0 gives "照片 1". Rakuya drafts also get the extra
        // suffix.
        return $"照片 {index + 1}{(Identity.Portal == PropertyPortal.Rakuya ? "（舊預覽尚未分區）" : "")}";
    }

    public override string ToString()
        => $"{PortalLabel} · {Identity.AccountId} · {Facts.Title} · {StateLabel}";

    public string StateLabel => State switch
    {
        _ when State == PortalDraftState.Confirmed && RakuyaReview is null
            && Identity.Portal == PropertyPortal.Rakuya && !CreateNew => "圖文已核對，仍需原物件完整核對",
        PortalDraftState.Prepared => "請核對，尚未送出網站",
        PortalDraftState.Confirmed => "已確認內容，等待回填",
        PortalDraftState.Submitted => "已開始回填，正在查證",
        PortalDraftState.NeedsReview => "結果還沒確認，請先查看原筆資料",
        PortalDraftState.ClosedVerified => "已查證存入關閉物件區",
        PortalDraftState.CreationVerified => $"已查證新物件在「{CreationDestination}」",
        _ => "此預覽已取消"
    };
}
