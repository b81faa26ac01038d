/*
 * Runs the portal side of the property workflow. A read-only 591 field check opens a browser
 * session, re-reads the account inventory, resolves a closed listing ID, compares the expected
 * sale fields with the site's editor values and writes a JSON evidence file. Backfill previews are
 * prepared, reviewed, confirmed or cancelled through a lazily created journal, and history lists
 * are refreshed per selected property. The setters for platform, account, existing ID and
 * entrustment clear dependent inventories and comparisons, so results from earlier inputs are
 * never left on screen. Work only starts when the editor contents hash equal to the saved
 * property.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using RealtorAuto.Automation;
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

public sealed partial class AppViewModel : Notify, IDisposable
{
    /// <summary>
    /// Registers the field-check command and a listener that drops a shown check when the editor
    /// changes. The command validates the inputs locally, then reads the site, then checks again
    /// that nothing changed during the awaits before it shows rows.
    /// </summary>
    void Initialize591FieldChecks()
    {
        Editor.InputsChanged += () =>
        {
            // Only clears when a result context exists, so typing without a shown check does
            // nothing extra.
            if (last591FieldContext is not null) Clear591FieldCheck();
        };

        Check591FieldsCommand = Command(async () =>
        {
            Clear591FieldCheck();
            try
            {
                var alias = Require591Alias();
                var property = RequiredPortalProperty();
                // Hash equality between the editor's built draft and the saved draft is how
                // unsaved edits are detected; any difference stops the check before the site is
                // touched.
                if (DataJson.Hash(Editor.Build()) != DataJson.Hash(property))
                {
                    throw new InvalidOperationException("房屋資料有尚未儲存的修改。請先儲存本機草稿，再檢查網站差異。");
                }
                var account = Portal591Accounts.Find(alias) ?? throw new InvalidOperationException("請先連接這個代稱的 591 帳號。");
                var requested = PortalExistingId.Trim();
                // An empty ID is rejected because the check only reads an existing closed listing;
                // it never creates one.
                if (requested.Length == 0)
                {
                    throw new InvalidOperationException("請先讀取網站清單、比對物件，再把已核對的關閉編號帶入；不能由空編號建立副本。");
                }
                var expected = Portal591SaleFields.Build(property.Facts);
                // This marker in Missing means the form type is not supported; it is tested before
                // any browser session opens.
                if (expected.Missing.Contains("尚未核對此類型的591表單"))
                {
                    throw new InvalidOperationException("這個欄位檢查目前先支援已核對的住宅出售修改表單。其他類型的回填仍在準備，這次沒有開啟或修改網站。");
                }
                var brand = Store.GetBrand();
                var entrustment = SelectedPortalEntrustment;
                // Authorization runs before the busy flag is set. Raising IsRunning lets bindings
                // reflect the busy state, and the finally block below always resets it.
                await cloud.AuthorizeAsync(Store, stop.Token);
                manualBrowserBusy = true;
                Changed(nameof(IsRunning));
                Portal591FieldStatus = Message = "正在重新核對 591 帳號、完整清單與原編號的關閉狀態…";
                // With await using, the session is disposed when the command body ends, including
                // when it throws.
                await using var session = await Portal591Session.OpenAsync(Store, alias, stop.Token);
                var inventory = await session.ReadInventoryAsync(account.BrokerId, x => Portal591FieldStatus = Message = x, stop.Token);
                var requestedUpper = requested.ToUpperInvariant();
                // Passes both the raw ID and an S-prefixed form. For example, "12345" becomes
                // "S12345", and "s12345" uppercases to "S12345" and is kept as is.
                var id = Portal591DuplicateReview.ClosedIdForPreview(
                    property.Facts,
                    inventory,
                    requested,
                    requestedUpper.StartsWith('S') ? requestedUpper : "S" + requestedUpper);
                var actual = await session.ReadSaleEditorAsync(id, stop.Token);
                // sourceHash covers the values captured at the start. currentHash re-reads
                // property, brand and entrustment after the awaits, so edits saved while the site
                // was being read are detected.
                var sourceHash = DataJson.Hash(new { property, brand, entrustment });
                var currentHash = DataJson.Hash(new { property = Store.GetProperty(property.Id), brand = Store.GetBrand(), entrustment = SelectedPortalEntrustment });
                if (SelectedProperty?.Id != property.Id || PortalTarget != PropertyPortal.Sale591
                    || PortalAccount.Trim().ToLowerInvariant() != alias || PortalExistingId.Trim() != requested
                    || sourceHash != currentHash || DataJson.Hash(Editor.Build()) != DataJson.Hash(property))
                {
                    throw new InvalidOperationException("你已切換物件、帳號、原編號或修改資料；這次不顯示舊資料的檢查結果，請重新核對。");
                }
                // One row per expected field. A field the site did not return compares against an
                // empty string, and these rows are flagged as not missing.
                var rows = expected.Values.Select(p => new Portal591FieldRow(p.Key, p.Value, actual.Values.GetValueOrDefault(p.Key, ""), false)).ToList();
                // Only these three labels, and only when Expected reports them missing, are shown
                // as placeholder rows flagged missing. That keeps them visible but out of the
                // difference count.
                foreach (var field in new[] { (Key: "lease", Label: "帶租約"), (Key: "decoration", Label: "裝潢程度"), (Key: "downPaymentPercent", Label: "自備款比例") }.Where(field => expected.Missing.Contains(field.Label)))
                {
                    rows.Add(new Portal591FieldRow(field.Key, "待提供", actual.Values.GetValueOrDefault(field.Key, ""), true));
                }
                // Unlike the rows above, these index actual.Values directly, so the editor read
                // must supply the description and entrustment keys.
                rows.Add(new Portal591FieldRow("description", property.Facts.Description(brand), actual.Values["description"], false));
                // Photos compare as counts in invariant culture; for example, 12 local originals
                // against 10 site URLs gives "12" ≠ "10" and counts as one difference.
                rows.Add(new Portal591FieldRow("photos", property.OriginalPhotos.Length.ToString(CultureInfo.InvariantCulture), actual.PhotoUrls.Length.ToString(CultureInfo.InvariantCulture), false));
                if (entrustment.HasValue)
                {
                    // Standard maps to one label and every other value maps to the
                    // exclusive-contract label.
                    rows.Add(new Portal591FieldRow("entrustment", entrustment == PortalEntrustment.General ? "有簽訂" : "有簽訂專任約", actual.Values["entrustment"], false));
                }
                // An unchosen entrustment is reported as a missing item instead of a row.
                var missing = expected.Missing.Concat(entrustment.HasValue ? [] : new[] { "一般或專任委託" }).ToArray();
                // Evidence is grouped per account under a folder named by the alias hash. The file
                // name joins a millisecond UTC stamp with a GUID, so two checks in the same
                // millisecond still get distinct files.
                var evidence = Path.Combine(Store.Workspace, "portal-editor-checks", "591", DataJson.Hash(alias));
                Directory.CreateDirectory(evidence);
                var at = DateTimeOffset.UtcNow;
                await File.WriteAllTextAsync(Path.Combine(evidence, $"{at:yyyyMMddTHHmmssfffZ}-{Guid.NewGuid():N}.json"),
                    DataJson.Serialize(new { at, alias, propertyId = property.Id, brokerId = account.BrokerId, inventory.Points, originalClosedId = id, sourceHash, missing, rows, actual, readOnly = true }), stop.Token);
                // Counts exact string mismatches among non-missing rows; differences in whitespace
                // or formatting count too.
                var different = rows.Count(r => !r.Missing && r.Source != r.Website);
                // The time shown is the UTC capture time converted to TaiwanClock.Zone.
                var summary = $"{TimeZoneInfo.ConvertTime(at, TaiwanClock.Zone):HH:mm} 已讀取原編號 {id} 的關閉物件：{different} 項不同。"
                    + (missing.Length == 0 ? "來源欄位已齊，請核對下方差異。" : "待確認：" + string.Join("、", missing) + "。")
                    + "這次只讀取，沒有回填、儲存、上傳或扣點。";
                // The context keeps alias, property, requested ID and sourceHash for the result
                // now shown.
                Show591FieldCheck(new Portal591FieldContext(alias, property.Id, requested, sourceHash), rows, summary);
            }
            catch (Exception ex)
            {
                // On any failure, rows from a previous run are removed and the status explains
                // why. The exception is then rethrown to the command wrapper.
                Portal591FieldRows.Clear();
                Portal591FieldStatus = "欄位檢查尚未完成：" + PlainMessage.ForUser(ex.Message);
                throw;
            }
            finally
            {
                manualBrowserBusy = false;
                Changed(nameof(IsRunning));
            }
        });
    }
    /// <summary>
    /// Created from Store on first use; RefreshPortalHistory avoids touching it when no history
    /// table exists.
    /// </summary>
    private PortalDrafts PortalJournal => portalJournal ??= new(Store);
    public Choice<PropertyPortal>[] PortalTargets { get; }
    public Choice<PortalEntrustment>[] PortalEntrustments { get; }
    public PropertyPortal PortalTarget
    {
        get => portalTarget;
        set
        {
            // A platform change blanks account and existing ID through their setters, which in
            // turn clear the inventories and comparisons tied to them.
            if (Set(ref portalTarget, value))
            {
                ClearRakuyaInventory();
                PortalAccount = "";
                PortalExistingId = "";
                RefreshRakuyaPhotoChoices();
            }
        }
    }
    public PortalEntrustment? SelectedPortalEntrustment
    {
        get => portalEntrustment;
        set
        {
            if (Set(ref portalEntrustment, value))
            {
                // Entrustment is part of the field check's sourceHash, so a change invalidates a
                // shown check.
                Clear591FieldCheck();
            }
        }
    }
    public string PortalAccount
    {
        get => portalAccount;
        set
        {
            if (Set(ref portalAccount, value))
            {
                // Inventories were read for one account, so both are cleared when the account text
                // changes.
                Clear591Inventory();
                ClearRakuyaInventory();
            }
        }
    }
    public string PortalExistingId
    {
        get => portalExistingId;
        set
        {
            if (Set(ref portalExistingId, value))
            {
                // Clearing copiedRakuyaId first makes ClearRakuyaComparison's call to
                // InvalidateRakuyaCopiedId return early, so this setter is not re-entered.
                copiedRakuyaId = null;
                Clear591Comparison();
                ClearRakuyaComparison();
                Changed(nameof(PortalRakuyaIdStatus));
            }
        }
    }
    public ObservableCollection<PortalDraftPlan> PortalHistory { get; }
    public PortalDraftPlan SelectedPortalPlan { get => selectedPortalPlan; set => Set(ref selectedPortalPlan, value); }
    public string PortalPropertyLabel => SelectedProperty is null
        ? "請先從物件列表選一筆已儲存的物件。"
        : SelectedProperty.Facts.Title + " · " + SelectedProperty.Facts.DisplayPrice;
    public ActionCommand PreparePortalDraftCommand { get; private set; }
    public ActionCommand ViewPortalDraftCommand { get; private set; }
    public ActionCommand CancelPortalDraftCommand { get; private set; }
    /// <summary>
    /// Wires the sub-areas first, then the preview commands. Rakuya photo choices are refreshed
    /// once at start-up and again after each editor input.
    /// </summary>
    void InitializePortalCommands()
    {
        Initialize591Commands();
        InitializeRakuyaCommands();
        InitializeCreationCommands();
        Initialize591BackfillCommands();
        Editor.InputsChanged += InvalidateRakuyaPhotoChoicesIfEdited;
        RefreshRakuyaPhotoChoices(false);
        InitializeRakuyaFullReviewCommands();
        InitializeRakuyaBackfillCommands();
        // Validates selection, the Rakuya ID and saved state. It then captures the inputs into
        // locals and prepares the plan off the UI thread, then refreshes history and opens the
        // review.
        PreparePortalDraftCommand = Command(async () =>
        {
            var property = RequiredPortalProperty();
            if (PortalTarget == PropertyPortal.Rakuya) ValidateRakuyaPreviewId();
            if (DataJson.Hash(Editor.Build()) != DataJson.Hash(property))
            {
                throw new InvalidOperationException("房屋資料或照片有尚未儲存的修改。請先按「儲存物件草稿」，再產生回填預覽。");
            }
            var identity = new PortalIdentity(PortalTarget, PortalAccount.Trim());
            var entrustment = SelectedPortalEntrustment ?? throw new InvalidOperationException("請先確認這筆物件是一般委託還是專任委託。");
            // A blank or whitespace-only ID is passed to Prepare as null.
            var existing = string.IsNullOrWhiteSpace(PortalExistingId) ? null : PortalExistingId.Trim();
            var layoutPhotoIndex = PortalTarget == PropertyPortal.Rakuya ? RakuyaLayoutIndexForPreview() : null;
            var journal = PortalJournal;
            Message = "正在準備這筆物件的圖文與全部品牌照片，完成後會開啟核對畫面…";
            // Task.Run keeps packaging the text and photos off the UI thread. It only uses the
            // locals captured above, not view-model properties.
            var plan = await Task.Run(() => journal.Prepare(property.Id, identity, entrustment, DateTimeOffset.UtcNow, existing, layoutPhotoIndex), stop.Token);
            RefreshPortalHistory();
            // If the agent selected another property during preparation, the plan is saved but its
            // review is not opened.
            if (SelectedProperty?.Id != property.Id)
            {
                Message = "已為「" + plan.Facts.Title + "」準備回填預覽。請選回這筆物件，在回填紀錄查看。尚未送出網站。";
                return;
            }
            // Single expects the refreshed history, filtered to this property, to contain the new
            // plan exactly once.
            SelectedPortalPlan = PortalHistory.Single(p => p.Id == plan.Id);
            ReviewPortalPlan(plan);
        });
        ViewPortalDraftCommand = Command(() =>
        {
            var selected = SelectedPortalPlan ?? throw new InvalidOperationException("請先選一筆回填紀錄。");
            // Loads the plan fresh from the journal by ID rather than using the list row.
            ReviewPortalPlan(PortalJournal.Get(selected.Id));
            return Task.CompletedTask;
        });
        CancelPortalDraftCommand = Command(() =>
        {
            var selected = SelectedPortalPlan ?? throw new InvalidOperationException("請先選一筆尚未送出的回填預覽。");
            PortalJournal.Cancel(selected.Id);
            RefreshPortalHistory();
            Message = "這份尚未送出的回填預覽已取消，可以重新核對資料；沒有更動網站上的物件。";
            return Task.CompletedTask;
        });
    }
    PropertyDraft RequiredPortalProperty()
    {
        var property = RequiredProperty();
        property.Facts.RequireSupportedProperty();
        return property;
    }
    /// <summary>
    /// Confirmation in the journal only happens when the dialog returns true; closing it any other
    /// way leaves the plan unconfirmed.
    /// </summary>
    void ReviewPortalPlan(PortalDraftPlan plan)
    {
        var review = new PortalDraftPreviewWindow(plan) { Owner = Application.Current.MainWindow };
        if (review.ShowDialog() == true)
        {
            PortalJournal.Confirm(plan.Id, DateTimeOffset.UtcNow);
            RefreshPortalHistory();
            Message = "本次回填圖文已核對並保留。尚未送出網站；本機物件與原刊登不會因核對而變動。";
        }
        else
        {
            Message = "回填預覽已保留在下方紀錄，沒有送出網站。";
        }
    }
    void RefreshPortalHistory()
    {
        Changed(nameof(PortalPropertyLabel));
        // Before the journal exists, sqlite_master is checked for the PortalDrafts table. If it is
        // absent, the lists are emptied and PortalJournal is never constructed.
        if (portalJournal is null)
        {
            using var connection = Store.Open();
            using var hasHistory = LocalStore.Command(connection, null, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='PortalDrafts'");
            if (Convert.ToInt32(hasHistory.ExecuteScalar()) == 0)
            {
                PortalHistory.Clear();
                SelectedPortalPlan = null;
                PortalUploadHistory.Clear();
                return;
            }
        }
        // Reselects the previous plan by ID after the reload, or else the newest one.
        var selected = SelectedPortalPlan?.Id;
        var allPlans = PortalJournal.All();
        // PortalHistory shows only the selected property's plans, newest first, while uploads
        // below use all plans.
        Replace(PortalHistory, SelectedProperty is null ? [] : allPlans.Where(p => p.PropertyId == SelectedProperty.Id).OrderByDescending(p => p.PreparedAt));
        SelectedPortalPlan = PortalHistory.FirstOrDefault(p => p.Id == selected) ?? PortalHistory.FirstOrDefault();
        RefreshUploads(allPlans);
    }
    public ActionCommand UploadNew591Command { get; private set; }
    public ObservableCollection<PortalUploadRow> PortalUploadHistory { get; }
    void RefreshUploads(IEnumerable<PortalDraftPlan> plans)
    {
        // Lists only create-new plans whose save has started, newest first with ID as tiebreak.
        // Any state other than Completed is shown as needing verification.
        var rows = plans.Where(p => p.CreateNew && p.CreationSaveStartedAt is not null).OrderByDescending(p => p.CreationSaveStartedAt).ThenBy(p => p.Id)
            .Select(p => new PortalUploadRow(p.Id, p.CreationSaveStartedAt!.Value, p.Facts.Title, p.PortalLabel,
                p.State == PortalDraftState.CreationVerified ? "已完成" : "待查證")).ToArray();
        // The collection is left untouched when the rebuilt rows equal the current ones.
        if (!PortalUploadHistory.SequenceEqual(rows)) Replace(PortalUploadHistory, rows);
    }
    void InitializeCreationCommands()
    {
        UploadNew591Command = Command(CreatePortalListingAsync);
    }
    /// <summary>
    /// One alias is returned directly. With none, it switches to 591, sets a default alias, starts
    /// the connect command if allowed and returns null. With several, the agent picks one and
    /// cancelling returns null.
    /// </summary>
    string Choose591CreationAccount()
    {
        var aliases = new Portal591Accounts(Store).All().Select(x => x.Alias).ToArray();
        if (aliases.Length == 1) return aliases[0];
        if (aliases.Length == 0)
        {
            PortalTarget = PropertyPortal.Sale591;
            PortalAccount = "主要帳號";
            if (Connect591Command.CanExecute(null)) Connect591Command.Execute(null);
            return null;
        }
        return Choose("選擇上拋帳號", aliases);
    }
    /// <summary>
    /// Runs on the UI dispatcher because it builds a window. Cancelling the dialog turns into
    /// OperationCanceledException for the awaiting caller.
    /// </summary>
    static Task AskPortalUserAsync(string detail, CancellationToken ct)
        => Application.Current.Dispatcher.InvokeAsync(() =>
        {
            ct.ThrowIfCancellationRequested();
            if (Choose(detail, ["繼續"]) is null) throw new OperationCanceledException();
        }).Task;
    /// <summary>
    /// Builds a modal with one button per choice plus Cancel. A choice button sets the result to
    /// true and stores its label; Cancel has IsCancel, so ShowDialog returns false and the method
    /// returns null.
    /// </summary>
    static string Choose(string prompt, string[] choices)
    {
        string selected = null;
        var dialog = new Window { Title = "上拋物件", Width = 470, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, Owner = Application.Current.MainWindow };
        // FindResource throws if no style is keyed by the Window type, so the application
        // resources must define one.
        dialog.Style = (Style)dialog.FindResource(typeof(Window));
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });
        var actions = new WrapPanel();
        panel.Children.Add(actions);
        foreach (var label in choices)
        {
            var button = new Button { Content = label, Margin = new Thickness(0, 0, 8, 8) };
            button.Click += (_, _) => { selected = label; dialog.DialogResult = true; };
            actions.Children.Add(button);
        }
        actions.Children.Add(new Button { Content = "取消", IsCancel = true });
        dialog.Content = panel;
        return dialog.ShowDialog() == true ? selected : null;
    }
    PortalRakuyaAccounts RakuyaAccounts => portalRakuyaAccounts ??= new(Store);
    public string PortalRakuyaStatus { get => portalRakuyaStatus; private set => Set(ref portalRakuyaStatus, value); }
    public string ComparisonRakuyaStatus { get => comparisonRakuyaStatus; private set => Set(ref comparisonRakuyaStatus, value); }
    /// <summary>
    /// Three states: no ID, a typed ID not checked against the inventory, or an ID copied from the
    /// inventory check.
    /// </summary>
    public string PortalRakuyaIdStatus
    {
        get
        {
            if (string.IsNullOrWhiteSpace(PortalExistingId))
            {
                return "如有原編號，可先讀取清單比對。";
            }
            return copiedRakuyaId is null
                ? "手動填入的編號尚未經本次樂屋清單核對。產生預覽不代表可以回填網站。"
                : "編號已連同本次帳號、物件及清單核對；任一資料改變就會清除。";
        }
    }
    public ObservableCollection<PortalRakuyaItemRow> PortalRakuyaItems { get; }
    public ObservableCollection<PortalRakuyaCandidateRow> PortalRakuyaCandidates { get; }
    public PortalRakuyaCandidateRow SelectedRakuyaCandidate { get => selectedRakuyaCandidate; set => Set(ref selectedRakuyaCandidate, value); }
    public ActionCommand ConnectRakuyaCommand { get; private set; }
    public ActionCommand ReadRakuyaInventoryCommand { get; private set; }
    public ActionCommand CompareRakuyaPropertyCommand { get; private set; }
    public ActionCommand UseRakuyaClosedIdCommand { get; private set; }
    /// <summary>
    /// Only valid while the platform is Rakuya; the alias is normalised by
    /// PortalRakuyaAccounts.Alias.
    /// </summary>
    string RequireRakuyaAlias()
    {
        if (PortalTarget != PropertyPortal.Rakuya) throw new InvalidOperationException("請先把平台選為「樂屋網」，再使用這個入口。");
        return PortalRakuyaAccounts.Alias(PortalAccount);
    }
    /// <summary>
    /// Resets the field check, the copied ID, the comparison hash and the candidates together, so
    /// no partial comparison remains.
    /// </summary>
    void ClearRakuyaComparison()
    {
        ClearRakuyaFieldCheck();
        InvalidateRakuyaCopiedId();
        lastRakuyaComparisonHash = null;
        PortalRakuyaCandidates.Clear();
        SelectedRakuyaCandidate = null;
        ComparisonRakuyaStatus = "讀完樂屋清單後，可比對目前選取的本機物件；相近結果仍須核對門牌與照片。";
    }
    /// <summary>
    /// Only acts when an ID was copied from a comparison. Writing the backing field through Set
    /// skips the PortalExistingId setter, so the 591 comparison is not cleared as a side effect.
    /// </summary>
    void InvalidateRakuyaCopiedId()
    {
        if (copiedRakuyaId is null) return;
        copiedRakuyaId = null;
        Set(ref portalExistingId, "", nameof(PortalExistingId));
        Changed(nameof(PortalRakuyaIdStatus));
    }
}
