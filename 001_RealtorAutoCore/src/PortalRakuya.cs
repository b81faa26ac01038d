/*
 * Turns field codes into readable labels and checks a frozen listing review before it is reused.
 * RequireFieldTargets checks that each review row's Changed flag and Proposed text agree with
 * OriginalValues and ExpectedValues. PhotoUri accepts only plain HTTPS links on the portal's
 * static image host. Require calls Verify, then rejects a review whose id, member, age, title,
 * description or price differs from the current preview; each failed check throws
 * InvalidOperationException.
 */
namespace RealtorAuto.Core;

public sealed record PortalRakuyaReviewField(string Key, string Label, string Original, string Proposed, string Note, bool Changed)
{
    /// <summary>
    /// Maps a known key/value pair to its label. Empty values fall back to key-specific text, else
    /// the generic unfilled label, and anything unmatched returns the value unchanged, so the
    /// key-specific empty arms must stay above (_, "").
    /// </summary>
    public static string ProposedDisplay(string key, string value) => (key, value) switch
    {
        ("typecode", "R5") => "透天厝",
        ("selectPropertyUsecode", "other") => "其他",
        ("floors_type", "S") => "單層",
        ("floors_type", "M") => "多層",
        ("ageMode", "years") => "屋齡",
        ("ageMode", "completionDate") => "建築完工日期",
        ("parkings", "0") => "無車位",
        ("parkings", "4") => "有車位",
        ("is_community", "0") => "非社區大樓/建案",
        ("is_community", "1") => "是社區大樓/建案",
        ("isOwnerContact", "1") => "使用這次已核對的品牌聯絡資料",
        ("service_fee", "1") => "買方收取服務費",
        ("is_size_including_parkings", "0") => "不包含車位面積",
        ("is_size_including_parkings", "1") => "包含車位面積",
        ("is_price_including_parkings", "0") => "不包含車位價格",
        ("is_price_including_parkings", "1") => "包含車位價格",
        ("manage", "1") => "無",
        ("manage", "2") => "管理員(警衛)",
        ("manage", "3") => "社區守望亭",
        ("manage", "4") => "保全系統",
        ("manage", "5") => "保全公司",
        ("manage", "6") => "其他",
        ("manage", "7") => "物業管理",
        ("bedrooms" or "livingrooms" or "chamber" or "balcony" or "kitchen" or "bathrooms", "+") => "10以上",
        ("community", "") => "",
        ("manageDesc" or "tel1", "") => "清空",
        ("securityfee", "") => "無管理費",
        (_, "") => "未填",
        _ => value
    };
}

public sealed partial record PortalRakuyaFrozenReview(
    string ExistingId,
    string MemberEmail,
    DateTimeOffset CheckedAt,
    string InventoryJson,
    Dictionary<string, string> OriginalValues,
    Dictionary<string, string> ExpectedValues,
    PortalRakuyaReviewField[] Fields,
    PortalRakuyaReviewPhoto[] OriginalHousing,
    PortalRakuyaReviewPhoto[] OriginalLayouts,
    string[] Notes,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)] bool PreserveOriginal = false)
{
    internal void RequireFieldTargets()
    {
        foreach (var field in Fields)
        {
            // Missing keys count as empty, so a key absent from both dictionaries must be marked
            // unchanged.
            var original = OriginalValues.GetValueOrDefault(field.Key, "");
            var target = ExpectedValues.GetValueOrDefault(field.Key, "");
            // Proposed is compared only on changed rows, through the same ProposedDisplay mapping:
            // key manage with target "2" must show that code's label.
            if (field.Changed != (original != target) || (field.Changed && field.Proposed != PortalRakuyaReviewField.ProposedDisplay(field.Key, target)))
                throw new InvalidOperationException("樂屋核對列顯示的內容或變更標示與實際準備填入值不同，請重新建立完整預覽。");
        }
    }

    /// <summary>
    /// Checks the frozen review against itself: the field rows must match the targets, and every
    /// original photo must come from the Rakuya image site and still match its frozen file.
    /// </summary>
    public void Verify()
    {
        if (string.IsNullOrWhiteSpace(ExistingId) || Fields == null || OriginalHousing == null || OriginalLayouts == null)
            throw new InvalidOperationException("樂屋完整核對內容不完整，請重新讀取及核對。");
        RequireFieldTargets();
        foreach (var photo in OriginalHousing.Concat(OriginalLayouts))
        {
            PhotoUri(photo.SourceUrl);
            PublicationService.VerifyPhoto(photo.File);
        }
    }

    /// <summary>
    /// With originals preserved, the plan photos at the housing indexes must be the original
    /// housing files in order, and the layout index must hold the single original layout file.
    /// </summary>
    public void RequirePreservedPhotos(PortalPhotoSections sections, PhotoFile[] photos)
    {
        var layouts = sections.LayoutIndex is { } layout ? new[] { photos[layout] } : [];
        if (photos.Length != OriginalHousing.Length + OriginalLayouts.Length || sections.HousingIndexes.Length != OriginalHousing.Length ||
            !sections.HousingIndexes.Select(i => photos[i]).SequenceEqual(OriginalHousing.Select(p => p.File)) ||
            !layouts.SequenceEqual(OriginalLayouts.Select(p => p.File)))
            throw new InvalidDataException("保留原照片時，照片必須與樂屋原照片及分區完全相同。");
    }

    public static Uri PhotoUri(string? value)
    {
        // A null value fails TryCreate; a non-default port, user info or fragment is rejected even
        // on the right host.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Host != "static.rakuya.com.tw" ||
            !uri.IsDefaultPort || uri.UserInfo.Length > 0 || uri.Fragment.Length > 0)
            throw new InvalidOperationException("原照片來源不是已核對的樂屋圖片網站，這次不建立完整預覽。");
        return uri;
    }

    public void Require(string existingId, string memberEmail, PublicProperty facts, string description, DateTimeOffset now)
    {
        Verify();
        // Valid for 30 minutes and never when stamped in the future: checked at 10:00 passes at
        // 10:30, fails at 10:31. listprice parses invariantly with only a decimal point, so
        // "1,280" fails while "1280.0" matches SalePriceWan 1280.
        if (existingId != ExistingId || memberEmail != MemberEmail || CheckedAt > now || now - CheckedAt > TimeSpan.FromMinutes(30) ||
            ExpectedValues.GetValueOrDefault("hname") != facts.Title || ExpectedValues.GetValueOrDefault("description") != description ||
            !decimal.TryParse(ExpectedValues.GetValueOrDefault("listprice"), System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var listedPrice) ||
            listedPrice != facts.SalePriceWan)
            throw new InvalidOperationException("樂屋完整核對的原編號、會員、內容或時間與這次預覽不符，請重新讀取及核對。");
    }
}
