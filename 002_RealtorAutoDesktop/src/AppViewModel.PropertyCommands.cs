/*
 * Wires the property commands of the main view model: photo management, URL and marketplace
 * imports, cover and story rendering with optional AI layout or AI illustration, A4 flyer export,
 * and client logs that feed owner reports. InitializePropertyCommands builds every command once,
 * and most of them share Editor, Store, the cloud client and the stop token. Most render and
 * export commands first call SaveEditor(false) to get a draft snapshot, then do the slow work off
 * the UI thread. ShowCover and the AI layout step check the selected property and photos again
 * before they apply results, so late results for a changed draft are dropped. Photo order matters
 * because the first photo is the cover source.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using RealtorAuto.Automation;
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

public sealed partial class AppViewModel : Notify, IDisposable
{
    public string LogTime { get => logTime; set => Set(ref logTime, value); }
    /// <summary>
    /// When Set reports a change, either bound of the report range clears the generated report text
    /// and reloads the logs. This keeps a shown report from describing an older range.
    /// </summary>
    public DateTime ReportFrom { get => reportFrom; set { if (Set(ref reportFrom, value)) { ReportText = ""; ReloadClientLogs(); } } }
    public DateTime ReportTo { get => reportTo; set { if (Set(ref reportTo, value)) { ReportText = ""; ReloadClientLogs(); } } }
    public ActionCommand NewPropertyCommand { get; private set; } = null!;
    public ActionCommand SavePropertyCommand { get; private set; } = null!;
    public ActionCommand AddPhotosCommand { get; private set; } = null!;
    public ActionCommand RemovePhotoCommand { get; private set; } = null!;
    public ActionCommand PhotoUpCommand { get; private set; } = null!;
    public ActionCommand PhotoDownCommand { get; private set; } = null!;
    public ActionCommand MakeCoverPhotoCommand { get; private set; } = null!;
    public ActionCommand ToggleLayoutPhotoCommand { get; private set; } = null!;
    /// <summary>
    /// An explicit PortalLayoutPhoto decides the answer, compared case-insensitively. Any non-null
    /// value takes precedence, even the empty value that ToggleLayoutPhotoCommand writes. When it
    /// is null, the code falls back to the file name, but only if exactly one editor photo has a
    /// layout file name. With two such files, neither counts as the layout.
    /// </summary>
    private bool SelectedIsPortalLayout => !string.IsNullOrWhiteSpace(SelectedPhoto) && (Editor.PortalLayoutPhoto is { } layout
        ? SelectedPhoto.Equals(layout, StringComparison.OrdinalIgnoreCase)
        : PortalPhotoSections.HasLayoutFileName(SelectedPhoto) && Editor.Photos.Count(PortalPhotoSections.HasLayoutFileName) == 1);
    /// <summary>
    /// The label depends on the selection, so it must be raised again after a toggle, as
    /// ToggleLayoutPhotoCommand does.
    /// </summary>
    public string LayoutPhotoButtonLabel => SelectedIsPortalLayout ? "改為房屋照片" : "設為上拋格局圖";
    public ActionCommand ImportPropertyCommand { get; private set; } = null!;
    public ActionCommand ImportMarketplaceCommand { get; private set; } = null!;
    public string MarketplaceImportStatus { get => marketplaceImportStatus; private set => Set(ref marketplaceImportStatus, value); }
    public ActionCommand RenderCoverCommand { get; private set; } = null!;
    public ActionCommand ArrangeCoverWithAiCommand { get; private set; } = null!;
    public ActionCommand ExportCoverCommand { get; private set; } = null!;
    public string CoverReview { get => coverReview; private set => Set(ref coverReview, value); }
    /// <summary>
    /// Switching between square and non-square covers drops the preview, so a preview in the old
    /// aspect is not left on screen.
    /// </summary>
    public bool SquareCover { get => squareCover; set { if (Set(ref squareCover, value)) CoverPreview = null; } }
    public ActionCommand ExportDmCommand { get; private set; } = null!;
    public ActionCommand SaveLogCommand { get; private set; } = null!;
    public ActionCommand CopyReportCommand { get; private set; } = null!;
    public ActionCommand ExportReportCommand { get; private set; } = null!;
    public ActionCommand CreateShareCommand { get; private set; } = null!;
    public ActionCommand ReceiveShareCommand { get; private set; } = null!;

    private void InitializePropertyCommands()
    {
        ClearPropertyFiltersCommand = new(() => { ClearPropertyFilters(); return Task.CompletedTask; }, ex => Message = ex.Message);
        // Any editor input change makes the rendered preview stale, so the preview is cleared.
        Editor.InputsChanged += () => CoverPreview = null;
        // Adding, removing or moving photos changes the selected photo's position text.
        Editor.Photos.CollectionChanged += (_, _) => Changed(nameof(PhotoPosition));
        // Authorization and the account check run before the browser flag is set, so a missing
        // Facebook account fails without blocking other browser work.
        ImportMarketplaceCommand = new ActionCommand(async () =>
        {
            MarketplaceImportStatus = "正在讀取已連接的 Facebook 帳號…";
            await cloud.AuthorizeAsync(Store, stop.Token);
            var accounts = Store.GetAccounts(false);
            if (accounts.Count == 0) throw new InvalidOperationException("請先在「我的」連接 Facebook 帳號。");
            // The flag is raised before the loop waits for browserBusy to clear, polling every 300
            // ms until that happens or the stop token cancels. The finally block always lowers it
            // and refreshes local data.
            manualBrowserBusy = true;
            try
            {
                while (browserBusy)
                {
                    MarketplaceImportStatus = "等待目前的 Facebook 工作結束後開始匯入…";
                    await Task.Delay(300, stop.Token);
                }
                var summaries = new List<string>();
                foreach (var account in accounts)
                {
                    try
                    {
                        // Held accounts are listed in the summary and skipped, and the loop moves
                        // on to the next account.
                        if (Store.IsFacebookAccountHeld(account.Id)) { summaries.Add(account.DisplayName + " 已暫停"); continue; }
                        // Each progress message updates both the import status and the foreground
                        // activity indicator.
                        var result = await MarketplacePropertyImport.ReadAsync(Store, account, value => { MarketplaceImportStatus = value; SetForegroundActivity(value); }, stop.Token);
                        // The ambiguous count appears only when it is above zero. The tail shows
                        // whether the loaded listing was fully scanned.
                        summaries.Add($"{account.DisplayName}：新增 {result.Imported}、已補齊 {result.Repaired}、已有 {result.Existing}、略過 {result.Skipped}、讀取未完整 {result.Incomplete}、待補照片 {result.WithoutPhoto}" + (result.Ambiguous > 0 ? "、疑似同一物件暫緩匯入 " + result.Ambiguous : "") + (result.Complete ? "；已掃描本次載入的商品" : "；清單尚未讀完"));
                    }
                    catch (AccountVerificationException ex)
                    {
                        // A verification failure pauses the worker with the exception's reason and
                        // keeps its message in the summary.
                        Store.SetPaused(true, ex.PauseReason);
                        summaries.Add(ex.Message);
                        // Stop visiting further accounts once the worker is paused by a verification.
                        if (Store.GetWorkerState().Paused) break;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException) { summaries.Add(account.DisplayName + "：" + PlainMessage.ForUser(ex.Message)); }
                }
                // Per-account results are joined one per line into both the status and the general
                // message.
                MarketplaceImportStatus = Message = string.Join(Environment.NewLine, summaries);
            }
            finally { SetForegroundActivity(null); manualBrowserBusy = false; RefreshLocal(); }
        }, ex => MarketplaceImportStatus = Message = PlainMessage.ForUser(ex.Message), commands, stop.Token);
        NewPropertyCommand = Command(() => CreateFieldDraftAsync(PropertyKind.Sale)); SavePropertyCommand = Command(() => { SaveEditor(true); return Task.CompletedTask; });
        AddPhotosCommand = Command(() => {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "物件照片|*.jpg;*.jpeg;*.png", Multiselect = true };
            if (dialog.ShowDialog() == true)
            {
                foreach (var source in dialog.FileNames)
                {
                    // The limit is checked before each file, so photos copied earlier in the same
                    // batch stay added when the thirtieth is reached.
                    if (Editor.Photos.Count >= 30) throw new InvalidOperationException("每筆物件最多 30 張照片。");
                    using var decoded = MarketingMedia.ReadPhoto(source);
                    var stream = File.OpenRead(source); using (stream)
                    {
                        // The copy is named after the SHA-256 of the file content. Identical files
                        // picked from different folders map to one target and are added once,
                        // through the Contains check below.
                        var hash = Convert.ToHexString(SHA256.HashData(stream));
                        var root = Path.Combine(Store.Workspace, "originals", "manual");
                        Directory.CreateDirectory(root);
                        // The extension is lowercased, so "a.JPG" and "a.jpg" with the same bytes
                        // resolve to the same stored file.
                        var target = Path.Combine(root, hash + Path.GetExtension(source).ToLowerInvariant());
                        // A layout image goes into its own hash-named folder under the fixed
                        // layout file name, so HasLayoutFileName still recognizes the stored copy.
                        if (PortalPhotoSections.HasLayoutFileName(source))
                        {
                            var sameListingRoot = Path.Combine(root, hash);
                            Directory.CreateDirectory(sameListingRoot);
                            target = Path.Combine(sameListingRoot, "格局圖" + Path.GetExtension(source).ToLowerInvariant());
                        }
                        // Picking a file that already is the stored copy skips the copy, because
                        // copying a file onto itself would throw. Otherwise any existing copy is
                        // overwritten.
                        if (!Path.GetFullPath(source).Equals(target, StringComparison.OrdinalIgnoreCase)) File.Copy(source, target, true);
                        if (!Editor.Photos.Contains(target)) Editor.Photos.Add(target);
                    }
                }
            }
            return Task.CompletedTask;
        });
        // Removing the explicit layout photo also clears PortalLayoutPhoto, so it does not keep
        // pointing at a missing photo.
        RemovePhotoCommand = Command(() => { if (SelectedIsPortalLayout) Editor.PortalLayoutPhoto = null; Editor.Photos.Remove(SelectedPhoto!); SelectedPhoto = ""; Changed(nameof(PhotoPosition)); return Task.CompletedTask; });
        ToggleLayoutPhotoCommand = Command(() =>
        {
            if (!Editor.Photos.Contains(SelectedPhoto!)) throw new InvalidOperationException("請先選一張照片。");
            // The check runs before the assignment. The selected layout photo is therefore
            // unmarked with an empty value, which disables the file-name fallback, and any other
            // photo becomes the explicit layout.
            Editor.PortalLayoutPhoto = SelectedIsPortalLayout ? "" : SelectedPhoto;
            Changed(nameof(LayoutPhotoButtonLabel));
            // SelectedIsPortalLayout is read again after the change, so the message describes the
            // new state.
            Message = SelectedIsPortalLayout ? "已選為上拋格局圖，請儲存物件草稿。" : "已改為房屋照片，請儲存物件草稿。";
            return Task.CompletedTask;
        });
        PhotoUpCommand = Command(() => { MoveSelectedPhoto(-1); return Task.CompletedTask; });
        PhotoDownCommand = Command(() => { MoveSelectedPhoto(1); return Task.CompletedTask; });
        // Moving by minus the photo count always clamps to index 0, which makes the selected photo
        // the cover source.
        MakeCoverPhotoCommand = Command(() => { MoveSelectedPhoto(-Editor.Photos.Count); return Task.CompletedTask; });
        ImportPropertyCommand = Command(async () =>
        {
            UrlImportStatus = "正在讀取物件網址…";
            try
            {
                var sourceUri = PropertySourceAdapter.SourceUri(ImportUrl.Trim());
                // The base path drops the query, for comparison with saved source URLs.
                var basePath = sourceUri.GetLeftPart(UriPartial.Path);
                // A URL that was already imported reopens the existing draft. 591 detail
                // URLs carry no query identity, so host and path alone mark a duplicate;
                // other pages must also match the query.
                var existing = Store.GetProperties(false).FirstOrDefault(p =>
                    Uri.TryCreate(p.Facts.SourceUrl, UriKind.Absolute, out var saved)
                    && saved.GetLeftPart(UriPartial.Path) == basePath
                    && (sourceUri.Host.EndsWith(".591.com.tw", StringComparison.Ordinal)
                        || saved.Query == sourceUri.Query));
                // A match reopens the saved draft without loading the page again.
                var draft = existing ?? await PropertySourceBrowser.ImportAsync(Store, sourceUri.AbsoluteUri, stop.Token, new Progress<string>(status => UrlImportStatus = status));
                RefreshLocal();
                // Single throws if the refreshed list lacks the draft, and Command's error handler
                // reports that.
                SelectedProperty = Properties.Single(p => p.Id == draft.Id);
                Message = UrlImportStatus = existing is null
                    ? $"已匯入「{draft.Facts.Title}」，共 {draft.OriginalPhotos.Length} 張照片，已存為草稿。"
                    : $"這筆網址已匯入，已開啟「{draft.Facts.Title}」。";
            }
            catch (Exception ex)
            {
                // Cancellation and failure get different statuses, and the rethrow still lets
                // Command's handler report the error.
                UrlImportStatus = ex is OperationCanceledException ? "匯入已停止。" : "匯入未完成：" + ex.Message;
                throw;
            }
        });
        RenderCoverCommand = Command(() => RenderCoverAsync(SaveEditor(false)));
        ArrangeCoverWithAiCommand = Command(ArrangeCoverWithAiAsync);
        ExportCoverCommand = Command(async () =>
        {
            var draft = SaveEditor(false);
            // Splitting on invalid file-name characters and concatenating the pieces removes them
            // from the title.
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "PNG 圖片|*.png|JPEG 圖片|*.jpg", FileName = string.Concat(draft.Facts.Title.Split(Path.GetInvalidFileNameChars())) + "-首圖" };
            if (dialog.ShowDialog() != true) return;
            // The story file sits beside the chosen file with a suffix and the same extension. For
            // example, "x.png" becomes "x-限動.png".
            var story = Path.Combine(Path.GetDirectoryName(dialog.FileName)!, Path.GetFileNameWithoutExtension(dialog.FileName) + "-限動" + Path.GetExtension(dialog.FileName));
            // Only the story file gets its own overwrite prompt. Declining it stops the export
            // before any rendering.
            if (File.Exists(story) && MessageBox.Show("限動圖片已存在，要一併覆寫嗎？\n" + story, "下載首圖與限動", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            var assets = await MakeCoverAsync(draft);
            File.Copy(ExportFormat(assets.Cover, dialog), dialog.FileName, true);
            File.Copy(ExportFormat(assets.Story, dialog), story, true);
            // The files are saved even when ShowCover declines to update the preview for a changed
            // selection.
            ShowCover(draft, assets); Message = "已儲存首圖與限動至 " + Path.GetDirectoryName(story);
        });
        ExportDmCommand = Command(async () =>
        {
            var draft = SaveEditor(false);
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "A4 PDF 與 PNG|*.pdf", FileName = string.Concat(draft.Facts.Title.Split(Path.GetInvalidFileNameChars())) + ".pdf" };
            if (dialog.ShowDialog() != true) return;
            var stem = Path.Combine(Path.GetDirectoryName(dialog.FileName)!, Path.GetFileNameWithoutExtension(dialog.FileName));
            var brand = Store.GetBrand();
            // Brand data is read on the UI thread, and only the PDF and PNG export runs in the
            // background.
            var exported = await Task.Run(() => MarketingMedia.ExportDm(draft, brand, stem), stop.Token);
            ShowImage(exported.PngPath, "A4 直式 DM 預覽"); Message = "已輸出 PDF 與 PNG：" + exported.PdfPath;
        });
        SaveLogCommand = Command(() =>
        {
            var draft = RequiredProperty();
            draft.Facts.RequireSupportedProperty();
            // Free text is rejected; the source must be one of LogSources.
            if (!LogSources.Contains(LogSource)) throw new ArgumentException("請從選單選擇工作記錄的來源。");
            // "H:mm" and "HH:mm" accept both "9:05" and "09:05". A 12-hour format or seconds fail.
            if (!TimeOnly.TryParseExact(LogTime.Trim(), ["H:mm", "HH:mm"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var time)) throw new ArgumentException("快記時間請填 24 小時制，例如 14:30。");
            // The time is fixed at UTC+8, so 14:30 is stored as 06:30 UTC no matter what the
            // machine's time zone is.
            var when = new DateTimeOffset(LogDate.Date.Add(time.ToTimeSpan()), TimeSpan.FromHours(8));
            // One minute of slack allows a log for the current minute despite clock drift.
            if (when > DateTimeOffset.UtcNow.AddMinutes(1)) throw new ArgumentException("工作記錄時間不可晚於現在。");
            Store.SaveClientLog(new(Guid.NewGuid(), draft.Id, when, LogSource, "", LogFeedback, "", ""));
            // The new log may fall outside ReportFrom..ReportTo, in which case ReloadClientLogs
            // will not show it. The message points this out.
            LogFeedback = ""; ReportText = ""; ReloadClientLogs(); Message = "工作記錄已儲存。若未出現在下方清單，請調整日期區間。";
            return Task.CompletedTask;
        });
        CopyReportCommand = Command(() => { var report = Report(); ReportText = report.Text; Clipboard.SetText(report.Text); Message = "屋主工作報告已複製，可直接貼到 LINE。"; return Task.CompletedTask; });
        ExportReportCommand = Command(async () =>
        {
            var report = Report(); ReportText = report.Text;
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "乾淨報表網頁|*.html", FileName = "屋主工作報告.html" };
            if (dialog.ShowDialog() == true)
            {
                await File.WriteAllTextAsync(dialog.FileName, report.Html, stop.Token);
                // The achievement is recorded only after the file is written. The date is today's
                // date in TaiwanClock.Zone, not the machine's local date.
                new Achievements(Store).RecordReport(RequiredProperty().Id, DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, TaiwanClock.Zone).DateTime));
                Open(dialog.FileName);
            }
        });
        CreateShareCommand = Command(CreateShareAsync); ReceiveShareCommand = Command(ReceiveShareAsync);
    }

    private void MoveSelectedPhoto(int delta)
    {
        var index = Editor.Photos.IndexOf(SelectedPhoto!);
        if (index < 0) throw new InvalidOperationException("請先選擇一張照片。");
        // Clamping keeps moves at either end inside the list, so moving the top photo up does
        // nothing.
        MovePhotoTo(SelectedPhoto!, Math.Clamp(index + delta, 0, Editor.Photos.Count - 1));
    }

    internal void MovePhotoTo(string photo, int destination)
    {
        // When the draft cannot be saved, reordering is ignored silently rather than raising an
        // error.
        if (!CanSaveTraditionalDraft) return;
        var index = Editor.Photos.IndexOf(photo);
        // Unknown photos, out-of-range targets and moves to the same index are ignored.
        if (index < 0 || destination < 0 || destination >= Editor.Photos.Count || index == destination) return;
        Editor.Photos.Move(index, destination);
        SelectedPhoto = photo;
        Changed(nameof(PhotoPosition));
        Message = "照片順序已調整，請儲存草稿。第一張照片會用來製作首圖。先前已確認的貼文不會跟著更改。";
    }

    private async Task ArrangeCoverWithAiAsync()
    {
        var draft = SaveEditor(false);
        // With no photos, the code makes a building illustration instead of asking for a layout
        // choice.
        if (draft.OriginalPhotos.Length == 0)
        {
            // Brand and facts are validated before any cloud request is spent.
            Store.GetBrand().Validate();
            draft.Facts.Validate(false);
            var category = IllustrationCategory(draft.Facts);
            // The cache key includes the category, so a category change leads to a new request
            // while repeat calls reuse the file.
            var cached = IllustrationPath(draft);
            if (!File.Exists(cached))
            {
                Message = "正在製作" + category + "外觀示意圖…";
                var authorization = await cloud.AuthorizeAsync(Store, stop.Token);
                var illustration = await cloud.RequestAsync<CoverIllustration>("api/ai/cover-illustration", new { Ticket = authorization.Token, BuildingType = category, RequestId = Guid.NewGuid().ToString() }, stop.Token);
                // A response for a different building type is rejected before anything is written.
                if (illustration.BuildingType != category) throw new InvalidDataException("示意圖房屋型態不符。");
                Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
                // The image is written to a unique temporary file beside the cache and moved into
                // place only after its size checks as 1024×1536. The finally block removes the
                // temporary file if any step failed.
                var temporary = cached + "." + Guid.NewGuid().ToString("N");
                try
                {
                    await File.WriteAllBytesAsync(temporary, Convert.FromBase64String(illustration.PngBase64), stop.Token);
                    using (var image = MarketingMedia.ReadPhoto(temporary))
                    {
                        if (image.Width != 1024 || image.Height != 1536) throw new InvalidDataException("示意圖格式不符。");
                    }
                    File.Move(temporary, cached, true);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
            // The cover is rendered only if the same draft is still selected and still has no
            // photos.
            if (SelectedProperty?.Id == draft.Id && Editor.Photos.Count == 0) await RenderCoverAsync(draft, "AI 建築示意圖已完成，可下載首圖和限動。刊登前請加入物件實拍照。");
            return;
        }
        var path = draft.OriginalPhotos[0];
        // A layout image cannot drive the cover layout, whether it is marked explicitly or by file
        // name.
        if (path == draft.PortalLayoutPhoto || PortalPhotoSections.HasLayoutFileName(path)) throw new InvalidOperationException("請先將實景照移到第一張，再使用 AI 排版。");
        Message = "正在用第一張照片請 AI 選擇排版…";
        // The photo hash is taken before the request so the photo can be checked for changes after
        // the await.
        var photoHash = MarketingMedia.PhotoHash(path);
        var thumbnail = await Task.Run(() => MarketingMedia.CoverLayoutThumbnail(path), stop.Token);
        // The service must echo the thumbnail's hash, which ties the answer to this exact input.
        var inputHash = Convert.ToHexString(SHA256.HashData(thumbnail));
        var ticket = await cloud.AuthorizeAsync(Store, stop.Token);
        var result = await cloud.RequestAsync<AiCoverLayoutResult>("api/ai/cover-layout", new AiCoverLayoutRequest(ticket.Token, Convert.ToBase64String(thumbnail), Guid.NewGuid().ToString()), stop.Token);
        if (result.InputHash != inputHash || !CoverLayout.IsStyle(result.Style)) throw new InvalidDataException("無法核對 AI 排版結果，未套用到首圖。");
        // The selection, the first photo and its content are checked again because they may have
        // changed during the request.
        if (SelectedProperty?.Id != draft.Id || Editor.Photos.FirstOrDefault() != path || MarketingMedia.PhotoHash(path) != photoHash) throw new InvalidOperationException("物件或第一張照片已變更，這次 AI 排版未套用。");
        // The layout is keyed to the photo hash, so it belongs to this exact image.
        Editor.CoverLayout = new CoverLayout(photoHash, result.Style);
        await RenderCoverAsync(SaveEditor(false), $"AI 排版已儲存，首圖仍是第一張。這期還可使用 {result.Remaining} 次 AI 首圖排版。");
    }

    private static string IllustrationCategory(PublicProperty facts)
    {
        // The building-type fact comes first in the searched text, so a match there wins over one
        // in the title. For example, an empty fact and a title containing "店面" yields "店面".
        var match = Regex.Match(facts.AdditionalFacts.GetValueOrDefault("房屋型態") + " " + facts.Title, "電梯大樓|辦公大樓|透天|公寓|華廈|廠房|店面|套房|別墅");
        if (match.Success) return match.Value;
        return facts.Template switch
        {
            PropertyTemplate.Townhouse => "透天",
            PropertyTemplate.Shop or PropertyTemplate.RentalShop => "店面",
            _ => "住宅",
        };
    }

    /// <summary>
    /// There is one cached file per draft id and category.
    /// </summary>
    private string IllustrationPath(PropertyDraft draft) =>
        Path.Combine(Store.Workspace, "rendered", "illustrations", draft.Id.ToString("N") + "-" + IllustrationCategory(draft.Facts) + ".png");

    /// <summary>
    /// Covers render as PNG; the JPEG choice (the dialog's second filter) re-encodes the render
    /// beside it.
    /// </summary>
    private static string ExportFormat(string png, Microsoft.Win32.SaveFileDialog dialog)
    {
        if (dialog.FilterIndex != 2) return png;
        var jpeg = Path.ChangeExtension(png, ".jpg");
        using var bitmap = SkiaSharp.SKBitmap.Decode(png);
        using var data = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 92);
        File.WriteAllBytes(jpeg, data.ToArray());
        return jpeg;
    }

    private Task<MarketingAssets> MakeCoverAsync(PropertyDraft draft)
    {
        var brand = Store.GetBrand();
        var square = SquareCover;
        var illustration = IllustrationPath(draft);
        // SquareCover and the illustration path are read on the UI thread before the background
        // render. The illustration is passed only if it exists.
        return Task.Run(() => MarketingMedia.Generate(draft, brand, Path.Combine(Store.Workspace, "rendered"), null, null, square, File.Exists(illustration) ? illustration : null), stop.Token);
    }

    private void ShowCover(PropertyDraft draft, MarketingAssets assets)
    {
        // Results are discarded if another property was selected or the photos were edited after
        // the draft was saved.
        if (SelectedProperty?.Id != draft.Id || !Editor.Photos.SequenceEqual(draft.OriginalPhotos)) return;
        CoverPreview = Picture(assets.Cover, 0);
        CoverReview = assets.Review;
    }

    private async Task RenderCoverAsync(PropertyDraft draft, string? completed = null)
    {
        Message = "正在製作首圖與限動…";
        var assets = await MakeCoverAsync(draft);
        ShowCover(draft, assets);
        Message = completed ?? "首圖與限動已完成，請核對照片、價格及證號。";
    }

    private void ReloadClientLogs()
    {
        // With no selection or a reversed range, the list is cleared.
        if (SelectedProperty is null || ReportTo.Date < ReportFrom.Date) { ClientLogs.Clear(); return; }
        var from = new DateTimeOffset(ReportFrom.Year, ReportFrom.Month, ReportFrom.Day, 0, 0, 0, TimeSpan.FromHours(8));
        // The window runs from midnight UTC+8 of ReportFrom to midnight after ReportTo, so both
        // days are included. Equal dates give a 24-hour window.
        var to = new DateTimeOffset(ReportTo.Year, ReportTo.Month, ReportTo.Day, 0, 0, 0, TimeSpan.FromHours(8)).AddDays(1);
        Replace(ClientLogs, Store.GetClientLogs(SelectedProperty.Id, from, to).OrderByDescending(log => log.At));
    }

    public async Task<bool> OpenSelectedPropertyEditorAsync(PropertyDraft draft)
    {
        try
        {
            // False is returned only for a supported draft that is not in FieldCache, after an
            // editing hint is set. Every other path, including errors, returns true.
            if (!CanManageSelectedProperty || SelectedPropertyRow?.Draft.Id != draft.Id) return true;
            draft.Facts.RequireSupportedProperty();
            if (!FieldCache.Contains(draft.Id))
            {
                Message = "正在編輯「" + draft.Facts.Title + "」。修改建物坪數等資料後，按「儲存物件修改」。";
                return false;
            }
            var member = FieldMember();
            // Only the member who created the field record can open it.
            var record = FieldCache.Get(member, draft.Id) ?? throw new InvalidOperationException("請用建立這筆現場資料的會員登入。");
            try
            {
                // Field drafts are hidden afterwards even if the edit or sync throws.
                await EditAndSyncFieldDraftAsync(DataJson.Deserialize<FieldPropertyDocument>(record.Json));
            }
            finally { ShowFieldDrafts = false; }
        }
        catch (Exception ex)
        {
            Message = PlainMessage.ForUser(ex.Message);
        }
        return true;
    }
}
