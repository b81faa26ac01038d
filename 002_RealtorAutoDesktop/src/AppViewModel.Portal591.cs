/*
 * Wires the 591 portal workflow for the selected account nickname. It connects the nickname to a
 * 591 login in a dedicated browser session, reads and saves the account's listing snapshot,
 * matches the selected property against that snapshot to pick a closed listing id, and runs
 * reviewed backfills of text and photos. The commands share the stop token, the manualBrowserBusy
 * flag (announced through IsRunning) and several status properties, and each browser step opens a
 * Portal591Session disposed by await using. Run591BackfillAsync validates the chosen plan through
 * Capture591BackfillSelection or its stricter wrappers before any session opens. Field-check
 * results stay tied to a Portal591FieldContext and are dropped once the current context no longer
 * equals it.
 */
using Microsoft.Win32;
using RealtorAuto.Automation;
using RealtorAuto.Core;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace RealtorAuto.Desktop;

public sealed partial class AppViewModel : Notify, IDisposable
{
    void Initialize591Commands()
    {
        Initialize591FieldChecks();
        // The binding is written by Portal591Accounts.Bind only at the very end, so cancelling
        // either dialog, switching account or any exception leaves the earlier connection
        // untouched.
        Connect591Command = Command(async () =>
        {
            try
            {
                var alias = Require591Alias();
                // The earlier binding is read before anything else so its broker id, or null on a
                // first connection, can be passed to the first member read.
                var prior = Portal591Accounts.Find(alias);
                // The shown inventory is cleared up front so a list from the previous identity is
                // never visible during a reconnect.
                Clear591Inventory();
                await cloud.AuthorizeAsync(Store, stop.Token);
                manualBrowserBusy = true; Changed(nameof(IsRunning));
                Portal591Status = Message = "正在開啟這個代稱專用的 591 登入視窗…";
                var session = await Portal591Session.OpenAsync(Store, alias, stop.Token);
                await using (session)
                {
                    var ready = new Portal591PromptWindow("請在 591 網站完成登入",
                        "請到剛開啟的 591 瀏覽器視窗登入，並完成網站要求的驗證。\n\n密碼與驗證碼只填在 591。登入後回到這裡按下方按鈕。這一步不會刊登、不會扣點，也不會更動原物件。\n\n等待超過 20 分鐘會取消這次連接。",
                        "我已登入，讀取我的 591 身分", stop.Token)
                    { Owner = Application.Current.MainWindow };
                    // Anything other than an explicit true from the dialog, including closing it,
                    // ends the attempt without saving.
                    if (ready.ShowDialog() != true)
                    {
                        Portal591Status = Message = "本次連接已取消，原本的連接保留。";
                        return;
                    }
                    var read = await session.ReadMemberAsync(prior?.BrokerId, stop.Token);
                    var confirm = new Portal591PromptWindow("確認要連接的 591 身分",
                        $"帳號代稱：{alias}\n\n591 的營業員身分頁：\nhttps://www.591.com.tw/broker{read.BrokerId}\n\n請核對這是你要操作的帳號。確認後只記住本機登入及身分；不會刊登、扣點或更動原物件。",
                        "是我的 591 帳號，確認連接", stop.Token)
                    { Owner = Application.Current.MainWindow };
                    if (confirm.ShowDialog() != true)
                    {
                        Portal591Status = Message = "未確認連接，原本的連接保留。";
                        return;
                    }
                    // The member is read again with the broker id the user just confirmed, so
                    // binding happens only if this second call also succeeds after confirmation.
                    await session.ReadMemberAsync(read.BrokerId, stop.Token);
                    stop.Token.ThrowIfCancellationRequested();
                    // The user may switch platform or nickname while the dialogs are open; the
                    // current nickname is trimmed and lowercased before comparison, so a changed
                    // target aborts without saving.
                    if (PortalTarget != PropertyPortal.Sale591 || PortalAccount.Trim().ToLowerInvariant() != alias)
                        throw new InvalidOperationException("你已切換平台或帳號代稱，本次未儲存連接。請使用要連接的代稱重新核對。");
                    Portal591Accounts.Bind(alias, read.BrokerId, DateTimeOffset.UtcNow);
                    Portal591Status = Message = "已連接「" + alias + "」的 591 身分。可以按「讀取網站上已有的物件」查看清單。";
                }
            }
            catch (Exception ex) { Portal591Status = "591 連接未完成：" + PlainMessage.ForUser(ex.Message); throw; }
            finally { manualBrowserBusy = false; Changed(nameof(IsRunning)); }
        });
        // Requires an existing binding and reads with its stored broker id; the list is cleared
        // first so a failed read leaves it empty rather than stale.
        Read591InventoryCommand = Command(async () =>
        {
            Clear591Inventory();
            try
            {
                var alias = Require591Alias();
                var account = Portal591Accounts.Find(alias) ?? throw new InvalidOperationException("這個代稱還沒連接 591。請先按「連接或重新登入 591」。");
                await cloud.AuthorizeAsync(Store, stop.Token);
                manualBrowserBusy = true; Changed(nameof(IsRunning));
                Portal591Status = Message = "正在核對 591 帳號並讀取所有物件…";
                var session = await Portal591Session.OpenAsync(Store, alias, stop.Token);
                await using (session)
                {
                    var snap = await session.ReadInventoryAsync(account.BrokerId,
                        text => Portal591Status = Message = text, stop.Token);
                    var read = DateTimeOffset.UtcNow;
                    // Snapshots are kept per nickname under a folder named by the nickname's hash,
                    // not the nickname itself.
                    var dir = Path.Combine(Store.Workspace, "portal-inventory", "591", DataJson.Hash(alias));
                    Directory.CreateDirectory(dir);
                    // The name is the UTC read time to the millisecond plus a new GUID, so two
                    // reads in the same millisecond still get separate files.
                    await File.WriteAllTextAsync(Path.Combine(dir, read.ToString("yyyyMMddTHHmmssfffZ") + "-" + Guid.NewGuid().ToString("N") + ".json"),
                        DataJson.Serialize(new { alias, checkedAt = read, snapshot = snap }), stop.Token);
                    // The snapshot file is written even when Show591Inventory refuses to display
                    // it because the platform or account changed meanwhile.
                    if (!Show591Inventory(account, snap, read))
                        Message = "「" + alias + "」的網站清單已讀取並保留紀錄。你已切換平台或帳號，這裡不顯示前一個帳號的資料。";
                }
            }
            catch (Exception ex) { Portal591Items.Clear(); Portal591Status = "這次清單尚未讀取完成：" + PlainMessage.ForUser(ex.Message); throw; }
            finally { manualBrowserBusy = false; Changed(nameof(IsRunning)); }
        });
        // Runs synchronously and only builds candidate rows; the first candidate, if any, is
        // preselected.
        Compare591PropertyCommand = Command(() =>
        {
            Clear591Comparison();
            try
            {
                var (property, snapshot) = Comparison591Input();
                var review = Portal591DuplicateReview.Compare(property.Facts, snapshot, PortalExistingId);
                Replace(Portal591Candidates, review.Candidates.Select(c => new Portal591CandidateRow(c)));
                Selected591Candidate = Portal591Candidates.FirstOrDefault();
                // The hash recorded here is what Use591ClosedIdCommand checks, so any change to
                // the property inputs after comparing forces a new comparison.
                comparison591Hash = Comparison591Hash(property);
                Comparison591Status = Message = review.Summary + " 此步驟沒有建立或修改網站物件。";
            }
            catch (Exception ex) { Comparison591Status = PlainMessage.ForUser(ex.Message); throw; }
            return Task.CompletedTask;
        });
        // Only the local PortalExistingId field changes here; nothing is sent to the site.
        Use591ClosedIdCommand = Command(() =>
        {
            try
            {
                var (property, snapshot) = Comparison591Input();
                // Refuses when the inputs differ from those used in the last comparison, including
                // when no comparison has been made since the last clear.
                if (comparison591Hash != Comparison591Hash(property))
                    throw new InvalidOperationException("物件、原編號或網站清單已變更，請重新比對再選擇。");
                var selected = Selected591Candidate ?? throw new InvalidOperationException("請先從比對結果選一筆已核對的關閉物件。");
                // The id comes from Portal591DuplicateReview.ClosedIdForPreview with the selected
                // candidate id, not straight from the row.
                var result = Portal591DuplicateReview.ClosedIdForPreview(property.Facts, snapshot, PortalExistingId, selected.Id);
                PortalExistingId = result;
                Comparison591Status = Message = "已把原編號 " + result + " 帶入下方本機預覽欄位。請核對是同一間物件；沒有修改網站、關閉刊登或扣點。";
            }
            catch (Exception ex) { Comparison591Status = PlainMessage.ForUser(ex.Message); throw; }
            return Task.CompletedTask;
        });
    }

    #region 591 backfill
    public string PortalBackfillStatus { get => portalBackfillStatus; private set => Set(ref portalBackfillStatus, value); }
    public ActionCommand Run591BackfillCommand { get; private set; }
    public ActionCommand Continue591BackfillCommand { get; private set; }
    public ActionCommand Rebuild591PhotosCommand { get; private set; }
    public ActionCommand Verify591BackfillCommand { get; private set; }
    public ActionCommand Resume591ResolvedSaveCommand { get; private set; }

    /// <summary>
    /// With verify true only a started, unconfirmed plan is accepted; with verify false only a
    /// fresh, unsent, fully reviewed plan passes, so the verify path can never resend and the run
    /// path can never repeat.
    /// </summary>
    public PortalDraftPlan Capture591BackfillSelection(bool verify)
    {
        var selected = SelectedPortalPlan ?? throw new InvalidOperationException("請先從下方回填紀錄選一份已核對的 591 圖文。");
        var plan = PortalJournal.Get(selected.Id);
        var alias = Require591Alias();
        // The plan's account id must equal the current alias exactly, while the on-screen existing
        // id is trimmed before being compared with the plan's.
        if (SelectedProperty?.Id != plan.PropertyId || plan.Identity.Portal != PropertyPortal.Sale591
            || plan.Identity.AccountId != alias || plan.ExistingId == null || PortalExistingId.Trim() != plan.ExistingId)
            throw new InvalidOperationException("目前物件、平台代稱或原編號與選取紀錄不同，請選回原物件及原帳號後再處理。");
        if (Portal591Accounts.Find(alias) == null)
            throw new InvalidOperationException("請先連接這份紀錄使用的 591 帳號。");
        if (verify)
        {
            // A verify needs an ExternalId, because there is nothing to check without the id
            // recorded when submission started.
            if (plan.State is not (PortalDraftState.Submitted or PortalDraftState.NeedsReview) || plan.ExternalId == null)
                throw new InvalidOperationException("這個入口只查看已開始、但結果尚未確認的回填；不會重新送出。");
            return plan;
        }
        if (plan.State != PortalDraftState.Prepared || plan.SubmittedAt != null)
            throw new InvalidOperationException("請先打開預覽、核對並按「核對完成」。已開始的回填請改用「只查證上次結果」，不能重送。");
        // Hashing the editor's built property against the stored one catches edits that are not
        // yet saved, photos included.
        if (DataJson.Hash(Editor.Build()) != DataJson.Hash(Store.GetProperty(plan.PropertyId)))
            throw new InvalidOperationException("房屋資料或照片有尚未儲存的修改，請先儲存草稿並重新核對預覽。");
        if (SelectedPortalEntrustment != plan.Entrustment)
            throw new InvalidOperationException("委託種類與已核對的預覽不同，請先重新核對。");
        var nowPlan = DateTimeOffset.UtcNow;
        // The preview must be at most 30 minutes old and not newer than the clock; prepared 31
        // minutes ago, or with the clock set back before PreparedAt, it is refused.
        if (nowPlan < plan.PreparedAt || nowPlan - plan.PreparedAt > TimeSpan.FromMinutes(30))
            throw new InvalidOperationException("預覽已超過 30 分鐘，請取消尚未送出的預覽後重新核對。");
        var completeness = Portal591SaleFields.Build(plan.Facts);
        if (!completeness.Ready)
            throw new InvalidOperationException("591 回填資料還沒齊：" + string.Join("、", completeness.Missing) + "。這次沒有送到網站。");
        // Applying the 591 defaults again must leave the facts unchanged, which proves the preview
        // was built with those fixed rules.
        if (DataJson.Hash(plan.Facts) != DataJson.Hash(Portal591Defaults.Apply(plan.Facts, false)))
            throw new InvalidOperationException("這份舊預覽尚未包含 591 固定填寫規則，請取消尚未送出的預覽後重新核對。");
        return plan;
    }
    void Initialize591BackfillCommands()
    {
        // Four commands share two methods: the flag picks verify against run, or photo rebuild
        // against plain continuation.
        Run591BackfillCommand = Command(() => Run591BackfillAsync(false));
        Verify591BackfillCommand = Command(() => Run591BackfillAsync(true));
        Continue591BackfillCommand = Command(() => IdentifyCurrent591Async(false));
        Rebuild591PhotosCommand = Command(() => IdentifyCurrent591Async(true));
        Resume591ResolvedSaveCommand = Command(async () =>
        {
            // The selection is validated while the dialog is built, so an invalid plan throws
            // before any window appears.
            if (new PortalDraftPreviewWindow(Capture591ResolvedSaveSelection(), false, false, true) { Owner = Application.Current.MainWindow }.ShowDialog() != true)
            {
                Message = "已關閉核對畫面，沒有接續或儲存網站。";
                return;
            }
            // The review time is stamped when the dialog is accepted and passed down to the
            // resolved save, which validates the plan again.
            await Run591BackfillAsync(false, resolvedSaveReviewedAt: DateTimeOffset.UtcNow);
        });
    }

    /// <summary>
    /// Returns how many interrupted backfills were recovered and sets both portal status messages
    /// when there were any.
    /// </summary>
    int RecoverPortalBackfill()
    {
        using var connection = Store.Open();
        using var has = LocalStore.Command(connection, null,
            "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='PortalDrafts'");
        // On a database that has no PortalDrafts table yet, nothing is recovered and the journal
        // is not touched.
        if (Convert.ToInt32(has.ExecuteScalar()) == 0) return 0;
        var recovered = PortalJournal.RecoverInterrupted();
        if (recovered > 0)
        {
            PortalBackfillStatus = "上次的網站回填中斷，已保留紀錄。請到原物件選紀錄，按「只查證上次 591 回填結果」；不要重新送出。";
            RakuyaBackfillStatus = "上次的網站回填中斷，已保留紀錄。請到原物件選紀錄，按「只查看上次樂屋回填結果」；不要重新送出。";
        }
        return recovered;
    }
    /// <summary>Capture the exact reviewed, parked 591 draft needed to publish/save.</summary>
    public PortalDraftPlan Capture591ContinuationSelection()
    {
        // Builds on the verify path, then narrows to AwaitingPhotos and adds the unsaved-edit and
        // entrustment checks that the verify path skips.
        var plan = Capture591BackfillSelection(true);
        if (plan.State != PortalDraftState.NeedsReview
            || DataJson.Hash(Editor.Build()) != DataJson.Hash(Store.GetProperty(plan.PropertyId))
            || SelectedPortalEntrustment != plan.Entrustment)
            throw new InvalidOperationException("請選回原帳號、原物件與委託種類，儲存草稿後重新核對待查證的固定圖文。");
        return plan;
    }
    /// <summary>Require the current historical save proof.</summary>
    public PortalDraftPlan Capture591ResolvedSaveSelection()
    {
        var plan = Capture591ContinuationSelection();
        // Throws unless the historical save proof for this plan holds at the current time; the
        // plan is returned only after that check passes.
        new Portal591Backfill(Store).CheckHistoricalSaveProof(plan.Id, DateTimeOffset.UtcNow);
        return plan;
    }

    async Task Run591BackfillAsync(bool verify, DateTimeOffset? continuationReviewedAt = null, bool rebuildUnsavedPhotos = false, DateTimeOffset? resolvedSaveReviewedAt = null)
    {
        // Precedence is resolved save, then continuation, then the verify flag. Validation runs
        // before the try, so a rejected plan never sets the busy flag or refreshes history.
        var plan = resolvedSaveReviewedAt is not null ? Capture591ResolvedSaveSelection()
            : continuationReviewedAt is not null ? Capture591ContinuationSelection() : Capture591BackfillSelection(verify);
        manualBrowserBusy = true; Changed(nameof(IsRunning));
        try
        {
            PortalBackfillStatus = Message = $"正在處理「{plan.Facts.Title}」的 591 原編號 {plan.ExistingId}…";
            await cloud.AuthorizeAsync(Store, stop.Token);
            var session = await Portal591Session.OpenAsync(Store, plan.Identity.AccountId, stop.Token);
            await using (session)
            {
                var writer = new Portal591Backfill(Store);
                // The writer call follows the same precedence as the capture above;
                // rebuildUnsavedPhotos reaches only ResumeBeforeSaveAsync.
                var result = resolvedSaveReviewedAt is not null
                    ? await writer.ResumeResolvedSaveAsync(plan.Id, session, p => PortalBackfillStatus = Message = p,
                        resolvedSaveReviewedAt.Value, stop.Token)
                    : continuationReviewedAt is not null
                    ? await writer.ResumeBeforeSaveAsync(plan.Id, session, p => PortalBackfillStatus = Message = p,
                        continuationReviewedAt.Value, stop.Token, rebuildUnsavedPhotos)
                    : verify ? await writer.VerifyAsync(plan.Id, session, p => PortalBackfillStatus = Message = p, stop.Token)
                    : await writer.RunAsync(plan.Id, session, p => PortalBackfillStatus = Message = p, stop.Token);
                PortalBackfillStatus = Message = $"「{result.Facts.Title}」已查證存回 591 原編號 {result.ExternalId}，仍在關閉區；全部 {result.Photos.Length} 張照片已核對、點數未變。";
            }
        }
        catch (Exception ex)
        {
            // Messages mentioning Timeout or containing a browser call log are replaced with a
            // fixed message that points the user to verification instead of a resend.
            var safe = ex.Message.Contains("Timeout", StringComparison.OrdinalIgnoreCase)
                || ex.Message.Contains("Call log:", StringComparison.Ordinal)
                ? "591 的欄位或選項尚未完成載入。這次已停止，請先按「只查證上次 591 回填結果」，不要重送。"
                : PlainMessage.ForUser(ex.Message);
            PortalBackfillStatus = "「" + plan.Facts.Title + "」尚未完成：" + safe;
            // The original exception is kept as the inner exception, while callers see only the
            // cleaned message.
            throw new InvalidOperationException(safe, ex);
        }
        finally { manualBrowserBusy = false; Changed(nameof(IsRunning)); RefreshPortalHistory(); }
    }
    #endregion

    #region 591 package check
    public string Portal591FieldStatus { get => portal591FieldStatus; private set => Set(ref portal591FieldStatus, value); }
    public ObservableCollection<Portal591FieldRow> Portal591FieldRows { get; }
    public ActionCommand Check591FieldsCommand { get; private set; }

    /// <summary>
    /// Returns null instead of throwing when there is nothing to check, when the draft is unsaved,
    /// or when an argument, state or data error occurs.
    /// </summary>
    public Portal591FieldContext Capture591FieldContext()
    {
        try
        {
            // Do not compare an unsaved draft with the published package,
            // and never check a different portal/account from the package.
            if (SelectedProperty == null || PortalTarget != PropertyPortal.Sale591
                || string.IsNullOrWhiteSpace(PortalExistingId)) return null;
            var property = Store.GetProperty(SelectedProperty.Id);
            if (DataJson.Hash(Editor.Build()) != DataJson.Hash(property)) return null;
            // The hash covers the stored property, the brand and the entrustment, so a change to
            // any of them gives a context that no longer equals this one.
            return new(Require591Alias(), property.Id, PortalExistingId.Trim(),
                DataJson.Hash(new { property, brand = Store.GetBrand(), entrustment = SelectedPortalEntrustment }));
        }
        catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is InvalidDataException) { return null; }
    }

    /// <summary>
    /// Results computed for an earlier context are discarded and false is returned, so a slow check
    /// cannot show rows for changed data.
    /// </summary>
    public bool Show591FieldCheck(Portal591FieldContext context, IEnumerable<Portal591FieldRow> rows, string status)
    {
        if (Capture591FieldContext() != context)
        {
            Clear591FieldCheck();
            Portal591FieldStatus = Message = "資料已改動，這次不顯示舊結果；請重新比對 591 房屋資料。";
            return false;
        }
        last591FieldContext = context;
        Replace(Portal591FieldRows, rows);
        Portal591FieldStatus = Message = status;
        return true;
    }
    void Clear591FieldCheck()
    {
        // The message is changed only when a result was actually withdrawn; otherwise only the
        // hint text in the field status is reset.
        var hadResult = last591FieldContext != null || Portal591FieldRows.Count > 0;
        last591FieldContext = null;
        Portal591FieldRows.Clear();
        Portal591FieldStatus = hadResult ? "前次比對結果已收起，請重新比對 591 房屋資料。"
            : "填好原編號後，可先比較 591 與軟體內的房屋資料；這一步不會儲存網站。";
        if (hadResult) Message = Portal591FieldStatus;
    }
    void Refresh591FieldCheck()
    {
        // Does nothing when no result is shown, and otherwise clears it as soon as the current
        // context differs from the one it was computed for.
        if (last591FieldContext != null && Capture591FieldContext() != last591FieldContext) Clear591FieldCheck();
    }
    #endregion
}
