/*
 * Keeps the property list and its editing actions in step with the local store and the cloud
 * session. Saves and removals go through the store and then rebuild the list. Shares and imports
 * call the cloud API, and imports are keyed locally so that entering the same code again only
 * finishes the earlier import. The filter fields and the parsed minimumNtd/maximumNtd feed
 * MatchesPropertyFilters, which drives both the visible view and whether a selection stays valid.
 * Due posting schedules are taken from a per-member queue in time-boxed batches of about two
 * seconds, with state carried over between calls.
 */
using System.Collections.ObjectModel;
using System.Text;
using Microsoft.Data.Sqlite;
using System.Net.Http;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Playwright;
using RealtorAuto.Automation;
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

public sealed partial class AppViewModel : Notify, IDisposable
{
    /// <summary>
    /// Removes the property only when it is still the selected, visible and manageable row, so a
    /// list that changed under the user never deletes a different property.
    /// </summary>
    public void RemoveSelectedProperty(PropertyDraft draft)
    {
        try
        {
            if (!CanManageSelectedProperty || SelectedPropertyRow?.Draft.Id != draft.Id)
            {
                Message = "清單已變動，請重新選取要刪除的物件。";
                return;
            }
            Store.RemovePropertyFromList(draft);
            // Selection is cleared before the rebuild so nothing points at the removed row while
            // the list is repopulated.
            SelectedPropertyRow = null;
            RefreshLocal();
            RefreshFieldRows();
            PropertyScheduleStatus = Message = $"已從列表刪除「{draft.Facts.Title}」。";
        }
        catch (Exception ex)
        {
            Message = PlainMessage.ForUser(ex.Message);
        }
    }

    /// <summary>
    /// Validates both the current selection and the built draft, persists the draft and returns it
    /// reselected from the rebuilt list. Properties that FieldCache holds may only change their
    /// marketing copy and photo order here.
    /// </summary>
    private PropertyDraft SaveEditor(bool explicitEdit = false)
    {
        SelectedProperty?.Facts.RequireSupportedProperty();
        var draft = Editor.Build();
        draft.Facts.RequireSupportedProperty();
        if (FieldCache.Contains(draft.Id))
        {
            var stored = Store.GetProperties(true).FirstOrDefault(p => p.Id == draft.Id);
            if (stored is not null)
            {
                // The stored marketing copy is copied into the comparison, so copy edits never
                // count as a change to the shared facts.
                var editable = draft.Facts with { MarketingCopy = stored.Facts.MarketingCopy };
                // Both photo lists are sorted and compared ignoring case. For example, [B.jpg,
                // a.jpg] and [A.jpg, b.jpg] count as equal, so reordering photos passes while
                // adding or removing one throws.
                var photosChanged = !draft.OriginalPhotos.Order(StringComparer.OrdinalIgnoreCase)
                    .SequenceEqual(stored.OriginalPhotos.Order(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
                if (DataJson.Hash(editable) != DataJson.Hash(stored.Facts) || photosChanged)
                    throw new InvalidOperationException("這筆物件的資料和照片由手機／電腦共用。請到「現場建檔／手機同步」修改，再帶入廣告草稿。這裡可調整廣告照片的順序。");
            }
        }
        if (explicitEdit && SelectedProperty is { } changedProperty)
        {
            // SaveEditedProperty reports whether an active schedule was stopped, and the message
            // then tells the user to re-enable it.
            var scheduleStopped = Store.SaveEditedProperty(draft, changedProperty);
            Message = $"已儲存「{draft.Facts.Title}」的修改。" +
                (scheduleStopped ? "原排程已停止，要用新資料刊登時請再勾選啟用。" : "");
        }
        else
        {
            Store.SaveProperty(draft);
            if (explicitEdit) Message = "物件已儲存。";
        }
        // The backing field is set directly and then reassigned through the setter from the
        // refreshed Properties. Single throws unless the saved id appears exactly once.
        selectedProperty = draft;
        RefreshLocal();
        SelectedProperty = Properties.Single(p => p.Id == draft.Id);
        return draft;
    }

    /// <summary>
    /// Reloads the selected property from the store, or throws asking the user to save and select
    /// one first.
    /// </summary>
    private PropertyDraft RequiredProperty() => Store.GetProperty(SelectedProperty?.Id ?? throw new InvalidOperationException("請先儲存並選擇物件。"));
    private OwnerReport Report()
    {
        // Both bounds are midnight at UTC+8, and the end is moved one day later so it is
        // exclusive. Picking the same day D for both gives the 24 hours from D 00:00+08:00 to D+1
        // 00:00+08:00.
        var from = new DateTimeOffset(ReportFrom.Year, ReportFrom.Month, ReportFrom.Day, 0, 0, 0, TimeSpan.FromHours(8));
        var to = new DateTimeOffset(ReportTo.Year, ReportTo.Month, ReportTo.Day, 0, 0, 0, TimeSpan.FromHours(8)).AddDays(1);
        return OwnerReports.Create(Store, RequiredProperty().Id, from, to);
    }

    private string Versions(Guid id)
    {
        using var connection = Store.Open();
        // Only the two highest version numbers are read: the latest one and the one it is compared
        // against.
        using var command = LocalStore.Command(connection, null, "SELECT data_json FROM PropertyVersions WHERE property_id=$p ORDER BY number DESC LIMIT 2", ("$p", id.ToString()));
        using var reader = command.ExecuteReader();
        var versions = new List<PropertyVersion>();
        while (reader.Read()) versions.Add(DataJson.Deserialize<PropertyVersion>(reader.GetString(0)));
        if (versions.Count == 0) return "尚未建立刊登版本；勾選啟用時會建立。";
        var latest = versions[0];
        var text = $"第 {latest.Number} 版 · {latest.Facts.DisplayPrice}" +
            (latest.PriceDropWan is > 0 ? $" · 降價 {latest.PriceDropWan} 萬 / {latest.PriceDropPercent}%" : "");
        // With a previous version present, each change from it to the latest version is added on
        // its own line.
        if (versions.Count > 1) text += "\n" + string.Join('\n', PropertyChanges.Between(versions[1].Facts, latest.Facts));
        return text;
    }
    private static void ShowImage(string path, string title)
    {
        // Shows the image scaled uniformly in a modal 850×850 window owned by the main window,
        // with vertical scrolling when needed.
        var image = new Image { Source = Picture(path, 0), Stretch = Stretch.Uniform };
        new System.Windows.Window { Title = title, Width = 850, Height = 850, Owner = System.Windows.Application.Current.MainWindow, Content = new ScrollViewer { Content = image, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto } }.ShowDialog();
    }

    private async Task CreateShareAsync()
    {
        // Saving first means any editor rule from SaveEditor can stop the share before any cloud
        // call is made.
        var draft = SaveEditor();
        var authorization = await cloud.AuthorizeAsync(Store, stop.Token);
        // A publication version is prepared before the dialog opens. Cancelling the dialog
        // returns, but the prepared version has already been created.
        var publication = new PublicationService(Store).Prepare(draft.Id, DateTimeOffset.UtcNow);
        var version = new PublicationService(Store).GetVersion(publication.VersionId);
        var dialog = new OutgoingShareWindow(draft.Facts, version.OriginalPhotos,
            RecipientPeer, cloud.BaseUrl) { Owner = System.Windows.Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;
        var package = SharePackageBuilder.Create(version, dialog.SelectedPhotos);
        // A blank recipient is sent as null rather than as an empty string.
        var receipt = await cloud.RequestAsync<ShareReceipt>("api/shares", new ShareCreateRequest(
            authorization.Token, version.Id, package,
            string.IsNullOrWhiteSpace(RecipientPeer) ? null : RecipientPeer, true), stop.Token);
        ShareCode = receipt.Code;
        System.Windows.Clipboard.SetText(receipt.Code);
        // The expiry is shown in the Taiwan time zone from TaiwanClock, not the machine's local
        // zone.
        Message = $"分享碼已複製，效期至 {TimeZoneInfo.ConvertTime(receipt.ExpiresAt, TaiwanClock.Zone):MM/dd HH:mm}。只分享房屋資料、文案與選定原圖，不會帶上你的首圖、底價或詢問／帶看紀錄。";
    }

    private async Task ReceiveShareAsync()
    {
        // Trimming and upper-casing make codes typed in different case resolve to the same share
        // and the same local key.
        var code = ShareCode.Trim().ToUpperInvariant();
        var ticket = await cloud.AuthorizeAsync(Store, stop.Token);
        // The key hashes the service URL, the lower-cased member email and the code. The same
        // member on the same service entering the same code again therefore finds the earlier
        // import and skips preview and acceptance.
        var localKey = DataJson.Hash($"{cloud.BaseUrl}|{cloud.Member!.Email.ToLowerInvariant()}|{code}");
        if (Store.FindShareImport(localKey) is { } existing)
        {
            await FinishShareImportAsync(existing, code);
            return;
        }
        var preview = await cloud.RequestAsync<SharePreview>($"api/shares/{Uri.EscapeDataString(code)}", null, stop.Token);
        // The previewed facts are validated before any dialog is shown or the share is accepted.
        preview.Facts.RequireSupportedProperty();
        var current = SelectedProperty;
        var dialog = new SharePreviewWindow(preview, current)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        if (dialog.ShowDialog() != true) return;
        // Accepting returns the preview again, and that returned copy is what gets imported,
        // together with the user's selection and the property that was selected.
        preview = await cloud.RequestAsync<SharePreview>(
            $"api/shares/{Uri.EscapeDataString(code)}/accept", new ShareAcceptRequest(ticket.Token), stop.Token);
        var imported = ShareImportService.Import(Store, localKey, preview, dialog.Selection, current);
        await FinishShareImportAsync(imported, code);
    }

    /// <summary>
    /// Reselects the imported property, renders its marketing media off the UI thread and then
    /// marks the share complete. If rendering throws, completion is not sent, and re-entering the
    /// code comes back here through the existing-import path.
    /// </summary>
    private async Task FinishShareImportAsync(Guid id, string code)
    {
        RefreshLocal();
        SelectedProperty = Properties.Single(p => p.Id == id);
        var assets = await Task.Run(() => MarketingMedia.Generate(Store.GetProperty(id),
            Store.GetBrand(), Path.Combine(Store.Workspace, "rendered")), stop.Token);
        CoverPreview = Picture(assets.Cover, 0);
        CoverReview = assets.Review;
        await cloud.RequestAsync<object>($"api/shares/{Uri.EscapeDataString(code)}/complete", new { }, stop.Token);
        Message = "已存成你自己的物件，並使用你的刊登資料。沒有自動發文；對方之後修改物件，也不會改到這份。";
    }

    /// <summary>
    /// Built on first access over PropertyRows. Each row passes through MatchesPropertyFilters, so
    /// the view only updates when Refresh is called.
    /// </summary>
    public ListCollectionView VisiblePropertyRows => visiblePropertyRows ??= new ListCollectionView(PropertyRows)
    {
        Culture = System.Globalization.CultureInfo.GetCultureInfo("zh-TW"),
        Filter = item => item is PropertyScheduleRow row && MatchesPropertyFilters(row)
    };
    public IReadOnlyList<string> PropertyKindOptions { get; } = [AllPropertyValues, "委託", "代銷"];
    public IReadOnlyList<string> PropertyCityOptions { get; private set; } = [AllPropertyValues];
    public IReadOnlyList<string> PropertyDistrictOptions { get; private set; } = [AllPropertyValues];
    public IReadOnlyList<string> PropertyHousingOptions { get; private set; } = [AllPropertyValues];
    public string PropertyKindFilter
    {
        get => propertyKindFilter;
        set => SetPropertyFilter(ref propertyKindFilter, value, nameof(PropertyKindFilter));
    }
    /// <summary>
    /// Unlike the other filters, changing the city also rebuilds the option lists, because the
    /// district choices depend on the chosen city. Null values pushed by a selector are ignored.
    /// </summary>
    public string PropertyCityFilter
    {
        get => propertyCityFilter;
        set
        {
            if (value is not null && Set(ref propertyCityFilter, value))
            {
                UpdatePropertyOptions(cityChanged: true);
                ApplyPropertyFilters();
            }
        }
    }
    public string PropertyDistrictFilter
    {
        get => propertyDistrictFilter;
        set => SetPropertyFilter(ref propertyDistrictFilter, value, nameof(PropertyDistrictFilter));
    }
    public string PropertyHousingFilter
    {
        get => propertyHousingFilter;
        set => SetPropertyFilter(ref propertyHousingFilter, value, nameof(PropertyHousingFilter));
    }
    public string PropertyMinimumPrice
    {
        get => propertyMinimumPrice;
        // A null price text is stored as empty, which ReadPriceFilter treats as having no bound.
        set { if (Set(ref propertyMinimumPrice, value ?? "")) ApplyPropertyFilters(); }
    }
    public string PropertyMaximumPrice
    {
        get => propertyMaximumPrice;
        set { if (Set(ref propertyMaximumPrice, value ?? "")) ApplyPropertyFilters(); }
    }
    public string PropertyPriceFilterError { get; private set; } = "";
    public ActionCommand ClearPropertyFiltersCommand { get; private set; }

    /// <summary>
    /// Ignores null and re-filters only when Set reports an actual change.
    /// </summary>
    private void SetPropertyFilter(ref string field, string? value, string name)
    {
        if (value is not null && Set(ref field, value, name))
            ApplyPropertyFilters();
    }

    /// <summary>
    /// Blank values map to MissingPropertyValue so rows with no city, district or type can still be
    /// chosen and filtered.
    /// </summary>
    private static string PropertyOption(string? value) => string.IsNullOrWhiteSpace(value)
        ? MissingPropertyValue : value;

    private void UpdatePropertyOptions(bool cityChanged = false)
    {
        // Puts AllPropertyValues first, then the distinct values plus the current selection,
        // sorted in zh-TW order. The selection stays listed even when no row has it any longer.
        static string[] Options(IEnumerable<string> values, string selected) =>
            new[] { AllPropertyValues }.Concat(values.Append(selected)
                .Where(value => value != AllPropertyValues)
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("zh-TW"), false)))
            .ToArray();
        var cities = Options(PropertyRows.Select(row => PropertyOption(row.City)), propertyCityFilter);
        // District choices come only from rows in the chosen city, or from every row when the city
        // is All.
        var districts = PropertyRows.Where(row => propertyCityFilter == AllPropertyValues ||
                propertyCityFilter == PropertyOption(row.City))
            .Select(row => PropertyOption(row.District)).Distinct(StringComparer.Ordinal).ToArray();
        // A district not found in the new city is reset to All through the field directly. The
        // city setter then applies the filters once.
        if (cityChanged && propertyDistrictFilter != AllPropertyValues && !districts.Contains(propertyDistrictFilter))
        {
            propertyDistrictFilter = AllPropertyValues;
            Changed(nameof(PropertyDistrictFilter));
        }
        var districtOptions = Options(districts, propertyDistrictFilter);
        var housingOptions = Options(PropertyRows.Select(row => PropertyOption(row.BuildingType)), propertyHousingFilter);
        // Each list is replaced only when its contents differ. The matching filter is also raised
        // so bound selectors pick up their value again.
        if (!PropertyCityOptions.SequenceEqual(cities)) { PropertyCityOptions = cities; Changed(nameof(PropertyCityOptions)); Changed(nameof(PropertyCityFilter)); }
        if (!PropertyDistrictOptions.SequenceEqual(districtOptions)) { PropertyDistrictOptions = districtOptions; Changed(nameof(PropertyDistrictOptions)); Changed(nameof(PropertyDistrictFilter)); }
        if (!PropertyHousingOptions.SequenceEqual(housingOptions)) { PropertyHousingOptions = housingOptions; Changed(nameof(PropertyHousingOptions)); Changed(nameof(PropertyHousingFilter)); }
    }
    /// <summary>
    /// Returns false on unreadable input. Empty input returns true with null, meaning no bound.
    /// </summary>
    private static bool ReadPriceFilter(string input, out decimal? value)
    {
        value = null;
        // FormKC turns full-width digits and commas into ASCII, so "１２３" reads as 123.
        var text = input.Trim().Normalize(NormalizationForm.FormKC);
        if (text.Length == 0) return true;
        // Accepts plain digits or correctly grouped thousands with an optional fraction.
        // "1,234,567.5" passes, while "12,34" and "-5" fail, so negative prices never parse.
        // Values too large for decimal fail in TryParse.
        if (!System.Text.RegularExpressions.Regex.IsMatch(text,
                @"^(?:[0-9]+|[0-9]{1,3}(?:,[0-9]{3})+)(?:\.[0-9]+)?$") ||
            !decimal.TryParse(text,
                System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed)) return false;
        value = parsed;
        return true;
    }
    private bool MatchesPropertyFilters(PropertyScheduleRow row)
    {
        static bool Matches(string selected, string? value) =>
            selected == AllPropertyValues || selected == PropertyOption(value);
        // While a price error is shown, every row is hidden.
        return PropertyPriceFilterError.Length == 0
            && Matches(propertyKindFilter, row.TransactionType)
            && Matches(propertyCityFilter, row.City)
            && Matches(propertyDistrictFilter, row.District)
            && Matches(propertyHousingFilter, row.BuildingType)
            && (!minimumNtd.HasValue || row.PriceNtd >= minimumNtd)
            && (!maximumNtd.HasValue || row.PriceNtd <= maximumNtd);
    }
    private void ApplyPropertyFilters()
    {
        var minimumReadable = ReadPriceFilter(propertyMinimumPrice, out minimumNtd);
        var maximumReadable = ReadPriceFilter(propertyMaximumPrice, out maximumNtd);
        // If either bound is null, the min-over-max comparison is false, so a single bound never
        // reports an ordering error.
        PropertyPriceFilterError = !minimumReadable || !maximumReadable
            ? "價格請填零以上的新台幣金額（元）。"
            : minimumNtd > maximumNtd
                ? "最低價格應小於或等於最高價格。"
                : "";
        Changed(nameof(PropertyPriceFilterError));
        var selectedId = SelectedProperty?.Id;
        // The flag makes the SelectedPropertyRow setter ignore selection changes the view pushes
        // during Refresh. The selection is then restored explicitly.
        refreshingPropertyRows = true;
        try { VisiblePropertyRows.Refresh(); }
        finally { refreshingPropertyRows = false; }
        RestoreVisiblePropertySelection(selectedId);
    }
    private void ClearPropertyFilters()
    {
        // Fields are reset directly so the filters are not re-applied once per setter. Options and
        // filtering run once afterwards.
        propertyKindFilter = propertyCityFilter = propertyDistrictFilter = propertyHousingFilter = AllPropertyValues;
        propertyMinimumPrice = propertyMaximumPrice = "";
        Changed(nameof(PropertyKindFilter)); Changed(nameof(PropertyCityFilter));
        Changed(nameof(PropertyDistrictFilter)); Changed(nameof(PropertyHousingFilter));
        Changed(nameof(PropertyMinimumPrice)); Changed(nameof(PropertyMaximumPrice));
        UpdatePropertyOptions();
        ApplyPropertyFilters();
    }
    private void RestoreVisiblePropertySelection(Guid? id)
    {
        // The previous selection is kept only if its row still exists and still passes the
        // filters. Otherwise SelectedProperty is cleared.
        var visible = id is null ? null
            : PropertyRows.FirstOrDefault(row => row.Draft.Id == id && MatchesPropertyFilters(row));
        if (visible is null && SelectedProperty is not null)
            SelectedProperty = null;
        // When nothing was selected and nothing is visible, the selection change is not raised
        // again.
        if (ReferenceEquals(selectedPropertyRow, visible) && visible is null) return;
        selectedPropertyRow = visible;
        Changed(nameof(SelectedPropertyRow));
        Changed(nameof(CanManageSelectedProperty));
    }
    /// <summary>
    /// Schedule state belongs to the signed-in member and resets when the member changes. A pass is
    /// skipped until nextSchedulePass, and during a cancelled window it is pushed to that window's
    /// end.
    /// </summary>
    private async Task ArrangeDuePropertiesAsync()
    {
        var now = DateTimeOffset.UtcNow;
        var session = cloud;
        var memberId = session.Member?.Id;
        if (memberId != schedulePassMember)
        {
            pendingScheduleChecks.Clear();
            nextSchedulePass = DateTimeOffset.MinValue;
            schedulePassMember = memberId;
        }
        if (now < nextSchedulePass || memberId is null) return;
        var queue = new SchedulerQueue(Store);
        if (queue.CancelledUntil(now) is { } until)
        {
            pendingScheduleChecks.Clear();
            nextSchedulePass = until;
            return;
        }
        var automation = new PropertyAutomation(Store);
        // The due snapshots are loaded only when the queue is empty, which starts a new pass. A
        // non-empty queue continues the pass from the last call.
        if (pendingScheduleChecks.Count == 0)
        {
            var due = await Task.Run(() => automation.DueSnapshots(now), stop.Token);
            // After the await, the pass is dropped if dispatch stopped or the session or member
            // changed.
            if (StopDispatch || cloud != session || cloud.Member?.Id != memberId) return;
            foreach (var snapshot in due) pendingScheduleChecks.Enqueue(snapshot);
            schedulePassCount = pendingScheduleChecks.Count;
            if (schedulePassCount == 0)
            {
                nextSchedulePass = now.AddSeconds(30);
                return;
            }
        }
        var ticket = await session.AuthorizeAsync(Store, stop.Token);
        var slice = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            while (pendingScheduleChecks.TryPeek(out var snapshot))
            {
                now = DateTimeOffset.UtcNow;
                // Each item checks again that the session, member, device binding, ticket lifetime
                // and membership still hold and that nothing else is using the browser. If any
                // check fails, it returns and leaves the queue as it is.
                if (StopDispatch || manualBrowserBusy || Store.GetWorkerState().Paused ||
                    cloud != session || cloud.Member?.Id != memberId ||
                    cloud.Binding?.Id != ticket.Member.DeviceBindingId ||
                    ticket.ExpiresAt <= now || MembershipHold(now) is not null) return;
                if (nextPosting is null)
                    SetBackgroundWork($"正在整理物件排程（{schedulePassCount - pendingScheduleChecks.Count + 1}／{schedulePassCount}）");
                await Task.Run(
                    () => automation.SynchronizeSnapshot(snapshot, now, ticket.Member.MaxProperties,
                        ticket.Member.MaxFacebookAccounts),
                    stop.Token);
                // The snapshot is dequeued only after it is synchronized, so one that throws stays
                // at the head for the next call.
                pendingScheduleChecks.Dequeue();
                // The slice is checked after each item, so every call processes at least one item
                // even when that item takes longer than two seconds.
                if (slice.Elapsed >= TimeSpan.FromSeconds(2)) break;
            }
            // Only a drained queue waits 30 seconds. A slice that breaks early leaves
            // nextSchedulePass unchanged, so the next call continues right away.
            if (pendingScheduleChecks.Count == 0)
                nextSchedulePass = DateTimeOffset.UtcNow.AddSeconds(30);
        }
        finally
        {
            SetBackgroundWork(null);
        }
    }

    public ActionCommand EnableAllPropertiesCommand { get; }
    public ActionCommand DisableAllPropertiesCommand { get; }
    public string PropertyScheduleStatus
    {
        get => propertyScheduleStatus;
        private set => Set(ref propertyScheduleStatus, value);
    }
    public bool CanChangeIndividualProperties => !changingAllProperties;
    /// <summary>
    /// Managing needs a selected row that matches SelectedProperty and is visible under the
    /// filters, with no bulk change running and no row busy.
    /// </summary>
    public bool CanManageSelectedProperty => SelectedPropertyRow is { } row &&
        SelectedProperty?.Id == row.Draft.Id && MatchesPropertyFilters(row) &&
        CanChangeAllProperties;
    public bool CanChangeAllProperties => !changingAllProperties && PropertyRows.All(row => !row.Busy);
    public ObservableCollection<PropertyScheduleRow> PropertyRows { get; }
    public PropertyScheduleRow? SelectedPropertyRow
    {
        get => selectedPropertyRow;
        set
        {
            // During a refresh, and for rows that are not in the list or are filtered out, the
            // assignment is ignored.
            if (refreshingPropertyRows || value is not null &&
                (!PropertyRows.Contains(value) || !MatchesPropertyFilters(value))) return;
            if (!Set(ref selectedPropertyRow, value)) return;
            SelectedProperty = value?.Draft;
            Changed(nameof(CanManageSelectedProperty));
        }
    }
    /// <summary>
    /// Rebuilds the rows using the ids that PropertyAutomation reports as enabled.
    /// </summary>
    private void RefreshPropertyRows() => RefreshPropertyRows(new PropertyAutomation(Store).EnabledIds());
}
