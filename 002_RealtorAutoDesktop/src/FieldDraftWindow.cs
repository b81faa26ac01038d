/*
 * Builds an editing window for one field property draft, held as a mutable JSON tree copied from
 * the typed document. Every control writes straight into that tree and then calls Touch, which
 * marks the draft dirty and restarts a 700 ms timer whose tick runs Persist. Persist turns the
 * tree back into a typed document, validates it, refreshes the 591 issue list and hands the
 * document to the save callback. Changes to kind, legal use, category, the largest entrance or
 * photos rebuild the whole form through Render, while plain field edits only toggle the rows that
 * have a ShowWhen condition. Closing saves any pending edit or asks before discarding it.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

public sealed class FieldDraftWindow : Window
{
    /// <summary>
    /// Working copy of the document. All edits go here, and Read deserializes it whenever a typed
    /// view is needed.
    /// </summary>
    private JsonObject json;
    private readonly StackPanel form = new();
    /// <summary>
    /// The same list and Expander are kept across renders, so Render clears the form first and then
    /// re-adds this section.
    /// </summary>
    private readonly StackPanel platformIssueList = new();
    private readonly Expander platformIssueSection = new() { Margin = new Thickness(6) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) };
    private readonly Action<FieldPropertyDocument> save;
    private readonly Action<Guid, string> addPhoto;
    private readonly Func<Guid, string?> photoPath;
    private readonly Func<string?>? localSaveNotice;
    /// <summary>
    /// Debounce timer: each Touch restarts it, so a run of keystrokes ends in one save 700 ms after
    /// the last change.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(700) };
    private bool dirty;
    /// <summary>
    /// Messages for inputs that failed to parse, keyed by field key or by "entranceId/property".
    /// While any entry remains, Persist refuses to save.
    /// </summary>
    private readonly Dictionary<string, string> invalidInputs = new();
    /// <summary>
    /// Rows whose visibility depends on other answers, re-evaluated by UpdateConditionalRows
    /// without rebuilding the form.
    /// </summary>
    private readonly List<(FieldDefinition Definition, FrameworkElement Row)> conditionalRows = new();

    public FieldDraftWindow(FieldPropertyDocument document, Action<FieldPropertyDocument> save, Action<Guid, string> addPhoto,
        Func<Guid, string?> photoPath, Func<string?>? localSaveNotice = null, bool editingFormal = false)
    {
        this.save = save;
        this.addPhoto = addPhoto;
        this.photoPath = photoPath;
        this.localSaveNotice = localSaveNotice;
        // Round-tripping through serialization gives a tree that does not share nodes with the
        // caller's document.
        json = JsonNode.Parse(DataJson.Serialize(document))!.AsObject();
        Title = "現場資料與照片 · 貼文怪獸";
        Width = 880;
        Height = 820;
        MinWidth = 600;
        MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (System.Windows.Media.Brush)Application.Current.FindResource("PageBrush");
        Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("InkBrush");
        platformIssueSection.Content = platformIssueList;
        var root = new DockPanel { Margin = new Thickness(16) };
        var bottom = new StackPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        bottom.Children.Add(status);
        var saveNow = new Button { Content = "立即存到這台電腦", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(8) };
        saveNow.Command = DraftCommand(() => Persist());
        var closeSync = new Button { Content = "關閉並接續同步", Margin = new Thickness(8), ToolTip = "關閉前先保存修改；資料未填齊也能存草稿。連線恢復後會接續同步，不會刊登。" };
        closeSync.Command = DraftCommand(Close);
        var formal = new Button { Content = editingFormal ? "儲存物件修改" : "儲存並轉成正式物件", Margin = new Thickness(8), Style = (Style)Application.Current.FindResource("Primary"), ToolTip = "先儲存修改。同步及廣告資料核對通過後，會在主物件清單建立或更新同一筆物件。" };
        // DialogResult is set only after a successful save; setting it closes the window and
        // reports success to the caller.
        formal.Command = DraftCommand(() => { if (Persist()) DialogResult = true; });
        var actions = new WrapPanel(); actions.Children.Add(saveNow); actions.Children.Add(formal); actions.Children.Add(closeSync);
        bottom.Children.Add(actions);
        root.Children.Add(bottom);
        var sp = new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(sp);
        Content = root;
        // The timer is one-shot per burst of edits: it stops itself before saving.
        timer.Tick += (_, _) => { timer.Stop(); Persist(); };
        Closing += (_, e) =>
        {
            timer.Stop();
            // Closing goes ahead at once when nothing is pending or the pending edit saves.
            // Otherwise the prompt defaults to Yes, which cancels the close, and only No lets the
            // window close and drop the edit.
            if (!dirty || Persist()) return;
            e.Cancel = System.Windows.MessageBox.Show(this,
                "這次修改還沒有儲存成功。\n\n按「是」留在視窗繼續處理；按「否」放棄這次尚未儲存的修改並關閉。先前已儲存的草稿仍會保留。",
                "還有未儲存的修改", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.Yes) != System.Windows.MessageBoxResult.No;
        };
        Render();
    }

    /// <summary>
    /// Wraps a synchronous action as a command, with an error handler that writes the exception
    /// message into the status line.
    /// </summary>
    private ActionCommand DraftCommand(Action action) => new(() => { action(); return Task.CompletedTask; }, error => status.Text = "未完成：" + error.Message);
    private FieldPropertyDocument Read() => DataJson.Deserialize<FieldPropertyDocument>(json.ToJsonString())!;
    private void Touch() { dirty = true; status.Text = "內容已修改，正在存到這台電腦…"; timer.Stop(); timer.Start(); }
    /// <summary>
    /// Returns true only when the draft passed validation and the save callback returned without
    /// throwing. On any failure, dirty stays set, so a later close still asks.
    /// </summary>
    private bool Persist()
    {
        try
        {
            // Pending unparsed numbers are joined into one message and reported through the same
            // catch as validation errors.
            if (invalidInputs.Count > 0) throw new ArgumentException(string.Join("\n", invalidInputs.Values));
            var document = Read();
            FieldSchema.ValidateDraft(document, true);
            var platformIssueCount = RefreshPlatformIssues(document);
            save(document);
            dirty = false;
            // A non-null notice from the callback replaces the default text, including the 591
            // issue count.
            status.Text = localSaveNotice?.Invoke() ??
                          "已存到這台電腦；關閉此視窗後會接續雲端同步。尚未製作或刊登廣告。" +
                          (platformIssueCount == 0 ? "" : $"591 尚有 {platformIssueCount} 項待補／確認。");
            return true;
        }
        catch (Exception e) { status.Text = "尚未儲存：" + e.Message; return false; }
    }

    /// <summary>
    /// Rebuilds the issue bullets and header from the given document and returns the count for the
    /// status text.
    /// </summary>
    private int RefreshPlatformIssues(FieldPropertyDocument document)
    {
        var issues = FieldSchema.PlatformIssues(document);
        platformIssueList.Children.Clear();
        foreach (var issue in issues)
            platformIssueList.Children.Add(new TextBlock { Text = "• " + issue, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) });
        platformIssueSection.Header = $"591 待補／確認資料（{issues.Length} 項，不影響存草稿）";
        return issues.Length;
    }

    /// <summary>
    /// Recreates every control from the current tree. Handlers that change which fields, categories
    /// or entrances apply call this again after writing their value.
    /// </summary>
    private void Render()
    {
        conditionalRows.Clear();
        invalidInputs.Clear();
        form.Children.Clear();
        var doc = Read();
        form.Children.Add(new TextBlock { Text = "手機與電腦共用同一筆現場草稿", FontSize = 24, FontWeight = FontWeights.Bold, Margin = new Thickness(8) });
        form.Children.Add(new TextBlock { Text = "可以先存草稿，資料不用一次填完。標示「內部」的內容不會交給 AI 或廣告。切換分類保留原值；不適用資料會等待重新確認。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) });
        RefreshPlatformIssues(doc);
        form.Children.Add(platformIssueSection);
        if (doc.Classification.LegacyValues.Count > 0)
            form.Children.Add(new Expander { Header = "保留的舊版分類／原值（未自行推定新分類）", Content = new TextBlock { Text = string.Join("\n", doc.Classification.LegacyValues.Select(p => p.Key + "：" + p.Value)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6) }, Margin = new Thickness(6) });
        // Choosing 出售 stores "Sale". Any other selection, including the blank item, stores
        // "Rental".
        var kind = Combo(new[] { "出租", "出售" }, doc.Facts.Kind == PropertyKind.Rental ? "出租" : "出售");
        kind.SelectionChanged += (_, _) => { json["facts"]!["kind"] = kind.SelectedItem?.ToString() == "出售" ? "Sale" : "Rental"; Touch(); Render(); };
        form.Children.Add(Labeled("刊登類型", kind));
        var cls = json["classification"]!.AsObject();
        if (doc.Facts.Kind == PropertyKind.Sale)
        {
            var legal = Combo(FieldSchema.SaleLegalUses, doc.Classification.LegalUse);
            legal.SelectionChanged += (_, _) => { cls["legalUse"] = legal.SelectedItem?.ToString() ?? ""; Touch(); Render(); };
            form.Children.Add(Labeled("房屋法定用途（依登記資料確認）", legal));
        }
        // Rental shows every rental category. Sale shows only the categories that have a Sale
        // branch for the chosen legal use, so an empty legal use can leave the list blank apart
        // from any stored value.
        var categories = doc.Facts.Kind == PropertyKind.Rental ? FieldSchema.RentalCategories
            : FieldSchema.SaleCategories.Where(c => FieldSchema.Branches.Any(b => b.Kind == "Sale" && b.LegalUse == doc.Classification.LegalUse && b.Category == c)).ToArray();
        var category = Combo(categories, doc.Classification.Category);
        category.SelectionChanged += (_, _) => { cls["category"] = category.SelectedItem?.ToString() ?? ""; Touch(); Render(); };
        form.Children.Add(Labeled("591 房屋現況分類", category));
        // Rental branches match on kind and category alone, and sale branches must also match the
        // legal use. With no match, the building form list is empty, but Combo still shows the
        // stored value.
        var branch = FieldSchema.Branches.FirstOrDefault(b => b.Kind == doc.Facts.Kind.ToString() && b.Category == doc.Classification.Category && (doc.Facts.Kind == PropertyKind.Rental || b.LegalUse == doc.Classification.LegalUse));
        var building = Combo(branch?.BuildingForms ?? Array.Empty<string>(), doc.Classification.BuildingForm);
        // Building form changes no field filter, so only conditional rows are re-evaluated instead
        // of the form being rebuilt.
        building.SelectionChanged += (_, _) => { cls["buildingForm"] = building.SelectedItem?.ToString() ?? ""; Touch(); UpdateConditionalRows(); };
        form.Children.Add(Labeled("房屋型態（保留原值不代表已確認適用）", building));
        if (branch is null)
            form.Children.Add(new TextBlock { Text = "這個組合的 591 房屋型態尚待查證，仍可先記錄現場草稿。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) });

        // A field is shown when each of its filters is null or matches. Kinds and Categories match
        // the current kind and category, and WhenAnyRecorded needs at least one of its keys
        // already present in details.
        foreach (var section in FieldSchema.Fields.Where(f => (f.Kinds is null || f.Kinds.Contains(doc.Facts.Kind.ToString())) && (f.Categories is null || f.Categories.Contains(doc.Classification.Category)) && (f.WhenAnyRecorded is null || f.WhenAnyRecorded.Any(doc.Details.ContainsKey))).GroupBy(f => f.Section))
        {
            var stack = new StackPanel();
            foreach (var field in section) stack.Children.Add(Field(field));
            form.Children.Add(new Expander
            {
                Header = section.Key, Content = stack,
                IsExpanded = section.Key is "基本資料" or "租金與坪數",
                Margin = new Thickness(6)
            });
        }
        if (doc.Classification.Category is "店面" or "住辦" or "廠房") RenderEntrances(doc);
        RenderPhotos(doc);
    }

    /// <summary>
    /// Builds one input row. Keys starting with "facts." edit a property of json["facts"], for
    /// example "facts.area" edits "area", and all other keys edit an answer object under details.
    /// </summary>
    private FrameworkElement Field(FieldDefinition field)
    {
        var stack = new StackPanel { Margin = new Thickness(4) };
        stack.Children.Add(new TextBlock { Text = field.Label + (field.Unit is null ? "" : "（" + field.Unit + "）") + (field.Private ? " · 內部" : ""), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        if (field.Description.Length > 0) stack.Children.Add(new TextBlock { Text = field.Description, TextWrapping = TextWrapping.Wrap, FontSize = 12 });
        var facts = field.Key.StartsWith("facts.", StringComparison.Ordinal);
        var details = json["details"]!.AsObject();
        var key = facts ? field.Key[6..] : field.Key;
        // Creates the details entry lazily, on first edit only. Rendering alone therefore never
        // adds keys, which matters because WhenAnyRecorded tests key presence.
        JsonObject Answer()
        {
            if (details[key] is JsonObject existing) return existing;
            var created = new JsonObject { ["state"] = "Unknown", ["text"] = "" };
            details[key] = created;
            return created;
        }
        var answer = facts ? null : details[key] as JsonObject;
        // Number and legacy controls show the stored number and fall back to text, so older text
        // answers stay visible.
        var value = facts ? json["facts"]![key]?.ToString() ?? "" : field.Control is "number" or "legacy" ? answer?["number"]?.ToString() ?? answer?["text"]?.ToString() ?? "" : answer?["text"]?.ToString() ?? "";
        // Writes one edit. Number controls store null when blank and an invariant-culture decimal
        // when parsed, so "1,250.5" becomes 1250.5. Unparseable input is recorded as invalid and
        // returns before Touch, so no save is scheduled.
        void Save(string v)
        {
            invalidInputs.Remove(field.Key);
            if (field.Control == "number") { if (v.Trim().Length == 0) { if (facts) json["facts"]![key] = null; else Answer()["number"] = null; } else if (decimal.TryParse(v, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var n)) { if (facts) json["facts"]![key] = n; else Answer()["number"] = n; } else { invalidInputs[field.Key] = field.Label + "請填數字。"; dirty = true; status.Text = "尚未儲存：" + invalidInputs[field.Key]; return; } }
            else if (facts) json["facts"]![key] = v; else { Answer()["text"] = v; Answer()["number"] = null; Answer()["quantity"] = null; }
            if (!facts && field.Control == "number") { Answer()["text"] = ""; Answer()["quantity"] = null; }
            // State follows the content: blank text or "[]", an emptied multiselect, gives
            // Unknown, and anything else gives Provided. Facts values carry no state.
            if (!facts) Answer()["state"] = string.IsNullOrWhiteSpace(v) || v is "[]" ? "Unknown" : "Provided";
            Touch(); UpdateConditionalRows();
        }
        if (field.Control == "status")
        {
            // Without explicit choices, a Yes/No pair is used. Each choice maps a label to a
            // stored state and text pair.
            var choices = field.AnswerChoices ?? new[] { new FieldAnswerChoice("有提供", "Yes", ""), new FieldAnswerChoice("未提供", "No", "") };
            // The current answer matches a choice only when both state and text are equal,
            // otherwise the index is -1 and the blank item is selected.
            int current = Array.FindIndex(choices, c => c.State == (answer?["state"]?.ToString() ?? "Unknown") && c.Text == (answer?["text"]?.ToString() ?? ""));
            var combo = new ComboBox
            {
                ItemsSource = new[] { new Choice<string>("", "") }.Concat(choices.Select((c, i) => new Choice<string>(i.ToString(System.Globalization.CultureInfo.InvariantCulture), c.Label))).ToArray(),
                DisplayMemberPath = "Label", SelectedValuePath = "Value", SelectedValue = current < 0 ? "" : current.ToString(System.Globalization.CultureInfo.InvariantCulture), Margin = new Thickness(0, 4, 0, 4)
            };
            AutomationProperties.SetName(combo, field.Label);
            combo.SelectionChanged += (_, _) => { var value = combo.SelectedValue?.ToString() ?? ""; var a = Answer(); if (int.TryParse(value, out var i)) { a["state"] = choices[i].State; a["text"] = choices[i].Text; } else { a["state"] = "Unknown"; a["text"] = ""; } a["number"] = null; a["quantity"] = null; Touch(); UpdateConditionalRows(); };
            stack.Children.Add(combo);
            // An answer that matches no choice is left untouched until the user picks one, and the
            // note tells them so.
            if (current < 0 && answer?["state"]?.ToString() is { } oldState && oldState != "Unknown")
                stack.Children.Add(new TextBlock { Text = "舊答案仍保留；需要修改時再選擇新答案。", TextWrapping = TextWrapping.Wrap });
        }
        else if (field.Control == "multiselect" && field.Options is { Length: > 0 })
        {
            // Stored values can be 、-separated text or a JSON array. A value starting with '['
            // that fails to parse keeps the split result.
            var selected = value.Split('、', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
            try { if (value.StartsWith('[')) selected = DataJson.Deserialize<string[]>(value)!.ToHashSet(); } catch (System.Text.Json.JsonException) { }
            // A No or NotApplicable state shows every box unchecked, whatever text is stored.
            if (answer?["state"]?.ToString() is "No" or "NotApplicable") selected.Clear();
            var panel = new WrapPanel();
            foreach (var option in field.Options)
            {
                var check = new CheckBox { Content = option, IsChecked = selected.Contains(option), Margin = new Thickness(6) };
                AutomationProperties.SetName(check, field.Label + "：" + option);
                // Serializes in option order rather than click order, so the stored array stays
                // stable, for example ["B","A"] clicked still saves ["A","B"].
                check.Click += (_, _) => { if (check.IsChecked == true) selected.Add(option); else selected.Remove(option); Save(DataJson.Serialize(field.Options.Where(selected.Contains).ToArray())); };
                panel.Children.Add(check);
            }
            stack.Children.Add(panel);
        }
        else if (field.Options is { Length: > 0 })
        {
            var combo = Combo(field.Options, value); AutomationProperties.SetName(combo, field.Label); combo.SelectionChanged += (_, _) => Save(combo.SelectedItem?.ToString() ?? ""); stack.Children.Add(combo);
        }
        else
        {
            // Legacy fields are read-only. Textarea fields accept line breaks and start taller.
            var input = new TextBox { Text = value, IsReadOnly = field.Control == "legacy", AcceptsReturn = field.Control == "textarea", MinHeight = field.Control == "textarea" ? 65 : 28, TextWrapping = TextWrapping.Wrap };
            AutomationProperties.SetName(input, field.Label); input.TextChanged += (_, _) => Save(input.Text); stack.Children.Add(input);
        }
        if (field.ShowWhen is not null)
        {
            conditionalRows.Add((field, stack));
            // Initial visibility is computed from the tree as it stands during this render.
            stack.Visibility = FieldSchema.Applies(field, Read()) ? Visibility.Visible : Visibility.Collapsed;
        }
        return stack;
    }

    /// <summary>
    /// Re-checks only the registered rows against a fresh read, so text boxes being typed in are
    /// not recreated.
    /// </summary>
    private void UpdateConditionalRows()
    {
        if (conditionalRows.Count == 0) return;
        var document = Read();
        foreach (var (definition, row) in conditionalRows)
            row.Visibility = FieldSchema.Applies(definition, document) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Lists each entrance object with editable properties, a largest-entrance choice and a remove
    /// button, plus an add button.
    /// </summary>
    private void RenderEntrances(FieldPropertyDocument doc)
    {
        var panel = new StackPanel(); var list = json["entrances"]!.AsArray();
        // Iterates a snapshot, because removal handlers change the array.
        foreach (var entrance in list.OfType<JsonObject>().ToArray())
        {
            var inner = new StackPanel { Margin = new Thickness(5) };
            foreach (var (key, label) in new[] { ("label", "出入口名稱"), ("position", "位置"), ("type", "類型"), ("sharing", "獨立／共用／待確認"), ("widthM", "淨寬（公尺）"), ("heightM", "淨高（公尺）"), ("gateWidthM", "鐵門淨寬（公尺）"), ("gateHeightM", "鐵門淨高（公尺）") })
            {
                var box = new TextBox { Text = entrance[key]?.ToString() ?? "" };
                // Properties ending in 'M' are measurements parsed with the current culture's
                // number format, and blank stores null. Failures are keyed by entrance id and
                // property, so removing the entrance can clear them.
                box.TextChanged += (_, _) => { var conditionKey = entrance["id"]?.ToString() + "/" + key; invalidInputs.Remove(conditionKey); if (key.EndsWith('M')) { if (string.IsNullOrWhiteSpace(box.Text)) entrance[key] = null; else if (decimal.TryParse(box.Text, out var n)) entrance[key] = n; else { invalidInputs[conditionKey] = label + "請填數字。"; dirty = true; status.Text = "尚未儲存：" + invalidInputs[conditionKey]; return; } } else entrance[key] = box.Text; Touch(); };
                inner.Children.Add(Labeled(label, box));
            }
            var largest = new CheckBox { Content = "以這一個出入口的完整寬、高作為最大出入口", IsChecked = doc.LargestEntranceId?.ToString() == entrance["id"]?.ToString() };
            // The id is cloned because a JsonNode can have only one parent. Render refreshes the
            // other checkboxes so that only one shows as checked.
            largest.Click += (_, _) => { json["largestEntranceId"] = largest.IsChecked == true ? entrance["id"]?.DeepClone() : null; Touch(); Render(); };
            inner.Children.Add(largest);
            var remove = new Button { Content = "移除此出入口" };
            remove.Click += (_, _) =>
            {
                // Clears the largest-entrance reference when it points at the entrance being
                // removed.
                if (json["largestEntranceId"]?.ToString() == entrance["id"]?.ToString())
                    json["largestEntranceId"] = null;
                // Drops invalid-input entries for this entrance, which would otherwise block every
                // later save.
                foreach (var key in invalidInputs.Keys.Where(k => k.StartsWith(entrance["id"]?.ToString() + "/", StringComparison.Ordinal)).ToArray()) invalidInputs.Remove(key);
                list.Remove(entrance); Touch(); Render();
            };
            inner.Children.Add(remove);
            panel.Children.Add(new GroupBox { Header = "同一個實際出入口", Content = inner, Margin = new Thickness(4) });
        }
        var add = new Button { Content = "新增一個出入口" };
        // New entrances start from a default FieldEntrance serialized into the tree, so they carry
        // its generated fields such as the id.
        add.Click += (_, _) => { list.Add(JsonNode.Parse(DataJson.Serialize(new FieldEntrance()))); Touch(); Render(); };
        panel.Children.Add(add);
        form.Children.Add(new Expander { Header = "商用出入口與通行尺寸（公尺）", Content = panel, IsExpanded = true, Margin = new Thickness(6) });
    }

    /// <summary>
    /// Shows photos that are not flagged deleted, in ascending order value. Deleted photos stay in
    /// the array with a flag and are only hidden.
    /// </summary>
    private void RenderPhotos(FieldPropertyDocument doc)
    {
        var panel = new StackPanel();
        var photos = json["photos"]!.AsArray();
        panel.Children.Add(new TextBlock { Text = "新照片預設為內部紀錄；請明確選為「廣告照片」才會提供給廣告。紙本與私人文件請保留內部用途。", TextWrapping = TextWrapping.Wrap });
        foreach (var p in photos.OfType<JsonObject>().Where(x => x["deleted"]?.GetValue<bool>() != true).OrderBy(x => x["order"]?.GetValue<int>() ?? 0).ToArray())
        {
            var id = Guid.Parse(p["id"]!.ToString());
            var stack = new StackPanel { Margin = new Thickness(4) };
            var path = photoPath(id);
            // A preview is attempted only when a local file exists. Decode or format errors show a
            // note instead of stopping the render.
            if (path is not null && File.Exists(path))
            {
                try { stack.Children.Add(new Image { Source = AppViewModel.Picture(path, 400), Height = 130, Stretch = System.Windows.Media.Stretch.Uniform, HorizontalAlignment = System.Windows.HorizontalAlignment.Left }); }
                catch (Exception e) when (e is IOException or NotSupportedException or System.IO.FileFormatException) { stack.Children.Add(new TextBlock { Text = "此張預覽無法顯示；原檔仍保留，請檢查檔案格式。" }); }
            }
            stack.Children.Add(new TextBlock { Text = p["uploaded"]?.GetValue<bool>() == true ? "雲端已收到照片" : "照片等待上傳／下載", TextWrapping = TextWrapping.Wrap });
            // Role values are stored in "purpose". Only Advertisement photos may be the cover.
            var roles = new[] { new Choice<string>("Advertisement", "廣告照片"), new Choice<string>("Condition", "屋況紀錄"), new Choice<string>("Document", "內部文件"), new Choice<string>("Internal", "其他內部照片") };
            var role = new ComboBox { ItemsSource = roles, DisplayMemberPath = "Label", SelectedValuePath = "Value", SelectedValue = p["purpose"]?.ToString() };
            stack.Children.Add(role);
            var caption = new TextBox { Text = p["caption"]?.ToString() ?? "" }; caption.TextChanged += (_, _) => { p["caption"] = caption.Text; Touch(); }; stack.Children.Add(Labeled("照片說明", caption));
            var actions = new WrapPanel(); stack.Children.Add(actions);
            // Setting a cover clears the flag on every photo, including hidden ones, so at most
            // one photo is the cover.
            var setCover = new Button { Content = p["cover"]?.GetValue<bool>() == true ? "✓ 目前封面" : "設為封面", IsEnabled = p["purpose"]?.ToString() == "Advertisement" }; setCover.Click += (_, _) => { if (p["purpose"]?.ToString() != "Advertisement") return; foreach (var x in photos.OfType<JsonObject>()) x["cover"] = false; p["cover"] = true; Touch(); Render(); }; actions.Children.Add(setCover);
            // Switching away from Advertisement drops the cover flag, and the button is updated in
            // place without a rebuild.
            role.SelectionChanged += (_, _) => { p["purpose"] = role.SelectedValue?.ToString(); if (p["purpose"]?.ToString() != "Advertisement") p["cover"] = false; setCover.IsEnabled = p["purpose"]?.ToString() == "Advertisement"; setCover.Content = p["cover"]?.GetValue<bool>() == true ? "✓ 目前封面" : "設為封面"; Touch(); };
            // Swaps this photo with the previous visible one, then renumbers all visible photos
            // from 0. For example, orders 0, 3 and 5 with the last moved forward become 0, 1 and 2
            // with the last two swapped. The first photo only gets renumbered.
            void Move()
            {
                var ordered = photos.OfType<JsonObject>().Where(x => x["deleted"]?.GetValue<bool>() != true).OrderBy(x => x["order"]?.GetValue<int>() ?? 0).ToList();
                int i = ordered.IndexOf(p);
                if (i > 0) (ordered[i - 1], ordered[i]) = (ordered[i], ordered[i - 1]);
                for (int j = 0; j < ordered.Count; j++) ordered[j]["order"] = j; Touch(); Render();
            }
            // Adds a button to this photo's action row that runs the given action.
            void Mark(string label, Action action) { var b = new Button { Content = label }; b.Click += (_, _) => action(); actions.Children.Add(b); }
            // Removal only flags the photo and clears its cover, so the entry and its id remain in
            // the tree.
            Mark("往前", Move); Mark("移除照片", () => { p["deleted"] = true; p["cover"] = false; Touch(); Render(); });
            panel.Children.Add(stack);
        }
        var add = new Button { Content = "從電腦加入照片（可多選）" };
        add.Command = DraftCommand(() =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "照片|*.jpg;*.jpeg;*.png;*.webp", Multiselect = true };
            if (dialog.ShowDialog() != true) return;
            foreach (var file in dialog.FileNames)
            {
                try
                {
                    // The 100-photo limit counts only photos that are not deleted and is checked
                    // before each file.
                    if (photos.OfType<JsonNode>().Count(p => p?["deleted"]?.GetValue<bool>() != true) >= 100)
                        throw new InvalidOperationException("每筆現場草稿最多100張照片。");
                    // Size is checked before the image is read, at 20 × 1024 × 1024 bytes.
                    if (new FileInfo(file).Length > 20L * 1024 * 1024) throw new InvalidOperationException("單張照片最多20MB，請先縮小後再加入。");
                    // The probe opens the file to confirm that it reads as a photo and is disposed
                    // right away.
                    using var probe = MarketingMedia.ReadPhoto(file);
                    // Order is the array length, including deleted entries, so the new photo sorts
                    // after every existing one. The file is registered through addPhoto before the
                    // entry joins the tree.
                    var id = new FieldPhoto { Order = photos.Count }; addPhoto(id.Id, file); photos.Add(JsonNode.Parse(DataJson.Serialize(id))!); Touch();
                }
                catch (Exception e) when (e is IOException or NotSupportedException or InvalidOperationException or UnauthorizedAccessException or ArgumentException)
                {
                    status.Text = "這張照片尚未加入：" + e.Message + " 已加入的照片仍保留。";
                    // The first failure stops the loop. Files added before it are kept, and files
                    // after it are not attempted.
                    break;
                }
            }
            // One rebuild after the loop shows every photo added.
            Render();
        });
        panel.Children.Add(add);
        form.Children.Add(new Expander { Header = "照片、封面與用途", Content = panel, IsExpanded = true, Margin = new Thickness(6) });
    }

    /// <summary>
    /// Builds a string combo with a blank first item and duplicates removed. A stored value that is
    /// not among the options is appended, so older values stay selected instead of being lost.
    /// </summary>
    private static ComboBox Combo(IEnumerable<string> options, string value)
    {
        var items = new List<string> { "" }.Concat(options).Distinct().ToList(); if (value.Length > 0 && !items.Contains(value)) items.Add(value);
        var c = new ComboBox { ItemsSource = items, SelectedItem = value, Margin = new Thickness(0, 4, 0, 4) };
        return c;
    }
    /// <summary>
    /// Wraps an input with a caption, which also becomes the input's automation name.
    /// </summary>
    private static StackPanel Labeled(string label, System.Windows.UIElement input) { AutomationProperties.SetName(input, label); var p = new StackPanel { Margin = new Thickness(6) }; p.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap }); p.Children.Add(input); return p; }
}
