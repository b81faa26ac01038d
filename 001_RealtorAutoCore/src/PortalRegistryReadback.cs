/*
 * Immutable records for the results of portal checks; PortalIdentity pairs a portal with an
 * account id and sits inside the inventory and both readback records, and each of those also
 * stamps the time its check ran.
 */
namespace RealtorAuto.Core;

/// <summary>由渠道和账号组成的身份。</summary>
public sealed record PortalIdentity(PropertyPortal Portal, string AccountId);

/// <summary>某身份下核对到的现有房源；Complete 表示核对是否完整。</summary>
public sealed record PortalInventory(PortalIdentity Identity, DateTimeOffset CheckedAt, bool Complete, PortalExisting[] Matches);

/// <summary>
/// One listing matched during an inventory check, given by its portal id and whether it is closed.
/// </summary>
public sealed record PortalExisting(string Id, bool Closed);

/// <summary>成交后回读到的房源信息：标题、价格、地址、描述、照片及余额是否未变。</summary>
public sealed record PortalClosedReadback(PortalIdentity Identity, string Id, string Title, long PriceYuan,
    string? Address, string Description, int PhotoCount, bool PhotoOrderVerified, bool Closed, bool BalanceUnchanged, DateTimeOffset CheckedAt);

/// <summary>
/// 未保存时的只读回证：记录照片数、是否从未尝试保存以及余额是否未变。
/// </summary>
public sealed record PortalNoSaveReadback(PortalIdentity Identity, string Id, int PhotoCount,
    bool SaveNeverAttempted, bool BalanceUnchanged, DateTimeOffset CheckedAt, DateTimeOffset ReviewedAt);
