/*
 * Holds one planned or performed timeline action as an immutable record and derives display text
 * from its Kind and State. When serialized to JSON, DailyRotation is omitted while false and
 * PriorPostUrls while null.
 */
namespace RealtorAuto.Core;

using System.Text.Json.Serialization;

/// <summary>
/// One concrete thing that will happen on a reader-visible surface: a
/// planned post or post removal that carries its exact addressable URLs.
/// See <see cref="ActionLabel"/>.
/// </summary>
public sealed record TimelineAction(
    Guid Id,
    Guid SnapshotId,
    string AccountId,
    string ProfileUrl,
    TimelineActionKind Kind,
    Guid? ParentId,
    DateTimeOffset CreatedAt,
    IntentState? State = null,
    DateTimeOffset? SubmittedAt = null,
    string? PostUrl = null,
    string? Error = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool DailyRotation = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string[]? PriorPostUrls = null)
{
    /// <summary>
    /// Only Publish and MoveToTrash get their own text; every other Kind value falls through to the
    /// permanent-delete label.
    /// </summary>
    public string ActionLabel =>
        Kind switch
        {
            TimelineActionKind.Publish => "發到個人動態牆",
            TimelineActionKind.MoveToTrash => "將這次貼文移到垃圾桶",
            _ => "永久刪除這次個人貼文",
        };

    /// <summary>
    /// A null State means the action has no state yet, and DailyRotation picks between a
    /// waiting-to-publish label and a preview label. Any non-null state not listed gets the
    /// not-yet-submitted label.
    /// </summary>
    public string StateLabel =>
        State switch
        {
            IntentState.Verified => "已確認成功",
            IntentState.InFlight => "準備處理",
            IntentState.Submitted => "已送出，查證中",
            IntentState.Unknown => "結果不明，請先查證",
            null => DailyRotation ? "等待發布" : "預覽，尚未發佈",
            _ => "尚未送出",
        };
}
