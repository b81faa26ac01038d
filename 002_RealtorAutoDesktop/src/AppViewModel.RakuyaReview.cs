/*
 * Compares a property's saved data with a closed listing on the Rakuya portal, reads that
 * listing's original fields, lets the agent pick a floor-plan photo, and prepares a full review
 * before any refill. The field comparison, the original readback and the photo choices each store
 * a hash or context of the inputs they were built from. Later steps recompute that value and
 * refuse to go on if it differs, so results never outlive the selection or edits they describe.
 * Changing the selected property resets this state and reloads the editor, version details, client
 * logs and portal history.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using CoreCleanupCatalog = RealtorAuto.Core.PhotoCleanupAiScanCatalog;
using CoreCleanupForecast = RealtorAuto.Core.PhotoCleanupQualityForecast;
using CoreCleanupOperation = RealtorAuto.Core.PhotoCleanupQualityOperation;
using CoreCleanupPreview = RealtorAuto.Core.PhotoCleanupQualityPreview;
using PortalReadback = RealtorAuto.Automation.Portal591RawFieldReadback;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace RealtorAuto.Desktop;

public sealed partial class AppViewModel : Notify, IDisposable {
    /// <summary>
    /// Combines the draft, brand, account, original readback and the trimmed existing-ID box into
    /// one hash, so any edit to these inputs yields a different value from the one stored by
    /// CompareRakuyaFields.
    /// </summary>
    string RakuyaFieldHash((RealtorAuto.Core.PropertyDraft Draft, RealtorAuto.Core.BrandProfile Brand, RealtorAuto.Core.PortalRakuyaAccount Account, RealtorAuto.Automation.PortalRakuyaOriginalReadback Original) input) =>
        RealtorAuto.Core.DataJson.Hash(new { Property = input.Draft, input.Brand, input.Account, input.Original, existingId = PortalExistingId.Trim() });
    /// <summary>
    /// Keeps the last comparison only while its inputs still hash the same. If RakuyaFieldInput
    /// throws one of the listed exception types, the exception is swallowed and the comparison is
    /// cleared, as it is after any mismatch.
    /// </summary>
    void RefreshRakuyaFieldCheck() {
        if (lastRakuyaFieldHash is null) return;
        try { if (RakuyaFieldHash(RakuyaFieldInput()) == lastRakuyaFieldHash) return; }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or InvalidDataException) { }
        ClearRakuyaFieldCheck();
    }
    /// <summary>
    /// Clears first, so a failed build leaves no stale rows or hash. The hash is stored only after
    /// the rows are shown, and PrepareRakuyaReviewAsync later checks it against fresh input.
    /// </summary>
    public void CompareRakuyaFields() {
        ClearRakuyaFieldCheck();
        try {
            var input = RakuyaFieldInput();
            var result = RealtorAuto.Automation.PortalRakuyaFields.Build(input.Draft.Facts, input.Brand, input.Account.Email, input.Original.Editor);
            RakuyaFieldResult = result;
            Replace(PortalRakuyaFieldRows, result.Rows);
            lastRakuyaFieldHash = RakuyaFieldHash(input);
            // A result that is not ready lists its issues joined by full-width semicolons; notes
            // go on separate lines after it.
            var summary = result.Ready ? "已列出準備填入的欄位，請核對差異。" : "以下資料需要先確認：" + string.Join("；", result.Issues) + "。";
            if (result.Notes.Length > 0) summary += "\n" + string.Join("\n", result.Notes);
            RakuyaFieldStatus = Message = summary + "\n這次只在本機比較，尚未上傳照片、回填或儲存樂屋網站。";
        } catch (Exception ex) { RakuyaFieldStatus = PlainMessage.ForUser(ex.Message); throw; }
    }
    /// <summary>
    /// Any editor input change or brand-field property change drops the comparison, so the agent
    /// must compare again before a full review.
    /// </summary>
    void InitializeRakuyaFieldCommands() {
        Editor.InputsChanged += ClearRakuyaFieldCheck;
        foreach (var field in BrandFields) field.PropertyChanged += (_, _) => ClearRakuyaFieldCheck();
        CompareRakuyaFieldsCommand = Command(() => { CompareRakuyaFields(); return Task.CompletedTask; });
    }
    public PortalRakuyaItemRow? SelectedRakuyaItem {
        get => selectedRakuyaItem;
        // A new selection drops the original readback and, through ClearRakuyaOriginal, the field
        // comparison built on it.
        set { if (Set(ref selectedRakuyaItem, value)) ClearRakuyaOriginal(); }
    }
    public string OriginalRakuyaStatus { get => originalRakuyaStatus; private set => Set(ref originalRakuyaStatus, value); }
    public ObservableCollection<PortalRakuyaOriginalRow> PortalRakuyaOriginalRows { get; }
    public ActionCommand ReadRakuyaOriginalCommand { get; private set; } = null!;
    void ClearRakuyaOriginal() {
        lastRakuyaOriginalRead = null;
        ClearRakuyaFieldCheck();
        PortalRakuyaOriginalRows.Clear();
        OriginalRakuyaStatus = "可從上方清單選取一筆停售關閉物件，查看原網站的欄位與照片數量。這一步不會回填或刊登。";
    }
    /// <summary>
    /// Validates the current selection before a read. The alias must have a connected account. The
    /// item must be Closed. The last inventory read must come from the same alias and email and
    /// contain an item with the same ID whose hash equals the selected row's item, so a row from an
    /// older list is rejected.
    /// </summary>
    public (RealtorAuto.Core.PortalRakuyaAccount Account, RealtorAuto.Automation.PortalRakuyaInventoryItem Item) CaptureRakuyaOriginalSelection() {
        var alias = RequireRakuyaAlias();
        var account = RakuyaAccounts.Find(alias) ?? throw new InvalidOperationException("請先連接這個代稱的樂屋帳號，再讀取網站清單。");
        var row = SelectedRakuyaItem ?? throw new InvalidOperationException("請先從樂屋網站物件清單選取一筆停售關閉物件。");
        if (row.Item.State != RealtorAuto.Automation.PortalRakuyaInventoryState.Closed) throw new InvalidOperationException("這個入口只查看停售關閉物件，不會關閉原公開刊登或可售庫存。");
        if (lastRakuyaRead is not var (readAlias, _, read) || readAlias != alias || read.Email != account.Email || !read.Items.Any(item => item.Id == row.Id && RealtorAuto.Core.DataJson.Hash(item) == RealtorAuto.Core.DataJson.Hash(row.Item))) throw new InvalidOperationException("選取的原物件不符合這次樂屋清單，請重新讀取再選取。");
        return (account, row.Item);
    }
    /// <summary>
    /// Returns false, with nothing shown, when the portal, the lowercased account box or the
    /// selected ID has changed since the read began. It throws when the data is inconsistent: the
    /// item hash differs, either snapshot's email differs, the editor ID differs, the before and
    /// after inventories hash differently (the list changed during the read), or the before list
    /// lacks the selected item.
    /// </summary>
    public bool ShowRakuyaOriginalReadback(string alias, RealtorAuto.Automation.PortalRakuyaInventoryItem selected, RealtorAuto.Automation.PortalRakuyaOriginalReadback result) {
        ClearRakuyaOriginal();
        if (PortalTarget != RealtorAuto.Core.PropertyPortal.Rakuya || PortalAccount.Trim().ToLowerInvariant() != alias || SelectedRakuyaItem?.Id != selected.Id) return false;
        var current = CaptureRakuyaOriginalSelection();
        if (RealtorAuto.Core.DataJson.Hash(current.Item) != RealtorAuto.Core.DataJson.Hash(selected) || result.Before.Email != current.Account.Email || result.After.Email != current.Account.Email ||
            result.Editor.Id != selected.Id || RealtorAuto.Core.DataJson.Hash(result.Before) != RealtorAuto.Core.DataJson.Hash(result.After) || !result.Before.Items.Any(item => RealtorAuto.Core.DataJson.Hash(item) == RealtorAuto.Core.DataJson.Hash(selected))) throw new InvalidOperationException("這份原資料與目前樂屋帳號、物件或完整清單不一致，請重新讀取。");
        var values = result.Editor.Values;
        // A missing field becomes an empty string, so rows built by concatenation still show the
        // pieces that exist.
        string V(string name) => values.GetValueOrDefault(name) ?? "";
        // Only a wholly empty value shows as unrecorded. A row with fixed text, such as the price
        // with its unit appended, is never empty even when every field is missing.
        void Show(string name, string value) => PortalRakuyaOriginalRows.Add(new PortalRakuyaOriginalRow(name, value.Length == 0 ? "未記錄" : value));
        Show("網站原編號", result.Editor.Id);
        Show("原網站標題", V("hname"));
        Show("原網站總價", V("listprice") + " 萬元");
        Show("法定用途／現況類型", $"{V("selectPropertyUsecode.label")}／{V("typecode.label")}");
        // Lane, alley and sub-number get their suffixes only when present, and the number suffix
        // only when the number exists. Example: lane "12", empty alley and number "5" give road +
        // "12巷" + "5號".
        Show("原網站地址", V("city.label") + V("zipcode.label") + V("addr_road.label") + (V("addr_lane").Length > 0 ? V("addr_lane") + "巷" : "") + (V("addr_alley").Length > 0 ? V("addr_alley") + "弄" : "") + V("addr_num") + (V("addr_fork").Length > 0 ? "之" + V("addr_fork") : "") + (V("addr_num").Length > 0 ? "號" : ""));
        Show("建物／土地登記", $"{V("totalsize")}／{V("basesize")} 坪");
        Show("主建物／附屬／公設", $"{V("mainsize")}／{V("subsize")}／{V("sharesize")} 坪");
        // A floors_type of "M" shows a range from floors_multi to floors_max; any other value
        // shows the single floors field.
        Show("出售樓層", (V("floors_type") == "M" ? V("floors_multi") + "～" + V("floors_max") : V("floors")) + "樓／共" + V("surfloors") + "樓");
        Show("原網站格局", $"{V("bedrooms")}房{V("livingrooms")}廳{V("bathrooms")}衛{V("chamber")}室{V("balcony")}陽台{V("kitchen")}廚房");
        // The completionDate mode shows the stored year, month and day. Otherwise a findateUnknow
        // of "1" shows that the age is not disclosed. Otherwise findate is shown in years, with
        // months appended only when present.
        Show("屋齡／建築完工日期", V("ageMode") == "completionDate" ? V("buildDateY") + "/" + V("buildDateM") + "/" + V("buildDateD") + "（民國完工日）" : V("findateUnknow") == "1" ? "原網站選擇不揭露" : V("findate") + " 年" + (V("findate_months").Length > 0 ? V("findate_months") + "個月" : ""));
        Show("管理方式／管理費", V("manage.label") + (V("securityfee").Length > 0 ? "／" + V("securityfee") : ""));
        Show("朝向", V("direction.label"));
        // Only a parkings value of "4" shows the parking kind, size, price and description; any
        // other value shows no parking.
        Show("車位", V("parkings") == "4" ? $"有車位（{V("parkings_kind.label")}）；原車位坪數：{V("reg_garagesize")}；原車位價格：{V("parkings_sellprice")}；原描述：{V("garage")}" : "無車位");
        Show("委託到期日", $"{V("entrustDueDateY")}/{V("entrustDueDateM")}/{V("entrustDueDateD")}（民國）");
        Show("到期自動下架", V("entrustDueDateAutoDown") == "1" ? "是" : "否");
        Show("聯絡人／電話", V("contact_name") + "／" + V("tel2"));
        Show("服務費", V("service_fee.label"));
        Show("原房屋照片／格局圖", result.Editor.PhotoUrls.Length + " 張／" + result.Editor.LayoutPhotoUrls.Length + " 張（順序與網址已留存）");
        Show("原特色描述", V("description"));
        // The readback is recorded only after every row is added, so a throw earlier in this
        // method leaves nothing recorded.
        lastRakuyaOriginalRead = (alias, selected, result);
        OriginalRakuyaStatus = Message = $"已讀取並核對原停售關閉物件 {selected.Id}。尚未回填；沒有修改、上傳、刊登、刪除或扣點。";
        return true;
    }
    /// <summary>
    /// Reads the original listing in a browser session and then saves and shows it.
    /// manualBrowserBusy raises IsRunning for the whole read and is reset in finally, even on
    /// failure or cancellation.
    /// </summary>
    void InitializeRakuyaOriginalCommands() => ReadRakuyaOriginalCommand = Command(async () => {
        ClearRakuyaOriginal();
        try {
            var (account, selected) = CaptureRakuyaOriginalSelection();
            await cloud.AuthorizeAsync(Store, stop.Token);
            manualBrowserBusy = true; Changed(nameof(IsRunning));
            var reader = await RealtorAuto.Automation.PortalRakuyaSession.OpenAsync(Store, account.Alias, stop.Token);
            var result = await RealtorAuto.Automation.PortalRakuyaOriginalRead.ReadAsync(reader, account.Email, selected, text => OriginalRakuyaStatus = Message = text, stop.Token);
            // Snapshots go under the workspace in a folder named by a hash of the alias, with a
            // UTC timestamp plus a GUID so two reads never share a name.
            var directory = Path.Combine(Store.Workspace, "portal-inventory", "rakuya", RealtorAuto.Core.DataJson.Hash(account.Alias), "original");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, result.CheckedAt.ToString("yyyyMMddTHHmmssfffZ") + "-" + Guid.NewGuid().ToString("N") + ".json");
            try {
                // Writes to a .partial file and renames it only after a last cancellation check,
                // so a complete .json exists only for a finished, uncancelled write. The finally
                // block removes any leftover .partial file.
                await File.WriteAllTextAsync(path + ".partial", RealtorAuto.Core.DataJson.Serialize(new { alias = account.Alias, original = result }), stop.Token);
                stop.Token.ThrowIfCancellationRequested(); File.Move(path + ".partial", path);
            } finally { if (File.Exists(path + ".partial")) File.Delete(path + ".partial"); }
            // The snapshot stays on disk even when the selection changed during the read and
            // nothing is displayed.
            if (!ShowRakuyaOriginalReadback(account.Alias, selected, result)) Message = "樂屋原資料已讀取並留存；你已切換帳號或選取項目，這裡不顯示舊結果。";
        } catch (Exception ex) { ClearRakuyaOriginal(); OriginalRakuyaStatus = "原資料尚未核對完成：" + PlainMessage.ForUser(ex.Message); throw; }
        finally { manualBrowserBusy = false; Changed(nameof(IsRunning)); }
    });
    public ObservableCollection<Choice<int?>> RakuyaPhotoChoices { get; }
    public Choice<int?>? SelectedRakuyaLayoutPhoto {
        get => selectedRakuyaLayoutPhoto;
        set {
            if (!Set(ref selectedRakuyaLayoutPhoto, value)) return;
            // A preview is built only for an index inside the saved photo list whose file still
            // exists; the null choice and out-of-range indexes clear it.
            RakuyaLayoutPreview = value?.Value is { } index && SelectedProperty is { } draft && index >= 0 && index < draft.OriginalPhotos.Length && File.Exists(draft.OriginalPhotos[index])
                ? Picture(draft.OriginalPhotos[index], 0) : null;
            Changed(nameof(RakuyaPhotoSummary));
        }
    }
    /// <summary>
    /// With a layout photo chosen, that photo goes up as the layout and the rest as housing photos.
    /// </summary>
    public string RakuyaPhotoSummary => SelectedProperty is not { } draft ? "" : SelectedRakuyaLayoutPhoto?.Value is { } index
        ? $"房屋照片 {draft.OriginalPhotos.Length - 1} 張，格局圖：照片 {index + 1}"
        : $"房屋照片 {draft.OriginalPhotos.Length} 張，不另外上傳格局圖";
    public BitmapSource? RakuyaLayoutPreview { get => rakuyaLayoutPreview; private set => Set(ref rakuyaLayoutPreview, value); }
    /// <summary>
    /// Identifies the saved photo set: a new ID, or a change in path or order, gives a new context.
    /// </summary>
    static string RakuyaPhotoContext(RealtorAuto.Core.PropertyDraft property) =>
        RealtorAuto.Core.DataJson.Hash(new { property.Id, property.OriginalPhotos });
    /// <summary>
    /// Rebuilds only when forced, when the photo context changed, or when the list is empty.
    /// Example: three saved photos give four choices with values null, 0, 1 and 2, labelled from
    /// photo 1 to 3. The selection always returns to the null choice.
    /// </summary>
    void RefreshRakuyaPhotoChoices(bool reset = false) {
        var property = SelectedProperty;
        var context = property is null ? null : RakuyaPhotoContext(property);
        if (!reset && context == rakuyaPhotoContext && RakuyaPhotoChoices.Count > 0) return;
        rakuyaPhotoContext = context;
        RakuyaPhotoChoices.Clear();
        RakuyaPhotoChoices.Add(new(null, "不另外上傳格局圖（全部作為房屋照片）"));
        if (property is not null) foreach (var (path, index) in property.OriginalPhotos.Select((path, index) => (path, index))) RakuyaPhotoChoices.Add(new(index, $"照片 {index + 1}：{Path.GetFileName(path)}"));
        SelectedRakuyaLayoutPhoto = RakuyaPhotoChoices[0];
        Changed(nameof(RakuyaPhotoSummary));
    }
    /// <summary>
    /// Once the editor's photos differ from the saved ones, the choices are wiped and the context
    /// nulled, so a stored index cannot point at a different photo. Loads in progress are ignored.
    /// </summary>
    void InvalidateRakuyaPhotoChoicesIfEdited() {
        if (loadingPropertyPhotos || SelectedProperty is not { } draft || Editor.Photos.SequenceEqual(draft.OriginalPhotos)) return;
        rakuyaPhotoContext = null; RakuyaPhotoChoices.Clear(); SelectedRakuyaLayoutPhoto = null; RakuyaLayoutPreview = null; Changed(nameof(RakuyaPhotoSummary));
    }
    /// <summary>
    /// Accepts the layout choice only if the portal is Rakuya, the choices were built for the
    /// current saved photos, the editor matches them, and the selection is still one of the current
    /// choices.
    /// </summary>
    public int? RakuyaLayoutIndexForPreview() {
        var property = RequiredPortalProperty();
        if (PortalTarget != RealtorAuto.Core.PropertyPortal.Rakuya || rakuyaPhotoContext != RakuyaPhotoContext(property) ||
            !Editor.Photos.SequenceEqual(property.OriginalPhotos) || SelectedRakuyaLayoutPhoto is not { } layout || !RakuyaPhotoChoices.Contains(layout))
            throw new InvalidOperationException("請先儲存這筆物件的全部照片，再重新選擇樂屋格局圖。");
        // The returned value is discarded, so only what this call throws affects the result.
        RealtorAuto.Core.PortalPhotoSections.Create(property.OriginalPhotos.Length, layout.Value, RealtorAuto.Core.PropertyPortal.Rakuya);
        return layout.Value;
    }
    public ActionCommand PrepareRakuyaFullReviewCommand { get; private set; } = null!;
    public ActionCommand PrepareRakuyaPreserveCommand { get; private set; } = null!;
    void InitializeRakuyaFullReviewCommands() {
        PrepareRakuyaFullReviewCommand = Command(() => PrepareRakuyaReviewAsync(false));
        PrepareRakuyaPreserveCommand = Command(() => PrepareRakuyaReviewAsync(true));
    }
    /// <summary>
    /// The preserve path skips the comparison check and the layout choice. The full-review path
    /// needs a ready comparison whose stored hash matches the current inputs.
    /// </summary>
    async Task PrepareRakuyaReviewAsync(bool preserveOriginal) {
        try {
            var input = RakuyaFieldInput();
            if (!preserveOriginal && (RakuyaFieldResult is not { Ready: true } || lastRakuyaFieldHash != RakuyaFieldHash(input)))
                throw new InvalidOperationException("請先完成這筆原關閉物件的欄位比較，並處理需要確認的資料，再建立完整核對預覽。");
            var entrustment = SelectedPortalEntrustment ?? throw new InvalidOperationException("請先確認這筆物件是一般委託還是專任委託，不會沿用其他物件的選擇。");
            var layout = preserveOriginal ? null : RakuyaLayoutIndexForPreview();
            var existingId = input.Original.Editor.Id;
            // An existing-ID box that is filled in must equal the read listing's ID after trimming
            // and lowercasing; an empty box is accepted.
            if (!string.IsNullOrWhiteSpace(PortalExistingId) && PortalExistingId.Trim().ToLowerInvariant() != existingId)
                throw new InvalidOperationException("原編號欄與剛讀取的原關閉物件不同，請先核對，不會改寫其他物件。");
            RakuyaFieldStatus = Message = "正在固定原網站欄位、完整清單與原照片，完成後會開啟完整核對預覽；尚未送出網站…";
            // The review is captured again from the listing as the original read listed it.
            var source = input.Original.Before.Items.Single(item => item.Id == existingId);
            var plan = await PrepareRakuyaDraftFrozenAsync((input.Draft, source, input.Account, layout), entrustment, existingId, preserveOriginal);
            RefreshPortalHistory();
            // If the agent switched property, portal or account while the draft was built, the
            // plan stays saved but is not opened, so the open view never shows another listing's
            // review.
            if (SelectedProperty?.Id != input.Draft.Id || PortalTarget != RealtorAuto.Core.PropertyPortal.Rakuya || PortalAccount.Trim().ToLowerInvariant() != input.Account.Alias) {
                Message = $"已為「{plan.Facts.Title}」保存完整核對預覽。請選回該物件及帳號，再從回填紀錄查看；沒有送出網站。";
                return;
            }
            // Single throws unless the refreshed history holds exactly one row with the plan's ID.
            SelectedPortalPlan = PortalHistory.Single(row => row.Id == plan.Id);
            RakuyaFieldStatus = preserveOriginal ? "已建立沿用原圖文的預覽。請核對原欄位、聯絡資料、照片分區與順序。" : "完整核對預覽已保存原欄位、原照片及準備填入內容；沒有回填、上傳、刊登或扣點。";
            ReviewPortalPlan(plan);
        } catch (Exception ex) { RakuyaFieldStatus = PlainMessage.ForUser(ex.Message); throw; }
    }
    public ObservableCollection<RealtorAuto.Core.ClientLog> ClientLogs { get; } = [];
    public RealtorAuto.Core.PropertyDraft? SelectedProperty {
        get => selectedProperty;
        set {
            // The list row and filters are synced even when the same draft is set again; filters
            // are cleared only if they hide the row.
            if (value is not null) {
                if (PropertyRows.FirstOrDefault(row => row.Draft.Id == value.Id) is { } row) {
                    if (!MatchesPropertyFilters(row)) ClearPropertyFilters();
                    if (!ReferenceEquals(selectedPropertyRow, row)) { selectedPropertyRow = row; Changed(nameof(SelectedPropertyRow)); Changed(nameof(CanManageSelectedProperty)); }
                }
            }
            // The previous ID is taken before Set so that portal fields and comparisons are reset
            // only on a real change of property, not on a reload of the same one.
            var previousId = selectedProperty?.Id;
            if (!Set(ref selectedProperty, value)) return;
            Changed(nameof(CanManageSelectedProperty));
            Changed(nameof(CleanupStatus));
            Changed(nameof(CanRequestCleanupRestart));
            Changed(nameof(PendingCleanup));
            if (previousId != value?.Id) { PortalExistingId = ""; SelectedPortalEntrustment = null; Clear591Comparison(); ClearRakuyaComparison(); }
            SelectedPhoto = "";
            ClientLogs.Clear();
            ReportText = "";
            if (value is null) {
                // The flag makes InvalidateRakuyaPhotoChoicesIfEdited return early while the
                // editor loads, and the finally block resets it if the load throws.
                loadingPropertyPhotos = true;
                try { Editor.Load(new RealtorAuto.Core.PropertyDraft()); }
                finally { loadingPropertyPhotos = false; }
                CoverPreview = null;
                VersionDetails = "尚未選擇物件。";
                ConfigureFieldProjectionEditor();
                RefreshRakuyaPhotoChoices();
                RefreshPortalHistory();
                return;
            }
            loadingPropertyPhotos = true;
            try { Editor.Load(value); }
            finally { loadingPropertyPhotos = false; }
            ConfigureFieldProjectionEditor();
            RefreshRakuyaPhotoChoices();
            VersionDetails = Versions(value.Id);
            CoverPreview = null;
            ReloadClientLogs();
            RefreshPortalHistory();
        }
    }
    public string UrlImportStatus { get => urlImportStatus; private set => Set(ref urlImportStatus, value); }
    public string ImportUrl { get => importUrl; set => Set(ref importUrl, value); }
    public string ShareCode { get => shareCode; set => Set(ref shareCode, value); }
    public string RecipientPeer { get => recipientPeer; set => Set(ref recipientPeer, value); }
    public string SelectedPhoto {
        get => selectedPhoto;
        set {
            if (!Set(ref selectedPhoto, value)) return;
            SelectedPhotoPreview = PhotoPreview(value, 600);
            Changed(nameof(PhotoPosition));
            Changed(nameof(LayoutPhotoButtonLabel));
        }
    }
    public BitmapSource? SelectedPhotoPreview { get => selectedPhotoPreview; private set => Set(ref selectedPhotoPreview, value); }
    /// <summary>
    /// Returns null for a missing file or a file that fails with an IO, unsupported-format or
    /// file-format error, so a bad photo shows no preview instead of failing.
    /// </summary>
    internal static BitmapSource? PhotoPreview(string path, int width) {
        try { return File.Exists(path) ? Picture(path, width) : null; }
        catch (Exception ex) when (ex is IOException or NotSupportedException or FileFormatException) { return null; }
    }
    public string PhotoPosition {
        get {
            var index = Editor.Photos.IndexOf(SelectedPhoto);
            // No match (index -1) gives the hint text. Otherwise the position is one-based, so
            // index 1 of 5 shows as 2 / 5, and index 0 is marked as the cover source.
            return index < 0 ? "選擇照片即可預覽；第一張作為首圖來源。" : $"第 {index + 1} / {Editor.Photos.Count} 張{(index == 0 ? " · 首圖來源" : "")}";
        }
    }
    public string VersionDetails { get => versionDetails; private set => Set(ref versionDetails, value); }
    public BitmapSource? CoverPreview {
        get => coverPreview;
        // Clearing the preview also clears its review text, so no review is left without the image
        // it describes.
        private set { Set(ref coverPreview, value); if (value is null) CoverReview = ""; }
    }
    public string ReportText { get => reportText; private set => Set(ref reportText, value); }
    /// <summary>
    /// These four fixed categories are the only client-log sources offered.
    /// </summary>
    public IReadOnlyList<string> LogSources { get; } = ["日常提醒", "開鎖或掛牌", "看屋回報", "市場價格"];
    public string LogSource { get => logSource; set => Set(ref logSource, value); }
    public string LogFeedback { get => logFeedback; set => Set(ref logFeedback, value); }
    public DateTime LogDate { get => logDate; set => Set(ref logDate, value); }
}
