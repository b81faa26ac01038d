/*
 * Drives an open browser page to confirm that it shows one specific group and to press that
 * group's join button. VerifyGroupHeaderAsync reads visible h1 headings and any group numbers
 * found in links, meta tags and the URL. It throws NeedsUserException unless exactly one number is
 * found, that number equals the group's id, and exactly one heading matches the group's name.
 * RequestAsync clicks only when inspection reports NonMember and exactly one eligible button
 * exists. After the click it looks for question inputs or dialogs and hands those cases back to
 * the user.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using RealtorAuto.Core;
using static RealtorAuto.Core.DataJson;
namespace RealtorAuto.Automation;
public sealed partial class GroupMembershipBrowser(IPage page, Func<CancellationToken, Task>? verifyIdentity = null) : IGroupMembershipBrowser {
    /// <summary>
    /// JoinNames builds the button-name pattern, but the page script in EligibleButtons repeats all
    /// eleven labels literally, so any label change must be made in both places.
    /// </summary>
    private static readonly string[] JoinNames = ["加入社團","加入","Join group","Join"], MemberNames = ["已加入","Joined"], PendingNames = ["取消申請","取消要求","已提出申請","Cancel request","Requested"];
    sealed record HeaderDetail(string Url, string[] Headings, string[] Ids);
    /// <summary>
    /// NFKC folds full-width forms, then whitespace and format characters are removed, so "My
    /// Group" equals "MyGroup"; the page script strips a narrower set of characters.
    /// </summary>
    private static string Compact(string value)=>Regex.Replace(value.Normalize(NormalizationForm.FormKC),@"[\s\p{Cf}]","");
    public async Task VerifyGroupHeaderAsync(MyGroup group) {
        if(await ReadGroupIdAsync(group.Name)!=group.Id)throw new NeedsUserException("無法核對指定社團的數字 ID 與名稱，未讀取其他社團內容。");
    }
    /// <summary>
    /// The one group number the open page names, when exactly one visible heading equals the name;
    /// otherwise null.
    /// </summary>
    internal async Task<string?> ReadGroupIdAsync(string name) {
        await CheckAsync();
        var details=await ReadHeaderAsync();
        // The [var id] pattern needs exactly one distinct number, so a visible link to a second
        // group fails the check.
        return HeaderIds(details) is [var id] && details.Headings.Count(h=>Compact(h)==Compact(name))==1 ? id : null;
    }
    private async Task<HeaderDetail> ReadHeaderAsync() => Deserialize<HeaderDetail>(await page.EvaluateAsync<string>(@"() => JSON.stringify({url:location.href,
  headings:[...document.querySelectorAll('h1')].filter(e=>e.getClientRects().length).map(e=>e.innerText.trim()),
  ids:[...document.querySelectorAll('a[href*=""/members""],meta[property=""og:url""],meta[property^=""al:""],link[rel=canonical]')].filter(e=>e.tagName!=='A'||e.getClientRects().length).map(e=>e.content||e.href||'')})"));
    private static string[] HeaderIds(HeaderDetail details)=>[.. details.Ids.Append(details.Url).Select(s=>Regex.Match(s,@"(?:/groups/|fb://group/(?:\?id=)?)(\d+)(?:[/?#&]|$)")).Where(m=>m.Success).Select(m=>m.Groups[1].Value).Distinct()];
    public async Task<MembershipObservation> InspectAsync(MyGroup group, CancellationToken ct) {
        if(verifyIdentity is not null)await verifyIdentity(ct);
        var result=await InspectPageAsync(group,ct);
        if(verifyIdentity is not null)await verifyIdentity(ct);
        return result;
    }
    public async Task<MembershipObservation?> RequestAsync(MyGroup group, CancellationToken ct) {
        ct.ThrowIfCancellationRequested();
        await CheckAsync();
        if(verifyIdentity is not null)await verifyIdentity(ct);
        // Inspection runs the identity callback again, and any state other than NonMember returns
        // without a click.
        var before=await InspectAsync(group,ct);if(before.State!=MembershipState.NotMember)return before;
        var buttons=await EligibleButtons(JoinNames,group);
        // Zero matches and several matches both stop before anything is sent.
        if(buttons.Count!=1)throw new NeedsUserException("送出前的加入社團按鈕不唯一，已停止，請重新查證。");
        await FacebookClick.ClickFacebookAsync(buttons[0]);
        // The fixed pause gives follow-up forms time to appear, and cancelling during it throws.
        await Task.Delay(800,ct);
        await CheckAsync();
        var survivingSurvey=await HasQuestionsAsync();
        if(!survivingSurvey)survivingSurvey=(await VisibleDialogs()).Count>0;
        if(survivingSurvey)return new(MembershipState.NeedsManual,"Facebook 顯示額外表單或確認視窗，請手動完成；尚未確認申請是否送出。");
        // A null result means no form or dialog was seen; it does not confirm that the request was
        // sent.
        return null;
    }
    private async Task<List<ILocator>> EligibleButtons(string[] names,MyGroup group) {
        var button=page.GetByRole(AriaRole.Button,new(){NameRegex=FacebookUi.Names(names)});var result=new List<ILocator>();
        // A button is accepted only if it sits outside feeds, articles and dialogs and inside the
        // nearest ancestor of the matching heading that holds a labelled button. That ancestor
        // must hold no other heading and no link to another group's slug. The button's top must
        // lie from 120px above the heading's top to 400px below its bottom; with a bottom of 200,
        // a top of 600 passes.
        for(var i=0;i<await button.CountAsync();i++){var b=button.Nth(i);if(await b.IsVisibleAsync()&&await b.EvaluateAsync<bool>(@"(button,group) => {
  const compact=s=>s.normalize('NFKC').replace(/[\s\u200b-\u200f\ufeff]/g,'');
  const headings=[...document.querySelectorAll('h1')].filter(h=>h.getClientRects().length&&compact(h.innerText)===compact(group.name));
  if(headings.length!==1||button.closest('[role=feed],[role=article],[role=dialog]'))return false;
  const labels=new Set(['加入社團','加入','Join group','Join','已加入','Joined','取消申請','取消要求','已提出申請','Cancel request','Requested'].map(s=>s.toLowerCase()));
  const buttons=root=>[...root.querySelectorAll('button,[role=button]')].filter(b=>b.getClientRects().length&&!b.closest('[role=feed],[role=article],[role=dialog]')&&labels.has((b.innerText||b.getAttribute('aria-label')||'').trim().toLowerCase()));
  let root=headings[0];
  while(root&&!buttons(root).length)root=root.parentElement;
  if(!root||!root.contains(button))return false;
  const otherHeadings=[...root.querySelectorAll('h1,h2,h3,[role=heading]')].filter(h=>h.getClientRects().length&&h!==headings[0]);
  if(otherHeadings.length)return false;
  const currentSlug=location.pathname.match(/^\/groups\/([^/]+)/)?.[1];
  for(const a of root.querySelectorAll('a[href]')){
    const slug=new URL(a.href,location.href).pathname.match(/^\/groups\/([^/]+)/)?.[1];
    if(slug&&slug!==group.id&&slug!==currentSlug)return false;
  }
  const h=headings[0].getBoundingClientRect(),b=button.getBoundingClientRect();
  return b.top>=h.top-120&&b.top<=h.bottom+400;
}",new{name=group.Name,id=group.Id}))result.Add(b);}
        return result;
    }
    /// <summary>
    /// Dialogs that are present on the page but hidden are left out.
    /// </summary>
    private async Task<List<ILocator>> VisibleDialogs(){var all=page.GetByRole(AriaRole.Dialog);var visible=new List<ILocator>();for(var i=0;i<await all.CountAsync();i++)if(await all.Nth(i).IsVisibleAsync())visible.Add(all.Nth(i));return visible;}
    /// <summary>
    /// A visible input counts as a question when it is outside feed, banner and navigation areas,
    /// is not labelled as search, and lies in a dialog or form or within four ancestors whose text
    /// mentions membership questions or rules.
    /// </summary>
    private async Task<bool> HasQuestionsAsync() { var inputs=page.Locator("textarea,input:not([type=hidden]):not([type=button]):not([type=submit]):not([type=search]),select,[role=textbox],[role=checkbox],[role=radio],[role=combobox],[contenteditable=true]");for(var i=0;i<await inputs.CountAsync();i++){var e=inputs.Nth(i);var v=await e.IsVisibleAsync();if(v) v=await e.EvaluateAsync<bool>("e => {\n  if(e.closest('[role=feed],[role=article],[role=banner],[role=navigation]')||/搜尋|Search/i.test(e.getAttribute('aria-label')||e.getAttribute('placeholder')||''))return false;\n  if(e.closest('[role=dialog],form,[role=form]'))return true;\n  for(let p=e.parentElement,i=0;p&&i<4;p=p.parentElement,i++)if(/入會問題|會員問題|membership questions|group rules|社團規則/i.test(p.innerText))return true;\n  return false;\n}");if(v)return true;}return false;}
    private Task CheckAsync()=>HardStopGuard.CheckPageAsync(page);
    /// <summary>
    /// Reads the open group page: after the header check, exactly one eligible member, pending or
    /// join button gives Joined, Pending or NotMember. No eligible button reads as Unavailable, and
    /// more than one kind as Unknown.
    /// </summary>
    private async Task<MembershipObservation> InspectPageAsync(MyGroup group, CancellationToken ct) {
        ct.ThrowIfCancellationRequested();
        await VerifyGroupHeaderAsync(group);
        var found=new[]{(MembershipState.Joined,await EligibleButtons(MemberNames,group)),(MembershipState.Pending,await EligibleButtons(PendingNames,group)),(MembershipState.NotMember,await EligibleButtons(JoinNames,group))}.Where(x=>x.Item2.Count>0).ToArray();
        return found switch {
            [] => new(MembershipState.Unavailable,"社團頁沒有可核對的入會狀態按鈕，目前無法存取。"),
            [var (state,buttons)] when buttons.Count==1 => new(state,GroupMemberships.Label(state)),
            _ => new(MembershipState.Unknown,"社團頁的入會狀態按鈕不唯一，請手動查證。")
        };
    }
}
