/*
 * Models how one listing's photos split into a portal's housing-photo slots and at most one
 * floor-plan slot. LayoutForCreation finds which stored photo is the floor plan, Create turns that
 * index and the photo count into sections, and Validate re-checks any sections against the
 * portal's limit. Label then names each photo by its slot.
 */
using System.Text.RegularExpressions;

namespace RealtorAuto.Core;

/// <summary>上拋相簿有固定分區：樂屋可放 30 張房屋照片，其他平台只有 25 個房屋照片欄位；格局圖可另外上傳一張。</summary>
public sealed record PortalPhotoSections(int[] HousingIndexes, int? LayoutIndex)
{
    /// <summary>辨識使用者用標準檔名命名的格局圖；它只是要求自動填入格局圖欄位，不會再上傳第二份附件。</summary>
    public static bool HasLayoutFileName(string path) =>
        Regex.IsMatch(Path.GetFileNameWithoutExtension(path),
            @"\A(?:格局圖|平面圖|floor[ _-]?plan)(?:[ _-]?\d+)?\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>舊資料只可能有一張上拋格局圖；保存時固定變成 0 起算的附件索引。</summary>
    public static int? LayoutForCreation(PropertyDraft property)
    {
        // An empty PortalLayoutPhoto means no floor plan, while null means guess it by file name.
        if (property.PortalLayoutPhoto == "") return null;
        var layouts = property.OriginalPhotos
            .Select((path, index) => (path, index))
            .Where(p => property.PortalLayoutPhoto is { } layout
                ? string.Equals(p.path, layout, StringComparison.OrdinalIgnoreCase)
                : HasLayoutFileName(p.path))
            .Select(p => p.index).ToArray();
        // With guessing and no match there is simply no floor plan; a named path that matches
        // nothing falls through and throws below.
        if (layouts.Length == 0 && property.PortalLayoutPhoto is null) return null;
        // Two or more matching file names also land here.
        if (layouts.Length != 1) throw new InvalidOperationException(
            "請到「房屋資料與照片」選取一張照片並設為上拋格局圖，再儲存物件。");
        // Index 0 is kept for a housing photo.
        if (layouts[0] == 0) throw new InvalidOperationException(
            "第一張會當作曝光首圖，請先把一張房屋照片移到第一張，再儲存物件。");
        return layouts[0];
    }

    public static PortalPhotoSections Create(int photoCount, int? layoutIndex, PropertyPortal portal = PropertyPortal.Rakuya)
    {
        // The bounds are the housing limit plus one floor-plan slot: 31 for Rakuya, 26 otherwise.
        if (photoCount is < 1 || photoCount > (portal == PropertyPortal.Rakuya ? 31 : 26))
            throw new InvalidOperationException("照片張數超出平台可接受的範圍。");
        if (layoutIndex is { } layout && layout is < 0 || layoutIndex >= photoCount)
            throw new InvalidOperationException("格局圖未列在這筆物件的照片中。");
        // For example, 4 photos with layout 2 give housing [0,1,3].
        var sections = new PortalPhotoSections(Enumerable.Range(0, photoCount).Where(i => i != layoutIndex).ToArray(), layoutIndex);
        sections.Validate(photoCount, portal);
        return sections;
    }

    /// <summary>
    /// Sections built by Create always pass, so this mainly guards sections that came from
    /// elsewhere.
    /// </summary>
    public void Validate(int photoCount, PropertyPortal portal = PropertyPortal.Rakuya)
    {
        var housingLimit = portal == PropertyPortal.Rakuya ? 30 : 25;
        if (HousingIndexes is null || HousingIndexes.Length < 1 || HousingIndexes.Length > housingLimit
            || photoCount < 1 || photoCount > housingLimit + 1
            || LayoutIndex is { } layout && (layout < 0 || layout >= photoCount)
            || !HousingIndexes.SequenceEqual(Enumerable.Range(0, photoCount).Where(i => i != LayoutIndex)))
            throw new InvalidOperationException(
                $"房屋照片需要 1～{housingLimit} 張，格局圖可另外上傳 1 張。請核對照片分區。");
    }

    /// <summary>
    /// Housing labels are 1-based positions in HousingIndexes, so with housing [0,1,3], index 3
    /// becomes "房屋照片 3".
    /// </summary>
    public string Label(int photoIndex) =>
        photoIndex == LayoutIndex ? "格局圖 1" : $"房屋照片 {Array.IndexOf(HousingIndexes, photoIndex) + 1}";
}
