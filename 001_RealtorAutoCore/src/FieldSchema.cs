/*
 * Holds a static catalogue of field-visit questions and listing-portal rules, and judges property
 * drafts against it. On first use, Branches is read from the embedded evidence JSON. Fields is
 * built from hand-written Add calls, extended with researched portal fields, adjusted by
 * SimplifyCaptureFields, and reordered so each dependent field follows its parent. PlatformRules
 * joins a baseline with the researched rules. ValidateDraft throws on structural problems.
 * AdvertisingIssues and PlatformIssues return readable blocking messages instead of throwing.
 * PublicFacts turns the answers in Details, keyed by field key and qualified by FieldAnswerState,
 * into a PublicProperty that carries only confirmed values.
 */
namespace RealtorAuto.Core;

using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>Standalone property visit fields. No MLS number is allocated here.</summary>
public static class FieldSchema
{
    /// <summary>
    /// Reported through Describe; nothing else in this class reads it.
    /// </summary>
    public const int SchemaVersion = 1;
    /// <summary>
    /// 20 × 1024 × 1024 = 20,971,520 bytes per photo; in this class the value is only exposed
    /// through Describe.
    /// </summary>
    public const int MaxPhotoBytes = 20 * 1024 * 1024;
    /// <summary>
    /// ValidateDraft compares this cap with non-deleted photos only. The same value of 100 also
    /// serves there as the length limit for entrance labels and types and for the classification
    /// strings.
    /// </summary>
    public const int MaxPhotos = 100;
    /// <summary>Capture is pruned to the clients' observed fields; absent fields remain optional in the 591 research.</summary>
    private static void SimplifyCaptureFields(List<FieldDefinition> fields)
    {
        // These are the five rental categories without 店面 and 廠房. Fields listed in questionsOnly
        // get this array as their Categories, so they disappear for shops and factories even
        // though BuildFields added them with no category filter.
        var allTypes = new[] { "整層住家", "獨立套房", "分租套房", "雅房", "住辦" };
        var questionsOnly = new[] { "pets", "cooking", "smoking", "worship", "ownerLives", "subsidyOwnerReply", "subsidyVerification", "subsidyNotes", "registrationOwnerReply", "registrationVerification", "registrationNotes" };
        // FieldDefinition is changed with record `with` copies, so each adjusted copy has to be
        // written back by index at the end of the iteration.
        for (var i = 0; i < fields.Count; i++)
        {
            var f = fields[i];
            if (questionsOnly.Contains(f.Key)) f = f with { Categories = allTypes };
            // Every status control gets a pair of choice labels from CaptureChoices. Only the
            // displayed wording changes, because the stored answer stays Yes or No.
            if (f.Control == "status") f = f with { AnswerChoices = CaptureChoices(f.Key) };
            // Per-key overrides. Orientation becomes an eight-way select. sourceNotes and referrer
            // appear only after the matching source is chosen. Key location and lock code depend
            // on the viewing method. The landlord-fee detail fields appear only for mode 其他. The
            // fee mode's option list drops 待確認, which BuildFields had offered.
            f = f.Key switch
            {
                "facts.orientation" => f with { Control = "select", Options = ["坐北朝南", "坐南朝北", "坐東朝西", "坐西朝東", "坐東北朝西南", "坐西南朝東北", "坐東南朝西北", "坐西北朝東南"] },
                "sourceNotes" => f with { ShowWhen = new FieldCondition("source", ["其他"]) },
                "referrer" => f with { ShowWhen = new FieldCondition("source", ["介紹"]) },
                "keyLocation" => f with { ShowWhen = new FieldCondition("viewingMethod", ["自行拿鑰匙", "管理室取鑰匙"]) },
                "lockCode" => f with { ShowWhen = new FieldCondition("viewingMethod", ["電子鎖"]) },
                "landlordFeeMonths" or "landlordFeeAmount" or "landlordFeeBasis" => f with { ShowWhen = new FieldCondition("landlordFeeMode", ["其他"]) },
                "landlordFeeMode" => f with { Options = ["一個月租金", "半個月租金", "其他"] },
                "otherRentIncluded" => f with { Description = "已含在租金才勾選；沒有或不知道就留白。水、電、管理、網路及瓦斯費在各自的計價方式填一次。" },
                "roomOneLegacyReviewed" => f with { Description = "核對主要資料後選「已核對」。兩份原值都會保留。" },
                _ => f
            };
            // Payment details already capture the service.
            foreach (var prefix in new[] { "water", "electricity", "management", "gas", "internet" })
            {
                // Each fee's Unit becomes a select. Only water and electricity offer the per-unit
                // option 元／度; the other fees start at 元／月.
                if (f.Key == prefix + "Unit") f = f with { Control = "select", Options = prefix == "electricity" ? ["元／度", "元／月", "元／人／月", "元／次", "依帳單"] : prefix == "water" ? ["元／度", "元／月", "元／人／月", "元／次", "依帳單"] : ["元／月", "元／人／月", "元／次", "依帳單"] };
                // Amount and Unit appear only for one of the six billing methods. They are hidden
                // when the method is 租金已含 or 無此費用, and while no method is chosen.
                if (f.Key == prefix + "Amount" || f.Key == prefix + "Unit") f = f with { ShowWhen = new FieldCondition(prefix + "Method", ["帳單", "獨立表", "房東分表", "固定金額", "分攤", "其他"]) };
            }
            // Write the adjusted record back, because `f` is a local copy.
            fields[i] = f;
        }
    }

    /// <summary>Simple yes/no questions use clearer words. Index changes only reorder UI choices; stored values remain Yes/No.</summary>
    private static FieldAnswerChoice[] CaptureChoices(string key) => key switch
    {
        "pets" => [new("可養寵物", "Yes"), new("不可養寵物", "No")],
        "cooking" => [new("可開火", "Yes"), new("不可開火", "No")],
        "smoking" => [new("可吸菸", "Yes"), new("不可吸菸", "No")],
        "worship" => [new("可設神明廳／拜拜", "Yes"), new("不可設神明廳／拜拜", "No")],
        "ownerLives" => [new("屋主同住", "Yes"), new("屋主不同住", "No")],
        "shortLease" => [new("接受短租", "Yes"), new("不接受短租", "No")],
        "onlineAdPermission" => [new("允許網路廣告", "Yes"), new("不允許網路廣告", "No")],
        "onsiteAdPermission" => [new("允許現場廣告", "Yes"), new("不允許現場廣告", "No")],
        "subsidyOwnerReply" => [new("屋主願配合租補", "Yes"), new("屋主不願配合租補", "No")],
        "registrationOwnerReply" => [new("屋主願配合入籍", "Yes"), new("屋主不願配合入籍", "No")],
        "businessRegistrationOwnerReply" => [new("房東同意營業登記", "Yes"), new("房東不同意營業登記", "No")],
        "taxReportingOwnerReply" => [new("房東配合報稅", "Yes"), new("房東不配合報稅", "No")],
        "invoiceOwnerReply" => [new("房東配合發票", "Yes"), new("房東不配合發票", "No")],
        "oilFood" => [new("允許油湯／餐飲", "Yes"), new("不允許油湯／餐飲", "No")],
        "exhaust" => [new("允許排煙", "Yes"), new("不允許排煙", "No")],
        "noise" => [new("允許噪音作業", "Yes"), new("不允許噪音作業", "No")],
        "openLayout" => [new("開放式格局", "Yes"), new("有隔間", "No")],
        "carParkingAvailable" => [new("有汽車位", "Yes"), new("無汽車位", "No")],
        "motorcycleParkingAvailable" => [new("有機車位", "Yes"), new("無機車位", "No")],
        "roomOneLegacyReviewed" => [new("已核對", "Yes"), new("尚需補正", "No")],
        _ => [new("有提供", "Yes"), new("未提供", "No")]
    };

    /// <summary>
    /// Bundles the schema constants and catalogues into one anonymous object shaped for
    /// serialization. It returns the same static arrays, not copies.
    /// </summary>
    public static object Describe() => new
    {
        SchemaVersion = SchemaVersion,
        RentalCategories = RentalCategories,
        SaleLegalUses = SaleLegalUses,
        SaleCategories = SaleCategories,
        Branches = Branches,
        Fields = Fields,
        PlatformRules = PlatformRules,
        MaxPhotoBytes = MaxPhotoBytes,
        MaxPhotos = MaxPhotos
    };
    /// <summary>
    /// LoadBranches filters evidence rows against this list and the two below. Static initializers
    /// run in textual order, so these declarations must stay above Branches.
    /// </summary>
    public static readonly string[] RentalCategories = ["整層住家", "獨立套房", "分租套房", "雅房", "店面", "住辦", "廠房"];
    /// <summary>
    /// ValidateDraft checks any non-empty LegalUse against this list whatever the property kind.
    /// Rental branches are matched with an empty legal use instead.
    /// </summary>
    public static readonly string[] SaleLegalUses = ["住家用", "住商用", "住工用", "商業用", "工業用", "農業用"];
    public static readonly string[] SaleCategories = ["住宅", "套房", "店面", "辦公", "住辦", "廠房"];
    /// <summary>
    /// Covers both the count fields and the status fields for appliances and furniture. PublicFacts
    /// folds all of them into the single Equipment text and leaves them out of the per-field
    /// additional facts.
    /// </summary>
    private static readonly string[] EquipmentKeys =
    [
        "airConditioner", "fridge", "television", "privateWasher", "sharedWasher", "spinner", "waterDispenser", "waterHeater",
        "bedFrame", "mattress", "wardrobe", "desk", "chair", "sofa", "coffeeTable", "bookcase", "shoeCabinet",
        "internetEquipment", "cableTvEquipment", "telephoneEquipment", "inductionCooker", "gasStove", "microwave", "oven",
        "naturalGasEquipment", "dryer", "singleBed", "doubleBed", "diningTable", "diningChair", "sinkUnit", "storageCabinet", "otherEquipment"
    ];

    /// <summary>
    /// Initialized before Fields and PlatformRules by textual order. BuildPlatformRules reads
    /// Branches, so moving this below PlatformRules would make it see null.
    /// </summary>
    public static FieldBranch[] Branches { get; } = LoadBranches();

    /// <summary>
    /// Built once per process. BuildFields reads the embedded evidence again through
    /// SupplementPlatformFields.
    /// </summary>
    public static readonly FieldDefinition[] Fields = BuildFields();

    /// <summary>
    /// Baseline rows first, then researched rows. The same field can appear in both, and each
    /// matching row is checked separately.
    /// </summary>
    public static readonly FieldPlatformRule[] PlatformRules = BuildPlatformRules();

    /// <summary>
    /// True when the key exists with state Yes, No or Provided. A missing key, Unknown or
    /// NotApplicable counts as not answered.
    /// </summary>
    private static bool Provided(string key, FieldPropertyDocument document) =>
        document.Details.TryGetValue(key, out var answer) && answer.State is not FieldAnswerState.Unknown and not FieldAnswerState.NotApplicable;

    /// <summary>
    /// Lists deposit and minimum-lease terms that were started but cannot yet be published. Both
    /// AdvertisingIssues and PlatformIssues use it, the latter with a prefix.
    /// </summary>
    private static IEnumerable<string> RentalTermIssues(FieldPropertyDocument document)
    {
        // Deposit and lease terms are rental-only, so a sale yields nothing.
        if (document.Facts.Kind != PropertyKind.Rental) yield break;
        // Raised only when some deposit answer exists but ConfirmedDeposit returns null. For
        // example, mode 月數 with depositMonths 0 gives RecordedPositiveTermNumber null, so the
        // message appears.
        if ((Provided("depositMode", document) || Provided("depositMonths", document) || Provided("depositAmount", document)) && ConfirmedDeposit(document) is null)
            yield return "押金請先確認方式，並補齊該方式的月數或固定金額；原值仍保留，草稿可先保存。";
        // HasNewMinimumLease tests key presence only, so a draft that holds just the legacy months
        // never reaches this message.
        if (HasNewMinimumLease(document) && (Provided("minimumLeaseQuantity", document) || Provided("minimumLeaseUnit", document)) && ConfirmedMinimumLease(document) is null)
            yield return "最短租期請一起確認正數數量與單位（年／月／日）；不會用舊月數代替未確認的新資料。";
    }

    /// <summary>
    /// Builds the category/form branches from the embedded evidence. Any malformed item aborts the
    /// whole load through GetProperty or Parse exceptions, and that failure surfaces as a
    /// type-initialization error of FieldSchema.
    /// </summary>
    private static FieldBranch[] LoadBranches()
    {
        // A missing resource throws here instead of producing an empty catalogue.
        using var stream = typeof(FieldSchema).Assembly
            .GetManifestResourceStream("RealtorAuto.Field591.Evidence.json")
            ?? throw new InvalidOperationException("缺少591分類查證資料。");
        using var evidence = JsonDocument.Parse(stream);
        var branches = new List<FieldBranch>();
        // Iterates the "rental" array, then the "sale" array. The item's own "kind" value, not the
        // array name, decides which category list it is checked against.
        foreach (var kind in new[] { "rental", "sale" })
        {
            foreach (var item in evidence.RootElement.GetProperty(kind).EnumerateArray())
            {
                var kindLabel = item.GetProperty("kind").GetString();
                var category = item.GetProperty("category").GetString();
                var legalUse = item.GetProperty("legalUse").GetString() ?? "";
                // Drops items whose category is outside the active lists, and sale items with an
                // unlisted legal use. Rental items keep whatever legalUse they carry, but every
                // rental lookup here matches LegalUse "" only.
                if (!(kindLabel == "Rental" ? RentalCategories : SaleCategories).Contains(category) ||
                    (kindLabel == "Sale" && !SaleLegalUses.Contains(legalUse)))
                    continue;
                // buildingTypes is mandatory, and elements must be strings.
                var buildingForms = item.GetProperty("buildingTypes").EnumerateArray().Select(v => v.GetString()!).ToArray();
                // Only the exact string "Confirmed" marks the representative form as checked.
                var representativeFormConfirmed = item.TryGetProperty("representativeFormStatus", out var formStatus) && formStatus.GetString() == "Confirmed";
                // A missing or non-array verifiedBuildingTypes becomes an empty list, which
                // PlatformIssues later reads as "no building form verified".
                var verifiedBuildingForms = item.TryGetProperty("verifiedBuildingTypes", out var verified) && verified.ValueKind == JsonValueKind.Array
                    ? verified.EnumerateArray().Select(v => v.GetString()!).ToArray()
                    : [];
                // Picks the note appended to the source. If every listed form is verified, which
                // needs at least one form, the first note is used. Otherwise an unconfirmed
                // representative form gives the menu-only note, and a confirmed one gives the
                // third. Example: forms [A,B], verified [A], status Confirmed gives the third
                // note.
                var verifiedNote = buildingForms.Length > 0 && buildingForms.All(verifiedBuildingForms.Contains)
                    ? "（各指定型態詳細頁已開啟；未查條件與送出驗證仍待確認）"
                    : !representativeFormConfirmed
                        ? "（分類選單已查證；詳細表單待確認）"
                        : "（代表型態表單已查證；其他型態差異以覆蓋表為準）";
                // Only sale items with a confirmed representative form get per-form URLs.
                // Dictionary.Add throws if two sources name the same building form.
                var formUrls = new Dictionary<string, string>(StringComparer.Ordinal);
                if (kindLabel == "Sale" && representativeFormConfirmed && item.TryGetProperty("representativeBuildingForm", out var representativeForm))
                {
                    formUrls.Add(representativeForm.GetString()!, item.GetProperty("source").GetString()!);
                    if (item.TryGetProperty("additionalTypeSources", out var additionalSources))
                        foreach (var additional in additionalSources.EnumerateArray())
                            formUrls.Add(additional.GetProperty("buildingForm").GetString()!, additional.GetProperty("source").GetString()!);
                }
                // The status string is derived rather than read: RepresentativeFormConfirmed or
                // MenuConfirmed.
                branches.Add(new FieldBranch(
                    kindLabel!,
                    legalUse,
                    category!,
                    buildingForms,
                    representativeFormConfirmed ? "RepresentativeFormConfirmed" : "MenuConfirmed",
                    $"{item.GetProperty("source").GetString()}{verifiedNote}",
                    item.GetProperty("verifiedAt").GetString(),
                    verifiedBuildingForms) { SaleFormUrls = formUrls });
            }
        }
        // Guarantees a Sale/住家用/住宅 branch even when the evidence lacks one. It has five building
        // forms, menu-level status and no verified forms, so PlatformIssues still reports its
        // detail form as pending.
        if (!branches.Any(b => b.Kind == "Sale" && b.LegalUse == "住家用" && b.Category == "住宅"))
            branches.Add(new FieldBranch("Sale", "住家用", "住宅", ["別墅", "透天厝", "公寓", "華廈", "電梯大樓"], "MenuConfirmed", "使用者提供的591分類畫面；完整表單仍待查證", "2026-11-18"));
        return branches.ToArray();
    }

    /// <summary>
    /// Positional arguments follow the FieldPlatformRule order used in LoadResearchedRules: kind,
    /// categories, field, label, type, unit, requiredWhen, options, source, status, min, max,
    /// maxLength, requirement.
    /// </summary>
    private static FieldPlatformRule[] BuildPlatformRules()
    {
        // Used as the Min column for the title rule. PlatformIssues reports titles shorter than 6
        // characters.
        const int TitleMinimumLength = 6;
        // Max column for the photo rule. PlatformIssues counts only live advertisement photos
        // against it.
        const int RentalPhotoMaximum = 15;
        // Max column for room rows. It matches the ten room slots that BuildFields creates.
        const int SharedRoomMaximum = 10;
        // Every baseline row cites the whole-floor rental branch's source, or an empty string if
        // that branch is absent.
        var source = Branches.FirstOrDefault(b => b.Kind == "Rental" && b.Category == "整層住家")?.Source ?? "";
        string[] rentalAreaTypes = ["整層住家", "獨立套房", "分租套房", "雅房"];
        // Rows with requirement Required make PlatformIssues report an empty value. Rows marked
        // Unverified are checked only for length and range once a value exists.
        var baseline = new FieldPlatformRule[]
        {
            // Required by the current posting form. A row must not become public without it.
            new("Rental", RentalCategories, "facts.title", "標題", "string", null, "591刊登時必填；草稿可缺", [], source, "Confirmed", TitleMinimumLength, null, 30, "Required"),
            new("Rental", RentalCategories, "facts.features", "特色說明", "string", null, "表單未標必填；未送出驗證；現場草稿可缺", [], source, "Confirmed", null, null, 2500, "Unverified"),
            new("Rental", RentalCategories, "photos", "照片", "image", null, "選填；最多15張、每張25MB；本系統現場保存上限另外標示", ["JPEG", "PNG"], source, "Confirmed", null, RentalPhotoMaximum, null, "Unverified"),
            new("Rental", rentalAreaTypes, "usagePing", "可使用坪數", "decimal", "坪", "591住宅類刊登時必填", [], source, "Confirmed", null, null, null, "Required"),
            new("Rental", rentalAreaTypes, "facts.buildingPing", "權狀坪數", "decimal", "坪", "選填；不得以可使用坪數冒充", [], source, "Confirmed", null, null, null, "Unverified"),
            new("Rental", rentalAreaTypes, "facts.monthlyRent", "租金", "integer", "元／月", "591刊登時必填", [], source, "Confirmed", null, null, null, "Required"),
            new("Rental", rentalAreaTypes, "facts.address", "地址", "address", null, "591刊登時完整縣市／鄉鎮／街道／門牌必填；現場草稿可稍後補", [], source, "Confirmed", null, null, null, "Required"),
            // Not required at 591 room level; whole-place wording also accommodates townhouses and detached homes.
            new("Rental", ["整層住家", "獨立套房"], "totalFloors", "總樓層", "integer", "樓", "591刊登時必填", [], source, "Confirmed", null, null, null, "Required"),
            new("Rental", ["分租套房", "雅房"], "partitionMaterial", "隔間材料", "choice", null, "591分租類必填", ["水泥磚牆", "木板", "輕材料", "其他"], source, "Confirmed", null, null, null, "Required"),
            new("Rental", ["分租套房", "雅房"], "roomRows", "出租房間列表", "rows", null, "第一間共用主要租金、使用坪數及樓層；第二間起各自記錄用途及資料，最多10間", [], source, "Confirmed", null, SharedRoomMaximum, null, "Required")
        };
        // Spread order keeps the baseline first. A field defined in both lists is checked twice,
        // and PlatformIssues removes identical messages afterwards.
        return [.. baseline, .. LoadResearchedRules()];
    }

    /// <summary>
    /// Produces the ordered field list. Dependent fields are moved next to their parents only after
    /// the researched fields are added and the overrides applied.
    /// </summary>
    private static FieldDefinition[] BuildFields()
    {
        var fields = new List<FieldDefinition>();
        // Add takes privacy before categories, but FieldDefinition takes categories before
        // privacy. Positional calls such as (…, null, options, false, null) therefore mean privacy
        // false and categories null.
        void Add(string key, string label, string section, string control = "text", string? unit = null, string[]? options = null,
            bool privacy = false, string[]? categories = null, string description = "", string[]? kinds = null, FieldCondition? showWhen = null, string[]? whenAnyRecorded = null)
            => fields.Add(new FieldDefinition(key, label, section, control, unit, options, categories, privacy, description, kinds, showWhen, whenAnyRecorded));

        // Keys starting with "facts." map to Facts properties, not Details. ValidateDraft's key
        // pattern forbids dots, so such keys can never be Details entries.
        Add("facts.title", "案名", "基本資料");
        Add("facts.region", "縣市／區域", "基本資料");
        Add("facts.address", "地址／路段", "基本資料", description: "地址可稍後補；同步不會自動刊登。");
        Add("community", "社區名稱", "基本資料");
        // Private fields never reach PublicFacts' additional facts.
        Add("captureDate", "現場建檔日期", "基本資料", "date", privacy: true);

        // Kinds limits a field to rentals or sales. A null Kinds applies to both.
        Add("facts.monthlyRent", "每月租金", "租金與坪數", "number", "元／月", kinds: ["Rental"]);
        Add("facts.salePriceWan", "出售價格", "租金與坪數", "number", "萬元", kinds: ["Sale"]);
        // Published as BuildingPing. PlatformValue prints it without trailing zeros before the
        // length limit is checked.
        Add("facts.buildingPing", "建物登記坪數", "租金與坪數", "number", "坪", description: "只填建物登記面積；使用坪數另填。");
        Add("facts.landPing", "土地坪數", "租金與坪數", "number", "坪");
        Add("usagePing", "實際使用坪數", "租金與坪數", "number", "坪");
        // The four registered-area parts share the advanced-spec section and the ping unit.
        foreach (var (key, label) in new[] { ("mainBuildingPing", "主建物坪數"), ("accessoryPing", "附屬建物坪數"), ("commonPing", "共有部分坪數"), ("parkingPing", "車位坪數") })
            Add(key, label, "進階規格", "number", "坪");
        Add("areaSource", "坪數來源及定義說明", "進階規格", "textarea", privacy: true);

        Add("facts.layout", "格局（房／廳／衛／陽台）", "租金與坪數");
        // The floor text is kept verbatim. FirstRoomComplete requires it to be non-blank for
        // shared rentals.
        Add("facts.floor", "所在樓層（保留現場原文）", "樓層與現況", description: "例如1～3樓、地下室、夾層或3樓半；不會推算房屋型態。");
        Add("openLayout", "開放式格局", "租金與坪數", "status");
        Add("totalFloors", "總樓層（現場原文）", "樓層與現況");
        Add("floorMode", "樓層範圍", "樓層與現況", "select", null, new[] { "單一樓層", "整棟", "跨樓層", "地下室", "夾層", "其他" });
        // Plain text here; SimplifyCaptureFields turns it into an eight-way select.
        Add("facts.orientation", "坐向", "樓層與現況");
        Add("facts.age", "屋齡／建築完成日期", "進階規格");
        // Positional: unit null, options, privacy false, categories null.
        Add("depositMode", "押金方式", "租金與坪數", "select", null, new[] { "月數", "固定金額", "免押金", "另議" }, false, null, kinds: ["Rental"]);
        // Visible only when the mode is 月數. The reorder step later places it directly under
        // depositMode.
        Add("depositMonths", "押金月數", "租金與坪數", "number", "個月", null, false, null, "", ["Rental"], new FieldCondition("depositMode", ["月數"]));
        // Visible only for 固定金額. ConfirmedDeposit prints the amount as recorded, with no
        // conversion to months.
        Add("depositAmount", "押金金額", "租金與坪數", "number", "元", null, false, null, "固定金額直接記元，不會自行換算成幾個月租金。切換方式時原值保留。", kinds: ["Rental"], new FieldCondition("depositMode", ["固定金額"]));
        Add("facts.deposit", "押金補充說明", "租金與坪數", kinds: ["Rental"]);

        Add("ownerName", "屋主／代理人姓名", "委託與聯絡", privacy: true);
        Add("ownerPhone", "屋主／代理人電話", "委託與聯絡", "phone", privacy: true);
        Add("ownerNotes", "屋主／代理人備註", "委託與聯絡", "textarea", privacy: true);
        foreach (var (key, label) in new[] { ("handler", "承辦人"), ("developer", "開發人"), ("commissionNumber", "委託編號"), ("referrer", "介紹人"), ("sourceNotes", "來源補充") })
            Add(key, label, "委託與聯絡", privacy: true);
        // The seventh positional argument, true, makes the case source private.
        Add("source", "案件來源", "委託與聯絡", "select", null, ["591電話開發", "屋主現場廣告", "掃街", "介紹", "其他"], true);
        Add("viewingMethod", "帶看方式", "帶看與服務費", "select", null, ["聯絡房東開門", "自行拿鑰匙", "電子鎖", "管理室取鑰匙", "其他"], true);
        foreach (var (key, label) in new[] { ("keyLocation", "取鑰匙位置"), ("lockCode", "電子鎖密碼"), ("viewingContact", "帶看聯絡方式"), ("viewingRestrictions", "帶看限制與補充") })
            Add(key, label, "帶看與服務費", "textarea", privacy: true);
        // Lists four modes here, but SimplifyCaptureFields replaces them with three; the months,
        // amount and basis fields appear only for 其他.
        Add("landlordFeeMode", "房東支付仲介服務費", "帶看與服務費", "select", null, ["一個月租金", "半個月租金", "其他", "待確認"], true, kinds: ["Rental"]);
        Add("landlordFeeMonths", "其他服務費月數", "帶看與服務費", "number", "個月租金", null, true, null, kinds: ["Rental"]);
        Add("landlordFeeAmount", "其他服務費固定金額", "帶看與服務費", "number", "元", null, true, null, kinds: ["Rental"]);
        Add("landlordFeeBasis", "服務費計算基準／約定方式", "帶看與服務費", "textarea", privacy: true, kinds: ["Rental"]);
        Add("tenantFee", "租客服務費（與房東分開）", "帶看與服務費", "textarea", privacy: true, kinds: ["Rental"]);
        // Both permissions are private, so they never appear as public facts. AdvertisingIssues
        // still reads onlineAdPermission directly and requires state Yes.
        Add("onlineAdPermission", "是否允許網路廣告", "廣告權限", "status", null, null, true);
        Add("onsiteAdPermission", "是否允許現場招租廣告", "廣告權限", "status", null, null, true);
        Add("onsiteAdRestrictions", "現場廣告位置、尺寸及限制", "廣告權限", "textarea", privacy: true);

        // Each fee gets Method, Amount, Unit, Burden and Payment fields. Unit starts as free text
        // and becomes a select in SimplifyCaptureFields.
        foreach (var (prefix, label) in new[] { ("water", "水費"), ("electricity", "電費"), ("management", "管理費"), ("gas", "瓦斯／天然氣費"), ("internet", "網路費") })
        {
            // IncludedRentFee reads 租金已含 as included. FeeDescription shows 無此費用 as is. The other
            // methods mostly count as not included, while 其他 stays undecided.
            Add(prefix + "Method", label + "如何計價", "費用與繳款", "select", null, ["帳單", "獨立表", "房東分表", "固定金額", "分攤", "租金已含", "其他", "無此費用"], false, null, "是否已含在租金也在這裡確認，不需到591詳細資料重填。由誰負擔、誰實際繳款另外記錄；改成沒有、待確認或不適用時，原金額保留但不會當成已確認收費。", kinds: ["Rental"]);
            Add(prefix + "Amount", label + "金額／單價", "費用與繳款", "number", kinds: ["Rental"]);
            Add(prefix + "Unit", label + "計價單位", "費用與繳款", kinds: ["Rental"]);
            Add(prefix + "Burden", label + "由誰負擔", "費用與繳款", "select", null, ["房東", "房客", "分攤", "其他"], true, kinds: ["Rental"]);
            Add(prefix + "Payment", label + "誰繳款、繳給誰及繳法", "費用與繳款", "textarea", privacy: true, kinds: ["Rental"]);
        }
        // whenAnyRecorded shows this legacy field only when the key already exists in Details, so
        // new drafts never see it. IncludedRentFee still consults it when no managementMethod is
        // recorded.
        Add("managementIncluded", "舊租金是否包含管理費（保留）", "費用與繳款", "legacy", null, null, true, null, "舊答案仍保留。現在只需在「管理費如何計價」選租金已含或實際計價方式；開始填新方式後以新答案為準。", kinds: ["Rental"], whenAnyRecorded: ["managementIncluded"]);
        // Still read through LegacyIncludedList when a fee has no Method answer. Only the five
        // residential rental categories use it.
        Add("rentalIncluded", "舊租金包含項目（保留）", "費用與繳款", "legacy", null, null, true, null, "舊版清單唯讀保留，不用再填第二份。水、電、管理、網路及瓦斯費各自在上方確認一次；尚未改填的項目可沿用已確認舊答案。", kinds: ["Rental"], whenAnyRecorded: ["rentalIncluded"]);
        // For 店面, IncludedRentFee uses this combined answer for water and electricity when their
        // own Method answers are absent.
        Add("utilitiesIncluded", "舊店面含水電費（保留）", "費用與繳款", "legacy", null, null, true, null, "舊店面合併選項保留。現在水費、電費分別在如何計價確認，混合或未確認時不強迫套用591合併選項。", kinds: ["Rental"], whenAnyRecorded: ["utilitiesIncluded"]);
        // Selections are stored as JSON array text. ConfirmedSelections accepts them only if every
        // item is one of the two options.
        Add("otherRentIncluded", "另外已含在租金的項目", "費用與繳款", "multiselect", null, ["第四台", "清潔費"], description: "水、電、管理、網路及瓦斯費不必重複勾選；請在各項如何計價選租金已含。這裡沒有其他包含項目時，確認狀態選「沒有／不允許」；未知仍可先保存。", kinds: ["Rental"]);
        // Both seasonal rates are appended to the public Utilities text only when
        // CanPublishFeeRate allows the electricity rate.
        Add("electricitySummerRate", "夏季電費單價", "費用與繳款", "number", "元／度", kinds: ["Rental"]);
        Add("electricityNonSummerRate", "非夏季電費單價", "費用與繳款", "number", "元／度", kinds: ["Rental"]);
        Add("electricityNotes", "電費計價及季節說明", "費用與繳款", "textarea", description: "只記錄現場確認內容，不代表收費合法性判定。", kinds: ["Rental"]);

        // SimplifyCaptureFields narrows the first five of these to the residential categories.
        // shortLease is not in its list and applies to every rental category.
        foreach (var (key, label) in new[] { ("pets", "寵物"), ("cooking", "開火"), ("smoking", "吸菸"), ("worship", "設神明廳／拜拜"), ("ownerLives", "屋主同住"), ("shortLease", "接受短租") })
            Add(key, label, "居住條件", "status", kinds: ["Rental"]);
        // ConfirmedMinimumLease uses this legacy value only while neither minimumLeaseQuantity nor
        // minimumLeaseUnit exists in Details.
        Add("minimumLeaseMonths", "舊最短租期月數（保留）", "居住條件", "legacy", null, null, true, null, "這是舊版記錄的月數，原值保留。下方數量／單位填寫後，公開資料以新欄位為準；不會把舊月數當成天數或年數。", kinds: ["Rental"], whenAnyRecorded: ["minimumLeaseMonths"]);
        // Read only as a positive number. Zero or an empty answer leaves the lease unconfirmed.
        Add("minimumLeaseQuantity", "最短租期數量", "居住條件", "number", kinds: ["Rental"], description: "例如最短3日，這裡填3，再選單位「日」。資料未確認可先留白。");
        // Only 年, 月 and 日 are accepted by ConfirmedMinimumLease.
        Add("minimumLeaseUnit", "最短租期單位", "居住條件", "select", null, ["年", "月", "日"], kinds: ["Rental"], description: "數量與單位要一起確認；不會把日換成月，也不自動判定是否接受短租。");
        Add("availableDate", "可入住日期", "居住條件", "date", kinds: ["Rental"]);
        // Creates OwnerReply, Verification and Notes for subsidy and registration. All six are in
        // SimplifyCaptureFields' residential-only list.
        foreach (var (key, label) in new[] { ("subsidy", "租補"), ("registration", "入戶籍") })
        {
            Add(key + "OwnerReply", label + "：屋主回覆", "居住條件", "status", kinds: ["Rental"], privacy: true);
            Add(key + "Verification", label + "：正式查證狀態", "居住條件", "select", null, ["待查證", "已查證可辦理", "已查證不可辦理", "不適用"], true, kinds: ["Rental"]);
            Add(key + "Notes", label + "：待查事項與依據", "居住條件", "textarea", privacy: true, kinds: ["Rental"]);
        }
        Add("garbageMethod", "垃圾處理", "居住條件", "select", null, ["追垃圾車", "垃圾室", "子母車", "專人收運", "其他"], kinds: ["Rental"]);
        Add("garbageNotes", "垃圾處理補充", "居住條件", kinds: ["Rental"]);

        // Count fields hold their answer in Number. PublicFacts prints them as "label：count"
        // inside Equipment.
        foreach (var (key, label) in new[] { ("airConditioner", "冷氣"), ("fridge", "冰箱"), ("television", "電視"), ("privateWasher", "獨立洗衣機"), ("sharedWasher", "共用洗衣機"), ("spinner", "脫水機"), ("waterDispenser", "飲水機"), ("waterHeater", "熱水器"),
            ("bedFrame", "床架"), ("mattress", "床墊"), ("wardrobe", "衣櫃"), ("desk", "桌子"), ("chair", "椅子"), ("sofa", "沙發"), ("coffeeTable", "茶几"), ("bookcase", "書櫃"), ("shoeCabinet", "鞋櫃") })
            Add(key, label + "數量", "家電與家具", "number", "件", kinds: ["Rental"]);
        Add("otherEquipment", "其他家電／家具及狀況", "家電與家具", "textarea", kinds: ["Rental"]);
        // Status fields print 允許／有 or 不允許／無 through Answer.
        foreach (var (key, label) in new[] { ("internetEquipment", "網路設備"), ("cableTvEquipment", "第四台"), ("telephoneEquipment", "電話設備"), ("inductionCooker", "電磁爐"),
            ("gasStove", "瓦斯爐"), ("microwave", "微波爐"), ("oven", "烤箱"), ("naturalGasEquipment", "天然瓦斯"), ("dryer", "烘衣機") })
            Add(key, label, "家電與家具", "status", kinds: ["Rental"]);
        foreach (var (key, label) in new[] { ("singleBed", "單人床"), ("doubleBed", "雙人床"), ("diningTable", "餐桌"), ("diningChair", "餐椅"), ("sinkUnit", "流理臺"), ("storageCabinet", "置物櫃") })
            Add(key, label + "數量", "家電與家具", "number", "件", kinds: ["Rental"]);
        // With no kinds or categories, these statuses apply to sales and rentals alike, and they
        // appear as public additional facts when answered.
        foreach (var (key, label) in new[] { ("elevator", "電梯"), ("commonBalcony", "公共陽台"), ("leisureFacilities", "休閒設備"), ("fireExtinguisher", "現場可見滅火器"),
            ("escapeLadder", "現場可見緩降梯"), ("emergencyLighting", "現場可見緊急照明"), ("surveillance", "監視設備") })
            Add(key, label, "公共與安全設備", "status", description: "只記錄設備有無，不代表消防檢查或合格認定。");

        var sharedRoomTypes = new[] { "分租套房", "雅房" };
        // Positional: unit null, options, privacy false, shared-room categories, empty
        // description, Rental only.
        Add("partitionMaterial", "隔間材料", "分租房間", "select", null, ["水泥磚牆", "木板", "輕材料", "其他"], false, sharedRoomTypes, "", ["Rental"]);
        // Ten slots, matching SharedRoomMaximum and the 2–10 loops in SharedRoomIssues and
        // ConfirmedSharedRooms. Room 1 has no Category/Floor/Ping/Rent fields of its own.
        for (var room = 1; room <= 10; room++)
        {
            // The room name is private, so ads never show it.
            Add("room" + room + "Name", $"第{room}間房名／編號（內部）", $"分租房間 {room}", privacy: true, categories: sharedRoomTypes, description: room == 1 ? "第一間直接使用上方的每月租金、實際使用坪數及所在樓層，不必重填。" : "可留房名方便辨識；廣告不會自動公開此內部編號。", kinds: ["Rental"]);
            if (room == 1)
            {
                // Each legacy room-1 field appears only when that exact key is already recorded.
                foreach (var (key, label) in new[] { ("Floor", "樓層"), ("Ping", "坪數"), ("Rent", "租金") })
                    Add("room1" + key, "舊第一間" + label + "（保留待核對）", "分租房間 1", "legacy", null, null, true, sharedRoomTypes, "這是舊版留下的資料，不再重複填寫；請核對上方主要資料，原值會保留。", ["Rental"], null, ["room1" + key]);
                // Appears when any of the three legacy keys is recorded. Its Yes answer ends
                // FirstRoomLegacyNeedsReview, whatever the values.
                Add("roomOneLegacyReviewed", "舊第一間資料已核對，以主要資料為準", "分租房間 1", "status", null, null, true, sharedRoomTypes, "若舊值不同，請先補正主要資料，確認後選「有／允許」。不會刪除舊資料。", ["Rental"], null, ["room1Floor", "room1Ping", "room1Rent"]);
                // Skips the generic per-room fields for room 1, whose data comes from the main
                // facts.
                continue;
            }
            // AdditionalRoomComplete accepts only these two category texts.
            Add("room" + room + "Category", $"第{room}間用途", $"分租房間 {room}", "select", null, ["雅房", "分租套房"], false, sharedRoomTypes, "", ["Rental"]);
            Add("room" + room + "Floor", $"第{room}間所在樓層", $"分租房間 {room}", categories: sharedRoomTypes, kinds: ["Rental"]);
            Add("room" + room + "Ping", $"第{room}間可使用坪數", $"分租房間 {room}", "number", "坪", categories: sharedRoomTypes, kinds: ["Rental"]);
            // Rent and ping must be positive numbers before the room counts as complete.
            Add("room" + room + "Rent", $"第{room}間月租", $"分租房間 {room}", "number", "元／月", categories: sharedRoomTypes, kinds: ["Rental"]);
        }

        // Parking details are published only after availability is Yes. IsParkingField keeps them
        // out of the generic public loop.
        foreach (var (key, label) in new[] { ("carParking", "汽車位"), ("motorcycleParking", "機車位") })
        {
            Add(key + "Available", label + "有無", "附帶車位", "status", description: "請確認有或沒有；待確認及不適用不會被當成有車位，原文字仍保留。");
            // Six detail suffixes per group, matching ParkingSuffixes minus Available.
            foreach (var (suffix, field) in new[] { ("Use", "使用方式"), ("Location", "位置"), ("Type", "類型"), ("Number", "編號"), ("Fee", "費用"), ("Restrictions", "限制") })
                Add(key + suffix, label + field, "附帶車位", description: "可以先記下現場資料；確認上方有車位後才會帶入廣告。改為沒有、待確認或不適用時，原值仍保留。");
        }
        // These four hand-over notes are private and stay internal.
        Add("condition", "實際屋況／使用狀態", "交屋與待辦", "textarea", privacy: true);
        Add("repairs", "待修繕事項", "交屋與待辦", "textarea", privacy: true);
        Add("handover", "預計交屋條件", "交屋與待辦", "textarea", privacy: true);
        Add("pendingNotes", "待確認／待處理", "交屋與待辦", "textarea", privacy: true);

        // Shown only for commercial-capable forms just like 591.
        var commercialTypes = new[] { "店面", "住辦", "辦公", "廠房" };
        // 辦公 is a sale-only category, so these fields reach both commercial rentals and commercial
        // sales.
        foreach (var (key, label) in new[] { ("businessAdvantages", "商圈優點"), ("suitableTrades", "適合行業"), ("businessRestrictions", "使用限制") })
            Add(key, label, "商用現場", "textarea", categories: commercialTypes);
        // Each commercial restriction gets a private status and a private note.
        foreach (var (key, label) in new[] { ("oilFood", "油湯／餐飲"), ("exhaust", "排煙"), ("noise", "噪音") })
        {
            Add(key, label + "允許情況", "商用現場", "status", categories: commercialTypes, privacy: true);
            Add(key + "Notes", label + "限制說明", "商用現場", "textarea", categories: commercialTypes, privacy: true);
        }
        foreach (var (key, label) in new[] { ("businessRegistration", "營業登記"), ("taxReporting", "報稅配合"), ("invoice", "發票配合") })
            Add(key + "OwnerReply", label + "：房東回覆", "商用現場", "status", categories: commercialTypes, privacy: true);
        // Positional: unit null, four options, privacy true, commercial categories.
        Add("businessVerification", "用途／營登正式查證狀態", "商用現場", "select", null, ["待查證", "已查證可辦理", "已查證不可辦理", "不適用"], true, commercialTypes);
        Add("businessVerificationNotes", "用途／營登查證依據與備註", "商用現場", "textarea", privacy: true, categories: commercialTypes);
        // All five dimensions are in metres, and the unit is appended to the public value when a
        // number is stored.
        foreach (var (key, label) in new[] { ("frontageM", "面寬"), ("interiorWidthM", "室內寬"), ("depthM", "深度"), ("clearHeightM", "室內淨高"), ("roadWidthM", "臨路寬") })
            Add(key, label, "尺寸與電力", "number", "公尺", categories: commercialTypes);
        Add("voltage", "電壓", "尺寸與電力", "number", "V", categories: commercialTypes);
        Add("electricPhase", "電力相別", "尺寸與電力", "select", null, ["單相", "三相", "其他"], false, commercialTypes);
        // Published only through ConfirmedElectricCapacity. The generic loop in PublicFacts skips
        // both capacity keys.
        Add("electricCapacity", "電力容量", "尺寸與電力", "number", null, null, false, commercialTypes, "請同時確認數字與單位；單位尚未確認時，數字保留在草稿、不會單獨帶入廣告。");
        // Units are compared after trimming, and only A, kW and kVA are accepted.
        Add("electricCapacityUnit", "容量單位", "尺寸與電力", "select", null, ["A", "kW", "kVA", "其他"], false, commercialTypes, "A、kW及kVA不互相換算。其他或待確認仍可先保存，尚未確認的容量不會帶入廣告。");
        Add("utilityConfiguration", "水電、瓦斯、廁所及設備現況", "尺寸與電力", "textarea", privacy: true, categories: commercialTypes);
        Add("unifiedLabels", "內部統一標註", "交屋與待辦", "textarea", privacy: true);
        // Not private, and mapped to Facts.Features, so it reaches the public listing directly.
        Add("facts.features", "確認可公開的物件特色", "廣告內容", "textarea", description: "請勿填屋主電話、密碼、服務費或尚未查證的推測。");
        Add("facts.marketingCopy", "確認可公開的廣告文案", "廣告內容", "textarea");
        // Visible only for rental shops whose freeRentPeriod answer is 其它. freeRentPeriod itself
        // comes from the researched rules. If it is absent, the reorder step appends this field at
        // the end.
        Add("freeRentOtherAmount", "其它免租期數量", "591詳細資料（出租）", "number", null, null, false, ["店面"], "例如免租7日，這裡填7，再選單位「日」。591此欄最多2字；資料仍可先記下，刊登前再核對。", ["Rental"], new FieldCondition("freeRentPeriod", ["其它"]));
        Add("freeRentOtherUnit", "其它免租期單位", "591詳細資料（出租）", "select", null, ["月", "日"], false, ["店面"], "選擇月或日。切換免租期時，原數量與單位會保留。", ["Rental"], new FieldCondition("freeRentPeriod", ["其它"]));

        // Must run before SimplifyCaptureFields and the reorder, so researched fields get the
        // overrides and can act as parents.
        SupplementPlatformFields(fields);
        // Adds the ShowWhen conditions that the reorder below depends on.
        SimplifyCaptureFields(fields);
        // A field-specific choice must sit beside its parent rather than at the bottom of the section.
        foreach (var child in fields.Where(f => f.ShowWhen is not null).Reverse().ToArray())
        {
            fields.Remove(child);
            // The kinds overlap check stops a rental child attaching to a sale field with the same
            // key. A null Kinds on either side counts as overlapping.
            var parentIndex = fields.FindIndex(f => f.Key == child.ShowWhen!.Key && (f.Kinds is null || child.Kinds is null || f.Kinds.Intersect(child.Kinds).Any()));
            // With no parent found, the child goes to the end of the list.
            fields.Insert(parentIndex < 0 ? fields.Count : parentIndex + 1, child);
        }
        return [.. fields];
    }

    /// <summary>
    /// All four tests must pass. The kind is compared by enum name, Rental or Sale. WhenAnyRecorded
    /// checks only key presence, whatever the state.
    /// </summary>
    public static bool Applies(FieldDefinition field, FieldPropertyDocument document) =>
        (field.Kinds is null || field.Kinds.Contains(document.Facts.Kind.ToString(), StringComparer.Ordinal)) &&
        (field.Categories is null || field.Categories.Contains(document.Classification.Category, StringComparer.Ordinal)) &&
        (field.WhenAnyRecorded is null || field.WhenAnyRecorded.Any(document.Details.ContainsKey)) &&
        ConditionMatches(field.ShowWhen, document);

    /// <summary>
    /// Decides whether a field's visibility condition holds. A null condition means always visible,
    /// and the recursion through And requires every link to match.
    /// </summary>
    private static bool ConditionMatches(FieldCondition? condition, FieldPropertyDocument document)
    {
        if (condition is null) return true;
        // Two pseudo-keys read the classification instead of Details and are treated as Provided
        // answers.
        var answer = condition.Key switch
        {
            "classification.buildingForm" => new FieldAnswer { State = FieldAnswerState.Provided, Text = document.Classification.BuildingForm },
            "classification.legalUse" => new FieldAnswer { State = FieldAnswerState.Provided, Text = document.Classification.LegalUse },
            _ => document.Details.GetValueOrDefault(condition.Key)
        };
        // A parent answered Yes/No, Unknown or NotApplicable, or not answered at all, keeps the
        // child hidden.
        if (answer is null || answer.State != FieldAnswerState.Provided) return false;
        var matched = condition.Values.Contains(answer.Text, StringComparer.Ordinal);
        // For multiselect parents, the exact-text match is replaced by any overlap. Parent text
        // ["A","B"] with Values [B] matches, while non-array text or invalid JSON does not match.
        if (condition.MatchSelections)
        {
            matched = false;
            try
            {
                using var selections = JsonDocument.Parse(answer.Text);
                if (selections.RootElement.ValueKind == JsonValueKind.Array)
                    matched = selections.RootElement.EnumerateArray().Any(v => v.ValueKind == JsonValueKind.String && condition.Values.Contains(v.GetString(), StringComparer.Ordinal));
            }
            catch (JsonException)
            {
                // Manual edits never silently change a malformed child condition to "true".
            }
        }
        // Each And link is checked the same way, and a null link ends the chain as matched.
        return matched && ConditionMatches(condition.And, document);
    }

    /// <summary>Use recorded dimensions; area is only a final whole-preference tie-breaker.</summary>
    public static FieldEntrance? LargestEntrance(FieldPropertyDocument document)
    {
        // An explicit choice wins even without dimensions. An id that names no entrance gives
        // null, and ValidateDraft rejects that state.
        if (document.LargestEntranceId is { } id) return document.Entrances.FirstOrDefault(e => e.Id == id);
        // Otherwise the entrance with the largest positive width × height wins, with ties broken
        // by Id. For example, 2×3 and 1.5×4 both give 6, so the smaller Guid wins.
        return document.Entrances.Where(e => e.WidthM is > 0 && e.HeightM is > 0).OrderByDescending(e => e.WidthM * e.HeightM).ThenBy(e => e.Id).FirstOrDefault();
    }

    /// <summary>
    /// Throws ArgumentException at the first failed check. AdvertisingIssues does not call it,
    /// while PlatformIssues runs it with allowLegacy true.
    /// </summary>
    public static void ValidateDraft(FieldPropertyDocument d, bool allowLegacy = false)
    {
        // Null checks come first so that every later check can dereference freely.
        if (d.Id == Guid.Empty || d.Version < 0 || d.Facts is null || d.Classification is null || d.Details is null || d.Photos is null || d.Entrances is null ||
            d.Classification.LegalUse is null || d.Classification.Category is null || d.Classification.BuildingForm is null || d.Classification.LegacyValues is null ||
            d.Photos.Any(p => p is null) || d.Entrances.Any(e => e is null)) throw new ArgumentException("現場草稿格式不完整。");
        // Enum.IsDefined rejects numeric enum values outside the declared members.
        if (!Enum.IsDefined(d.Facts.Kind) || !Enum.IsDefined(d.Facts.Template)) throw new ArgumentException("出租／出售類型無效。");
        // Land drafts are rejected even in legacy mode.
        if (d.Facts.Template == PropertyTemplate.Land) throw new ArgumentException("土地物件已停止支援。既有資料可查閱。");
        // Legacy mode skips only the category and legal-use menu checks. The size and format
        // limits below still apply.
        if (!allowLegacy)
        {
            // Existing records may retain old library values for review; new edits must use the active menu.
            var validCategories = d.Facts.Kind == PropertyKind.Rental ? RentalCategories : SaleCategories;
            // An empty category passes, so a draft can be saved before classification.
            if (d.Classification.Category.Length > 0 && !validCategories.Contains(d.Classification.Category))
                throw new ArgumentException("新建物件請使用指定的房屋現況分類；舊分類可保留原值待確認。");
            // The sale legal-use list applies to any non-empty LegalUse, including on rentals.
            if (d.Classification.LegalUse.Length > 0 && !SaleLegalUses.Contains(d.Classification.LegalUse))
                throw new ArgumentException("房屋法定用途不在指定範圍。");
        }
        // At most 500 details, 100 live photos, 1000 photos including deleted ones, and 30
        // entrances.
        if (d.Details.Count > 500 || d.Photos.Count(p => !p.Deleted) > MaxPhotos || d.Photos.Length > 1000 || d.Entrances.Length > 30)
            throw new ArgumentException("現場資料、照片或出入口超過數量上限。");
        // A key is one letter plus up to 69 letters or digits. Text is limited to 6000 characters
        // with no NUL. A null Quantity or Number passes, because lifted comparisons with null are
        // false.
        foreach (var (key, answer) in d.Details)
            if (!Regex.IsMatch(key, "^[A-Za-z][A-Za-z0-9]{0,69}$") || answer is null || !Enum.IsDefined(answer.State) || answer.Text is null ||
                answer.Text.Length > 6000 || answer.Text.Contains('\0') || answer.Quantity < 0 || answer.Number < 0)
                throw new ArgumentException("現場欄位格式、長度或數值無效。");
        // Photo ids must be unique across all photos, deleted ones included.
        if (d.Photos.Any(p => p is null || p.Id == Guid.Empty || !Enum.IsDefined(p.Purpose) || p.Caption is null || p.Caption.Length > 500 || p.Order < 0) ||
            d.Photos.Select(p => p.Id).Distinct().Count() != d.Photos.Length) throw new ArgumentException("照片識別碼、說明或排序無效。");
        // At most one live cover is allowed, and even a deleted cover must be an advertisement
        // photo.
        if (d.Photos.Count(p => !p.Deleted && p.Cover) > 1 || d.Photos.Any(p => p.Cover && p.Purpose != FieldPhotoPurpose.Advertisement)) throw new ArgumentException("封面只能選一張廣告照片。");
        // A null dimension passes, because `null <= 0` is false; only recorded zero or negative
        // sizes fail. At most one entrance may be Primary, and LargestEntranceId must name an
        // existing entrance.
        if (d.Entrances.Select(e => e.Id).Distinct().Count() != d.Entrances.Length ||
            d.Entrances.Any(e => e.Id == Guid.Empty || e.Label is null || e.Position is null || e.Type is null || e.Sharing is null ||
                e.Label.Length > MaxPhotos || e.Position.Length > 300 || e.Type.Length > MaxPhotos || e.Sharing.Length > 50 ||
                e.WidthM <= 0 || e.HeightM <= 0 || e.GateWidthM <= 0 || e.GateHeightM <= 0) ||
            d.Entrances.Count(e => e.Primary) > 1 || (d.LargestEntranceId is { } largest && d.Entrances.All(e => e.Id != largest)))
            throw new ArgumentException("出入口識別、尺寸或指定入口無效；寬高必須來自同一入口。");
        // These thirteen Facts strings must all be non-null, at most 500 characters and free of
        // NUL.
        foreach (var s in new[] { d.Facts.Title, d.Facts.Region, d.Facts.Address, d.Facts.Layout, d.Facts.Floor, d.Facts.Age, d.Facts.Parking,
                                  d.Facts.Orientation, d.Facts.ManagementFee, d.Facts.Deposit, d.Facts.Utilities, d.Facts.Equipment, d.Facts.PetsAndCooking })
            if (s is null || s.Length > 500 || s.Contains('\0')) throw new ArgumentException("物件欄位過長或格式無效。");
        // The title has a tighter 120-character limit. AdditionalFacts is capped at 50 entries,
        // the same number PublicFacts keeps.
        if (d.Facts.Title.Length > 120 || d.Facts.Features is null || d.Facts.MarketingCopy is null || d.Facts.Features.Length > 5000 || d.Facts.MarketingCopy.Length > 5000 ||
            d.Facts.BuildingPing < 0 || d.Facts.LandPing < 0 || d.Facts.MonthlyRent < 0 || d.Facts.SalePriceWan < 0 ||
            d.Facts.AdditionalFacts is null || d.Facts.AdditionalFacts.Count > 50 || d.Facts.AdditionalFacts.Any(x => x.Key.Length > 40 || x.Value is null || x.Value.Length > 500)) throw new ArgumentException("物件數值或補充資料格式無效。");
        // The three classification strings and legacy keys use the value of MaxPhotos, 100, as
        // their length limit.
        if (d.Classification.BuildingForm.Length > MaxPhotos || d.Classification.LegalUse.Length > MaxPhotos || d.Classification.Category.Length > MaxPhotos ||
            d.Classification.LegacyValues.Count > 30 || d.Classification.LegacyValues.Any(x => x.Key.Length > MaxPhotos || x.Value is null || x.Value.Length > 1000))
            throw new ArgumentException("分類原值格式無效。");
    }

    /// <summary>
    /// Collects every reason the draft cannot become an ad, without throwing. The result keeps only
    /// the first copy of any repeated message.
    /// </summary>
    public static string[] AdvertisingIssues(FieldPropertyDocument d)
    {
        var issues = new List<string>();
        // Deleted drafts are still checked fully, so the other reasons are listed as well.
        if (d.Deleted) issues.Add("此現場草稿已刪除。");
        // Explicit advertising consent is required before this material becomes an ad at all.
        if (!d.Details.TryGetValue("onlineAdPermission", out var online) || online.State != FieldAnswerState.Yes) issues.Add("請先確認屋主允許網路廣告。");
        // A blank category also makes the branch lookup below fail, so two messages appear.
        if (string.IsNullOrWhiteSpace(d.Classification.Category)) issues.Add("請選擇房屋現況分類。");
        // Category + form destination is already captured, so no separate property-type answer is needed.
        var branch = Branches.FirstOrDefault(b => b.Kind == d.Facts.Kind.ToString() &&
            b.LegalUse == (d.Facts.Kind == PropertyKind.Sale ? d.Classification.LegalUse : "") && b.Category == d.Classification.Category);
        // Rentals match branches with an empty legal use. The building form must be one of that
        // branch's listed forms.
        if (branch is null || !branch.BuildingForms.Contains(d.Classification.BuildingForm)) issues.Add("此分類與房屋型態組合尚未確認，請補齊或重新選擇。");
        // Any live advertisement photo not yet uploaded blocks, even when others are uploaded.
        if (d.Photos.Any(p => !p.Deleted && p.Purpose == FieldPhotoPurpose.Advertisement && !p.Uploaded)) issues.Add("廣告照片尚未全部同步。");
        // At least one uploaded live advertisement photo is required.
        if (!d.Photos.Any(p => !p.Deleted && p.Purpose == FieldPhotoPurpose.Advertisement && p.Uploaded)) issues.Add("至少選一張已同步的廣告照片。");
        // Only confirmed fee structures with a numeric amount need a unit. All other choices remain exact visit evidence.
        foreach (var (prefix, label) in d.Facts.Kind == PropertyKind.Rental ?
            new[] { ("water", "水費"), ("electricity", "電費"), ("management", "管理費"), ("gas", "瓦斯費"), ("internet", "網路費") } : [])
        {
            // A unit is demanded only when the rate is publishable and the Amount is a Provided
            // number. Example: water method 帳單, amount 5 and no unit gives a message; method 租金已含
            // gives none.
            if (CanPublishFeeRate(d, prefix) && d.Details.TryGetValue(prefix + "Amount", out var rate) && rate.State == FieldAnswerState.Provided &&
                rate.Number is not null && string.IsNullOrWhiteSpace(Answer(d, prefix + "Unit"))) issues.Add(label + "已填金額，請補計價單位後再用於廣告。");
        }
        // The public site only carries a bounded preset; other exact counts stay internal draft evidence.
        if (UsesOtherFreeRent(d) && ConfirmedOtherFreeRent(d) is null) issues.Add("其它免租期請補齊數量與單位（月／日）後再用於廣告；尚未確認時可先把免租期改為待確認，原值會保留。");
        issues.AddRange(SharedRoomIssues(d));
        issues.AddRange(RentalTermIssues(d));
        // Building the public facts and running the PublicProperty's own Validate surfaces its
        // ArgumentException messages as issues; other exception types propagate.
        try { PublicFacts(d).Validate(); } catch (ArgumentException e) { issues.Add(e.Message); }
        return [.. issues.Distinct()];
    }

    /// <summary>
    /// Projects the draft into public listing facts. Structured answers replace the older free-text
    /// Facts strings only once any related key has been recorded.
    /// </summary>
    public static PublicProperty PublicFacts(FieldPropertyDocument d)
    {
        var f = d.Facts;
        var rental = f.Kind == PropertyKind.Rental;
        // Tests key presence only. A field answered Unknown still switches the output from the
        // legacy text to the structured one.
        bool hasAny(params string[] keys) => keys.Any(d.Details.ContainsKey);
        var equipmentKeys = EquipmentKeys;
        string[] feeKeys = ["water", "electricity", "management", "gas", "internet"];
        // Labels follow Fields order, not EquipmentKeys order, and empty answers are skipped. For
        // example, fridge 1 and dryer Yes give "冰箱數量：1、烘衣機：允許／有".
        var equipment = hasAny(equipmentKeys) ? string.Join("、", Fields.Where(p => equipmentKeys.Contains(p.Key)).Select(p => (p.Label, Value: Answer(d, p.Key))).Where(p => p.Value.Length > 0).Select(p => $"{p.Label}：{p.Value}")) : f.Equipment;
        string[] petKeys = ["pets", "cooking"];
        // Unlike equipment, pets and cooking are filtered by Applies. Shops and factories without
        // these answers publish an empty string instead of the legacy text.
        var petsAndCooking = hasAny(petKeys)
            ? string.Join("；", Fields.Where(p => petKeys.Contains(p.Key) && Applies(p, d)).Select(p => (p.Label, Value: Answer(d, p.Key))).Where(p => p.Value.Length > 0).Select(p => $"{p.Label}：{p.Value}"))
            : d.Classification.Category is "店面" or "廠房" ? "" : f.PetsAndCooking;
        var deposit = f.Deposit;
        // Once any deposit key exists, only a confirmed deposit is published. An unconfirmed one
        // becomes empty instead of falling back to Facts.Deposit.
        if (hasAny("depositMode", "depositMonths", "depositAmount")) deposit = ConfirmedDeposit(d) ?? "";
        // A sale keeps Facts.ManagementFee unchanged.
        var managementFee = rental && hasAny("managementMethod", "managementAmount", "managementUnit", "managementIncluded") ? FeeDescription(d, "management") : f.ManagementFee;
        if (rental)
        {
            // The inclusion state overrides the description. Example: method 帳單, amount 100, unit
            // 元／月 gives "帳單，100 元／月", and IncludedRentFee No turns it into "租金未含；帳單，100 元／月".
            var managementIncluded = IncludedRentFee(d, "management");
            if (managementIncluded == FieldAnswerState.Yes) managementFee = "租金已含";
            if (managementIncluded == FieldAnswerState.No && managementFee.Length > 0 && managementFee != "無此費用") managementFee = $"租金未含；{managementFee}";
        }
        // Management fees are left out because they have their own field. The structured text is
        // used once any other fee key, a valid legacy list, a shop's combined answer or any
        // electricity rate or note exists. Each fee prints as "label：description", joined by "；".
        var utilities = new[] { "water", "electricity", "gas", "internet" }.Any(p => hasAny(p + "Method", p + "Amount", p + "Unit")) || LegacyIncludedList(d) is not null || (d.Classification.Category == "店面" && hasAny("utilitiesIncluded")) || hasAny("electricitySummerRate", "electricityNonSummerRate", "electricityNotes") ? string.Join("；", new[] { ("water", "水費"), ("electricity", "電費"), ("gas", "瓦斯費"), ("internet", "網路費") }.Select(p => (Label: p.Item2, Value: FeeDescription(d, p.Item1))).Where(p => p.Value.Length > 0).Select(p => $"{p.Label}：{p.Value}")) : f.Utilities;
        // The seasonal rates and the electricity notes in the generic loop follow the same
        // publishability test.
        var usesOriginalElectricTerms = CanPublishFeeRate(d, "electricity");
        // The separator is added only when text already exists, so no leading "；" appears.
        if (usesOriginalElectricTerms && Answer(d, "electricitySummerRate") is { Length: > 0 } summer) utilities += $"{(utilities.Length > 0 ? "；" : "")}夏季電費{summer}元／度";
        if (usesOriginalElectricTerms && Answer(d, "electricityNonSummerRate") is { Length: > 0 } nonSummer) utilities += $"{(utilities.Length > 0 ? "；" : "")}非夏季電費{nonSummer}元／度";
        // A confirmed empty selection adds nothing, while null skips the suffix as well.
        if (rental && OtherIncludedRentFees(d) is { Length: > 0 } otherIncluded) utilities += $"{(utilities.Length > 0 ? "；" : "")}租金已含：{string.Join("、", otherIncluded)}";
        // Template: rentals in 店面, 住辦 or 廠房 become Commercial, other rentals Rental; sales in 店面
        // become Shop, other sales Residential. Rental-only texts are blanked for sales, and
        // AdditionalFacts is replaced at the end.
        var publicFacts = new PublicProperty
        {
            Kind = f.Kind,
            Template = rental ? d.Classification.Category is "店面" or "住辦" or "廠房" ? PropertyTemplate.RentalShop : PropertyTemplate.RentalHome : d.Classification.Category == "店面" ? PropertyTemplate.Shop : PropertyTemplate.SaleHome,
            Title = f.Title, Region = f.Region, Address = f.Address,
            SalePriceWan = rental ? null : f.SalePriceWan, MonthlyRent = rental ? f.MonthlyRent : null,
            BuildingPing = f.BuildingPing, LandPing = f.LandPing, Layout = f.Layout, Floor = f.Floor, Age = f.Age, Parking = PublicParking(d),
            Orientation = f.Orientation, ManagementFee = managementFee, Deposit = rental ? deposit : "",
            Utilities = rental ? utilities : "", Equipment = rental ? equipment : "", PetsAndCooking = rental ? petsAndCooking : "", Features = f.Features, MarketingCopy = f.MarketingCopy,
            AdditionalFacts = new Dictionary<string, string>()
        };
        // Keyed by the public label, so a later entry with the same label overwrites an earlier
        // one.
        var additional = new Dictionary<string, string>();
        var branch = Branches.FirstOrDefault(b => b.Kind == f.Kind.ToString() && b.Category == d.Classification.Category && b.LegalUse == (rental ? "" : d.Classification.LegalUse));
        // Classification labels are published only for a confirmed category/form combination.
        if (branch is not null && branch.BuildingForms.Contains(d.Classification.BuildingForm))
        {
            additional["房屋現況"] = d.Classification.Category;
            additional["房屋型態"] = d.Classification.BuildingForm;
            if (!rental) additional["房屋法定用途"] = d.Classification.LegalUse;
        }
        // Adds availability for each confirmed parking group, and the details only when the answer
        // is Yes.
        AddPublicParking(d, additional);
        if (ConfirmedElectricCapacity(d) is { } electricCapacity) additional["電力容量"] = electricCapacity;
        // Published only when the joined text is 1–500 characters. SharedRoomIssues reports longer
        // text.
        if (IsSharedRental(d) && string.Join("；", ConfirmedSharedRooms(d)) is { Length: > 0 and <= 500 } rooms) additional["出租房間"] = rooms;
        // Published only when ConfirmedMinimumLease yields a value for a rental.
        if (rental && ConfirmedMinimumLease(d) is { Length: > 0 } minimumLease) additional["最短租期"] = minimumLease;
        // Unconfirmed evidence stays internal; the selected option follows 591 while keeping the field's exact visit value.
        foreach (var definition in Fields.Where(definition => !definition.Private && !definition.Key.StartsWith("facts.", StringComparison.Ordinal) && Applies(definition, d) &&
            definition.Key is not ("electricCapacity" or "electricCapacityUnit" or "otherRentIncluded") && !IsParkingField(definition.Key) && (definition.Key is not "electricityNotes" || usesOriginalElectricTerms) && !Regex.IsMatch(definition.Key, "^room[0-9]+(?:Name|Category|Floor|Ping|Rent)$") &&
            definition.Key is not ("minimumLeaseMonths" or "minimumLeaseQuantity" or "minimumLeaseUnit") &&
            definition.Key is not ("freeRentOtherAmount" or "freeRentOtherUnit")))
        {
            // Skips fields already folded into composite text, and answers that are missing,
            // Unknown or NotApplicable.
            if (equipmentKeys.Contains(definition.Key) || petKeys.Contains(definition.Key) || definition.Key.StartsWith("deposit", StringComparison.Ordinal) || definition.Key == "managementIncluded" || feeKeys.Any(p => definition.Key == p + "Method" || definition.Key == p + "Amount" || definition.Key == p + "Unit") || definition.Key is "electricitySummerRate" or "electricityNonSummerRate" ||
                !d.Details.TryGetValue(definition.Key, out var answer) || answer.State is FieldAnswerState.Unknown or FieldAnswerState.NotApplicable) continue;
            // Only a Provided text still found in the field's current options is published. A
            // Yes/No state on this field is ignored.
            if (definition.Key == "decorationLevel")
            {
                if (answer.State != FieldAnswerState.Provided) continue;
                // Ignore an obsolete option after changing 店面 → 套房 instead of publishing a choice this category no longer shows.
                else if (definition.Options is not { Length: > 0 } decorationOptions || !decorationOptions.Contains(answer.Text, StringComparer.Ordinal)) continue;
            }
            // A dependent select whose stored text is no longer among its options is left out
            // rather than published stale.
            if (definition.ShowWhen is not null && definition.Options is { Length: > 0 } expectedOptions &&
                !expectedOptions.Contains(answer.Text, StringComparer.Ordinal)) continue;
            var value = Answer(d, definition.Key);
            // Replaces the 其它 choice with the confirmed count and unit, for example "7日", or drops
            // it when they are incomplete.
            if (definition.Key == "freeRentPeriod" && value == "其它") value = ConfirmedOtherFreeRent(d) ?? "";
            // The unit is appended only to numeric answers. Example: frontageM 4.5 gives "4.5 公尺",
            // while a text answer gets no unit.
            if (!string.IsNullOrWhiteSpace(value) && value.Length <= 500) additional[definition.Label] = value + (answer.Number is not null && definition.Unit is not null ? " " + definition.Unit : "");
        }
        // Keeps at most 50 entries, the cap ValidateDraft enforces on AdditionalFacts.
        return publicFacts with { AdditionalFacts = additional.Take(50).ToDictionary(x => x.Key, x => x.Value) };
    }
    /// <summary>
    /// Single throws unless freeRentOtherAmount is defined exactly once; it is added once in
    /// BuildFields, and researched rules with an existing key are skipped.
    /// </summary>
    private static bool UsesOtherFreeRent(FieldPropertyDocument document)
        => Applies(Fields.Single(f => f.Key == "freeRentOtherAmount"), document);

    /// <summary>
    /// Requires the field to be visible, a Provided number and a Provided unit of 月 or 日. Amount 7
    /// with unit 日 gives "7日".
    /// </summary>
    private static string? ConfirmedOtherFreeRent(FieldPropertyDocument document)
    {
        if (!UsesOtherFreeRent(document) || !document.Details.TryGetValue("freeRentOtherAmount", out var amount) ||
            amount.State != FieldAnswerState.Provided || amount.Number is null ||
            !document.Details.TryGetValue("freeRentOtherUnit", out var unit) ||
            unit.State != FieldAnswerState.Provided || unit.Text is not ("月" or "日"))
            return null;
        return amount.Number.Value.ToString(CultureInfo.InvariantCulture) + unit.Text;
    }

    /// <summary>
    /// Only these two rental categories use the room list.
    /// </summary>
    private static bool IsSharedRental(FieldPropertyDocument document) =>
        document.Facts.Kind == PropertyKind.Rental && document.Classification.Category is "分租套房" or "雅房";

    /// <summary>
    /// A room counts as started when any of its four keys is Provided with a number or non-blank
    /// text. Unknown placeholders do not count.
    /// </summary>
    private static bool RoomStarted(FieldPropertyDocument document, int room) =>
        new[] { "Category", "Floor", "Ping", "Rent" }.Any(key =>
            document.Details.TryGetValue($"room{room}{key}", out var answer) && answer.State == FieldAnswerState.Provided &&
            (answer.Number is not null || !string.IsNullOrWhiteSpace(answer.Text)));

    /// <summary>
    /// Room 1 uses the main facts. usagePing is read through Answer and parsed with the invariant
    /// culture, and all three values must be present, with rent and ping positive.
    /// </summary>
    private static bool FirstRoomComplete(FieldPropertyDocument document) =>
        document.Facts.MonthlyRent > 0 && !string.IsNullOrWhiteSpace(document.Facts.Floor) &&
        decimal.TryParse(Answer(document, "usagePing"), NumberStyles.Number, CultureInfo.InvariantCulture, out var usage) && usage > 0;

    /// <summary>
    /// All four values must be Provided. Lifted `Number &gt; 0` is false for null, so a text-only
    /// ping or rent fails.
    /// </summary>
    private static bool AdditionalRoomComplete(FieldPropertyDocument document, int room) =>
        document.Details.TryGetValue($"room{room}Category", out var category) && category.State == FieldAnswerState.Provided &&
        category.Text is "雅房" or "分租套房" &&
        document.Details.TryGetValue($"room{room}Floor", out var floor) && floor.State == FieldAnswerState.Provided && !string.IsNullOrWhiteSpace(floor.Text) &&
        document.Details.TryGetValue($"room{room}Ping", out var usage) && usage.State == FieldAnswerState.Provided && usage.Number > 0 &&
        document.Details.TryGetValue($"room{room}Rent", out var rent) && rent.State == FieldAnswerState.Provided && rent.Number > 0;

    /// <summary>
    /// Detects when legacy room-1 values disagree with the current main facts. A Yes on the review
    /// field overrides this check.
    /// </summary>
    private static bool FirstRoomLegacyNeedsReview(FieldPropertyDocument document)
    {
        if (document.Details.TryGetValue("roomOneLegacyReviewed", out var reviewed) && reviewed.State == FieldAnswerState.Yes) return false;
        // The current main values, used as the comparison baseline.
        var legacyValues = new Dictionary<string, string>
        {
            ["room1Floor"] = document.Facts.Floor.Trim(),
            ["room1Ping"] = Answer(document, "usagePing"),
            ["room1Rent"] = document.Facts.MonthlyRent?.ToString(CultureInfo.InvariantCulture) ?? ""
        };
        // Ping and rent are compared as decimals when both parse, so legacy "12.0" equals main
        // "12". Floor and unparsable values are compared as trimmed text. The ternary binds last,
        // so all three conditions select the numeric branch.
        return legacyValues.Any(p =>
        {
            if (!document.Details.TryGetValue(p.Key, out var answer) || answer.State != FieldAnswerState.Provided) return false;
            var current = Answer(document, p.Key).Trim();
            if (current.Length == 0) return false;
            return p.Key != "room1Floor" &&
                decimal.TryParse(current, NumberStyles.Number, CultureInfo.InvariantCulture, out var newValue) &&
                decimal.TryParse(p.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var oldValue) ? newValue != oldValue : current != p.Value;
        });
    }

    /// <summary>
    /// Lists what keeps the shared-room list from being published. PlatformIssues reuses it for the
    /// roomRows rule.
    /// </summary>
    private static string[] SharedRoomIssues(FieldPropertyDocument document)
    {
        if (!IsSharedRental(document)) return [];
        var issues = new List<string>();
        if (!FirstRoomComplete(document))
            issues.Add($"第一間房請在主要資料補齊每月租金、實際使用坪數及所在樓層；不用再填第二份，草稿仍可保存。");
        if (FirstRoomLegacyNeedsReview(document))
            issues.Add($"第一間房的舊資料與主要資料不同，請核對後確認採用主要資料；兩份原值都會保留。");
        // Rooms never started are ignored; only half-filled rooms are reported.
        for (var room = 2; room <= 10; room++)
            if (RoomStarted(document, room) && !AdditionalRoomComplete(document, room))
                issues.Add($"第{room}間房尚未補齊用途、使用坪數、樓層與月租；請先補齊，或將尚未確認的各項改為待確認。草稿仍可保存。");
        // Uses the same 500-character limit that PublicFacts applies to the joined room text.
        if (string.Join("；", ConfirmedSharedRooms(document)).Length > 500)
            issues.Add("出租房間的公開說明超過500字，請縮短樓層文字後再用於廣告；原資料仍保留。");
        return [.. issues];
    }

    /// <summary>
    /// Gives one line per publishable room, for example "第1間 雅房｜使用8坪｜樓層3F｜8000元／月". Incomplete
    /// rooms are skipped silently.
    /// </summary>
    private static string[] ConfirmedSharedRooms(FieldPropertyDocument document)
    {
        var rooms = new List<string>();
        // Room 1 is withheld while its legacy values still need review.
        if (FirstRoomComplete(document) && !FirstRoomLegacyNeedsReview(document))
            rooms.Add($"第1間 {document.Classification.Category}｜使用{Answer(document, "usagePing")}坪｜樓層{document.Facts.Floor}｜{document.Facts.MonthlyRent?.ToString(CultureInfo.InvariantCulture)}元／月");
        for (var room = 2; room <= 10; room++)
            if (AdditionalRoomComplete(document, room))
                rooms.Add($"第{room}間 {document.Details[$"room{room}Category"].Text}｜使用{Answer(document, $"room{room}Ping")}坪｜樓層{document.Details[$"room{room}Floor"].Text}｜{Answer(document, $"room{room}Rent")}元／月");
        return [.. rooms];
    }

    /// <summary>
    /// Converts an answer to display text. Yes and No get fixed wording. Provided prefers Number
    /// over Text. Missing keys and other states give "".
    /// </summary>
    private static string Answer(FieldPropertyDocument d, string key)
    {
        if (!d.Details.TryGetValue(key, out var a)) return "";
        var value = a.State switch
        {
            FieldAnswerState.Yes => "允許／有",
            FieldAnswerState.No => "不允許／無",
            FieldAnswerState.Provided => a.Number?.ToString(CultureInfo.InvariantCulture) ?? a.Text,
            _ => ""
        };
        // Multiselect JSON such as ["第四台","清潔費"] becomes "第四台、清潔費". A numeric answer never starts
        // with '[', so only text reaches this step.
        if (value.StartsWith('['))
        {
            try
            {
                if (JsonSerializer.Deserialize<string[]>(value) is { } values)
                    value = string.Join("、", values);
            }
            catch (JsonException)
            {
                // A corrupted legacy answer remains visible exactly as recorded.
            }
        }
        return value;
    }
    /// <summary>
    /// Builds the public wording for one fee. When the fee is included in the rent, that fact
    /// replaces any method or rate.
    /// </summary>
    private static string FeeDescription(FieldPropertyDocument d, string prefix)
    {
        var method = Answer(d, prefix + "Method");
        var amount = Answer(d, prefix + "Amount");
        var unit = Answer(d, prefix + "Unit");
        if (IncludedRentFee(d, prefix) == FieldAnswerState.Yes) return "租金已含";
        // A Method answered No reads as 無此費用. Yes, Unknown or NotApplicable gives an empty
        // description.
        if (d.Details.TryGetValue(prefix + "Method", out var recordedMethod) && recordedMethod.State != FieldAnswerState.Provided)
            return recordedMethod.State == FieldAnswerState.No ? "無此費用" : "";
        if (method is "無此費用" or "租金已含") return method;
        // The rate is shown only with both amount and unit, so an amount without a unit is dropped
        // from public text.
        var rate = amount.Length > 0 && unit.Length > 0 ? amount + " " + unit : "";
        // Method and rate are joined with "，", and empty parts are skipped.
        return string.Join("，", new[] { method, rate }.Where(s => s.Length > 0));
    }

    /// <summary>
    /// Returns the text only for Provided answers. Yes/No states count as unrecorded term text.
    /// </summary>
    private static string? RecordedTermText(FieldPropertyDocument d, string key) =>
        d.Details.TryGetValue(key, out var answer) && answer.State == FieldAnswerState.Provided ? answer.Text : null;

    /// <summary>A migrated zero is an unanswered legacy placeholder. It is not publishable term data.</summary>
    private static decimal? RecordedPositiveTermNumber(FieldPropertyDocument d, string key) =>
        d.Details.TryGetValue(key, out var answer) && answer.State == FieldAnswerState.Provided && answer.Number is > 0
            ? answer.Number
            : null;

    /// <summary>
    /// Drops trailing zeros, so 1.50 prints as "1.5" and 2.0 as "2".
    /// </summary>
    private static string TermNumber(decimal value) => value.ToString("0.############################", CultureInfo.InvariantCulture);

    /// <summary>Deposit calculations only use an explicit method and exact amount. Other notes remain visit evidence.</summary>
    private static string? ConfirmedDeposit(FieldPropertyDocument d)
    {
        // Deposits exist only for rentals.
        if (d.Facts.Kind != PropertyKind.Rental) return null;
        var mode = RecordedTermText(d, "depositMode");
        // 另議 and 面議 both publish as 面議. Months 2 give "2個月租金" and amount 20000 gives "20000元". A
        // missing or zero number gives null.
        return mode switch
        {
            "免押金" => "免押金",
            "另議" or "面議" => "面議",
            "月數" when RecordedPositiveTermNumber(d, "depositMonths") is { } months => TermNumber(months) + "個月租金",
            "固定金額" when RecordedPositiveTermNumber(d, "depositAmount") is { } amount => TermNumber(amount) + "元",
            _ => null
        };
    }

    /// <summary>
    /// Presence of either new key, in any state, retires the legacy months.
    /// </summary>
    private static bool HasNewMinimumLease(FieldPropertyDocument d) =>
        d.Details.ContainsKey("minimumLeaseQuantity") || d.Details.ContainsKey("minimumLeaseUnit");

    /// <summary>Never infer 日 from months, or months from an invented conversion. Legacy values remain original text.</summary>
    private static string? ConfirmedMinimumLease(FieldPropertyDocument d)
    {
        // Minimum lease terms exist only for rentals.
        if (d.Facts.Kind != PropertyKind.Rental) return null;
        // Legacy months are used only while no new key exists. Once a new key is present, an
        // incomplete new answer yields null rather than the old value.
        if (!HasNewMinimumLease(d))
            return RecordedPositiveTermNumber(d, "minimumLeaseMonths") is { } legacyMonths ? TermNumber(legacyMonths) + "月" : null;
        var unit = RecordedTermText(d, "minimumLeaseUnit");
        // Quantity 3 with unit 日 gives "3日". Any other unit gives null.
        if (RecordedPositiveTermNumber(d, "minimumLeaseQuantity") is not { } quantity || unit is not ("年" or "月" or "日")) return null;
        return TermNumber(quantity) + unit;
    }

    /// <summary>
    /// Adds researched portal fields that have no hand-written definition. The evidence is read
    /// again here, separately from PlatformRules.
    /// </summary>
    private static void SupplementPlatformFields(List<FieldDefinition> fields)
    {
        // Taken before the loop, so only hand-written keys block a rule. Researched rules for the
        // same key with different categories or options each add another definition.
        var existing = fields.Select(f => f.Key).ToHashSet(StringComparer.Ordinal);
        // A rule repeating the same kind, field, categories and options is added only once.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // These fields are handled by dedicated logic elsewhere, such as photos, room rows and the
        // quantity/unit lease fields, so no generic input is created for them.
        string[] richerControlKeys = ["photos", "roomRows", "contactCard", "agentDisclosure", "brand.serviceFeeNotice", "minimumLeaseTerm"];
        // These researched fields are marked private and stay out of public facts.
        string[] primaryOnlyKeys = ["businessRegistrationPlatform", "factoryRegistrationPlatform", "companyRegistrationPlatform", "tenantIdentity", "tenantGender", "propertyRegistration", "landUseZone", "landUseUrbanZones", "landUseUrbanResidential", "landUseUrbanCommercial", "landUseUrbanIndustrial", "landUseNonUrbanZones", "landUseCategory", "fireGrade", "capacityWorkstations", "workstationMinimum", "workstationMaximum", "workstationSource"];
        foreach (var rule in LoadResearchedRules())
        {
            if (existing.Contains(rule.Field) || rule.Field.StartsWith("facts.", StringComparison.Ordinal) || richerControlKeys.Contains(rule.Field))
                continue;
            var signature = $"{rule.Kind}|{rule.Field}|{string.Join(",", rule.Categories)}|{string.Join(",", rule.Options)}";
            if (!seen.Add(signature)) continue;

            // A choice rule without options falls back to a text input. Every numeric type becomes
            // a number input.
            var control = rule.Type switch
            {
                "multi" => "multiselect",
                "choice" when rule.Options.Length > 0 => "select",
                "decimal" or "number" or "integer" => "number",
                "date" => "date",
                _ => "text"
            };
            // Three fields get a capture hint. The others show the rule's requiredWhen text.
            var description = rule.Field switch
            {
                "freeRentPeriod" => "有約定免租期再選；尚未確認可先留白。選「其它」後填數量與月／日。",
                "workstationSource" => "請分清楚是現場確認，還是591系統預估。尚未確認可先留白；工位資料不會自動放進廣告。",
                "decorationLevel" => "依目前分類選擇裝潢程度。保留的舊選項可能不適用，請核對後再使用。",
                _ => rule.RequiredWhen
            };
            // The section reads "591詳細資料（出售）" or "…（出租）", Kinds holds the rule's single kind, and
            // ShowWhen comes from the rule.
            fields.Add(new FieldDefinition(
                rule.Field,
                rule.PlatformLabel,
                "591詳細資料（" + (rule.Kind == "Sale" ? "出售" : "出租") + "）",
                control,
                rule.Unit,
                rule.Options,
                rule.Categories,
                primaryOnlyKeys.Contains(rule.Field),
                description,
                [rule.Kind],
                rule.ShowWhen,
                AnswerChoices: null));
        }
    }

    /// <summary>Loads 591-only rules from the checked manifest; deliberately excludes CRM, portal and published-facts schema.</summary>
    private static FieldPlatformRule[] LoadResearchedRules()
    {
        // Opened again on every call. The null-forgiving operator below means a missing resource
        // fails inside Parse, not with LoadBranches' message.
        using var stream = typeof(FieldSchema).Assembly.GetManifestResourceStream("RealtorAuto.Field591.Evidence.json");
        using var evidence = JsonDocument.Parse(stream!);
        // Evidence without a fieldRules array contributes no rules.
        if (!evidence.RootElement.TryGetProperty("fieldRules", out var rules) || rules.ValueKind != JsonValueKind.Array) return [];
        var output = new List<FieldPlatformRule>();
        foreach (var rule in rules.EnumerateArray())
        {
            // Text gives the fallback when the property is absent or not a string. Values turns
            // null array items into "".
            string Text(string name, string fallback = "") => rule.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? fallback : fallback;
            string[] Values(string name) => rule.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
                ? value.EnumerateArray().Select(i => i.GetString() ?? "").ToArray() : [];
            // Only JSON numbers that fit in a decimal are read. Quoted numbers are ignored.
            decimal? Number(string name) => rule.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number) ? number : null;
            // Rules without a valid kind or field name are dropped.
            if (Text("kind") is not ("Sale" or "Rental") || Text("field").Length == 0) continue;
            // Deserialized with the shared DataJson options, and nested And conditions come along.
            FieldCondition? visibleCondition = rule.TryGetProperty("showWhen", out var showWhen)
                ? JsonSerializer.Deserialize<FieldCondition>(showWhen.GetRawText(), DataJson.Options)
                : null;
            // The label falls back to the field key, type to "string", and status and requirement
            // to "Unverified". An empty unit becomes null, and maxLength is cast to int.
            output.Add(new FieldPlatformRule(
                Text("kind"), Values("categories"), Text("field"), Text("platformLabel", Text("field")), Text("type", "string"), Text("unit") is { Length: > 0 } rulesUnit ? rulesUnit : null,
                Text("requiredWhen"), Values("options"), Text("source"), Text("status", "Unverified"), Number("min"), Number("max"), Number("maxLength") is { } requiredLength ? (int)requiredLength : null,
                Text("requirement", "Unverified"), visibleCondition));
        }
        return [.. output];
    }

    /// <summary>
    /// Lists the portal problems for a draft without altering any recorded value. A structural
    /// failure returns only that one message.
    /// </summary>
    public static string[] PlatformIssues(FieldPropertyDocument document)
    {
        // Keep the exact visit values, but never send an invalid combination to 591.
        var issues = new List<string>();
        try { ValidateDraft(document, allowLegacy: true); }
        catch (ArgumentException exception) { return [exception.Message]; }
        // Here `d` is the classification, not the document.
        var d = document.Classification;
        var kind = document.Facts.Kind.ToString();
        if (d.Category.Length == 0) issues.Add("591：房屋現況尚未選擇。");
        // A sale needs an explicit legal use. It is never inferred from the category.
        if (document.Facts.Kind == PropertyKind.Sale && d.LegalUse.Length == 0)
            issues.Add("591：法定用途尚未選擇；不能由店面或其他現況推定。");
        // Rentals match with an empty legal use, as in AdvertisingIssues.
        var branch = Branches.FirstOrDefault(b => b.Kind == kind && b.Category == d.Category && b.LegalUse == (document.Facts.Kind == PropertyKind.Sale ? d.LegalUse : ""));
        // Only the first matching problem is reported: no branch, then a form outside the branch,
        // then a form without a verified detail page.
        if (branch is null) issues.Add("591：此法定用途／現況組合的後續表單尚未查證，請保留草稿待確認。");
        else if (!branch.BuildingForms.Contains(d.BuildingForm)) issues.Add("591：房屋型態尚未選擇，或與此分類不相容；原值仍保留。");
        else if (branch.VerifiedBuildingForms?.Contains(d.BuildingForm) != true) issues.Add("591：此房屋型態的詳細表單仍有待確認項目；分類選單已查證。");
        // The same free-rent check as AdvertisingIssues, with a portal prefix.
        if (UsesOtherFreeRent(document) && ConfirmedOtherFreeRent(document) is null)
            issues.Add("591：免租期選「其它」時，請補齊數量與單位（月／日）；草稿仍可保存。");
        // For rental shops, confirmed water and electricity answers that disagree cannot fit the
        // single combined portal option.
        if (document.Facts.Kind == PropertyKind.Rental && document.Classification.Category == "店面")
        {
            var water = IncludedRentFee(document, "water");
            var electric = IncludedRentFee(document, "electricity");
            // A single 591 row cannot preserve mixed coverage; keep the exact fee records visible instead of overwriting either side.
            if (water is FieldAnswerState.Yes or FieldAnswerState.No &&
                electric is FieldAnswerState.Yes or FieldAnswerState.No && water != electric)
                issues.Add("591：店面的租金水電費為合併選項，但目前水、電是否包含不同，請在網站核對；草稿仍可保存，不會自動改成同一答案。");
        }
        // Deposit and lease messages are shared with AdvertisingIssues and prefixed here.
        issues.AddRange(RentalTermIssues(document).Select(i => "591：" + i));
        // Only Confirmed rules of the same kind are checked. An empty category list applies to
        // every category.
        foreach (var rule in PlatformRules.Where(r => r.Kind == kind && (r.Categories.Length == 0 || r.Categories.Contains(d.Category)) && r.Status == "Confirmed"))
        {
            // The service-fee notice rule is never checked here.
            if (!ConditionMatches(rule.ShowWhen, document) || rule.Field == "brand.serviceFeeNotice") continue;
            // A field hidden by its own visibility condition is not demanded. Any applicable
            // definition with that key is enough to keep the rule.
            var conditionFields = Fields.Where(f => f.Key == rule.Field && f.ShowWhen is not null).ToArray();
            if (conditionFields.Length > 0 && !conditionFields.Any(f => Applies(f, document))) continue;
            // Photos are checked against the maximum only; the minimum is not demanded.
            if (rule.Field == "photos")
            {
                // Internal and deleted photos do not count.
                var advertisingPhotos = document.Photos.Count(p => !p.Deleted && p.Purpose == FieldPhotoPurpose.Advertisement);
                // Never imply the desired minimum is mandatory; only the 591 form maximum is checked.
                if (rule.Max is { } maximumPhotos && advertisingPhotos > maximumPhotos)
                {
                    // Exceeding the maximum skips the factory note below.
                    issues.Add($"591：表單顯示最多 {maximumPhotos} 張廣告照片，內部照片不計入。");
                    continue;
                }
                // Only sale factories with legal use 工業用 and form 工廠 get this note, once they
                // exceed 15 photos.
                if (kind == "Sale" && d is { LegalUse: "工業用", Category: "廠房", BuildingForm: "工廠" } && advertisingPhotos > 15)
                    issues.Add("591：這類廠房的上傳區顯示可放 30 張，旁邊說明寫 15 張。超過 15 張時，請在 591 確認方案可用張數。");
                continue;
            }
            // Room rows reuse SharedRoomIssues instead of a single value.
            if (rule.Field == "roomRows")
            {
                issues.AddRange(SharedRoomIssues(document).Select(i => "591：" + i));
                continue;
            }
            // Facts-backed fields are read from Facts. Other fields go through Answer, so Yes
            // gives 允許／有.
            var value = PlatformValue(document, rule.Field);
            var description = "591：" + rule.PlatformLabel;
            // Reports a decoration level that is no longer among this category's options.
            if (rule.Field == "decorationLevel" && value.Length > 0 && rule.Options.Length > 0 &&
                !rule.Options.Contains(value, StringComparer.Ordinal))
                issues.Add(description + "原值不在這個分類的選項內，請重新核對；原值仍保留。");
            // An empty value is reported only for Required rules. Optional empty fields pass
            // without further checks.
            if (value.Length == 0)
            {
                if (rule.Requirement == "Required") issues.Add(description + "待補（草稿仍可保存）。");
                continue;
            }
            // Length counts the printed string. Building ping is printed without trailing zeros,
            // so 12.50 counts as the 4 characters of "12.5".
            if (rule.MaxLength is { } maxLength && value.Length > maxLength)
                issues.Add(description + (rule.Field == "freeRentOtherAmount" ? $"依591欄位顯示最多{maxLength}字，請再核對；草稿仍可保存。" : rule.Field == "facts.buildingPing" ? $"依591表單最多{maxLength}個字元，包含小數點。請再核對，草稿仍可保存原值。" : $"最多{maxLength}字。"));
            // Text rules check only the minimum length here; maximum length was checked above.
            if (rule.Type is "string" or "text")
            {
                if (rule.Min is { } min && value.Length < min) issues.Add(description + $"至少{min}字。");
            }
            else if (rule.Type is "decimal" or "integer" or "number")
            {
                // Parsing uses the invariant culture. An integer rule rejects fractions, so a
                // monthly rent of "12000.5" gives the format message.
                if (!decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var number) ||
                    (rule.Type == "integer" && decimal.Truncate(number) != number)) issues.Add(description + "需在591表單核對數字格式；現場原文仍保留。");
                else
                {
                    // Bounds apply only when the rule carries them, as with the photo maximum of
                    // 15 in the baseline.
                    if (rule.Min is { } min && number < min) issues.Add(description + $"不得小於{min}。");
                    if (rule.Max is { } max && number > max) issues.Add(description + $"不得大於{max}。");
                }
            }
            // The address must contain a house number: ASCII or full-width digits, optionally
            // followed by 之 and more digits, then 號. "…10之2號" matches, while "…10巷" alone does
            // not.
            if (rule.Type == "address" && !Regex.IsMatch(value, "[0-9０-９]+(?:之[0-9０-９]+)?號")) issues.Add("591：正式填表前需補門牌；此處不影響保存或其他平台的廣告草稿。");
        }
        // Uploads still pending block portal posting, just as they block advertising.
        if (document.Photos.Any(p => !p.Deleted && p.Purpose == FieldPhotoPurpose.Advertisement && !p.Uploaded)) issues.Add("591：仍有廣告照片尚未收到同步確認。");
        return [.. issues.Distinct()];
    }

    /// <summary>
    /// Returns the raw value a rule is checked against. Facts-backed keys read Facts, and a
    /// "details." prefix is stripped (eight characters) before Answer is used.
    /// </summary>
    private static string PlatformValue(FieldPropertyDocument d, string field) => field switch
    {
        // One 591 row must preserve each exact coverage. Explicit amounts remain in 名稱與金額.
        "rentalIncluded" => IncludedRentFeesForPlatform(d),
        "utilitiesIncluded" => ShopUtilitiesForPlatform(d),
        "minimumLeaseTerm" => ConfirmedMinimumLease(d) ?? "",
        "facts.title" => d.Facts.Title,
        "facts.address" => d.Facts.Address,
        "facts.region" => d.Facts.Region,
        "facts.features" => d.Facts.Features,
        "facts.marketingCopy" => d.Facts.MarketingCopy,
        "facts.monthlyRent" => d.Facts.MonthlyRent?.ToString(CultureInfo.InvariantCulture) ?? "",
        "facts.salePriceWan" => d.Facts.SalePriceWan?.ToString(CultureInfo.InvariantCulture) ?? "",
        "facts.buildingPing" => d.Facts.BuildingPing?.ToString("0.############################", CultureInfo.InvariantCulture) ?? "",
        "facts.landPing" => d.Facts.LandPing?.ToString(CultureInfo.InvariantCulture) ?? "",
        "facts.floor" => d.Facts.Floor,
        "facts.layout" => d.Facts.Layout,
        "facts.age" => d.Facts.Age,
        "facts.parking" => d.Facts.Parking,
        _ => Answer(d, field.StartsWith("details.", StringComparison.Ordinal) ? field[8..] : field)
    };

    /// <summary>
    /// Car and motorcycle groups; labels are used both for public text and for the public fact
    /// keys.
    /// </summary>
    private static readonly (string Prefix, string Label)[] ParkingGroups =
        [("carParking", "汽車位"), ("motorcycleParking", "機車位")];
    private static readonly string[] ParkingSuffixes =
        ["Available", "Use", "Location", "Type", "Number", "Fee", "Restrictions"];
    /// <summary>
    /// True for any of the fourteen parking keys (two groups × seven suffixes).
    /// </summary>
    private static bool IsParkingField(string key) =>
        ParkingGroups.Any(p => ParkingSuffixes.Any(s => key == p.Prefix + s));
    /// <summary>
    /// Yes and No count directly. Provided text of exactly 有 or 無, after trimming, is mapped to
    /// them. A missing answer gives Unknown, and other states pass through.
    /// </summary>
    private static FieldAnswerState ParkingAvailability(FieldPropertyDocument document, string prefix)
    {
        if (!document.Details.TryGetValue(prefix + "Available", out var answer)) return FieldAnswerState.Unknown;
        if (answer.State is FieldAnswerState.Yes or FieldAnswerState.No) return answer.State;
        if (answer.State == FieldAnswerState.Provided)
            return answer.Text.Trim() switch { "有" => FieldAnswerState.Yes, "無" => FieldAnswerState.No, _ => FieldAnswerState.Unknown };
        return answer.State;
    }

    /// <summary>
    /// With no parking key recorded, the legacy Facts.Parking text is kept. Otherwise output is
    /// like "有汽車位；無機車位", and undecided groups are omitted.
    /// </summary>
    private static string PublicParking(FieldPropertyDocument document)
    {
        if (!document.Details.Keys.Any(IsParkingField)) return document.Facts.Parking;
        return string.Join("；", ParkingGroups.Select(p =>
            ParkingAvailability(document, p.Prefix) switch { FieldAnswerState.Yes => "有" + p.Label, FieldAnswerState.No => "無" + p.Label, _ => "" })
            .Where(v => v.Length > 0));
    }

    /// <summary>
    /// Adds a "有無" fact per decided group. Details are added only when the group is Yes, so
    /// recorded values stay internal after a change to No.
    /// </summary>
    private static void AddPublicParking(FieldPropertyDocument document, Dictionary<string, string> facts)
    {
        foreach (var (prefix, label) in ParkingGroups)
        {
            var availability = ParkingAvailability(document, prefix);
            if (availability is not (FieldAnswerState.Yes or FieldAnswerState.No)) continue;
            facts[label + "有無"] = availability == FieldAnswerState.Yes ? "有" : "無";
            if (availability != FieldAnswerState.Yes) continue;
            foreach (var suffix in ParkingSuffixes.Where(s => s != "Available"))
            {
                var key = prefix + suffix;
                var value = Answer(document, key);
                // Values over 500 characters are left out rather than cut short.
                if (value.Length > 0 && value.Length <= 500)
                    facts[Fields.Single(f => f.Key == key).Label] = value;
            }
        }
    }

    /// <summary>
    /// Gives a number plus unit only for a visible field with a Provided number and a Provided unit
    /// of A, kW or kVA. Capacity 100 with "kVA" gives "100 kVA", while unit 其他 gives null.
    /// </summary>
    private static string? ConfirmedElectricCapacity(FieldPropertyDocument document)
    {
        if (!Fields.Any(f => f.Key == "electricCapacity" && Applies(f, document))) return null;
        if (!document.Details.TryGetValue("electricCapacity", out var capacity) ||
            capacity.State != FieldAnswerState.Provided || capacity.Number is null ||
            !document.Details.TryGetValue("electricCapacityUnit", out var unit) ||
            unit.State != FieldAnswerState.Provided) return null;
        var normalized = unit.Text.Trim();
        return normalized is "A" or "kW" or "kVA"
            ? capacity.Number.Value.ToString(CultureInfo.InvariantCulture) + " " + normalized
            : null;
    }

    /// <summary>
    /// All or nothing: any element that is not a string or not one of the options discards the
    /// whole answer. Duplicates are removed, and non-array text or invalid JSON gives null.
    /// </summary>
    private static string[]? ConfirmedSelections(FieldPropertyDocument document, string key, string[] options)
    {
        if (!document.Details.TryGetValue(key, out var answer) || answer.State != FieldAnswerState.Provided) return null;
        try
        {
            using var values = JsonDocument.Parse(answer.Text);
            if (values.RootElement.ValueKind != JsonValueKind.Array) return null;
            var selected = new List<string>();
            foreach (var value in values.RootElement.EnumerateArray())
            {
                if (value.ValueKind != JsonValueKind.String || !options.Contains(value.GetString(), StringComparer.Ordinal)) return null;
                selected.Add(value.GetString()!);
            }
            return selected.Distinct(StringComparer.Ordinal).ToArray();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Shops and factories never use the legacy included list.
    /// </summary>
    private static bool UsesLegacyIncludedList(FieldPropertyDocument document)
        => document.Facts.Kind == PropertyKind.Rental && document.Classification.Category is "整層住家" or "獨立套房" or "分租套房" or "雅房" or "住辦";

    /// <summary>
    /// 無 is accepted only on its own, so ["無","水費"] is treated as unconfirmed and gives null.
    /// </summary>
    private static string[]? LegacyIncludedList(FieldPropertyDocument document)
    {
        if (!UsesLegacyIncludedList(document)) return null;
        return ConfirmedSelections(document, "rentalIncluded", RentIncludedOptions) is { Length: > 0 } selected &&
            (!selected.Contains("無") || selected.Length == 1) ? selected : null;
    }

    /// <summary>
    /// Labels must match entries in RentIncludedOptions; internet is listed as 網路, not 網路費.
    /// </summary>
    private static readonly (string Prefix, string Label)[] RentFeeGroups =
        [("water", "水費"), ("electricity", "電費"), ("management", "管理費"), ("internet", "網路"), ("gas", "瓦斯費")];

    private static readonly string[] RentIncludedOptions = ["無", "水費", "電費", "管理費", "網路", "第四台", "瓦斯費", "清潔費"];

    /// <summary>
    /// Decides whether a fee is included in the rent. The order is: the fee's Method answer, then
    /// legacy managementIncluded, then the legacy list, then a shop's combined answer, and
    /// otherwise Unknown. Non-rentals always give Unknown.
    /// </summary>
    private static FieldAnswerState IncludedRentFee(FieldPropertyDocument document, string prefix)
    {
        if (document.Facts.Kind != PropertyKind.Rental) return FieldAnswerState.Unknown;
        if (document.Details.TryGetValue(prefix + "Method", out var method))
        {
            // A Method answered No means the fee is not included. Any other non-Provided state
            // stays undecided.
            if (method.State == FieldAnswerState.No) return FieldAnswerState.No;
            if (method.State != FieldAnswerState.Provided) return FieldAnswerState.Unknown;
            // Only 租金已含 means included. 其他 and unlisted methods stay undecided.
            return method.Text.Trim() switch
            {
                "租金已含" => FieldAnswerState.Yes,
                // 台水／台電是水電費欄位中的線上繳費方式，不是水、電本身是否包含在租金內。
                "房東分表" or "固定金額" or "無此費用" or "台水繳費" or "台電繳費" or "平分帳單" or "費用另計" or "帳單" or "分攤" or "獨立表" => FieldAnswerState.No,
                _ => FieldAnswerState.Unknown
            };
        }
        // Used only for management, and only when no managementMethod is recorded.
        if (prefix == "management" && document.Details.TryGetValue("managementIncluded", out var legacyManagement))
            return legacyManagement.State is FieldAnswerState.Yes or FieldAnswerState.No ? legacyManagement.State : FieldAnswerState.Unknown;
        // Once a valid legacy list exists, any fee missing from it counts as confirmed not
        // included.
        if (LegacyIncludedList(document) is { } selected)
            return selected.Contains(RentFeeGroups.Single(p => p.Prefix == prefix).Label) ? FieldAnswerState.Yes : FieldAnswerState.No;
        // The shop combined answer decides only water and electricity, and only through its two
        // exact texts.
        if (document.Classification.Category == "店面" && (prefix is "water" or "electricity") &&
            document.Details.TryGetValue("utilitiesIncluded", out var utilities) && utilities.State == FieldAnswerState.Provided)
            return utilities.Text.Trim() switch { "含水電費" => FieldAnswerState.Yes, "不含水電費" => FieldAnswerState.No, _ => FieldAnswerState.Unknown };
        return FieldAnswerState.Unknown;
    }

    /// <summary>Free-form 591 rent inclusions that do not have a dedicated fee list.</summary>
    private static string[]? OtherIncludedRentFees(FieldPropertyDocument document)
    {
        // Other rent inclusions exist only for rentals.
        if (document.Facts.Kind != PropertyKind.Rental) return null;
        var currentOptions = new[] { "第四台", "清潔費" };
        // A No answer means a confirmed empty list. Otherwise the selection must be valid, or null
        // is returned. The current field takes precedence over the legacy list.
        if (document.Details.TryGetValue("otherRentIncluded", out var current))
            return current.State == FieldAnswerState.No ? [] : ConfirmedSelections(document, "otherRentIncluded", currentOptions);
        // From the legacy list, only the two non-fee items are kept.
        return LegacyIncludedList(document) is { } selected
            ? [.. selected.Where(v => v is "第四台" or "清潔費")]
            : null;
    }

    /// <summary>
    /// Example: water Yes and other ["清潔費"] serialize as ["水費","清潔費"]. ["無"] needs all five fees No
    /// and a non-null other list, which may be empty.
    /// </summary>
    private static string IncludedRentFeesForPlatform(FieldPropertyDocument document)
    {
        var explicitFees = RentFeeGroups.Select(p => (p.Label, State: IncludedRentFee(document, p.Prefix))).ToArray();
        var other = OtherIncludedRentFees(document);
        var included = explicitFees.Where(p => p.State == FieldAnswerState.Yes).Select(p => p.Label)
            .Concat(other ?? []).ToArray();
        if (included.Length > 0) return JsonSerializer.Serialize(included);
        return explicitFees.All(p => p.State == FieldAnswerState.No) && other is not null ? "[\"無\"]" : "";
    }
    /// <summary>The current 591 form has one 店面 service-fee control, shared by 水費 and 電費.</summary>
    private static string ShopUtilitiesForPlatform(FieldPropertyDocument document)
    {
        // Both Yes gives 含水電費 and both No gives 不含水電費. Any mix or unknown gives "".
        var water = IncludedRentFee(document, "water");
        var electric = IncludedRentFee(document, "electricity");
        return water == FieldAnswerState.Yes && electric == FieldAnswerState.Yes ? "含水電費" :
               water == FieldAnswerState.No && electric == FieldAnswerState.No ? "不含水電費" : "";
    }

    /// <summary>
    /// A rate is publishable when the fee is not included in the rent and the Method is either
    /// absent or Provided with any text other than 無此費用. A Method answered No or Unknown blocks it.
    /// </summary>
    private static bool CanPublishFeeRate(FieldPropertyDocument document, string prefix) =>
        IncludedRentFee(document, prefix) != FieldAnswerState.Yes &&
        (!document.Details.TryGetValue(prefix + "Method", out var method) || method.State == FieldAnswerState.Provided && method.Text.Trim() != "無此費用");}
