/*
 * Stores display preferences as JSON under local application data and falls back to defaults when
 * the file is missing, unreadable or malformed. Save writes a temporary file and then moves it
 * over the real one, so a partly written file never replaces the saved preferences. ServiceUrl
 * separately reads the service address from client.json beside the executable.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

/// <summary>桌面程式本機偏好；失敗不可阻斷開機或登入。</summary>
public sealed record DesktopPreferences(string? Workspace = null, bool Dark = false, bool ReducedMotion = false)
{
    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RealtorAuto", "preferences.json");

    public static DesktopPreferences Load()
    {
        try
        {
            return File.Exists(FilePath) ? DataJson.Deserialize<DesktopPreferences>(File.ReadAllText(FilePath)) : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Defaults are no workspace, light theme and motion enabled.
            return new();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, DataJson.Serialize(this));
        File.Move(temp, FilePath, true);
    }

    public static string ServiceUrl()
    {
        using var client = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "client.json")));
        // A missing serviceUrl makes GetProperty throw KeyNotFoundException; a JSON null raises
        // InvalidDataException.
        return client.RootElement.GetProperty("serviceUrl").GetString() ?? throw new InvalidDataException("會員服務網址未設定。");
    }
}
