/*
 * Records that carry a listing draft as plain data: the document aggregates entrance and photo
 * arrays, a string-keyed answer map and the facts object, and a save request wraps it with a
 * mutation id and expected version. All types are init-only records, so edits are made with `with`
 * copies. Record equality compares the Details dictionary and the arrays by reference, not by
 * their contents.
 */
namespace RealtorAuto.Core;

/// <summary>
/// 可攜帶的登記內容（跨裝置事實）。<see cref="Facts"/> 重用整個公開物件的形狀。
/// </summary>
public sealed record FieldPropertyDocument
{
    /// <summary>
    /// Each construction draws a new Guid, so JSON without an Id produces a different draft
    /// identity every time it is read.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>
    /// 帳本版本（樂觀鎖）。<c>0</c> 是「這份草稿在伺服器不存在」。
    /// </summary>
    public long Version { get; init; }

    /// <summary>
    /// 墓碑。
    /// </summary>
    public bool Deleted { get; init; }

    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Read from the clock separately from CreatedAt, so the two can differ slightly; a `with` copy
    /// keeps the old value rather than refreshing it.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// 公開物件的事實，由 <see cref="FieldFactsConverter"/> 序列化。
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(FieldFactsConverter))]
    public PublicProperty Facts { get; init; } = new() { Kind = PropertyKind.Rental, Template = PropertyTemplate.RentalHome };

    /// <summary>使用者選的分類（不碰公開欄位）。</summary>
    public FieldClassification Classification { get; init; } = new();

    /// <summary>詳述答案，key = <see cref="PropertyDetail"/>.Key。缺項 = 省略。</summary>
    public Dictionary<string, FieldAnswer> Details { get; init; } = [];

    public FieldEntrance[] Entrances { get; init; } = [];

    /// <summary>
    /// 最大的出入口。<strong>明確指向一個出入口的 Id</strong>，而不是推算
    /// 「<c>Primary</c> 那一個」。
    /// </summary>
    public Guid? LargestEntranceId { get; init; }

    public FieldPhoto[] Photos { get; init; } = [];

    /// <summary>
    /// "D" prints the hyphenated 36-character Guid, e.g. a draft the server does not have shows
    /// version 0.
    /// </summary>
    public override string ToString() => $"現場草稿 {Id:D}（版本 {Version}）";
}

/// <summary>使用者選的分類；舊版分類原值留在 <see cref="LegacyValues"/>。</summary>
public sealed record FieldClassification
{
    public string LegalUse { get; init; } = "";
    public string Category { get; init; } = "";
    public string BuildingForm { get; init; } = "";
    public Dictionary<string, string> LegacyValues { get; init; } = [];
}

/// <summary>一個詳述欄位的答案：狀態加上文字、數值或數量。</summary>
public sealed record FieldAnswer
{
    public FieldAnswerState State { get; init; }
    public string Text { get; init; } = "";
    public decimal? Number { get; init; }
    public int? Quantity { get; init; }
}

public sealed record FieldEntrance
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Label { get; init; } = "";
    public string Position { get; init; } = "";
    public string Type { get; init; } = "";
    /// <summary>
    /// Unlike the other text fields, this one starts as "Unknown" rather than empty.
    /// </summary>
    public string Sharing { get; init; } = "Unknown";
    /// <summary>寬（單位 m）。</summary>
    public decimal? WidthM { get; init; }
    /// <summary>高（單位 m）。</summary>
    public decimal? HeightM { get; init; }
    /// <summary>大門寬（單位 m）。</summary>
    public decimal? GateWidthM { get; init; }
    /// <summary>大門高（單位 m）。</summary>
    public decimal? GateHeightM { get; init; }
    public bool Primary { get; init; }
}

public sealed record FieldPhoto
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public FieldPhotoPurpose Purpose { get; init; } = FieldPhotoPurpose.Internal;
    public string Caption { get; init; } = "";
    /// <summary>排列順序。</summary>
    public int Order { get; init; }
    public bool Cover { get; init; }
    public bool Deleted { get; init; }
    public bool Uploaded { get; init; }
    public string Sha256 { get; init; } = "";
    public string ContentType { get; init; } = "";
    /// <summary>原始檔案大小（位元組）。</summary>
    public long ByteLength { get; init; }
}

/// <summary>
/// ExpectedVersion uses the same scale as Version, where 0 means the server has no copy yet.
/// </summary>
public sealed record FieldSaveRequest(Guid MutationId, long ExpectedVersion, FieldPropertyDocument Document);

/// <summary><paramref name="Replayed"/> 表示這趟是重送的存檔請求。</summary>
public sealed record FieldSaveResult(FieldPropertyDocument Document, bool Replayed);
