/*
 * Holds the editable form state for one `PropertyDraft`: keyed `EditField` rows, photo paths,
 * kind, template and marketing copy. `Load` flattens a draft into string fields and `ResetFields`
 * rebuilds the rows for the current kind. `Build` parses the strings back into a validated
 * `PublicProperty`, merged over the draft last passed to `Load`. `InputsChanged` fires on field
 * edits, photo changes, template, copy and layout-photo changes, so listeners can refresh. When
 * the loaded draft's source URL is a Facebook listing, some `AdditionalFacts` rows become fields
 * of their own.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

public sealed record Choice<T>(T Value, string Label);

/// <summary>The editable public description.</summary>
public sealed class PropertyEditor : Notify
{
    public ObservableCollection<EditField> Fields { get; } = [];
    public ObservableCollection<string> Photos { get; } = [];
    /// <summary>
    /// Plain property: changing it raises neither `PropertyChanged` nor `InputsChanged`.
    /// </summary>
    public CoverLayout CoverLayout { get; set; }
    public event System.Action? InputsChanged;
    private string? portalLayoutPhoto;
    public string? PortalLayoutPhoto
    {
        get => portalLayoutPhoto;
        set { if (Set(ref portalLayoutPhoto, value)) InputsChanged?.Invoke(); }
    }
    public Choice<PropertyKind>[] Kinds { get; } = [new(PropertyKind.Sale, "出售"), new(PropertyKind.Rental, "出租")];
    private PropertyKind kind;
    private PropertyTemplate template;
    public PropertyKind Kind
    {
        get => kind;
        set
        {
            // Switching kind picks the matching template and clears the price, since a sale price
            // in wan and a monthly rent in yuan are different units. `ResetFields` then drops
            // rent-only rows for Sale, so their values are lost on a round trip.
            if (!Set(ref kind, value)) return;
            Template = kind == PropertyKind.Rental ? PropertyTemplate.RentalHome : PropertyTemplate.SaleHome;
            var ResetValues = Fields.ToDictionary(f => f.Key, f => f.Value);
            ResetValues["price"] = "";
            ResetFields(ResetValues);
        }
    }

    private PropertyDraft original = new();
    private string marketingCopy = "";
    public PropertyTemplate Template { get => template; set { if (Set(ref template, value)) InputsChanged?.Invoke(); } }
    /// <summary>
    /// Labels are looked up by the enum's integer value, so `TemplateNames` must line up with
    /// `PropertyTemplate`; `PortalLayout` is never offered.
    /// </summary>
    public Choice<PropertyTemplate>[] Templates { get; } = Enum.GetValues<PropertyTemplate>().Where(value => value != PropertyTemplate.Land).Select(value => new Choice<PropertyTemplate>(value, MarketingMedia.TemplateNames[(int)value])).ToArray();
    public string MarketingCopy { get => marketingCopy; set { if (Set(ref marketingCopy, value)) InputsChanged?.Invoke(); } }
    public PropertyEditor()
    {
        Photos.CollectionChanged += (_, _) => InputsChanged?.Invoke();
        // Loading an empty draft fills `Fields` so that `Value` and `Assign` work immediately.
        Load(new PropertyDraft());
    }

    private void InputChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => InputsChanged?.Invoke();

    /// <summary>
    /// A missing key gives "", for example "deposit" while Kind is Sale. `Assign` uses `Single`
    /// instead, so it throws on a missing key.
    /// </summary>
    public string Value(string key) => Fields.SingleOrDefault(f => f.Key == key)?.Value ?? "";
    public void Assign(string key, string value) => Fields.Single(f => f.Key == key).Value = value;
    public void Load(PropertyDraft draft)
    {
        // Backing fields are written directly so the `Kind` setter's template reset and price
        // clearing do not run; notifications are raised at the end of `Load`.
        original = draft; kind = draft.Facts.Kind; template = draft.Facts.Template; CoverLayout = draft.CoverLayout; portalLayoutPhoto = draft.PortalLayoutPhoto;
        var p = draft.Facts; marketingCopy = p.MarketingCopy;
        // The price field takes `SalePriceWan` or `MonthlyRent` by kind, formatted in the
        // invariant culture that `Build` parses with.
        var values = new Dictionary<string, string> { ["title"] = p.Title, ["price"] = (kind == PropertyKind.Sale ? p.SalePriceWan : p.MonthlyRent)?.ToString(CultureInfo.InvariantCulture) ?? "", ["region"] = p.Region, ["address"] = p.Address, ["building"] = p.BuildingPing?.ToString(CultureInfo.InvariantCulture) ?? "", ["land"] = p.LandPing?.ToString(CultureInfo.InvariantCulture) ?? "", ["layout"] = p.Layout, ["floor"] = p.Floor, ["age"] = p.Age, ["parking"] = p.Parking, ["orientation"] = p.Orientation, ["management"] = p.ManagementFee, ["deposit"] = p.Deposit, ["utilities"] = p.Utilities, ["equipment"] = p.Equipment, ["pets"] = p.PetsAndCooking, ["features"] = p.Features, ["source"] = p.SourceUrl ?? "", ["private"] = draft.OwnerPrivateNotes };
        // Rows shown as their own fields are taken out of the catch-all "extra" text.
        var displayed = MarketplaceDetails().ToDictionary(detail => detail.Label, detail => detail.Key);
        foreach (var (label, key) in displayed) values[key] = p.AdditionalFacts.GetValueOrDefault(label, "");
        // Rows without their own field become lines of the form key=value. For example, facts {L:
        // a, K: 2}, with only L displayed, give the line "K=2".
        values["extra"] = string.Join('\n', p.AdditionalFacts.Where(x => !displayed.ContainsKey(x.Key)).Select(x => $"{x.Key}={x.Value}"));
        ResetFields(values);
        Photos.Clear();
        foreach (var photo in draft.OriginalPhotos) Photos.Add(photo);
        Changed(nameof(Kind)); Changed(nameof(Template)); Changed(nameof(MarketingCopy));
    }
    private void ResetFields(Dictionary<string, string> values)
    {
        // Detaching handlers first keeps discarded rows from still raising `InputsChanged`.
        foreach (var old in Fields) old.PropertyChanged -= InputChanged;
        Fields.Clear();
        void add(string key, string label, bool multi = false) { var field = new EditField(key, label, values.GetValueOrDefault(key, ""), multi); field.PropertyChanged += InputChanged; Fields.Add(field); }
        add("title", "物件名稱"); add("price", kind == PropertyKind.Sale ? "售價（萬元）" : "月租（元）"); add("region", "縣市（例如：台南市；Facebook 地點只選縣市）"); add("address", "公開地址（可只填路段，也可刊登；完整門牌、樓／室才會查重）");
        add("building", "建物坪數"); add("land", "土地坪數"); add("layout", "格局"); add("floor", "樓層"); add("age", "屋齡"); add("parking", "車位"); add("orientation", "朝向"); add("management", "管理費");
        if (kind == PropertyKind.Rental) { add("deposit", "押金"); add("utilities", "水電計價"); add("equipment", "配備"); add("pets", "寵物／開伙條件"); }
        // These rows depend on `original`, so a rebuild from the `Kind` setter uses the last
        // loaded draft.
        foreach (var (key, label) in MarketplaceDetails()) add(key, label);
        add("features", "房屋特色（請填實際條件，不要加入未確認的內容）", true);
        add("extra", "其他房屋資料（每行一項，例如：物件暱稱=皇家典藏、賣點一句話=公園旁、出售填每坪單價=28.5 或出租填營業登記租金=35000）", true);
        add("source", "原始物件網址"); add("private", "內部備註（僅保留本機）", true);
        InputsChanged?.Invoke();
    }

    private static readonly string[] MarketplaceDetailNames =
    [
        "房屋型態", "社區名稱", "建案名稱", "建物結構", "用途", "屋況", "房屋法定用途", "房屋現況", "產權登記", "裝潢程度",
        "主建物坪數", "附屬建物坪數", "共有部分坪數", "車位坪數", "使用面積", "室內面積", "物件面積", "總樓層", "臥室數",
        "衛浴數", "陽台", "可入住日", "最短租期", "冷暖氣", "洗衣設備", "家具配置", "公設比", "臨路寬度", "面寬",
        "電梯", "管理方式", "垃圾處理", "學區", "交通"
    ];

    /// <summary>Publishable Facebook rows.</summary>
    private IEnumerable<(string Key, string Label)> MarketplaceDetails()
    {
        // Yields nothing unless the source is a Facebook listing. Otherwise it yields
        // `completionDate`, plus one "extra:"-prefixed row for each named detail present in the
        // original facts.
        if (FacebookUrls.IsListing(original.Facts.SourceUrl))
        {
            yield return ("completionDate", "建築完成日期");
            foreach (var extra in MarketplaceDetailNames)
                if (original.Facts.AdditionalFacts.ContainsKey(extra)) yield return ("extra:" + extra, extra);
        }
    }

    public PropertyDraft Build()
    {
        // Empty text gives null, and text that is not a number throws with the field's label.
        // Under the invariant culture, "1,200" parses as 1200.
        decimal? Amount(string key)
        {
            var text = Value(key).Trim();
            if (text.Length == 0) return null;
            if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
                throw new ArgumentException(Fields.Single(f => f.Key == key).Label + "請填數字。");
            return number;
        }

        var extra = new Dictionary<string, string>();
        // Lines are trimmed and blank ones skipped. Each line is split at its first ASCII or
        // full-width equals sign only, so values may contain '='. A missing sign or a repeated key
        // throws.
        foreach (var item in Value("extra").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var pair = item.Split(['=', '＝'], 2, StringSplitOptions.TrimEntries);
            if (pair.Length != 2 || !extra.TryAdd(pair[0], pair[1])) throw new ArgumentException("其他參數請每行填入唯一的「欄位名稱=原值」。");
        }
        foreach (var (key, label) in MarketplaceDetails())
        {
            var value = Value(key).Trim();
            // Empty dedicated fields are skipped. A filled one whose label also appears in the
            // free text throws instead of overwriting.
            if (value.Length != 0 && !extra.TryAdd(label, value)) throw new ArgumentException($"「{label}」已在專屬欄位填寫，請移除其他房屋資料中的重複項目。");
        }
        // Keep the source listing's row order for the rows that remain.
        if (FacebookUrls.IsListing(original.Facts.SourceUrl))
        {
            // Original keys come first in their order, then new keys in entry order; removed keys
            // are dropped. For example, original [A, B, C] with entries {C, X, A} gives [A, C, X].
            extra = original.Facts.AdditionalFacts.Keys.Concat(extra.Keys).Distinct().Where(extra.ContainsKey)
                .ToDictionary(key => key, key => extra[key]);
        }

        var facts = new PublicProperty
        {
            Kind = Kind, Template = Template,
            Title = Value("title"), Region = Value("region"), Address = Value("address"),
            SalePriceWan = Kind == PropertyKind.Sale ? Amount("price") : null,
            MonthlyRent = Kind == PropertyKind.Rental ? Amount("price") : null,
            BuildingPing = Amount("building"), LandPing = Amount("land"), Layout = Value("layout"), Floor = Value("floor"),
            Age = Value("age"), Parking = Value("parking"), Orientation = Value("orientation"), ManagementFee = Value("management"),
            Deposit = Kind == PropertyKind.Rental ? Value("deposit") : "", Utilities = Kind == PropertyKind.Rental ? Value("utilities") : "", Equipment = Kind == PropertyKind.Rental ? Value("equipment") : "", PetsAndCooking = Kind == PropertyKind.Rental ? Value("pets") : "", Features = Value("features"), MarketingCopy = MarketingCopy,
            AdditionalFacts = extra, SourceUrl = string.IsNullOrWhiteSpace(Value("source")) ? null : Value("source")
        };
        // The listing flag comes from the edited source URL, while `MarketplaceDetails` used the
        // loaded one.
        facts.Validate(FacebookUrls.IsListing(facts.SourceUrl));
        // `with` keeps the other properties of the loaded draft. Photos are de-duplicated ignoring
        // case, keeping first occurrences, and a layout photo no longer among them becomes null.
        return original with
        {
            Facts = facts, OriginalPhotos = Photos.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            CoverLayout = CoverLayout,
            PortalLayoutPhoto = string.IsNullOrEmpty(PortalLayoutPhoto) || Photos.Contains(PortalLayoutPhoto, StringComparer.OrdinalIgnoreCase) ? PortalLayoutPhoto : null,
            OwnerPrivateNotes = Value("private")
        };
    }
}
