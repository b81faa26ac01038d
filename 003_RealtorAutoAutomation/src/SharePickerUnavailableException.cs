/*
 * Exceptions for an unusable share picker; the throttled subtype also carries Until, the time
 * after which the share list may be queried again.
 */
namespace RealtorAuto.Automation;

/// <summary>Raised when the share picker cannot be used.</summary>
internal class SharePickerUnavailableException(string reason) : NeedsUserException(reason);

/// <summary>
/// Raised when Facebook temporarily limits share-list requests; <see cref="Until"/>
/// tells when to query again.
/// </summary>
internal sealed class SharePickerThrottleException(DateTimeOffset until)
    : SharePickerUnavailableException("Facebook 的分享清單請求暫時受限，稍後再查詢。")
{
    public DateTimeOffset Until { get; } = until;
}
