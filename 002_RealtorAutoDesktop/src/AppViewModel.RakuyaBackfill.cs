/*
 * Writes a local property back into a closed listing, or checks the result of an earlier attempt.
 * The run path captures the selection, shows a confirmation preview, captures it again, and sends
 * it only if the plan id and content hash are unchanged. The verify path captures with verify set.
 * It then reconciles persistence for plans that reached an update commit, or otherwise inspects
 * the original read-only and stops. CaptureRakuyaBackfillSelection holds the checks both paths
 * share. RunRakuyaBackfillAsync holds manualBrowserBusy for the whole run and refreshes portal
 * history however it ends.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using RealtorAuto.Automation;
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

public sealed partial class AppViewModel
{
    private string rakuyaBackfillStatus =
        "請先選「要改回樂屋的租屋物件」，再選原帳號代稱及「包租收租要委託授權書」的原紀錄。";
    public string RakuyaBackfillStatus
    {
        get => rakuyaBackfillStatus;
        private set => Set(ref rakuyaBackfillStatus, value);
    }

    public ActionCommand RunRakuyaBackfillCommand { get; private set; } = null!;
    public ActionCommand VerifyRakuyaBackfillCommand { get; private set; } = null!;

    private void InitializeRakuyaBackfillCommands()
    {
        RunRakuyaBackfillCommand = Command(
            async () =>
            {
                // This first capture feeds the preview dialog; it is not the plan that gets sent.
                var reviewed = CaptureRakuyaBackfillSelection(false);
                var confirmed = new PortalDraftPreviewWindow(
                    reviewed,
                    includeOverwriteField: false,
                    includeAddress: false,
                    includeRakuyaDiscard: false,
                    saveRenewalAsAuthorized: true)
                {
                    Owner = Application.Current.MainWindow,
                }.ShowDialog().GetValueOrDefault();
                // Closing the dialog without confirming returns before any authorization or
                // browser work.
                if (!confirmed)
                {
                    RakuyaBackfillStatus = Message =
                        "已關閉儲存確認，沒有更動樂屋網站。";
                    return;
                }
                // The selection, editor and 30-minute window can all change while the dialog is
                // open, so everything is checked again. The plan is sent only if its id and
                // ContentHash match what the user reviewed.
                var plan = CaptureRakuyaBackfillSelection(false);
                if (plan.Id != reviewed.Id || plan.ContentHash != reviewed.ContentHash)
                {
                    throw new InvalidOperationException(
                        "核對期間選取的紀錄已改變，請重新核對；沒有送出網站。");
                }
                await RunRakuyaBackfillAsync(plan, false);
            });
        // Verification goes straight to the run without a confirmation dialog.
        VerifyRakuyaBackfillCommand = Command(
            () => RunRakuyaBackfillAsync(CaptureRakuyaBackfillSelection(true), true));
    }

    /// <summary>
    /// Chooses one of three branches: execute, reconcile, or a read-only inspect that reports photo
    /// counts and returns early. Failures are rethrown as InvalidOperationException with the status
    /// text as the message and the original as the inner exception.
    /// </summary>
    private async Task RunRakuyaBackfillAsync(PortalDraftPlan plan, bool verify)
    {
        manualBrowserBusy = true;
        Changed(nameof(IsRunning));
        try
        {
            // Each progress line updates both the backfill status and the shared Message.
            void Report(string text) =>
                RakuyaBackfillStatus = Message = text;
            Report(verify
                ? "正在唯讀查看原編號的上次結果，不會重新填寫或儲存…"
                : "正在核對原帳號及關閉物件，尚未開始填寫…");
            await cloud.AuthorizeAsync(Store, stop.Token);
            PortalDraftPlan done;
            if (!verify)
            {
                done = await new PortalRakuyaDriver(Store).ExecuteAsync(
                    plan.Id,
                    Report,
                    stop.Token);
            }
            else if (plan.RakuyaSteps?.Any(
                    step => step.Request.Kind == PortalRakuyaStepKind.Save) == true)
            {
                var session = await PortalRakuyaSession.OpenAsync(
                    Store,
                    plan.Identity.AccountId,
                    stop.Token);
                done = await new PortalRakuyaPersistenceRead(Store).ReconcileAsync(
                    plan.Id,
                    session,
                    Report,
                    stop.Token);
            }
            else
            {
                // Plans that never reached an update commit have no save to reconcile, so only the
                // original listing is reread.
                var original = await new PortalRakuyaDriver(Store).InspectAsync(
                    plan.Id,
                    Report,
                    stop.Token);
                Report(
                    $"已重新讀取原關閉物件：房屋照片{original.Editor.PhotoUrls.Length}張、" +
                    $"格局圖{original.Editor.LayoutPhotoUrls.Length}張，唯讀結果已保留。" +
                    "本次沒有儲存紀錄，仍待查證，沒有重送或標記完成。");
                return;
            }
            // A plan that is not Saved shows its Error, or a generic message when Error is null.
            RakuyaBackfillStatus = Message = done.State == PortalDraftState.ClosedVerified
                ? $"已查證存回樂屋原編號{done.ExternalId}，仍為停售關閉；兩次重新開啟均核對全部{done.Photos.Length}張照片、欄位與順序，點數未變。"
                : done.Error ?? "網站尚未確認儲存結果，請查看原紀錄。";
        }
        catch (Exception exception)
        {
            var reason = PlainMessage.ForUser(exception.Message);
            RakuyaBackfillStatus =
                $"「{plan.Facts.Title}」尚未完成：{reason}。請先查看上次結果，不要重送。";
            throw new InvalidOperationException(RakuyaBackfillStatus, exception);
        }
        finally
        {
            manualBrowserBusy = false;
            Changed(nameof(IsRunning));
            // Runs even after a failure so journal state changed by the driver shows in the
            // history.
            RefreshPortalHistory();
        }
    }

    /// <summary>
    /// Loads the plan fresh from PortalJournal by the selected row's id. The plan must match the
    /// selected property, the portal and alias, a normalized existing id, and the connected member
    /// email. Its review and photo sections must also pass their own checks. Verify mode accepts
    /// only started, unconfirmed plans; run mode accepts only untouched Planned plans with no
    /// unsaved edits and a fresh preview.
    /// </summary>
    public PortalDraftPlan CaptureRakuyaBackfillSelection(bool verify)
    {
        var selected = SelectedPortalPlan ??
            throw new InvalidOperationException(
                "請先在下方選取這筆樂屋的完整回填紀錄。");
        var plan = PortalJournal.Get(selected.Id);
        var account = RequireRakuyaAlias();
        if (SelectedProperty?.Id != plan.PropertyId ||
            plan.Identity != new PortalIdentity(PropertyPortal.Rakuya, account) ||
            plan.ExistingId is null ||
            PortalExistingId.Trim().ToLowerInvariant() != plan.ExistingId ||
            plan.RakuyaReview is null ||
            plan.PhotoSections is null)
        {
            throw new InvalidOperationException(
                "目前物件、樂屋帳號或原編號與這份紀錄不同，請選回原物件及原帳號。");
        }
        var connected = RakuyaAccounts.Find(account) ??
            throw new InvalidOperationException("請先連接這份紀錄使用的樂屋帳號。");
        if (connected.Email != plan.RakuyaReview.MemberEmail)
        {
            throw new InvalidOperationException(
                "目前連接的樂屋會員與原預覽不同，請先核對帳號。");
        }
        plan.RakuyaReview.Verify();
        // The photo sections are checked against the plan's own photo count.
        plan.PhotoSections.Validate(plan.Photos.Length, PropertyPortal.Rakuya);
        if (verify)
        {
            // Accepts a plan only in Publishing or CheckFailed that has been submitted and whose
            // ExternalId equals ExistingId, meaning it was started against the original listing.
            if (plan.State is not (PortalDraftState.Submitted or PortalDraftState.NeedsReview) ||
                plan.SubmittedAt is null || plan.ExternalId != plan.ExistingId)
            {
                throw new InvalidOperationException(
                    "這個入口只查看已開始但尚未確認的原紀錄，不重新填寫或儲存。");
            }
            if (plan.RakuyaSteps?.Any(
                    step => step.Request.Kind == PortalRakuyaStepKind.Save) == true)
            {
                // Called only for plans whose steps include an update commit, with the current
                // time.
                PortalJournal.RakuyaPersistenceTarget(
                    plan.Id,
                    DateTimeOffset.UtcNow);
            }
            return plan;
        }
        // A plan that has been submitted, or has left Planned, can never be sent a second time
        // from here.
        if (plan.State != PortalDraftState.Prepared || plan.SubmittedAt is not null)
        {
            throw new InvalidOperationException(
                "請先核對完整預覽；已開始的紀錄只能查看上次結果，不能再次送出。");
        }
        if (DataJson.Hash(Editor.Build()) != DataJson.Hash(Store.GetProperty(plan.PropertyId)))
        {
            throw new InvalidOperationException(
                "物件有尚未儲存的修改，請先儲存草稿並重新建立完整預覽。");
        }
        // The layout index is compared only when the review does not preserve the original.
        if (SelectedPortalEntrustment != plan.Entrustment ||
            (!plan.RakuyaReview.PreserveOriginal &&
                RakuyaLayoutIndexForPreview() != plan.PhotoSections.LayoutIndex))
        {
            throw new InvalidOperationException(
                "委託種類或格局圖選擇已與預覽不同，請重新核對。");
        }
        var now = DateTimeOffset.UtcNow;
        // The preview and the site check must each be at most 30 minutes old, and neither may lie
        // in the future. For example, a preview prepared at 10:00 passes at 10:30 and fails at
        // 10:31, because only more than 30 minutes rejects.
        if (now < plan.PreparedAt || now - plan.PreparedAt > TimeSpan.FromMinutes(30) ||
            now < plan.RakuyaReview.CheckedAt ||
            now - plan.RakuyaReview.CheckedAt > TimeSpan.FromMinutes(30))
        {
            throw new InvalidOperationException(
                "完整預覽或原網站核對已超過30分鐘，請重新讀取並建立完整預覽。");
        }
        return plan;
    }
}
