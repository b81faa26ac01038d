/*
 * Runs a one-second clock: while the view is loaded, each tick passes the current UTC time to the
 * bound AppViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace RealtorAuto.Desktop.Views;

public partial class DashboardView : UserControl
{
    private readonly DispatcherTimer clock = new() { Interval = TimeSpan.FromSeconds(1) };

    public DashboardView()
    {
        InitializeComponent();
        clock.Tick += (_, _) => UpdateClock();
        Loaded += (_, _) =>
        {
            // Refreshes right away so the clock does not wait a full second. Unloaded stops the
            // timer again.
            UpdateClock();
            clock.Start();
        };
        Unloaded += (_, _) => clock.Stop();
    }

    private void UpdateClock()
    {
        // Ticks do nothing while DataContext is not an AppViewModel.
        if (DataContext is AppViewModel model) model.RefreshDashboardClock(DateTimeOffset.UtcNow);
    }
}
