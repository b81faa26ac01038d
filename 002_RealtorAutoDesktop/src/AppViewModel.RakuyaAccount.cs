/*
 * Manages the listing-site account, its full inventory and the duplicate comparison for the
 * selected local property. The connect command signs in through a browser window and binds an
 * alias to a member email the user has confirmed. The read command loads that account's inventory
 * snapshot into lastRakuyaRead and the item rows. CompareRakuyaProperty matches the saved property
 * against that snapshot and records a hash of the inputs. RakuyaClosedIdForPreview and
 * UseRakuyaClosedId require that hash to still match before a chosen closed id is copied into
 * PortalExistingId, and copiedRakuyaId then pins the alias, property, snapshot and id so later
 * drift can be detected.
 */
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using RealtorAuto.Automation;
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

public sealed partial class AppViewModel : Notify, IDisposable
{
    /// <summary>
    /// Drops everything derived from an inventory read, including the selection, original readback,
    /// stored snapshot, comparison and rows, so nothing from an earlier read or account stays on
    /// screen.
    /// </summary>
    private void ClearRakuyaInventory()
    {
        SelectedRakuyaItem = null;
        ClearRakuyaOriginal();
        lastRakuyaRead = null;
        ClearRakuyaComparison();
        PortalRakuyaItems.Clear();
        PortalRakuyaStatus = "請核對平台與樂屋帳號代稱；已連接過的同一代稱可以直接讀取完整清單。";
    }

    /// <summary>
    /// An email mismatch between the bound account and the snapshot is an error. A platform or
    /// alias switch since the read began is not an error: it returns false without touching any
    /// state. Aliases are compared against the trimmed, lower-cased PortalAccount, so " Shop " only
    /// matches an alias stored as "shop".
    /// </summary>
    public bool ShowRakuyaInventory(
        PortalRakuyaAccount account,
        PortalRakuyaInventorySnapshot snapshot,
        DateTimeOffset at)
    {
        if (account.Email != snapshot.Email)
        {
            throw new InvalidOperationException("樂屋清單的會員 Email 與已連接帳號不同，請重新核對。");
        }
        if (PortalTarget != PropertyPortal.Rakuya ||
            PortalAccount.Trim().ToLowerInvariant() != account.Alias)
        {
            return false;
        }
        // The original readback and comparison were built from the previous snapshot, so they are
        // cleared before the new one is stored.
        ClearRakuyaOriginal();
        ClearRakuyaComparison();
        // The alias is stored with the snapshot so RakuyaComparisonInput can refuse to compare
        // against a list read for another alias.
        lastRakuyaRead = (account.Alias, at, snapshot);
        Replace(
            PortalRakuyaItems,
            snapshot.Items.Select(i => new PortalRakuyaItemRow(i)));
        // The read time is shown converted to TaiwanClock.Zone, while the stored value keeps its
        // original offset.
        PortalRakuyaStatus = Message =
            $"已讀完並核對「{account.Alias}」的 {snapshot.Items.Length} 筆樂屋物件（{TimeZoneInfo.ConvertTime(at, TaiwanClock.Zone):HH:mm}），點數 {snapshot.Points}。沒有匯入、刊登、關閉、刪除或扣點。";
        return true;
    }

    /// <summary>
    /// Returns the stored property rather than the editor's state and refuses while the two differ
    /// by JSON hash, so a comparison always describes what is saved. Every precondition failure
    /// throws InvalidOperationException, which RefreshRakuyaComparison treats as "the comparison no
    /// longer holds".
    /// </summary>
    private (PropertyDraft Property, PortalRakuyaInventorySnapshot Snapshot) RakuyaComparisonInput()
    {
        var alias = RequireRakuyaAlias();
        var property = RequiredPortalProperty();
        var saved = Store.GetProperty(property.Id);
        if (lastRakuyaRead is not { } read || read.Alias != alias)
        {
            throw new InvalidOperationException(
                "請先用這個代稱讀取樂屋完整清單，再比對本機物件。");
        }
        if (DataJson.Hash(Editor.Build()) != DataJson.Hash(saved))
        {
            throw new InvalidOperationException(
                "房屋資料有尚未儲存的修改，請先儲存草稿再比對。");
        }
        return (saved, read.Snapshot);
    }

    /// <summary>
    /// The fingerprint covers the property and the trimmed existing-id field. Editing either one
    /// invalidates a comparison, but adding or removing spaces around the id does not.
    /// </summary>
    private string RakuyaComparisonHash(PropertyDraft property) =>
        DataJson.Hash(new { property, existingId = PortalExistingId.Trim() });

    /// <summary>
    /// The field check is always refreshed first. After that, the method only acts when a
    /// comparison or a copied id exists. A copied id is revalidated and cleared on failure.
    /// Otherwise the inputs are rehashed and the comparison is kept only when the hash still
    /// matches.
    /// </summary>
    private void RefreshRakuyaComparison()
    {
        RefreshRakuyaFieldCheck();
        if (lastRakuyaComparisonHash is null && copiedRakuyaId is null)
        {
            return;
        }
        if (copiedRakuyaId is not null)
        {
            try
            {
                ValidateRakuyaPreviewId();
            }
            catch (Exception exception) when (exception is InvalidOperationException or
                ArgumentException or InvalidDataException)
            {
                // Only the three expected failure types clear the comparison; any other exception
                // propagates to the caller.
                ClearRakuyaComparison();
            }
            return;
        }
        // Inputs that can no longer be built fall through the empty catch to the same clear as
        // changed inputs.
        try
        {
            var input = RakuyaComparisonInput();
            if (RakuyaComparisonHash(input.Property) == lastRakuyaComparisonHash)
            {
                return;
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or
            ArgumentException or InvalidDataException)
        {
        }
        ClearRakuyaComparison();
    }

    /// <summary>
    /// Clearing first means a failed comparison never leaves old candidates on screen. The hash is
    /// stored only after the candidates are filled in, so a throw leaves lastRakuyaComparisonHash
    /// null. The exception is rethrown after the status is set, so the caller still receives it.
    /// </summary>
    public void CompareRakuyaProperty()
    {
        ClearRakuyaComparison();
        try
        {
            var input = RakuyaComparisonInput();
            var property = input.Property;
            var snapshot = input.Snapshot;
            var review = PortalRakuyaDuplicateReview.Compare(
                property.Facts,
                snapshot,
                PortalExistingId);
            Replace(
                PortalRakuyaCandidates,
                review.Candidates.Select(c => new PortalRakuyaCandidateRow(c)));
            // The rows have just been replaced, so any earlier selection would point at a row that
            // is gone.
            SelectedRakuyaCandidate = null;
            lastRakuyaComparisonHash = RakuyaComparisonHash(property);
            ComparisonRakuyaStatus = Message = review.Summary + " 這一步沒有更動網站或建立副本。";
        }
        catch (Exception exception)
        {
            ComparisonRakuyaStatus = PlainMessage.ForUser(exception.Message);
            throw;
        }
    }

    /// <summary>
    /// Rebuilds the inputs and requires them to hash to the value saved at comparison time, plus a
    /// selected candidate row. PortalRakuyaDuplicateReview.ClosedIdForPreview then makes the final
    /// decision from the facts, the snapshot, the current existing id and the selected row's id.
    /// </summary>
    public string RakuyaClosedIdForPreview()
    {
        var input = RakuyaComparisonInput();
        var property = input.Property;
        var snapshot = input.Snapshot;
        if (lastRakuyaComparisonHash != RakuyaComparisonHash(property))
        {
            throw new InvalidOperationException(
                "本機物件、原編號或樂屋清單已改變，請重新比對。");
        }
        var row = SelectedRakuyaCandidate ??
            throw new InvalidOperationException("請先從這次比對結果選取一筆已核對的停售關閉物件。");
        return PortalRakuyaDuplicateReview.ClosedIdForPreview(
            property.Facts,
            snapshot,
            PortalExistingId,
            row.Id);
    }

    public void UseRakuyaClosedId()
    {
        // Getting the id first runs every comparison check. The inputs are then rebuilt to capture
        // the hashes that pin the copy.
        var closedId = RakuyaClosedIdForPreview();
        var input = RakuyaComparisonInput();
        var property = input.Property;
        var snapshot = input.Snapshot;
        var alias = RequireRakuyaAlias();
        PortalExistingId = closedId;
        // These four values must all still hold later: the same alias, saved property, snapshot
        // and the id left in the field.
        copiedRakuyaId = (
            alias,
            DataJson.Hash(property),
            DataJson.Hash(snapshot),
            closedId);
        // copiedRakuyaId is assigned directly, so PortalRakuyaIdStatus bindings are notified
        // explicitly.
        Changed(nameof(PortalRakuyaIdStatus));
        ComparisonRakuyaStatus = Message =
            "已把樂屋原關閉編號 " + closedId +
            " 帶入本機預覽欄；沒有更動網站、關閉原刊登或建立副本。";
    }

    /// <summary>
    /// Does nothing when no id was copied. Otherwise it throws if the alias, saved property,
    /// snapshot or the current existing-id field differ from their values at copy time; for
    /// example, retyping the id field to any other value fails the last check. It then reruns
    /// ClosedIdForPreview with the copied id as both the existing id and the selected id, ignoring
    /// the result, so any exception for that id propagates.
    /// </summary>
    public void ValidateRakuyaPreviewId()
    {
        if (copiedRakuyaId is not { } copied)
        {
            return;
        }
        var input = RakuyaComparisonInput();
        var property = input.Property;
        var snapshot = input.Snapshot;
        if (copied.Alias != RequireRakuyaAlias() ||
            copied.PropertyHash != DataJson.Hash(property) ||
            copied.SnapshotHash != DataJson.Hash(snapshot) ||
            copied.ClosedId != PortalExistingId)
        {
            throw new InvalidOperationException(
                "帶入的樂屋編號已不符合目前帳號、物件或清單，請重新比對。");
        }
        PortalRakuyaDuplicateReview.ClosedIdForPreview(
            property.Facts,
            snapshot,
            copied.ClosedId,
            copied.ClosedId);
    }

    public void FailRakuyaInventoryRead()
    {
        ClearRakuyaInventory();
    }

    private void InitializeRakuyaCommands()
    {
        InitializeRakuyaOriginalCommands();
        InitializeRakuyaFieldCommands();
        // Any editor input change drops a comparison or copied id at once, before any hash check
        // runs.
        Editor.InputsChanged += () =>
        {
            if (lastRakuyaComparisonHash is not null || copiedRakuyaId is not null)
            {
                ClearRakuyaComparison();
            }
        };
        // The inventory is cleared before sign-in. Nothing is bound until the user confirms the
        // email and a second member read succeeds, so every early return or exception keeps the
        // prior binding.
        ConnectRakuyaCommand = Command(async () =>
        {
            try
            {
                var alias = RequireRakuyaAlias();
                // A previously bound email, if there is one, is handed to the first member read.
                var prior = RakuyaAccounts.Find(alias);
                ClearRakuyaInventory();
                await cloud.AuthorizeAsync(Store, stop.Token);
                // manualBrowserBusy is a plain field, so IsRunning is notified each time it flips;
                // the finally block always resets it.
                manualBrowserBusy = true;
                Changed(nameof(IsRunning));
                PortalRakuyaStatus = Message =
                    "正在開啟這個代稱專用的樂屋登入視窗…";
                // await using disposes the browser session when the try block is left, before the
                // catch and finally run.
                await using var session = await PortalRakuyaSession.OpenSignInAsync(
                    Store,
                    alias,
                    stop.Token);
                var member = await PortalRakuyaSignInWindow.WaitAsync(
                    Application.Current.MainWindow,
                    (report, token) => session.ReadMemberAsync(
                        prior?.Email,
                        token,
                        report,
                        PortalRakuyaSignInWindow.Limit),
                    text => PortalRakuyaStatus = Message = text,
                    stop.Token);
                // A null member means the sign-in window ended without a member, and the return
                // happens before Bind.
                if (member is null)
                {
                    PortalRakuyaStatus = Message =
                        "本次樂屋連接已取消，原連接保留。";
                    return;
                }

                // GetValueOrDefault turns a dialog closed without a result into false, which is
                // treated as not confirmed.
                var ownerConfirmed = new Portal591PromptWindow(
                        "確認要連接的樂屋帳號",
                        $"帳號代稱：{alias}\n\n樂屋會員首頁實際顯示的 Email：\n{member.Email}\n\n請確認是你的帳號。只保存本機登入與 Email 對應，不會刊登、關閉、刪除或扣點。",
                        "是我的樂屋帳號，確認連接",
                        stop.Token)
                    { Owner = Application.Current.MainWindow }
                    .ShowDialog()
                    .GetValueOrDefault();
                if (!ownerConfirmed)
                {
                    PortalRakuyaStatus = Message =
                        "未確認樂屋帳號，原連接保留。";
                    return;
                }

                // Reads the member again with the confirmed email. Its return value is unused, so
                // only an exception from it matters.
                await session.ReadMemberAsync(
                    member.Email,
                    stop.Token,
                    text => PortalRakuyaStatus = Message = text);
                // The awaits above can take a long time, so cancellation is checked and the
                // platform and alias are rechecked. This keeps a binding from being saved under a
                // view the user has already left.
                stop.Token.ThrowIfCancellationRequested();
                if (PortalTarget != PropertyPortal.Rakuya ||
                    PortalAccount.Trim().ToLowerInvariant() != alias)
                {
                    throw new InvalidOperationException(
                        "平台或帳號代稱已切換，這次未儲存連接，請重新核對。");
                }
                RakuyaAccounts.Bind(
                    alias,
                    member.Email,
                    DateTimeOffset.UtcNow,
                    session.UsesInstalledChrome);
                PortalRakuyaStatus = Message =
                    "已連接「" + alias + "」的樂屋帳號。可以按「讀取樂屋全部物件」查看清單。";
            }
            catch (Exception exception)
            {
                PortalRakuyaStatus = "樂屋連接未完成：" + PlainMessage.ForUser(
                    exception.Message);
                throw;
            }
            finally
            {
                manualBrowserBusy = false;
                Changed(nameof(IsRunning));
            }
        });

        // Clears before anything else, so any failure leaves an empty list. Reading needs an
        // existing binding, whose email is passed to the inventory read. The receipt is saved
        // before the result is displayed, so a read is kept even when the view has switched.
        ReadRakuyaInventoryCommand = Command(async () =>
        {
            ClearRakuyaInventory();
            try
            {
                var alias = RequireRakuyaAlias();
                var account = RakuyaAccounts.Find(alias) ??
                    throw new InvalidOperationException(
                        "這個代稱還沒連接樂屋，請先按「連接或重新登入樂屋」。");
                await cloud.AuthorizeAsync(Store, stop.Token);
                manualBrowserBusy = true;
                Changed(nameof(IsRunning));
                PortalRakuyaStatus = Message =
                    "正在核對樂屋帳號，逐頁讀取三區物件…";
                await using var session = await PortalRakuyaSession.OpenAsync(
                    Store,
                    alias,
                    stop.Token);
                var result = await PortalRakuyaReadReceipt.ReadClosedAsync(
                    session,
                    () => session.ReadInventoryAsync(
                        account.Email,
                        text => PortalRakuyaStatus = Message = text,
                        stop.Token),
                    stop.Token);
                var at = DateTimeOffset.UtcNow;
                // The folder is named by the alias's hash rather than the alias text.
                var receiptFolder = Path.Combine(
                    Store.Workspace,
                    "portal-inventory",
                    "rakuya",
                    DataJson.Hash(alias));
                Directory.CreateDirectory(receiptFolder);
                await PortalRakuyaReadReceipt.SaveAsync(
                    receiptFolder,
                    alias,
                    result,
                    at,
                    stop.Token);
                // Cancellation is checked after the receipt is written and before anything is
                // shown.
                stop.Token.ThrowIfCancellationRequested();
                if (!ShowRakuyaInventory(account, result, at))
                {
                    Message = "「" + alias +
                        "」的樂屋清單已讀取並留存。你已切換平台或帳號，這裡不顯示舊帳號資料。";
                }
            }
            catch (Exception exception)
            {
                // Clears again on any failure, including the email-mismatch throw from
                // ShowRakuyaInventory.
                FailRakuyaInventoryRead();
                PortalRakuyaStatus = "這次樂屋清單未讀完：" + PlainMessage.ForUser(
                    exception.Message);
                throw;
            }
            finally
            {
                manualBrowserBusy = false;
                Changed(nameof(IsRunning));
            }
        });
        // The compare and copy steps are synchronous, so these wrappers return an already
        // completed task.
        CompareRakuyaPropertyCommand = Command(() =>
        {
            CompareRakuyaProperty();
            return Task.CompletedTask;
        });
        UseRakuyaClosedIdCommand = Command(() =>
        {
            UseRakuyaClosedId();
            return Task.CompletedTask;
        });
    }
}
