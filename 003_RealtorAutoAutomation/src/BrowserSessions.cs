/*
 * Reads the display name and avatar of the profile open in a Playwright page, checks that the page
 * is still the expected profile, and caches the result as JSON in the store's workspace.
 * RefreshAsync opens a browser session, confirms that the logged-in profile is the account's
 * profile, then runs ReadAsync and Save. Load reads the cached card back for the same account.
 * FacebookCheck carries a check result, detail text and an optional hold reason.
 */
using Microsoft.Playwright;
using RealtorAuto.Core;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace RealtorAuto.Automation;

/// <summary>
/// Holds the canonical profile URL, the name, an optional 160x160 PNG avatar and the UTC time of
/// reading, and is stored as the cache file's JSON.
/// </summary>
public sealed record FacebookProfileCard(string ProfileUrl, string Name, byte[]? Picture, DateTimeOffset CheckedAt)
{
    /// <summary>
    /// The file name hashes the account id together with the canonical profile URL, so changing the
    /// account's profile URL points to a different file and the old card is no longer found.
    /// </summary>
    static string CachePath(LocalStore store, FacebookAccount account) => Path.Combine(store.Workspace, "facebook-profile-cards",
        DataJson.Hash(new { account.Id, Url = FacebookUrls.CanonicalProfile(account.ProfileUrl) }) + ".json");

    public static FacebookProfileCard? Load(LocalStore store, FacebookAccount account)
    {
        var path = CachePath(store, account);
        // Any IO, access, JSON or invalid-data failure returns null, so an unreadable cache counts
        // as absent.
        try
        {
            // A missing file, or one larger than 512,000 bytes, returns null before anything is
            // read.
            if (!File.Exists(path) || new FileInfo(path).Length > 512_000) return null;
            var card = DataJson.Deserialize<FacebookProfileCard>(File.ReadAllText(path));
            // A card is returned only if its URL matches the account's current canonical URL and
            // its name is 1 to 100 characters long.
            return card.ProfileUrl == FacebookUrls.CanonicalProfile(account.ProfileUrl) &&
                   card.Name is { Length: > 0 and <= 100 } ? card : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException) { return null; }
    }

    internal static async Task<FacebookProfileCard?> ReadAsync(IPage page, string expectedProfile, CancellationToken ct)
    {
        var expected = FacebookUrls.CanonicalProfile(expectedProfile);
        // An unparseable URL, which throws ArgumentException, counts as not being on the profile.
        // This check runs before reading and again at the end.
        bool Stable() { try { return FacebookUrls.CanonicalProfile(page.Url) == expected; } catch (ArgumentException) { return false; } }
        if (!Stable()) return null;
        var heading = page.Locator("h1:visible, svg[aria-label*='大頭貼']:visible, svg[aria-label*='profile picture' i]:visible").First;
        // Waits up to 5 seconds for a heading or avatar to appear. A timeout is ignored, so
        // reading continues on a partly rendered page.
        try { await heading.WaitForAsync(new() { Timeout = 5_000 }); } catch (System.TimeoutException) { }
        // Strips a leading count such as "(3) " and a trailing "| Facebook". It first walks up to
        // 12 ancestors of a large profile photo and takes the line just before a follower or
        // friend count. For example, the lines "Jane Doe" and "1.2K followers" give "Jane Doe".
        // Otherwise it uses og:title if a visible h1 matches it, then the first visible h1, then
        // og:title.
        var name = await page.EvaluateAsync<string?>(@"() => {
  const clean = s => (s || '').replace(/^\(\d+\+?\)\s*/, '').replace(/\s*[|｜]\s*Facebook\s*$/i, '').trim();
  const meta = clean(document.querySelector('meta[property=""og:title""]')?.content);
  const profilePhoto = [...document.querySelectorAll('svg[aria-label],img[alt]')].find(e =>
    e.getBoundingClientRect().width >= 70 && /大頭(?:貼|照)|profile (?:picture|photo)/i.test(e.getAttribute('aria-label') || e.alt || '') &&
    !e.closest('[role=article],article,[role=navigation],nav,[role=banner]'));
  for (let p=profilePhoto?.parentElement, i=0; p && i<12 && p!==document.body; i++, p=p.parentElement) {
    const lines = (p.innerText || '').split('\n').map(clean).filter(Boolean);
    const counts = lines.findIndex(s => /^[\d,.千萬億KMB]+\s*(?:位(?:追蹤者|朋友|好友)|followers?\b|friends?\b)/i.test(s));
    if (counts>0 && lines[counts-1].length<=100 && !/分享想法|share a thought/i.test(lines[counts-1])) return lines[counts-1];
  }
  const headings = [...document.querySelectorAll('h1')].filter(e => e.getClientRects().length)
    .map(e => clean(e.innerText.split('\n')[0])).filter(Boolean);
  return headings.includes(meta) ? meta : headings[0] || meta || null;
}");
        // Rejects generic page titles such as Login or Notifications, and names over 100
        // characters, which is the same limit Load applies.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 100 ||
            Regex.IsMatch(name, @"^(?:Facebook|個人檔案|通知|朋友|登入|Log in|Notifications|Friends|Profile)$", RegexOptions.IgnoreCase)) return null;
        ct.ThrowIfCancellationRequested();
        // Looks for candidates that are square (sides within 5px), 70 to 640px wide, outside
        // articles, navigation and banners, and not labelled as a cover photo. It then keeps those
        // with a picture-actions label, a photo label that names the user or sits within 330px of
        // the heading, or a label naming the user within 260px. Candidates naming the user come
        // first, then the ones nearest the heading.
        var handle = await page.EvaluateHandleAsync(@"name => {
  const heading = [...document.querySelectorAll('h1')].find(e => e.getClientRects().length && e.innerText.includes(name));
  const photo = /大頭(?:貼|照)|個人(?:檔案|資料)(?:相片|照片|頭像)|profile (?:picture|photo)/i;
  const visible = [...document.querySelectorAll('img, svg:has(image)')].map(e => {
    const rect = e.getBoundingClientRect();
    let labels = [e.getAttribute('alt'), e.getAttribute('aria-label'), e.querySelector('title')?.textContent];
    for (let p = e.parentElement, i = 0; p && i < 5; p = p.parentElement, i++) labels.push(p.getAttribute('aria-label'));
    const text = labels.filter(Boolean).join(' ');
    const distance = heading ? Math.abs(heading.getBoundingClientRect().top - rect.bottom) : Infinity;
    return {e, rect, text, distance, explicitlyNamed: labels.some(s => s?.includes(name))};
  }).filter(({e, rect, text}) => rect.width >= 70 && rect.width <= 640 && Math.abs(rect.width-rect.height)<5 &&
    !e.closest('[role=article],article,[role=navigation],nav,[role=banner]') && !/cover photo|封面/i.test(text));
  const matched = visible.filter(x => /大頭貼照動作|profile picture actions/i.test(x.text) ||
    photo.test(x.text) && (x.explicitlyNamed || x.distance < 330) ||
    x.explicitlyNamed && x.distance < 260);
  matched.sort((a,b) => Number(b.explicitlyNamed)-Number(a.explicitlyNamed) || a.distance-b.distance);
  return matched[0]?.e || null;
}", name);
        // The handle is disposed in every case, including cancellation.
        try
        {
            byte[]? picture = null;
            if (handle is IElementHandle image)
            {
                // Playwright and timeout failures during capture are swallowed, and the card is
                // then built without a picture.
                try
                {
                    // Draw the square avatar from the image's rendered URL with the
                    // browser's canvas; an element screenshot is the fallback below.
                    var source = await image.EvaluateAsync<string?>(@"async el => {
  const raw = el.currentSrc || el.querySelector('image')?.href?.baseVal;
  if (!raw) return null;
  const url = new URL(raw, location.href);
  if (url.protocol !== 'https:' || !/(?:^|\.)(?:fbcdn\.net|facebook\.com)$/.test(url.hostname)) return null;
  const img = new Image();
  img.crossOrigin = 'anonymous'; img.src = url.href;
  try {
    await Promise.race([img.decode(), new Promise((_,reject)=>setTimeout(reject,3500))]);
    if (!img.naturalWidth || !img.naturalHeight) return null;
    const edge = Math.min(img.naturalWidth,img.naturalHeight);
    const canvas=document.createElement('canvas'); canvas.width=canvas.height=160;
    canvas.getContext('2d').drawImage(img,(img.naturalWidth-edge)/2,(img.naturalHeight-edge)/2,edge,edge,0,0,160,160);
    return canvas.toDataURL('image/png').split(',')[1];
  } catch { return null; }
}");
                    // The canvas script accepts only https images on fbcdn.net or facebook.com and
                    // waits up to 3.5 seconds for decoding. It centre-crops to the shorter edge,
                    // so a 200x300 image is cut from y=50 to 250. If it returns null, an element
                    // screenshot with a 4-second timeout is used instead.
                    var raw = source is null
                        ? await image.ScreenshotAsync(new() { Timeout = 4_000, Type = ScreenshotType.Png })
                        : Convert.FromBase64String(source);
                    // Both sources are decoded and resized to 160x160. If decoding fails, the
                    // picture simply stays null.
                    using var decoded = SKBitmap.Decode(raw);
                    if (decoded is not null)
                    {
                        using var resized = decoded.Resize(new SKImageInfo(160, 160), new SKSamplingOptions(SKFilterMode.Linear));
                        using var encoded = resized?.Encode(SKEncodedImageFormat.Png, 100);
                        picture = encoded?.ToArray();
                    }
                }
                catch (Exception ex) when (ex is PlaywrightException or System.TimeoutException) { }
            }
            ct.ThrowIfCancellationRequested();
            // Rechecking the URL after all the awaits discards a result if the page navigated away
            // during the read.
            return Stable() ? new(expected, name, picture, DateTimeOffset.UtcNow) : null;
        }
        finally { if (handle is not null) await handle.DisposeAsync(); }
    }

    public void Save(LocalStore store, FacebookAccount account)
    {
        // Save refuses a card whose URL is not the account's canonical profile URL.
        if (ProfileUrl != FacebookUrls.CanonicalProfile(account.ProfileUrl)) throw new InvalidDataException("大頭照的帳號與登入身分不同。");
        // A card without a picture keeps the previously cached picture, so a failed capture does
        // not erase the saved avatar.
        var card = Picture is not null ? this : this with { Picture = Load(store, account)?.Picture };
        var path = CachePath(store, account);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writes to a unique temporary file and then moves it over the target, so readers never
        // see half-written JSON. The temporary file is deleted if the write or move fails.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(tmp, DataJson.Serialize(card)); File.Move(tmp, path, true); }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }

    public static async Task RefreshAsync(LocalStore store, FacebookAccount account, CancellationToken ct)
    {
        // Does nothing when the account's browser data directory does not exist.
        if (!Directory.Exists(account.UserDataDir)) return;
        var session = await BrowserSession.OpenAsync(store, account, true, ct);
        Exception? error = null;
        try
        {
            var page = session.IdentityPage; page.SetDefaultNavigationTimeout(15_000);
            var current = await HardStopGuard.ReadCurrentProfileAsync(page, ct);
            // Saves only when the current profile is the account's profile and a card was read.
            // Otherwise the cache is left unchanged.
            if (current == FacebookUrls.CanonicalProfile(account.ProfileUrl) &&
                await ReadAsync(page, current, ct) is { } card) card.Save(store, account);
        }
        catch (Exception ex) { error = ex; }
        finally { if (session is not null) await session.DisposeAsync(); }
        // The error is held until the session has been disposed, then rethrown with its original
        // stack trace. This includes cancellation.
        if (error is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
    }
}
/// <summary>
/// HoldReason is null unless a value is given.
/// </summary>
public sealed record FacebookCheck(FacebookCheckResult Result, string Detail, string? HoldReason = null);
