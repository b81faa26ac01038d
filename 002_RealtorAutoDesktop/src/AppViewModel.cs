/*
 * Handles the agent's brand details, the cloud background-removal of a portrait, the five Facebook
 * account slots, device binding and the phone-monitoring QR code. A chosen image is copied into
 * the workspace "brand" folder under a content-hash name. The form fields are then folded back
 * into the brand record and saved to the local store. Browser work sets manualBrowserBusy, which
 * feeds IsRunning. Profile refreshes and account removal also claim the shared commands gate with
 * Wait(0) and release it in finally. Cloud calls use the shared stop token, often linked with a
 * short timeout so a slow service cannot stall the screen.
 */
using System.Collections.ObjectModel;
using System.IO;
using Microsoft.Win32;
using RealtorAuto.Automation;
using RealtorAuto.Core;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using QRCoder;
using Clipboard = System.Windows.Clipboard;

namespace RealtorAuto.Desktop;

public sealed partial class AppViewModel : Notify, IDisposable
{
    /// <summary>
    /// The parameterless constructor passes JoinedGroupScanner.ScanAsync as the scan delegate to
    /// the main constructor.
    /// </summary>
    public AppViewModel() : this(JoinedGroupScanner.ScanAsync) { }

    public LocalStore Store { get; }
    public string? UpdateNotice { get => updateNotice; private set => Set(ref updateNotice, value, nameof(UpdateNotice)); }
    /// <summary>
    /// Every assignment is passed through PlainMessage.ForUser before it is stored and announced.
    /// </summary>
    public string Message { get => message; set => Set(ref message, PlainMessage.ForUser(value), nameof(Message)); }
    public string MemberLabel { get => memberLabel; private set => Set(ref memberLabel, value, nameof(MemberLabel)); }
    public string WorkerLabel { get => workerLabel; private set => Set(ref workerLabel, value, nameof(WorkerLabel)); }
    public string NeedsUser { get => needsUser; private set => Set(ref needsUser, value, nameof(NeedsUser)); }
    public string UpdateStatus { get => updateStatus; private set => Set(ref updateStatus, value, nameof(UpdateStatus)); }
    public OperationFeedback Feedback { get; }
    public string AppVersion => typeof(AppViewModel).Assembly.GetName().Version?.ToString(3) ?? "未知";
    public string WorkspacePath => Store.Workspace;
    public DashboardSummary? Summary { get => summary; private set => Set(ref summary, value, nameof(Summary)); }
    /// <summary>
    /// The busy flags are plain fields, so code that changes manualBrowserBusy raises the IsRunning
    /// change itself.
    /// </summary>
    public bool IsRunning => browserBusy || manualBrowserBusy || catalogWorkerBusy;
    internal bool IsStopping => closing;
    internal bool PreparingUpdate { get; private set; }
    /// <summary>
    /// Work dispatch halts when the window is closing, an update is being prepared, or the shared
    /// stop token is cancelled.
    /// </summary>
    private bool StopDispatch => closing || PreparingUpdate || stop.IsCancellationRequested;
    /// <summary>
    /// Returns the reason work is held, or null when a member exists, is active and has not
    /// expired. Expiry is tested before Active, so a member who is both expired and inactive
    /// reports "expired". With no member, having a token means the cloud has not yet answered.
    /// </summary>
    private string? MembershipHold(DateTimeOffset now) => cloud.Member switch
    {
        null => cloud.Token is null ? "尚未登入會員" : "等候雲端確認會員資格",
        var member when now >= member.ValidUntil => "會員已到期",
        { Active: false } => "會員資格已停用",
        _ => null
    };
    /// <summary>
    /// Any plan other than "Pro" is shown as a free trial. The expiry time is converted to
    /// TaiwanClock.Zone, so a ValidUntil of 2:00 UTC reads as 10:00 when that zone is UTC+8.
    /// </summary>
    public string TrialRemaining
    {
        get
        {
            var member = cloud.Member;
            if (member is null) return "登入後可查看會員期限。";
            var plan = member.Plan == "Pro" ? "月費會員" : "免費試用";
            var state = member.ValidUntil <= DateTimeOffset.UtcNow ? "已到期於" : member.Active ? "可使用至" : "已停用，原期限";
            return $"{plan}{state} {TimeZoneInfo.ConvertTime(member.ValidUntil, TaiwanClock.Zone):yyyy/MM/dd HH:mm}";
        }
    }
    public string QuotaHint => "每個物件每輪最多分享 20 次，每日最多 80 次。每個社團每天最多分享 10 個不同物件，跨帳號合計。入會另計，每個帳號每天最多申請 50 個社團，兩次申請間隔 5～10 分鐘。";
    public ObservableCollection<PropertyDraft> Properties { get; }
    public ObservableCollection<FacebookAccount> Accounts { get; }
    public ObservableCollection<ActionIntent> Intents { get; }
    public ObservableCollection<ScheduledTask> Tasks { get; }
    public PropertyEditor Editor { get; }
    public ActionCommand RefreshCommand { get; }
    public ActionCommand ToggleThemeCommand { get; }
    public ActionCommand CheckUpdatesCommand { get; }
    public ActionCommand RestartUpdateCommand { get; }

    /// <summary>
    /// The cloud authorization comes first because its ticket token goes into the upload request.
    /// The original photo is then copied into the brand folder and decoded for preview on the
    /// thread pool. The copied bytes are uploaded as base64 with a new GUID on each call.
    /// </summary>
    private async Task ProcessPortraitAsync(string path)
    {
        IsPortraitProcessing = true;
        try
        {
            PortraitStatus = "正在確認去背權限…";
            var ticket = await cloud.AuthorizeAsync(Store, stop.Token);
            PortraitStatus = "正在準備原始照片…";
            var original = await Task.Run(() => SaveBrandImage(path), stop.Token);
            var preview = await Task.Run(() => (BitmapSource)Picture(original), stop.Token);
            var bytes = await File.ReadAllBytesAsync(original, stop.Token);
            PortraitStatus = "正在上傳形象照並等待去背結果…";
            var response = await cloud.RequestAsync<PortraitResult>("api/ai/portrait", new PortraitRequest(ticket.Token, Convert.ToBase64String(bytes), Guid.NewGuid().ToString()), stop.Token);
            PortraitStatus = "去背完成，正在儲存透明圖片…";
            // The file name is the SHA-256 hex of the returned PNG, so an identical result maps to
            // the same file.
            var png = Convert.FromBase64String(response.PngBase64);
            var output = Path.Combine(Store.Workspace, "brand", Convert.ToHexString(SHA256.HashData(png)) + ".png");
            await File.WriteAllBytesAsync(output, png, stop.Token);
            // The previews and cutoutPortraitPath change only after the PNG is written. The brand
            // record is not saved here; the cutout becomes part of the profile only through
            // SaveBrandWithPortrait.
            CutoutPortrait = Picture(output);
            OriginalPortrait = preview;
            cutoutPortraitPath = output;
            PortraitStatus = Message = "去背完成。請核對結果，再按「使用這張去背人像」。";
        }
        catch (Exception ex)
        {
            // Cancellation gets fixed wording and other errors are made user-readable. The
            // exception is rethrown so the caller's error handling still runs. The finally block
            // always clears IsPortraitProcessing.
            PortraitStatus = "形象照去背未完成。" + (ex is OperationCanceledException ? "操作已停止或服務回覆逾時。" : PlainMessage.ForUser(ex.Message));
            throw;
        }
        finally { IsPortraitProcessing = false; }
        // After a successful cutout, the membership refresh gets five seconds. Listed failures
        // only change Message, so the saved result stays usable; other exception types still
        // propagate.
        using var refresh = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        refresh.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            await cloud.RefreshMemberAsync(refresh.Token);
            RefreshMember();
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or InvalidDataException or OperationCanceledException)
        { Message = "去背結果已可使用。暫時無法更新剩餘去背張數。"; }
    }
    /// <summary>
    /// Silently ignores anything but an int from 1 to 5, or a slot that is already filled.
    /// </summary>
    private async Task ConnectFacebookSlotAsync(object? parameter)
    {
        if (parameter is not int number || number is < 1 or > 5 || FacebookAccountSlots[number - 1].Account is not null) return;
        // A token without member data means the account limit is unknown, so membership is
        // refreshed first with an eight-second cap. Failures become a retry hint unless the user
        // stop was requested, in which case the original exception passes through.
        if (cloud.Member is null && cloud.Token is not null)
        {
            FacebookConnectionStatus = "正在確認會員的 Facebook 帳號名額…";
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            try { await cloud.RefreshMemberAsync(timeout.Token); }
            catch (Exception ex) when ((ex is HttpRequestException or InvalidOperationException or OperationCanceledException) && !stop.IsCancellationRequested)
            { throw new InvalidOperationException("目前無法確認會員名額，請確認網路和會員登入狀態，再點一次圓圈。", ex); }
            RefreshMember();
        }
        // The limit is checked against the accounts in the store, not the slots. For example, a
        // limit of 1 with 1 stored account shows the dialog and connects nothing. The hint varies:
        // no member, a Pro member, or any other plan.
        int loadedAccountCount = Store.GetAccounts().Count;
        if (loadedAccountCount >= FacebookAccountLimit)
        {
            var hint = cloud.Member is null ? "若有會員帳號，請先登入貼文怪獸。" :
                cloud.Member.Plan == "Pro" ? "要換帳號，可先點已登錄的頭像移除一個。" :
                "要換帳號，可先點已登錄的頭像移除原帳號。月費會員可同時連接 5 個。";
            string text = FacebookConnectionStatus = Message = $"{FacebookPlanName}可連接 {FacebookAccountLimit} 個 Facebook 帳號，目前已連接 {loadedAccountCount} 個。";
            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, text + "\n\n" + hint, "Facebook 帳號名額已滿", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        // Keeps IsRunning true while the Facebook login window is open. The flag is reset and
        // IsRunning is re-announced even if connecting fails.
        manualBrowserBusy = true;
        try
        {
            FacebookConnectionStatus = Message = $"正在連接第 {number} 個位置。請在 Facebook 視窗登入，再依提示確認帳號。";
            var account = await AccountConnection.ConnectSlotAsync(Store, number, stop.Token, value => FacebookConnectionStatus = Message = value);
            // The slot is replaced by index rather than mutated. Single then requires RefreshLocal
            // to have loaded exactly one account with the new Id.
            FacebookAccountSlots[number - 1] = CreateFacebookSlot(number, account);
            RefreshLocal();
            SelectedAccount = Accounts.Single(a => a.Id == account.Id);
            FacebookConnectionStatus = Message = "已連接 Facebook 帳號。";
        }
        finally { manualBrowserBusy = false; Changed(nameof(IsRunning)); }
    }
    /// <summary>
    /// The first pass empties slots whose account is no longer in Accounts. The second pass places
    /// the remaining accounts, with "facebook-slot-" Ids first because OrderByDescending on a bool
    /// puts true first. An Id such as "facebook-slot-3-abc" prefers slot 3 and otherwise takes the
    /// first empty slot. The trailing dash keeps slot 1 from matching "facebook-slot-10-". Once no
    /// slot is empty the method returns, leaving later accounts unplaced.
    /// </summary>
    private void RefreshFacebookAccountSlots()
    {
        for (var index = 0; index < FacebookAccountSlots.Count; index++)
        {
            var account = FacebookAccountSlots[index].Account;
            if (account is not null && !Accounts.Contains(account)) FacebookAccountSlots[index] = new(index + 1, null, ConnectFacebookCommand);
        }
        foreach (var account in Accounts.OrderByDescending(a => a.Id.StartsWith("facebook-slot-", StringComparison.Ordinal)))
        {
            if (FacebookAccountSlots.Any(slot => slot.Account == account)) continue;
            var slot = FacebookAccountSlots.FirstOrDefault(slot => slot.Account is null && account.Id.StartsWith($"facebook-slot-{slot.Number}-", StringComparison.Ordinal)) ?? FacebookAccountSlots.FirstOrDefault(slot => slot.Account is null);
            if (slot is null) return;
            FacebookAccountSlots[slot.Number - 1] = CreateFacebookSlot(slot.Number, account);
        }
    }
    private FacebookAccountSlot CreateFacebookSlot(int number, FacebookAccount account)
    {
        var card = FacebookProfileCard.Load(Store, account);
        BitmapImage? picture = null;
        // OnLoad decodes the whole stream before the using block disposes it. Freeze makes the
        // image usable from other threads. Corrupt picture bytes leave the slot without a photo
        // instead of failing.
        if (card?.Picture is { Length: > 0 } bytes)
        {
            try
            {
                using var stream = new MemoryStream(bytes);
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                picture = image;
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or FormatException)
            { }
        }
        // The profile card name is preferred over the stored display name for the dialogs and the
        // status text. The status command is built with the commands gate and the stop token.
        var connectedLabel = card?.Name ?? account.DisplayName;
        return new(number, account, new(() => ConfirmFacebookRemoval(account, connectedLabel), ex => Message = ex.Message), card?.Name, picture)
        {
            StatusCommand = new(() => ShowFacebookStatusAsync(account, connectedLabel, value => FacebookConnectionStatus = Message = value), ex => FacebookConnectionStatus = Message = FacebookStatusError(ex), commands, stop.Token)
        };
    }
    private void RefreshFacebookCard(FacebookAccount account)
    {
        var slot = FacebookAccountSlots.FirstOrDefault(s => s.Account == account);
        if (slot is not null) FacebookAccountSlots[slot.Number - 1] = CreateFacebookSlot(slot.Number, account);
    }
    /// <summary>
    /// If a pass is still running, callers get that task back, so overlapping calls share one pass
    /// instead of starting a second.
    /// </summary>
    internal Task LoadFacebookProfileCardsAsync() => profileCardWork is null || profileCardWork.IsCompleted ? profileCardWork = LoadAvailableCardsAsync() : profileCardWork;
    private async Task LoadAvailableCardsAsync()
    {
        foreach (var account in Store.GetAccounts())
        {
            if (closing || stop.IsCancellationRequested) return;
            // Skips an account with no browser profile folder, or one still inside the ten-minute
            // retry window set below.
            if (!Directory.Exists(account.UserDataDir) || nextProfileRead.GetValueOrDefault(account.Id) > DateTimeOffset.UtcNow) continue;
            var card = FacebookProfileCard.Load(Store, account);
            // A card that has a picture and was checked within the last seven days is not fetched
            // again.
            if (card?.Picture is not null && card.CheckedAt > DateTimeOffset.UtcNow.AddDays(-7)) continue;
            // Waits up to 12 × 500 ms = 6 s for other work or a gate holder to finish. If still
            // busy, or if Wait(0) cannot take the gate, the whole pass ends rather than skipping
            // to the next account.
            for (var attempt = 0; attempt < 12 && (IsRunning || commands.CurrentCount == 0) && !closing; attempt++) await Task.Delay(500);
            if (closing || stop.IsCancellationRequested || IsRunning || !commands.Wait(0)) return;
            manualBrowserBusy = true;
            try
            {
                // The retry time is set before fetching, so a failed fetch also waits ten minutes
                // before another try.
                nextProfileRead[account.Id] = DateTimeOffset.UtcNow.AddMinutes(10);
                await FacebookProfileCard.RefreshAsync(Store, account, stop.Token);
                RefreshFacebookCard(account);
            }
            catch (Exception ex) when (ex is NeedsUserException or Microsoft.Playwright.PlaywrightException or IOException or InvalidDataException or TimeoutException or OperationCanceledException or UnauthorizedAccessException)
            {
                // Cached account data remains usable; profile fetching retries in ten minutes.
            }
            finally { manualBrowserBusy = false; commands.Release(); }
        }
    }
    private Task ConfirmFacebookRemoval(FacebookAccount account, string label)
    {
        // The default button is No, and any answer other than Yes leaves the account untouched.
        if (System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, $"是否移除帳號「{label}」？\n{account.ProfileUrl}\n\n移除後會暫停工作並保留歷史紀錄。要繼續其他帳號的排程，可到「首頁」按繼續。", "是否移除帳號", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes) return Task.CompletedTask;
        // The gate is taken without waiting, so removal fails fast while another command holds it.
        if (IsRunning || !commands.Wait(0)) throw new InvalidOperationException("目前有工作正在執行，請等工作完成後再移除帳號。");
        try
        {
            // With the worker lock held, the account is checked again against the store because it
            // may have changed since the slot was built. The finally block releases the gate and
            // reloads the lists even if removal throws.
            using (BrowserSession.AcquireWorkerLock(Store))
            {
                if (!Store.GetAccounts().Contains(account)) throw new InvalidOperationException("這個帳號已變更，請重新選取。");
                Store.RemoveAccount(account.Id, true);
                if (SelectedAccount?.Id == account.Id) SelectedAccount = null;
                FacebookConnectionStatus = Message = $"已移除「{label}」。";
            }
        }
        finally { commands.Release(); RefreshLocal(); }
        // The method runs synchronously and returns a completed task so it fits the async command.
        return Task.CompletedTask;
    }
    private void EnsureCloud()
    {
        if (cloud.BaseUrl.TrimEnd('/') == ServerUrl.TrimEnd('/')) return;
        cloud.Dispose();
        cloud = new CloudClient(ServerUrl);
        RefreshMember();
        UpdateQr();
    }
    private void SaveCredentials()
    {
        // Credentials are written only when there is a token. The heartbeat time field is then
        // zeroed atomically.
        if (cloud.Token is not null) LocalCredentials.Save(Store.Workspace, new(cloud.BaseUrl, cloud.Token, cloud.Binding));
        Interlocked.Exchange(ref nextHeartbeat, 0);
    }
    private async Task<MemberStatus> ReadBindingStatusAsync()
    {
        // Fails before any network call when no member is logged in.
        if (cloud.Token is null) throw new InvalidOperationException("請先登入會員。");
        var member = await cloud.RefreshMemberAsync(stop.Token);
        RefreshMember();
        return member;
    }
    private async Task ReleaseThisDeviceAsync()
    {
        // Refuses while work runs. The worker lock is then held for the whole release, so no
        // worker can start meanwhile.
        if (IsRunning) throw new InvalidOperationException("電腦正在工作，請等這筆完成後再解除綁定。");
        using var workerLock = BrowserSession.AcquireWorkerLock(Store);
        manualBrowserBusy = true;
        try
        {
            await cloud.ReleaseDeviceAsync(stop.Token);
            // After the cloud accepts the release, automatic work is paused with a user-pause
            // reason before the credentials are saved.
            Store.SetPaused(true, "使用者暫停");
            await SaveAccountChangeAsync("這台電腦已解除綁定，自動工作已暫停。");
        }
        finally { manualBrowserBusy = false; Changed(nameof(IsRunning)); }
    }
    private async Task ChangeDeviceAsync(bool rebind)
    {
        var member = cloud.Member ?? throw new InvalidOperationException("請先登入會員。");
        // The member Id is read before binding and passed on so that member's binding is
        // remembered locally.
        await cloud.BindAsync(rebind, stop.Token);
        await SaveAccountChangeAsync(rebind ? "已改為使用這台電腦，舊電腦不再具有自動發文與 AI 權限。" : "已設定使用這台電腦，可以在這裡操作發文與 AI 功能。", member.Id);
    }
    /// <summary>
    /// Credentials are saved and the UI updated before the refresh. So the binding change is kept
    /// even if the eight-second refresh fails. A refresh failure or timeout returns the
    /// confirmation plus a note. A cancellation from the user stop propagates instead.
    /// </summary>
    private async Task<string> SaveAccountChangeAsync(string confirmation, string? newlyBoundMember = null)
    {
        SaveCredentials();
        if (newlyBoundMember is not null) LocalCredentials.RememberBinding(Store.Workspace, cloud.BaseUrl, newlyBoundMember, cloud.Binding);
        Message = confirmation;
        RefreshMember();
        UpdateQr();
        using var refresh = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        refresh.CancelAfter(TimeSpan.FromSeconds(8));
        try
        {
            await cloud.RefreshMemberAsync(refresh.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or InvalidDataException or System.Text.Json.JsonException || ex is OperationCanceledException && !stop.IsCancellationRequested)
        {
            return Message = confirmation + " 會員資料暫時無法更新。網路恢復後，重新開啟程式即可再讀取。";
        }
        RefreshMember();
        return confirmation;
    }
    private void UpdateQr()
    {
        using var generator = new QRCodeGenerator();
        // The code holds only the service base URL, not a token, which is why the status text says
        // scanning does not log in. It uses error-correction level Q and 8 pixels per module.
        using var data = generator.CreateQrCode(cloud.BaseUrl, QRCodeGenerator.ECCLevel.Q);
        using var code = new PngByteQRCode(data);
        using var stream = new MemoryStream(code.GetGraphic(8));
        var image = new BitmapImage();
        image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); image.Freeze();
        PhoneQr = image;
        PhoneStatus = new Uri(cloud.BaseUrl).IsLoopback ? "目前設定的網址只能在這台電腦使用。手機監看需要可對外連線的服務網址，請聯絡管理人員設定。" : "用手機相機掃描上方 QR Code，再用與電腦相同的會員信箱登入，就能查看進度。掃碼本身不會直接登入。";
    }
    private void LoadBrand(BrandProfile brand)
    {
        // Assigns the draft directly rather than through SetBrandDraft, so loading does not clear
        // the Rakuya field check. An unreadable LINE QR image leaves the preview empty.
        brandDraft = brand;
        LineQrPreview = null;
        if (brand.LineQrPath is { } line && File.Exists(line))
        {
            try { LineQrPreview = Picture(line, 384); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or NotSupportedException) { }
        }
        BrandFields.Clear();
        var licenses = ProfessionalLicenses.Read(brand.LicenseNumber);
        // BuildBrand looks these keys up with Single, so each key must appear exactly once.
        foreach (var item in new[]
        {
            new EditField("name","姓名（必填）", brand.AgentName), new EditField("contact","聯絡方式（必填）", brand.Contact),
            new EditField("brokerage","經紀業名稱（必填）", brand.Brokerage), new EditField("salesLicense","營業員證號", licenses.Salesperson),
            new EditField("brokerLicense","經紀人證號", licenses.Broker),
            new EditField("fee","服務費提示（必填）", brand.ServiceFeeNotice, true), new EditField("displayName", "首圖品牌名稱", brand.DisplayName ?? ""),
            new EditField("accent", "首圖品牌色（#RRGGBB，預設 #004B97）", ListingCoverColor.Resolve(brand.AccentColor)),
            new EditField("line", "首圖 LINE 帳號", brand.LineId ?? "")
        })
        {
            BrandFields.Add(item);
        }
        // The legacy field appears only when the stored license text has an unclassified part;
        // BuildBrand reads it with FirstOrDefault.
        if (licenses.Unclassified.Length > 0)
        {
            BrandFields.Add(new EditField("legacyLicense","舊證號（填入上方對應欄位後取代）", licenses.Unclassified));
        }
        PortraitSize = brand.PortraitSize;
        PortraitLeft = brand.PortraitOnLeft;
        if (brand.LogoPath is { } logoPath && File.Exists(logoPath))
        {
            originalLogoPath = logoPath;
            OriginalLogo = Picture(logoPath);
            // A cutout logo is shown only when TransparentLogo accepts the file; otherwise the
            // cutout preview is cleared.
            cutoutLogoPath = TransparentLogo(logoPath) ? logoPath : null;
            CutoutLogo = cutoutLogoPath is null ? null : Picture(cutoutLogoPath);
        }
        savedPortraitPath = brand.PortraitPath;
        if (brand.PortraitPath is { } portraitPath)
        {
            // savedPortraitPath is taken from the record even if the image fails to load, so the
            // status only asks the user to choose again.
            try { CutoutPortrait = Picture(portraitPath); cutoutPortraitPath = portraitPath; PortraitStatus = "目前刊登資料已使用這張人像。"; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or NotSupportedException) { PortraitStatus = "這台電腦讀不到已儲存的人像，請重新選擇形象照。"; }
        }
    }
    private EditField BrandField(string key) => BrandFields.Single(f => f.Key == key);
    private void SetBrandDraft(BrandProfile value)
    {
        // An equal value changes nothing and keeps the current Rakuya field check.
        if (brandDraft == value) return;
        brandDraft = value;
        ClearRakuyaFieldCheck();
    }
    /// <summary>
    /// Starts from the draft so that values with no form field, such as the image paths, carry
    /// over. A blank display name or LINE id becomes null, and other values are trimmed. The
    /// license fields are recombined into a single stored string.
    /// </summary>
    private BrandProfile BuildBrand() => brandDraft with
    {
        AgentName = BrandField("name").Value,
        Contact = BrandField("contact").Value,
        Brokerage = BrandField("brokerage").Value,
        AccentColor = ListingCoverColor.Parse(BrandField("accent").Value),
        DisplayName = string.IsNullOrWhiteSpace(BrandField("displayName").Value) ? null : BrandField("displayName").Value.Trim(),
        LineId = string.IsNullOrWhiteSpace(BrandField("line").Value) ? null : BrandField("line").Value.Trim(),
        LicenseNumber = new ProfessionalLicenses(BrandField("salesLicense").Value, BrandField("brokerLicense").Value, BrandFields.FirstOrDefault(f => f.Key == "legacyLicense")?.Value ?? "").Store(),
        ServiceFeeNotice = BrandField("fee").Value,
        PortraitOnLeft = PortraitLeft, PortraitSize = PortraitSize
    };
    private static string? ChooseImage()
    {
        var dialog = new OpenFileDialog { Filter = "靜態圖片|*.png;*.jpg;*.jpeg" };
        // Returns null when the dialog is cancelled.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
    /// <summary>
    /// The chosen image is copied and previewed before saving. brandDraft and the preview change
    /// only if SaveBrandWithPortrait does not throw.
    /// </summary>
    private void SaveLineQr(string logo)
    {
        var saved = SaveBrandImage(logo);
        var preview = Picture(saved, 384);
        var brand = BuildBrand() with { LineQrPath = saved };
        SaveBrandWithPortrait(brand);
        brandDraft = brand;
        LineQrPreview = preview;
        Message = "已儲存首圖使用的 LINE QR Code。";
    }
    private void SaveBrandWithPortrait(BrandProfile brand)
    {
        try { Store.SaveBrand(brand); }
        catch (Exception ex) { if (savedPortraitPath != brand.PortraitPath) PortraitStatus = "人像設定尚未儲存。 " + PlainMessage.ForUser(ex.Message); throw; }
        // Only a successful save changes how generated listing photos are composed.
        if (savedPortraitPath == brand.PortraitPath) return;
        savedPortraitPath = brand.PortraitPath;
        PortraitStatus = savedPortraitPath is null ? "已儲存。之後製作的刊登圖片不放人像。" : "已儲存。之後製作的刊登圖片會使用已選用的人像。";
    }
    private string SaveBrandImage(string source)
    {
        // The image is opened with MarketingMedia.ReadPhoto and disposed before anything is
        // copied, so the copy only happens if that call returns.
        using var photo = MarketingMedia.ReadPhoto(source);
        var directory = Path.Combine(Store.Workspace, "brand");
        Directory.CreateDirectory(directory);
        var bytes = File.ReadAllBytes(source);
        // The name is the content hash plus the lowercased extension: "Photo.JPG" becomes
        // "<hash>.jpg". The same image chosen again reuses the existing file without rewriting it.
        var logo = Path.Combine(directory, Convert.ToHexString(SHA256.HashData(bytes)) + Path.GetExtension(source).ToLowerInvariant());
        if (!File.Exists(logo)) File.WriteAllBytes(logo, bytes);
        return logo;
    }
}
