/*
 * Builds the view model: the workspace Store chosen in the preferences, the saved member sign-in,
 * the bound collections and every command group, then the background worker loop that
 * InitializeAsync starts. The worker loop keeps the property schedules in step, dispatches the due
 * Facebook work through AutomationScheduler, checks due receipts and paused accounts, and runs the
 * day's Marketplace inspection and timeline rotation, one browser user at a time.
 */
using System.Collections.ObjectModel;
using RealtorAuto.Automation;
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

public sealed partial class AppViewModel
{
    public AppViewModel(Func<LocalStore, FacebookAccount, IProgress<string>, CancellationToken, Task<GroupScanResult>> scanAccountGroups)
    {
        this.scanAccountGroups = scanAccountGroups;
        preferences = DesktopPreferences.Load();
        Store = new LocalStore(preferences.Workspace ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RealtorAuto", "data"));
        stop = new(); commands = new(1, 1); fieldSyncGate = new(1, 1); socialCleanupLock = new(1, 1);
        updater = new(); dailyUpdates = new(Store.Workspace, AppVersion); Feedback = new(); Editor = new();
        nextProfileRead = []; catalogRows = []; joinReadbacks = []; firstGroupScans = []; pendingScheduleChecks = [];
        Properties = []; Accounts = []; Intents = []; Tasks = []; PortalHistory = []; PortalUploadHistory = [];
        PortalRakuyaItems = []; PortalRakuyaCandidates = []; PortalRakuyaOriginalRows = []; RakuyaPhotoChoices = [];
        PropertyRows = []; PublishGroups = []; TimelineHistory = []; RecoveryAccounts = []; Portal591FieldRows = []; Portal591Items = [];
        PortalTargets = [new(PropertyPortal.Sale591, "591"), new(PropertyPortal.Rakuya, "樂屋網")];
        PortalEntrustments = [new(PortalEntrustment.General, "一般委託"), new(PortalEntrustment.Exclusive, "專任委託")];
        CatalogRegions = ["全部地區", .. BundledGroupCatalog.Regions];
        CatalogTypes = ["全部類型", .. BundledGroupCatalog.Types];
        catalogName = ""; catalogRegion = CatalogRegions[0]; catalogType = CatalogTypes[0];
        // A saved sign-in is used as it was stored; otherwise the service address from client.json.
        var saved = LocalCredentials.Load(Store.Workspace);
        ServerUrl = saved?.ServerUrl ?? DesktopPreferences.ServiceUrl();
        cloud = new CloudClient(ServerUrl, saved?.Token, saved?.Binding);
        ApplyTheme(preferences.Dark, false);
        RefreshCommand = Command(() => Task.CompletedTask);
        ToggleThemeCommand = Command(ToggleThemeAsync);
        CheckUpdatesCommand = Command(CheckUpdateAsync);
        RestartUpdateCommand = Command(InstallUpdateAsync);
        EnableAllPropertiesCommand = new(ChangeAllPropertyTypesAsync, OnChangeAllPropertyTypesError, commands, stop.Token);
        DisableAllPropertiesCommand = new(MarkChangedAllPropertiesAsSeenAsync, OnMarkChangedPropertiesError, commands, stop.Token);
        InitializeAccountCommands();
        InitializePropertyCommands();
        InitializeFieldCommands();
        InitializeGroupCommands();
        InitializeCatalogCommands();
        InitializeTaskCommands();
        InitializeTimelineCommands();
        InitializeSocialCommands();
        InitializeMarketplaceBudgetCommand();
        InitializePortalCommands();
    }

    /// <summary>
    /// One pass every two seconds while dispatch is allowed. Foreground commands and a running
    /// catalog pass keep the browser, so the pass waits for them; a paused worker or a membership
    /// hold leaves the queue as it is. The scheduler reports each task it takes to the dashboard.
    /// </summary>
    private async Task WorkerLoopAsync()
    {
        var scheduler = new AutomationScheduler(Store, ct => cloud.AuthorizeAsync(Store, ct),
            task => System.Windows.Application.Current.Dispatcher.Invoke(() => SetDashboardPosting(task)),
            count => shareBatchCount = count);
        while (!StopDispatch)
        {
            var now = DateTimeOffset.UtcNow;
            try
            {
                await CheckPausedFacebookWorkAsync(now);
                dispatchWaitingForBrowser = manualBrowserBusy || catalogWorkerBusy || commands.CurrentCount == 0;
                if (!dispatchWaitingForBrowser && !Store.GetWorkerState().Paused && MembershipHold(now) is null
                    && cloud.Member is { Active: true })
                {
                    await ArrangeDuePropertiesAsync();
                    browserBusy = true; Changed(nameof(IsRunning));
                    try
                    {
                        if (!await scheduler.RunOneAsync(stop.Token))
                            await scheduler.CheckDueReceiptsAsync(stop.Token, receipt => BeginSocialExecution(receipt!));
                    }
                    finally
                    {
                        browserBusy = false; Changed(nameof(IsRunning));
                        SetDashboardPosting(null); SetBackgroundWork(null);
                    }
                    await RunMarketplaceInspectionAsync(now);
                    await RunDailyTimelineRotationAsync(now);
                    await RunDailySocialRotationAsync(now);
                }
            }
            catch (OperationCanceledException) when (StopDispatch) { break; }
            catch (BrowserWorkerBusyException) { dispatchWaitingForBrowser = true; }
            catch (AccountVerificationException exception) { Store.SetPaused(true, exception.PauseReason); Message = exception.Message; }
            catch (Exception exception) when (exception is not OperationCanceledException) { Message = PlainMessage.ForUser(exception.Message); }
            RefreshLocal();
            try { await Task.Delay(2_000, stop.Token); }
            catch (OperationCanceledException) when (StopDispatch) { break; }
        }
    }
}
