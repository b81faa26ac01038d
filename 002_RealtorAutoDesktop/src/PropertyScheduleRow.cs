/*
 * Holds one bindable row of the property list: it wraps a draft, caches the display columns
 * derived from its facts, and keeps the schedule switch state apart from the property itself. A
 * user toggle only reports the requested state through the callback. The row then moves through
 * BeginChange, optional ShowProgress calls and Finish, while Sync pushes fresh drafts and the
 * saved active flag. Each property raises a change notice only when its value actually differs.
 */
namespace RealtorAuto.Desktop;

/// <summary>物件清單的單列狀態；排程開關屬於清單操作，不屬於物件。</summary>
public sealed class PropertyScheduleRow(RealtorAuto.Core.PropertyDraft draft,
                                         Action<PropertyScheduleRow, bool> changed) : Notify
{
    private readonly Action<PropertyScheduleRow, bool> ux = changed;
    private bool enabled, busy;
    private string? progress, lastError, savedNote;
    /// <summary>
    /// Cached columns, rebuilt in Sync only when the draft's Facts object is replaced.
    /// </summary>
    private RealtorAuto.Core.PropertyListFields fields = RealtorAuto.Core.PropertyListFields.From(draft.Facts);
    public RealtorAuto.Core.PropertyDraft Draft { get; private set; } = draft;
    public string Title => Draft.Facts.Title;
    public string TransactionType => fields.TransactionType;
    public string City => fields.City; public string District => fields.District;
    public string PriceText => fields.PriceText; public decimal? PriceNtd => fields.PriceNtd;
    public string BuildingType => fields.BuildingType;
    public bool Busy => busy;
    /// <summary>
    /// Land-only listings can never be toggled, and a row can't be toggled while a change is in
    /// progress.
    /// </summary>
    public bool CanToggle => !Busy && Draft.Facts.Template != RealtorAuto.Core.PropertyTemplate.Land;
    public bool Enabled => enabled;
    // 核取方塊表示「啟用」欄位本身；驗證、暫停、重啟與清理狀態放進「狀態」。
    public bool? CheckState => Busy || AwaitingCleanRestart ? null : enabled;
    /// <summary>
    /// True only when the note passed to Sync is exactly this text; any other wording leaves the
    /// cleanup state off.
    /// </summary>
    public bool AwaitingCleanRestart => savedNote == "已安排清理完成後自動啟用。舊刊登仍待確認，物件目前停用。";
    /// <summary>只在確認清理任務中顯示進度條。</summary>
    public bool ShowCleanupProgress => AwaitingCleanRestart ||
        (lastError?.Contains("舊刊登的清理尚未確認完成", StringComparison.Ordinal) ?? false);
    /// <summary>
    /// Priority is error, then busy text, then the land-only label, then the saved note, then the
    /// plain state. While busy, enabled still holds the old value, so true means a stop is
    /// underway.
    /// </summary>
    public string Status => lastError ?? (Busy ? (progress ?? (enabled ? "正在停止…" : "正在啟用…")) :
        Draft.Facts.Template == RealtorAuto.Core.PropertyTemplate.Land ? "土地已停止支援" :
        savedNote ?? (enabled ? "已啟用" : "未啟用"));
    public bool HasError => lastError is not null;
    /// <summary>
    /// The row does not flip itself; the callback receives the requested state, for example false
    /// when the row is currently enabled.
    /// </summary>
    public void ToggleFromUser() { if (CanToggle) ux(this, !enabled); }
    /// <summary>
    /// Clears the last error so it cannot outrank the progress text in Status.
    /// </summary>
    internal void BeginChange() { busy = true; progress = null; lastError = null; NotifyStatus(); }
    internal void ShowProgress(string text) { progress = text; Changed(nameof(Status)); }
    public void Sync(RealtorAuto.Core.PropertyDraft value, bool active, string? note = null)
    {
        if (savedNote != note) { savedNote = note; NotifyStatus(); }
        var titleChanged = Title != value.Facts.Title; var templateChanged = Draft.Facts.Template != value.Facts.Template;
        // Compares by reference, so a new Facts instance with equal content still rebuilds the
        // columns, but only the columns that differ notify.
        var factsChanged = !ReferenceEquals(Draft.Facts, value.Facts); Draft = value;
        if (factsChanged)
        {
            var old = fields; fields = RealtorAuto.Core.PropertyListFields.From(value.Facts);
            if (fields.TransactionType != old.TransactionType) Changed(nameof(TransactionType));
            if (fields.City != old.City) Changed(nameof(City));
            if (fields.District != old.District) Changed(nameof(District));
            if (fields.PriceText != old.PriceText) Changed(nameof(PriceText));
            if (fields.PriceNtd != old.PriceNtd) Changed(nameof(PriceNtd));
            if (fields.BuildingType != old.BuildingType) Changed(nameof(BuildingType));
        }
        if (titleChanged) Changed(nameof(Title));
        // While busy, the incoming active flag is ignored and Finish decides the result. Otherwise
        // a template change still refreshes status, because land-only affects CanToggle and
        // Status.
        if (!Busy && enabled != active) { enabled = active; lastError = null; NotifyStatus(); }
        else if (templateChanged) NotifyStatus();
    }
    public void Finish(bool active, string? error) { enabled = active; busy = false; lastError = error; NotifyStatus(); }
    private void NotifyStatus() { Changed(nameof(Enabled)); Changed(nameof(Busy)); Changed(nameof(CanToggle)); Changed(nameof(AwaitingCleanRestart)); Changed(nameof(CheckState)); Changed(nameof(Status)); Changed(nameof(HasError)); Changed(nameof(ShowCleanupProgress)); }
}
