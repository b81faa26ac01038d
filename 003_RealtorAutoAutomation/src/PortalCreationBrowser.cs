/*
 * Automates creating a sale listing on 591 or Rakuya through a Playwright page and then checking
 * what the portal saved. FillAsync and UploadPhotosAsync put the plan's text, fixed choices and
 * photos into the form. RequirePreparedContent re-reads every field and photo against the stored
 * plan before the save control is used, and WaitFor591SaveAsync or SubmitRakuyaStockAsync waits
 * for the portal to answer. VerifyAsync later records the inventory lookup in the PortalDrafts
 * journal and compares the listing read back by id. Many steps re-check the page URL through
 * RequireCreationPage or a guard delegate, and any mismatch throws NeedsUserException so a person
 * takes over.
 */
using System.Globalization;
using Microsoft.Playwright;
using RealtorAuto.Core;
using System.Net.Http;

namespace RealtorAuto.Automation;

public sealed partial class PortalCreationBrowser(LocalStore store)
{
    /// <summary>
    /// Select591SaleCategoryAsync requires the page URL to equal this exact string before each
    /// category click.
    /// </summary>
    internal const string Sale591Picker = "https://user.591.com.tw/post/first?type=sale";
    /// <summary>
    /// RequireCreationPage accepts Rakuya only on exact string equality, so any added query or
    /// fragment fails the check.
    /// </summary>
    internal const string RakuyaCreate = "https://member.rakuya.com.tw/sell/post/add";

    /// <summary>
    /// Shared, static client used by ReadPhotos and PortalRakuyaReviewPreparation.ReadPhotoAsync.
    /// Redirects are off, so a 3xx answer cannot move the fetch to a host the caller never checked. Cookies are off, so no cookie
    /// state carries between downloads. The 25-second timeout applies to each request.
    /// </summary>
    internal static readonly HttpClient Photos = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    { Timeout = TimeSpan.FromSeconds(25) };

    /// <summary>
    /// Owned is disposed by the caller (VerifyAsync uses await using). Inventory lists the portal's
    /// saved objects. Readback reads one listing by id, given the expected photo count.
    /// </summary>
    private sealed record Session(IAsyncDisposable Owned, Func<IPage> Page,
        Func<CancellationToken, Task<PortalCreationInventory>> Inventory,
        Func<string, int, CancellationToken, Task<PortalCreationReadback>> Readback);

    /// <summary>
    /// Prefix and Suffix return "" for null or whitespace, so empty address parts add nothing;
    /// Suffix("3", "樓") gives "3樓".
    /// </summary>
    private static string Prefix(string value, string prefix) => string.IsNullOrWhiteSpace(value) ? "" : prefix + value;
    private static string Suffix(string value, string suffix) => string.IsNullOrWhiteSpace(value) ? "" : value + suffix;
    /// <summary>
    /// Turns a price in 萬 (units of 10,000) into whole yuan: "1288.5" gives 12,885,000. Any
    /// fraction below one yuan is dropped by the cast. Text that is not an invariant-culture number
    /// throws FormatException.
    /// </summary>
    private static long Price(string wan) => (long)(decimal.Parse(wan, CultureInfo.InvariantCulture) * 10000);
    /// <summary>
    /// Downloads each source in order and returns one PhotoFile per source at the same index, which
    /// Capture591ThumbnailsAsync relies on to pair thumbnails[i] with urls[i]. The first bad URL,
    /// failed response or oversized body aborts the whole call.
    /// </summary>
    private async Task<PhotoFile[]> ReadPhotos(IEnumerable<string> sources, PropertyPortal portal,
        CancellationToken ct)
    {
        var files = new List<PhotoFile>();
        foreach (var source in sources)
        {
            // Accepts only https on the default port, with no user info and no fragment. The host
            // must be exactly static.rakuya.com.tw for Rakuya. For 591 it must end in
            // ".591.com.tw", so the bare "591.com.tw" fails because of the leading dot.
            if (!Uri.TryCreate(source, UriKind.Absolute, out var uri) || uri.Scheme != "https" ||
                !uri.IsDefaultPort || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 ||
                (portal == PropertyPortal.Rakuya ? uri.Host != "static.rakuya.com.tw"
                    : !uri.Host.EndsWith(".591.com.tw", StringComparison.Ordinal)))
                throw new InvalidDataException("照片來源無法核對，請先查證這次上拋。");
            // ResponseHeadersRead streams the body, so the size cap below can stop a download
            // before the whole body is buffered.
            using var response = await Photos.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            // Because redirects are not followed, a 3xx answer also fails here, as does any other
            // non-2xx status.
            response.EnsureSuccessStatusCode();
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            using var output = new MemoryStream();
            var buffer = new byte[81_920];
            int count;
            while ((count = await input.ReadAsync(buffer, ct)) > 0)
            {
                // The cap is checked before each write. A body of exactly 20 MiB passes; one more
                // byte throws.
                if (output.Length + count > 20L * 1024 * 1024) throw new InvalidDataException("網站照片過大，尚未核對。");
                await output.WriteAsync(buffer.AsMemory(0, count), ct);
            }
            // Each photo gets its own PortalRakuyaReviewPreparation over the same store. The
            // PhotoFile it returns supplies the Sha256 that the thumbnail records use.
            files.Add(new PortalRakuyaReviewPreparation(store).Freeze(output.ToArray()));
        }
        return files.ToArray();
    }

    /// <summary>
    /// Pairs staged receipt i with plan photo indexes[i] from CreationPhotoOrder and checks each
    /// preview. It then downloads the thumbnail variant of every staged URL. The result holds the
    /// file id, the local hash, the thumbnail URL and the thumbnail hash. It returns null when any
    /// staged URL fails the asset check.
    /// </summary>
    internal async Task<Portal591CreationPhoto[]?> Capture591ThumbnailsAsync(PortalDraftPlan plan,
        Portal591StagedPhoto[] staged, CancellationToken ct)
    {
        var indexes = PortalDrafts.CreationPhotoOrder(plan);
        // Receipts are matched to plan photos by position, so the two lengths must be equal.
        if (staged.Length != indexes.Length)
            throw new InvalidDataException("591 的照片上傳收據不完整。");
        for (var i = 0; i < staged.Length; i++)
        {
            var preview = staged[i].Preview;
            // A local preview is "local-sha256:" followed by hex, compared case-insensitively with
            // the plan photo's hash ("local-sha256:ab12…" matches "AB12…"). Any other preview goes
            // to Portal591Backfill.RequirePhotos together with its staged URL.
            if (preview.StartsWith("local-sha256:", StringComparison.Ordinal))
            {
                if (!preview["local-sha256:".Length..].Equals(plan.Photos[indexes[i]].Sha256,
                    StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("591 照片預覽與本次選取的檔案不同，請重新核對。");
            }
            else Portal591Backfill.RequirePhotos([preview], [staged[i].Url]);
        }
        // One URL failing the "!x.jpg" asset check makes the whole result null, so callers never
        // receive a partial thumbnail set.
        if (staged.Any(p => Portal591CreationPhoto.AssetPath(p.Url, "!x.jpg") is null)) return null;
        // Cuts the last six characters (the length of "!x.jpg") and appends the thumbnail suffix:
        // ".../a!x.jpg" becomes ".../a!198x142.water2.jpg".
        var urls = staged.Select(p => p.Url[..^"!x.jpg".Length] + "!198x142.water2.jpg").ToArray();
        // Thumbnails go through the same 591 host rules and 20 MiB cap as any other download.
        var thumbnails = await ReadPhotos(urls, PropertyPortal.Sale591, ct);
        return staged.Select((p, i) => new Portal591CreationPhoto(p.FileId,
            plan.Photos[indexes[i]].Sha256, urls[i], thumbnails[i].Sha256)).ToArray();
    }

    /// <summary>
    /// On 591 the URL must be https on user.591.com.tw with the default port and no user info. The
    /// path must be /post/two/sale, the query must pass Is591CreationQuery, and the fragment must
    /// be empty or "#first_enter". IsForm turns the thrown exception into false.
    /// </summary>
    internal static void RequireCreationPage(string url, PropertyPortal platform)
    {
        if (platform == PropertyPortal.Rakuya && url == RakuyaCreate) return;
        var is591 = platform == PropertyPortal.Sale591 && Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            uri.Scheme == "https" && uri.Host == "user.591.com.tw" && uri.IsDefaultPort &&
            uri.UserInfo.Length == 0 && uri.AbsolutePath == "/post/two/sale" &&
            Is591CreationQuery(uri.Query) && uri.Fragment is "" or "#first_enter";
        if (is591) return;
        throw new NeedsUserException("請從網站選擇已支援的出售分類，並停留在新建物件表單。");
    }

    /// <summary>
    /// Pairs are sorted ordinally, so parameter order does not matter: "?region=5&amp;kind=10"
    /// becomes "kind=10&amp;region=5". Duplicate pairs are kept and will fail the anchored
    /// patterns. An empty query matches neither pattern.
    /// </summary>
    private static bool Is591CreationQuery(string query)
    {
        var pairs = string.Join('&', query.TrimStart('?').Split('&').Order(StringComparer.Ordinal));
        // Both patterns are anchored with \A and \z, so any extra parameter fails. The first
        // allows a single fixed combination. The second allows the listed kind and purpose values,
        // an optional region from 1 to 999 without a leading zero, any numeric shape and an
        // optional use_new_post=0.
        return System.Text.RegularExpressions.Regex.IsMatch(pairs,
            "\\Ais_use_first=1&kind=10&new_post_plan=1&purpose=3&purpose_custom=&region=[1-9][0-9]{0,2}&shape=2&use_new_post=0\\z")
            || System.Text.RegularExpressions.Regex.IsMatch(pairs,
                "\\Ais_use_first=1&kind=(?:9|10|5|6|12|7)&purpose=(?:3|4|5|6|7|14)&purpose_custom=&(?:region=[1-9][0-9]{0,2}&)?shape=[0-9]+(?:&use_new_post=0)?\\z");
    }

    /// <summary>
    /// The 591 control is the button with exactly this accessible name. The Rakuya control is a
    /// visible anchor with id onsalesave whose trimmed text is exactly 庫存, so other save buttons
    /// sharing that id are excluded.
    /// </summary>
    internal static ILocator SaveControl(IPage page, PropertyPortal portal) => portal switch
    {
        PropertyPortal.Sale591 => page.GetByRole(AriaRole.Button,
            new() { Name = "保存資料，下一步", Exact = true }),
        _ => page.Locator("a[id='onsalesave']:visible").Filter(new() { HasTextRegex = new(@"^\s*庫存\s*$") })
    };

    /// <summary>
    /// The Rakuya page can show the stock control twice, once in the fixed block and once in the
    /// floating block. One match is returned as is. Two matches, one in each block, return the
    /// floating one. Any other count throws.
    /// </summary>
    internal static async Task<ILocator> RakuyaStockControlAsync(IPage page)
    {
        RequireCreationPage(page.Url, PropertyPortal.Rakuya);
        var stock = SaveControl(page, PropertyPortal.Rakuya);
        var fixedStock = stock.And(page.Locator("#func_block_fixed a[id='onsalesave']"));
        var floatingStock = stock.And(page.Locator("#func_block_flex a[id='onsalesave']"));
        var count = await stock.CountAsync();
        if (count == 1) return stock;
        if (count == 2 && await fixedStock.CountAsync() == 1 && await floatingStock.CountAsync() == 1)
            return floatingStock;
        throw new NeedsUserException("樂屋新增頁的庫存按鈕無法核對。");
    }

    /// <summary>
    /// Only plans marked CreateNew that already have a CreationBaseline can be verified. The
    /// session is disposed when the method ends, including when it throws.
    /// </summary>
    public async Task<PortalDraftPlan> VerifyAsync(Guid planId, CancellationToken ct)
    {
        var journal = new PortalDrafts(store);
        var plan = journal.Get(planId);
        if (!plan.CreateNew || plan.CreationBaseline is null)
            throw new NeedsUserException("這筆上拋尚未送出。");
        var session = await OpenAsync(plan, ct);
        await using var owned = session.Owned;
        // With no CreationSaveStartedAt nothing was submitted, so the plan is reset against the
        // current inventory instead of looking for a new listing.
        if (plan.CreationSaveStartedAt is null)
            return journal.ResetUnsentCreation(plan.Id, await session.Inventory(ct), DateTimeOffset.UtcNow);
        return await VerifyAsync(journal, plan, session, ct);
    }

    /// <summary>
    /// Order matters. Take the inventory after the save, record the lookup to get the stored
    /// listing's Id, read that listing back with the plan's photo count, and only then record
    /// verification with both results.
    /// </summary>
    private static async Task<PortalDraftPlan> VerifyAsync(PortalDrafts journal, PortalDraftPlan plan,
        Session session, CancellationToken ct)
    {
        var after = await session.Inventory(ct);
        var stored = journal.RecordCreationLookup(plan.Id, after, DateTimeOffset.UtcNow);
        var readback = await session.Readback(stored.Id, plan.Photos.Length, ct);
        // Cancellation is checked after the readback, so a cancelled run never records a
        // verification.
        ct.ThrowIfCancellationRequested();
        return journal.VerifyCreation(plan.Id, after, readback, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// On 591 the title is the text input inside the row labelled 廣告標題. Rakuya uses its fixed
    /// #hname field.
    /// </summary>
    private static async Task<ILocator> TitleInput(IPage page, bool sale591) => sale591
        ? Portal591EditorWriter.TextInput(await Portal591EditorWriter.Row(page, "廣告標題"))
        : page.Locator("#hname:visible");
    private static ILocator PriceInput(IPage page, bool sale591) => sale591
        ? Portal591EditorWriter.TextInput(page.Locator("[data-position='price']:visible"))
        : page.Locator("#listprice:visible");
    /// <summary>
    /// Both portals use a contenteditable element for the description, which is why it is read with
    /// InnerTextAsync rather than InputValueAsync.
    /// </summary>
    private static ILocator DescriptionInput(IPage page, bool sale591) =>
        page.Locator(sale591 ? "#are-wrapper[contenteditable=true]:visible" : ".note-editable[contenteditable=true]:visible");

    /// <summary>
    /// Fields are checked first, then photos. Photo sources must equal expectedPhotos in count and
    /// order exactly. Rakuya's list is surface then layout, the same order UploadPhotosAsync
    /// produces. On 591, sections are resolved against the staged receipts first.
    /// </summary>
    private static async Task<Portal591ParkingChoices?> RequirePreparedContent(IPage page, PortalDraftPlan plan,
        bool sale591, Portal591StagedPhoto[] staged, string[] expectedPhotos)
    {
        var parking = await RequirePreparedFields(page, plan, sale591);
        var photos = sale591
            ? Portal591EditorWriter.ResolveStagedPhotos(await ReadPrepared591SectionsAsync(page, plan), staged)
            : (await ReadRakuyaPhotosAsync(page, "surface_image_input"))
                .Concat(await ReadRakuyaPhotosAsync(page, "layout_image_input")).ToArray();
        if (photos.Length != plan.Photos.Length ||
            !photos.SequenceEqual(expectedPhotos, StringComparer.Ordinal))
            throw new NeedsUserException("網站照片尚未全數上傳完成，或照片順序已改變。請核對後再上拋。");
        return parking;
    }
    /// <summary>
    /// Runs every check with fill off, so nothing on the page is changed. Returns the 591 parking
    /// choices, or null for Rakuya.
    /// </summary>
    private static async Task<Portal591ParkingChoices?> RequirePreparedFields(IPage page, PortalDraftPlan plan,
        bool sale591)
    {
        Portal591ParkingChoices? parking = null;
        if (sale591)
        {
            // FromFacts can return null, in which case the sale-selection match is skipped.
            Portal591SaleSelection.FromFacts(plan.Facts)?.RequireMatchingForm(page.Url);
            // Fails if a blocking dialog is open or the URL is not a 591 creation form.
            await ReadReady591SaveViewAsync(page);
            await Require591AutoOpenOffAsync(page);
            await Check591BuildingAreaAsync(page, plan.Facts.BuildingPing);
            await Check591SingleFloorHomeAsync(page, plan.Facts, null,
                () => RequireCreationPage(page.Url, PropertyPortal.Sale591));
            parking = await Check591ParkingChoicesAsync(page, plan.Facts, fill: false);
            // False means the form has no decoration row, which is only allowed on the factory
            // category. Then the description must not contain a line starting with 【裝潢程度】, because
            // that form has no such field.
            if (!await CheckFixed591SaleFieldsAsync(page,
                plan.Facts.AdditionalFacts.GetValueOrDefault("房屋現況"),
                fill: false, () => RequireCreationPage(page.Url, PropertyPortal.Sale591)))
            {
                if (plan.Description.Split('\n').Any(line => line.TrimStart()
                    .StartsWith("【裝潢程度】", StringComparison.Ordinal)))
                    throw new NeedsUserException("舊預覽的說明含有廠房表單未提供的裝潢資料。請更新物件分類後重新準備上拋。");
            }
            await Require591NoFieldErrorsAsync(page);
        }
        else await GeneralRakuyaEntrustmentAsync(page, fill: false);
        var title = await TitleInput(page, sale591);
        var price = PriceInput(page, sale591);
        var description = DescriptionInput(page, sale591);
        // Title and description are compared after CollapsedText, so "a  b\n" equals "a b". The
        // price is parsed with NumberStyles.Number, so "1,288" reads as 1288, and decimal equality
        // treats 1288.0 as equal to 1288.
        if (await title.CountAsync() != 1 || await price.CountAsync() != 1 || await description.CountAsync() != 1 ||
            CollapsedText(await title.InputValueAsync()) != CollapsedText(plan.Facts.Title) ||
            !decimal.TryParse(await price.InputValueAsync(), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var priceWan) || priceWan != plan.Facts.SalePriceWan ||
            CollapsedText(await description.InnerTextAsync()) != CollapsedText(plan.Description))
            throw new NeedsUserException("網站圖文或價格與物件資料不同，請核對後再上拋。");
        var address = await ReadAddressAsync(page, sale591);
        // The address compared here is the string ReadAddressAsync builds from the visible address
        // controls.
        if (!PortalDrafts.MatchesCreationAddress(plan.Facts, address))
            throw new NeedsUserException("網站的地址與本機資料不同，請先核對門牌與樓層。");
        return parking;
    }

    /// <summary>
    /// Returns null without touching the page when no area is expected. Otherwise it needs one
    /// visible row with one spin button and the unit 坪. It returns the parsed value only when it
    /// equals the expected one.
    /// </summary>
    internal static async Task<decimal?> Check591BuildingAreaAsync(IPage page, decimal? expectedPing)
    {
        if (expectedPing is not { } ping) return null;
        var row = page.Locator("[data-position='house_area']:visible");
        var input = row.GetByRole(AriaRole.Spinbutton).Filter(new() { Visible = true });
        var unit = row.Locator(".ant-select-selection-item:visible");
        if (await row.CountAsync() != 1 || await input.CountAsync() != 1 || await unit.CountAsync() != 1 ||
            (await unit.InnerTextAsync()).Trim() != "坪")
            throw new NeedsUserException("請核對 591 的「權狀坪數」，單位要選「坪」。");
        var text = (await input.InputValueAsync()).Trim();
        // Allows plain digits or correctly grouped thousands, each with an optional decimal part:
        // "1,234.5" passes, "12,34" fails. The value must also be positive and equal the expected
        // figure.
        if (!System.Text.RegularExpressions.Regex.IsMatch(text, @"\A(?:[0-9]+|[0-9]{1,3}(?:,[0-9]{3})+)(?:\.[0-9]+)?\z") ||
            !decimal.TryParse(text, System.Globalization.NumberStyles.AllowDecimalPoint |
                System.Globalization.NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var actual) ||
            actual <= 0 || actual != ping)
            throw new NeedsUserException($"591 的「權狀坪數」與物件資料的 {ping.ToString("G29", CultureInfo.InvariantCulture)} 坪不同，請核對建坪。");
        return actual;
    }

    /// <summary>
    /// Any visible checkbox, radio or switch whose name has 自動 followed within six characters by 開啟
    /// or 刊登 must be off. The page must also be on the 填寫資料 step of the four-step list with exactly
    /// one save button. The step list is skipped only when it is absent and such auto controls were
    /// found.
    /// </summary>
    internal static async Task Require591AutoOpenOffAsync(IPage page)
    {
        var label = new System.Text.RegularExpressions.Regex(@"自動.{0,6}(?:開啟|刊登)");
        var controls = page.GetByRole(AriaRole.Checkbox, new() { NameRegex = label })
            .Or(page.GetByRole(AriaRole.Radio, new() { NameRegex = label }))
            .Filter(new() { Visible = true });
        foreach (var choice in await controls.AllAsync())
            if (await choice.IsCheckedAsync())
                throw new NeedsUserException("請先取消 591 的自動開啟或自動刊登，再儲存到關閉區。");
        var switches = page.GetByRole(AriaRole.Switch, new() { NameRegex = label })
            .Filter(new() { Visible = true });
        // GetAttributeAsync gives null when aria-checked is missing, so such a switch counts as on
        // and throws.
        foreach (var choice in await switches.AllAsync())
            if (await choice.GetAttributeAsync("aria-checked") != "false")
                throw new NeedsUserException("請先取消 591 的自動開啟或自動刊登，再儲存到關閉區。");
        var workflow = page.Locator(".post-wrap > ul.schedule:visible");
        var count = await workflow.CountAsync();
        // A page with neither the step list nor any auto control falls through and throws below.
        if (count == 0 && (await controls.CountAsync() > 0 || await switches.CountAsync() > 0)) return;
        // Each li's whitespace-stripped text must equal the expected label literally. Only the
        // second step may be active, and only the first may be marked over.
        if (count != 1 || !await workflow.EvaluateAsync<bool>(@"list => {
    const steps = [...list.children];
    const expected = ['選擇廣告類型','2填寫資料','3確認刊登方案','4完成刊登'];
    return steps.length === expected.length && steps.every((step, i) =>
        step.tagName === 'LI' && step.innerText.replace(/\s+/g,'') === expected[i] &&
        step.classList.contains('active') === (i === 1) && step.classList.contains('over') === (i === 0));
}") || await SaveControl(page, PropertyPortal.Sale591).CountAsync() != 1)
            throw new NeedsUserException("591 的頁面無法確認目前是「填寫資料」，已停止上拋。");
    }

    /// <summary>
    /// Collects visible field errors and maps each to the data-position of its nearest ancestor. A
    /// form item labelled 車位面積 maps to parking_type. A Set removes duplicates, and unknown
    /// positions are dropped from the message. Always throws when any error is visible.
    /// </summary>
    private static async Task Require591NoFieldErrorsAsync(IPage page)
    {
        var errors = page.Locator("form .ant-form-item-explain-error:visible");
        if (await errors.CountAsync() == 0) return;
        var fields = await errors.EvaluateAllAsync<string[]>(
            @"errors => Array.from(new Set(errors.map(error => error.closest('[data-position]')?.dataset.position ||
    (error.closest('.ant-form-item')?.querySelector('.ant-form-item-label')?.innerText.trim() === '車位面積' ? 'parking_type' : ''))))");
        var labels = fields.Select(field => field switch
        {
            "address" => "地址", "total_floor" => "樓層", "layout" => "格局", "age" => "完工時間",
            "house_area" => "權狀坪數與車位", "price" => "售價與車位", "pictures" => "照片",
            "parking_type" => "車位類型", _ => ""
        }).Where(label => label.Length > 0);
        throw new NeedsUserException(labels.Any() ? $"591 表單請核對「{string.Join("、", labels)}」。"
            : "591 表單有欄位待修正，請查看網站標紅的欄位。");
    }

    /// <summary>
    /// Returns null unless exactly one selected item is visible, so an empty or ambiguous choice
    /// never counts as a match.
    /// </summary>
    private static async Task<string?> Read591DirectionAsync(IPage page)
    {
        var selected = page.Locator("[data-position='direction']:visible .ant-select-selection-item:visible");
        return await selected.CountAsync() == 1 ? (await selected.InnerTextAsync()).Trim() : null;
    }

    /// <summary>
    /// Returns null when the source has no known orientation or the form has no direction row. With
    /// fill off, any mismatch throws. With fill on, it opens the dropdown, waits up to 5 seconds
    /// for options, clicks the single exact match and reads the value again.
    /// </summary>
    internal static async Task<string?> Check591DirectionAsync(IPage page, string? source, bool fill, Action guard)
    {
        var expected = Portal591Defaults.KnownOrientation(source);
        if (expected is null) return null;
        var row = page.Locator("[data-position='direction']:visible");
        if (await row.CountAsync() == 0) return null;
        guard();
        if (await Read591DirectionAsync(page) == expected) return expected;
        if (fill)
        {
            var selector = row.Locator(".ant-select-selector:visible");
            if (await selector.CountAsync() != 1)
                throw new NeedsUserException("請核對 591 的朝向選單。");
            await FacebookClick.ClickSpacedAsync(selector);
            var options = page.Locator(".ant-select-dropdown:visible .ant-select-item-option-content:visible");
            await options.First.WaitForAsync(new LocatorWaitForOptions { Timeout = 5_000 });
            // The anchored, escaped pattern keeps "南" from matching "東南".
            var match = options.Filter(new() { HasTextRegex = new(@"^" + System.Text.RegularExpressions.Regex.Escape(expected) + "$") });
            if (await match.CountAsync() == 1)
            {
                guard();
                await FacebookClick.ClickSpacedAsync(match);
                if (await Read591DirectionAsync(page) == expected) return expected;
            }
        }
        throw new NeedsUserException($"請核對 591 的朝向，物件資料填的是「{expected}」。");
    }

    /// <summary>
    /// The local Check reads one include-parking radio pair and returns true, false or null. The
    /// expected value comes from the property's extra facts: "含" plus the field name means true,
    /// "不含" plus the field name means false. Only when area or price includes parking is the
    /// parking-type dropdown filled or checked.
    /// </summary>
    internal static async Task<Portal591ParkingChoices> Check591ParkingChoicesAsync(IPage page,
        PublicProperty facts, bool fill)
    {
        var noParking = PortalParkingFacts.ExplicitlyNoParking(facts);
        async Task<bool?> Check(string position, string key, string field)
        {
            var definition = FieldSchema.Fields.Single(item => item.Key == key);
            var notice = $"請核對 591 的「{definition.Label}」。";
            var value = facts.AdditionalFacts.GetValueOrDefault(definition.Label)?.Trim();
            // For price, a stored value of "含車位價格" expects true, "不含車位價格" expects false, and
            // anything else leaves it open.
            bool? expected = value == "含" + field ? true : value == "不含" + field ? false : null;
            if (noParking && expected == true)
                throw new NeedsUserException($"物件記為無車位，但「{definition.Label}」選了「{value}」。請回物件資料核對。");
            // A property marked as having no parking forces "not included"; the line above already
            // rejected a contradicting "含" value.
            if (noParking) expected = false;
            // In fill mode an unknown expectation leaves the radios alone and reports null. Check
            // mode still reads them.
            if (fill && expected is null) return null;
            var row = page.Locator($"[data-position='{position}']:visible");
            ILocator RadioLabel(string label) => row.GetByRole(AriaRole.Radio, new() { Name = label, Exact = true })
                .Filter(new() { Visible = true });
            var included = RadioLabel("含" + field);
            var excluded = RadioLabel("不含" + field);
            var yes = await included.CountAsync();
            var no = await excluded.CountAsync();
            // No radios at all means this form lacks the field, so it is treated as unknown rather
            // than an error.
            if (yes == 0 && no == 0) return null;
            if (yes != 1 || no != 1) throw new NeedsUserException(notice);
            if (fill) await FacebookClick.CheckSpacedAsync(expected == true ? included : excluded);
            var isIncluded = await included.IsCheckedAsync();
            var isExcluded = await excluded.IsCheckedAsync();
            // Both checked or neither checked means the form is undecided, which is rejected.
            if (isIncluded == isExcluded) throw new NeedsUserException(notice);
            if (expected is not null && isIncluded != expected)
                throw new NeedsUserException($"591 的「{definition.Label}」與物件資料不同，請核對。");
            return isIncluded;
        }

        var area = await Check("house_area", "areaIncludesParking", "車位面積");
        var price = await Check("price", "priceIncludesParking", "車位價格");
        var choices = new Portal591ParkingChoices(area, price, null);
        // When neither area nor price includes parking, no type is needed and ParkingType stays
        // null.
        if (area != true && price != true) return choices;
        var rawKind = facts.AdditionalFacts.GetValueOrDefault(
            FieldSchema.Fields.Single(f => f.Key == "carParkingType").Label)?.Trim();
        // Maps the stored parking kind to the dropdown label; the three mechanical levels all
        // collapse to 機械式停車位.
        string? expectedType = rawKind switch
        {
            "平面" or "平面式停車位" => "平面式停車位",
            "機械式停車位" or "機械上層" or "機械中層" or "機械下層" => "機械式停車位",
            "平面式+機械式" => "平面式+機械式",
            "其他" => "其他", _ => null
        };
        // In fill mode an unmapped kind leaves the dropdown untouched. Check mode still requires
        // one of the known types below.
        if (fill && expectedType is null) return choices;
        var parkingLabel = page.Locator(".ant-form-item-label:visible")
            .Filter(new() { HasTextRegex = new(@"^\s*車位面積\s*$") });
        if (await parkingLabel.CountAsync() == 0) return choices;
        // The padded class match finds the nearest ancestor whose class list holds the token
        // ant-form-item, so ant-form-item-label does not count.
        var parkingRow = parkingLabel.Locator(
            "xpath=ancestor::*[contains(concat(' ', normalize-space(@class), ' '), ' ant-form-item ')][1]");
        var type = parkingRow.Locator(".ant-select-selection-item:visible");
        if (fill && (await type.CountAsync() != 1 || (await type.InnerTextAsync()).Trim() != expectedType))
        {
            var dropdown = parkingRow.Locator(".ant-select-selector:visible");
            if (await dropdown.CountAsync() != 1)
                throw new NeedsUserException("請核對 591 的車位類型選單。");
            await FacebookClick.ClickSpacedAsync(dropdown);
            var option = page.Locator(".ant-select-dropdown:visible .ant-select-item-option-content")
                .Filter(new() { HasTextRegex = new(@"^" + System.Text.RegularExpressions.Regex.Escape(expectedType!) + "$") });
            await option.WaitForAsync(new() { Timeout = 6_000 });
            await FacebookClick.ClickSpacedAsync(option);
        }
        var knownTypes = new[] { "平面式停車位", "機械式停車位", "平面式+機械式", "其他" };
        var parkingType = await type.CountAsync() == 1 ? (await type.InnerTextAsync()).Trim() : "";
        if (expectedType is not null && parkingType != expectedType)
            throw new NeedsUserException($"591 的車位類型應為「{expectedType}」，請核對後再繼續。");
        // Even when no type is expected, the shown selection must be one of the four known labels,
        // so an empty dropdown fails.
        if (!knownTypes.Contains(parkingType, StringComparer.Ordinal))
            throw new NeedsUserException("請在 591 選擇車位類型，再繼續上傳照片。");
        return choices with { ParkingType = parkingType };
    }

    /// <summary>
    /// Builds the address in the page from visible controls and returns "" when a required part is
    /// missing. On 591 it needs three select choices and four inputs with a house number. The floor
    /// comes from the single leaf row containing 出售樓層0為整棟, and floor "0" adds no floor. For
    /// example, lane "5", no alley, number "12", sub-number "1" and floor "3" give the joined
    /// choices followed by "5巷12號之1" and "3樓". Rakuya needs city, zipcode and road labels plus a
    /// number, and adds a floor only when floors_type S is checked.
    /// </summary>
    internal static Task<string> ReadAddressAsync(IPage page, bool sale591) => page.EvaluateAsync<string>(@"(sale591) => {
  const visible = e => e.getClientRects().length > 0;
  const all = (root, selector) => Array.from(root?.querySelectorAll(selector) ?? []).filter(visible);
  const one = (root, selector) => { const nodes = all(root, selector); return nodes.length === 1 ? nodes[0] : null; };
  const suffix = (s, label) => s ? s + label : '';
  const part = s => s ? '之'+s : '';
  if (sale591) {
    const address = one(document, '[data-position=""address""]');
    const choices = all(address, '.ant-select-selection-item').map(e => (e.getAttribute('title') || e.textContent || '').trim());
    const fields = all(address, 'input:not([disabled]):not([type=hidden]):not([type=checkbox]):not([type=radio]):not([role=combobox])').map(e => e.value.trim());
    if (choices.length !== 3 || choices.some(s => !s) || fields.length !== 4 || !fields[2]) return '';
    const floors = all(document, '.ant-form-row,.ant-form-item').filter(e => e.textContent.includes('出售樓層0為整棟') && !Array.from(e.children).some(c => c.matches('.ant-form-row,.ant-form-item')));
    const floor = all(floors.length === 1 ? floors[0] : null, 'input:not([type=hidden]):not([disabled]):not([type=radio]):not([type=checkbox]):not([type=search]):not([role=combobox])').map(e => e.value.trim());
    return choices.join('') + suffix(fields[0], '巷') + suffix(fields[1], '弄') + fields[2] + '號' + part(fields[3]) + (floor[0] && floor[0] !== '0' ? floor[0] + '樓' + part(floor[1]) : '');
  }
  const label = id => { const element = one(document, '#'+id); return element?.value ? (element.selectedOptions?.[0]?.textContent || '').trim() : ''; };
  const input = id => one(document, '#'+id)?.value.trim() || '';
  const choices = ['city','zipcode','addr_road'].map(label);
  const number = input('addr_num');
  const floor = one(document, 'input[name=""floors_type""]:checked')?.value === 'S' ? input('floors') : '';
  return choices.some(s => !s) || !number ? '' : choices.join('') + suffix(input('addr_lane'), '巷') + suffix(input('addr_alley'), '弄') + number + '號' + part(input('addr_fork')) + suffix(floor, '樓');
}", sale591);

    /// <summary>
    /// PriceYuan is in yuan rather than 萬. PhotoUrls lists housing photos first, then layout
    /// photos. LayoutCount is 0 or 1.
    /// </summary>
    internal sealed record Saved591(string Title, long PriceYuan, string Address, string Description,
        string[] PhotoUrls, int LayoutCount);

    /// <summary>
    /// Polls every 200 ms for up to 15 seconds. Leaving user.591.com.tw throws. Moving to a path
    /// other than the form or picker counts as saved once the DOM has loaded. On the form, only a
    /// new success or failure notice decides the outcome. A timeout throws, so the user checks the
    /// result instead of saving again and creating a duplicate.
    /// </summary>
    internal static async Task WaitFor591SaveAsync(IPage page, Portal591EditorWriter.SaveView initial, CancellationToken ct)
    {
        var started = System.Diagnostics.Stopwatch.StartNew();
        while (started.Elapsed < TimeSpan.FromSeconds(15))
        {
            ct.ThrowIfCancellationRequested();
            var url = page.Url;
            if (!Is591MemberUrl(url)) throw new NeedsUserException("已離開 591 會員網站，這筆上拋結果待查證。");
            // Is591MemberUrl has already parsed this URL, so constructing the Uri here cannot
            // fail.
            var path = new Uri(url).AbsolutePath;
            if (path is not ("/post/two/sale" or "/post/first"))
            {
                await page.WaitForLoadStateAsync(LoadState.DOMContentLoaded,
                    new() { Timeout = 15_000 }).WaitAsync(ct);
                return;
            }
            // The picker path, or a form path whose query no longer matches, is neither finished
            // nor a form, so the loop just waits.
            if (IsForm(url, PropertyPortal.Sale591))
            {
                await Require591NoFieldErrorsAsync(page);
                var current = await Portal591EditorWriter.ReadSaveView(page);
                if (current.BlockingDialogs != 0)
                    throw new NeedsUserException("591 顯示提示視窗，這筆上拋結果待查證。");
                // Only notices absent from the initial snapshot count, so a success message left
                // over from before the click cannot confirm this save.
                var dynamic = current.Notices.Except(initial.Notices, StringComparer.Ordinal).ToArray();
                if (dynamic.Any(Portal591EditorWriter.IsSaveFailure))
                    throw new NeedsUserException("591 回報儲存失敗，請先查證這次上拋。");
                if (dynamic.Any(Portal591EditorWriter.IsSaveSuccess)) return;
            }
            await Task.Delay(200, ct);
        }
        throw new NeedsUserException("591 儲存後沒有確認回應。請先查證上次結果，避免重複建立物件。");
    }

    /// <summary>
    /// Clicks the legal use, category and building form labels in that order. Before each click the
    /// page must still be the picker URL. Afterwards it waits up to 12 seconds for a creation-form
    /// URL and checks that the form matches the selection.
    /// </summary>
    internal static async Task Select591SaleCategoryAsync(IPage page, Portal591SaleSelection selection,
        CancellationToken ct)
    {
        foreach (var label in new[] { selection.LegalUse, selection.Category, selection.BuildingForm })
        {
            ct.ThrowIfCancellationRequested();
            if (page.Url != Sale591Picker)
                throw new NeedsUserException("目前不是 591 新建分類頁，請先回到原表單。");
            var option = page.GetByText(label, new() { Exact = true });
            // Also matches the NFKC form of the label, where full-width characters such as "（" or
            // "１" become "(" and "1", so either spelling on the page is found.
            var compatible = label.Normalize(System.Text.NormalizationForm.FormKC);
            if (compatible != label)
                option = option.Or(page.GetByText(compatible, new() { Exact = true }));
            option = option.Filter(new() { Visible = true });
            // Waits up to 8 seconds for a first match, then requires the combined locator to match
            // exactly one visible element.
            await option.First.WaitForAsync(new() { Timeout = 8_000 }).WaitAsync(ct);
            if (await option.CountAsync() != 1)
                throw new NeedsUserException($"591 的「{label}」選項無法唯一確認。");
            await FacebookClick.ClickSpacedAsync(option, null, ct);
        }
        await page.WaitForURLAsync(url => IsForm(url, PropertyPortal.Sale591),
            new() { Timeout = 12_000 }).WaitAsync(ct);
        selection.RequireMatchingForm(page.Url);
    }

    private static bool Is591MemberUrl(string location) => Uri.TryCreate(location, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps && uri.Host == "user.591.com.tw" && uri.IsDefaultPort && uri.UserInfo.Length == 0;

    /// <summary>
    /// Requires exactly one match, then clicks with Playwright's Trial option, which runs the
    /// readiness checks without pressing. A 3-second TimeoutException, such as when a notice covers
    /// the button, becomes a NeedsUserException.
    /// </summary>
    internal static async Task RequireSaveControlReadyAsync(ILocator save, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        const string unavailable = "網站的儲存按鈕還無法操作，請查看表單或關閉遮住按鈕的提示。";
        if (await save.CountAsync() != 1) throw new NeedsUserException(unavailable);
        try { await FacebookClick.ClickSpacedAsync(save, new() { Trial = true, Timeout = 3_000 }, ct); }
        catch (TimeoutException) { throw new NeedsUserException(unavailable); }
    }

    /// <summary>
    /// The session callback and creation page are checked once before the single click. The traffic
    /// watcher is created before the click and disposed after WaitAsync, which waits up to 30
    /// seconds and keeps calling checkSession.
    /// </summary>
    internal static async Task SubmitRakuyaStockAsync(IPage page, ILocator stock, Action checkSession,
        Action<string>? progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        checkSession();
        RequireCreationPage(page.Url, PropertyPortal.Rakuya);
        using var traffic = new PortalRakuyaSaveWriter.SaveTraffic(page, page.MainFrame);
        await FacebookClick.ClickSpacedAsync(stock, new() { Timeout = 15_000 }, ct);
        progress?.Invoke("已送出一次，正在核對新物件…");
        await traffic.WaitAsync(TimeSpan.FromSeconds(30), checkSession, ct);
    }

    /// <summary>
    /// Reuses RequireCreationPage as a predicate; only NeedsUserException is caught, so other
    /// exceptions still propagate.
    /// </summary>
    private static bool IsForm(string url, PropertyPortal portal)
    {
        try { RequireCreationPage(url, portal); return true; }
        catch (NeedsUserException) { return false; }
    }

    /// <summary>
    /// The returned view has a valid creation URL and no blocking dialogs, which makes it usable as
    /// the initial snapshot whose notices WaitFor591SaveAsync ignores.
    /// </summary>
    internal static async Task<Portal591EditorWriter.SaveView> ReadReady591SaveViewAsync(IPage page)
    {
        var view = await Portal591EditorWriter.ReadSaveView(page);
        RequireCreationPage(view.Url, PropertyPortal.Sale591);
        if (view.BlockingDialogs != 0) throw new NeedsUserException("591 有提示視窗，請先查看再繼續上拋。");
        return view;
    }

    /// <summary>
    /// The fee row must have exactly two enabled radios. When the collect radio shares the name
    /// radioGroup with visible radios in the entrustment row, the value comes from
    /// ReadContractPairAsync, whose last entry is the fee choice. Otherwise the two radios must
    /// disagree. An unknown value, or one differing from a given expectation, throws.
    /// </summary>
    internal static async Task<bool> Read591BuyerFeeAsync(IPage page, bool? expected = null)
    {
        var row = await Portal591EditorWriter.Row(page, "服務費");
        var yes = row.GetByRole(AriaRole.Radio, new() { Name = "收取服務費", Exact = true });
        var no = row.GetByRole(AriaRole.Radio, new() { Name = "不收服務費", Exact = true });
        bool? buyerPays;
        if (await row.GetByRole(AriaRole.Radio).CountAsync() != 2 || await yes.CountAsync() != 1 ||
            await no.CountAsync() != 1 || !await yes.IsEnabledAsync() || !await no.IsEnabledAsync())
            throw new NeedsUserException("591 的服務費選項無法核對。");
        var contract = await Portal591EditorWriter.Row(page, "委託書");
        if (await yes.GetAttributeAsync("name") == "radioGroup" &&
            await contract.Locator("input[name='radioGroup']:visible").CountAsync() > 0)
            buyerPays = (await Portal591EditorReader.ReadContractPairAsync(contract, row))?.LastOrDefault() switch
            {
                "收取服務費" => true, "不收服務費" => false, _ => null,
            };
        else
        {
            var collect = await yes.IsCheckedAsync();
            // Both checked or neither checked leaves the value null, which throws below.
            buyerPays = await no.IsCheckedAsync() != collect ? collect : null;
        }
        if (buyerPays is null || expected is not null && buyerPays != expected)
            throw new NeedsUserException("請核對 591 的「服務費」，確認是否向買方收費。");
        return buyerPays.Value;
    }

    /// <summary>
    /// Sets or checks fixed answers: 帶租約 否, 裝潢程度 簡易裝潢 when that row exists, 委託書 有簽訂, and a 20% down
    /// payment. A missing decoration row is allowed only when the page shows the factory category
    /// and any stated category is 廠房. Returns whether the decoration row exists.
    /// </summary>
    internal static async Task<bool> CheckFixed591SaleFieldsAsync(IPage page, string? expectedCategory,
        bool fill, Action guard)
    {
        guard();
        var decoration = await Portal591EditorWriter.FindRow(page, "裝潢程度");
        if (decoration is null)
        {
            var category = page.GetByText(new System.Text.RegularExpressions.Regex(@"目前廣告類型\s*[：:]\s*廠房\s*[-－]")).Filter(new() { Visible = true });
            if ((!string.IsNullOrWhiteSpace(expectedCategory) && expectedCategory.Trim() != "廠房") ||
                await category.CountAsync() != 1)
                throw new NeedsUserException("591 缺少「裝潢程度」，目前頁面無法確認為廠房。請核對出售分類。");
        }
        var row = await Portal591EditorWriter.Row(page, "帶租約");
        async Task Check(string label, ILocator row, string value)
        {
            guard();
            var choice = row.GetByRole(AriaRole.Radio, new() { Name = value, Exact = true });
            if (await choice.CountAsync() != 1)
                throw new NeedsUserException($"591 的「{label}」選項無法核對。");
            if (fill) await FacebookClick.CheckSpacedAsync(choice);
            bool confirmed;
            // When the entrustment radio shares its group name with the fee radios, counting
            // checked radios in the row cannot isolate it, so a dedicated reader confirms it.
            if (label == "委託書" && await choice.GetAttributeAsync("name") == "radioGroup")
                confirmed = await Portal591EditorReader.HasGeneralControlledEntrustmentAsync(page, row);
            else confirmed = await choice.IsCheckedAsync() &&
                await row.GetByRole(AriaRole.Radio, new() { Checked = true }).CountAsync() == 1;
            if (!confirmed)
                throw new NeedsUserException($"591 的「{label}」應為「{value}」，請核對網站資料。");
        }
        await Check("帶租約", row, "否");
        if (decoration is not null) await Check("裝潢程度", decoration, "簡易裝潢");
        row = await Portal591EditorWriter.Row(page, "委託書");
        await Check("委託書", row, "有簽訂");
        guard();
        row = await Portal591EditorWriter.Row(page, "自備款");
        var percent = row.GetByRole(AriaRole.Spinbutton);
        var numberText = "20";
        if (await percent.CountAsync() != 1) throw new NeedsUserException("591 的自備款比例欄位無法核對。");
        // Tab moves focus away after typing so the form registers the value before it is read
        // back.
        if (fill) { await percent.FillAsync(numberText); await percent.PressAsync("Tab"); }
        // The check is numeric, so "20.0" passes and "20%" fails.
        if (!decimal.TryParse(await percent.InputValueAsync(), NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var deposit) ||
            deposit != decimal.Parse(numberText, CultureInfo.InvariantCulture))
            throw new NeedsUserException("591 的自備款比例應為 20%，請核對網站資料。");
        guard();
        return decoration is not null;
    }

    /// <summary>
    /// Matches 一般委託, 一般委託約 or 一般約. With no such control, the form is accepted only if no
    /// entrustment heading is visible either. Exactly one radio must end up checked, or exactly one
    /// select must have exactly one matching option selected. Any other combination throws.
    /// </summary>
    internal static async Task GeneralRakuyaEntrustmentAsync(IPage page, bool fill)
    {
        var general = new System.Text.RegularExpressions.Regex(@"^一般(?:委託(?:約)?|約)$");
        var radios = page.GetByRole(AriaRole.Radio, new() { NameRegex = general }).Filter(new() { Visible = true });
        var selects = page.Locator("select:visible").Filter(new() { Has = page.Locator("option")
            .Filter(new() { HasTextRegex = general }) });
        var controls = await radios.CountAsync() + await selects.CountAsync();
        if (controls == 0)
        {
            var label = page.GetByText(new System.Text.RegularExpressions.Regex(@"^(?:委託種類|委託類型|專任委託)[：:]?$")).Filter(new() { Visible = true });
            if (await label.CountAsync() == 0) return;
            throw new NeedsUserException("樂屋網的委託種類無法核對，請確認一般委託。");
        }
        if (controls == 1 && await radios.CountAsync() == 1)
        {
            if (fill) await FacebookClick.CheckSpacedAsync(radios);
            if (await radios.IsCheckedAsync()) return;
        }
        else if (controls == 1)
        {
            var option = selects.Locator("option").Filter(new() { HasTextRegex = general });
            if (await option.CountAsync() == 1)
            {
                if (fill) await selects.SelectOptionAsync(new SelectOptionValue { Label = await option.InnerTextAsync() });
                if (await selects.Locator("option:checked").Filter(new() { HasTextRegex = general }).CountAsync() == 1) return;
            }
        }
        throw new NeedsUserException("請核對樂屋網的委託種類，上拋使用一般委託。");
    }

    /// <summary>
    /// Applies only to single-family houses on 591 form kinds 9 and 10, and returns quietly
    /// otherwise. With fill null it only compares. With fill given, it types any value that differs
    /// and then compares exactly.
    /// </summary>
    internal static async Task Check591SingleFloorHomeAsync(IPage page, PublicProperty facts,
        Func<ILocator, string, Task>? fill, Action guard)
    {
        if (facts.Kind != PropertyKind.Sale || facts.Template != PropertyTemplate.SaleHome) return;
        guard();
        var query = System.Web.HttpUtility.ParseQueryString(new Uri(page.Url).Query);
        var portalKind = query["kind"];
        if (portalKind is not ("9" or "10")) return;
        var singleFloor = Portal591SaleFields.Build(facts);
        var values = singleFloor.Values;
        // These two markers from Portal591SaleFields.Build mean the door-plate floor cannot be
        // reconciled with the sale floor, so nothing is filled.
        if (singleFloor.Missing.Contains("門牌樓層與出售樓層不同") ||
            singleFloor.Missing.Contains("門牌樓層格式"))
            throw new NeedsUserException("門牌和出售樓層不一致，請回物件核對。");
        static async Task Require(string label, ILocator controls, int expected, Action guard,
            Func<ILocator, string, Task>? fill, IReadOnlyDictionary<string, string> values, params string[] keys)
        {
            // When none of the keys has a value, the group is skipped entirely, including the
            // control count check.
            if (!keys.Any(key => !string.IsNullOrEmpty(values.GetValueOrDefault(key)))) return;
            if (await controls.CountAsync() != expected)
                throw new NeedsUserException($"591 的{label}欄位已改變，請核對表單。");
            // Key position i maps to control Nth(i). For the layout, an empty "halls" skips the
            // second spin button but the others are still checked.
            for (var i = 0; i < keys.Length; i++)
                if (values.GetValueOrDefault(keys[i]) is { Length: > 0 } value)
                {
                    guard();
                    var control = controls.Nth(i);
                    // Values are compared as exact strings, so "03" and "3" differ.
                    if (fill is not null && await control.InputValueAsync() != value)
                        await fill(control, value);
                    if (await control.InputValueAsync() != value)
                        throw new NeedsUserException($"591 的{label}與物件資料不同，請核對後再上拋。");
                }
        }
        if (values.ContainsKey("floor"))
        {
            // Floor and unit are only filled when the form shows 出售單層 as the chosen floor type.
            var typeRow = page.Locator("#baseForm .ant-select-selection-item:visible")
                .Filter(new() { HasTextRegex = new(@"^出售單層$") });
            if (await typeRow.CountAsync() != 1)
                throw new NeedsUserException("物件是單層，請核對 591 的出售樓層選項。");
            var floorRow = typeRow.Locator(
                "xpath=ancestor::*[contains(concat(' ',normalize-space(@class),' '),' ant-form-item ')][1]");
            await Require("出售樓層與樓之幾", Portal591EditorWriter.TextInput(floorRow), 2, guard, fill, values,
                "floor", "unit");
            var floorCount = page.Locator("[data-position='total_floor']:visible")
                .GetByRole(AriaRole.Spinbutton);
            await Require("總樓層", floorCount, 1, guard, fill, values, "totalFloor");
        }
        var rooms = page.Locator("[data-position='layout']:visible").GetByRole(AriaRole.Spinbutton);
        await Require("格局", rooms, 4, guard, fill, values, "rooms", "halls", "bathrooms", "balconies");
        if (!values.ContainsKey("rocYear")) return;
        var age = page.Locator("[data-position='age']:visible");
        var completed = age.GetByRole(AriaRole.Radio, new() { Name = "成屋", Exact = true });
        guard();
        if (await completed.CountAsync() != 1)
            throw new NeedsUserException("591 的成屋欄位無法核對。");
        if (fill is not null) await FacebookClick.CheckSpacedAsync(completed);
        if (!await completed.IsCheckedAsync()) throw new NeedsUserException("591 的完工時間需選成屋，請核對。");
        var completionDate = age.GetByRole(AriaRole.Spinbutton);
        await Require("完工日期", completionDate, 3, guard, fill, values, "rocYear", "month", "day");
    }

    /// <summary>
    /// Fills townhouse floors, layout and completion date as best effort, without reading them back
    /// afterwards. Floors must look like "2~4樓/共4樓" (separator ~, 至 or -, values 1 to 99) with min
    /// &lt; max &lt;= total. That example switches the form to 出售多層 and fills 2, 4 and 4, while
    /// "3~3樓/共5樓" is skipped.
    /// </summary>
    private static async Task Fill591TownhouseDetailsAsync(IPage page, PublicProperty facts,
        Action guard, Func<ILocator, string, Task> fill)
    {
        var floors = System.Text.RegularExpressions.Regex.Match(NormalizedField(facts.Floor),
            @"\A(?<min>[1-9][0-9]?)(?:~|至|-)(?<max>[1-9][0-9]?)樓/共(?<total>[1-9][0-9]?)樓\z");
        if (floors.Success && int.Parse(floors.Groups["min"].Value, CultureInfo.InvariantCulture) <
                int.Parse(floors.Groups["max"].Value, CultureInfo.InvariantCulture) &&
            int.Parse(floors.Groups["max"].Value, CultureInfo.InvariantCulture) <=
                int.Parse(floors.Groups["total"].Value, CultureInfo.InvariantCulture))
        {
            guard();
            var single = page.Locator("#baseForm .ant-select-selection-item:visible")
                .Filter(new() { HasTextRegex = new(@"^出售單層$") });
            // The dropdown is switched only when it currently shows 出售單層; otherwise the range
            // fields are filled directly.
            if (await single.CountAsync() == 1)
            {
                await FacebookClick.ClickSpacedAsync(single);
                var multiple = page.Locator(".ant-select-dropdown:visible .ant-select-item-option-content")
                    .Filter(new() { HasTextRegex = new(@"^出售多層$") });
                await multiple.WaitForAsync(new() { Timeout = 6_000 });
                guard(); await FacebookClick.ClickSpacedAsync(multiple);
            }
            await fill(page.GetByPlaceholder("出售最低樓層", new() { Exact = true })
                .Filter(new() { Visible = true }), floors.Groups["min"].Value);
            await fill(page.GetByPlaceholder("出售最高樓層", new() { Exact = true })
                .Filter(new() { Visible = true }), floors.Groups["max"].Value);
            await fill(page.Locator("[data-position='total_floor']:visible")
                .GetByRole(AriaRole.Spinbutton), floors.Groups["total"].Value);
        }
        // "3房2廳2衛1陽台" fills 3, 2, 2 and 1. Halls and balconies are optional, so an absent group
        // leaves its spin button untouched. A 室 count is accepted but not filled.
        var layout = System.Text.RegularExpressions.Regex.Match(NormalizedField(facts.Layout),
            @"\A(?<rooms>[0-9]+)房(?:(?<halls>[0-9]+)廳)?(?<bathrooms>[0-9]+)衛(?:[0-9]+室)?(?:(?<balconies>[0-9]+)陽台)?\z");
        if (layout.Success)
        {
            var spins = page.Locator("[data-position='layout']:visible").GetByRole(AriaRole.Spinbutton);
            if (await spins.CountAsync() != 4)
                throw new NeedsUserException("591 格局欄位無法核對，請在網站確認。");
            string[] names = ["rooms", "halls", "bathrooms", "balconies"];
            for (var i = 0; i < names.Length; i++)
                if (layout.Groups[names[i]].Success) await fill(spins.Nth(i), layout.Groups[names[i]].Value);
        }
        if (Portal591SaleFields.CompletionDate(facts.CompletionDateOrAge()) is { } date)
        {
            guard();
            var age = page.Locator("[data-position='age']:visible");
            var completed = age.GetByRole(AriaRole.Radio, new() { Name = "成屋", Exact = true });
            await FacebookClick.CheckSpacedAsync(completed);
            var spins = age.GetByRole(AriaRole.Spinbutton);
            if (await spins.CountAsync() != 3)
                throw new NeedsUserException("591 完工日期欄位無法核對，請在網站確認。");
            // Converts to the ROC calendar (year minus 1911): 2015-03-09 fills 104, 3 and 9.
            int[] values = [date.Year - 1911, date.Month, date.Day];
            for (var i = 0; i < values.Length; i++)
                await fill(spins.Nth(i), values[i].ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// The guard checks cancellation and, on 591, that the form still matches the sale selection.
    /// On 591 the layout column must start empty. Housing photos upload first (all photos in order
    /// when no sections exist), then the single layout photo. Each upload returns the updated list
    /// of received sources. Returns the 591 receipts and the received sources in upload order.
    /// </summary>
    internal static async Task<(Portal591StagedPhoto[], string[])> UploadPhotosAsync(IPage page,
        PortalDraftPlan plan, CancellationToken ct)
    {
        var selection = plan.Identity.Portal == PropertyPortal.Sale591
            ? Portal591SaleSelection.FromFacts(plan.Facts) : null;
        void guard()
        {
            ct.ThrowIfCancellationRequested();
            if (selection is not null) selection.RequireMatchingForm(page.Url);
            else RequireCreationPage(page.Url, plan.Identity.Portal);
        }
        if (plan.Identity.Portal == PropertyPortal.Sale591)
        {
            var receipts = new List<Portal591StagedPhoto>();
            var received = Array.Empty<string>();
            var layoutIndex = plan.PhotoSections?.LayoutIndex;
            if ((await Read591LayoutPhotosAsync(page, layoutIndex is not null)).Length > 0)
                throw new NeedsUserException("591 格局圖欄已有照片，請核對本次新建物件。");
            foreach (var index in plan.PhotoSections?.HousingIndexes
                ?? Enumerable.Range(0, plan.Photos.Length))
                received = await Portal591EditorWriter.UploadFormPhotoAsync(page, plan.Photos[index],
                    received, ct, receipts, guard, () => Read591PhotosAsync(page, waitForThumbnails: false));
            if (layoutIndex is { } layout)
                received = await Portal591EditorWriter.UploadFormPhotoAsync(page, plan.Photos[layout],
                    received, ct, receipts, guard,
                    async () => [.. await Read591PhotosAsync(page), .. await Read591LayoutPhotosAsync(page, true)],
                    layout: true);
            return (receipts.ToArray(), received);
        }
        // Rakuya needs sections because its housing and layout photos go to separate file inputs.
        var sections = plan.PhotoSections ?? throw new InvalidOperationException("樂屋照片尚未分區。");
        var uploaded = new List<string>();
        foreach (var (section, indexes) in new[] { ("surface_image_input", sections.HousingIndexes),
            ("layout_image_input", sections.LayoutIndex is { } x ? [x] : Array.Empty<int>()) })
        {
            guard();
            var input = page.Locator($"input#{section}[type=file]");
            var received = await ReadRakuyaPhotosAsync(page, section);
            // Each section must start empty. A section with photos to upload must also have
            // exactly one enabled file input.
            if (received.Length > 0 || indexes.Length > 0 &&
                (await input.CountAsync() != 1 || !await input.IsEnabledAsync()))
                throw new NeedsUserException("照片區已有其他內容或無法核對上傳欄位，請查看網站。");
            foreach (var index in indexes)
            {
                var photo = plan.Photos[index];
                var bytes = await File.ReadAllBytesAsync(photo.Path, ct);
                // Re-hashes the file just before upload. Convert.ToHexString yields uppercase hex
                // and the comparison is ordinal, so the stored Sha256 must also be uppercase.
                if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)) != photo.Sha256)
                    throw new InvalidDataException("照片已改變，請重新核對物件。");
                guard();
                await input.SetInputFilesAsync(new FilePayload
                {
                    Name = Path.GetFileName(photo.Path),
                    MimeType = Path.GetExtension(photo.Path).Equals(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg",
                    Buffer = bytes,
                });
                // Polls every 250 ms for up to 45 seconds until exactly one new loaded image
                // appears after the earlier ones, served over https from static.rakuya.com.tw.
                var started = DateTimeOffset.UtcNow;
                var completed = false;
                while (DateTimeOffset.UtcNow - started < TimeSpan.FromSeconds(45))
                {
                    guard();
                    var afterSelection = await ReadRakuyaPhotosAsync(page, section);
                    // More than one new image, or any change to the earlier ones, means the order
                    // can no longer be trusted.
                    if (afterSelection.Length > received.Length + 1 ||
                        !afterSelection.Take(received.Length).SequenceEqual(received, StringComparer.Ordinal))
                        throw new NeedsUserException("樂屋照片順序已變更，請先核對這次上拋。");
                    // A source already taken, in this or the other section, is not accepted as the
                    // new upload.
                    if (afterSelection.Length == received.Length + 1 &&
                        Uri.TryCreate(afterSelection[^1], UriKind.Absolute, out var uri) &&
                        uri.Scheme == "https" && uri.Host == "static.rakuya.com.tw" &&
                        uri.IsDefaultPort && uri.UserInfo.Length == 0 &&
                        !uploaded.Contains(afterSelection[^1], StringComparer.Ordinal))
                    { received = afterSelection; uploaded.Add(afterSelection[^1]); completed = true; break; }
                    await Task.Delay(250, ct);
                }
                if (!completed)
                    throw new NeedsUserException("樂屋尚未確認這張照片上傳成功，請先查證這次結果。");
            }
        }
        // Rakuya returns no receipts, only the sources: surface photos, then the layout photo.
        return ([], uploaded.ToArray());
    }

    /// <summary>
    /// Waits up to 15 seconds for the 確認修改 button, then polls every 250 ms until the title,
    /// description and address are non-empty and the photo counts match. The price must also be
    /// positive, whole in yuan and within long range. For example, 1288.5 萬 returns 12,885,000,
    /// while 0.00001 萬 would be 0.1 yuan, so the loop keeps waiting until the deadline.
    /// </summary>
    internal static async Task<Saved591> ReadSaved591Async(IPage page, string id, int expectedPhotos,
        CancellationToken ct, bool expectLayout = false)
    {
        Portal591EditorReader.RequireUrl(page.Url, id);
        var confirm = page.GetByRole(AriaRole.Button,
            new() { Name = "確認修改", Exact = true }).Filter(new() { Visible = true });
        await confirm.WaitForAsync(new() { Timeout = 15_000 }).WaitAsync(ct);
        var title = await TitleInput(page, true);
        var price = PriceInput(page, true);
        var description = DescriptionInput(page, true);
        // The 20-second deadline starts after the confirm button appears, and is checked after
        // each delay, so the loop body always runs at least once.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(20);
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            Portal591EditorReader.RequireUrl(page.Url, id);
            if (await title.CountAsync() != 1 || await price.CountAsync() != 1 || await description.CountAsync() != 1)
                throw new NeedsUserException("591 保存後的標題、售價或說明欄無法唯一核對。");
            var address = await ReadAddressAsync(page, true);
            var titleValue = await title.InputValueAsync();
            var descriptionValue = await description.InnerTextAsync();
            var staged = await Read591PhotosAsync(page, false, true);
            var layout = await Read591LayoutPhotosAsync(page, expectLayout, false);
            if (titleValue.Trim().Length > 0 && descriptionValue.Trim().Length > 0 &&
                address.Trim().Length > 0 && layout.Length == (expectLayout ? 1 : 0) &&
                staged.Length + layout.Length == expectedPhotos &&
                decimal.TryParse(await price.InputValueAsync(), System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var wan) && wan > 0 && wan <= long.MaxValue / 10_000m && wan * 10_000 == decimal.Truncate(wan * 10_000))
            {
                Portal591EditorReader.RequireUrl(page.Url, id);
                return new(titleValue, (long)(wan * 10_000), address, descriptionValue,
                    [.. staged, .. layout], layout.Length);
            }
            await Task.Delay(250, ct);
            if (DateTimeOffset.UtcNow >= deadline)
                throw new NeedsUserException("591 已送出的新案尚未完整讀回，請查證原結果。");
        }
    }

    /// <summary>
    /// An item yields a source only when it has exactly one fully loaded image; otherwise it yields
    /// "". With waitForThumbnails, any blank makes the whole result empty, so callers never see a
    /// partial list.
    /// </summary>
    internal static async Task<string[]> Read591PhotosAsync(IPage page,
        bool allowLocalPreviews = true, bool waitForThumbnails = false)
    {
        var value = await page.Locator("[data-position='pictures'] .image-sort .wrapper > .image-item:visible")
            .EvaluateAllAsync<string[]>(@"items=>items.map(item=>{const images=item.querySelectorAll('.image-content img');const image=images[0];return images.length===1 && image.complete && image.naturalWidth>0 ? image.currentSrc : '';})");
        if (waitForThumbnails && value.Any(string.IsNullOrEmpty)) return [];
        return Portal591EditorReader.PhotoSources(value, allowLocalPreviews);
    }

    /// <summary>
    /// Counts only preview frames whose id starts with the section name plus "uploaded-" and that
    /// carry the success class; other frames yield "".
    /// </summary>
    private static Task<string[]> ReadRakuyaPhotosAsync(IPage page, string section) =>
        page.Locator($".file-preview-frame[id^='{section}uploaded-']:visible")
            .EvaluateAllAsync<string[]>(@"frames=>frames.map(frame=>{const images=frame.querySelectorAll('img.file-preview-image');const image=images[0];return images.length===1 && frame.classList.contains('file-preview-success') && image.complete && image.naturalWidth>0 ? image.currentSrc : '';})");

    /// <summary>
    /// A missing row is fine when a layout photo is not required; otherwise exactly one row with
    /// the 格局圖 label must exist. More than one image throws, and an image still loading makes the
    /// result empty.
    /// </summary>
    private static async Task<string[]> Read591LayoutPhotosAsync(IPage page, bool required,
        bool allowLocalPreviews = true)
    {
        var row = page.Locator("[data-position='layout-pic']:visible");
        var count = await row.CountAsync();
        if (count == 0 && !required) return [];
        if (count != 1 || await row.GetByText("格局圖", new() { Exact = true }).CountAsync() != 1)
            throw new NeedsUserException("591 格局圖欄位無法核對。");
        var value = await row.Locator(".image-content img:visible")
            .EvaluateAllAsync<string[]>(@"imgs=>imgs.map(i=>i.complete && i.naturalWidth>0 ? i.currentSrc : '')");
        if (value.Length > 1)
            throw new NeedsUserException("591 格局圖欄位多於一張，請核對原物件。");
        if (value.Any(string.IsNullOrEmpty)) return [];
        return Portal591EditorReader.PhotoSources(value, allowLocalPreviews);
    }

    /// <summary>
    /// Fills title, price, building area and description first. On 591 it then sets the service
    /// fee, the fixed sale answers, direction, parking, and either the townhouse or the
    /// single-floor details. The guard re-checks cancellation, the creation URL and the sale
    /// selection before each step.
    /// </summary>
    private static async Task FillAsync(IPage page, PortalDraftPlan plan, CancellationToken ct)
    {
        var is591 = plan.Identity.Portal == PropertyPortal.Sale591;
        var selection = is591 ? Portal591SaleSelection.FromFacts(plan.Facts) : null;
        void guard()
        {
            ct.ThrowIfCancellationRequested();
            RequireCreationPage(page.Url, plan.Identity.Portal);
            selection?.RequireMatchingForm(page.Url);
        }
        // Each input must match exactly one editable element. Tab after filling moves focus away
        // so the form registers the value.
        async Task fill(ILocator input, string value)
        {
            guard();
            if (await input.CountAsync() != 1 || !await input.IsEditableAsync())
                throw new NeedsUserException("網站的表單欄位無法核對。");
            await input.FillAsync(value);
            await input.PressAsync("Tab");
        }
        await fill(await TitleInput(page, is591), plan.Facts.Title);
        // The null-forgiving Value throws InvalidOperationException when the plan has no sale
        // price.
        await fill(PriceInput(page, is591), plan.Facts.SalePriceWan!.Value.ToString(CultureInfo.InvariantCulture));
        if (plan.Facts.BuildingPing is { } ping)
            await fill(page.Locator(is591 ? "[data-position='house_area'] input[role='spinbutton']:visible" : "#totalsize:visible"),
                ping.ToString(CultureInfo.InvariantCulture));
        await fill(DescriptionInput(page, is591), plan.Description);
        if (is591)
        {
            // When the disclosure states no fee preference, the fee radios are left as they are.
            if (Portal591Defaults.BuyerPaysServiceFee(plan.Disclosure) is { } statedFee)
            {
                var fee = (await Portal591EditorWriter.Row(page, "服務費")).GetByRole(AriaRole.Radio,
                    new() { Name = statedFee ? "收取服務費" : "不收服務費", Exact = true });
                guard();
                await FacebookClick.CheckSpacedAsync(fee, null, ct);
            }
            await CheckFixed591SaleFieldsAsync(page, plan.Facts.AdditionalFacts.GetValueOrDefault("房屋現況"),
                fill: true, guard);
            await Check591DirectionAsync(page, plan.Facts.Orientation, true, guard);
            guard();
            // Parking radios and type are set from the facts; the returned choices are not used
            // here.
            await Check591ParkingChoicesAsync(page, plan.Facts, fill: true);
            if (plan.Facts.Template == PropertyTemplate.Townhouse)
                await Fill591TownhouseDetailsAsync(page, plan.Facts, guard, fill);
            else await Check591SingleFloorHomeAsync(page, plan.Facts, fill, guard);
        }
        else await GeneralRakuyaEntrustmentAsync(page, fill: true);
    }

    /// <summary>
    /// Trims, then collapses every whitespace run to one space: "  a \n\t b " becomes "a b".
    /// </summary>
    internal static string CollapsedText(string value) =>
        System.Text.RegularExpressions.Regex.Replace(value.Trim(), "\\s+", " ");

    /// <summary>
    /// Applies NFKC, then removes all whitespace, so "２ ～ ４樓" becomes "2~4樓" before the floor
    /// pattern is matched.
    /// </summary>
    internal static string NormalizedField(string field) =>
        System.Text.RegularExpressions.Regex.Replace(field.Normalize(System.Text.NormalizationForm.FormKC), "\\s+", "");
}
