/*
 * Finds the update address in the REALTORAUTO_UPDATE_URL environment variable, or else in
 * updates.json beside the executable. It wraps that address in a SignedUpdateSource using the
 * public key embedded in the assembly, then checks for a release through Velopack and optionally
 * downloads it. Restart applies only an update that a previous CheckAsync has downloaded.
 */
using System.IO;
using System.Text.Json;
using Velopack;

namespace RealtorAuto.Desktop;

/// <summary>檢查、下載並套用 Windows 自動更新。</summary>
public sealed class UpdateService
{
    private UpdateManager? manager;
    private UpdateInfo? pending;
    public bool Ready { get; private set; }
    public bool LastCheckSucceeded { get; private set; }

    public async Task<string> CheckAsync(Action<string>? progress = null, Action<string?>? found = null,
        bool download = true)
    {
        // Reset first so an early return or exception leaves both flags false.
        Ready = false; LastCheckSucceeded = false;
        var url = Environment.GetEnvironmentVariable("REALTORAUTO_UPDATE_URL");
        var config = Path.Combine(AppContext.BaseDirectory, "updates.json");
        if (string.IsNullOrWhiteSpace(url) && File.Exists(config))
        {
            using var doc = JsonDocument.Parse(await File.ReadAllTextAsync(config));
            // GetProperty throws if the file has no "url" property.
            url = doc.RootElement.GetProperty("url").GetString();
        }
        if (string.IsNullOrWhiteSpace(url)) return "尚未設定新版下載網址，請聯絡管理人員。";
        await using var key = typeof(UpdateService).Assembly.GetManifestResourceStream("RealtorAuto.Desktop.UpdatePublicKey.pem")
            ?? throw new InvalidOperationException("這個版本缺少更新檔的驗證資料，請聯絡管理人員。");
        using var keyReader = new StreamReader(key);
        var source = new SignedUpdateSource(url, await keyReader.ReadToEndAsync());
        manager = new UpdateManager(source);
        // An uninstalled run returns here with LastCheckSucceeded still false.
        if (!manager.IsInstalled) return "目前是測試執行版本；安裝正式程式後才能使用自動更新。";
        pending = await manager.CheckForUpdatesAsync();
        // found receives null when there is no newer release.
        found?.Invoke(pending?.TargetFullRelease.Version.ToString());
        if (pending is null) { LastCheckSucceeded = true; return "目前已是最新版本。"; }
        if (!download) { LastCheckSucceeded = true; return $"有新版 {pending.TargetFullRelease.Version}，請按「檢查並下載新版」。"; }
        progress?.Invoke("找到新版，正在下載並檢查檔案，請稍候…");
        await manager.DownloadUpdatesAsync(pending); Ready = true;
        LastCheckSucceeded = true;
        return "新版已下載並檢查完成，請按「重新開啟並更新程式」。";
    }
    public void Restart()
    {
        if (!Ready || manager is null || pending is null)
            throw new InvalidOperationException("目前沒有已下載的新版。請先按「檢查並下載新版」。");
        manager.ApplyUpdatesAndRestart(pending.TargetFullRelease);
    }
}
