/*
 * Holds the desktop-side helpers that the views share. A feedback banner runs one operation at a
 * time. The member login and per-member device bindings are stored under the workspace folder,
 * encrypted with DPAPI for the current Windows user. Raw automation errors are turned into plain
 * Chinese advice, and display rows are built for groups and portal listings. Stored files are
 * written through a temporary file and read back only by the same Windows user; anything that
 * fails to decrypt reads as absent.
 */
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using RealtorAuto.Automation;
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

/// <summary>
/// Drives a transient status banner: while an operation runs, Busy is true and Text follows its
/// progress reports; afterwards the final message is shown and the banner hides.
/// </summary>
public sealed class OperationFeedback : Notify
{
    bool visible;
    public bool Visible { get => visible; private set => Set(ref visible, value); }
    bool busy;
    /// <summary>
    /// When Set reports a real change, State is announced too, because it is derived from Busy.
    /// </summary>
    public bool Busy { get => busy; private set { if (Set(ref busy, value)) Changed(nameof(State)); } }
    string text = "";
    public string Text { get => text; private set => Set(ref text, value); }
    public string State => Busy ? "Working" : "Completed";
    public async Task RunAsync(string initial, Func<Action<string>, Task<OperationFeedbackResult>> operation, CancellationToken ct)
    {
        // Visible doubles as the in-progress guard, so a second call throws before touching the
        // first call's text.
        if (Visible) throw new InvalidOperationException("正在處理上一個動作，請稍候。");
        Text = initial; Busy = true; Visible = true;
        try
        {
            // The operation receives a callback that rewrites Text, so it can report steps such as
            // "uploading photo 2" while running.
            OperationFeedbackResult result = await operation(value => Text = value);
            Text = result.Message;
            Busy = false;
            // Only a success keeps its message on screen, for three seconds; cancelling ct ends
            // the wait early, and finally still hides the banner.
            if (result.Success) await Task.Delay(TimeSpan.FromSeconds(3), ct);
        }
        finally { Visible = false; Busy = false; }
    }
}
public sealed record OperationFeedbackResult(bool Success, string Message);
public sealed record SavedCredentials(string ServerUrl, string Token, DeviceBinding? Binding);
public static class LocalCredentials
{
    /// <summary>
    /// Fixed entropy means the login file can only be decrypted by this code under the same Windows
    /// user.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RealtorAutoV1.Member.CurrentUser");
    /// <summary>
    /// Returns null when the file is missing or cannot be decrypted, for example after a profile
    /// change, so callers treat it as "not logged in".
    /// </summary>
    public static SavedCredentials? Load(string workspace)
    {
        string path = Path.Combine(workspace, "member.dpapi");
        if (!File.Exists(path))
            return null;
        try
        {
            byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            return DataJson.Deserialize<SavedCredentials>(Encoding.UTF8.GetString(data));
        }
        catch (CryptographicException) { return null; }
    }
    public static void Save(string workspace, SavedCredentials credentials) => WriteProtected(Path.Combine(workspace, "member.dpapi"), credentials, Entropy);
    /// <summary>
    /// Writes everything to a .tmp file, flushes it to disk, then moves it over the target, so an
    /// interrupted save leaves the previous file intact.
    /// </summary>
    static void WriteProtected<T>(string path, T value, byte[] entropy)
    {
        byte[] protectedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(DataJson.Serialize(value)), entropy, DataProtectionScope.CurrentUser);
        string temporary = path + ".tmp";
        using (FileStream stream = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            stream.Write(protectedData);
            stream.Flush(true);
        }
        File.Move(temporary, path, true);
    }
    /// <summary>
    /// The server goes through Uri.AbsoluteUri, so a missing trailing slash or different host
    /// casing maps to the same file. The hex hash names the file and is also used as its entropy,
    /// which ties each file to one server and member pair.
    /// </summary>
    static (string Path, byte[] Entropy) BindingLocation(string workspace, string server, string memberId)
    {
        string name = DataJson.Hash(new { Purpose = "device-binding", Server = new Uri(server).AbsoluteUri, Member = memberId });
        return (Path.Combine(workspace, "device-bindings", name + ".dpapi"), Convert.FromHexString(name));
    }
    public static void RememberBinding(string workspace, string server, string memberId, DeviceBinding binding)
    {
        (string path, byte[] entropy) = BindingLocation(workspace, server, memberId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        WriteProtected(path, binding, entropy);
    }
    /// <summary>
    /// Returns a binding only if the member currently has one, the file exists and decrypts, and
    /// its Id matches the server's DeviceBindingId; a stale binding left from an earlier device
    /// yields null.
    /// </summary>
    public static DeviceBinding? ReadCurrentBinding(string workspace, string server, MemberStatus member)
    {
        if (member.DeviceBindingId is null)
            return null;
        (string path, byte[] entropy) = BindingLocation(workspace, server, member.Id);
        if (!File.Exists(path))
            return null;
        try
        {
            byte[] rawData = ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser);
            try
            {
                DeviceBinding binding = DataJson.Deserialize<DeviceBinding>(Encoding.UTF8.GetString(rawData));
                return binding.Id == member.DeviceBindingId ? binding : null;
            }
            finally { CryptographicOperations.ZeroMemory(rawData); }
        }
        catch (CryptographicException) { return null; }
    }
    public static void Clear(string workspace)
    {
        string path = Path.Combine(workspace, "member.dpapi");
        if (File.Exists(path))
            File.Delete(path);
    }
}
/// <summary>
/// Checks run in a fixed order and the first match wins. The timeout check paired with "此商品已" must
/// stay ahead of the general timeout check, or deletions would be reported as page-load failures.
/// </summary>
internal static class PlainMessage
{
    static bool IsClosedPage(string? value) => value?.Contains("Target page, context or browser has been closed", StringComparison.OrdinalIgnoreCase) == true ||
        value is "作業分頁已關閉。" or "核對 Facebook 帳號時，專用瀏覽器分頁已關閉。";
    static string? PageInterruption(string? value) => IsClosedPage(value)
        ? "Facebook 分頁已關閉。"
        : value == "核對 Facebook 帳號時，頁面載入中斷。" || value?.Contains("net::ERR_ABORTED", StringComparison.OrdinalIgnoreCase) == true
        ? "Facebook 頁面載入中斷。"
        : null;
    public static string ForTask(ScheduledTask task)
    {
        // Only tasks waiting for the user get the page-interruption wording, followed by whether
        // the post was never submitted or its outcome still needs checking.
        string? interruption = task.State == "NeedsUser" ? PageInterruption(task.Error) : null;
        return interruption is null ? ForUser(task.Error) : interruption + (task.CanRetryNotSubmitted
            ? "這筆工作尚未送出。"
            : "這筆工作的結果仍待核對。");
    }
    /// <summary>
    /// Shows nothing when the worker is not paused or the user paused it. An interruption shared by
    /// exactly one waiting task gets that task's wording; Take(2) is enough to tell one task from
    /// several.
    /// </summary>
    public static string ForPause(bool paused, string? reason, IReadOnlyList<ScheduledTask> tasks) => !paused || reason == "使用者暫停"
        ? ""
        : FacebookAccountPause.Read(reason) is { } pause
        ? $"上次暫停原因：{pause.Reason} 請在電腦版首頁選擇帳號查看。"
        : PageInterruption(reason) is not null && tasks.Where(t => t.State == "NeedsUser" && t.Error == reason).Take(2).ToArray() is { Length: 1 } affected
        ? ForTask(affected[0])
        : ForUser(reason ?? "需要人工確認。");
    public static string ForUser(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        if (value.Contains("內容超過首圖版面可用空間") || value.Contains("文字太長：") || value.Contains("欄位太長："))
            return "首圖文字放不進版面。請到「物件 → 房屋資料與照片」縮短過長的文字後再啟用這筆物件。";
        if (PageInterruption(value) is { } interruption)
            return interruption + "軟體會接續可執行的工作。";
        if (value.Contains("貼文互動紀錄與撤回", StringComparison.Ordinal))
            return "工作台保留了更新前的暫停狀態。請到「首頁」核對待執行工作，再按「繼續已安排的工作」。";
        if (value.Contains("intercepts pointer events", StringComparison.Ordinal))
            return "Facebook 的按鈕被聊天或其他視窗擋住，這筆暫緩，其他工作可繼續。";
        if (value.Contains("Timeout", StringComparison.OrdinalIgnoreCase) && value.Contains("此商品已", StringComparison.Ordinal))
            return "刪除已送出，但 Facebook 尚未顯示可確認的結果。工作台會保留這筆紀錄以供核對。";
        if (value.Contains("Timeout", StringComparison.OrdinalIgnoreCase) || value.Contains("Call log:", StringComparison.Ordinal))
            return "Facebook 畫面未及時載入。這筆留待處理，其他排程可繼續。";
        if (value.Contains("區域必填")) return "缺少物件縣市。請在「房屋資料與照片」填寫縣市並儲存。";
        if (value.Contains("照片不存在")) return "原始照片檔案找不到。請在「房屋資料與照片」補回該張照片。";
        if (value.Contains("database is locked", StringComparison.OrdinalIgnoreCase)) return "資料庫正在儲存另一筆變更。請稍候。";
        // Text that matches no pattern is shown unchanged.
        return value;
    }
}
public sealed record GroupRow(MyGroup Group, string SuccessRate, string SurvivalRate, string JoinSource);
public sealed record Portal591ItemRow(Portal591InventoryItem Item)
{
    public string Id => Item.Id;
    public string Title => Item.Title;
    /// <summary>
    /// Sale prices are shown in units of 10,000 yuan. The decimal division keeps the fraction, so
    /// 12,345,000 becomes "1,234.5 萬元".
    /// </summary>
    public string Price => Item.Rental
        ? $"{Item.PriceYuan:N0} 元／月"
        : $"{(decimal)Item.PriceYuan / 10000:#,0.####} 萬元";
    /// <summary>
    /// Any state other than Listed or Closing is shown as sold.
    /// </summary>
    public string State => Item.State switch
    {
        Portal591InventoryState.Open => "刊登中",
        Portal591InventoryState.Closed => "關閉中",
        _ => "已成交"
    };
    public override string ToString() => $"{Id} · {Title} · {Price} · {State}";
}

/// <summary>
/// One of the account screen's Facebook places: empty with the shared connect command, or a
/// connected account with its removal command, profile name, picture and status command.
/// </summary>
public sealed record FacebookAccountSlot(int Number, FacebookAccount? Account, ActionCommand Command, string? ProfileName = null,
    System.Windows.Media.Imaging.BitmapImage? Picture = null)
{
    public ActionCommand? StatusCommand { get; init; }
    public string Label => ProfileName ?? Account?.DisplayName ?? $"帳號 {Number}";
}

/// <summary>
/// What the desktop reports to the cloud on each device heartbeat: the device binding, the dashboard
/// summary, the pause and needs-user state, the current activity, the mascot and the day's counts.
/// </summary>
public sealed record Heartbeat(string DeviceId, string Secret, DashboardSummary Summary, bool Paused, string? NeedsUser,
    DateTimeOffset? NeedsUserAt, string Activity, HeartbeatMonster? Monster, HeartbeatStats Stats);

public sealed record HeartbeatMonster(string State, int Level, int Xp, int Badges, bool ReducedMotion, string Color, int TotalPosts);

public sealed record HeartbeatStats(string CurrentActivity, int TodayGroupShares, int JoinedGroups, int SavedProperties, int EnabledProperties);
