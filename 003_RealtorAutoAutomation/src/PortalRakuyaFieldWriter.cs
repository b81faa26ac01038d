/*
 * Fills one reviewed value into the open listing editor and proves that only that value and the
 * fields listed as its dependents changed. ApplyAsync drives the flow: it checks the plan and
 * account, lets Control find and validate one element and its kind, snapshots the editor, journals
 * the step, acts, snapshots again, and lets RequireChanges compare the two snapshots against the
 * keys from Effects. The local Verify check runs between steps and rechecks cancellation, the
 * session and the editor URL. A failure after the step is journaled flags the plan for review.
 */
using Microsoft.Playwright;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

/// <summary>
/// Applies one cataloged Rakuya value to the current exact session editor.
/// Navigation, save, material preparation, and a second write are deliberately
/// outside this primitive. It never clicks save/publish/draft or issues HTTP.
/// </summary>
internal sealed class PortalRakuyaFieldWriter
{
    /// <summary>
    /// Keys written as single text inputs found by id; Supports accepts any value for them.
    /// </summary>
    private static readonly string[] TextKeys = [
        "hname", "entrustDueDateY", "entrustDueDateM", "entrustDueDateD",
        "addr_lane", "addr_alley", "addr_num", "addr_fork", "totalsize",
        "mainsize", "subsize", "sharesize", "othersize", "basesize", "floors",
        "floors_multi", "floors_max", "surfloors", "layoutAdditionDesc",
        "listprice", "securityfee", "manageDesc", "buildDateY", "buildDateM",
        "buildDateD", "contact_name", "tel2", "tel1", "email"];

    /// <summary>
    /// Keys written as select elements found by id; the option must match by value and also by the
    /// reviewed ".label" text.
    /// </summary>
    private static readonly string[] SelectKeys = [
        "typecode", "selectPropertyUsecode", "bedrooms", "livingrooms",
        "bathrooms", "chamber", "balcony", "kitchen", "manage", "direction",
        "service_fee"];

    private readonly LocalStore store;
    private readonly TimeProvider time;

    /// <summary>
    /// The clock can be injected for timestamps; null falls back to the system clock.
    /// </summary>
    public PortalRakuyaFieldWriter(LocalStore store, TimeProvider? clock = null)
    {
        this.store = store;
        time = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Used by Control and by callers: description and the listed keys take any value, while the
    /// other keys accept only fixed values, e.g. floors_type only "S" or "M" and parkings only "0".
    /// </summary>
    internal static bool Supports(string key, string value) =>
        key is "description" ||
        TextKeys.Contains(key, StringComparer.Ordinal) ||
        SelectKeys.Contains(key, StringComparer.Ordinal) ||
        ((key is "is_size_including_parkings" or "is_price_including_parkings") && value == "0") ||
        (key == "floors_type" && value is "S" or "M") ||
        (key == "is_community" && value == "0") ||
        (key == "parkings" && value == "0") ||
        (key == "isOwnerContact" && value == "1") ||
        (key == "ageMode" && value == "completionDate");

    /// <summary>
    /// Every refusal raises this same exception with a fixed message, so the message does not say
    /// which check failed.
    /// </summary>
    private static InvalidOperationException Stop() =>
        new("樂屋這個欄位、選項或相依資料尚未核對，已停止；請查看原紀錄，不要重複操作。");

    /// <summary>
    /// Zero or several matches stop the write rather than act on an arbitrary element; the match
    /// must also be visible and enabled.
    /// </summary>
    private static async Task<ILocator> One(ILocator locator)
    {
        if (await locator.CountAsync() != 1 || !await locator.IsVisibleAsync() || !await locator.IsEnabledAsync()) throw Stop();
        return locator;
    }

    /// <summary>
    /// Returns the element plus a kind string that ApplyAsync's switch dispatches on; all these
    /// checks happen before any snapshot or journal entry.
    /// </summary>
    private static async Task<(ILocator Locator, string Kind)> Control(
        IPage page, string key, string value,
        Dictionary<string, string> expected)
    {
        if (!Supports(key, value)) throw Stop();
        if (key == "description")
        {
            return (await One(page.Locator(".note-editable[contenteditable='true'][role='textbox']")), "description");
        }
        if (TextKeys.Contains(key, StringComparer.Ordinal))
        {
            var locator = await One(page.Locator("input[id='" + key + "'][type='text']"));
            if (!await locator.IsEditableAsync()) throw Stop();
            return (locator, "text");
        }
        if (SelectKeys.Contains(key, StringComparer.Ordinal))
        {
            var select = await One(page.Locator("select[id='" + key + "']"));
            // One browser evaluation returns each option's value, its text with whitespace
            // collapsed, and a disabled flag, e.g. "  Three   rooms " becomes "Three rooms".
            var options = await select.Locator("option").EvaluateAllAsync<string[][]>(
                "es=>es.map(e=>[e.value,(e.textContent||'').replace(/\\s+/g,' ').trim(),e.disabled?'1':'0'])");
            var match = options.Where(o => o[0] == value).ToArray();
            // Exactly one enabled option may carry the value, and its text must equal the reviewed
            // label; a missing label in the expected values also stops the write.
            if (match.Length != 1 || match[0][2] != "0" ||
                !expected.TryGetValue(key + ".label", out var label) || match[0][1] != label) throw Stop();
            return (select, "select");
        }
        // Only unchecking is supported, so the single allowed value "0" maps to the checkbox with
        // this name.
        if (key is "is_size_including_parkings" or "is_price_including_parkings" && value == "0")
        {
            return (await One(page.Locator("input[type='checkbox'][name='" + key + "']")), "checkbox");
        }
        if (key == "floors_type" && value is "S" or "M" ||
            key == "is_community" && value == "0" ||
            key == "parkings" && value == "0" ||
            key == "isOwnerContact" && value == "1")
        {
            // Matching on both name and value picks the one radio button for the reviewed value.
            return (await One(page.Locator("input[type='radio'][name='" + key + "'][value='" + value + "']")), "radio");
        }
        if (key == "ageMode" && value == "completionDate")
        {
            // The age input mode is switched by a link whose visible text must equal the fixed
            // caption below.
            var age = await One(page.Locator("a[id='change_houseage_input_type_1_2'].display-desktop"));
            if ((await age.InnerTextAsync()).Trim() != "改以建築完工日期輸入") throw Stop();
            return (age, "age");
        }
        throw Stop();
    }

    /// <summary>
    /// Keys allowed to differ between snapshots: the key, its label, and the dependents listed per
    /// key, e.g. "manage" also lets securityfee and manageDesc change.
    /// </summary>
    private static HashSet<string> Effects(string key)
    {
        var names = new HashSet<string>(StringComparer.Ordinal) { key, key + ".label" };
        names.UnionWith(key switch
        {
            "ageMode" => ["findate", "findateUnknow", "findate_months", "buildDateY", "buildDateM", "buildDateD"],
            "floors_type" => ["floors", "floors_multi", "floors_max", "floors.enabled", "floors_multi.enabled", "floors_max.enabled"],
            "is_community" => ["community", "community.label"],
            "manage" => ["securityfee", "manageDesc"],
            "parkings" => ["reg_garagesize", "parkings_sellprice", "garage", "parkings_kind", "parkings_kind.label", "is_sharesize_including_parkings", "is_size_including_parkings", "is_price_including_parkings"],
            _ => []
        });
        return names;
    }

    private static void RequireChanges(
        PortalRakuyaStepReadback before, PortalRakuyaStepReadback after,
        string key, Dictionary<string, string> expected)
    {
        // ApplyAsync has already ensured expected[key] exists. Both photo URL lists must be
        // unchanged, in the same order.
        if (after.Values.GetValueOrDefault(key) != expected[key] ||
            !after.HousingSourceUrls.SequenceEqual(before.HousingSourceUrls, StringComparer.Ordinal) ||
            !after.LayoutSourceUrls.SequenceEqual(before.LayoutSourceUrls, StringComparer.Ordinal)) throw Stop();
        if (expected.TryGetValue(key + ".label", out var label) &&
            after.Values.GetValueOrDefault(key + ".label") != label) throw Stop();

        var allowed = Effects(key);
        // Any other key that appears, disappears or changes value fails the step; e.g. for
        // "bedrooms" a changed "bathrooms" stops, while a changed "bedrooms.label" is allowed.
        if (before.Values.Keys.Union(after.Values.Keys, StringComparer.Ordinal)
            .Where(k => !allowed.Contains(k))
            .Any(k =>
            {
                var x = before.Values.TryGetValue(k, out var a);
                var y = after.Values.TryGetValue(k, out var z);
                return x != y || a != z;
            })) throw Stop();
    }

    /// <summary>
    /// ensureSession, when given, is invoked on every Verify call so a lost session stops the flow
    /// between UI actions.
    /// </summary>
    public async Task<PortalRakuyaStep> ApplyAsync(
        IPage page, Guid planId, string key, string observedMemberEmail,
        CancellationToken ct, Action? ensureSession = null)
    {
        var journal = new PortalDrafts(store);
        PortalRakuyaStep? started = null;
        try
        {
            ct.ThrowIfCancellationRequested();
            var plan = journal.Get(planId);
            // The plan must be reviewed, belong to this portal, have an existing listing id and a
            // review, and its reviewed email must equal both the observed email and the stored
            // account's email. The key must be marked changed and must have an expected value.
            if (plan.State != PortalDraftState.Submitted ||
                plan.Identity.Portal != PropertyPortal.Rakuya ||
                plan.ExistingId is null || plan.RakuyaReview is null ||
                plan.RakuyaReview.MemberEmail != observedMemberEmail ||
                new PortalRakuyaAccounts(store).Find(plan.Identity.AccountId)?.Email != observedMemberEmail ||
                !plan.RakuyaReview.Fields.Any(f => f.Key == key && f.Changed) ||
                !plan.RakuyaReview.ExpectedValues.TryGetValue(key, out var value)) throw Stop();

            void Verify()
            {
                ct.ThrowIfCancellationRequested();
                ensureSession?.Invoke();
                PortalRakuyaEditorReader.RequireUrl(page.Url, plan.ExistingId!);
            }

            Verify();
            // WaitAsync(ct) makes the browser calls cancellable even when the underlying call
            // ignores the token.
            var prepared = await Control(page, key, value, plan.RakuyaReview.ExpectedValues).WaitAsync(ct);

            // Observe the exact live object after the new preconditions are
            // verified, then journal the pre-action truth before invoking UI.
            var began = time.GetUtcNow();
            var current = await PortalRakuyaEditorReader.ReadAsync(
                page, plan.ExistingId!, ct);
            Verify();
            // The readback records when the read began and ended, bracketing the snapshot.
            var before = new PortalRakuyaStepReadback(
                plan.ExistingId!, observedMemberEmail, began,
                time.GetUtcNow(), current.Values,
                current.PhotoUrls, current.LayoutPhotoUrls);
            // Once this entry exists, any later failure flags the plan for review instead of only
            // rethrowing.
            started = journal.BeginRakuyaStep(
                plan.Id, new(PortalRakuyaStepKind.Field, key), before,
                time.GetUtcNow());
            Verify();

            switch (prepared.Kind)
            {
                case "text":
                    await prepared.Locator.FillAsync(value).WaitAsync(ct);
                    break;
                case "description":
                    // Filling the first line replaces the existing content; each later line is
                    // preceded by Shift+Enter and a focus check. For "A\n\nB" this fills "A",
                    // presses Shift+Enter twice, then inserts "B".
                    var lines = value.Split('\n');
                    await prepared.Locator.FillAsync(lines[0]).WaitAsync(ct);
                    foreach (var line in lines.Skip(1))
                    {
                        Verify();
                        await prepared.Locator.PressAsync("Shift+Enter").WaitAsync(ct);
                        Verify();
                        // Typed text must land inside the editor, so the active element must be
                        // the editor or inside it.
                        if (!await prepared.Locator.EvaluateAsync<bool>(
                            "e=>e===document.activeElement||e.contains(document.activeElement)")
                            .WaitAsync(ct)) throw Stop();
                        if (line.Length > 0)
                            await page.Keyboard.InsertTextAsync(line).WaitAsync(ct);
                    }
                    break;
                case "select":
                    await prepared.Locator.SelectOptionAsync(
                        new SelectOptionValue { Value = value }).WaitAsync(ct);
                    break;
                case "radio":
                    // Radios are checked and checkboxes are unchecked through the shared spaced
                    // click helpers, which take the token directly.
                    await FacebookClick.CheckSpacedAsync(prepared.Locator, null, ct);
                    break;
                case "checkbox":
                    await FacebookClick.UncheckSpacedAsync(prepared.Locator, ct);
                    break;
                case "age":
                    await FacebookClick.ClickSpacedAsync(prepared.Locator, null, ct);
                    break;
                default:
                    throw Stop();
            }

            Verify();
            var afterStart = time.GetUtcNow();
            var afterSnapshot = await PortalRakuyaEditorReader.ReadAsync(
                page, plan.ExistingId!, ct);
            Verify();
            var after = new PortalRakuyaStepReadback(
                plan.ExistingId!, observedMemberEmail, afterStart,
                time.GetUtcNow(), afterSnapshot.Values,
                afterSnapshot.PhotoUrls, afterSnapshot.LayoutPhotoUrls);
            // The diff check runs before the observation is journaled, so a disallowed change
            // never gets recorded as an observed step.
            RequireChanges(before, after, key, plan.RakuyaReview.ExpectedValues);
            ct.ThrowIfCancellationRequested();
            // The after-snapshot is recorded against the step begun above.
            return journal.ObserveRakuyaStep(plan.Id, started.Id, after, time.GetUtcNow());
        }
        catch
        {
            // Failures before the step was journaled just rethrow; afterwards, including on
            // cancellation, the plan is flagged for read-only checking and the error still
            // propagates.
            if (started is not null)
                journal.NeedsReview(planId,
                    "樂屋欄位操作已留下紀錄，結果尚未完整確認；請先唯讀查證，不會重新填寫、上傳或儲存。");
            throw;
        }
    }
}
