/*
 * Publishes a listing snapshot as a public post on the account's own profile, and later moves that
 * tracked post to the trash or deletes it permanently, all through the browser session's work
 * page. ExecuteAsync loads a journal entry, checks the account, authorizes and marks the entry
 * begun. For a publish it prepares and verifies the composer, records the entry as submitted
 * before clicking, then finds and checks the new post's link. For a removal it reopens the tracked
 * post, picks the matching menu item, vets the confirmation dialog and checks that the post can no
 * longer be viewed. ReconcileAsync later settles an entry left in the submitted state without
 * sending again, and ExecuteAsync saves a JSON record and a screenshot whether it succeeds or
 * fails.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

/// <summary>Personal-timeline posting and auditable removal.</summary>
public sealed class FacebookTimelineWorker(LocalStore store, BrowserSession session)
{
    readonly LocalStore store = store;
    readonly BrowserSession session = session;
    /// <summary>
    /// Journal of timeline actions, keyed by action id and kept in the same store; each step of
    /// ExecuteAsync writes its state here.
    /// </summary>
    readonly TimelinePosts journal = new(store);

    /// <summary>
    /// Every navigation and lookup shares this one page, so the methods run one after another and
    /// each sees the page left by the one before.
    /// </summary>
    IPage Page => session.WorkPage;

    /// <summary>
    /// Both VerifyComposerAsync and FindOwnedPostsAsync compare against this title-plus-description
    /// text after Normalize, so differences in spacing or line breaks do not matter.
    /// </summary>
    public static string Text(PublicationSnapshot snapshot) =>
        snapshot.Title + "\n" + snapshot.Description;

    public Task<ILocator> PrepareComposerAsync(PublicationSnapshot snapshot, CancellationToken ct) =>
        PrepareComposerAsync(snapshot, ct, null);

    /// <summary>
    /// onProfile runs after the profile page has loaded and passed the hard-stop check, but before
    /// the composer opens, so ExecuteAsync can read the posts already on that page.
    /// </summary>
    async Task<ILocator> PrepareComposerAsync(
        PublicationSnapshot snapshot,
        CancellationToken ct,
        Func<Task>? onProfile)
    {
        // Local photos are checked before any navigation, so a bad file stops the run before the
        // site is touched.
        foreach (var photo in snapshot.Photos) PublicationService.VerifyPhoto(photo);
        await Page.GotoAsync(session.Account.ProfileUrl, new() { WaitUntil = WaitUntilState.DOMContentLoaded });
        await new HardStopGuard(session).VerifyAsync(ct);
        if (onProfile != null) await onProfile();

        var entry = await FacebookUi.UniqueVisibleAsync(
            Page.GetByRole(AriaRole.Button,
                new() { NameRegex = new Regex("^(?:在想些什麼[？?]|.*，在想些什麼[？?]|What's on your mind\\??)$", RegexOptions.IgnoreCase) }),
            "個人動態牆的發文入口");
        await entry.ClickFacebookAsync();

        var dialog = await ComposerAsync(Page);
        // Privacy is confirmed before any text is typed, so a non-public audience stops the run
        // with nothing entered.
        await RequirePublicAsync(dialog);
        await (await FacebookUi.UniqueVisibleAsync(
                dialog.GetByRole(AriaRole.Textbox, new() { NameRegex = new Regex("在想些什麼|What's on your mind", RegexOptions.IgnoreCase) }),
                "個人貼文文字欄"))
            .FillAsync(Text(snapshot));

        // The file input may only appear after the photo/video button is clicked, so it is looked
        // up again after that click.
        var upload = dialog.Locator("input[type=file][accept*='image']");
        if (await upload.CountAsync() == 0)
        {
            await (await FacebookUi.UniqueVisibleAsync(
                    dialog.GetByRole(AriaRole.Button,
                        new() { NameRegex = FacebookUi.Names("相片／影片", "Photo/video", "Photo/Video") }),
                    "新增貼文照片"))
                .ClickFacebookAsync();
            upload = dialog.Locator("input[type=file][accept*='image']");
        }
        // Exactly one input must match; with none or several, nothing is uploaded and the post is
        // not sent.
        if (await upload.CountAsync() != 1)
            throw new NeedsUserException("無法唯一辨識個人貼文的照片上傳欄，尚未發佈。");
        // Files are attached in snapshot order, which is the order the edit-all check compares
        // against later.
        await upload.SetInputFilesAsync(snapshot.Photos.Select(p => p.Path));

        // Polls every 300 ms for up to 60 s until the attached count equals the photo count. The
        // check just before the sleep throws instead of sleeping past the deadline: after 59.8 s,
        // 59.8 + 0.3 ≥ 60, so it throws.
        var photoDeadline = DateTimeOffset.UtcNow.AddSeconds(60);
        while (DateTimeOffset.UtcNow < photoDeadline)
        {
            ct.ThrowIfCancellationRequested();
            await HardStopGuard.CheckPageAsync(Page);
            if (await AttachedCountAsync(dialog) == snapshot.Photos.Length) break;
            if (DateTimeOffset.UtcNow.AddMilliseconds(300) >= photoDeadline)
                throw new NeedsUserException("尚未確認每張照片都已加入貼文，沒有發佈。");
            await Task.Delay(300, ct);
        }
        // Open Facebook's edit-all view and match each uploaded local filename
        // with the thumbnails in visual order; two equal counts are not proof
        // that both uploads are correct.
        var edit = dialog.GetByRole(AriaRole.Button,
            new() { NameRegex = FacebookUi.Names("編輯全部", "Edit all") });
        // The filename and order check runs only when exactly one Edit all button exists;
        // otherwise the composer gets only the count check in VerifyComposerAsync.
        if (await edit.CountAsync() == 1)
        {
            await edit.ClickFacebookAsync();
            var photoEditor = await FacebookUi.UniqueVisibleAsync(
                Page.GetByRole(AriaRole.Dialog)
                    .Filter(new LocatorFilterOptions
                    {
                        Has = Page.GetByRole(AriaRole.Button,
                            new() { NameRegex = FacebookUi.Names("完成", "Done") })
                    }),
                "核對所有個人貼文照片");
            // Image labels are kept only when they equal a snapshot filename, so icons and other
            // images drop out. The remaining sequence must then match exactly: snapshot a.jpg,
            // b.jpg shown as b.jpg, a.jpg throws.
            var shown = (await photoEditor.GetByRole(AriaRole.Img).EvaluateAllAsync<string[]>(
                "es=>es.map(e=>e.getAttribute('aria-label')||e.getAttribute('alt')||'')"))
                .Where(n => snapshot.Photos.Any(p => Path.GetFileName(p.Path) == n));
            if (!shown.SequenceEqual(snapshot.Photos.Select(p => Path.GetFileName(p.Path))))
                throw new NeedsUserException("尚未逐張核對貼文照片與預覽的檔名及順序，沒有發佈。");
            await (await FacebookUi.UniqueVisibleAsync(
                    photoEditor.GetByRole(AriaRole.Button,
                        new() { NameRegex = FacebookUi.Names("完成", "Done") }),
                    "完成照片核對"))
                .ClickFacebookAsync();
            // After the editor closes, the composer is located again so the final check runs on
            // the dialog as it is now shown.
            dialog = await ComposerAsync(Page);
        }
        await VerifyComposerAsync(dialog, snapshot, ct);
        return dialog;
    }

    /// <summary>
    /// Finds the composer as the one dialog that holds the post textbox, in Chinese or English.
    /// </summary>
    public static Task<ILocator> ComposerAsync(IPage page) => FacebookUi.UniqueVisibleAsync(
        page.GetByRole(AriaRole.Dialog)
            .Filter(new LocatorFilterOptions
            {
                Has = page.GetByRole(AriaRole.Textbox,
                    new() { NameRegex = new Regex("在想些什麼|What's on your mind", RegexOptions.IgnoreCase) })
            }),
        "建立個人貼文的對話框");

    /// <summary>
    /// Needs exactly one visible privacy button whose whole accessible name says the post is shared
    /// with Public. The setting is never changed; any other state throws.
    /// </summary>
    public static async Task RequirePublicAsync(ILocator dialog)
    {
        var privacy = dialog.GetByRole(AriaRole.Button,
            new() { NameRegex = new Regex("^(?:編輯隱私設定。分享對象：所有人。|Edit privacy\\. Sharing with Public\\.)$", RegexOptions.IgnoreCase) });
        if (await privacy.CountAsync() != 1 || !await privacy.IsVisibleAsync())
            throw new NeedsUserException("這份預覽使用公開貼文，但 Facebook 的分享對象尚未確認為「所有人」。請先在 Facebook 核對設定，軟體沒有替你改隱私設定或發文。");
    }

    /// <summary>
    /// Last check before publishing: privacy, normalized text, attached count, and each local photo
    /// again.
    /// </summary>
    public static async Task VerifyComposerAsync(ILocator dialog, PublicationSnapshot snapshot, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        await RequirePublicAsync(dialog);
        var text = await (await FacebookUi.UniqueVisibleAsync(
                dialog.GetByRole(AriaRole.Textbox,
                    new() { NameRegex = new Regex("在想些什麼|What's on your mind", RegexOptions.IgnoreCase) }),
                "個人貼文文字欄"))
            .InnerTextAsync();
        if (Normalize(text) != Normalize(snapshot.Title + "\n" + snapshot.Description))
            throw new NeedsUserException("個人貼文文案與你確認的預覽不同，沒有發佈。");
        if (await AttachedCountAsync(dialog) != snapshot.Photos.Length)
            throw new NeedsUserException("Facebook 編輯器中的照片張數與預覽不同，沒有發佈。");
        foreach (var photo in snapshot.Photos) PublicationService.VerifyPhoto(photo);
    }

    /// <summary>
    /// Counts images in the attached-media group. If there is not exactly one such group, it counts
    /// remove-photo buttons instead. A single "+N" tile stands for hidden images and takes the
    /// place of one of them: 4 images plus "+3" gives 4 − 1 + 3 = 6.
    /// </summary>
    static async Task<int> AttachedCountAsync(ILocator dialog)
    {
        var group = dialog.GetByRole(AriaRole.Group,
            new() { NameRegex = FacebookUi.Names("已附加的影音內容", "Attached media") });
        if (await group.CountAsync() != 1)
            return await dialog.GetByRole(AriaRole.Button,
                new() { NameRegex = new Regex("移除(?:相片|照片)|Remove (?:photo|image)", RegexOptions.IgnoreCase) }).CountAsync();
        var count = await group.GetByRole(AriaRole.Img).CountAsync();
        var remaining = group.GetByText(new Regex("^\\+\\d+$"));
        if (await remaining.CountAsync() == 1 &&
            int.TryParse((await remaining.InnerTextAsync()).TrimStart('+'), out var more) &&
            count > 0) return count - 1 + more;
        return count;
    }

    public Task<TimelineAction> ExecuteAsync(
        Guid id,
        Func<CancellationToken, Task> authorize,
        CancellationToken ct) => ExecuteAsync(id, authorize, ct, null);

    /// <summary>
    /// requireRotationEnabled is called once before the entry is begun and again just before it is
    /// marked submitted, so turning rotation off in between stops the run before the click.
    /// </summary>
    public async Task<TimelineAction> ExecuteAsync(
        Guid id,
        Func<CancellationToken, Task> authorize,
        CancellationToken ct,
        Action? requireRotationEnabled)
    {
        var item = journal.Get(id);
        // The entry must belong to the current session's account before authorization is asked
        // for.
        if (item.AccountId != session.Account.Id)
            throw new InvalidOperationException("不是這次選擇的帳號。");
        await authorize(ct);
        requireRotationEnabled?.Invoke();
        // From Begin on, any exception marks the entry Failed in the catch block below.
        item = journal.Begin(id, DateTimeOffset.UtcNow);
        try
        {
            var snapshot = SnapshotFor(item);
            if (item.Kind == TimelineActionKind.Publish)
            {
                // Canonical links of earlier posts with the same text, used later to exclude them
                // when finding the new post.
                var prior = new HashSet<string>(StringComparer.Ordinal);
                // The callback is given only for daily rotation. It gathers the stored links of
                // this account's other publish entries and the links of matching posts already on
                // the profile. Each such post must give exactly one link, or nothing is published.
                var dialog = await PrepareComposerAsync(snapshot, ct, item.DailyRotation ?
                    async () =>
                    {
                        foreach (var previous in journal.All().Where(a =>
                                     a.Kind == TimelineActionKind.Publish &&
                                     a.Id != id &&
                                     a.AccountId == item.AccountId &&
                                     a.PostUrl != null))
                            prior.Add(TimelinePosts.CanonicalPost(previous.PostUrl!, item.ProfileUrl));
                        foreach (var old in await FindOwnedPostsAsync(snapshot, ct, false))
                        {
                            var links = await ReadPostLinksAsync(old, ct);
                            if (links.Count != 1)
                                throw new NeedsUserException("無法核對原有相同貼文的網址，輪播尚未發佈。");
                            prior.Add(links.Single());
                        }
                    } : null);
                var screen = await TimelinePublishScreen.OpenAsync(Page, dialog, snapshot, ct);
                // Authorization and the hard-stop check are repeated after the publish screen
                // opens, right before the click.
                await authorize(ct);
                await new HardStopGuard(session).VerifyAsync(ct);
                var publish = await screen.VerifyAsync(snapshot, ct);
                requireRotationEnabled?.Invoke();
                // Submitted is written before the click. If the run stops after clicking, the
                // entry is left in the submitted state that ReconcileAsync requires, along with
                // the prior links that discovery must exclude.
                item = journal.Submitted(id, DateTimeOffset.UtcNow,
                    item.DailyRotation ? prior : null);
                await publish.ClickFacebookAsync();
                // Waits up to 60 s for the publish dialog to close; a timeout throws and the entry
                // is marked Failed.
                await screen.Dialog.WaitForAsync(
                    new() { State = WaitForSelectorState.Hidden, Timeout = 60000 });
                // A null observed link makes ReadPublishedPostAsync search the profile for the new
                // post.
                var url = await ReadPublishedPostAsync(id, null, ct);
                item = journal.Verified(id, url);
            }
            else
            {
                // A removal entry points to its publish entry through ParentId, and that entry's
                // PostUrl is the post to remove.
                var parent = journal.Get(item.ParentId!.Value);
                // Opens the tracked post and needs exactly one owned, matching article there
                // before its action menu is opened.
                await VerifyPostAsync(parent.PostUrl!, snapshot, ct);
                var post = await FacebookUi.UniqueVisibleAsync(
                    (await FindOwnedPostAsync(snapshot, ct)).GetByRole(AriaRole.Button,
                        new() { NameRegex = new Regex("對.+的這則貼文採取的動作|Actions for this post", RegexOptions.IgnoreCase) }),
                    "這次個人貼文的操作選單");
                await post.ClickFacebookAsync();
                var permanent = item.Kind == TimelineActionKind.DeletePermanently;
                var names = permanent
                    ? FacebookUi.Names("刪除貼文", "Delete post")
                    : FacebookUi.Names("移到垃圾桶", "移至垃圾桶", "Move to trash", "Move to recycle bin");
                var choice = Page.GetByRole(AriaRole.Menuitem, new() { NameRegex = names })
                    .Or(Page.GetByRole(AriaRole.Button, new() { NameRegex = names }));
                // For a trash action, the label given here is a message telling the user to stop
                // when no trash option is offered; the post is then deleted only through a
                // separate permanent-delete entry.
                await (await FacebookUi.UniqueVisibleAsync(choice,
                    permanent ? "刪除這次個人貼文" : "此貼文沒有提供可還原的垃圾桶選項，請先停止；只有另行確認「永久刪除這次個人貼文」才會刪除"))
                    .ClickFacebookAsync();
                // The confirmation dialog's wording is checked against the chosen mode before its
                // button is even looked up.
                var confirmation = await RemovalConfirmationAsync(Page, permanent);
                var confirm = await FacebookUi.UniqueVisibleAsync(
                    confirmation.GetByRole(AriaRole.Button,
                        new() { NameRegex = permanent ? FacebookUi.Names("刪除", "Delete") : FacebookUi.Names("移動", "移到垃圾桶", "移至垃圾桶", "Move", "Move to trash", "Move to recycle bin") }),
                    permanent ? "確認永久刪除" : "確認移到垃圾桶");
                await authorize(ct);
                await new HardStopGuard(session).VerifyAsync(ct);
                // Makes sure the page is still the tracked post right before the entry is marked
                // submitted and the confirm button is clicked.
                RequireTarget(parent.PostUrl!);
                item = journal.Submitted(id, DateTimeOffset.UtcNow);
                await confirm.ClickFacebookAsync();
                await confirmation.WaitForAsync(new() { State = WaitForSelectorState.Hidden, Timeout = 30000 });
                // Reloads the post to prove it is gone before the entry is marked verified; the
                // verified record keeps the parent post's link.
                await VerifyRemovalAsync(parent.PostUrl!, ct);
                item = journal.Verified(id, parent.PostUrl!);
            }
            await SaveEvidenceAsync(item);
            return item;
        }
        catch (Exception ex)
        {
            // The error message is recorded; an account check failure also pauses the store.
            // Evidence of the failed state is saved before the exception is rethrown.
            journal.Failed(id, ex.Message);
            if (ex is AccountVerificationException identity) store.SetPaused(true, identity.PauseReason);
            await SaveEvidenceAsync(journal.Get(id));
            throw;
        }
    }

    /// <summary>
    /// Picks the dialog by a name that fits the mode. A permanent delete needs "cannot be undone"
    /// wording; a trash move is refused if the dialog mentions permanence, so a trash confirmation
    /// can never approve a permanent delete.
    /// </summary>
    public static async Task<ILocator> RemovalConfirmationAsync(IPage page, bool permanent)
    {
        var dialog = await FacebookUi.UniqueVisibleAsync(
            page.GetByRole(AriaRole.Dialog,
                new() { NameRegex = permanent
                    ? new Regex("永久刪除貼文|Permanently delete post", RegexOptions.IgnoreCase)
                    : new Regex("垃圾桶|trash|recycle bin", RegexOptions.IgnoreCase) }),
            "這次撤回方式的確認視窗");
        var text = await dialog.InnerTextAsync();
        if (permanent && !Regex.IsMatch(text, "無法回復|無法還原|can't be undone|cannot be undone|can't be restored",
                RegexOptions.IgnoreCase))
            throw new NeedsUserException("尚未核對永久刪除的說明，沒有送出。");
        if (!permanent && Regex.IsMatch(text, "永久|無法回復|無法還原|permanent|cannot be undone|can't be undone",
                RegexOptions.IgnoreCase))
            throw new NeedsUserException("目前畫面要求永久刪除，超出本次只移到垃圾桶的確認範圍，沒有送出。");
        return dialog;
    }

    /// <summary>
    /// Only for this account's entries left Submitted with a submit time. A publish entry has its
    /// link found and checked again; a removal entry has its own stored PostUrl checked for
    /// absence. Evidence is then saved.
    /// </summary>
    public async Task<TimelineAction> ReconcileAsync(
        Guid id,
        string? observedUrl,
        Func<CancellationToken, Task> authorize,
        CancellationToken ct)
    {
        var item = journal.Get(id);
        if (item.AccountId != session.Account.Id ||
            item.State != IntentState.Submitted ||
            item.SubmittedAt == null)
            throw new InvalidOperationException("只能查證這個帳號已送出但結果不明的個人貼文。");
        await authorize(ct);
        var url = item.Kind == TimelineActionKind.Publish
            ? await ReadPublishedPostAsync(id, observedUrl, ct)
            : item.PostUrl ?? throw new NeedsUserException("找不到原貼文網址。");
        if (item.Kind != TimelineActionKind.Publish)
            await VerifyRemovalAsync(url, ct);
        var result = journal.Verified(id, url);
        await SaveEvidenceAsync(result);
        return result;
    }

    /// <summary>
    /// A given observed link is made canonical instead of searched for. Either way, the link must
    /// not be one of the prior links, and it must open to exactly one owned post with the same
    /// text.
    /// </summary>
    public async Task<string> ReadPublishedPostAsync(Guid id, string? observedUrl, CancellationToken ct)
    {
        var item = journal.Get(id);
        if (item.Kind != TimelineActionKind.Publish || item.AccountId != session.Account.Id || item.SubmittedAt == null)
            throw new NeedsUserException("請選擇這個帳號已送出的個人貼文。");
        var snapshot = SnapshotFor(item);
        var url = string.IsNullOrWhiteSpace(observedUrl)
            ? await DiscoverAsync(snapshot, ct, item.PriorPostUrls)
            : TimelinePosts.CanonicalPost(observedUrl, item.ProfileUrl);
        if (item.PriorPostUrls?.Contains(url, StringComparer.Ordinal) == true)
            throw new NeedsUserException("這個網址是送出前就有的舊貼文。");
        await VerifyPostAsync(url, snapshot, ct);
        // For a rotation post, the same text can already exist, so the matching article must also
        // carry exactly this link with a timestamp inside the submit window.
        if (item.DailyRotation)
        {
            var row = await FindOwnedPostAsync(snapshot, ct);
            var linked = await ReadPostLinksAsync(row, ct, item.SubmittedAt);
            if (!linked.SetEquals([url]))
                throw new NeedsUserException("已找到相同文案，還無法確認貼文時間符合本次送出時間。");
        }
        return url;
    }

    /// <summary>
    /// A rotation entry, or a removal whose parent is a rotation entry, gets its description
    /// rebuilt from the version's facts with private fields removed. Matching then uses the text
    /// that was actually posted, not the stored snapshot text.
    /// </summary>
    PublicationSnapshot SnapshotFor(TimelineAction item)
    {
        var publications = new PublicationService(store);
        var snapshot = publications.GetSnapshot(item.SnapshotId);
        if (!item.DailyRotation &&
            (item.ParentId is not { } parentId || !journal.Get(parentId).DailyRotation))
        {
            return snapshot;
        }
        var facts = publications.GetVersion(snapshot.VersionId).Facts;
        var remaining = facts with
        {
            AdditionalFacts = facts.AdditionalFacts
                .Where(pair => !SharePackageBuilder.IsPrivateField(pair.Key))
                .ToDictionary(pair => pair.Key, pair => pair.Value)
        };
        return snapshot with { Description = remaining.Description(snapshot.Brand) };
    }

    /// <summary>
    /// Makes up to two profile visits of eight screens each, so at most 16 screens. On each screen
    /// it collects links from owned, matching posts and removes the prior links. One link left is
    /// returned; several throw; none leads to a scroll and a short wait.
    /// </summary>
    async Task<string> DiscoverAsync(
        PublicationSnapshot snapshot,
        CancellationToken ct,
        string[]? priorUrls = null)
    {
        // Facebook can move or delay a newly published action bar.  Keep the
        // failure conservative, but give every unique, unchanged, confirmed-own
        // candidate a fair chance before asking the author to inspect it.
        for (var visit = 0; visit < 2; visit++)
        {
            await Page.GotoAsync(session.Account.ProfileUrl, new() { WaitUntil = WaitUntilState.DOMContentLoaded });
            await new HardStopGuard(session).VerifyAsync(ct);
            for (var screen = 0; screen < 8; screen++)
            {
                ct.ThrowIfCancellationRequested();
                await HardStopGuard.CheckPageAsync(Page);
                var found = new HashSet<string>(StringComparer.Ordinal);
                // Keep each action bar with its author/body. Collecting every
                // cached timestamp on the page lets an older similarly worded
                // post pollute an otherwise unique fresh candidate.
                foreach (var row in await FindOwnedPostsAsync(snapshot, ct, false))
                {
                    var linked = await ReadPostLinksAsync(row, ct);
                    // Each matching article must give exactly one link; an unclear article stops
                    // the search instead of guessing.
                    if (linked.Count != 1)
                        throw new NeedsUserException("貼文網址尚未唯一確認，請查看結果。");
                    found.UnionWith(linked);
                }
                if (priorUrls != null) found.ExceptWith(priorUrls);
                if (found.Count == 1) return found.Single();
                if (found.Count > 1)
                    throw new NeedsUserException("找到多篇相同的個人貼文，請核對原網址。");
                await FacebookClick.SpacedAsync(() =>
                    Page.EvaluateAsync("() => window.scrollBy(0, Math.round(window.innerHeight * 0.9))"),
                    ct);
                await Task.Delay(900, ct);
            }
        }
        throw new NeedsUserException("可能已發佈，但尚未取得本次個人貼文網址。請查看結果，不能重新送出。");
    }

    /// <summary>
    /// Collects canonical links of visible anchors under root. When submitted is given, it keeps
    /// only links whose timestamp falls in the submit window.
    /// </summary>
    async Task<HashSet<string>> ReadPostLinksAsync(
        ILocator root,
        CancellationToken ct,
        DateTimeOffset? submitted = null)
    {
        var links = root.Locator("a[href]");
        var found = new HashSet<string>(StringComparer.Ordinal);
        // The count is read again on every pass, so links added while hovering are included.
        for (var index = 0; index < await links.CountAsync(); index++)
        {
            ct.ThrowIfCancellationRequested();
            var link = links.Nth(index);
            if (!await link.IsVisibleAsync()) continue;
            var raw = await link.GetAttributeAsync("href");
            var url = TryCanonical(raw);
            // A link that does not canonicalize, and is not inside an h2 heading, is hovered once
            // and read again, since the page can rewrite its href on hover.
            if (url == null && await link.Locator("xpath=ancestor::h2").CountAsync() == 0)
            {
                await link.HoverAsync();
                await Task.Delay(150, ct);
                raw = await link.GetAttributeAsync("href");
                url = TryCanonical(raw);
            }
            if (url != null && (submitted == null ||
                                await MatchesTimestampAsync(Page, link, submitted.Value, ct))) found.Add(url);
        }
        return found;
    }

    /// <summary>
    /// Checks aria-label and title first. If neither matches, it moves the mouse to the corner,
    /// waits for any open tooltip to close, hovers the link and reads the tooltip. Any of these
    /// timing out counts as no match.
    /// </summary>
    internal static async Task<bool> MatchesTimestampAsync(
        IPage page,
        ILocator link,
        DateTimeOffset submitted,
        CancellationToken ct,
        int maxDelayMinutes = 5)
    {
        foreach (var attribute in new[] { "aria-label", "title" })
        {
            if (MatchesPublicationMinute(await link.GetAttributeAsync(attribute), submitted, maxDelayMinutes))
                return true;
        }

        var tips = page.GetByRole(AriaRole.Tooltip).Filter(new() { Visible = true });
        await page.Mouse.MoveAsync(0, 0);
        try
        {
            await tips.First.WaitForAsync(
                new() { State = WaitForSelectorState.Hidden, Timeout = 2_000 });
            await link.HoverAsync(new() { Timeout = 3_000 });
            await tips.First.WaitForAsync(new() { Timeout = 2_500 });
        }
        catch (System.TimeoutException) { return false; }
        ct.ThrowIfCancellationRequested();
        // The tooltip counts only if it is the single visible one and the link is still hovered,
        // so a tooltip from another element is not read.
        var oneTip = await tips.CountAsync() == 1 &&
                     await link.EvaluateAsync<bool>("e => e.matches(':hover')");
        return oneTip && MatchesPublicationMinute(await tips.InnerTextAsync(),
            submitted, maxDelayMinutes);
    }

    /// <summary>
    /// Reads a Chinese timestamp with all whitespace removed, or an English one with " at "
    /// removed. It accepts times from the submit minute in Taiwan time up to maxDelayMinutes later:
    /// a submit at 14:03:40 gives 14:03, so 14:08 passes while 14:02 and 14:09 fail.
    /// </summary>
    internal static bool MatchesPublicationMinute(
        string? label,
        DateTimeOffset submitted,
        int maxDelayMinutes = 5)
    {
        if (string.IsNullOrWhiteSpace(label)) return false;
        var text = Normalize(label).Replace(" at ", " ", StringComparison.OrdinalIgnoreCase);
        if (!DateTime.TryParseExact(Regex.Replace(text, "\\s+", ""),
                new[] { "yyyy年M月d日ddddtth:mm", "yyyy年M月d日tth:mm" },
                CultureInfo.GetCultureInfo("zh-TW"), DateTimeStyles.None, out var exact) &&
            !DateTime.TryParseExact(text,
                new[] { "dddd, MMMM d, yyyy h:mm tt", "MMMM d, yyyy h:mm tt" },
                CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.AllowWhiteSpaces, out exact))
            return false;
        // The parsed label has no zone, so the submit time is converted to Taiwan time and its
        // seconds are cut off before comparing.
        var local = TimeZoneInfo.ConvertTime(submitted, TaiwanClock.Zone).DateTime;
        var minute = local.AddTicks(-(local.Ticks % TimeSpan.TicksPerMinute));
        return exact >= minute && exact <= minute.AddMinutes(maxDelayMinutes);
    }

    /// <summary>
    /// Returns null for blank, fragment-only or query-only hrefs and for anything that throws
    /// ArgumentException. Relative hrefs are resolved against the current page URL.
    /// </summary>
    string? TryCanonical(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw) || raw.StartsWith('#') || raw.StartsWith('?')) return null;
        try
        {
            var facebook = FacebookUrls.Parse(new Uri(new Uri(Page.Url), raw).AbsoluteUri);
            var query = System.Web.HttpUtility.ParseQueryString(facebook.Query);
            // Profiles at /profile.php use the verified numeric user id as the path segment; other
            // profiles use their own path.
            var vanity = new Uri(session.Account.ProfileUrl).AbsolutePath == "/profile.php"
                ? session.VerifiedFacebookUserId
                : new Uri(session.Account.ProfileUrl).AbsolutePath.Trim('/');
            if (facebook.Host is "www.facebook.com" or "facebook.com" &&
                facebook.AbsolutePath is "/permalink.php" or "/story.php" &&
                query["id"] == session.VerifiedFacebookUserId &&
                Regex.IsMatch(query["story_fbid"] ?? "", "^[A-Za-z0-9]+$"))
                return TimelinePosts.CanonicalPost(
                    $"https://www.facebook.com/{vanity}/posts/{query["story_fbid"]}/",
                    session.Account.ProfileUrl);
            // Numeric-id post paths are rewritten only when the id is the verified user; any other
            // link goes straight to CanonicalPost.
            var match = Regex.Match(facebook.AbsolutePath, "^/(\\d+)/posts/([A-Za-z0-9]+)/?$");
            if (match.Success && match.Groups[1].Value == session.VerifiedFacebookUserId)
                return TimelinePosts.CanonicalPost(
                    $"https://www.facebook.com/{vanity}/posts/{match.Groups[2].Value}/",
                    session.Account.ProfileUrl);
            return TimelinePosts.CanonicalPost(facebook.AbsoluteUri, session.Account.ProfileUrl);
        }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Exactly one owned, fully matching post is required; zero or several throw.
    /// </summary>
    async Task<ILocator> FindOwnedPostAsync(PublicationSnapshot snapshot, CancellationToken ct)
    {
        var matches = await FindOwnedPostsAsync(snapshot, ct);
        if (matches.Count != 1)
            throw new NeedsUserException("無法唯一核對本人與完整文案相符的個人貼文，沒有重送或刪除。");
        return matches[0];
    }

    /// <summary>
    /// Starts from visible elements whose text equals the title exactly, and climbs to the nearest
    /// div that holds a post action button. An article counts only if a heading link points to this
    /// account's profile and its expanded, normalized text contains the title and description.
    /// waitForTitle is false in scans where finding nothing is normal.
    /// </summary>
    async Task<List<ILocator>> FindOwnedPostsAsync(
        PublicationSnapshot snapshot,
        CancellationToken ct,
        bool waitForTitle = true)
    {
        var titles = Page.GetByText(snapshot.Title, new() { Exact = true });
        // Immediately after submitting, the new post can render late. Waiting
        // for the short title avoids a false "not found" result without
        // broadening the uniqueness test.
        if (waitForTitle)
            await titles.First.WaitForAsync(new() { State = WaitForSelectorState.Visible, Timeout = 45000 });
        var matches = new List<ILocator>();
        for (var index = 0; index < await titles.CountAsync(); index++)
        {
            ct.ThrowIfCancellationRequested();
            var title = titles.Nth(index);
            if (!await title.IsVisibleAsync()) continue;
            // Require this account's own action bar on a unique post article
            // before treating a repeated phrase as that post.
            var article = title.Locator("xpath=ancestor::div[.//*[@role='button' and (contains(@aria-label,'這則貼文') or @aria-label='Actions for this post')]][1]");
            // An ancestor that is missing or ambiguous is skipped, not guessed.
            if (await article.CountAsync() != 1) continue;
            var authors = article.GetByRole(AriaRole.Heading).Locator("a[href]");
            var own = false;
            for (var link = 0; link < await authors.CountAsync(); link++)
            {
                var url = await authors.Nth(link).GetAttributeAsync("href");
                try
                {
                    // Both sides go through CanonicalProfile, so relative and absolute author
                    // links compare the same way; malformed hrefs are ignored.
                    if (url != null && FacebookUrls.CanonicalProfile(new Uri(new Uri(Page.Url), url).AbsoluteUri) ==
                        FacebookUrls.CanonicalProfile(session.Account.ProfileUrl)) own = true;
                }
                catch (ArgumentException) { }
            }
            if (!own) continue;
            // A long body can be collapsed. Expand it before comparing its
            // complete title and description text.
            var hiddenBody = article.GetByRole(AriaRole.Button,
                new() { NameRegex = FacebookUi.Names("查看更多", "See more") });
            if (await hiddenBody.CountAsync() == 1 && await hiddenBody.IsVisibleAsync())
                await hiddenBody.ClickFacebookAsync();
            if (Normalize(await article.InnerTextAsync()).Contains(Normalize(Text(snapshot)), StringComparison.Ordinal))
                matches.Add(article);
        }
        return matches;
    }

    /// <summary>
    /// Opens the canonical post link, runs the hard-stop check and confirms the page did not land
    /// somewhere else, then needs exactly one owned, matching article.
    /// </summary>
    public async Task VerifyPostAsync(string url, PublicationSnapshot snapshot, CancellationToken ct)
    {
        url = TimelinePosts.CanonicalPost(url, session.Account.ProfileUrl);
        await Page.GotoAsync(url, new() { WaitUntil = WaitUntilState.DOMContentLoaded });
        await new HardStopGuard(session).VerifyAsync(ct);
        RequireTarget(url);
        await FindOwnedPostAsync(snapshot, ct);
    }

    /// <summary>
    /// The current page URL and the target must have the same canonical form, so a redirect to
    /// another post or to the profile throws.
    /// </summary>
    void RequireTarget(string url)
    {
        if (TryCanonical(Page.Url) != TimelinePosts.CanonicalPost(url, session.Account.ProfileUrl))
            throw new NeedsUserException("目前頁面不是這次追蹤的個人貼文，已停止。");
    }

    /// <summary>
    /// After removal, the post link must show exactly one "content isn't available" message within
    /// 30 s.
    /// </summary>
    async Task VerifyRemovalAsync(string url, CancellationToken ct)
    {
        await Page.GotoAsync(url, new() { WaitUntil = WaitUntilState.DOMContentLoaded });
        await new HardStopGuard(session).VerifyAsync(ct);
        RequireTarget(url);
        var absent = Page.GetByText(new Regex(
            "^(?:目前無法查看此內容|此內容目前無法顯示|此內容目前無法查看|This content isn't available right now|This content isn't available at the moment)\\.?$",
            RegexOptions.IgnoreCase));
        await absent.First.WaitForAsync(new() { State = WaitForSelectorState.Visible, Timeout = 30000 });
        if (await absent.CountAsync() != 1)
            throw new NeedsUserException("移到垃圾桶後尚未確認原貼文已無法查看，請先查證，不重送。");
    }

    /// <summary>
    /// Files are named by entry id and a UTC timestamp to the millisecond, and the JSON and
    /// viewport screenshot share that base name, so several saves for one entry stay apart.
    /// </summary>
    async Task SaveEvidenceAsync(TimelineAction item)
    {
        var folder = Path.Combine(store.Workspace, "evidence", "timeline");
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, $"{item.Id}-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}");
        File.WriteAllText(file + ".json", DataJson.Serialize(item));
        await Page.ScreenshotAsync(new() { Path = file + ".png", FullPage = false });
    }

    /// <summary>
    /// Non-breaking spaces become spaces, whitespace runs become one space, and the ends are
    /// trimmed.
    /// </summary>
    static string Normalize(string value) => Regex.Replace(value.Replace('\u00A0', ' '), "\\s+", " ").Trim();
}
