/*
 * Drives a listing-deletion dialog in a browser page through Playwright. SelectAsync maps each
 * visible checkbox to one place, either the original Marketplace listing or a group copy, ticks
 * only the intended places, and then calls VerifyAsync, which re-reads the scope and compares it
 * with Facebook's own count. SubmitAsync installs a page-side MutationObserver under a fresh key,
 * arms it just before clicking delete, and records which selected places later notices confirm.
 * For a single Marketplace deletion, a GraphQL reply naming the listing id counts as proof
 * instead. Any ambiguity throws NeedsUserException, so the item is left for a person.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using RealtorAuto.Core;
using static RealtorAuto.Automation.FacebookUi;

namespace RealtorAuto.Automation;

/// <summary>Bounded selection and proof for Facebook's Marketplace/group deletion dialog.</summary>
internal sealed class FacebookDeletionDialog
{
    /// <summary>
    /// Matches wording that says the deletion is from Marketplace only, in Chinese or English; it
    /// counts only together with IncludesOtherPlaces being false, so a caption that also mentions
    /// groups or other places is rejected.
    /// </summary>
    private static readonly Regex OnlyMarketplace = new("(?:只|僅)(?:從|在)\\s*Marketplace\\s*(?:上)?(?:刪除|移除)|(?:delete|remove).{0,30}(?:only from Marketplace|from Marketplace only)", RegexOptions.IgnoreCase);
    /// <summary>
    /// Must match the dialog text whenever checkboxes are present; the bounded gaps such as .{0,12}
    /// keep unrelated words that sit far apart from combining into a match.
    /// </summary>
    private static readonly Regex PlacementHeading = new("(?:刪除|移除).{0,12}(?:刊登位置|上架位置|刊登地點|選取的位置)|(?:選擇|選取).{0,16}(?:位置|地點).{0,8}(?:刪除|移除)|(?:選擇|選取).{0,12}(?:刪除|移除).{0,8}(?:位置|地點)|(?:delete|remove).{0,25}(?:locations|places)|(?:choose|select).{0,20}(?:locations|places)", RegexOptions.IgnoreCase);
    /// <summary>
    /// Only visible checkboxes are read here; hidden or checked-but-invisible ones are caught
    /// separately by ValidateDialogAsync.
    /// </summary>
    private const string Boxes = "input[type=checkbox]:visible,[role=checkbox]:visible";

    private readonly ILocator dialog;
    private readonly string expectedListingId;
    private readonly bool wholeListing;
    private readonly string? sellerTitle;
    private readonly string? snapshotTitle;
    private readonly long? price;
    /// <summary>
    /// Caller-supplied check whose result is the last gate for accepting the title-less
    /// confirmation text.
    /// </summary>
    private readonly Func<Task<bool>>? sellerRowStillBound;
    private readonly bool marketplaceRenewal;

    /// <summary>
    /// When whole is true every listed place is deleted; when it is false, only the row whose
    /// GroupId is null (the original Marketplace listing) stays checked.
    /// </summary>
    public FacebookDeletionDialog(ILocator dialog, string listingId, bool whole, string? sellerTitle = null, string? snapshotTitle = null, long? price = null, Func<Task<bool>>? singleBoundSellerRow = null, bool marketplaceRenewal = false) =>
        (this.dialog, expectedListingId, wholeListing, this.sellerTitle, this.snapshotTitle, this.price, sellerRowStillBound, this.marketplaceRenewal) = (dialog, listingId, whole, sellerTitle, snapshotTitle, price, singleBoundSellerRow, marketplaceRenewal);

    private static bool IncludesOtherPlaces(string text) => Regex.IsMatch(text, "社團|其他位置|所有位置|其他商品|其他地方|groups?|other places|all locations", RegexOptions.IgnoreCase);
    private async Task ValidateDialogAsync()
    {
        // The script flags four cases: a checked checkbox with no layout box, a mixed-state
        // checkbox that is not a select-all master, an aria-setsize or aria-rowcount above the
        // checkbox count or below zero, and an item link whose path differs from this listing. For
        // example, aria-setsize 5 with 3 checkboxes means the list has not fully loaded.
        var invalid = await dialog.EvaluateAsync<bool>(@"(root,id)=>{
  const boxes=[...root.querySelectorAll('input[type=checkbox],[role=checkbox]')];
  if(boxes.some(e=>(!e.getClientRects().length && (e.checked||e.getAttribute('aria-checked')==='true')) || e.getAttribute('aria-checked')==='mixed' && !/全選|select all/i.test(e.innerText+' '+e.getAttribute('aria-label'))))return true;
  if([...root.querySelectorAll('[aria-setsize],[aria-rowcount]')].some(e=>[e.getAttribute('aria-setsize'),e.getAttribute('aria-rowcount')].some(n=>n && (+n>boxes.length || +n<0))))return true;
  return [...root.querySelectorAll('a[href*=""/marketplace/item/""]')].some(a=>new URL(a.href).pathname.replace(/\/$/,'')!='/marketplace/item/'+id);
}", expectedListingId);
        if (invalid) throw new NeedsUserException("有其他商品、隱藏的勾選位置或未載完的清單，已保留待清理。");
    }
    /// <summary>
    /// Returns one Entry per selectable place, after validating the whole dialog first so hidden or
    /// foreign rows stop the run before any checkbox is touched.
    /// </summary>
    private async Task<List<Entry>> ReadScopeAsync()
    {
        await ValidateDialogAsync();
        var boxes = dialog.Locator(Boxes);
        var entries = new List<Entry>();
        foreach (var box in await boxes.AllAsync())
        {
            // Each checkbox is mapped to the links of the smallest container
            // that holds only this one visible checkbox; "Select all" masters
            // are skipped.
            var context = await box.EvaluateAsync<string[]>(@"e=>{
  for(let n=e;n&&!n.matches('[role=dialog]');n=n.parentElement){
    const checks=[...(n.matches('input[type=checkbox],[role=checkbox]')?[n]:[]),...n.querySelectorAll('input[type=checkbox],[role=checkbox]')].filter(c=>c.getClientRects().length);
    if(checks.length!==1)break;
    const links=[...n.querySelectorAll('a[href]')].filter(a=>a.getClientRects().length).map(a=>a.href);
    if(links.length)return [(n.innerText||'').trim(),...new Set(links)];
    if(n.matches('label,[role=row],li') && /^(Marketplace)$/i.test((n.innerText||'').trim()))return ['Marketplace'];
  }
  return [e.getAttribute('aria-label')||e.labels?.[0]?.innerText||''];
}", null);
            // context[0] is the container text or the checkbox label; any further elements are
            // that container's distinct link URLs.
            var name = context[0].Trim();
            if (Regex.IsMatch(name, "^(?:全選|選擇全部|Select all)$", RegexOptions.IgnoreCase)) continue;
            // A null GroupId stands for the original Marketplace listing; a non-null PostUrl marks
            // a specific group post.
            HashSet<(string? GroupId, string? PostUrl)> targets = [];
            foreach (var url in context[1..])
            {
                // Parse is called only as a validator; its ArgumentException means the link is not
                // a recognized URL.
                try { FacebookUrls.Parse(url); }
                catch (ArgumentException) { throw new NeedsUserException("刊登位置含有無法辨識的連結。"); }
                var id = FacebookUrls.ListingId(url);
                if (id is not null)
                {
                    // Facebook frequently lists a marketplace location by using
                    // the exact listing URL; only another listing invalidates it.
                    if (id != expectedListingId) throw new NeedsUserException("刪除畫面包含另一筆商品，已停止這筆操作。");
                    targets.Add((null, null));
                    continue;
                }
                var post = FacebookUrls.GroupPost(url);
                // The post URL is rebuilt in one fixed form, so places compare equal even when
                // Facebook shows the same post through different URL variants.
                if (post is not null) targets.Add((post.Value.GroupId, $"https://www.facebook.com/groups/{post.Value.GroupId}/posts/{post.Value.PostId}/"));
                else if (FacebookUrls.GroupId(url) is { } groupId) targets.Add((groupId, null));
                else throw new NeedsUserException("刊登位置的網址無法對應至原商品或社團。");
            }
            // Covers a plain "Marketplace" row that carries no links at all.
            if (targets.Count == 0 && name.Equals("Marketplace", StringComparison.OrdinalIgnoreCase)) targets.Add((null, null));
            // A row must map to exactly one group id (or to the listing) and to at most one post
            // URL. Links to group A and to its post 7 give {(A,null),(A,post)}, which is accepted;
            // links to groups A and B are rejected. A row with no targets has zero distinct ids
            // and also fails.
            if (targets.Select(l => l.GroupId).Distinct().Count() != 1 || targets.Count(l => l.PostUrl is not null) > 1) throw new NeedsUserException("刪除畫面的位置無法唯一辨識，已保留待清理。");
            // Prefers the target that carries a post URL, so (A, post) wins over (A, null).
            var place = targets.OrderByDescending(l => l.PostUrl is not null).First();
            var disabled = await box.IsDisabledAsync();
            // A disabled row is still kept when it is already checked; an
            // unchecked disabled row is left out of the scope.
            if (disabled) disabled = !await box.IsCheckedAsync();
            if (!disabled) entries.Add(new Entry(box, new DeletionPlace(place.GroupId, place.PostUrl, name)));
        }
        // Requires exactly one Marketplace entry and no two entries sharing a group id; two rows
        // for the same group throw, as does a dialog with no Marketplace row.
        if (entries.Count(entry => entry.Place.GroupId is null) != 1 || entries.Select(entry => entry.Place.GroupId).Distinct().Count() != entries.Count) throw new NeedsUserException("刪除清單缺少唯一的 Marketplace 原刊登或含重複位置。");
        return entries;
    }
    /// <summary>
    /// Accepts the text in one of three ways: an explicit Marketplace-only caption; the bare
    /// title-less confirmation backed by runtime checks; or the confirmation that names this
    /// listing's title and price.
    /// </summary>
    private async Task<bool> ConfirmsOriginalOnlyAsync(string text)
    {
        if (OnlyMarketplace.IsMatch(text) && !IncludesOtherPlaces(text)) return true;
        // The two stricter forms need whole-listing mode and all of price and both titles.
        if (!wholeListing || price is null || sellerTitle is null || snapshotTitle is null) return false;
        var normalized = NormalizeDeletionText(text);
        // Whitespace is collapsed before comparing, and both button orders are accepted.
        if (normalized is "刪除商品 確定要刪除此商品？ 取消 刪除" or "刪除商品 確定要刪除此商品？ 刪除 取消")
            // The title-less confirmation is accepted only when it is the single
            // visible dialog with exactly one cancel and one delete button, and
            // the caller confirms that the seller row is still bound.
            return sellerRowStillBound is not null &&
                await dialog.Page.GetByRole(AriaRole.Dialog).Filter(new() { Visible = true }).CountAsync() == 1 &&
                await dialog.GetByRole(AriaRole.Button, new() { Name = "取消", Exact = true }).CountAsync() == 1 &&
                await dialog.GetByRole(AriaRole.Button, new() { Name = "刪除", Exact = true }).CountAsync() == 1 &&
                await sellerRowStillBound();
        var heading = dialog.GetByRole(AriaRole.Heading, new() { Name = "確定要刪除此商品？", Exact = true });
        if (await heading.CountAsync() != 1 || !await heading.IsVisibleAsync()) return false;
        // Invariant culture fixes the grouping; a price of 12500 becomes "12,500", so the text
        // must read "NT$12,500".
        var amount = price.Value.ToString("N0", CultureInfo.InvariantCulture);
        foreach (var title in new[] { sellerTitle, snapshotTitle })
        {
            // The whole normalized dialog text must equal this string, so any extra line, such as
            // another item or group, makes the comparison fail.
            var expected = $"刪除商品 確定要刪除此商品？ {title} NT${amount} 取消 刪除";
            if (normalized == NormalizeDeletionText(expected)) return true;
        }
        return false;
    }
    public async Task<DeletionPlace[]> SelectAsync()
    {
        var text = await dialog.InnerTextAsync();
        var all = await dialog.Locator(Boxes).CountAsync();
        // With no checkboxes, only the original-only confirmation can justify a deletion scope.
        if (all == 0)
        {
            // For a one-location Marketplace listing, the original option is the
            // whole listing and Facebook may omit both checkboxes and the caption.
            await ValidateDialogAsync();
            if (!await ConfirmsOriginalOnlyAsync(text)) throw new NeedsUserException("Facebook 沒有列出可確認的刪除位置，已保留待清理。");
            return [new DeletionPlace(null, null, "Marketplace")];
        }
        // The placement heading is required before any row is read, so an unrelated dialog with
        // checkboxes is never touched.
        if (!PlacementHeading.IsMatch(text)) throw new NeedsUserException("無法確認目前是這筆刊登的位置刪除畫面。");
        var entries = await ReadScopeAsync();
        foreach (var row in entries)
        {
            // In whole mode every row is wanted; otherwise only the Marketplace row.
            var wanted = wholeListing || row.Place.GroupId is null;
            var box = row.Box;
            var checkedNow = await box.IsCheckedAsync();
            if (checkedNow != wanted)
            {
                // ReadScopeAsync already dropped unchecked disabled rows, so this fires for a
                // disabled row whose checked state differs from what is wanted.
                if (await box.IsDisabledAsync()) throw new NeedsUserException("無法限定所選刪除範圍。");
                await FacebookClick.ClickFacebookAsync(box);
            }
        }
        // Built by the same rule as wanted; VerifyAsync then re-reads the dialog to confirm the
        // clicks actually took effect.
        var expected = entries.Where(e => wholeListing || e.Place.GroupId is null).Select(e => e.Place).ToArray();
        await VerifyAsync(expected);
        return expected;
    }
    /// <summary>
    /// Re-reads the dialog from scratch each time, so calling it again just before submission
    /// detects any change made since SelectAsync.
    /// </summary>
    public async Task VerifyAsync(DeletionPlace[] expected)
    {
        if (await dialog.Locator(Boxes).CountAsync() == 0)
        {
            // Without checkboxes, only the original Marketplace listing can be
            // confirmed, and only by an original-only confirmation.
            await ValidateDialogAsync();
            var current = await dialog.InnerTextAsync();
            // Only a scope consisting of the single Marketplace place can pass without checkboxes.
            if (expected.Length is 1 && expected[0].GroupId is null && await ConfirmsOriginalOnlyAsync(current)) return;
            throw new NeedsUserException("送出前刪除範圍已變更。");
        }
        var selected = new List<DeletionPlace>();
        // ReadScopeAsync re-runs validation and rebuilds each place, so the set comparison below
        // uses fresh DeletionPlace values.
        foreach (var row in await ReadScopeAsync()) if (await row.Box.IsCheckedAsync()) selected.Add(row.Place);
        var body = await dialog.InnerTextAsync();
        // Captures Facebook's count of selected places; "已選取 2 個" or "2 locations selected" both
        // give n = 2.
        var summary = Regex.Match(body, @"(?:已(?:選取|選擇|勾選)\s*(?<n>\d+)\s*(?:個|處)|(?<n>\d+)\s+(?:locations?|places?) selected)", RegexOptions.IgnoreCase);
        var master = dialog.GetByRole(AriaRole.Checkbox, new() { NameRegex = new Regex("^(?:全選|選擇全部|Select all)$", RegexOptions.IgnoreCase) });
        if (!summary.Success && await master.CountAsync() > 0 && await master.First.IsCheckedAsync())
            // Without the total, a checked "Select all" cannot prove that
            // Facebook has no additional location outside the authenticated
            // dialog; leave it pending rather than treat it as -all-.
            throw new NeedsUserException("無法確認全選所包含的位置數量，已保留待清理。");
        // A count that differs from the expected scope throws; for example, 3 reported against 2
        // expected. A count that fails to parse is not compared.
        if (summary.Success && int.TryParse(summary.Groups["n"].Value, out var reported) && reported != expected.Length)
            throw new NeedsUserException("Facebook 顯示的勾選數量與本次範圍不符。");
        // Set equality ignores order but catches any missing or extra checked place.
        if (!selected.ToHashSet().SetEquals(expected)) throw new NeedsUserException("送出前所選位置已改變，保留待處理。");
    }
    /// <summary>
    /// Facebook can place a sale follow-up question inside the deletion flow.
    /// When it refers to the original listing, "不便回答" is chosen and the
    /// question is continued; when no question appears, nothing is done.
    /// </summary>
    internal async Task ContinueSaleQuestionAsync(Func<Task> ensureAllowed)
    {
        // Returns without action when neither whole-listing nor renewal mode is set, or when price
        // or either title is missing.
        if (!wholeListing && !marketplaceRenewal || price is null || sellerTitle is null || snapshotTitle is null) return;
        var page = dialog.Page;
        var question = page.GetByRole(AriaRole.Dialog).Filter(new() { Has = page.GetByText("這項商品是否已售出？", new() { Exact = true }), Visible = true });
        // Waits up to 4 seconds for a visible dialog containing the sold question; a timeout means
        // no question appeared.
        try { await question.First.WaitForAsync(new() { Timeout = 4000 }); }
        catch (TimeoutException) { return; }
        var titles = Names(new[] { sellerTitle, snapshotTitle });
        var amount = "NT$" + price.Value.ToString("N0", CultureInfo.InvariantCulture);
        var skip = question.GetByRole(AriaRole.Radio, new() { Name = "不便回答", Exact = true });
        var next = question.GetByRole(AriaRole.Button, new() { Name = "繼續", Exact = true });
        // Runs the caller's ensureAllowed, then requires exactly one question dialog, one title
        // match, the exact amount, the fixed privacy sentence, one skip radio and one continue
        // button, and no group links or checkboxes.
        async Task Gate()
        {
            await ensureAllowed();
            if (await question.CountAsync() != 1 || await question.GetByText(titles).CountAsync() != 1 ||
                await question.GetByText(amount, new() { Exact = true }).CountAsync() != 1 ||
                await question.GetByText("我們不會與任何 Facebook 用戶分享你的回覆。", new() { Exact = true }).CountAsync() != 1 ||
                await skip.CountAsync() != 1 || await next.CountAsync() != 1 || await question.Locator("a[href*='/groups/'],input[type=checkbox],[role=checkbox]").CountAsync() != 0)
                throw new NeedsUserException("Facebook 詢問是否售出，但無法核對問卷中的原刊登，已保留待確認。");
            // Every item link inside the question must point to this listing's id.
            foreach (var url in await question.Locator("a[href*='/marketplace/item/']").EvaluateAllAsync<string[]>("links=>links.map(a=>a.href)"))
                if (FacebookUrls.ListingId(url) != expectedListingId) throw new NeedsUserException("售出問卷包含其他刊登，已停止。");
        }
        await Gate();
        await FacebookClick.ClickFacebookAsync(skip);
        // Re-runs the gate after the click, since the question may have re-rendered or been
        // replaced.
        await Gate();
        // Continue is clicked only once the decline option is checked and the button is enabled.
        if ((!await skip.IsCheckedAsync() || !await next.IsEnabledAsync()))
            throw new NeedsUserException("Facebook 售出問卷尚未接受「不便回答」，已保留待確認。");
        await FacebookClick.ClickFacebookAsync(next);
    }

    /// <summary>Strict shape validation for a Marketplace deletion mutation/response.</summary>
    internal static bool ReportsDeletedListing(string json, string id)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object || root.TryGetProperty("errors", out _)) return false;
            if (!root.TryGetProperty("data", out var data) || data.ValueKind != System.Text.Json.JsonValueKind.Object ||
                (!data.TryGetProperty("marketplace_listing_delete", out var payload) &&
                 !data.TryGetProperty("marketplace_delete_listing", out payload)) || payload.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return false;
            }
            // The id must be a JSON string equal to the listing id; a numeric 123 does not match.
            foreach (var property in new[] { "deleted_marketplace_listing_id", "deleted_listing_id" })
                if (payload.TryGetProperty(property, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String && value.GetString() == id)
                    return true;
            foreach (var property in new[] { "deleted_marketplace_listing", "deleted_listing" })
                if (payload.TryGetProperty(property, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.Object &&
                    value.TryGetProperty("id", out var nested) && nested.ValueKind == System.Text.Json.JsonValueKind.String && nested.GetString() == id)
                    return true;
            return false;
        }
        catch (System.Text.Json.JsonException) { return false; }
    }
    /// <summary>Opens the confirmation only after the exact selection re-checks.</summary>
    internal static async Task<DeletionPlace[]> SubmitAsync(ILocator dialog, ILocator button, string target, DeletionPlace[] selected, Func<Task> beforeClick, CancellationToken ct, int timeoutMs = 8000, Action<string>? observedMessage = null, Func<Task>? continueSaleQuestion = null)
    {
        var page = dialog.Page;
        // The element handle passes the dialog into the script as origin, which lets notices
        // inside the dialog count even when they lack the target link.
        var dialogElement = await dialog.ElementHandleAsync();
        if (dialogElement is null) throw new NeedsUserException("刪除視窗已關閉。");
        // The key isolates this observer inside window.__pmDeletionObservers, so separate
        // submissions never share results.
        var key = Guid.NewGuid().ToString("N");
        // The script reduces Facebook URLs to their path and treats permalink the same as posts.
        // It snapshots all dialogs and live regions, ignores mutations until armed, and reads only
        // regions inside the dialog or linking to the target. Regions that link to another item
        // are skipped, and only lines new since the snapshot count. Failure words block the
        // generic messages. A per-place message counts only when its name is unique, and
        // single-place messages count only when exactly one place is selected. result holds
        // indexes into selected; proof holds the matched lines, each cut to 250 characters.
        await dialogElement.EvaluateAsync(@"(origin,{key,target,selected})=>{
  const canon=s=>{try{const u=new URL(s,location.href);if(!['www.facebook.com','facebook.com','m.facebook.com'].includes(u.hostname))return '';return u.pathname.replace(/\/$/,'').replace('/permalink/','/posts/')}catch{return ''}};
  const exact=canon(target), states=new Map(), result=new Set(), proof=new Set();
  const zones='[role=dialog],[role=status],[role=alert],[aria-live=polite],[aria-live=assertive]';
  const view=n=>(n.innerText||'').trim();
  for(const n of document.querySelectorAll(zones)) states.set(n,view(n));
  let armed=false;
  const read=()=>{
    if(!armed)return;
    for(const n of document.querySelectorAll(zones)){
      if(!n.getClientRects().length)continue;
      const text=view(n), old=states.get(n);
      if(old===text)continue;
      const links=[...n.querySelectorAll('a[href]')].map(a=>canon(a.href));
      if(n!==origin && !origin.contains(n) && !links.includes(exact)) continue;
      if(links.some(p=>p.startsWith('/marketplace/item/') && exact.startsWith('/marketplace/item/') && p!==exact))continue;
      const lines=text.split(/\n/).map(s=>s.trim()).filter(Boolean);
      const fresh=lines.filter(s=>!(old||'').split(/\n/).map(s=>s.trim()).includes(s));
      const remember=s=>{proof.add(s.slice(0,250));return true};
      const failed=/無法|未能|失敗|部分|未刪除|could not|failed|unable|not deleted|partial/i.test(text);
      if(!failed && fresh.some(s=>/^(?:已從(?:所有)?(?:所選|選取的)位置(?:中)?(?:刪除|移除)(?:這筆刊登|此商品|這項商品)?|(?:此商品|這筆刊登)已從(?:所有)?(?:所選|選取的)位置(?:中)?(?:刪除|移除)|(?:listing |item )?(?:deleted|removed) from (?:all )?selected (?:places|locations))[。.!！]?$/i.test(s) && remember(s)))
        selected.forEach((_,i)=>result.add(i));
      for(let i=0;i<selected.length;i++){
        const r=selected[i], name=r.groupId===null?'Marketplace':r.label;
        if(name && selected.filter(x=>(x.groupId===null?'Marketplace':x.label)===name).length===1 && fresh.some(s=>[name+'：已刪除',name+': 已刪除','已從'+name+'刪除',name+': Deleted','Deleted from '+name].some(m=>s.replace(/[。.!！]$/,'')===m) && remember(s))) result.add(i);
        if(selected.length===1 && !failed && fresh.some(s=>(r.groupId===null?/^(?:Marketplace 刊登已刪除|商品已刪除|已刪除商品|listing deleted from Marketplace)[。.!！]?$/i:/^(?:這則貼文已刪除|這篇貼文已刪除|你的貼文已刪除|your post was deleted|this post has been deleted)[。.!！]?$/i).test(s) && remember(s)))result.add(i);
      }
    }
  };
  const observer=new MutationObserver(read); observer.observe(document.body,{childList:true,subtree:true,characterData:true,attributes:true});
  (window.__pmDeletionObservers??={})[key]={result,proof,observer,read,arm:()=>{for(const n of document.querySelectorAll(zones))states.set(n,view(n));armed=true}};
}", new { key, target, selected = selected.Select(p => new { groupId = p.GroupId, label = p.Label }).ToArray() });
        // Response proof is enabled only when the sole selected place is the Marketplace listing;
        // otherwise listingId stays null and OnResponse ignores everything.
        var listingId = selected.Length == 1 && selected[0].GroupId is null ? FacebookUrls.ListingId(target) : null;
        // Asynchronous continuations stop TrySetResult inside the response event from running
        // awaiting code inline.
        var responseProof = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        async void OnResponse(object? sender, IResponse response)
        {
            try
            {
                if (listingId is null || !response.Ok || response.Request.Method != "POST" || !Uri.TryCreate(response.Url, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Host != "www.facebook.com" || uri.AbsolutePath.TrimEnd('/') != "/api/graphql" || response.Request.PostData?.Contains("Delete", StringComparison.OrdinalIgnoreCase) != true) return;
                // The decoded response of this deletion POST must name the
                // original listing id before it counts as proof.
                if (ReportsDeletedListing(await response.TextAsync(), listingId)) responseProof.TrySetResult(true);
            }
            catch (Exception ex) when (ex is PlaywrightException or ObjectDisposedException or InvalidOperationException) { }
        }
        try
        {
            await FacebookClick.SpacedAsync(async () =>
            {
                await beforeClick();
                ct.ThrowIfCancellationRequested();
                // Arming re-snapshots every region right before the click, so notices already on
                // screen cannot count as proof.
                await page.EvaluateAsync("k=>window.__pmDeletionObservers[k].arm()", key);
                // Subscribing before the click ensures the deletion reply cannot arrive
                // unobserved.
                if (listingId is not null) page.Response += OnResponse;
                await button.ClickAsync();
            }, ct);
            // The sale question is handled before waiting, so the notices that follow it can still
            // be observed within the timeout.
            if (continueSaleQuestion is not null) await continueSaleQuestion();
            // Waits until every selected place has a confirming notice; on timeout, the places
            // collected so far are still used.
            try { await page.WaitForFunctionAsync("([k,n])=>window.__pmDeletionObservers?.[k]?.result.size===n", new object[] { key, selected.Length }, new() { Timeout = timeoutMs }); }
            catch (TimeoutException) { } // Final verification decides every missing pair.
            await HardStopGuard.CheckPageAsync(page);
            // A matching server reply confirms the single selected place at once, without waiting
            // for on-screen notices.
            if (responseProof.Task.IsCompletedSuccessfully) { observedMessage?.Invoke(" Facebook 的刪除回覆列明原 Marketplace 商品編號 " + listingId + "。"); return selected; }
            var reported = await page.EvaluateAsync<int[]>("k=>[...(window.__pmDeletionObservers?.[k]?.result||[])]", key);
            if (reported.Length > 0 && observedMessage != null)
            {
                var proof = await page.EvaluateAsync<string[]>("k=>[...(window.__pmDeletionObservers?.[k]?.proof||[])]", key);
                observedMessage(" 平台回覆「" + string.Join("、", proof.Take(6)) + "」。");
            }
            // Returns only the confirmed places, which may be an empty array when nothing was
            // confirmed.
            return reported.Select(i => selected[i]).ToArray();
        }
        finally
        {
            // Runs even after exceptions, removing the response handler and disconnecting and
            // deleting the page-side observer; a PlaywrightException during this cleanup is
            // ignored.
            page.Response -= OnResponse;
            try { await page.EvaluateAsync("k=>{const w=window.__pmDeletionObservers;w?.[k]?.observer.disconnect();if(w)delete w[k]}", key); }
            catch (PlaywrightException) { }
        }
    }
    /// <summary>
    /// Collapses every whitespace run to a single space, so "a\n  b" becomes "a b".
    /// </summary>
    internal static string NormalizeDeletionText(string value) => Regex.Replace(value.Trim(), "\\s+", " ");
    /// <summary>
    /// Pairs a checkbox locator with the place it was mapped to.
    /// </summary>
    private sealed record Entry(ILocator Box, DeletionPlace Place);
}
