/*
 * Builds the member-account commands: e-mailed code sign-in, checking, claiming and releasing the
 * one bound computer, sign-out, the billing page, the phone QR, the Facebook slot commands and the
 * brand portrait edits. Every command reads live state from the shared cloud client (Member,
 * Binding, Token, AiUsage) and from Store, so a command always acts on whichever client instance
 * is current. MemberBillingAction and DescribeDevicePermissions are static and take the time as a
 * parameter, so they can be checked against any clock. InitializeAccountCommands must run before
 * the command properties are bound, because they start as null!; it also builds the Facebook slots
 * and loads the saved brand and QR. Logout swaps cloud for a new client without a token.
 */
using Microsoft.Playwright;
using QRCoder;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Velopack;
using RealtorAuto.Automation;
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

public sealed partial class AppViewModel : Notify, IDisposable
{
    /// <summary>
    /// Sets how many slot rows InitializeAccountCommands builds; it does not depend on the plan's
    /// FacebookAccountLimit, so the same five rows appear for every plan.
    /// </summary>
    private const int FacebookSlotCount = 5;
    private readonly Dictionary<string, DateTimeOffset> nextProfileRead;
    private Task? profileCardWork;
    private string? serverUrl;
    private string? email;
    private string? otpCode;
    private string? phoneStatus;
    private string? portraitSize;
    private bool portraitLeft;
    /// <summary>
    /// Holds the file path of the latest cutout; AdoptPortraitCommand checks again that the file
    /// still exists before putting it in the draft.
    /// </summary>
    private string? cutoutPortraitPath;
    /// <summary>
    /// Holds the portrait path that is currently saved; the adopt and remove commands compare the
    /// draft against it to word their message.
    /// </summary>
    private string? savedPortraitPath;
    private string portraitStatus;
    private bool isPortraitProcessing;
    /// <summary>
    /// Holds the edited brand copy; the adopt and remove portrait commands replace it through
    /// `with` and SetBrandDraft, and nothing is persisted until SaveBrandCommand runs.
    /// </summary>
    private BrandProfile brandDraft;
    private BitmapSource? phoneQr;
    private BitmapSource? lineQrPreview;
    private BitmapSource? originalPortrait;
    private BitmapSource? cutoutPortrait;
    /// <summary>
    /// Cancels work at shutdown; the timeouts in login, refresh and logout are linked to it, so
    /// shutdown also ends those requests.
    /// </summary>
    private readonly CancellationTokenSource stop;
    /// <summary>
    /// This is the gate object handed to the two Facebook ActionCommands; the billing command is
    /// built with null instead.
    /// </summary>
    private readonly SemaphoreSlim commands;
    private readonly UpdateService updater;
    private readonly DailyUpdateCheck dailyUpdates;
    private string? updateNotice;
    /// <summary>
    /// This is not readonly because logout replaces it, so each getter below that reads
    /// cloud.Member reads the instance in use at that moment.
    /// </summary>
    private CloudClient cloud;
    private Task? workerLoop;
    private Task? monitorLoop;
    private Task? catalogLoop;
    private bool closing;
    private bool browserBusy;
    private bool manualBrowserBusy;
    private bool dark;
    private bool disposed;
    private DesktopPreferences? preferences;
    private string? message;
    private string? memberLabel;
    private string? workerLabel;
    private string? needsUser;
    private string? updateStatus;
    private DashboardSummary? summary;
    private DateTimeOffset? needsUserAt;
    private long nextHeartbeat;
    private readonly List<CatalogGroupChoice> catalogRows;
    private string? catalogName;
    private string? catalogRegion;
    private string? catalogType;
    private string? catalogStatus;
    private bool catalogBusy;
    private bool catalogWorkerBusy;
    private CancellationTokenSource? catalogCancellation;
    private DateTimeOffset nextJoinReadback;
    private readonly Dictionary<(string, string), DateTimeOffset> joinReadbacks;
    private CatalogGroupChoice? currentCatalogGroup;
    private int todayGroupShares;
    private int joinedGroups;
    private int savedProperties;
    private int enabledPropertyCount;
    private ScheduledTask? activePosting;
    private ScheduledTask? nextPosting;
    private string? postingTarget;
    private string? cleanupActivity;
    private int? shareBatchCount;
    private string? pickerWaitingReason;
    private bool postingPaused;
    private bool dispatchWaitingForBrowser;
    private string? activeBackgroundWork;
    private string? foregroundActivity;
    private string? currentActivity;
    private int queuedListings;
    private int queuedShares;
    private string? postingClock;
    private string? postingDetail;
    private DateTimeOffset? shareCooldownUntil;
    private DateTimeOffset? cancelledUntil;
    private string? shareBatchCountdown;
    private DateTimeOffset nextShareReceiptRead;
    private DateTimeOffset shareReceiptDay;
    private string? dailyShareQuota;
    private string? dailyShareUsage;
    private FacebookAccountPause? facebookPause;
    private string? recoveryHumanId;
    private string? recoveryProgress;
    private string? recoveryStatus;
    private string? accountHoldSummary;
    private readonly SemaphoreSlim fieldSyncGate;
    private DesktopFieldSyncStore? fieldCache;
    private string? fieldSyncStatus;
    private bool fieldEditing;
    private bool showFieldDrafts;
    private FieldDraftRow? selectedFieldDraft;
    private DateTimeOffset nextFieldSync;
    private string? filterRegion;
    private string? filterType;
    private string? scanStatus;
    private string? groupChangeStatus;
    private string? viewedGroupAccountId;
    private readonly Dictionary<string, (DateTimeOffset StartedAt, HashSet<string> Groups)> firstGroupScans;
    private readonly Func<LocalStore, FacebookAccount, IProgress<string>, CancellationToken, Task<GroupScanResult>> scanAccountGroups;
    private string? originalLogoPath;
    private string? cutoutLogoPath;
    private BitmapSource? originalLogo;
    private BitmapSource? cutoutLogo;
    private string? logoStatus;
    private AchievementProgress? monsterProgress;
    private string? monsterState;
    private string? monsterNotice;
    private string? monsterColor;
    private DateTimeOffset celebrateUntil;
    private DateTimeOffset evolveUntil;
    private bool foregroundWorking;
    private bool evolutionChecked;
    private Portal591Accounts? portal591Accounts;
    private string? portal591Status;
    private (string Account, DateTimeOffset At, Portal591InventorySnapshot Snapshot)? last591Read;
    private string? comparison591Status;
    private string? comparison591Hash;
    private Portal591CandidateRow? selected591Candidate;
    private string? portalBackfillStatus;
    private Portal591FieldContext? last591FieldContext;
    private string? portal591FieldStatus;
    private PortalDrafts? portalJournal;
    private PropertyPortal portalTarget;
    private PortalEntrustment? portalEntrustment;
    private string? portalAccount;
    private string? portalExistingId;
    private PortalDraftPlan? selectedPortalPlan;
    private PortalRakuyaAccounts? portalRakuyaAccounts;
    private (string Alias, DateTimeOffset At, PortalRakuyaInventorySnapshot Snapshot)? lastRakuyaRead;
    private string? lastRakuyaComparisonHash;
    private (string Alias, string PropertyHash, string SnapshotHash, string ClosedId)? copiedRakuyaId;
    private string? portalRakuyaStatus;
    private string? comparisonRakuyaStatus;
    private PortalRakuyaCandidateRow? selectedRakuyaCandidate;
    private string? lastRakuyaFieldHash;
    private PortalRakuyaItemRow? selectedRakuyaItem;
    private (string Alias, PortalRakuyaInventoryItem Item, PortalRakuyaOriginalReadback Original)? lastRakuyaOriginalRead;
    private string? originalRakuyaStatus;
    private string? rakuyaPhotoContext;
    private bool loadingPropertyPhotos;
    private Choice<int?>? selectedRakuyaLayoutPhoto;
    private BitmapSource? rakuyaLayoutPreview;
    private PropertyDraft? selectedProperty;
    private string? importUrl;
    private string? shareCode;
    private string? recipientPeer;
    private string? selectedPhoto;
    private string? versionDetails;
    private BitmapSource? coverPreview;
    private BitmapSource? selectedPhotoPreview;
    private string? reportText;
    private string? logSource;
    private string? logFeedback;
    private DateTime reportFrom;
    private DateTime reportTo;
    private DateTime logDate;
    private string? logTime;
    private string? urlImportStatus;
    private string? marketplaceImportStatus;
    private string? coverReview;
    private bool squareCover;
    private const string AllPropertyValues = "全部";
    private const string MissingPropertyValue = "未填寫";
    private string? propertyKindFilter;
    private string? propertyCityFilter;
    private string? propertyDistrictFilter;
    private string? propertyHousingFilter;
    private string? propertyMinimumPrice;
    private string? propertyMaximumPrice;
    private decimal? minimumNtd;
    private decimal? maximumNtd;
    private bool refreshingPropertyRows;
    private ListCollectionView? visiblePropertyRows;
    private readonly Queue<Guid> pendingScheduleChecks;
    private DateTimeOffset nextSchedulePass;
    private int schedulePassCount;
    private string? schedulePassMember;
    private bool changingAllProperties;
    private string? propertyScheduleStatus;
    private PropertyScheduleRow? selectedPropertyRow;
    private string? socialMemberKey;
    private SocialHistoryRow? selectedSocialJob;
    private SocialJobInfo[]? socialPostingHistory;
    private SocialRotationSettings? rotationSettings;
    private FacebookAccount? selectedAccount;
    private string? pickerCheckMessage;
    private Guid? cleanupFeedbackId;
    private string? cleanupFeedback;
    private readonly SemaphoreSlim socialCleanupLock;
    private DateTimeOffset nextCleanupCheck;
    private TimelineAction? selectedTimeline;

    public ObservableCollection<FacebookAccountSlot> FacebookAccountSlots { get; } = [];
    private string? facebookConnectionStatus;
    public string? FacebookConnectionStatus { get => facebookConnectionStatus; private set => Set(ref facebookConnectionStatus, value); }
    /// <summary>
    /// When no one is signed in, the limit falls back to 1 account.
    /// </summary>
    private int FacebookAccountLimit => cloud.Member?.MaxFacebookAccounts ?? 1;
    /// <summary>
    /// Only Plan "Pro" gets the monthly label; any other plan text, Trial included, gets the trial
    /// label.
    /// </summary>
    private string FacebookPlanName => cloud.Member == null ? "尚未登入會員" : cloud.Member.Plan == "Pro" ? "月費會員" : "免費試用";
    /// <summary>
    /// Example: a Pro member with limit 5 and 2 connected accounts shows the monthly label followed
    /// by "2 / 5".
    /// </summary>
    public string FacebookCapacity => $"{FacebookPlanName} · 已連接 {Accounts.Count} / {FacebookAccountLimit} 個帳號";
    public ObservableCollection<EditField> BrandFields { get; } = [];
    public string? ServerUrl { get => serverUrl; set => Set(ref serverUrl, value); }
    public string? Email { get => email; set => Set(ref email, value); }
    public string? OtpCode { get => otpCode; set => Set(ref otpCode, value); }
    public string? PhoneStatus { get => phoneStatus; private set => Set(ref phoneStatus, value); }
    public BitmapSource? PhoneQr { get => phoneQr; private set => Set(ref phoneQr, value); }
    public BitmapSource? LineQrPreview { get => lineQrPreview; private set => Set(ref lineQrPreview, value); }
    public BitmapSource? OriginalPortrait { get => originalPortrait; private set => Set(ref originalPortrait, value); }
    public BitmapSource? CutoutPortrait { get => cutoutPortrait; private set => Set(ref cutoutPortrait, value); }
    public string PortraitStatus { get => portraitStatus; private set => Set(ref portraitStatus, value); }
    public bool IsPortraitProcessing { get => isPortraitProcessing; private set => Set(ref isPortraitProcessing, value); }
    public string? PortraitSize { get => portraitSize; set => Set(ref portraitSize, value); }
    public string[] PortraitSizes { get; } = ["矮", "標準", "高", "很高"];
    public bool PortraitLeft { get => portraitLeft; set => Set(ref portraitLeft, value); }
    public string? SignedInMemberEmail => cloud.Member?.Email;
    /// <summary>
    /// A signed-out state gives a fixed note. A signed-in member gets three lines: the trial time,
    /// the AI usage text and the peer code that other agents use to share listings with this
    /// member.
    /// </summary>
    public string MemberDetails { get {
        var member = cloud.Member;
        return member == null ? "尚未登入。電腦原有的資料仍可查看與下載。" : $"{TrialRemaining}\n{AiUsageDetails}\n我的會員代碼（同行指定分享給我時使用）：{member.PeerCode}";
    } }
    public string? MemberBillingLabel => MemberBillingAction(cloud.Member, DateTimeOffset.UtcNow)?.Label;
    /// <summary>
    /// The checks run in order, so expiry wins. Example: Active Pro with ValidUntil tomorrow gives
    /// the stop-renewal action at billing.html#account, while the same member with ValidUntil
    /// yesterday gives the subscribe action. An active member on any other plan, or an inactive one
    /// still in date, gets null and no billing label.
    /// </summary>
    internal static (string Label, string Target)? MemberBillingAction(MemberStatus? member, DateTimeOffset now) =>
        member == null ? null :
        member.ValidUntil <= now || member is { Active: true, Plan: "Trial" } ? ("訂閱", "billing.html") :
        member is { Active: true, Plan: "Pro" } ? ("停止續訂", "billing.html#account") : null;
    /// <summary>
    /// Remaining uses Math.Max(0, limit − used), so 12 used against a limit of 10 shows 0 left plus
    /// the extra line about earlier records. The reset time is shown in TaiwanClock.Zone, labelled
    /// as the next recount for Pro and as the trial end otherwise. While AiUsage is null, a loading
    /// text is shown.
    /// </summary>
    private string AiUsageDetails => cloud.AiUsage is { } usage
        ? $"去背還可用 {Math.Max(0, usage.PortraitLimit - usage.PortraitUsed)} 張（已用 {usage.PortraitUsed} 張，這期上限 {usage.PortraitLimit} 張）\n{(cloud.Member?.Plan == "Pro" ? "下次重新計算：" : "試用結束：")}{TimeZoneInfo.ConvertTime(usage.ResetsAt, TaiwanClock.Zone):yyyy/MM/dd HH:mm}" +
            (usage.PortraitUsed > usage.PortraitLimit ? "\n已用數包含調整方案前的紀錄，沒有清空或重複計算。" : "") +
            (usage.TemporarilyLimited ? "\n這期 AI 已達服務使用上限，請聯絡客服。其他功能仍可使用。" : "")
        : "正在讀取去背張數。";
    /// <summary>
    /// Reads the clock on every get; BindDeviceCommand also throws this text as its lock message.
    /// </summary>
    public string DeviceDetails => DescribeDevicePermissions(cloud.Member, cloud.Binding?.Id, DateTimeOffset.UtcNow);
    /// <summary>
    /// The checks run in this order: no member, then inactive member, then binding state. The
    /// change lock counts only while RebindAvailableAt is still in the future.
    /// </summary>
    internal static string DescribeDevicePermissions(MemberStatus? member, string? localBinding, DateTimeOffset now) {
        if (member == null) return "登入會員後可查看這台電腦的權限。";
        if (!member.Active) return "會員已到期或停用。這台電腦的既有資料仍可查看。";
        bool changeLocked = member.RebindAvailableAt.HasValue && member.RebindAvailableAt.Value > now;
        // Stays empty when the lock has expired, and it is read only inside the locked branches.
        string localDate = changeLocked ? TimeZoneInfo.ConvertTime(member.RebindAvailableAt!.Value, TaiwanClock.Zone).ToString("yyyy/MM/dd HH:mm") : "";
        // The null pattern is tested first, so when the server has no binding the local value
        // never matters. A server binding that differs from localBinding, including a null
        // localBinding, is reported as another computer.
        string binding = member.DeviceBindingId switch {
            null => changeLocked ? $"目前沒有綁定的電腦。台灣時間 {localDate} 後可按「綁訂在這台電腦使用」。" : "會員尚未綁定任何電腦。可按「綁訂在這台電腦使用」。",
            var id when id == localBinding => "這台電腦已綁定，可執行發文與 AI。",
            _ => "會員已登入。發文與 AI 由另一台已綁定的電腦執行。這台電腦仍可整理本機草稿。"
        };
        // Appends a second line: either the Taiwan-time moment of the next allowed change, or a
        // note that a change is allowed now.
        string replacement = changeLocked ? $"下次可更換電腦的時間：{localDate}（台灣時間）" : "目前可更換綁定的電腦。請在新電腦按「綁訂在這台電腦使用」。";
        return $"{binding}\n{replacement}";
    }
    public ActionCommand SendOtpCommand { get; private set; } = null!;
    public bool IsMemberSignedIn => cloud.Member != null;
    public ActionCommand LoginMemberCommand { get; private set; } = null!;
    public ActionCommand BindDeviceCommand { get; private set; } = null!;
    public ActionCommand RefreshDeviceStatusCommand { get; private set; } = null!;
    public ActionCommand RebindDeviceCommand { get; private set; } = null!;
    public ActionCommand LogoutMemberCommand { get; private set; } = null!;
    public ActionCommand OpenMemberBillingCommand { get; private set; } = null!;
    public ActionCommand ConnectFacebookCommand { get; private set; } = null!;
    public ActionCommand OpenPhoneCommand { get; private set; } = null!;
    public ActionCommand SaveBrandCommand { get; private set; } = null!;
    public ActionCommand ChooseLineQrCommand { get; private set; } = null!;
    public ActionCommand ChooseLogoCommand { get; private set; } = null!;
    public ActionCommand UploadPortraitCommand { get; private set; } = null!;
    public ActionCommand AdoptPortraitCommand { get; private set; } = null!;
    public ActionCommand RemovePortraitCommand { get; private set; } = null!;

    private void InitializeAccountCommands() {
        // EnsureCloud runs before the request; the success message is set only after SendOtpAsync
        // returns.
        SendOtpCommand = Command(async () => { EnsureCloud(); await cloud.SendOtpAsync(Email, stop.Token); Message = "登入驗證碼已寄到你填的信箱，請在 10 分鐘內填回這裡。"; });
        LoginMemberCommand = Command(() => Feedback.RunAsync("正在確認登入驗證碼，請稍候…", async _ => {
            Message = "正在確認登入驗證碼，請稍候…";
            // The code is cleared only after LoginAsync succeeds, so a failed attempt leaves it in
            // the box to correct.
            EnsureCloud(); await cloud.LoginAsync(Email, OtpCode, stop.Token); OtpCode = "";
            // `??=` keeps a binding the client already holds and otherwise looks up one stored for
            // this workspace, server and member.
            cloud.Binding ??= LocalCredentials.ReadCurrentBinding(Store.Workspace, cloud.BaseUrl, cloud.Member);
            var confirmation = cloud.Binding == null ? "登入成功！請在下方確認使用的電腦。" : "登入成功！歡迎回來。";
            // SaveAccountChangeAsync returns the text to report, which may replace the greeting
            // chosen above.
            confirmation = await SaveAccountChangeAsync(confirmation);
            // Publishing history is useful when present but must not block the member login path.
            using var historyTimeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            // Caps the history read at 8 seconds; either this timer or stop can cancel it.
            historyTimeout.CancelAfter(TimeSpan.FromSeconds(8));
            // Each listed failure, cancellation included, only appends a history note to Message;
            // the login is still reported as successful below.
            try { await RefreshSocialHistoryAsync(historyTimeout.Token); }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or OperationCanceledException or InvalidDataException)
            { Message = confirmation + " 發布紀錄暫時無法讀取。"; }
            return new OperationFeedbackResult(true, confirmation);
        }, stop.Token));
        BindDeviceCommand = Command(async () => {
            // Confirm the server's current state first. This client may have been
            // opened before a replacement device claimed the one binding slot.
            var member = await ReadBindingStatusAsync();
            // The match needs a non-null server id, so when both the server and this client have
            // no binding the flow goes on to claim.
            if (member.DeviceBindingId != null && member.DeviceBindingId == cloud.Binding?.Id) {
                Message = "這台電腦已經綁定。";
                return;
            }
            // Here the server holds some binding that is not this computer's, so claiming means
            // taking it over.
            bool changing = member.DeviceBindingId != null;
            // The lock is enforced both for a first claim and for a takeover; the thrown text is
            // DeviceDetails, which carries the unlock time.
            if (member.RebindAvailableAt is { } lockedUntil && lockedUntil > DateTimeOffset.UtcNow)
                throw new InvalidOperationException(DeviceDetails);
            // Only a takeover asks for confirmation, with No as the default button, and declining
            // leaves everything unchanged.
            if (changing && MessageBox.Show("要把發文和 AI 權限移到這台電腦嗎？原電腦會解除綁定。下次換機需等 30 天。",
                "確認更換電腦", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            await ChangeDeviceAsync(changing);
        });
        RefreshDeviceStatusCommand = Command(async () => {
            // The server is not called when the client has no token.
            if (cloud.Token == null) throw new InvalidOperationException("請先登入會員，再確認這台電腦的權限。");
            // The same account on another computer can change the binding at any time. Refresh the
            // member document only; never touch its token or local credential database here.
            using var request = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            request.CancelAfter(TimeSpan.FromSeconds(8));
            // Only timeout-driven cancellation becomes the network message; a cancellation caused
            // by stop propagates unchanged. RefreshMember runs only after a successful refresh.
            try { await cloud.RefreshMemberAsync(request.Token); RefreshMember(); }
            catch (OperationCanceledException) when (!stop.IsCancellationRequested)
            { throw new InvalidOperationException("目前無法讀取最新的電腦綁定狀態，請檢查網路後再試一次。"); }
            Message = "已向會員服務確認這台電腦的權限。";
        });
        RebindDeviceCommand = Command(async () => {
            // Release this device while keeping local work available and members signed in.
            var member = await ReadBindingStatusAsync();
            // Refused when this client holds no binding or the server names a different one; a
            // server with no binding but a local binding is allowed to continue.
            if (cloud.Binding == null || (member.DeviceBindingId != null && member.DeviceBindingId != cloud.Binding.Id))
                throw new InvalidOperationException("這台電腦沒有綁定。若要在這裡發文，請按「綁訂在這台電腦使用」。");
            // Example: with the next change allowed tomorrow, the dialog adds the Taiwan-time date
            // after which binding is possible again.
            string last = member.RebindAvailableAt is { } nextChange && nextChange > DateTimeOffset.UtcNow
                ? $"台灣時間 {TimeZoneInfo.ConvertTime(nextChange, TaiwanClock.Zone):yyyy/MM/dd HH:mm} 後才能再次綁定電腦。"
                : "可在新電腦登入後按「綁訂在這台電腦使用」。";
            // No is the default, so dismissing the dialog keeps the binding.
            if (MessageBox.Show("要解除這台電腦的綁定嗎？自動發文和 AI 會停止，本機物件與照片會保留。\n\n" + last,
                "確認解除綁定", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            await ReleaseThisDeviceAsync();
        });
        LogoutMemberCommand = Command(async () => {
            // Posting is paused first and stays paused after logout, whatever the later steps do.
            Store.SetPaused(true, "使用者暫停");
            bool bindingSaved = true;
            // Without a token, both server calls are skipped and only local state is cleared
            // below.
            if (cloud.Token != null) {
                var b = cloud.Binding;
                if (b != null) {
                    try {
                        using var am = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                        am.CancelAfter(TimeSpan.FromSeconds(8));
                        // Uses the cached member when present and otherwise fetches api/me under
                        // the 8-second limit.
                        var me = cloud.Member ?? await cloud.RequestAsync<MemberStatus>("api/me", null, am.Token);
                        // The binding is remembered only when it still matches the server's
                        // current binding. It is keyed by workspace, server URL and member id,
                        // which is where ReadCurrentBinding looks at the next login.
                        if (b.Id == me.DeviceBindingId) LocalCredentials.RememberBinding(Store.Workspace, cloud.BaseUrl, me.Id, b);
                    } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException or InvalidOperationException or System.Security.Cryptography.CryptographicException || ex is OperationCanceledException && !stop.IsCancellationRequested) { bindingSaved = false; }
                }
                // A network or server failure here still lets the local clearing below run.
                try { await cloud.RequestAsync<object>("api/auth/logout", new { }, stop.Token); }
                catch (Exception ex) when (ex is IOException or HttpRequestException or InvalidOperationException || ex is OperationCanceledException && !stop.IsCancellationRequested) { }
            }
            // The order is: clear the stored credentials, dispose the old client, create a new
            // client for ServerUrl with no token or binding, refresh the member view and drop the
            // phone QR.
            LocalCredentials.Clear(Store.Workspace); cloud.Dispose(); cloud = new CloudClient(ServerUrl, null, null); RefreshMember(); PhoneQr = null;
            Message = bindingSaved ? "會員已登出，本機資料保留。" : "會員已登出。這次未能備存電腦綁定，下次登入後請查看電腦權限。";
        });
        // Errors are turned into plain text and written to both the slot status and Message.
        ConnectFacebookCommand = new ActionCommand(ConnectFacebookSlotAsync, ex => FacebookConnectionStatus = Message = PlainMessage.ForUser(ex.Message), commands, stop.Token);
        // Errors from this command go to RecoveryStatus rather than Message.
        OpenFacebookStatusCommand = new ActionCommand(OpenFacebookStatusAsync, ex => RecoveryStatus = FacebookStatusError(ex), commands, stop.Token);
        // Slots are numbered 1 to 5, all share ConnectFacebookCommand and start with no account.
        for (int i = 1; i <= FacebookSlotCount; i++) FacebookAccountSlots.Add(new FacebookAccountSlot(i, null, ConnectFacebookCommand, null, null));
        // The QR is rebuilt before the server's base URL is opened.
        OpenPhoneCommand = Command(() => { UpdateQr(); Open(cloud.BaseUrl); return Task.CompletedTask; });
        // Built without the command gate or the stop token, so it can run while other commands are
        // busy.
        OpenMemberBillingCommand = new ActionCommand(() => {
            var action = MemberBillingAction(cloud.Member, DateTimeOffset.UtcNow);
            // The target is resolved relative to BaseUrl by standard Uri rules, so the base URL's
            // last segment is replaced unless it ends in a slash; when there is no action, nothing
            // opens.
            if (action is { } billing) Open(new Uri(new Uri(cloud.BaseUrl), billing.Target).AbsoluteUri);
            return Task.CompletedTask;
        }, ex => Message = "無法開啟會員付款頁。" + ex.Message, null, default);
        // Saves the brand built from the current fields together with the portrait choice from the
        // draft.
        SaveBrandCommand = Command(() => { SaveBrandWithPortrait(BuildBrand()); Message = "刊登資料已儲存。之後製作的首圖、傳單與新貼文會使用這份資料；先前已確認的發文內容不會自動更改。"; return Task.CompletedTask; });
        // When the picker is cancelled, ChooseImage returns null and nothing is saved.
        ChooseLineQrCommand = Command(() => { if (ChooseImage() is { } path) SaveLineQr(path); return Task.CompletedTask; });
        InitializeLogoCommands();
        UploadPortraitCommand = Command(async () => { if (ChooseImage() is { } path) await ProcessPortraitAsync(path); });
        AdoptPortraitCommand = Command(() => {
            // Refuses when no cutout was produced or its file has since disappeared.
            if (cutoutPortraitPath is not { } path || !File.Exists(path)) { PortraitStatus = Message = "這台電腦沒有可選用的去背結果。請先選擇形象照並完成去背。"; return Task.CompletedTask; }
            SetBrandDraft(brandDraft with { PortraitPath = path });
            // The message says the change still needs saving unless the chosen path is already the
            // saved one.
            PortraitStatus = Message = path == savedPortraitPath ? "目前刊登資料已使用這張人像。" : "已選用這張人像。請按「儲存整份刊登資料」讓它生效。";
            return Task.CompletedTask;
        });
        // Only the draft changes; the saved brand keeps its portrait until SaveBrandCommand.
        RemovePortraitCommand = Command(() => { SetBrandDraft(brandDraft with { PortraitPath = null }); PortraitStatus = Message = savedPortraitPath == null ? "目前刊登資料未使用人像。" : "已選擇不放人像。請按「儲存整份刊登資料」讓變更生效。"; return Task.CompletedTask; });
        // Only InvalidOperationException falls back to an empty BrandProfile; any other error from
        // GetBrand propagates out of initialization.
        BrandProfile brand; try { brand = Store.GetBrand(); } catch (InvalidOperationException) { brand = new BrandProfile(); }
        LoadBrand(brand);
        // Runs after LoadBrand, so the first QR is built once the brand has been loaded.
        UpdateQr();
    }
}
