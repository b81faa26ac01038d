/*
 * Checks a sale listing against a snapshot of the agent's existing portal listings before it is
 * posted. Compare normalizes titles and addresses and checks every inventory item against two IDs:
 * the one the user typed and the one parsed from the source URL. It returns the matching
 * candidates with joined reasons, a summary, and a flag set when those two IDs disagree or are
 * missing from the inventory. ClosedIdForPreview reruns Compare and returns the selected ID only
 * when it agrees with every known ID and belongs to a closed listing; otherwise it throws.
 */
namespace RealtorAuto.Automation;

/// <summary>一筆需要人工核對的相似樂屋物件，不代表系統重複。</summary>
public sealed record PortalRakuyaCandidate(
    PortalRakuyaInventoryItem Item,
    string Reason);

/// <summary>重複風險檢查結果；相似也只能提示，避免把真正成功的新提交誤報成失敗。</summary>
public sealed record PortalRakuyaReview(
    PortalRakuyaCandidate[] Candidates,
    string Summary,
    bool ConflictingOrMissingId);

/// <summary>以人工可掃描的欄位比對樂屋清單中的相似物件。</summary>
public static class PortalRakuyaDuplicateReview
{
    /// <summary>
    /// Blank input gives null, meaning the ID is unknown. Any other value is trimmed and
    /// lowercased, and it must be 8 to 40 hex characters or this throws, so a pasted URL is
    /// rejected rather than silently ignored.
    /// </summary>
    private static string? RequestedId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        value = value.Trim().ToLowerInvariant();
        if (!System.Text.RegularExpressions.Regex.IsMatch(value, @"\A[0-9a-f]{8,40}\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant))
        {
            throw new ArgumentException("樂屋原編號請填 ehid 的英數字，不要填網址。");
        }
        return value;
    }

    /// <summary>
    /// Unlike RequestedId this never throws. It returns null when the URL is not https on the
    /// default port, carries user info or a fragment, or is not one of the two listing page shapes.
    /// It also returns null when the query is anything other than a single ehid parameter.
    /// </summary>
    private static string? SourceId(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme != "https" || !uri.IsDefaultPort
            || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0
            || !((uri.Host == "www.rakuya.com.tw" && uri.AbsolutePath == "/sell_item/info")
            || (uri.Host == "community.rakuya.com.tw"
                && System.Text.RegularExpressions.Regex.IsMatch(uri.AbsolutePath, @"\A/[0-9]+/sell/info\z",
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant))))
        {
            return null;
        }
        var matched = System.Text.RegularExpressions.Regex.Match(uri.Query, @"\A\?ehid=(?<id>[0-9a-fA-F]{8,40})\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        return matched.Success ? matched.Groups["id"].Value.ToLowerInvariant() : null;
    }

    /// <summary>
    /// NFKC folds full-width letters and digits to their plain forms, and the replacement unifies
    /// two spellings of the same character, so typed text and portal text compare equal.
    /// </summary>
    private static string Normalize(string value) =>
        value.Normalize(System.Text.NormalizationForm.FormKC).Replace('臺', '台').ToUpperInvariant();

    private static string Title(string value)
    {
        var normalized = Normalize(value);
        // Strips a leading region prefix, for example 台北市-信義區_景觀三房 becomes 景觀三房, and then removes
        // everything but letters and digits.
        var withoutSubject = System.Text.RegularExpressions.Regex.Replace(normalized, @"\A.{2,3}?[縣市]-[^_]+_", "",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        return System.Text.RegularExpressions.Regex.Replace(withoutSubject, @"[^\p{L}\p{Nd}]", "",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    public static PortalRakuyaReview Compare(RealtorAuto.Core.PublicProperty facts, PortalRakuyaInventorySnapshot inventory, string? existingId)
    {
        facts.Validate(false);
        // Both IDs are parsed before the kind check, so a malformed typed ID throws even for a
        // rental.
        var requested = RequestedId(existingId);
        var source = SourceId(facts.SourceUrl);
        if (facts.Kind != RealtorAuto.Core.PropertyKind.Sale)
        {
            // Rentals return no candidates but set the flag, so ClosedIdForPreview refuses them.
            return new([], "這份是樂屋出售清單，不能套用到出租物件，請先核對正確類別。", true);
        }
        var candidates = new List<PortalRakuyaCandidate>();
        var title = Title(facts.Title);
        var address = System.Text.RegularExpressions.Regex.Replace(Normalize(facts.Address ?? ""), @"\s+", "",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        foreach (var item in inventory.Items)
        {
            var reasons = new List<string>();
            if (item.Id == requested) reasons.Add("你填寫的原編號");
            if (item.Id == source) reasons.Add("來源網址的編號");
            var itemTitle = Title(item.Title);
            if (itemTitle == title) reasons.Add("標題相同");
            else if (Math.Min(itemTitle.Length, title.Length) >= 6
                && (itemTitle.Contains(title, StringComparison.Ordinal) || title.Contains(itemTitle, StringComparison.Ordinal)))
            {
                reasons.Add("標題部分相同");
            }
            if (item.PriceYuan == facts.PriceYuan) reasons.Add("價格相同，仍須核對物件");
            var itemAddress = System.Text.RegularExpressions.Regex.Replace(Normalize(item.Address), @"\s+", "",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            // The inventory address is tested as a prefix of the listing's full address. The
            // 6-character minimum keeps a short or empty item address from matching everything.
            if (itemAddress.Length >= 6 && address.StartsWith(itemAddress, StringComparison.Ordinal))
            {
                reasons.Add("路段相同，仍須核對門牌");
            }
            if (reasons.Count > 0) candidates.Add(new(item, string.Join("；", reasons)));
        }
        // A conflict exists only when both IDs are known.
        var conflicting = requested is not null && source is not null && requested != source;
        // An ID counts as missing if it is absent from the whole inventory, not just from the
        // candidates. With no known IDs this is false.
        var missing = (new[] { requested, source }).OfType<string>()
            .Any(id => !inventory.Items.Any(i => i.Id == id));
        var summary = conflicting
            ? "你填寫的原編號與來源網址不同，請先核對，這次不帶入編號。"
            : missing
                ? "完整樂屋清單沒有指定原編號或來源編號，請先核對帳號與原物件；不能改成建立副本。"
                : candidates.Count == 0
                    ? "目前沒有相近結果，但清單沒有完整門牌，不能因此確定沒有舊物件，請先人工核對。"
                    : $"找到 {candidates.Count} 筆需要核對的樂屋物件。相近標題、路段或價格不代表同一間，請核對門牌、照片及原編號；公開上架與可售庫存均保留。";
        // Candidates matching a known ID sort first, then by ID in ordinal order so the output is
        // stable.
        return new(candidates.OrderByDescending(c => c.Item.Id == requested || c.Item.Id == source)
            .ThenBy(c => c.Item.Id, StringComparer.Ordinal).ToArray(), summary, conflicting || missing);
    }

    public static string? ClosedIdForPreview(RealtorAuto.Core.PublicProperty facts, PortalRakuyaInventorySnapshot inventory,
        string? existingId, string selectedId)
    {
        var review = Compare(facts, inventory, existingId);
        if (review.ConflictingOrMissingId) throw new InvalidOperationException(review.Summary);
        // Every known ID must equal the selection. When neither ID is known, any candidate may be
        // chosen.
        if (new[] { RequestedId(existingId), SourceId(facts.SourceUrl) }.OfType<string>().Any(id => id != selectedId))
        {
            throw new InvalidOperationException("選取編號與已知原編號或來源網址不同，不能以其他關閉物件取代原刊登。請先核對資料。");
        }
        // SingleOrDefault throws if the inventory lists the same ID twice.
        var selected = review.Candidates.SingleOrDefault(c => c.Item.Id == selectedId);
        if (selected is null) throw new InvalidOperationException("請先從這次樂屋比對結果選一筆物件。");
        // Only a closed listing's ID is returned for reuse.
        if (selected.Item.State != PortalRakuyaInventoryState.Closed)
        {
            throw new InvalidOperationException("這筆是公開上架或可售庫存，請保留原刊登；這裡不會關閉它或另建副本。");
        }
        return selected.Item.Id;
    }
}

/// <summary>樂屋編輯頁的欄位與照片快照。</summary>
public sealed record PortalRakuyaEditorSnapshot(
    string? Id,
    Dictionary<string, string> Values,
    string[] PhotoUrls,
    string[] LayoutPhotoUrls);
