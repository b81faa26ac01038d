/*
 * The main shell swaps four pre-built pages into a single host, starts the view model once the
 * window loads, and intercepts closing. Closing is always cancelled first. If work is still
 * running, the user chooses to keep working, stop and exit, or stay. Exiting stops and disposes
 * the model, then closes again past the guard.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using RealtorAuto.Core;
using RealtorAuto.Desktop.Views;
namespace RealtorAuto.Desktop;
public partial class MainWindow : Window
{
    readonly AppViewModel model;
    readonly Dictionary<string, UserControl> pages = new();
    /// <summary>
    /// closing blocks re-entry while the dialog or the stop is pending; stopped lets the final
    /// Close through.
    /// </summary>
    bool closing, stopped;
    public MainWindow()
    {
        InitializeComponent();
        model = new();
        DataContext = model;
        pages["Dashboard"] = new DashboardView();
        pages["Properties"] = new PropertiesView();
        pages["Groups"] = new GroupsView();
        pages["AccountBrand"] = new AccountBrandView();
        PageHost.Content = pages["Dashboard"];
        Loaded += async (_, _) => await model.InitializeAsync();
        Closing += ClosingSafely;
    }
    async void Navigate(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string key } || !pages.TryGetValue(key, out UserControl? page)) return;
        PageHost.Content = page;
        // The account page reloads its profile cards on every visit.
        if (page is AccountBrandView)
            await model.LoadFacebookProfileCardsAsync();
    }
    async void ClosingSafely(object? sender, CancelEventArgs e)
    {
        if (stopped) return;
        // The close is cancelled before any await, because this async handler returns to WPF at
        // its first await; the real close happens later through Close().
        e.Cancel = true;
        // Closing is ignored while an update is being prepared.
        if (closing || model.PreparingUpdate) return;
        closing = true;
        try
        {
            if (!model.IsStopping && !model.Store.GetWorkerState().Paused)
            {
                CloseWorkWindow dialog = new() { Owner = this };
                dialog.ShowDialog();
                // Keep working only minimizes the window; any choice other than stop-and-exit
                // leaves it open.
                if (dialog.Choice == CloseWorkChoice.KeepWorking) { WindowState = WindowState.Minimized; return; }
                if (dialog.Choice != CloseWorkChoice.StopAndExit) return;
            }
            await model.StopAsync();
            model.Dispose();
            // Set before Close(), so the re-entered handler returns at its first check and the
            // window actually closes.
            stopped = true;
            Close();
        }
        finally { closing = false; }
    }
}
