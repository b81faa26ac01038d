/*
 * Builds the stop reason text and a daily-quota count for one picker batch. Each visible group id
 * lands in exactly one bucket: disabled, not an option, candidate, at daily cap, or interval not
 * ready. A full batch of 20 or an exact fill of the round's remainder returns early, and otherwise
 * the positive bucket counts are joined into the reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RealtorAuto.Automation;

/// <summary>把本輪實際停止與「非本次候選」的 enabled 差額分開，避免把全部 target 算成今日配額已滿。</summary>
internal static class PickerExclusionSummary
{
    internal static (string Reason, int DailyQuota) Build(
        MarketplaceGroupBatch.PickerSummary report,
        IReadOnlySet<string> enabled,
        Func<string, bool> isOption,
        IReadOnlySet<string> candidates,
        Func<string, bool> atDailyCap,
        int roundRemaining = 20)
    {
        var visible = report.VisibleGroupIds.ToHashSet(StringComparer.Ordinal);
        int disabled = 0, notOptions = 0, dailyFull = 0, intervalNotReady = 0, othersNotSelected = 0;
        foreach (var id in visible)
        {
            // The first failing check wins, so a disabled id never reaches the later checks.
            if (!enabled.Contains(id)) disabled++;
            else if (!isOption(id)) notOptions++;
            else if (candidates.Contains(id)) othersNotSelected++;
            else if (atDailyCap(id)) dailyFull++;
            else intervalNotReady++;
        }
        // Candidates are excluded, so quota counts only groups blocked by cap, interval, or
        // per-item checks.
        var dailyQuota = dailyFull + intervalNotReady + report.ExcludedByQuota;
        if (report.Checked >= 20)
            return (report.Stop, dailyQuota);
        // For example, with roundRemaining 7, ready to submit, and Checked 7, the reason explains
        // that the last 7 groups were filled.
        if (report.ReadyToSubmit && roundRemaining < 20 && report.Checked == roundRemaining)
            return ($"補足本輪最後 {roundRemaining} 個社團，每物件每輪最多 {20} 次。", dailyQuota);
        var reasons = new List<string>();
        Add(disabled, "此帳號未啟用");
        Add(notOptions, "本次排程未納入");
        Add(dailyFull, "社團今日物件數已滿");
        Add(intervalNotReady, "社團分享間隔未到");
        // Offered items beyond the distinct visible ids could not be matched to one local group.
        Add(report.Offered - visible.Count, "未能唯一對應本機社團");
        Add(report.ExcludedByQuota, "逐項檢查未通過");
        Add(othersNotSelected - report.Checked - report.ExcludedByQuota, "其他未勾選");
        var display = report.Checked == 0 ? report.Stop + "。本批勾選 0 個" : report.Stop;
        if (reasons.Count > 0) display += "。" + string.Join("、", reasons);
        return (display, dailyQuota);

        void Add(int count, string label)
        {
            // Zero or negative differences are dropped, so subtractions never show negative
            // counts.
            if (count > 0) reasons.Add($"{label} {count} 個");
        }
    }
}
