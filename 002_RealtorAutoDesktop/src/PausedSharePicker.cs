/*
 * Explains in Taiwan time why an account's group sharing paused: a throttle shows its earliest
 * resume time, otherwise the failed pause time.
 */
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

/// <summary>因「在更多地方上架」選單無法開啟或受到限流而暫停社團分享的帳號。</summary>
public sealed record PausedSharePicker(string AccountId, long PausedAt, string Name, DateTimeOffset? ThrottleUntil = null)
{
    /// <summary>
    /// Manual checking is offered only for accounts paused without a throttle.
    /// </summary>
    public bool CanCheck => ThrottleUntil is null;

    public string Description => ThrottleUntil is { } until
        ? $"{Name} 的「在更多地方上架」選單請求受到限流。此帳號的社團分享最早於 {TimeZoneInfo.ConvertTime(until, TaiwanClock.Zone):MM/dd HH:mm:ss} 繼續。"
        : $"{Name} 於 {TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(PausedAt), TaiwanClock.Zone):MM/dd HH:mm:ss} 未能開啟「在更多地方上架」，該批送出 0 篇。";
}
