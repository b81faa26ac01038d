/*
 * Starts the desktop app as a single instance after Velopack's startup hook runs. If the instance
 * gate cannot be created, a warning is shown and the process exits. A process that does not own
 * the gate exits silently. The owner builds the app and the main window and registers a callback
 * that brings the window forward.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Velopack;

namespace RealtorAuto.Desktop;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        VelopackApp.Build().Run();
        DesktopInstanceGate gate;
        try { gate = new DesktopInstanceGate(); }
        catch (Exception error) when (error is UnauthorizedAccessException or WaitHandleCannotBeOpenedException or IOException or InvalidOperationException)
        {
            MessageBox.Show(
                "無法確認貼文怪獸是否已在執行。為避免重複工作，本次不會啟動。\n\n請先查看原本的程式視窗；若已全部關閉仍無法開啟，請重新登入 Windows 後再試。",
                "貼文怪獸 · 無法安全啟動",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }
        using (gate)
        {
            if (!gate.IsOwner) return;
            DesktopShortcutIcon.Refresh();
            var app = new App();
            app.InitializeComponent();
            var window = new MainWindow();
            gate.Listen(() =>
            {
                // Work is posted to the dispatcher, and the last visible owned window, such as an
                // open dialog, is activated ahead of the main window.
                if (app.Dispatcher.HasShutdownStarted) return;
                app.Dispatcher.BeginInvoke(() =>
                {
                    if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
                    var surface = window.OwnedWindows.Cast<Window>().LastOrDefault(w => w.IsVisible) ?? (Window)window;
                    surface.Activate();
                });
            });
            app.Run(window);
        }
    }
}
