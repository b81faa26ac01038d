/*
 * Runs the background and on-request checks of paused Facebook accounts, and the on-site draft
 * editing, for the partial AppViewModel. CheckPausedFacebookWorkAsync claims a due recovery
 * revision and probes each affected account through FacebookRecoveryProbe. It then re-authorizes
 * the member with the cloud and resumes the schedule, and once it holds a claim it books the next
 * check with FacebookRecoveryQueue.Wait. ShowFacebookStatusAsync opens one account's status page
 * and takes turns with the background check through the browserBusy and manualBrowserBusy flags.
 * The field-draft commands keep documents in a DesktopFieldSyncStore keyed by the logged-in member
 * and open FieldDraftWindow, then either adopt the draft or sync it with the cloud.
 */
namespace RealtorAuto.Desktop;

using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using RealtorAuto.Core;
using RealtorAuto.Automation;

public sealed partial class AppViewModel : Notify, IDisposable
{
    /// <summary>
    /// Picks one pause reason: the worker's own manual pause when the global recovery queue is due,
    /// otherwise the first stored hold whose reason parses as a confirmed restriction. A null
    /// reason or one that does not parse ends the pass before anything is claimed.
    /// </summary>
    async Task CheckPausedFacebookWorkAsync(System.DateTimeOffset now)
    {
        var worker = Store.GetWorkerState();
        // A user-opened status window, a foreground command holding the semaphore, or a stopped
        // dispatcher all skip this pass, so the browser has one user at a time.
        if (manualBrowserBusy || commands.CurrentCount == 0 || StopDispatch) return;
        var local = worker.Paused && FacebookAccountPause.Read(worker.Reason) is not null
            && new FacebookRecoveryQueue(Store).State().NextAt <= now
            ? worker.Reason : null;
        var reason = local ?? Store.GetFacebookHolds().FirstOrDefault(h =>
            FacebookAccountPause.Read(h.Reason) is { IsConfirmedRestriction: true }).Reason;
        if (reason is null || FacebookAccountPause.Read(reason) is not { } issue) return;
        var recovery = new FacebookRecoveryQueue(Store, issue.AccountId);
        var prior = recovery.State();
        // Takes the worker lock and disposes it at once, which only tests whether another browser
        // worker is running. A busy lock leaves without claiming, so no revision is spent.
        try { using var worker2 = BrowserSession.AcquireWorkerLock(Store); } catch (BrowserWorkerBusyException) { return; }
        // Claim runs only when the account's queue is due. Its revision must be passed back to
        // Wait and ResumeVerified, and a missing claim ends the pass.
        long? claim = prior.NextAt <= now ? recovery.Claim(reason, now) : null;
        if (claim is not { } revision) return;
        var accounts = Store.GetAccounts();
        // An issue with no account id targets every account placed in a Facebook slot.
        var targets = accounts.Where(a => a.Id == issue.AccountId || (issue.AccountId is null && FacebookAccountSlots.Any(
            s => s.Account?.Id == a.Id)))
            .ToArray();
        // Member id and device binding are captured before any awaits. The returned ticket is
        // later compared against them, so a login or binding change during the probe blocks the
        // resume.
        var memberId = cloud!.Member?.Id;
        var binding = cloud.Binding?.Id;
        bool AccountMatches() => cloud.Member?.Id == memberId && cloud.Binding?.Id == binding;
        string? human = null;
        var note = "帳號狀態尚未確認，工作台稍後會自動再查。";
        // Default next-check interval. The branches below may shorten it: 1 minute when the
        // browser worker is busy, 30 minutes for an unconfirmed issue that is held.
        var delay = issue.IsConfirmedRestriction ? FacebookRecoveryQueue.RestrictionCheckInterval : FacebookRecoveryQueue.UnconfirmedCheckInterval;
        try
        {
            // Setting browserBusy makes ShowFacebookStatusAsync wait for this pass. Every return
            // inside the try still reaches the finally, which records note and delay and clears
            // the flag.
            browserBusy = true; Changed(nameof(IsRunning));
            if (targets.Length == 0) { note = "等候可核對的原 Facebook 帳號。"; return; }
            if (memberId is null || binding is null || cloud.Member?.DeviceBindingId != binding)
            { note = "等待會員登入並綁定這台電腦。"; return; }
            // When the previous pass stopped on the expired-membership note and membership is
            // still inactive, membership is refreshed first. If it is still inactive, the pass
            // repeats that note and returns without opening a browser.
            if (prior.Note == "Facebook 帳號已查證正常。會員使用期限已到，續期後會自動再查並繼續排程。" &&
                cloud.Member is { Active: false })
            {
                await cloud.RefreshMemberAsync(stop.Token);
                if (cloud.Member is { Active: false })
                { note = "Facebook 帳號已查證正常。會員使用期限已到，續期後會自動再查並繼續排程。"; return; }
            }
            var healthy = true;
            var restricted = false;
            foreach (var account in targets)
            {
                if (!AccountMatches()) return;
                var label = FacebookAccountSlots.FirstOrDefault(s => s.Account?.Id == account.Id)?.Label ?? account.DisplayName;
                SetBackgroundWork("正在向 Facebook 核對 " + label + " 的 Marketplace 功能限制明細。");
                FacebookCheck check;
                // A busy browser worker retries after one minute. Connection-type failures count
                // as Temporary results, so the loop goes on to the next account with the pass
                // marked unhealthy.
                try { check = await FacebookRecoveryProbe.CheckAsync(Store, account, issue, stop.Token); }
                catch (BrowserWorkerBusyException) { delay = TimeSpan.FromMinutes(1); return; }
                catch (Exception ex) when (ex is NeedsUserException or Microsoft.Playwright.PlaywrightException
                    or TimeoutException or IOException or HttpRequestException)
                {
                    check = new(FacebookCheckResult.Inconclusive, "暫時無法連線核對 Facebook，工作台稍後會自動再查。");
                }
                if (check.Result != FacebookCheckResult.Healthy)
                {
                    healthy = false;
                    // A Held result needs the user, so it ends the loop and stores the account in
                    // human. An unconfirmed issue is rechecked after 30 minutes unless the detail
                    // is the one text that keeps the default delay.
                    if (check.Result == FacebookCheckResult.NeedsPerson)
                    {
                        note = check.Detail; human = account.Id;
                        if (!issue.IsConfirmedRestriction && check.Detail != "Facebook 已限制這個帳號，並提供本人申訴或複查的入口。")
                            delay = TimeSpan.FromMinutes(30);
                        break;
                    }
                    // Once an account reports Restricted, later details no overwrite its note. For
                    // example, results Temporary, Restricted, Temporary leave the Restricted
                    // detail.
                    if (!restricted) note = check.Detail;
                    if (check.Result == FacebookCheckResult.Restricted)
                    {
                        restricted = true;
                        // An unconfirmed issue whose probe returned a confirmed hold is stored as
                        // a pause for that account. That account's queue keeps its revision and
                        // due time but takes the new detail.
                        if (!issue.IsConfirmedRestriction &&
                            check.HoldReason is { } confirmedHold &&
                            FacebookAccountPause.Read(confirmedHold)?.IsConfirmedRestriction == true)
                        {
                            Store.SetPaused(true, FacebookAccountPause.Encode(account.Id, confirmedHold));
                            var applied = new FacebookRecoveryQueue(Store, account.Id);
                            var state = applied.State();
                            applied.Wait(state.Revision, state.NextAt, check.Detail, null);
                        }
                    }
                }
            }
            // Resuming needs every target to be Healthy. Any other result returns here, and the
            // finally schedules the retry.
            if (!healthy || !AccountMatches()) return;
            if (cloud.Member is { Active: false })
            {
                await cloud.RefreshMemberAsync(stop.Token);
                if (cloud.Member is { Active: false })
                { note = "Facebook 帳號已查證正常。會員使用期限已到，續期後會自動再查並繼續排程。"; return; }
            }
            // The authorization ticket must still name the captured member and binding, be active,
            // and not have expired. If any of these fails, the pass returns with the default note.
            var ticket = await cloud.AuthorizeAsync(Store, stop.Token);
            if (!AccountMatches() || !ticket.Member.Active || ticket.Member.Id != memberId ||
                ticket.Member.DeviceBindingId != binding || ticket.ExpiresAt <= DateTimeOffset.UtcNow) return;
            // ResumeVerified receives the claimed revision. When it reports success, the user is
            // told, and nextHeartbeat is cleared with an atomic exchange.
            if (recovery.ResumeVerified(revision, reason, issue.Reason, accounts, DateTimeOffset.UtcNow))
            {
                Message = string.Join("、", targets.Select(a => a.DisplayName)) + " 已確認恢復，已繼續原排程。";
                Interlocked.Exchange(ref nextHeartbeat, 0);
            }
        }
        catch (InvalidOperationException ex) { note = PlainMessage.ForUser(ex.Message); }
        catch (Exception ex) when ((ex is NeedsUserException or Microsoft.Playwright.PlaywrightException or TimeoutException
            or IOException or HttpRequestException or OperationCanceledException) && !stop.IsCancellationRequested)
        { note = "查證暫時中斷，工作台稍後會自動再查。"; }
        finally
        {
            // For the group-restriction reason, the first line of the previous note is kept in
            // front of the new note when it contains 結束 and the new note does not. A detail that
            // carries that marker therefore survives a failed recheck.
            if (issue.Reason == "Facebook 帳號狀態顯示社團功能受限，正在等待官方解除。")
            {
                var priorDetail = prior.Note?.Split('\n')[0];
                if (priorDetail?.Contains("結束", StringComparison.Ordinal) == true &&
                    !note.Contains("結束", StringComparison.Ordinal))
                    note = priorDetail + "\n" + note;
            }
            // The next check is scheduled from the now passed in, not the current time. For
            // example, now 10:00 with the busy-worker delay gives 10:01.
            recovery.Wait(revision, now + delay, note, human);
            SetBackgroundWork(null); browserBusy = false; Changed(nameof(IsRunning));
        }
    }
    /// <summary>
    /// Shows the chosen account's status page, but only while its pause reason still parses and
    /// belongs to that account or to no account. Afterwards, every reason except the over-use text
    /// asks the queue to recheck after the manual visit.
    /// </summary>
    async Task OpenFacebookStatusAsync(object? parameter)
    {
        if (parameter is not FacebookRecoveryAccount choice) return;
        var worker = Store.GetWorkerState();
        var reason = Store.GetFacebookHolds().FirstOrDefault(h => h.AccountId == choice.Id).Reason ?? worker.Reason;
        var issue = FacebookAccountPause.Read(reason);
        if (issue is null || issue.AccountId is not null && issue.AccountId != choice.Id)
        {
            RefreshLocal();
            Message = "暫停原因已變更，請查看首頁的最新狀態。";
            return;
        }
        await ShowFacebookStatusAsync(Store.GetAccount(choice.Id), choice.Name, text => RecoveryStatus = text);
        if (issue.Reason != "Facebook 顯示因過度使用而暫時功能受限。已停止操作，等待 Facebook 解除限制。")
            new FacebookRecoveryQueue(Store, issue.AccountId).RecheckAfterManualVisit(reason);
    }
    /// <summary>
    /// Only NeedsUserException text reaches the user. Every other failure maps to one generic
    /// message.
    /// </summary>
    static string FacebookStatusError(Exception ex)
        => ex is NeedsUserException ? PlainMessage.ForUser(ex.Message) : "Facebook 帳號狀態頁未能開啟。請確認網路，關閉此帳號的專用視窗後再試。";
    /// <summary>
    /// manualBrowserBusy blocks new background passes, and the loop polls every 250 ms until a
    /// running pass clears browserBusy. Stopping dispatch ends the wait with
    /// OperationCanceledException.
    /// </summary>
    async Task ShowFacebookStatusAsync(FacebookAccount account, string instanceName, Action<string> status)
    {
        manualBrowserBusy = true; Changed(nameof(IsRunning));
        try
        {
            if (browserBusy) status("已收到要求，目前的 Facebook 工作結束後會開啟「" + instanceName + "」的帳號狀態。");
            while (browserBusy && !StopDispatch) await Task.Delay(250, stop.Token);
            if (StopDispatch) throw new OperationCanceledException();
            status("正在開啟「" + instanceName + "」的 Facebook 帳號狀態…");
            FacebookCheck? detail = null;
            // The hold reason and queue revision are read before the browser opens.
            // NoteMarketplaceFullAccess then applies to the state seen at the start.
            var heldReason = Store.GetFacebookHolds().FirstOrDefault(h => h.AccountId == account.Id).Reason;
            var recovery = new FacebookRecoveryQueue(Store, account.Id);
            var revision = recovery.State().Revision;
            if (await RealtorAuto.Automation.AccountConnection.OpenStatusAsync(
                Store, account,
                () => status("已開啟「" + instanceName + "」的帳號狀態。讀到 Marketplace 結果後，工作台會自動關閉查詢視窗。"),
                stop.Token, () => status("已排隊開啟「" + instanceName + "」的帳號狀態。瀏覽器目前使用中，工作結束後會自動開啟。"),
                result =>
                {
                    detail = result;
                    // A hold read from the page pauses the account, but only while that account is
                    // still in the store. For the group-restriction text, the queue's due time,
                    // revision and human account stay unchanged, and only the note gets the page
                    // detail.
                    if (result.HoldReason is { } reason && Store.GetAccounts().Contains(account))
                    {
                        var encoded = FacebookAccountPause.Encode(account.Id, reason);
                        Store.SetPaused(true, encoded);
                        if (reason == "Facebook 帳號狀態顯示社團功能受限，正在等待官方解除。" &&
                            Store.GetFacebookHolds().Any(h => h.AccountId == account.Id && h.Reason == encoded))
                        {
                            var state = recovery.State();
                            recovery.Wait(state.Revision, state.NextAt, result.Detail, state.HumanAccount);
                        }
                    }
                    status(result.Detail);
                }) && Store.IsFacebookAccountHeld(account.Id))
            {
                if (heldReason is not null) recovery.NoteMarketplaceFullAccess(heldReason, revision);
                status(instanceName + " 的 Marketplace 內頁顯示完整權限。工作台將依首頁時間確認是否可恢復原排程。");
            }
            else
                status(detail?.Detail ?? "已關閉「" + instanceName + "」的 Facebook 帳號狀態視窗。");
        }
        finally { manualBrowserBusy = false; Changed(nameof(IsRunning)); }
    }
    public ObservableCollection<FieldDraftRow> FieldDrafts { get; } = [];
    public string FieldSyncStatus { get => fieldSyncStatus; private set => Set(ref fieldSyncStatus, value); }
    public bool ShowFieldDrafts { get => showFieldDrafts; set => Set(ref showFieldDrafts, value); }
    public FieldDraftRow? SelectedFieldDraft
    {
        get => selectedFieldDraft;
        set
        {
            if (Set(ref selectedFieldDraft, value))
            { Changed(nameof(CanDeleteFieldDraft)); Changed(nameof(CanPromoteFieldDraft)); }
        }
    }
    /// <summary>
    /// A draft that already has a formal property can be opened and promoted, but not deleted.
    /// </summary>
    public bool CanDeleteFieldDraft => SelectedFieldDraft is { CanOpen: true, HasFormalProperty: false };
    public bool CanPromoteFieldDraft => SelectedFieldDraft is { CanOpen: true };
    public ActionCommand SyncFieldDraftsCommand { get; private set; } = null!;
    public ActionCommand NewFieldDraftCommand { get; private set; } = null!;
    public ActionCommand EditFieldDraftCommand { get; private set; } = null!;
    public ActionCommand ImportExistingFieldCommand { get; private set; } = null!;
    public ActionCommand AdoptFieldDraftCommand { get; private set; } = null!;
    public ActionCommand DeleteFieldDraftCommand { get; private set; } = null!;
    public ActionCommand ResolveFieldConflictCommand { get; private set; } = null!;
    public ActionCommand OpenFieldPhoneCommand { get; private set; } = null!;
    public bool CanSaveTraditionalDraft => SelectedProperty is null || SelectedProperty.Facts.Template != PropertyTemplate.Land;

    /// <summary>
    /// Facts stay editable in the main editor only for a property that is not in the field cache.
    /// Otherwise they are edited through the field draft.
    /// </summary>
    public bool CanEditTraditionalFacts => CanSaveTraditionalDraft
        && (SelectedProperty is null || !FieldCache.Contains(SelectedProperty.Id));

    public string FieldProjectionHint => CanSaveTraditionalDraft
        ? (CanEditTraditionalFacts
            ? ""
            : "回到列表，點「編輯物件」可修改坪數、房屋資料及照片。此處可直接調整廣告照片順序。")
        : "土地物件已停止支援。既有資料可查閱。";

    void ConfigureFieldProjectionEditor()
    {
        // Unsupported land templates make every field read-only. Properties in the field cache
        // leave only the "private" field editable.
        var confirmedField = !CanEditTraditionalFacts;
        foreach (var field in Editor.Fields)
            field.IsReadOnly = !CanSaveTraditionalDraft || (confirmedField && field.Key != "private");
        Changed(nameof(CanSaveTraditionalDraft));
        Changed(nameof(CanEditTraditionalFacts));
        Changed(nameof(FieldProjectionHint));
    }

    /// <summary>
    /// Created on first use and shared by all field-draft methods that follow.
    /// </summary>
    DesktopFieldSyncStore FieldCache => fieldCache ??= new(Store);

    /// <summary>
    /// Each field-draft path starts here, so with no logged-in member the action fails with a
    /// message before touching the cache.
    /// </summary>
    string FieldMember() => cloud!.Member?.Id ?? throw new InvalidOperationException("請先到「我的」登入會員。");

    public async Task OpenFieldDraftFromListAsync(FieldDraftRow? row)
    {
        if (closing) return;
        // The wait does not block: a zero timeout returns false at once when another command holds
        // the semaphore.
        if (!commands.Wait(0)) { Message = "正在處理上一個操作，請等完成後再開啟這筆草稿。"; return; }
        var opened = false;
        try
        {
            // The row must be the same instance still in the list. A row from before a refresh is
            // rejected even when its id matches.
            if (!FieldDrafts.Any(current => ReferenceEquals(current, row)))
                throw new InvalidOperationException("草稿清單已更新，請重新按這筆的「開啟草稿」。");
            var member = FieldMember();
            var document = DataJson.Deserialize<FieldPropertyDocument>(
                (FieldCache.Get(member, row!.Document.Id) ?? throw new InvalidOperationException("這筆草稿已不在目前會員的清單，請重新同步。")).Json);
            if (document.Deleted) throw new InvalidOperationException("這筆草稿已移除，請重新同步清單。");
            foregroundWorking = true;
            RefreshMonster(Store.GetWorkerState().Paused);
            SelectedFieldDraft = row;
            // An accepted dialog adopts the draft and returns, so the sync at the end is skipped.
            // A cancelled or closed dialog sets opened.
            if (OpenFieldEditor(document))
            {
                await ConvertFieldDraftAsync(document.Id);
                return;
            }
            opened = true;
        }
        catch (OperationCanceledException) { Message = "操作已停止。"; }
        catch (Exception ex) { Message = ex.Message; }
        finally
        {
            foregroundWorking = false;
            commands.Release();
            RefreshLocal();
        }
        // The sync runs only after the finally has released the semaphore and refreshed the list.
        if (opened) SyncFieldDraftsCommand.Execute(null);
    }

    void InitializeFieldCommands()
    {
        SyncFieldDraftsCommand = Command(async () =>
        {
            // A stored token without loaded member data is refreshed first, so the sync runs for a
            // known member.
            if (cloud!.Token is not null && cloud.Member is null) await cloud.RefreshMemberAsync(stop.Token);
            await SyncFieldDraftsAsync();
        });
        NewFieldDraftCommand = Command(() => CreateFieldDraftAsync(PropertyKind.Sale));
        EditFieldDraftCommand = Command(async () =>
        {
            var doc = (SelectedFieldDraft?.Document) ?? throw new InvalidOperationException("請先選擇一筆現場草稿。");
            await EditAndSyncFieldDraftAsync(doc);
        });
        ImportExistingFieldCommand = Command(async () =>
        {
            var member = FieldMember();
            var draft = SelectedProperty ?? throw new InvalidOperationException("請先從物件列表選擇一筆原有物件。");
            draft.Facts.RequireSupportedProperty();
            // A property already in the field cache opens its existing draft instead of importing
            // again.
            var existing = FieldCache.Get(member, draft.Id);
            if (existing is not null)
            {
                SelectedFieldDraft = FieldDrafts.FirstOrDefault(d => d.Document.Id == draft.Id);
                await EditAndSyncFieldDraftAsync(DataJson.Deserialize<FieldPropertyDocument>(existing.Json));
                return;
            }
            var document = new FieldPropertyDocument { Id = draft.Id, Facts = draft.Facts,
                Classification = new() { LegacyValues = new() { ["template"] = draft.Facts.Template.ToString() } } };
            var photos = new List<FieldPhoto>();
            // Photo paths are de-duplicated ignoring case. A missing file throws before the
            // document is saved, although photos earlier in the loop have already been registered.
            foreach (var source in draft.OriginalPhotos.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!File.Exists(source))
                    throw new FileNotFoundException("原有照片暫時無法讀取，尚未轉入現場建檔；請先找回原檔。", source);
                // The photo id is the first 16 bytes of a SHA-256 of the draft id and the
                // upper-cased full path. Importing the same property again yields the same ids,
                // and the first photo becomes the cover with Order equal to its index.
                var id = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(draft.Id.ToString("D") + ":" + Path.GetFullPath(source).ToUpperInvariant())).AsSpan(0, 16));
                FieldCache.Media(member, document.Id, id, source);
                photos.Add(new() { Id = id, Purpose = FieldPhotoPurpose.Advertisement, Order = photos.Count, Cover = photos.Count == 0 });
            }
            document = document with { Photos = [.. photos] };
            FieldCache.Edit(member, document.Id, DataJson.Serialize(document));
            await EditAndSyncFieldDraftAsync(document);
        });
        AdoptFieldDraftCommand = Command(AdoptSelectedFieldDraftAsync);
        // Built directly rather than through Command: it takes the semaphore itself and turns
        // cancellation into the stop message.
        DeleteFieldDraftCommand = new ActionCommand(async () =>
        {
            var row = SelectedFieldDraft ?? throw new InvalidOperationException("請先選取要刪除的草稿。");
            if (!commands.Wait(0)) throw new InvalidOperationException("請等目前的操作完成，再刪除這筆草稿。");
            try { await DeleteFieldDraftAsync(row); }
            finally { commands.Release(); RefreshLocal(); }
        }, ex => Message = ex is OperationCanceledException ? "操作已停止。" : ex.Message);
        ResolveFieldConflictCommand = Command(() =>
        {
            var member = FieldMember();
            var row = SelectedFieldDraft ?? throw new InvalidOperationException("請先選擇有衝突的草稿。");
            // A conflict needs both copies: Json holds this computer's version and ConflictJson
            // holds the cloud's. Yes takes the cloud copy, No pushes the local one, and Cancel
            // leaves both.
            var record = FieldCache.Get(member, row.Document.Id)!;
            if (record.ConflictJson is null) throw new InvalidOperationException("這筆草稿沒有待處理的兩端修改。");
            var local = DataJson.Deserialize<FieldPropertyDocument>(record.Json);
            var server = DataJson.Deserialize<FieldPropertyDocument>(record.ConflictJson);
            var differences = FieldDifferences(local, server);
            var choice = MessageBox.Show("同一筆草稿在手機與電腦都有修改。\n\n" + differences
                + "\n\n選「是」：採用雲端版本。\n選「否」：以這台電腦版本取代雲端（其他內容也會取代）。"
                + "\n選「取消」：先保留兩份，不變更。",
                "選擇保留的現場資料", MessageBoxButton.YesNoCancel);
            if (choice == MessageBoxResult.Cancel) return Task.CompletedTask;
            // A cloud deletion cannot be overridden by the local copy.
            if (server.Deleted && choice == MessageBoxResult.No)
                throw new InvalidOperationException("雲端已刪除此草稿；舊資料不能重新帶回。若要重新建檔，請新增另一筆草稿。");
            FieldCache.Resolve(member, local.Id, choice == MessageBoxResult.Yes, record.ConflictJson, server.Version);
            RefreshFieldRows();
            return SyncFieldDraftsAsync();
        });
        OpenFieldPhoneCommand = Command(() =>
        {
            // A relative Uri replaces the base's last path segment. A base path ending in /app
            // gives /field.html, while /app/ gives /app/field.html.
            Open(new Uri(new Uri(cloud!.BaseUrl), "field.html").AbsoluteUri);
            return Task.CompletedTask;
        });
    }
    /// <summary>
    /// The empty document is stored before the editor opens, so the draft stays in the cache even
    /// if the dialog is cancelled. Residential maps to the residential template and every other
    /// kind to commercial.
    /// </summary>
    Task CreateFieldDraftAsync(PropertyKind kind)
    {
        var member = FieldMember();
        var document = new FieldPropertyDocument { Facts = new PublicProperty {
            Kind = kind, Template = kind == PropertyKind.Sale ? PropertyTemplate.SaleHome : PropertyTemplate.RentalHome } };
        FieldCache.Edit(member, document.Id, DataJson.Serialize(document));
        return EditAndSyncFieldDraftAsync(document);
    }

    async Task EditAndSyncFieldDraftAsync(FieldPropertyDocument document)
    {
        ShowFieldDrafts = true;
        if (OpenFieldEditor(document)) await ConvertFieldDraftAsync(document.Id);
        else await SyncFieldDraftsAsync();
    }

    /// <summary>
    /// Returns true only when the dialog result is true. A false or null result goes on to sync
    /// instead of adopting.
    /// </summary>
    bool OpenFieldEditor(FieldPropertyDocument doc)
    {
        var member = FieldMember();
        var record = FieldCache.Get(member, doc.Id);
        if (doc.Deleted) throw new InvalidOperationException("這筆草稿已刪除或正在同步刪除。");
        if (record?.ConflictJson is not null) throw new InvalidOperationException("請先按「處理手機／電腦修改衝突」，再繼續編輯。");
        fieldEditing = true;
        try
        {
            var window = new FieldDraftWindow(
                doc,
                save: edited =>
                {
                    FieldCache.Edit(member, edited.Id, DataJson.Serialize(edited));
                    RefreshFieldRows();
                },
                addPhoto: (photo, path) =>
                {
                    // Imported photos are copied under the workspace, in a folder named by the
                    // hashed member and the draft id. Because overwrite is false, a copy that
                    // already exists makes File.Copy throw.
                    var folder = Path.Combine(Store.Workspace, "field-media", SafeMember(member), doc.Id.ToString("N"));
                    Directory.CreateDirectory(folder);
                    var copy = Path.Combine(folder, photo.ToString("N") + Path.GetExtension(path));
                    File.Copy(path, copy, overwrite: false);
                    FieldCache.Media(member, doc.Id, photo, copy);
                },
                photoPath: photo => FieldCache.Media(member, doc.Id, photo),
                localSaveNotice: () => FieldCache.Get(member, doc.Id)?.ConflictJson is null ? null
                    : "已存到這台電腦，兩端版本都已保留。請關閉此視窗，按「處理手機／電腦修改衝突」選擇保留的內容；目前不會上傳或覆蓋雲端。",
                editingFormal: Store.GetProperties(includeArchived: true).Any(p => p.Id == doc.Id))
            {
                DataContext = this,
                Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            };
            return window.ShowDialog() == true;
        }
        finally { fieldEditing = false; RefreshFieldRows(); }
    }

    /// <summary>
    /// Uses the first 24 uppercase hex characters (12 bytes) of the member id's SHA-256 as the
    /// folder name, so the raw id never becomes a path.
    /// </summary>
    static string SafeMember(string member) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(member)))[..24];
}
