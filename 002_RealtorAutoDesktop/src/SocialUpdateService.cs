/*
 * Read-only row records for the social account and posting history grids; every time shown is
 * converted to UTC+8.
 */
using System.Buffers;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

public sealed record SocialAccountRow(SocialConnectionStatus Status)
{
    public string Platform => Status.Platform.ToString();
    public string Details => (Status.Username is null ? "尚未連接" : "@" + Status.Username) +
        (Status.ExpiresAt is { } expires ? "｜授權到期：" + expires.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy/MM/dd HH:mm") : "")
        + "\n" + Status.Message;
}
public sealed record SocialHistoryRow(SocialLocalDraft? Local, SocialJobInfo? Job)
{
    /// <summary>
    /// Job values take precedence; when Job is null, Local must be non-null.
    /// </summary>
    public string Platform => Job?.Platform.ToString() ?? Local!.Platform.ToString();
    public string Title => Job?.Title ?? Local!.Title;
    public string Username => "@" + (Job?.Username ?? Local!.Username);
    /// <summary>
    /// A local cancellation outranks the job state, and a row with no job gets the fallback text.
    /// </summary>
    public string State => Local?.Cancelled == true ? "已取消" : Job?.StateLabel ?? "本機已確認，請查看是否已送到服務";
    public string Message => Job?.Message ?? "保留相同請求編號，接續時會先核對原紀錄。";
    public string Date => (Job?.CreatedAt ?? Local!.CreatedAt).ToOffset(TimeSpan.FromHours(8)).ToString("MM/dd HH:mm");
    public override string ToString() => $"{Platform}，{Username}，{Title}，{State}";
}
