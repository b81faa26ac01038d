/*
 * Refreshes an imported property draft by reopening its marketplace listing in a browser session,
 * confirming the page shows that listing, and reading its text and photos.
 * RefreshImportedDraftAsync drives the sequence. The listing ID taken from the stored URL gates
 * FindListingTitleAsync, and the title locator it returns anchors ReadDetailsAsync to the right
 * panel and supplies the alt text that ReadPhotosAsync matches. Photos already on the draft are
 * reused; otherwise they are downloaded, re-encoded as JPEG and stored under content-hash names in
 * the workspace. Page text and photo text are combined into facts that replace the draft in the
 * store.
 */
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using RealtorAuto.Core;
using SkiaSharp;
using System.Security.Cryptography;

namespace RealtorAuto.Automation;

public static class MarketplacePropertyImport
{
    /// <summary>
    /// Matches a card caption that starts with a title, then a comma or ideographic comma, then a
    /// dollar or NT$ price. For example, "Cozy flat, NT$ 12,800,000" yields title "Cozy flat" and
    /// price "12,800,000". The lazy title only stops at a comma that is followed by a currency
    /// mark, so commas elsewhere in the title are kept.
    /// </summary>
    internal static readonly Regex Card = new(@"^(?<title>.+?)[、,]\s*(?:NT\s*\$|\$)\s*(?<price>[\d,]+)(?!\d)", RegexOptions.IgnoreCase);
    const string Seller = "https://www.facebook.com/marketplace/you/selling";

    public static async Task RefreshImportedDraftAsync(LocalStore store, FacebookAccount account, PropertyDraft draft, CancellationToken ct)
    {
        // A draft with no listing URL recorded for this account cannot be refreshed, so the method
        // stops before any browser is opened.
        string listingUrl = store.ImportedListingUrl(draft.Id, account.Id)
            ?? throw new InvalidOperationException("原刊登帳號未連接。");
        string listingId = FacebookUrls.ListingId(listingUrl);
        // The session is disposed when the method exits, including when a later step throws.
        await using var session = await BrowserSession.OpenAsync(store, account, true, ct);
        // The stored seller title is preferred over the draft's listing title, and the draft's own
        // title is passed as a further accepted form. Existing original photos are kept as they
        // are, so a refresh does not download them again.
        string expectedTitle = store.ImportedSellerTitle(listingId) ?? draft.Facts.ListingTitle;
        var (facts, photos) = await ReadListingAsync(session, listingUrl, listingId, draft.Facts.ListingTitle,
            draft.Facts.PriceYuan, draft.OriginalPhotos, store.Workspace, ct, expectedTitle, draft.Facts.Title);
        // When no facts can be read, the draft is left unchanged. Otherwise the new draft replaces
        // the old one under its id.
        if (facts != null)
            store.ImportMarketplaceProperty(account.Id, listingId,
                new PropertyDraft { Facts = facts, OriginalPhotos = photos }, out _, expectedProperty: draft.Id);
    }

    /// <summary>
    /// Sweeps the account's "Your listings" page into the properties. Every card whose caption reads
    /// as a title and a price is opened on its own listing page, and its details, photos and photo
    /// text are read as RefreshImportedDraftAsync reads them. A listing already mapped to a property
    /// counts as existing, or as repaired when its missing facts or photos were filled in. The page
    /// is scrolled until its bottom shows; Complete tells whether it was reached.
    /// </summary>
    public static async Task<MarketplaceImportResult> ReadAsync(LocalStore store, FacebookAccount account,
        Action<string> progress, CancellationToken ct)
    {
        await using var session = await BrowserSession.OpenAsync(store, account, true, ct);
        IPage page = session.WorkPage;
        var guard = new HardStopGuard(session);
        progress("正在讀取 " + account.DisplayName + " 的 Marketplace 刊登清單…");
        await page.GotoAsync(Seller, new() { WaitUntil = WaitUntilState.DOMContentLoaded });
        await guard.VerifyAsync(ct);
        var links = page.Locator("a[href*='/marketplace/item/']").Filter(new() { Visible = true });
        var listings = new Dictionary<string, (string Title, long Price)>();
        int skipped = 0, rounds = 0;
        bool complete;
        do
        {
            ct.ThrowIfCancellationRequested();
            var count = await links.CountAsync();
            for (var i = 0; i < count; i++)
            {
                var link = links.Nth(i);
                var href = await link.GetAttributeAsync("href");
                var id = href is null ? null : FacebookUrls.ListingId(new Uri(new Uri(page.Url), href).AbsoluteUri);
                if (id is null || listings.ContainsKey(id)) continue;
                var caption = Card.Match((await link.GetAttributeAsync("aria-label") ?? await link.InnerTextAsync()).Trim());
                if (!caption.Success) { skipped++; continue; }
                listings[id] = (caption.Groups["title"].Value.Trim(), long.Parse(caption.Groups["price"].Value.Replace(",", "")));
            }
            complete = count == 0 || await ScrollInventoryAsync(links.Last, ct);
        } while (!complete && ++rounds < 60);
        int imported = 0, existing = 0, incomplete = 0, withoutPhoto = 0, repairedCount = 0, ambiguous = 0;
        foreach (var (id, (title, price)) in listings)
        {
            progress($"正在讀取「{title}」（{imported + existing + repairedCount + incomplete + ambiguous + 1}／{listings.Count}）…");
            var (facts, photos) = await ReadListingAsync(session, "https://www.facebook.com/marketplace/item/" + id + "/",
                id, title, price, [], store.Workspace, ct, title);
            if (facts is null) { incomplete++; continue; }
            if (photos.Length == 0) withoutPhoto++;
            try
            {
                if (store.ImportMarketplaceProperty(account.Id, id, new PropertyDraft { Facts = facts, OriginalPhotos = photos },
                    out var repaired, sellerTitle: title)) imported++;
                else if (repaired) repairedCount++;
                else existing++;
            }
            catch (MarketplaceImportAmbiguousException) { ambiguous++; }
        }
        return new(imported, existing, skipped, incomplete, withoutPhoto, complete, repairedCount, ambiguous);
    }

    /// <summary>
    /// Opens one listing page behind the hard-stop guard and reads its facts: the title found
    /// among the accepted forms, the details, the photos (kept photos are not downloaded again;
    /// the visible title text is what ReadPhotosAsync matches against image alt text) and the
    /// photos' text. Facts is null when the listing can't be read as a property.
    /// </summary>
    static async Task<(PublicProperty? Facts, string[] Photos)> ReadListingAsync(BrowserSession session, string listingUrl,
        string listingId, string listingTitle, long priceYuan, string[] keptPhotos, string workspace, CancellationToken ct,
        params string[] titles)
    {
        IPage page = session.WorkPage;
        await page.GotoAsync(listingUrl, new() { WaitUntil = WaitUntilState.DOMContentLoaded });
        await new HardStopGuard(session).VerifyAsync(ct);
        var title = await FindListingTitleAsync(page, listingId, titles);
        var (description, details) = await ReadDetailsAsync(page, title);
        var photos = keptPhotos.Length > 0 ? keptPhotos
            : await ReadPhotosAsync(page, session.Context, await title.InnerTextAsync(), workspace, ct);
        return (MarketplaceImportFacts.ReadWithPhotoText(listingTitle, priceYuan, description, listingUrl, details,
            await MarketplacePhotoText.ReadAsync(photos, ct)), photos);
    }

    internal static async Task<ILocator> FindListingTitleAsync(IPage page, string listingId,
        params string[] titles)
    {
        // The page URL must already name the expected listing before the DOM search starts.
        if (string.IsNullOrWhiteSpace(listingId) || !FacebookUrls.IsListing(page.Url)
            || FacebookUrls.ListingId(page.Url) != listingId)
            throw new InvalidDataException("目前頁面的編號與原刊登不符。");
        // Polls every 200 ms for up to 8 seconds. Visible dialogs are searched first, and main
        // regions only when no dialog is open. Texts are NFKC-normalized and whitespace-collapsed
        // before they are compared. Candidates are skipped when they sit after the first seller or
        // recommendation heading, inside links, navigation or hidden areas, or under an aria-label
        // section named like those headings. The match is returned as an nth-child path from html,
        // together with its rendered text.
        var result = await page.WaitForFunctionAsync(@"({listingId,titles})=>{
  if(location.pathname.replace(/\/$/,'')!=='/marketplace/item/'+listingId)return false;
  const normalize=s=>s.normalize('NFKC').replace(/\s+/gu,' ').replace(/\s*\|\s*/g,'|').trim();
  const expected=new Set(titles.filter(Boolean).map(normalize));
  const visible=e=>e.getClientRects().length && getComputedStyle(e).visibility!=='hidden';
  const outside='aside,nav,[role=navigation],[role=complementary],[aria-hidden=true]';
  const boundary=/^(?:賣家資訊|賣家詳細資料|賣家資料|為你推薦|相關商品|推薦商品|你可能也會喜歡|Seller information|Seller details|Related listings|Similar listings|Recommended for you|Today's picks)$/i;
  const dialogs=[...document.querySelectorAll('[role=dialog]')].filter(visible);
  const roots=dialogs.length?dialogs:[...document.querySelectorAll('main,[role=main]')].filter(visible);
  for(const root of roots){
    const elements=[...root.querySelectorAll('h1,h2,h3,[role=heading],strong,span,div,p')];
    const stop=elements.find(e=>!e.children.length && boundary.test(e.textContent.trim()) && !e.closest(outside) && visible(e));
    for(const el of elements){
      if(!expected.has(normalize(el.textContent)) || el.closest(outside) || !visible(el))continue;
      if(stop && (stop.compareDocumentPosition(el)&Node.DOCUMENT_POSITION_FOLLOWING))continue;
      if(el.closest('a[href],[role=link]') || el.querySelector('a[href],[role=link],'+outside))continue;
      if(el.children.length && !el.matches('h1,h2,h3,[role=heading],strong,span'))continue;
      let section=el.closest('[aria-label]');
      while(section && section!==root && !boundary.test(section.getAttribute('aria-label').trim()))
        section=section.parentElement?.closest('[aria-label]');
      if(section && boundary.test(section.getAttribute('aria-label').trim()))continue;
      const displayed=el.innerText.trim();
      if(!expected.has(normalize(displayed)))continue;
      const path=[];
      for(let node=el;node && node!==document.documentElement;node=node.parentElement)
        path.unshift(':nth-child('+([].indexOf.call(node.parentElement.children,node)+1)+')');
      return {selector:'html > '+path.join(' > '),displayed};
    }
  }
  return false;
}",
            new { listingId, titles }, new() { Timeout = 8000, PollingInterval = 200 });
        try
        {
            string selector = await result.EvaluateAsync<string>("r=>r.selector");
            string displayed = await result.EvaluateAsync<string>("r=>r.displayed");
            // The page can navigate on its own while the function polls, so the listing ID is
            // checked again after the match.
            if (FacebookUrls.ListingId(page.Url) != listingId)
                throw new InvalidDataException("讀取期間原刊登頁面已變更。");
            // The exact-text filter makes the locator match nothing if the nth-child path later
            // points at a different element. Regex.Escape keeps characters in the title literal.
            return page.Locator(selector).Filter(new() { Visible = true,
                HasTextRegex = new("^" + Regex.Escape(displayed) + "$") });
        }
        finally { await result.DisposeAsync(); }
    }

    internal static async Task<(string Description, string Details)> ReadDetailsAsync(IPage page, ILocator title)
    {
        // Takes the nearest dialog or main ancestor of the title, and falls back to the whole body
        // when there is none.
        var panel = title.Locator("xpath=ancestor::*[@role='dialog' or @role='main' or self::main][1]");
        if (await panel.CountAsync() == 0) panel = page.Locator("body");
        try
        {
            // Waits briefly for a description or details label to render. A timeout is ignored
            // because some listings have none of these labels.
            await panel.GetByText(new Regex("商品說明|商品描述|詳細資料|房屋詳細|商品詳情|房源|說明|描述|狀況|Condition|Description|Details|臥室|建坪|衛浴",
                RegexOptions.IgnoreCase)).First.WaitForAsync(new() { Timeout = 3000 });
        }
        catch (TimeoutException) { }
        var seeMore = panel.GetByRole(AriaRole.Button, new() { NameRegex = FacebookUi.Names("查看更多", "顯示更多", "See more") });
        foreach (var button in await seeMore.AllAsync())
        {
            // Only expands a See more button that belongs to the description. The script walks up
            // from the button and stops at seller or recommendation text. If no ancestor shows a
            // heading, it checks the text that comes before the button in its section.
            if (await button.IsVisibleAsync() && await button.EvaluateAsync<bool>(
                @"(button,descriptionLabels)=>{
  const heading=new RegExp('(?:^|\\n)\\s*(?:'+descriptionLabels+'|詳細資料|狀況|Details|Condition)\\s*(?:[：:]|\\n|$)','i');
  const seller=/賣家資訊|賣家資料|賣家詳細資料|為你推薦|相關商品|推薦商品|Seller information|Seller details|Related listings|Similar listings/i;
  for(let el=button.parentElement;el && !el.matches('main,body,[role=main],[role=dialog]');el=el.parentElement){
    const t=el.innerText || '';
    if(seller.test(t))break;
    if(heading.test(t)||/【(?:地址|格局|建物登記)】/.test(t))return true;
  }
  const section=button.closest('main,[role=main],[role=dialog]') || document.body;
  const range=document.createRange();
  range.selectNodeContents(section);range.setEndBefore(button);
  const walker=document.createTreeWalker(range.cloneContents(),NodeFilter.SHOW_TEXT);
  const parts=[];
  while(walker.nextNode())parts.push(walker.currentNode.textContent.trim());
  const before=parts.join('\n');
  return (heading.test(before)||/【建物登記】/.test(before)) && !seller.test(before);
}", "商品說明|商品描述|房源描述|詳細描述|賣家說明|賣家描述|描述|說明|Description"))
            {
                // The element handle is taken before the click, so the wait watches the same node.
                // The wait ends when the node is removed or hidden, marked expanded, or relabelled
                // as see less.
                var handle = await button.ElementHandleAsync();
                await FacebookClick.ClickFacebookAsync(button);
                await page.WaitForFunctionAsync(@"el=>!el || !el.isConnected || !el.getClientRects().length || el.getAttribute('aria-expanded')==='true' ||
  /較少|收起|see less/i.test(el.innerText+' '+(el.getAttribute('aria-label')||''))", handle,
                    new() { Timeout = 6000 });
                // Only the first qualifying button is clicked.
                break;
            }
        }
        string raw = await title.InnerTextAsync();
        // Flattens the panel into text lines and adds aria-labels that name property fields. The
        // result runs from the title line to the first seller, recommendation or location marker.
        // If the title line is not found, it starts at the first line.
        string panelText = await panel.EvaluateAsync<string>(
            @"(root,title)=>{
  // Some rows expose both the label and its value only to accessibility APIs.
  const lines=[];
  function visit(el){
    if(!el.getClientRects().length || el.hidden || el.matches('nav,aside,script,style,[hidden],[aria-hidden=true],[role=navigation]'))return;
    const label=el.getAttribute('aria-label') || '';
    if(label && /建坪|地坪|坪數|面積|登記坪數|格局|臥室|衛浴|樓層|房屋類型|物件類型|地址|屋齡|完工|竣工|建築完成|朝向|坐向|座向|管理費|車位|社區名稱|建物結構|bedrooms?|bathrooms?|sq\.?\s*ft/i.test(label))lines.push(label);
    if(!el.children.length){const t=(el.innerText||'').trim();if(t)lines.push(...t.split(/\r?\n/));return;}
    for(const child of el.childNodes){
      if(child.nodeType===1)visit(child);
      else if(child.nodeType===3 && child.textContent.trim())lines.push(child.textContent.trim());
    }
  }
  visit(root);
  const start=lines.findIndex(v=>v===title);
  const end=/^(?:賣家資訊|賣家資料|賣家詳細資料|賣家評分|Seller information|Seller details|相關商品|為你推薦|你可能也會喜歡|推薦商品|Similar listings|Related listings|Today's picks|Sponsored|贊助|商品位置|刊登地點|傳送訊息給賣家)$/i;
  const body=lines.slice(Math.max(0,start));
  const stop=body.findIndex(v=>end.test(v));
  const visible=stop<0?body:body.slice(0,stop);
  return visible.join('\n');
}", raw);
        Match stateMatch = Regex.Match(panelText, @"^[ \t]*(?:商品狀況|狀況|Condition)(?=$|[：:\t ])[ \t：:]*",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        // When a condition row exists, everything before it is dropped, including the title line.
        string stateRest = stateMatch.Success ? panelText[(stateMatch.Index + stateMatch.Length)..].Trim() : panelText;
        // Removes the condition value, and an optional dashed note on the same line, such as "二手"
        // or "Used - good".
        if (stateMatch.Success) stateRest = Regex.Replace(stateRest,
            @"\A(?:二手|全新|新品|Used|New)(?:[ \t]*[-－–—][ \t]*[^\n]*)?(?=\n|$)\s*", "", RegexOptions.IgnoreCase);
        Match match = Regex.Match(stateRest, @"^[ \t]*(?:商品說明|商品描述|房源描述|詳細描述|賣家說明|賣家描述|描述|說明|Description)(?=$|[：:\t ])[ \t：:]*",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        Match factsMatch = Regex.Match(stateRest, @"^[ \t・•◆◇▪]*(?:(?:【|\[)\s*(?:物件地址|房屋地址|地址|總價|售價|建坪|地坪|租金|格局|屋齡|坐向|朝向|座向|建物登記|土地登記|建築完成日期|建築完工日期|完工日期|竣工日期)\s*[】\]]|(?:物件地址|房屋地址|地址|總價|售價|建坪|地坪|租金|格局|屋齡|坐向|朝向|座向|建物登記|土地登記|建築完成日期|建築完工日期|完工日期|竣工日期)\s*[:：]|(?:建坪|地坪|屋齡)[ \t]*約\s*\d)",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        // Chooses how to cut out the description. Example: for "Title\n狀況\n二手\n說明\n三房兩廳", the
        // condition row and "二手" are removed and the "說明" label is stripped, leaving "三房兩廳".
        // Without a condition row, the text after the first description label is used. Failing
        // that, the text from the first fact-style line (such as "【地址】" or "建坪：") is used.
        // Otherwise the description is empty.
        string description = stateMatch.Success
            ? Regex.Replace(stateRest, @"^[ \t]*(?:商品說明|商品描述|房源描述|詳細描述|賣家說明|賣家描述|描述|說明|Description)(?=$|[：:\t ])[ \t：:]*", "", RegexOptions.IgnoreCase | RegexOptions.Multiline).Trim()
            : match.Success ? stateRest[(match.Index + match.Length)..].Trim()
            : factsMatch.Success ? stateRest[factsMatch.Index..].Trim()
            : "";
        // Cuts off a trailing location or message-seller section.
        description = Regex.Split(description,
            @"\n(?:商品位置|刊登地點|Location|地圖位置|傳送訊息給賣家)(?:\n|$)",
            RegexOptions.IgnoreCase | RegexOptions.Multiline)[0].Trim();
        // Rejects text that still ends with a See more prompt. It also rejects an empty
        // description when a condition row was found, or when the panel shows no numeric area,
        // bedroom or bathroom value. In all these cases the caller is asked to retry later rather
        // than save partial facts.
        if (Regex.IsMatch(description, @"(?:^|\n)(?:查看更多|顯示更多|See more)\s*$",
                RegexOptions.IgnoreCase | RegexOptions.Multiline)
            || (description.Length == 0
                && (stateMatch.Success || !Regex.IsMatch(panelText, @"(?:建物面積|建物登記|建坪|臥室數?|衛浴數?|Bedrooms?|Bathrooms?)\s*[:：]?\s*[\d.]+",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline))))
            throw new InvalidDataException("尚未讀到這筆刊登的完整物件介紹，請稍後再匯入。");
        return (description, panelText);
    }

    /// <summary>
    /// Scrolls the nearest ancestor whose overflowY is auto, scroll or overlay and whose content is
    /// taller than its box by more than 2 px. It falls back to the document scroller. It returns
    /// true only when the bottom is within 3 px and no busy or progress indicator is visible.
    /// </summary>
    internal static Task<bool> ScrollInventoryAsync(ILocator lastCard, CancellationToken ct = default) =>
        FacebookClick.SpacedResultAsync(() => lastCard.EvaluateAsync<bool>(@"card=>{
  card.scrollIntoView({block:""end"",inline:""nearest"",behavior:""instant""});
  let pane=card.parentElement;
  while(pane && !(pane.scrollHeight>pane.clientHeight+2 && /auto|scroll|overlay/.test(getComputedStyle(pane).overflowY))) pane=pane.parentElement;
  pane=pane || document.scrollingElement;
  if(!pane) return false;
  pane.scrollTo({top:pane.scrollHeight,behavior:""instant""});
  const visible=e=>e.getClientRects().length && getComputedStyle(e).visibility!==""hidden"";
  const loading=[...pane.querySelectorAll('[aria-busy=""true""],[role=""progressbar""]')].some(visible);
  return !loading && pane.scrollTop+pane.clientHeight>=pane.scrollHeight-3;
}"), ct);

    internal static async Task<string[]> ReadPhotosAsync(IPage page, IBrowserContext context, string title, string workspace, CancellationToken ct)
    {
        // Starts with the og:image URL, then adds images in main or dialog regions whose alt text
        // contains the title or a listing-photo label. Results are deduplicated and capped at 30.
        string[] sources = await page.EvaluateAsync<string[]>(@"title=>{
  const photos=[document.querySelector('meta[property=""og:image""]')?.content];
  for(const img of document.querySelectorAll('main img,[role=""main""] img,[role=""dialog""] img')){
    const alt=img.alt||'';
    if(alt.includes(title)||/商品相片|商品照片|listing photo|product image/i.test(alt)) photos.push(img.currentSrc||img.src);
  }
  return [...new Set(photos.filter(Boolean))].slice(0,30);
}", title);
        string folder = Path.Combine(workspace, "imported-photos", "marketplace");
        Directory.CreateDirectory(folder);
        var paths = new List<string>();
        foreach (string source in sources)
        {
            ct.ThrowIfCancellationRequested();
            // Accepts only https URLs on fbcdn.net subdomains at the default port.
            if (!Uri.TryCreate(source, UriKind.Absolute, out var uri) || uri.Scheme != "https"
                || !uri.Host.EndsWith(".fbcdn.net", StringComparison.OrdinalIgnoreCase)
                || !uri.IsDefaultPort) continue;
            // With redirects disabled, the fetched URL stays on the host that was just checked.
            await using var response = await context.APIRequest.GetAsync(uri.AbsoluteUri, new() {  MaxRedirects = 0, Timeout = 10000 });
            // Skips responses that are not images, or that declare more than 20 MiB.
            if (!response.Ok || !response.Headers.TryGetValue("content-type", out string content)
                || !content.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                || response.Headers.TryGetValue("content-length", out string length)
                && long.TryParse(length, out long bytes) && bytes > 20971520) continue;
            byte[] original = await response.BodyAsync();
            // The length is checked again because the content-length header may be missing or
            // wrong.
            if (original.Length == 0 || original.Length > 20971520) continue;
            using var data = SKData.CreateCopy(original);
            using var codec = SKCodec.Create(data);
            // Rejects images over 60 million pixels before decoding, and images under 150 px on
            // either side. The long cast keeps the product from overflowing int, as with 50000 by
            // 50000.
            if (codec is null || (long)codec.Info.Width * codec.Info.Height >
                    60_000_000 || codec.Info.Width < 150 || codec.Info.Height < 150) continue;
            using var bitmap = SKBitmap.Decode(codec);
            if (bitmap is null) continue;
            using var image = SKImage.FromBitmap(bitmap);
            using var encoded = image.Encode(SKEncodedImageFormat.Jpeg, 92);
            byte[] jpg = encoded.ToArray();
            // Naming the file by the SHA-256 of the JPEG bytes stores identical images only once.
            string name = Convert.ToHexString(SHA256.HashData(jpg)) + ".jpg";
            string path = Path.Combine(folder, name);
            if (!File.Exists(path))
            {
                // The bytes are written to a uniquely named temporary file and then moved, so the
                // final path never holds a partial image. The finally block removes the temporary
                // file if the move did not happen.
                string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    await File.WriteAllBytesAsync(temporaryPath, jpg, ct);
                    File.Move(temporaryPath, path, true);
                }
                finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
            }
            // Two sources that encode to the same bytes add only one path.
            if (!paths.Contains(path)) paths.Add(path);
        }
        return paths.ToArray();
    }
}
