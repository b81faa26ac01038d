/*
 * Creates a sale listing on a property portal from the saved property without submitting the same
 * listing twice. The editor's content must hash the same as the stored property. A matching
 * creation plan from history is then reused: a completed plan is only reported, and a submitted
 * plan is re-verified. Otherwise a stale plan is cancelled before a fresh one is prepared,
 * confirmed and run. manualBrowserBusy is raised around the browser work and cleared in finally,
 * where the history is also refreshed.
 */
using System.Linq;
using System.Windows;
using RealtorAuto.Automation;
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

public sealed partial class AppViewModel : Notify, IDisposable
{
    private async Task CreatePortalListingAsync()
    {
        var property = RequiredPortalProperty();
        // Unsaved editor changes make the two hashes differ, so the upload stops instead of
        // sending data that was never stored.
        if (DataJson.Hash(Editor.Build()) != DataJson.Hash(property))
            throw new InvalidOperationException("請先儲存這筆物件再上拋。");
        if (property.Facts.Kind != PropertyKind.Sale) throw new InvalidOperationException("新建上拋目前支援出售物件。");
        var account = Choose591CreationAccount();
        if (account == null) return;
        var identity = new PortalIdentity(PropertyPortal.Sale591, account);
        // A plan counts as the same listing when it is a live creation plan of this property on the
        // same portal account.
        var existing = PortalHistory.FirstOrDefault(plan =>
            plan.CreateNew && plan.State != PortalDraftState.Cancelled &&
            plan.PropertyId == property.Id && plan.Identity == identity);
        if (existing?.State == PortalDraftState.CreationVerified)
        {
            Message = $"已上拋至{existing.PortalLabel}，新編號 {existing.ExternalId}。";
            return;
        }
        manualBrowserBusy = true;
        Changed(nameof(IsRunning));
        try
        {
            var ticket = await cloud.AuthorizeAsync(Store, stop.Token);
            var planner = new PortalCreationBrowser(Store);
            // A recorded submission may already exist on the portal, so it is verified rather than
            // sent again.
            if (existing?.SubmittedAt != null)
            {
                Message = "正在查證上次上拋…";
                existing = await planner.VerifyAsync(existing.Id, stop.Token);
                if (existing.State == PortalDraftState.Cancelled)
                {
                    Message = "已確認網站沒有新增物件，可以重新上拋。";
                    return;
                }
            }
            else
            {
                // Plans with another entrustment, a different photo layout, or preparation older
                // than 30 minutes are dropped. For example, a plan prepared 31 minutes ago is
                // cancelled and rebuilt.
                if (existing != null &&
                    (existing.Entrustment != PortalEntrustment.General ||
                     !Equals(existing.PhotoSections?.LayoutIndex, PortalPhotoSections.LayoutForCreation(property)) ||
                     DateTimeOffset.UtcNow - existing.PreparedAt > TimeSpan.FromMinutes(30)))
                {
                    PortalJournal.Cancel(existing.Id);
                    existing = null;
                }
                existing ??= await Task.Run(() => PortalJournal.Prepare(property.Id, identity, PortalEntrustment.General, DateTimeOffset.UtcNow,
                    layoutPhotoIndex: PortalPhotoSections.LayoutForCreation(property), createNew: true), stop.Token);
                if (existing.State == PortalDraftState.Prepared) existing = PortalJournal.Confirm(existing.Id, DateTimeOffset.UtcNow);
                existing = await planner.RunAsync(
                    existing.Id,
                    AskPortalUserAsync,
                    message => Message = message,
                    stop.Token);
            }
            Message = $"已存到{existing.PortalLabel}「{existing.CreationDestination}」。";
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested)
        {
            Message = "已結束這次上拋。已有送出紀錄時，請再按一次查看結果。";
        }
        finally
        {
            manualBrowserBusy = false;
            Changed(nameof(IsRunning));
            RefreshPortalHistory();
        }
    }
}

public static class ActionButtonState
{
    public static readonly DependencyProperty IsBusyProperty =
        DependencyProperty.RegisterAttached("IsBusy", typeof(bool), typeof(ActionButtonState), new PropertyMetadata(false));

    public static bool GetIsBusy(DependencyObject element) => (bool)element.GetValue(IsBusyProperty);
    public static void SetIsBusy(DependencyObject element, bool value) => element.SetValue(IsBusyProperty, value);
}
