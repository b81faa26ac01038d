/*
 * Drives one shared browser page to check Marketplace listings and group share posts against
 * stored publication snapshots, to settle actions whose outcome is unknown, to delete recorded
 * group posts and to save screenshot and JSON evidence. Each public or internal entry point
 * navigates session.WorkPage, calls guard.VerifyAsync after every navigation, reads the rendered
 * page and then writes the outcome through the ledger. Because all steps share that single page,
 * calls must run one at a time: each navigation replaces whatever an earlier step had loaded.
 * Snapshots come from PublicationService, and the ledger keeps intents, receipts and recorded
 * posts.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

/// <summary>
/// Holds the context for one run: the store and session, the optional task id passed to the ledger,
/// the jitter used when a deletion intent is begun, and an optional single post that limits
/// deletion to one selected renewal.
/// </summary>
public sealed partial class FacebookWorker
{
    private LocalStore store;
    private BrowserSession session;
    private Guid? taskId;
    private int jitterSeconds;
    /// <summary>
    /// When set, DeleteGroupPostAsync accepts only a renewal deletion of this exact post, and it
    /// begins the intent through BeginSelectedRenewal instead of the normal Begin.
    /// </summary>
    private GroupPost? selectedRenewal;
    private Action<int>? batchSelected;
    private readonly ActionLedger ledger;
    private readonly PublicationService publications;
    private readonly HardStopGuard guard;

    /// <summary>
    /// The ledger and publication service share the given store, and the guard shares the session,
    /// so all of them see the same account and data.
    /// </summary>
    public FacebookWorker(LocalStore store, BrowserSession session, Guid? taskId = null, int jitterSeconds = 0, GroupPost? selectedRenewal = null, Action<int>? batchSelected = null)
    {
        this.store = store; this.session = session; this.taskId = taskId; this.jitterSeconds = jitterSeconds; this.selectedRenewal = selectedRenewal; this.batchSelected = batchSelected; ledger = new(store); publications = new(store); guard = new(session);
    }

    /// <summary>
    /// The current account must be the plan's account and must have an imported listing URL for the
    /// property. The plan is started before the live check, so a listing that does not come back
    /// Verified throws after StartPlan has already run and before UseImportedListing.
    /// </summary>
    internal async Task VerifyImportedListingAsync(PublicationPlan plan, PublicationSnapshot snapshot, CancellationToken ct)
    {
        if (session.Account.Id != plan.AccountId || store.ImportedListingUrl(snapshot.PropertyId, plan.AccountId) is not { } url) throw new InvalidOperationException("請使用匯入此物件的原 Facebook 帳號核對刊登。");
        publications.StartPlan(plan.Id, DateTimeOffset.UtcNow);
        if (await VerifyListingAsync(url, snapshot, ct) != PostState.Verified) throw new NeedsUserException("原 Marketplace 刊登目前無法分享，稍後再核對。");
        store.UseImportedListing(taskId, plan, snapshot, url, DateTimeOffset.UtcNow);
    }

    private static async Task EnsureDetailsVisibleAsync(IPage page)
    {
        if (await DescriptionField(page).CountAsync() == 0 || !await DescriptionField(page).First.IsVisibleAsync())
        {
            var toggle = await FacebookUi.UniqueVisibleAsync(page
                .GetByRole(AriaRole.Button, new() { NameRegex = new Regex("^(?:更多詳情|More details)", RegexOptions.IgnoreCase) }), "更多詳情");
            if (await toggle.GetAttributeAsync("aria-expanded") != "true")
                await FacebookClick.ClickFacebookAsync(toggle);
        }
        await FacebookUi.UniqueVisibleAsync(DescriptionField(page), "說明欄位");
    }

    private static ILocator DescriptionField(IPage page) =>
        page.GetByLabel(new Regex("^(?:說明|商品說明|Description)", RegexOptions.IgnoreCase));

    /// <summary>
    /// Takes a submitted Listing intent from the current account, finds the listing in the seller
    /// view from the submission time, and reopens it for a full check only when the lookup reports
    /// Verified. Other states, for example Pending, are returned without opening the listing page.
    /// </summary>
    public async Task<(string Url, PostState State)> ReadSubmittedListingAsync(ActionIntent intent, CancellationToken ct)
    {
        if (intent.AccountId != session.Account.Id || intent.Kind != ActionKind.Publish || intent.SubmittedAt is null)
            throw new ArgumentException("請先選擇已送出的同帳號 Marketplace 刊登。");
        var snapshot = publications.GetSnapshot(intent.SnapshotId);
        var known = ledger.GetListing(snapshot.PropertyId, intent.AccountId);
        // A non-null value here means the ledger receipt matches this intent. The lookup receives
        // it as a known URL, and the later check then also requires the owner's edit control.
        var knownUrl = MatchingSellerReceipt(intent, known);
        var (url, state) = await MarketplaceSellerLookup.FindAsync(session, snapshot, intent.SubmittedAt.Value, false, ct, knownUrl);
        // Both sides are reduced to canonical item URLs, so only a differing listing id triggers
        // the stop, not a differing query string.
        if (intent.EvidenceUrl is not null && TryListing(intent.EvidenceUrl) != TryListing(url))
            throw new NeedsUserException("賣家列與原收據的刊登網址不同，稍後重新核對。");
        state = state == PostState.Verified ? await VerifyListingAsync(url, snapshot, ct, false, knownUrl is not null) : state;
        return (url, state);
    }

    /// <summary>
    /// Returns the canonical item URL only when the ledger listing is Verified or Pending, the
    /// intent has an evidence URL, the intent's ExternalId equals the listing id, and both the
    /// evidence and the stored URL reduce to that same item URL. Example: with id 123, both URLs
    /// must reduce to .../marketplace/item/123/; a Rejected state or a differing ExternalId gives
    /// null.
    /// </summary>
    internal static string? MatchingSellerReceipt(ActionIntent intent, (string Id, string Url, string State)? listing)
    {
        if (listing is not { State: "Verified" or "Pending" } value || intent.EvidenceUrl is not { } receipt || intent.ExternalId != value.Id) return null;
        var listingUrl = $"https://www.facebook.com/marketplace/item/{value.Id}/";
        return TryListing(receipt) == listingUrl && TryListing(value.Url) == listingUrl ? listingUrl : null;
    }

    /// <summary>
    /// Produces the comparison key used throughout this class: the canonical item URL built from
    /// FacebookUrls.ListingId, or null when no id is found or parsing throws ArgumentException.
    /// </summary>
    private static string? TryListing(string url)
    {
        try { return FacebookUrls.ListingId(url) is { } id ? $"https://www.facebook.com/marketplace/item/{id}/" : null; }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Opens the listing and checks that it is still the same item and that its text and price
    /// match the snapshot, that it has at least one photo, and optionally that the current account
    /// owns it. The final state comes from the seller text on the page.
    /// </summary>
    public async Task<PostState> VerifyListingAsync(string listingUrl, PublicationSnapshot snapshot, CancellationToken ct, bool forRenewal = false, bool requireOwner = false)
    {
        if (FacebookUrls.ListingId(listingUrl) is null) throw new ArgumentException("缺少 Marketplace ID。");
        var page = session.WorkPage;
        await page.GotoAsync(listingUrl, new() { WaitUntil = WaitUntilState.DOMContentLoaded }); await guard.VerifyAsync(ct);
        // A redirect to a different item, or to no item, fails here. In renewal mode, a redirect
        // under /marketplace/ that carries unavailable_product=1 together with a visible "no
        // longer available" heading gets its own message, but both renewal cases throw
        // RenewalSourceException.
        if (TryListing(page.Url) != TryListing(listingUrl))
        {
            if (forRenewal
                && FacebookUrls.Parse(page.Url) is { AbsolutePath: var target, Query: var query }
                && target.StartsWith("/marketplace/", StringComparison.OrdinalIgnoreCase)
                && query.TrimStart('?').Split('&').Contains("unavailable_product=1", StringComparer.Ordinal)
                && await page.GetByRole(AriaRole.Heading, new()
                    { NameRegex = FacebookUi.Names("此商品已無法購買", "This listing is no longer available", "This listing is no longer available.") }).First.IsVisibleAsync())
                throw new RenewalSourceException("Facebook 顯示原 Marketplace 商品已無法購買。");
            throw forRenewal
                ? new RenewalSourceException("Facebook 尚未顯示這筆物件的原 Marketplace 商品。")
                : new NeedsUserException("Facebook 顯示的商品編號與原刊登不同。");
        }
        // WaitForAsync throws on timeout. When the owner is required, a page that shows no edit
        // button or link within 12 seconds therefore aborts the check.
        if (requireOwner)
        {
            var edit = FacebookUi.Names("編輯", "編輯商品", "Edit", "Edit listing");
            await page.GetByRole(AriaRole.Button, new() { NameRegex = edit }).Or(page.GetByRole(AriaRole.Link, new()
                { NameRegex = edit })).First.WaitForAsync(new() { Timeout = 12_000 });
        }
        // Expands the collapsed description first, so the body text read next includes the full
        // contact and license lines.
        await FacebookUi.TryClickAsync(page, "查看更多", "See more");
        var text = await page.Locator("body").InnerTextAsync();
        // For a listing that is not this account's imported URL, the title, agent name, contact,
        // brokerage, fee notice and license evidence must all appear. For the imported listing,
        // only one title must appear: the seller title stored for that id, or else the version's
        // facts title. Both sides go through Normalize, so full-width "０９１２ ３４５" on the page
        // matches "0912345".
        var mismatches = (store.ImportedListingUrl(snapshot.PropertyId, session.Account.Id) != listingUrl
            ? new[] { snapshot.Title, snapshot.Brand.AgentName, snapshot.Brand.Contact, snapshot.Brand.Brokerage, snapshot.Brand.ServiceFeeNotice }.Concat(LicenseEvidence(snapshot))
            : new[] { store.ImportedSellerTitle(FacebookUrls.ListingId(listingUrl)) ?? publications.GetVersion(snapshot.VersionId).Facts.Title })
            .Where(value => !Normalize(text).Contains(Normalize(value), StringComparison.Ordinal)).ToArray();
        // The price is written with invariant culture, and ASCII and full-width commas are removed
        // from the page text. The digit lookarounds let 1280 match "1,280" but not "11280" or
        // "12800".
        var price = snapshot.PriceYuan.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var priceText = text.Replace(",", "", StringComparison.Ordinal).Replace("，", "", StringComparison.Ordinal);
        if (mismatches.Length != 0 || !Regex.IsMatch(priceText, $@"(?<!\d){Regex.Escape(price)}(?!\d)")) throw new NeedsUserException("重新查看 Facebook 刊登時，尚無法確認標題、金額或聯絡資料完全正確。已先停止，請查看上次結果。");
        if (await page.Locator("img[src]").CountAsync() == 0) throw new NeedsUserException("刊登沒有可查證的照片。");
        return MarketplaceSellerLookup.SellerState(text);
    }

    /// <summary>
    /// Compares descriptions after mapping every line ending to "\n", so "a\r\nb" equals "a\nb";
    /// every other difference, case included, counts.
    /// </summary>
    internal static bool SameFormDescription(string actual, string expected) =>
        actual.ReplaceLineEndings("\n").Equals(expected.ReplaceLineEndings("\n"), StringComparison.Ordinal);

    /// <summary>
    /// When the description contains either bracketed license label, each non-empty part parsed
    /// from the license field is required separately. Otherwise the raw license field is required
    /// as a whole.
    /// </summary>
    private static IEnumerable<string> LicenseEvidence(PublicationSnapshot snapshot)
    {
        var licenses = ProfessionalLicenses.Read(snapshot.Brand.LicenseNumber);
        return snapshot.Description.Contains("【營業員證號】") || snapshot.Description.Contains("【經紀人證號】")
            ? new[] { licenses.Salesperson, licenses.Broker, licenses.Unclassified }.Where(s => s.Length > 0)
            : new[] { snapshot.Brand.LicenseNumber };
    }

    /// <summary>
    /// NFKC folds full-width and compatibility characters, and all whitespace is removed, so
    /// spacing and line breaks in the page never cause a mismatch.
    /// </summary>
    private static string Normalize(string value) => Regex.Replace(value.Normalize(NormalizationForm.FormKC), @"\s+", "");

    /// <summary>
    /// Matches the share button by its accessible name in both languages, using both the raw title
    /// and its NFKC form, so either rendering of full-width characters is found.
    /// </summary>
    private static ILocator SellerShareButton(IPage page, PublicationSnapshot snapshot) =>
        page.GetByRole(AriaRole.Button, new() {
            NameRegex = FacebookUi.Names("分享" + snapshot.Title, "分享" + snapshot.Title.Normalize(NormalizationForm.FormKC),
                "Share " + snapshot.Title, "Share " + snapshot.Title.Normalize(NormalizationForm.FormKC)) });

    /// <summary>
    /// Always throws; single-group sharing goes through the batch scheduling flow, and the next
    /// method throws the same way.
    /// </summary>
    public Task<Guid> ShareAsync(PublicationPlan plan, MyGroup group, CancellationToken ct) =>
        throw new InvalidOperationException("一般單一社團分享已停用。請使用「在更多地方上架」批次排程。");

    public Task<(ILocator Row, IElementHandle Button)> PrepareGroupShareAsync(PublicationSnapshot snapshot, MyGroup group, string listingUrl, CancellationToken ct, Guid? intentId = null) =>
        throw new InvalidOperationException("一般單一社團分享已停用。請使用「在更多地方上架」批次排程。");

    private async Task CaptureDialogFailureAsync(Guid intentId)
    {
        try
        {
            var diagnostics = Path.Combine(store.Workspace, "diagnostics"); Directory.CreateDirectory(diagnostics);
            await session.WorkPage.ScreenshotAsync(new() { Path = Path.Combine(diagnostics, $"{intentId}.failed.png"), FullPage = true });
            var dialogs = await session.WorkPage.Locator("[role=dialog]").EvaluateAllAsync<object>("es => es.map(e=>({label:e.getAttribute('aria-label'),labelledBy:e.getAttribute('aria-labelledby'),modal:e.getAttribute('aria-modal'),display:getComputedStyle(e).display,\r\n  sourceLinks:[...e.querySelectorAll('a[href]')].filter(a=>a.href.includes('/marketplace/item/')).map(a=>a.href),\r\n  publishButtons:[...e.querySelectorAll('[role=button]')].filter(b=>/^(發佈|發布|張貼|Post)$/.test(b.getAttribute('aria-label')||b.innerText.trim())).map(b=>({label:b.getAttribute('aria-label'),text:b.innerText}))}))");
            await File.WriteAllTextAsync(Path.Combine(diagnostics, $"{intentId}.dialogs.json"), DataJson.Serialize(dialogs));
        }
        catch (Exception error) when (error is PlaywrightException or IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Looks for a post by the verified user that carries the snapshot title and price, waiting up
    /// to titleWaitMs for the title.
    /// </summary>
    private Task<ILocator> FindOwnedGroupPostAsync(string groupId, PublicationSnapshot snapshot, CancellationToken ct, int titleWaitMs = 60000) =>
        GroupPostIdentity.FindAsync(session.WorkPage, groupId, session.VerifiedFacebookUserId, snapshot.Title, snapshot.PriceYuan, ct, titleWaitMs);

    /// <summary>
    /// Collects the post's group permalinks, reduced to canonical /groups/{id}/posts/{post}/ URLs
    /// in a set, so several links to the same post count once. A second pass runs only when the
    /// first finds nothing; exactly one URL must remain at the end.
    /// </summary>
    private async Task<string> ReadGroupPermalinkAsync(ILocator post, string groupId, CancellationToken ct, DateTimeOffset? submitted = null)
    {
        var urls = new HashSet<string>();
        var missingTime = false;
        for (var pass = 0; pass < 2 && urls.Count == 0; pass++)
        {
            var links = post.Locator("a[href]");
            // CountAsync is re-read on every iteration, so links that render while the loop runs
            // are still visited.
            for (var i = 0; i < await links.CountAsync(); i++)
            {
                ct.ThrowIfCancellationRequested(); var link = links.Nth(i);
                var raw = await link.GetAttributeAsync("href");
                if (string.IsNullOrWhiteSpace(raw) || raw.StartsWith('#')) continue;
                // On the second pass only, a visible link whose href is just a query string is
                // hovered and read again after 500 ms, which picks up any href the page sets on
                // hover.
                if (pass == 1 && raw.StartsWith('?') && await link.IsVisibleAsync()) { await link.HoverAsync(); await Task.Delay(500, ct); raw = await link.GetAttributeAsync("href"); }
                if (raw is null) continue;
                try
                {
                    // Relative hrefs are resolved against the current page URL. Links to another
                    // group are skipped, and an ArgumentException while parsing drops only that
                    // link.
                    var parsed = FacebookUrls.GroupPost(new Uri(new Uri(session.WorkPage.Url), raw).AbsoluteUri);
                    if (parsed?.GroupId != groupId) continue;
                    // With a submission time, a link whose timestamp does not match is skipped but
                    // remembered, so an empty result caused only by time mismatches is reported as
                    // TimestampMismatch instead of ShareNotFound.
                    if (submitted is not null && !await FacebookTimelineWorker.MatchesTimestampAsync(session.WorkPage, link, submitted.Value, ct, 1))
                    {
                        missingTime = true;
                        continue;
                    }
                    urls.Add($"https://www.facebook.com/groups/{groupId}/posts/{parsed.Value.PostId}/");
                }
                catch (ArgumentException) { }
            }
        }
        if (urls.Count == 0 && missingTime) throw new NeedsUserException("社團貼文的時間無法核對到本次送出。", ShareReadbackIssue.TimeNotConfirmed);
        // Zero URLs, or two or more different posts, both end here with ShareNotFound.
        return urls.Count == 1 ? urls.Single() : throw new NeedsUserException("尚未找到能確認的社團貼文網址。可能已送出，請先查看結果，不要直接重送。", ShareReadbackIssue.PermalinkUnavailable);
    }

    /// <summary>
    /// Always loads the group feed in chronological order first. When a member share time is given,
    /// it then moves to the user's own member page in the group, matches the profile URL as well,
    /// and requires the permalink time to match. Otherwise it reads the permalink from the feed
    /// without a time check.
    /// </summary>
    private async Task<string> DiscoverGroupPostAsync(MyGroup group, PublicationSnapshot snapshot, CancellationToken ct, int titleWaitMs = 60000, DateTimeOffset? memberShareSubmittedAt = null)
    {
        await session.WorkPage.GotoAsync(group.Url + "?sorting_setting=CHRONOLOGICAL", new() { WaitUntil = WaitUntilState.DOMContentLoaded });
        await guard.VerifyAsync(ct);
        if (memberShareSubmittedAt is not null)
        {
            var owner = session.VerifiedFacebookUserId ?? throw new NeedsUserException("找不到本人的社團身分。");
            await session.WorkPage.GotoAsync($"https://www.facebook.com/groups/{group.Id}/user/{owner}/", new() { WaitUntil = WaitUntilState.DOMContentLoaded });
            await guard.VerifyAsync(ct);
            var memberPost = await GroupPostIdentity.FindAsync(session.WorkPage, group.Id, session.VerifiedFacebookUserId, snapshot.Title, snapshot.PriceYuan, ct, titleWaitMs, session.Account.ProfileUrl);
            return await ReadGroupPermalinkAsync(memberPost, group.Id, ct, memberShareSubmittedAt);
        }
        return await ReadGroupPermalinkAsync(await FindOwnedGroupPostAsync(group.Id, snapshot, ct, titleWaitMs), group.Id, ct);
    }

    /// <summary>
    /// The ledger checks the share target before any navigation. Evidence is saved from the page as
    /// verification left it, before RecordShare, so the files exist even when recording throws.
    /// </summary>
    private async Task<GroupPost> VerifyAndRecordShareAsync(ActionIntent intent, string listingId, string listingUrl, string postUrl, PublicationSnapshot snapshot, CancellationToken ct, int titleWaitMs = 60000)
    {
        ledger.CheckShareTarget(intent, listingUrl, postUrl);
        var state = await VerifyGroupPostAsync(postUrl, intent.GroupId!, listingId, snapshot, ct, titleWaitMs);
        await SaveEvidenceAsync(intent.Id, postUrl, state.ToString(), ct);
        return ledger.RecordShare(intent, listingUrl, postUrl, state, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Compares parsed group and post identities rather than raw strings, so formatting differences
    /// in the URL do not cause a false mismatch.
    /// </summary>
    private async Task<ILocator> FindExactGroupPostAsync(string url, string groupId, PublicationSnapshot snapshot, CancellationToken ct, int titleWaitMs = 60000)
    {
        var post = await FindOwnedGroupPostAsync(groupId, snapshot, ct, titleWaitMs);
        return FacebookUrls.GroupPost(await ReadGroupPermalinkAsync(post, groupId, ct)) != FacebookUrls.GroupPost(url)
            ? throw new NeedsUserException("畫面上的社團貼文與原貼文編號不同，已停止處理。")
            : post;
    }

    /// <summary>
    /// Opens the post and confirms that it is the recorded one, then checks that it points at the
    /// given listing: either through visible Marketplace item links, or through a single commerce
    /// card. The state is Pending when the post text shows review wording and Verified otherwise.
    /// </summary>
    public async Task<PostState> VerifyGroupPostAsync(string url, string groupId, string listingId, PublicationSnapshot snapshot, CancellationToken ct, int titleWaitMs = 60000)
    {
        if (FacebookUrls.GroupPost(url)?.GroupId != groupId) throw new ArgumentException("社團貼文網址不符。");
        var page = session.WorkPage;
        await page.GotoAsync(url, new() { WaitUntil = WaitUntilState.DOMContentLoaded });
        await guard.VerifyAsync(ct);
        var post = await FindExactGroupPostAsync(url, groupId, snapshot, ct, titleWaitMs);
        var links = (await post.Locator("a[href*='/marketplace/item/']:visible").EvaluateAllAsync<string[]>("links => links.map(link => link.href)")).Select(TryListing).OfType<string>().ToHashSet(StringComparer.Ordinal);
        // When item links are present, every one of them must reduce to this listing; one extra
        // item id is enough to mark the post as tampered.
        if (links.Count != 0 && !links.SetEquals(new[] { $"https://www.facebook.com/marketplace/item/{listingId}/" }))
            throw new NeedsUserException("社團貼文中的商品編號與原刊登不一致，請先核對。", ShareReadbackIssue.SourceUnconfirmed);
        if (links.Count == 0)
        {
            // Deduplicates cards by origin plus path, so the same card linked with different query
            // strings counts once; exactly one card with a numeric /commerce/listing/ path is
            // required.
            var cards = await post.Locator("a[href*='/commerce/listing/']:visible").EvaluateAllAsync<string[]>("es => [...new Set(es.map(a=>new URL(a.href).origin+new URL(a.href).pathname))]");
            if (cards.Length != 1 || !Regex.IsMatch(FacebookUrls.Parse(cards[0]).AbsolutePath, @"^/commerce/listing/\d+/$")) throw new NeedsUserException("找不到唯一的原刊登商品卡。", ShareReadbackIssue.SourceUnconfirmed);
            await page.GotoAsync(cards[0], new() { WaitUntil = WaitUntilState.DOMContentLoaded });
            await guard.VerifyAsync(ct);
            if (!await GroupPostIdentity.CardPointsToOwnedListingAsync(page, listingId, session.VerifiedFacebookUserId))
            {
                // When the card page alone cannot show ownership, the clipboard permissions let
                // the page's navigator.clipboard.readText return the link copied from the card's
                // share menu, which must reduce to the listing.
                await session.Context.GrantPermissionsAsync(new[] { "clipboard-read", "clipboard-write" }, new() { Origin = "https://www.facebook.com" });
                var share = SellerShareButton(page, snapshot);
                await FacebookClick.ClickFacebookAsync(await FacebookUi.UniqueVisibleAsync(share, "商品卡的分享按鈕"));
                await FacebookUi.ChooseTextAsync(page, "複製連結", "Copy link");
                if (TryListing(await page.EvaluateAsync<string>("() => navigator.clipboard.readText()")) != $"https://www.facebook.com/marketplace/item/{listingId}/")
                    throw new NeedsUserException("社團商品卡沒有指向原 Marketplace ID，禁止刪除。", ShareReadbackIssue.SourceUnconfirmed);
            }
            // The card check navigated away, so the post is reopened and found again, and the post
            // locator is replaced before its text is read.
            await page.GotoAsync(url, new() { WaitUntil = WaitUntilState.DOMContentLoaded });
            await guard.VerifyAsync(ct);
            post = await FindExactGroupPostAsync(url, groupId, snapshot, ct, titleWaitMs);
        }
        return Regex.IsMatch(await post.InnerTextAsync(), "審核中|Pending review|Waiting for approval", RegexOptions.IgnoreCase) ? PostState.Pending : PostState.Verified;
    }

    /// <summary>
    /// Checks, before any intent is written, that the account, property, group and plan all match
    /// the recorded post; in renewal mode it also checks that the source listing is Verified live.
    /// The ledger intent is begun only after navigating to the post, and from then on any failure
    /// marks that intent failed.
    /// </summary>
    public async Task DeleteGroupPostAsync(PublicationPlan plan, GroupPost post, CancellationToken ct, bool forRenewal = false)
    {
        if (session.Account.Id != plan.AccountId) throw new InvalidOperationException("作業帳號不符。");
        var snapshot = publications.GetSnapshot(plan.SnapshotId);
        // The group id parsed from the stored post URL must equal the post's group, and that group
        // must be in this plan, so a Marketplace listing URL can never pass as a group post here.
        if (post.AccountId != plan.AccountId || post.PropertyId != snapshot.PropertyId || FacebookUrls.GroupPost(post.PostUrl)?.GroupId != post.GroupId || !plan.GroupIds.Contains(post.GroupId)) throw new InvalidOperationException("這次只能刪除本次安排、且有記錄的社團貼文；不能刪除 Marketplace 原刊登。");
        var page = session.WorkPage;
        if (forRenewal)
        {
            var current = ledger.GetListing(snapshot.PropertyId, plan.AccountId);
            // For renewal, the ledger listing must be Verified, its id must equal the post's
            // listing id, and a live renewal check of it must return Verified.
            if (current is not (_, var renewalUrl, "Verified") || FacebookUrls.ListingId(renewalUrl) != post.ListingId ||
                await VerifyListingAsync(renewalUrl, snapshot, ct, true) != PostState.Verified)
                throw new RenewalSourceException("尚未核對到可續刊的原 Marketplace 商品。");
        }
        // A task tied to a property cleanup target is refused, and so are all deletions while they
        // are paused.
        if (new PropertyCleanup(store).Target(taskId) is not null)
            throw new NeedsUserException("此社團位置保留待清理；整件下架不會逐社團操作。");
        if (new PropertyCleanup(store).DeletionsPaused)
            throw new NeedsUserException("已暫停 Facebook 刪除。");
        await page.GotoAsync(post.PostUrl, new() { WaitUntil = WaitUntilState.DOMContentLoaded });
        await guard.VerifyAsync(ct);
        // With a selected renewal, only a renewal call for that same post id may continue.
        if (selectedRenewal is not null && (!forRenewal || selectedRenewal.Id != post.Id)) throw new InvalidOperationException("單次驗收只可處理所選原文。");
        var intent = selectedRenewal is null
            ? ledger.Begin(plan, snapshot, ActionKind.DeleteGroupPost, post.GroupId, DateTimeOffset.UtcNow, jitterSeconds, taskId)
            : ledger.BeginSelectedRenewal(plan, snapshot, post, ActionKind.DeleteGroupPost, DateTimeOffset.UtcNow);
        try
        {
            // Finds the single matching post article, opens its action menu and picks the delete
            // or trash option.
            var postArticle = await FindCleanupPostAsync(post, ct);
            await OpenDeletionMenuAsync(await FacebookUi.UniqueVisibleAsync(postArticle
                .GetByRole(AriaRole.Button, new() { NameRegex = new("^(?:這則貼文的動作|貼文動作|Actions for this post|對.+的這則貼文採取的動作)$", RegexOptions.IgnoreCase) }),
                "貼文動作"),
                "刪除貼文", "Delete post", "移到垃圾桶", "Move to trash");
            var dialogRoot = page.GetByRole(AriaRole.Dialog);
            var deleteButton = dialogRoot.GetByRole(AriaRole.Button, new() { NameRegex = FacebookUi.Names("刪除", "Delete", "移到垃圾桶", "Move to trash") }).Filter(new() { Visible = true });
            // Waits up to 15 seconds for a visible confirm button in a dialog. Exactly one must be
            // visible, and its nearest dialog ancestor is the dialog whose text is checked.
            await deleteButton.First.WaitForAsync(new() { Timeout = 15_000 });
            var delete = await FacebookUi.UniqueVisibleAsync(deleteButton, "確認刪除社團文");
            var dialog = delete.Locator("xpath=ancestor::*[@role='dialog'][1]");
            if (!ConfirmsOnlyGroupPost(await dialog.InnerTextAsync())) throw new NeedsUserException("Facebook 的確認內容未明確限定為刪除這一篇社團貼文。");
            var place = new DeletionPlace(post.GroupId, post.PostUrl, store.GetGroup(post.GroupId).Name);
            string receipt = "";
            // The callback checks the account again, that the page is still the same post and that
            // the dialog text still limits the scope, and only then records the submission in the
            // ledger. Any receipt message from the dialog is kept for the final note.
            var accepted = await FacebookDeletionDialog.SubmitAsync(dialog, delete, post.PostUrl, new[] { place }, async () =>
            {
                await guard.VerifyAsync(ct);
                if (FacebookUrls.GroupPost(page.Url) != FacebookUrls.GroupPost(post.PostUrl) || !ConfirmsOnlyGroupPost(await dialog.InnerTextAsync()))
                    throw new NeedsUserException("原社團貼文或確認範圍已變更。");
                ledger.SubmitDeletion(intent, post.ListingId, post.PostUrl, false, new[] { place }, DateTimeOffset.UtcNow);
            }, ct, 8000, message => receipt = message);
            // One accepted place records a confirmed deletion with the receipt text appended; none
            // records an unconfirmed submission. The empty case then throws inside the try, so the
            // catch below also calls ledger.Fail for it.
            ledger.FinishDeletion(intent, accepted, accepted.Length == 1 ? "Facebook 已回報刪除此社團貼文。" + receipt : "已送出，Facebook 尚未明確回報刪除。", DateTimeOffset.UtcNow);
            if (accepted.Length == 0) throw new NeedsUserException("這篇社團貼文的刪除待確認，後續換文暫緩。");
        }
        catch (Exception error)
        {
            // Every failure marks the intent failed. An account verification failure also pauses
            // the store with an encoded account reason before the exception is rethrown.
            FailIntent(intent.Id, error);
            throw;
        }
    }

    /// <summary>
    /// Refuses when a visible menu is already open, or when a rendered dialog exists that does not
    /// contain the trigger, so the click cannot land in leftover UI. After clicking, exactly one
    /// visible menu and one visible matching option are required.
    /// </summary>
    private static async Task OpenDeletionMenuAsync(ILocator trigger, params string[] choices)
    {
        var menu = trigger.Page.GetByRole(AriaRole.Menu).Filter(new() { Visible = true });
        if (await menu.CountAsync() != 0 || await trigger.EvaluateAsync<bool>("el=>[...document.querySelectorAll('[role=dialog]')].some(d=>d.getClientRects().length && !d.contains(el))"))
            throw new NeedsUserException("畫面另有開啟的選單或對話框，已保留原刊登。");
        await FacebookClick.ClickFacebookAsync(trigger);
        var option = await FacebookUi.UniqueVisibleAsync((await FacebookUi.UniqueVisibleAsync(menu, "原刊登的操作選單"))
            .GetByText(FacebookUi.Names(choices)), "原刊登的刪除選項");
        await FacebookClick.ClickFacebookAsync(option);
    }

    /// <summary>
    /// The text must mention a post and must not mention Marketplace, all groups, all locations,
    /// all listings, or deleting the item or listing. Example: "Delete post?" passes, and "Delete
    /// listing from Marketplace" fails; "posts" alone does not satisfy the word-bounded "post".
    /// </summary>
    internal static bool ConfirmsOnlyGroupPost(string message) =>
        Regex.IsMatch(message, @"貼文|\bpost\b", RegexOptions.IgnoreCase) &&
        !Regex.IsMatch(message, @"Marketplace|所有社團|所有位置|所有刊登|刪除(?:此|這個|這筆)?(?:商品|刊登)|all groups|all locations|delete (?:this |the )?listing", RegexOptions.IgnoreCase);

    /// <summary>
    /// The page must already be on this post and the user id must be verified. Candidate articles
    /// are the nearest ancestors of the user's author links that hold a post action button, and
    /// exactly one of them must pass both the author check and the permalink check.
    /// </summary>
    private async Task<ILocator> FindCleanupPostAsync(GroupPost post, CancellationToken ct)
    {
        var page = session.WorkPage;
        if (FacebookUrls.GroupPost(post.PostUrl) is not { } identity || FacebookUrls.GroupPost(page.Url) != identity || session.VerifiedFacebookUserId is not { } owner) throw new NeedsUserException("無法核對原社團貼文或帳號。");
        var authors = page.Locator($"a[href*='/groups/{post.GroupId}/user/{owner}/']:visible");
        await authors.First.WaitForAsync(new() { State = WaitForSelectorState.Visible, Timeout = 30_000 });
        var articles = authors.Locator("xpath=ancestor::div[.//*[@role='button' and (contains(@aria-label,'這則貼文') or @aria-label='貼文動作' or @aria-label='Actions for this post')]][1]");
        var matches = new List<ILocator>();
        for (var i = 0; i < await articles.CountAsync(); i++)
        {
            var article = articles.Nth(i);
            // every() over an empty list is true, so an article without visible member links
            // passes the author test and is then decided by its permalink.
            if (await article.Locator("a[href*='/groups/'][href*='/user/']").EvaluateAllAsync<bool>("(links,wanted) => [...links].filter(a=>a.getClientRects().length).every(a=>new URL(a.href).pathname === wanted)", $"/groups/{post.GroupId}/user/{owner}/")
                && FacebookUrls.GroupPost(await ReadGroupPermalinkAsync(article, post.GroupId, ct)) == identity) matches.Add(article);
        }
        if (matches.Count != 1) throw new NeedsUserException("無法唯一核對這個帳號的原社團貼文，請查看原貼文。");
        return matches[0];
    }

    /// <summary>
    /// Handles a submitted Share intent from the current account: it finds the post on the member
    /// page by submission time, with 12-second title waits, then verifies and records it.
    /// </summary>
    internal async Task<GroupPost> CheckSelectedGroupPostAsync(ActionIntent intent, CancellationToken ct)
    {
        if (intent.Kind != ActionKind.Share || intent.AccountId != session.Account.Id || intent.SubmittedAt is null)
            throw new InvalidOperationException("指定實測與帳號或分享紀錄不符。");
        var snapshot = publications.GetSnapshot(intent.SnapshotId);
        var source = ledger.GetShareSourceUrl(intent) ?? throw new NeedsUserException("找不到這次分享的原刊登。");
        var listingId = FacebookUrls.ListingId(source) ?? throw new NeedsUserException("找不到原刊登編號。");
        var postUrl = await DiscoverGroupPostAsync(store.GetGroup(intent.GroupId!), snapshot, ct, 12000, intent.SubmittedAt);
        return await VerifyAndRecordShareAsync(intent, listingId, source, postUrl, snapshot, ct, 12000);
    }

    /// <summary>
    /// Throws when the account differs, or when the intent is neither Unknown nor ResultUnknown,
    /// except for a Share intent in PendingReview. Delete kinds are refused further down.
    /// </summary>
    public async Task ReconcileAsync(ActionIntent intent, CancellationToken ct, bool background = false)
    {
        if (intent.AccountId != session.Account.Id || intent.State is not (IntentState.Unknown or IntentState.Unknown)
            && (intent.Kind != ActionKind.Share || intent.State != IntentState.Pending))
            throw new ArgumentException("請選擇目前 Facebook 帳號、且結果不明或等待審核的工作，再查詢上次結果。");
        var snapshot = publications.GetSnapshot(intent.SnapshotId);
        string url;
        if (intent.Kind == ActionKind.Publish)
        {
            var (value, state) = await ReadSubmittedListingAsync(intent, ct);
            url = value;
            await SaveEvidenceAsync(intent.Id, url, state.ToString(), ct);
            ledger.RecordListing(intent, url, state, DateTimeOffset.UtcNow);
        }
        else if (intent.Kind == ActionKind.Share)
        {
            url = ledger.GetShareSourceUrl(intent) ?? throw new NeedsUserException("無法唯一確認當時分享的 Marketplace 刊登。", ShareReadbackIssue.SourceUnconfirmed);
            var listingId = FacebookUrls.ListingId(url) ?? throw new NeedsUserException("原 Marketplace 刊登缺少編號。", ShareReadbackIssue.SourceUnconfirmed);
            var group = store.GetGroup(intent.GroupId!);
            // For intents in a native batch, the seller's group list is read first. When that
            // already records the focused intent, reconciliation stops there.
            var nativeBatch = ledger.NativeShareReceipts(intent.AccountId, listingId).ContainsKey(intent.Id);
            if (nativeBatch && await ReadNativeReceiptsAsync(snapshot, url, await MarketplaceGroupBatch.ReadPlacesAsync(
                await MarketplaceGroupBatch.OpenSellerAsync(session, snapshot, url, ct, false), listingId), intent, ct)) return;
            // Background runs wait 8 seconds for titles instead of 60. A stored evidence URL skips
            // discovery, and discovery checks the submission time only for native batch or
            // background runs.
            var titleWaitMs = background ? 8000 : 60000;
            var postUrl = intent.EvidenceUrl ?? await DiscoverGroupPostAsync(group, snapshot, ct, titleWaitMs,
                nativeBatch || background ? intent.SubmittedAt : null);
            await VerifyAndRecordShareAsync(intent, listingId, url, postUrl, snapshot, ct, titleWaitMs);
        }
        else if (intent.Kind is ActionKind.DeleteListing or ActionKind.DeleteGroupPost)
            throw new NeedsUserException("刪除結果保留在「成交／下架」，不會再次送出或巡查社團。");
        else throw new NeedsUserException("這筆工作的類型無法確認，沒有修改 Facebook 內容，請聯絡管理人員。");
    }

    /// <summary>
    /// Matches each row of the seller's group list to the single ledger intent for that group,
    /// skipping groups that have more than one intent and rows whose group appears more than once.
    /// Returns true only when a row for the focused intent was processed.
    /// </summary>
    private async Task<bool> ReadNativeReceiptsAsync(PublicationSnapshot snapshot, string listingUrl, MarketplaceGroupBatch.SellerPlaces places, ActionIntent? focus, CancellationToken ct)
    {
        var listingId = FacebookUrls.ListingId(listingUrl)!;
        var baselines = ledger.NativeShareReceipts(session.Account.Id, listingId);
        var intents = ledger.GetIntents(session.Account.Id).Where(i => baselines.ContainsKey(i.Id))
            .GroupBy(i => i.GroupId!).Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());
        await guard.VerifyAsync(ct);
        var changed = false;
        foreach (var receipt in places.Rows.GroupBy(r => r.GroupRef).Where(g => g.Count() == 1).Select(g => g.Single()))
        {
            ct.ThrowIfCancellationRequested();
            var groupRef = receipt.GroupRef;
            // A non-numeric group reference with no matching intent is resolved to a numeric id
            // only when its name equals the focused intent's stored group name. An unresolved
            // alias becomes "", which matches no intent.
            if (!intents.ContainsKey(groupRef) && focus?.GroupId is { } focusGroup && !groupRef.All(char.IsAsciiDigit)
                && store.GetGroup(focusGroup).Name == receipt.Name)
                groupRef = await JoinedGroupScanner.ReadAliasIdAsync(session.IdentityPage, new(receipt.Name, $"https://www.facebook.com/groups/{groupRef}/"), ct) ?? "";
            if (!intents.TryGetValue(groupRef, out var original) || original.SnapshotId != snapshot.Id) continue;
            var baseline = baselines[original.Id];
            // A post id already in the intent's baseline existed before this share, so it is not
            // taken as the result.
            if (baseline is not null && baseline.Contains(receipt.PostId)) continue;
            var url = $"https://www.facebook.com/groups/{groupRef}/posts/{receipt.PostId}/";
            if (original.ExternalId is not null && original.ExternalId != receipt.PostId) continue;
            // Rows still under review are recorded as seller review, with no page visit.
            if (receipt.Pending) ledger.RecordSellerReview(original, listingId, receipt.PostId);
            else
            {
                // Without a baseline, a visible row is trusted only for the focused intent, and
                // only after its permalink, read with the submission time check, equals the row
                // URL.
                if (baseline is null)
                {
                    if (original.Id != focus?.Id) continue;
                    await session.WorkPage.GotoAsync(url, new() { WaitUntil = WaitUntilState.DOMContentLoaded }); await guard.VerifyAsync(ct);
                    if (await ReadGroupPermalinkAsync(await FindOwnedGroupPostAsync(groupRef, snapshot, ct, 8000), groupRef, ct, original.SubmittedAt) != url) continue;
                }
                try { ledger.RecordShare(original, listingUrl, url, PostState.Verified, DateTimeOffset.UtcNow); }
                // A historical receipt may already name this resent destination.
                catch (InvalidOperationException error) when (error.Message == "這個網址屬於先前的社團貼文，請核對這次分享的新網址。") { continue; }
            }
            // Set only for the focused intent's row, whether it was recorded as pending or as
            // verified.
            changed |= original.Id == focus?.Id;
        }
        return changed;
    }

    /// <summary>
    /// Writes a full-page screenshot and a JSON record that share the stem intent id plus suffix,
    /// so a later call for the same intent and suffix writes to the same paths.
    /// </summary>
    private async Task SaveEvidenceAsync(Guid intentId, string url, string state, CancellationToken ct, string suffix = "")
    {
        ct.ThrowIfCancellationRequested();
        var evidence = Path.Combine(store.Workspace, "evidence"); Directory.CreateDirectory(evidence);
        var stem = Path.Combine(evidence, $"{intentId}{suffix}");
        await session.WorkPage.ScreenshotAsync(new() { Path = stem + ".png", FullPage = true });
        await File.WriteAllTextAsync(stem + ".json", DataJson.Serialize(new { IntentId = intentId, Url = url, State = state, AccountId = session.Account.Id, CheckedAt = DateTimeOffset.UtcNow }), ct);
    }

}
