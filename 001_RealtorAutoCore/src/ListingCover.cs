using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using SkiaSharp;

namespace RealtorAuto.Core;

/// <summary>
/// 產生物件首圖官方版。
/// PNG 為精確文字／浮水印的主要輸出；獨立 JPG 方便直接上傳。
/// 這不是生成式 AI：照片一律原圖呈現，不新增、移除或修改物件內容。
/// </summary>
static class ListingCover
{
    static readonly Regex PrivateText = new(
        "內部|底價|屋主電話|屋主姓名|屋主聯絡|屋主|房東電話|聯絡人|承辦人|經紀人|專員|聯絡電話|聯絡方式|開發人|私訊|仲介費|服務費|委託編號|@|(?<!\\d)0[2-8][- ]?\\d{3,4}[- ]?\\d{3,4}(?!\\d)|鑰匙|密碼|增建|外推|分店電話|直營店|手機號碼|低於行情|保證收益|可貸款|免整理|車程.{0,5}分鐘|https?://|09\\d{2}[- ]?\\d{3}[- ]?\\d{3}",
        RegexOptions.CultureInvariant);

    static string Clean(string? text)
    {
        text = text?.Trim() ?? "";
        var missing = text is "" or "無資料" or "未提供" or "待確認" or "尚未確認" or "見其他登記事項" or "詳見其他登記事項";
        return missing || PrivateText.IsMatch(text) || SocialStreetAddress.HasDetail(text) ? "" : text;
    }

    internal static string Review(string directory, string source)
    {
        using var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "listing.json")));
        string Field(string key) => json.RootElement.GetProperty(key).GetString() ?? "";
        var price = Field("priceLabel") + " " + Field("price") + " " + Field("unit");
        if (Field("secondPrice").Length > 0) price += "　" + Field("secondLabel") + " " + Field("secondPrice") + " " + Field("secondUnit");
        var legal = string.Join("　", json.RootElement.GetProperty("legal").EnumerateArray().Select(e => e.GetString()));
        return $"{source}\n{price}　{Field("phone")}　{Field("agent")}\n{legal}";
    }

    static string ImageSource(string file)
    {
        using var bitmap = MarketingMedia.ReadPhoto(file);
        using var data = File.OpenRead(file);
        using var encoded = SKData.Create(data);
        using var codec = SKCodec.Create(encoded);
        var type = codec.EncodedFormat switch
        {
            SKEncodedImageFormat.Png => "image/png",
            SKEncodedImageFormat.Jpeg => "image/jpeg",
            SKEncodedImageFormat.Webp => "image/webp",
            _ => null
        };
        if (type is not null) return $"data:{type};base64,{Convert.ToBase64String(encoded.ToArray())}";
        // Other formats have no browser target type here. Preserve all source pixels as
        // PNG so binary bytes cannot masquerade as a supported image MIME type.
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return $"data:image/png;base64,{Convert.ToBase64String(png.ToArray())}";
    }

    static object Model(PublicProperty original, BrandProfile brand, PropertyVersion? version)
    {
        static string Area(decimal? ping) => ping is > 0
            ? ping.Value.ToString("0.####", CultureInfo.InvariantCulture) + " 坪"
            : "";
        var property = SocialStreetAddress.ForRotation(original);
        var street = property.Address.StartsWith(property.Region, StringComparison.Ordinal)
            ? property.Address[property.Region.Length..] : property.Address;
        var titleArea = street.Length > 0 ? original.Title.IndexOf(street, StringComparison.Ordinal) : -1;
        var titleName = titleArea > 0 && SocialStreetAddress.HasDetail(original.Title)
            ? original.Title[..titleArea] : original.Title;
        if (SocialStreetAddress.HasDetail(titleName))
            // RealtorAuto titles may put the exact address after a product
            // noun, without punctuation. The noun is product metadata; only
            // the address suffix is removed.
            titleName = Regex.Replace(
                titleName,
                "(?<=平車|套房|透天|公寓|三房|兩房|店面|廠房)[^｜]{0,16}(?:路|街).*$",
                "");
        var name = Clean(titleName.TrimEnd(' ', '-', '｜', '|'));
        if (name.Length == 0) name = Clean(property.Title);
        // The public floor field may contain "見其他登記事項"; printing that
        // inside a space-based fact chip collides with the room count.
        var floor = Regex.IsMatch(original.Floor, @"^[ BFB零〇一二三四五六七八九十百千兩地下頂樓層全棟至共夾半/／~～－、.0-9-]{1,30}$",
            RegexOptions.IgnoreCase) ? original.Floor : "";
        var kind = Additional("房屋型態", "物件類型", "591房屋現況", "房屋現況");
        if (kind.Length == 0) kind = Regex.Match(name, @"電梯大樓|廠房|倉庫|廠辦|店面|樓店|辦公|住辦|透天|別墅|套房|華廈|公寓|大樓").Value;
        var shop = original.Template is PropertyTemplate.Shop or PropertyTemplate.RentalShop
            || Regex.IsMatch(kind, "店|辦");
        var factory = Regex.IsMatch(kind, "廠|倉");
        var townhouse = original.Template == PropertyTemplate.Townhouse
            || Regex.IsMatch(kind, "透天|別墅");
        var rent = original.Kind == PropertyKind.Rental;
        var facts = new List<Fact>();
        void Add(string label, string value)
        {
            if (!string.IsNullOrWhiteSpace(value)) facts.Add(new(label, value));
        }
        string Additional(params string[] names) => names
            .Select(n => original.AdditionalFacts.TryGetValue(n, out var v) ? Clean(v) : "")
            .FirstOrDefault(v => v.Length > 0) ?? "";
        Add("地坪", Area(original.LandPing));
        Add("建坪", Area(original.BuildingPing));
        if (factory)
        {
            Add("樓高", Additional("樓高", "室內淨高"));
            Add("臨路", Additional("臨路寬度", "臨路寬"));
            Add("出入口", Additional("出入口"));
            Add("電力", Additional("電力條件", "電壓"));
        }
        else if (shop)
        {
            Add("", floor);
            Add("面寬", Additional("面寬"));
            Add("臨路寬", Additional("臨路寬度", "臨路寬"));
            Add("登記用途", Additional("房屋法定用途", "登記用途"));
        }
        else
        {
            Add("主建物", Additional("主建物坪數", "主建物"));
            Add("格局", Clean(original.Layout));
            Add("屋齡", Clean(original.Age));
            Add("", floor);
            Add("車位", Clean(original.Parking));
        }
        if (rent)
        {
            Add("押金", Clean(original.Deposit));
            Add("管理費", Clean(original.ManagementFee));
        }
        var district = property.Address.Length > 0 ? property.Address
            : property.Region == "地區未公開" ? "" : property.Region;
        var deal = rent ? "出租" : "出售";
        // Disclaimer, private and non-highlight section lines never become tags.
        var tags = Regex.Split(
                string.Join('\n', property.Features.Split('\n')
                    .Where(line => !Regex.IsMatch(line, @"照片及格局|現場為準|實際屋況|登記為準|示意圖|佈置示意|^\s*【(?!特色】|賣點】)")
                        && !PrivateText.IsMatch(line)))
                .Replace("【特色】", "").Replace("【賣點】", ""),
                @"[\r\n。；;，、｜|•]+")
            .Select(t => Clean(t.Trim(' ', '★', '✔', '◆', '・', '●', '①', '②', '③')))
            .Where(t => t.Length is >= 2 and <= 14
                && !Regex.IsMatch(t, @"【|】|元/月|萬元|證號|登字|品牌|門市|LINE|顧問|經紀業|^\d{3}$", RegexOptions.IgnoreCase))
            .Where(t => !t.Contains("限時搶購") && !t.Contains("錯過後悔"))
            .Distinct()
            .Take(3).ToArray();
        // Without a display type or name, fall back to a neutral type and
        // then to the deal label, which are still truthful.
        if (kind.Length == 0)
            kind = townhouse ? "透天" : shop ? "店面" : "";
        if (name.Length == 0) name = kind.Length > 0 ? kind : deal;
        var displayRegion = property.Region == "地區未公開" ? "" : property.Region;
        if (name == district + "物件" && kind.Length > 0) name = kind;
        var eyebrow = Additional("地址主標");
        if (eyebrow.Length == 0) eyebrow = street.Length > 0 ? street : name;
        var nickname = Additional("物件暱稱", "社區名稱", "建案名稱");
        if (eyebrow == name)
        {
            var pieces = name.Split(['|', '｜'], 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (pieces.Length == 2)
            {
                eyebrow = pieces[0];
                if (nickname.Length == 0) nickname = pieces[1];
            }
        }
        if (nickname.Length == 0) nickname = eyebrow == name ? kind : name;
        // Drop the eyebrow when the nickname repeats it as a prefix.
        if (nickname.StartsWith(eyebrow, StringComparison.Ordinal) && nickname.Length > eyebrow.Length)
            nickname = nickname[eyebrow.Length..].TrimStart(' ', '｜', '|', '-');
        // A pipe-separated nickname keeps only its first part; the second
        // may become the pitch and the rest may become tags.
        var nicknameParts = nickname.Split(['|', '｜'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (nicknameParts.Length > 1) nickname = nicknameParts[0];
        if (nickname == eyebrow) nickname = ""; // Omit rather than invent
        // Placeholder words and words already in the nickname are not tags.
        tags = tags.Where(t => t is not ("依現況" or "依現狀" or "無" or "其他" or "詳洽") && !nickname.Contains(t)).ToArray();
        var pitch = Additional("賣點一句話", "賣點");
        if (pitch.Length == 0 && nicknameParts.Length > 1 && nicknameParts[1].Length <= 10)
            pitch = nicknameParts[1];
        if (pitch.Length is 0 or > 10) pitch = tags.FirstOrDefault(t => t.Length <= 10) ?? "";
        if (pitch == tags.FirstOrDefault() && tags.Length == 3 && nicknameParts.Length < 2) pitch = ""; // Do not turn the first marketing word into its pitch
        // A tag used as the pitch is not repeated.
        tags = tags.Where(t => !(nickname.Contains(t) || t == pitch)).ToArray();
        var use = Additional("用途句", "登記用途", "房屋法定用途", "用途");
        if (use is "依現況" or "無" or "依現狀" or "其他" || use.Length > 20) use = "";
        var value = rent ? original.MonthlyRent : original.SalePriceWan;
        string amount = value!.Value.ToString("#,0.############################", CultureInfo.InvariantCulture);
        var unit = rent ? "元/月" : "萬元";
        // Residential whole-building rent is a total label. Short stores and
        // offices may lack 樓上/樓下 splits, but their per-ping rent still
        // identifies the newly advertised commercial leasehold cost.
        var unitField = Regex.Match(rent ? Additional("營業登記租金", "公司登記租金", "設立公司/營業登記", "營業用租金")
            : Additional("平均單價", "每坪單價", "單價"),
            @"^(?<value>(?:\d{1,3}(?:,\d{3})+|\d+)(?:\.\d+)?)\s*"
            + (rent ? @"(?:元(?:[/／]月)?)?$" : @"(?:萬(?:元)?(?:[/／]坪)?)?$"));
        var normalizedUnitRent = "";
        if (unitField.Success
            && decimal.TryParse(unitField.Groups["value"].Value, NumberStyles.Number,
                CultureInfo.InvariantCulture, out var parsedUnitRent)
            && parsedUnitRent > 0
            && (!rent || decimal.Truncate(parsedUnitRent) == parsedUnitRent))
        {
            normalizedUnitRent = parsedUnitRent.ToString("#,0.############################",
                CultureInfo.InvariantCulture);
        }
        var specs = new List<Fact>();
        var normalizedLayout = Regex.Replace(Clean(original.Layout), @"\s+", "");
        foreach (var suffix in new[] { "房", "衛" })
        {
            var count = Regex.Match(normalizedLayout, @"[一二三四五六七八九十兩0-9+]+" + suffix).Value;
            if (count.Length > 0) specs.Add(new(suffix, count + (suffix == "衛" ? "浴" : "")));
        }
        if (kind is { Length: > 0 and <= 7 }) specs.Add(new("型態", kind));
        foreach (var extra in facts.Where(f => f.Label != "格局" && f.Value.Length + f.Label.Length <= 10))
        {
            if (specs.Count < 3) specs.Add(new(extra.Label, $"{extra.Label} {extra.Value}"));
        }
        var orientation = Clean(original.Orientation);
        if (orientation is { Length: > 0 and <= 7 } && specs.Count < 3) specs.Add(new("朝向", orientation));
        var tagList = new List<string>(tags);
        // Further nickname segments may fill the remaining tags.
        foreach (var line in nicknameParts.Skip(2))
            AddTag(Clean(line));
        AddTag(Clean(original.Orientation));
        foreach (var extra in facts.Where(f => f.Label is "建坪" or "地坪" or "面寬" or "臨路寬" or "主建物" or "屋齡"))
            AddTag(extra.Label + " " + extra.Value);
        tags = tagList.ToArray();
        void AddTag(string text)
        {
            if (tagList.Count < 3 && text.Length is >= 2 and <= 12
                && text != pitch && text != use && !nickname.Contains(text)
                && !tagList.Contains(text) && !specs.Any(s => s.Value == text))
                tagList.Add(text);
        }
        var licences = ProfessionalLicenses.Read(brand.LicenseNumber);
        var licence = new List<string>();
        if (licences.Salesperson.Length > 0) licence.Add("營業員：" + licences.Salesperson);
        if (licences.Broker.Length > 0) licence.Add("經紀人：" + licences.Broker);
        if (licences.Unclassified.Length > 0) licence.Add(licences.Unclassified);
        licence.Add("經紀業：" + brand.Brokerage);
        return new
        {
            trade = deal,
            title = name,
            location = district,
            region = displayRegion,
            headline = eyebrow,
            nickname,
            pitch,
            price = amount,
            unit,
            priceLabel = !rent ? "總價" : normalizedUnitRent.Length > 0 && !shop ? "一般住宅租金" : "月租",
            secondPrice = normalizedUnitRent,
            secondLabel = rent ? "設立公司／營業登記" : "單價",
            secondUnit = rent ? "元/月" : "萬元/坪",
            specs,
            facts,
            features = tags,
            use,
            accent = ListingCoverColor.Resolve(brand.AccentColor),
            agent = brand.AgentName,
            phone = brand.Contact,
            line = brand.LineId,
            brandName = brand.DisplayName,
            // 無證號時仍呈現真實現有經紀業歸屬。
            legal = licence,
            // Service fee/competition copy is explicit operator input, never
            // inferred from a house record.
            service = brand.ServiceFeeNotice,
            cta = factory ? "歡迎預約看廠" : "歡迎預約賞屋",
            // Never turn absent data into a demand claim.
            drop = version?.PriceDropWan is > 0 ? $"降價 {version.PriceDropWan} 萬" : ""
        };
    }

    // Try the bundled Chromium first, then the installed Edge or Chrome.
    static async Task<IBrowser> OpenBrowser(IPlaywright driver)
    {
        foreach (var channel in new[] { "chromium", "msedge", "chrome" })
        {
            try
            {
                return await driver.Chromium.LaunchAsync(
                    new BrowserTypeLaunchOptions { Channel = channel, Headless = true, ExecutablePath = channel == "chromium" ? Environment.GetEnvironmentVariable("REALTORAUTO_CHROMIUM") : null });
            }
            catch (PlaywrightException) when (channel != "chrome") { }
        }
        throw new InvalidOperationException("無法啟動首圖排版瀏覽器。請確認這台電腦可開啟 Edge 或 Chrome。");
    }

    /// <summary>
    /// 產生 1080×1350（方形為 1500×1500）與 1080×1920 的精準文字版編輯式版面。照片全程不送後端 AI；
    /// Chromium 在本機離線以 Noto Sans TC 字型繪製文字與遮罩，PNG 保留完整像素。
    /// </summary>
    internal static async Task RenderAsync(PublicProperty facts, BrandProfile brand,
        PropertyVersion? version, string[] photos, string style, string directory,
        bool square, bool illustrated)
    {
        var json = JsonSerializer.Serialize(Model(facts, brand, version), DataJson.Options);
        var assets = new
        {
            photo = ImageSource(photos[0]), style, illustrated,
            logo = string.IsNullOrEmpty(brand.LogoPath) ? null : ImageSource(brand.LogoPath),
            qr = string.IsNullOrEmpty(brand.LineQrPath) ? null : ImageSource(brand.LineQrPath)
        };
        using var driver = await Playwright.CreateAsync();
        await using (var browser = await OpenBrowser(driver))
        {
            string html;
            using (var resource = typeof(ListingCover).Assembly
                .GetManifestResourceStream("RealtorAuto.ListingCover.html")!)
            using (var reader = new StreamReader(resource)) html = await reader.ReadToEndAsync();
            var staging = Path.Combine(directory, ".cover-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            try
            {
                var page = await browser.NewPageAsync(new() { Offline = true, DeviceScaleFactor = square ? 2 : 1 });
                var font = Path.Combine(AppContext.BaseDirectory, "Fonts", "NotoSansTC-VF.ttf");
                if (File.Exists(font))
                {
                    var local = await page.EvaluateAsync<bool>(
                        "async () => { try { await new FontFace('Test', 'local(\"Noto Sans TC Black\")').load(); return true; } catch { return false; } }");
                    if (!local) html = html.Replace("<style>",
                        "<style>@font-face{font-family:'Noto Sans TC';font-weight:100 900;src:url(data:font/ttf;base64,"
                        + Convert.ToBase64String(await File.ReadAllBytesAsync(font))
                        + ") format('truetype')}");
                }
                async Task Paint(string name, int width, int height)
                {
                    await page.SetViewportSizeAsync(width, height);
                    await page.SetContentAsync(html);
                    await page.EvaluateAsync("([data,assets]) => window.compose(JSON.parse(data),assets)", new object[] { json, assets });
                    // Render a lossless master and a JPG for upload compatibility.
                    await page.ScreenshotAsync(new()
                    {
                        Path = Path.Combine(staging, name + ".png"), Type = ScreenshotType.Png,
                        Scale = name == "story" ? ScreenshotScale.Css : ScreenshotScale.Device
                    });
                    await page.ScreenshotAsync(new()
                    {
                        Path = Path.Combine(staging, name + ".jpg"), Type = ScreenshotType.Jpeg, Quality = 94,
                        Scale = name == "story" ? ScreenshotScale.Css : ScreenshotScale.Device
                    });
                }
                // Render every picture before replacing the package, so a partial render cannot replace valid pictures or JSON.
                await Paint("cover", square ? 1500 : 1080, square ? 1500 : 1350);
                await Paint("story", 1080, 1920);
                await File.WriteAllTextAsync(Path.Combine(staging, "listing.json"), json);
                foreach (var name in new[] { "listing.json", "story.png", "story.jpg", "cover.png", "cover.jpg" })
                    File.Move(Path.Combine(staging, name), Path.Combine(directory, name), true);
            }
            finally
            {
                Directory.Delete(staging, true);
            }
        }
    }

    sealed record Fact(string Label, string Value);
}
