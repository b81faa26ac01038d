using System;

namespace RealtorAuto.Core;

/// <summary>
/// 发布快照：把一个 PropertyVersion 的最终形态固定下来。
/// ContentHash 用于去重与溯源。
/// </summary>
/// <param name="GroupShareText">群发文案，可留空。</param>
public sealed record PublicationSnapshot(
    Guid Id,
    Guid VersionId,
    Guid PropertyId,
    string ContentHash,
    string Title,
    long PriceYuan,
    string Description,
    string Region,
    PhotoFile[] Photos,
    BrandProfile Brand,
    DateTimeOffset CreatedAt,
    string? GroupShareText = null);

/// <summary>Facebook 账号。</summary>
public sealed record FacebookAccount(
    string Id,
    string ProfileUrl,
    string DisplayName,
    string UserDataDir);

/// <summary>我的群组。</summary>
public sealed record MyGroup(
    string Id,
    string Name,
    string Url,
    string RegionTag,
    string PropertyTypeTag,
    bool Enabled = true);

/// <summary>待发布任务。</summary>
public sealed record PublicationPlan(
    Guid Id,
    Guid SnapshotId,
    string AccountId,
    string[] GroupIds,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ConfirmedAt = null);
