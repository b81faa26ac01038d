/*
 * Repoints the user's Desktop and Start menu shortcuts to the icon for the running version. It
 * does this only when running from the installed current folder and when that version's icon file
 * exists. It works through the WScript.Shell COM object. It changes only shortcuts that target the
 * installed executable with no arguments and skips ones that already use the icon. If any shortcut
 * changed, it tells the shell to refresh icons. COM, IO and access errors are ignored, and every
 * COM object it creates is released.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace RealtorAuto.Desktop;

/// <summary>將已知的使用者捷徑改指向目前已安裝版本的圖示，讓桌面與開始功能表使用同一個貼文怪獸圖示。</summary>
internal static class DesktopShortcutIcon
{
    /// <summary>
    /// Limits the shell32 lookup to System32.
    /// </summary>
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("shell32.dll", ExactSpelling = true)]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    public static void Refresh()
    {
        var current = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RealtorAuto", "current", "RealtorAuto.exe");
        // Any other location, such as a build output folder, leaves the shortcuts alone.
        if (!string.Equals(Environment.ProcessPath, current, StringComparison.OrdinalIgnoreCase)) return;
        // Drops the build suffix, so "1.4.2+abc123" selects Assets\App-1.4.2.ico.
        var version = typeof(DesktopShortcutIcon).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!
            .InformationalVersion.Split('+')[0];
        var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "App-" + version + ".ico");
        if (!File.Exists(icon)) return;

        dynamic? shell = null;
        var changed = false;
        try
        {
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type is null) return;
            shell = Activator.CreateInstance(type);
            if (shell is null) return;
            foreach (var special in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs })
            {
                var path = Path.Combine(Environment.GetFolderPath(special), "貼文怪獸.lnk");
                if (!File.Exists(path)) continue;
                dynamic? shortcut = null;
                try
                {
                    shortcut = shell.CreateShortcut(path);
                    var target = (string)shortcut.TargetPath;
                    // Shortcuts aimed elsewhere or carrying arguments belong to other setups and
                    // are kept as they are.
                    if (!string.Equals(target, current, StringComparison.OrdinalIgnoreCase)
                        || !string.IsNullOrWhiteSpace((string)shortcut.Arguments))
                    {
                        continue;
                    }
                    // ",0" selects the first icon in the .ico file, which is also the form used to
                    // compare with the stored location.
                    var expectedIcon = icon + ",0";
                    if (string.Equals((string)shortcut.IconLocation, expectedIcon, StringComparison.OrdinalIgnoreCase)) continue;
                    shortcut.IconLocation = expectedIcon;
                    shortcut.Save();
                    changed = true;
                }
                finally { if (shortcut is not null && Marshal.IsComObject(shortcut)) Marshal.FinalReleaseComObject(shortcut); }
            }
            // 0x08000000 is SHCNE_ASSOCCHANGED, which makes Explorer drop its cached icons and
            // show the new one.
            if (changed) SHChangeNotify(0x08000000, 0, 0, 0);
        }
        catch (Exception ex) when (ex is COMException or IOException or UnauthorizedAccessException)
        {
        }
        finally { if (shell is not null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell); }
    }
}
