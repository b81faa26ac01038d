/*
 * Drives a Playwright page to the portal's member home, then polls the rendered page until exactly
 * one visible e-mail and one point balance appear, and returns them as a snapshot. ReadAsync owns
 * the loop: each pass runs one script that reports the URL, a waiting-page flag, the visible
 * e-mails and the point text. ReadAsync then passes these to Parse, which checks the URL again and
 * the expected account. Context switches, URL changes, security checks, login and incomplete
 * fields sleep and retry until the wait ends, by default after 20 seconds.
 */
namespace RealtorAuto.Automation;
using Microsoft.Playwright;
using RealtorAuto.Core;

public static class PortalRakuyaMemberReader
{
  /// <summary>
  /// Returns null unless the URL is https on this exact host with the default port and no user
  /// info; the path is not checked here.
  /// </summary>
  static Uri? OfficialMemberUri(string url)
  {
    if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "https" ||
        uri.Host != "member.rakuya.com.tw" || !uri.IsDefaultPort ||
        uri.UserInfo.Length != 0)
      return null;
    return uri;
  }

  /// <summary>
  /// Only these two exact paths match; a trailing slash or different case does not.
  /// </summary>
  static bool MemberRoute(Uri uri) => uri.AbsolutePath is "/home" or "/home/agent";

  public static async Task<PortalRakuyaMemberSnapshot> ReadAsync(
    IPage page, string? expectedEmail, CancellationToken ct,
    Action<string>? progress = null, TimeSpan? interactiveWait = null)
  {
    ct.ThrowIfCancellationRequested();
    // Only blank tabs, listing-management pages and save-completion pages are sent home; any other
    // page, such as a login page, is left for the user to finish.
    if (page.Url == "about:blank" || OfficialMemberUri(page.Url)?.AbsolutePath is
        "/sell-item/up" or "/sell-item/onsale" or "/sell-item/down" or "/sell/post/edit" ||
        PortalRakuyaSaveAcknowledgement.CompletionId(page.Url) is not null)
      await page.GotoAsync("https://member.rakuya.com.tw/home",
        new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded }).WaitAsync(ct);
    var lastStatus = "";
    // Forwards a message only when it changes, so repeated polls don't flood progress; lastStatus
    // also picks the timeout message.
    void Status(string text)
    {
      if (lastStatus != text)
      {
        lastStatus = text;
        progress?.Invoke(text);
      }
    }

    var watch = System.Diagnostics.Stopwatch.StartNew();
    var poll = interactiveWait is null ? 250 : 750;
    while (watch.Elapsed < (interactiveWait ?? TimeSpan.FromSeconds(20)))
    {
      ct.ThrowIfCancellationRequested();
      if (OfficialMemberUri(page.Url) is null)
        throw new NeedsUserException("目前視窗不是樂屋官方會員網站，已停止；沒有儲存連接。");
      // Captured before evaluation so a navigation during the script can be detected.
      var checkedUrl = page.Url;
      MemberDom dom;
      try
      {
        // The script returns point text only when exactly one visible element exists; none or
        // several give null, which becomes empty and fails Parse.
        dom = DataJson.Deserialize<MemberDom>(
          await page.EvaluateAsync<string?>(
            """
            () => JSON.stringify({url:location.href,
              waitingPage:/^(?:請稍候|Just a moment)[…!.。\s]*$/i.test(document.title.trim()),
              emails:[...document.querySelectorAll('.profile__detail--mail')].filter(e=>e.checkVisibility({checkOpacity:true,checkVisibilityCSS:true})).map(e=>e.innerText.trim()),
              pointsText:(()=>{const values=[...document.querySelectorAll('.profile__point .point__num')].filter(e=>e.checkVisibility({checkOpacity:true,checkVisibilityCSS:true})).map(e=>e.innerText.trim());return values.length===1?values[0]:null;})()})
            """).WaitAsync(ct))!;
      }
      catch (PlaywrightException error) when (!page.IsClosed &&
        (error.Message.Contains("Execution context was destroyed", StringComparison.Ordinal) ||
         error.Message.Contains("Cannot find context with specified id", StringComparison.Ordinal)))
      {
        // A cross-document click can replace the current context after Goto has
        // already returned. This is transient navigation, not conflicting data.
        ct.ThrowIfCancellationRequested();
        Status("樂屋正在切換頁面，等候網站完成後會重新核對；尚未儲存連接…");
        await Task.Delay(poll, ct);
        continue;
      }
      if (OfficialMemberUri(dom.Url) is not { } officialMemberUri)
        throw new NeedsUserException("讀取時已離開樂屋官方會員網站，已停止；沒有儲存連接。");
      // If the URL before, during and after evaluation differ, the data may come from another
      // document, so it is discarded.
      if (dom.Url != checkedUrl || dom.Url != page.Url)
      {
        await Task.Delay(poll, ct);
        continue;
      }
      if (dom.WaitingPage)
      {
        Status("樂屋顯示「請稍候」，仍在載入或進行安全驗證。請切到樂屋視窗確認，完成後這裡會自動接續。");
        await Task.Delay(poll, ct);
        continue;
      }
      if (!MemberRoute(officialMemberUri) || officialMemberUri.Query.Length != 0 ||
          officialMemberUri.Fragment.Length != 0)
      {
        Status("正在等候樂屋登入。請在樂屋視窗完成登入，回到會員首頁後會自動核對。");
        await Task.Delay(poll, ct);
        continue;
      }
      // An InvalidDataException means fields are incomplete and is retried; a NeedsUserException,
      // such as an account mismatch, propagates immediately.
      try { return Parse(dom.Url, dom.Emails, dom.PointsText ?? "", expectedEmail); }
      catch (InvalidDataException)
      {
        // The member site can render its first page before the account and
        // point credit are filled in. Keep the old connection until the
        // two sensitive fields are both complete, then apply the normal
        // cross-account checks from Parse unchanged.
        Status("還沒讀到樂屋會員的 Email 與點數，正在等候網站載入…");
        await Task.Delay(poll, ct);
      }
    }
    throw new NeedsUserException(lastStatus.StartsWith("還沒讀到", StringComparison.Ordinal)
      ? "樂屋會員首頁的 Email 或點數仍未完整載入，原連接保留。"
      : "等候結束，樂屋尚未完成登入或安全驗證，原連接保留。");
  }

  public static PortalRakuyaMemberSnapshot Parse(
    string url, string[] emails, string pointsText, string? expectedEmail = null)
  {
    if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "https" ||
        uri.Host != "member.rakuya.com.tw" || !uri.IsDefaultPort ||
        uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
        uri.AbsolutePath is not ("/home" or "/home/agent"))
      throw new NeedsUserException("目前不是樂屋會員首頁，請先在本機完成正確帳號的登入。");
    try
    {
      // E-mails are normalized before deduplication, so one account shown twice counts once, while
      // two different accounts fail.
      var accounts = emails.Select(PortalRakuyaAccounts.Email).Distinct(StringComparer.Ordinal).ToArray();
      // Accepts plain or comma-grouped integers: "1,250" becomes 1250, while "01" or "1,25" fail.
      var point = System.Text.RegularExpressions.Regex.Match(
        pointsText, @"\A\s*可用點數\s*(?<n>(?:0|[1-9][0-9]*|[1-9][0-9]{0,2}(?:,[0-9]{3})+))\s*點\s*\z",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);
      // NumberStyles.None rejects signs and spaces; values above int.MaxValue fail TryParse and
      // count as incomplete.
      if (accounts.Length != 1 || !point.Success || !int.TryParse(
        point.Groups["n"].Value.Replace(",", ""), System.Globalization.NumberStyles.None,
        System.Globalization.CultureInfo.InvariantCulture, out var credits))
        throw new InvalidDataException("樂屋會員 Email 或點數尚未完整載入，已停止讀取。");
      if (expectedEmail is not null && accounts[0] != PortalRakuyaAccounts.Email(expectedEmail))
        throw new NeedsUserException("目前樂屋 Email 與已連接帳號不同，請先切回正確帳號。");
      return new(accounts[0], credits);
    }
    catch (ArgumentException)
    {
      // An ArgumentException in this block becomes InvalidDataException, so ReadAsync keeps
      // waiting instead of stopping.
      throw new InvalidDataException("樂屋會員 Email 格式無法確認，已停止讀取。");
    }
  }

  sealed record MemberDom(string Url, string[] Emails, string? PointsText, bool WaitingPage);
}
