/*
 * Performs one guarded save of an existing listing's edit page through Playwright and records the
 * attempt in the draft journal. ApplyAsync checks the plan and the account, then reads the editor
 * once. It finds and vets the save link, opens a journal step, and reads the editor again. It then
 * installs ClickGateScript in the page, so the browser itself cancels the click unless the live
 * form still matches the first read. SaveTraffic is subscribed only around the click; it follows
 * same-frame member-site write requests and the navigations after them until traffic goes quiet. A
 * matching completion page is recorded as an acknowledgement, and once a step exists, both the
 * normal and the exception path mark the plan for review.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

/// <summary>Final writer. Its sole mutation is one guarded click of the existing member site's
/// existing save link; exactly one journal step governs that click.</summary>
internal sealed class PortalRakuyaSaveWriter
{
    /// <summary>
    /// Backing store for the draft journal and the account lookup; ApplyAsync builds a fresh
    /// PortalDrafts and PortalRakuyaAccounts over it on each call.
    /// </summary>
    private readonly LocalStore store;
    /// <summary>
    /// Optional override for the SaveTraffic wait; null selects 30 seconds in ApplyAsync.
    /// </summary>
    private readonly TimeSpan? responseWait;
    /// <summary>
    /// Clock for the journal timestamps and for the 60-second observation budget that also sizes
    /// the click gate's deadline.
    /// </summary>
    private readonly TimeProvider time;

    /// <summary>
    /// Evaluated on the button with the expected snapshot. Its read function re-collects the URL,
    /// field values, selected labels, conditional sections, description text and loaded photo URLs.
    /// It adds an error for any missing, duplicated, retyped or unconsumed visible control.
    /// Installing it throws unless href is javascript:void(0). It adds a capture-phase window click
    /// listener. A click on the button, or on any a.submitPost, passes only if it is trusted, the
    /// first click, before the deadline, with the button's placement and text unchanged and a fresh
    /// read equal to expected. Otherwise the listener sets blocked and stops the event. A passing
    /// click sets delivered, so every later click is blocked.
    /// </summary>
    private const string ClickGateScript = """
        (button,expected)=>{const read=(() => {
          const values={},errors=[],consumedIds=new Set(),consumedGroups=new Set(),visible=e=>!!e&&e.getClientRects().length>0;
          const clean=s=>(s||'').replace(/\s+/g,' ').trim();
          const all=s=>Array.from(document.querySelectorAll(s)).filter(visible);
          const one=(nodes,label)=>{if(nodes.length!==1){errors.push(label+'無法唯一確認');return null;}return nodes[0];};
          const field=id=>{consumedIds.add(id);return one(all('[id="'+id+'"]'),id);};
          const textIds=['hname','entrustDueDateY','entrustDueDateM','entrustDueDateD','addr_lane','addr_alley','addr_num','addr_fork',
            'totalsize','mainsize','subsize','sharesize','othersize','basesize','floors','floors_multi','floors_max','surfloors',
            'layoutAdditionDesc','listprice','single_price','youtube','video',
            'contact_name','tel2','tel1','email','line_url_fixed'];
          for(const id of textIds){const e=field(id);values[id]=e?.value?.trim()??'';if(e&&e.tagName!=='INPUT')errors.push(id+'格式已改變');
            if(['floors','floors_multi','floors_max'].includes(id))values[id+'.enabled']=e&&!e.disabled?'1':'0';}
          const selectIds=['selectPropertyUsecode','usecode','typecode','city','zipcode','addr_road','bedrooms','livingrooms',
            'bathrooms','chamber','balcony','kitchen','manage','direction','tel1_pre','service_fee'];
          for(const id of selectIds){
            const e=field(id),options=e?.tagName==='SELECT'?Array.from(e.selectedOptions):[];
            if(e?.tagName!=='SELECT'||options.length!==1)errors.push(id+'選項不明');
            values[id]=e?.value??'';values[id+'.label']=clean(options[0]?.textContent);}
          for(const name of ['agetype','is_community','floors_type','lifts','parkings','isOwnerContact']){
            consumedGroups.add(name);
            const radios=all('input[type="radio"][name="'+name+'"]'),selected=radios.filter(e=>e.checked&&!e.disabled);
            const e=one(selected,name);values[name]=e?.value??'';if(radios.length<2)errors.push(name+'選項尚未載入');}
          const checkIds=['entrustDueDateAutoDown','isopenRoomCbx','is_calc_single_price','is_prtdphone'];
          for(const id of checkIds){
            const e=field(id);if(e?.type!=='checkbox')errors.push(id+'格式已改變');values[id]=e?.checked?'1':'0';}
          for(const name of ['is_size_including_parkings','is_price_including_parkings']){
            consumedGroups.add(name);
            const e=one(all('input[type="checkbox"][name="'+name+'"]'),name);values[name]=e?.checked?'1':'0';}
          const conditionalText=id=>{const e=field(id);if(e?.tagName!=='INPUT'||e?.type!=='text')errors.push(id+'格式已改變');return e?.value?.trim()??'';};
          if(values.is_community==='1'){
            const community=field('community'),selected=community?.tagName==='SELECT'?Array.from(community.selectedOptions):[];
            if(selected.length!==1)errors.push('社區選項不明');values.community=community?.value??'';values['community.label']=clean(selected[0]?.textContent);
          }else if(values.is_community==='0'&&all('#community').length===0){values.community='';values['community.label']='非社區大樓/建案';}
          else errors.push('社區選項與欄位不符');
          if(all('#findate').length===1&&all('#buildDateY,#buildDateM,#buildDateD').length===0){
            values.ageMode='years';values.findate=conditionalText('findate');
            const unknown=field('findateUnknow');if(unknown?.type!=='checkbox')errors.push('屋齡揭露選項不明');values.findateUnknow=unknown?.checked?'1':'0';
            if(all('#findate_months').length===1){const months=field('findate_months');values.findate_months=months?.value??'';}
          }else if(all('#findate').length===0&&all('#buildDateY,#buildDateM,#buildDateD').length===3){
            values.ageMode='completionDate';for(const id of ['buildDateY','buildDateM','buildDateD'])values[id]=conditionalText(id);
          }else errors.push('屋齡或完工日期顯示方式不明');
          if(values.manage==='1'&&values['manage.label']==='無'&&all('#securityfee,#manageDesc').length===0){values.securityfee='';values.manageDesc='';}
          else {values.securityfee=conditionalText('securityfee');values.manageDesc=conditionalText('manageDesc');}
          if(values.parkings==='4'){
            for(const id of ['reg_garagesize','parkings_sellprice','garage'])values[id]=conditionalText(id);
            const kinds=all('input[type="radio"][name="parkings_kind"]'),kind=one(kinds.filter(e=>e.checked&&!e.disabled),'車位種類');
            consumedGroups.add('parkings_kind');if(kinds.length!==10||!kind||!/^([1-9]|10)$/.test(kind.value))errors.push('車位種類尚未核對');
            values.parkings_kind=kind?.value??'';values['parkings_kind.label']=clean(kind?.closest('label')?.textContent);
            const included=one(all('input[type="checkbox"][name="is_sharesize_including_parkings"]'),'車位公設');
            consumedGroups.add('is_sharesize_including_parkings');values.is_sharesize_including_parkings=included?.checked?'1':'0';
          }
          else if(values.parkings!=='0')errors.push('此車位選項尚未核對');
          const areaUnit=id=>clean(field(id)?.parentElement.querySelector('p.form-control-static')?.textContent);
          values.areaUnit=areaUnit('totalsize');if(values.areaUnit!=='坪'||areaUnit('basesize')!=='坪')errors.push('坪數單位尚未核對');
          if(values.usecode!=='1')errors.push('此類型樂屋表單尚未核對');
          const multi=values.floors_type==='M';
          if(!['S','M'].includes(values.floors_type)||values['floors.enabled']!==(multi?'0':'1')||
            values['floors_multi.enabled']!==(multi?'1':'0')||values['floors_max.enabled']!==(multi?'1':'0'))errors.push('出售樓層選項與欄位不符');
          const editor=one(all('.note-editable[contenteditable="true"][role="textbox"]'),'特色描述');
          values.description=(editor?.innerText??'').replace(/\r\n?/g,'\n').trim();
          one(all('h3').filter(e=>clean(e.innerText)==='修改出售廣告 *皆為必填'),'修改頁標題');
          const actionControlsReady=()=>{
            const saves=all('a.submitPost'),cancels=all('a.prevPage'),ids=['func_block_fixed','func_block_flex'];
            if(ids.some(id=>document.querySelectorAll('[id="'+id+'"]').length>1)||
              saves.some(e=>clean(e.innerText)!=='儲存')||cancels.some(e=>clean(e.innerText)!=='取消'))return false;
            const root=e=>e.closest('#func_block_fixed,#func_block_flex');
            const known=e=>{const p=e.parentElement,r=root(e);if(!p||!r||r.tagName!=='DIV')return false;
              if(r.id==='func_block_fixed')return p===r&&r.classList.contains('container')&&r.classList.contains('btn-container')&&
                r.parentElement?.classList.contains('post-process')&&r.parentElement.classList.contains('post-sell');
              const containers=Array.from(r.children).filter(c=>c.classList.contains('btn-container'));
              return r.classList.contains('btn-fixed-bottom-cta')&&containers.length===1&&p===containers[0]&&p.classList.contains('container');};
            if(saves.length===1&&cancels.length===1){
              const a=root(saves[0]),b=root(cancels[0]);return !a&&!b||a===b&&known(saves[0])&&known(cancels[0]);}
            if(saves.length!==2||cancels.length!==2)return false;
            return ids.every(id=>saves.filter(e=>root(e)?.id===id).length===1&&cancels.filter(e=>root(e)?.id===id).length===1)&&
              saves.concat(cancels).every(known);
          };
          if(!actionControlsReady())errors.push('原儲存／取消入口數量或位置尚未核對');
          const photos=(prefix,max)=>{
            consumedIds.add(prefix);
            const inputs=Array.from(document.querySelectorAll('[id="'+prefix+'"]'));
            if(inputs.length!==1||inputs[0].type!=='file'||inputs[0].getAttribute('maxfilecount')!==String(max))errors.push('照片分區尚未核對');
            const frames=all('.file-preview-frame[id^="'+prefix+'uploaded-"]');if(frames.length>max)errors.push('照片超過分區上限');
            return frames.map(frame=>{const img=one(Array.from(frame.querySelectorAll('img.file-preview-image')).filter(visible),'原照片');
              if(!frame.classList.contains('file-preview-success')||!img?.complete||!img?.naturalWidth)errors.push('照片尚未全部載入或上傳完成');
              return img?.currentSrc||'';});
          };
          const photoUrls=photos('surface_image_input',25),layoutPhotoUrls=photos('layout_image_input',1);
          if(document.querySelectorAll('.file-preview-frame').length!==photoUrls.length+layoutPhotoUrls.length)errors.push('有隱藏、尚未載入或未識別的照片框');
          // shortcut: zero-photo editor readiness is unobserved; require an explicit empty-state contract before accepting it.
          if(photoUrls.length===0)errors.push('尚未有可核對的已儲存房屋照片');
          for(const e of all('input,select,textarea'))if(!consumedIds.has(e.id)&&!(['radio','checkbox'].includes(e.type)&&consumedGroups.has(e.name)))errors.push('有尚未核對的可見欄位');
          return JSON.stringify({url:location.href,values,photoUrls,layoutPhotoUrls,errors});
        });const parent=button.parentElement,grandparent=parent?.parentElement,scope=button.closest('#func_block_fixed,#func_block_flex'),href=button.getAttribute('href');
        const allowedHref=value=>/^javascript:\s*void\(0\);?\s*$/.test(value||'');
        if(!allowedHref(href))throw new Error('未核對的樂屋儲存連結');
        const deadline=performance.now()+expected.validForMilliseconds,state={blocked:false,delivered:false};
        const sameValues=(a,b)=>{const keys=Object.keys(a).sort(),other=Object.keys(b).sort();
          return JSON.stringify(keys)===JSON.stringify(other)&&keys.every(k=>a[k]===b[k]);};
        const handler=event=>{
          const own=event.composedPath().includes(button),anchor=event.target instanceof Element?event.target.closest('a.submitPost'):null;
          if(!own&&!anchor)return;
          let valid=false;
          try{
            const current=JSON.parse(read());
            valid=event.isTrusted&&own&&anchor===button&&!state.blocked&&!state.delivered&&performance.now()<=deadline&&
              button.isConnected&&button.getClientRects().length>0&&button.parentElement===parent&&parent?.parentElement===grandparent&&
              button.closest('#func_block_fixed,#func_block_flex')===scope&&allowedHref(button.getAttribute('href'))&&button.getAttribute('href')===href&&
              !button.hasAttribute('disabled')&&button.getAttribute('aria-disabled')!=='true'&&
              (button.innerText||'').replace(/\s+/g,' ').trim()==='儲存'&&current.url===expected.url&&current.errors.length===0&&
              sameValues(current.values,expected.values)&&JSON.stringify(current.photoUrls)===JSON.stringify(expected.photoUrls)&&
              JSON.stringify(current.layoutPhotoUrls)===JSON.stringify(expected.layoutPhotoUrls);
          }catch{}
          if(!valid){state.blocked=true;event.preventDefault();event.stopImmediatePropagation();}
          else state.delivered=true;
        };
        window.addEventListener('click',handler,true);state.dispose=()=>window.removeEventListener('click',handler,true);return state;
        }
        """;

    /// <summary>
    /// The clock defaults to TimeProvider.System; responseWait stays null so the default wait is
    /// chosen at use.
    /// </summary>
    public PortalRakuyaSaveWriter(LocalStore store, TimeProvider? clock = null, TimeSpan? responseWait = null)
    {
        this.store = store;
        this.responseWait = responseWait;
        time = clock ?? TimeProvider.System;
    }
    /// <summary>
    /// The single exception for every identity, data or button mismatch; its fixed message asks the
    /// user to verify first and says no re-save will occur.
    /// </summary>
    private static InvalidOperationException Stop() =>
        new("樂屋儲存前的帳號、原物件、完整資料或按鈕已改變，請先查證，不會重新儲存。");

    /// <summary>
    /// Each check is a separate Playwright call. The handle must be visible, enabled, attached, an
    /// anchor with class submitPost, and not marked disabled. Its whitespace-collapsed text must be
    /// the save label, and its href must be javascript:void(0) with an optional semicolon. Any
    /// failure throws Stop.
    /// </summary>
    private static async Task RequireButton(IElementHandle button)
    {
        if (!await button.IsVisibleAsync() || !await button.IsEnabledAsync() ||
            !await button.EvaluateAsync<bool>("e=>e.isConnected&&e.tagName==='A'&&e.classList.contains('submitPost')&&" +
            "!(e.hasAttribute('disabled')||e.getAttribute('aria-disabled')==='true')") ||
            Regex.Replace((await button.InnerTextAsync()).Trim(), @"\s+", " ") != "儲存" ||
            !Regex.IsMatch(await button.GetAttributeAsync("href") ?? "", @"\Ajavascript:\s*void\(0\);?\s*\z",
                RegexOptions.CultureInvariant))
            throw Stop();
    }

    /// <summary>
    /// Returns the save link to click, requiring exactly one candidate.
    /// </summary>
    private static async Task<IElementHandle> Control(IPage page)
    {
        var floating = page.Locator("#func_block_flex.btn-fixed-bottom-cta > .container.btn-container > " +
                                    "a.submitPost:visible");
        // If exactly one visible link sits in the floating bottom bar, it wins even when another
        // bar also shows one; otherwise every visible a.submitPost is considered. E.g. floating
        // count 0 with two visible elsewhere stops.
        var selected = await floating.CountAsync() == 1 ? floating : page.Locator("a.submitPost:visible");
        if (await selected.CountAsync() != 1) throw Stop();
        return await selected.ElementHandleAsync() ?? throw Stop();
    }

    /// <summary>
    /// Returns the journal's stored copy of the step created for this save. The order of steps is:
    /// plan check, first read, button lookup, journal step, second read with the 60-second check,
    /// button recheck, gate install, click, traffic wait, optional acknowledgement, review marking.
    /// </summary>
    public async Task<PortalRakuyaStep> ApplyAsync(IPage page, Guid planId, string observedMemberEmail,
        CancellationToken ct, Action? ensureSession = null)
    {
        var journal = new PortalDrafts(store);
        IFrame? frame = null;
        // Count of main-frame navigations since subscription. It is written on Playwright's event
        // thread with Interlocked and read with Volatile.Read, so later comparisons see the
        // current count.
        int navigated = 0;
        EventHandler<IFrame> onNavigated = (_, changed) =>
        {
            // Only the captured main frame counts; child-frame navigations are ignored.
            if (ReferenceEquals(changed, frame))
                Interlocked.Increment(ref navigated);
        };
        PortalRakuyaStep? started = null;
        IElementHandle? button = null;
        IJSHandle? clickGate = null;
        // Assigned before subscribing, so the handler's reference check has its target from the
        // first event.
        frame = page.MainFrame;
        page.FrameNavigated += onNavigated;
        try
        {
            ct.ThrowIfCancellationRequested();
            var plan = journal.Get(planId);
            // The plan must be at ProfileSelected, target this portal, name an existing listing
            // and carry a review whose member email equals the observed one; otherwise nothing is
            // read or clicked.
            if (plan.State != PortalDraftState.Submitted ||
                plan.Identity.Portal != PropertyPortal.Rakuya || plan.ExistingId is null ||
                plan.RakuyaReview is null || plan.RakuyaReview.MemberEmail != observedMemberEmail)
                throw Stop();

            // Runs between every async stage. The session callback sits between two cancellation
            // checks. The URL is passed to RequireUrl with the listing id. Then no navigation may
            // have occurred, the main frame must be unchanged, and the stored account's email must
            // still equal the observed one.
            void ConfirmSamePage()
            {
                ct.ThrowIfCancellationRequested();
                ensureSession?.Invoke();
                ct.ThrowIfCancellationRequested();
                PortalRakuyaEditorReader.RequireUrl(page.Url, plan.ExistingId);
                if (Volatile.Read(ref navigated) != 0 || !ReferenceEquals(page.MainFrame, frame) ||
                    new PortalRakuyaAccounts(store).Find(plan.Identity.AccountId)?.Email != observedMemberEmail)
                    throw Stop();
            }

            ConfirmSamePage();
            // Start of the observation window that bounds both the 60-second check and the gate's
            // deadline.
            var began = time.GetUtcNow();
            // This snapshot becomes both the journal readback and the gate's expected values.
            var original = await PortalRakuyaEditorReader.ReadAsync(page, plan.ExistingId, ct);
            ConfirmSamePage();
            // WaitAsync(ct) lets cancellation abandon these calls, which take no token themselves.
            button = await Control(page).WaitAsync(ct);
            await RequireButton(button).WaitAsync(ct);
            ConfirmSamePage();
            // Captures what was observed before the step opens, including both observation
            // timestamps.
            var readback = new PortalRakuyaStepReadback(
                ExistingId: plan.ExistingId,
                MemberEmail: observedMemberEmail,
                StartedAt: began,
                CheckedAt: time.GetUtcNow(),
                Values: original.Values,
                HousingSourceUrls: original.PhotoUrls,
                LayoutSourceUrls: original.LayoutPhotoUrls
            );
            // From here a journal step exists, so any later exception is routed to review marking
            // in the catch block.
            started = journal.BeginRakuyaStep(plan.Id,
                new PortalRakuyaStepRequest(PortalRakuyaStepKind.Save), readback, time.GetUtcNow());
            ConfirmSamePage();
            // A second read after the journal write; the hash comparison catches edits made while
            // the step was being stored.
            var immediatelyBefore = await PortalRakuyaEditorReader.ReadAsync(page, plan.ExistingId, ct);
            ConfirmSamePage();
            // E.g. began at 0 s and checked at 61 s stops even with identical data.
            if (DataJson.Hash(immediatelyBefore) != DataJson.Hash(original) ||
                time.GetUtcNow() - began >
                TimeSpan.FromSeconds(60))
                throw Stop();
            // The same handle is re-vetted, since it may have changed during the journal write and
            // second read.
            await RequireButton(button).WaitAsync(ct);
            ConfirmSamePage();
            // validForMilliseconds is min(15000, 60000 − elapsed). E.g. 52 s elapsed gives 8000 ms
            // and 10 s gives 15000 ms. A negative value leaves the in-page deadline already
            // passed, so the click is blocked.
            clickGate = await button.EvaluateHandleAsync(ClickGateScript, new
            {
                url = page.Url,
                values = original.Values,
                photoUrls = original.PhotoUrls,
                layoutPhotoUrls = original.LayoutPhotoUrls,
                validForMilliseconds = Math.Min(15000d, 60000d -
                                                        (time.GetUtcNow() - began).TotalMilliseconds)
            });
            ConfirmSamePage();
            // Subscribed before the click so none of its requests are missed; disposing detaches
            // the handlers on every exit from this block.
            using (var traffic = new SaveTraffic(page, frame))
            {
                // A Playwright click with a 15-second timeout, issued through SpacedAsync; the
                // gate decides whether the page receives it.
                await FacebookClick.SpacedAsync(
                    () => button.ClickAsync(new ElementHandleClickOptions { Timeout = 15000 }), ct);
                ct.ThrowIfCancellationRequested();
                ensureSession?.Invoke();
                // While still on the same page, the gate state must show delivered and not
                // blocked. After a navigation, the handle's page context no longer exists, so the
                // outcome is left to the traffic wait.
                if (Volatile.Read(ref navigated) == 0 && ReferenceEquals(page.MainFrame, frame) &&
                    !await clickGate.EvaluateAsync<bool>("s=>s.delivered&&!s.blocked"))
                    throw Stop();
                // Non-null only when a finished navigation equals the current URL once traffic has
                // settled.
                var completionUrl = await traffic.WaitAsync(responseWait ?? TimeSpan.FromSeconds(30),
                    ensureSession, ct);
                ct.ThrowIfCancellationRequested();
                // The completion page must carry this listing's id before any acknowledgement is
                // considered.
                if (completionUrl is not null &&
                    PortalRakuyaSaveAcknowledgement.CompletionId(completionUrl) == plan.ExistingId)
                {
                    // This navigation-count snapshot is compared again at the end, so a navigation
                    // during the heading checks rejects the acknowledgement.
                    var revision = Volatile.Read(ref navigated);
                    var heading = page.GetByRole(AriaRole.Heading,
                        new PageGetByRoleOptions { Name = "物件資訊修改成功！", Exact = true });
                    // At least one navigation, exactly one visible heading with the exact success
                    // name, and the page still at the completion URL.
                    if (revision > 0 &&
                        await heading.CountAsync().WaitAsync(ct) == 1 &&
                        await heading.IsVisibleAsync().WaitAsync(ct) && page.Url == completionUrl &&
                        revision == Volatile.Read(ref navigated))
                    {
                        ensureSession?.Invoke();
                        ct.ThrowIfCancellationRequested();
                        // One timestamp is used both inside the acknowledgement and for the
                        // journal entry.
                        var acknowledged = time.GetUtcNow();
                        journal.AcknowledgeRakuyaSave(plan.Id, started.Id,
                            new PortalRakuyaSaveAcknowledgement(completionUrl, "物件資訊修改成功！", acknowledged),
                            acknowledged);
                    }
                }
                // Review is marked even after an acknowledgement; the message says two read-only
                // re-reads of the listing will follow.
                journal.NeedsReview(plan.Id,
                    "已嘗試儲存一次，網站請求已結束，接下來會重新讀取原案兩次確認結果。");
                // Single throws unless the step appears exactly once in the plan.
                return journal.Get(plan.Id).RakuyaSteps.Single(s => s.Id == started.Id);
            }
        }
        catch
        {
            // Failures before the step began leave the journal untouched; after that, the plan is
            // marked for read-only verification and the exception is rethrown.
            if (started is not null)
                journal.NeedsReview(planId,
                    "樂屋儲存已留下單次紀錄，結果尚未完整確認；只會唯讀查證，不重新上傳或儲存。");
            throw;
        }
        finally
        {
            // Unsubscribed first, so navigation counting stops before cleanup touches the page.
            page.FrameNavigated -= onNavigated;
            // Removing the in-page listener and releasing the handle are attempted separately.
            // Playwright errors, such as from a navigated or closed page, are swallowed, so
            // cleanup does not replace the original outcome.
            if (clickGate is not null)
            {
                try
                {
                    await clickGate.EvaluateAsync("s=>s.dispose()");
                }
                catch (PlaywrightException)
                {
                }

                try
                {
                    await clickGate.DisposeAsync();
                }
                catch (PlaywrightException)
                {
                }
            }

            // The button handle is released the same way, ignoring Playwright errors.
            if (button is not null)
                try
                {
                    await button.DisposeAsync();
                }
                catch (PlaywrightException)
                {
                }
        }
    }

    /// <summary>
    /// Tracks member-site requests from the captured frame after the click. Only POST, PUT, PATCH
    /// and DELETE requests start tracking, and once one is seen, navigation requests are tracked
    /// too. Handlers run on Playwright's threads, so all shared state is read and written under the
    /// pending lock; WaitAsync polls it every 100 ms.
    /// </summary>
    internal sealed class SaveTraffic : IDisposable
    {
        /// <summary>
        /// Both the total wait and the time since the last activity must reach this before the
        /// traffic counts as settled.
        /// </summary>
        private static readonly TimeSpan QuietPeriod = TimeSpan.FromMilliseconds(500);
        private readonly IPage page;
        private readonly IFrame frame;
        /// <summary>
        /// Tracked requests that are still in flight, each with its start order and whether a
        /// response has arrived.
        /// </summary>
        private readonly Dictionary<IRequest, Call> pending = new();
        /// <summary>
        /// The most recent normally finished navigation with its ordinal; WaitAsync consumes it
        /// once the page URL matches.
        /// </summary>
        private (string Url, int Ordinal)? finishedNavigation;
        private int requestOrdinal;
        /// <summary>
        /// Stopwatch timestamp of the latest tracked start or settle; responses do not update it.
        /// </summary>
        private long lastActivity;
        private bool sawMutation;
        /// <summary>
        /// Sticky: set by any tracked response status of 400 or more or any interrupted tracked
        /// request.
        /// </summary>
        private bool failed;
        /// <summary>
        /// Subscribes four page events; Dispose must run to detach them.
        /// </summary>
        public SaveTraffic(IPage page, IFrame frame)
        {
            this.page = page;
            this.frame = frame;
            page.Request += Started;
            page.Response += Responded;
            page.RequestFinished += Finished;
            page.RequestFailed += Interrupted;
        }

        /// <summary>
        /// Requires an absolute https URL on the member host, the default port and no user info;
        /// anything else is ignored here or treated as leaving the site in WaitAsync.
        /// </summary>
        private static bool IsMemberUrl(string value) =>
            Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps &&
            uri.Host == "member.rakuya.com.tw" && uri.IsDefaultPort && uri.UserInfo.Length == 0;

        private void Started(object? sender, IRequest request)
        {
            if (!IsMemberUrl(request.Url)) return;
            try
            {
                // If reading the request's frame throws, the request is ignored like a foreign
                // frame.
                if (!ReferenceEquals(request.Frame, frame)) return;
            }
            catch (PlaywrightException)
            {
                return;
            }

            var mutation = request.Method is "POST" or "PUT" or "PATCH" or "DELETE";
            lock (pending)
            {
                // E.g. a GET before any write is ignored, a POST is tracked, and a navigation GET
                // after that POST is tracked.
                if (!mutation && !(sawMutation && request.IsNavigationRequest)) return;
                sawMutation |= mutation;
                pending.TryAdd(request, new Call(++requestOrdinal, false));
                lastActivity = Stopwatch.GetTimestamp();
            }
        }

        private void Responded(object? sender, IResponse response)
        {
            lock (pending)
            {
                // Responses to untracked requests are ignored.
                if (!pending.TryGetValue(response.Request, out var call)) return;
                pending[response.Request] = call with { HasResponse = true };
                // An error status marks failure, but the call stays pending until its finish or
                // fail event.
                failed |= response.Status >= 400;
            }
        }

        private void Finished(object? sender, IRequest request) => Settle(request, false);
        private void Interrupted(object? sender, IRequest request) => Settle(request, true);

        /// <summary>
        /// Removes a tracked call; an interruption marks failure, and a normally finished
        /// navigation records its URL and ordinal.
        /// </summary>
        private void Settle(IRequest request, bool interrupted)
        {
            lock (pending)
            {
                // Late or untracked events change nothing.
                if (!pending.Remove(request, out var call)) return;
                failed |= interrupted;
                if (!interrupted && request.IsNavigationRequest)
                    finishedNavigation = (request.Url, call.Ordinal);
                lastActivity = Stopwatch.GetTimestamp();
            }
        }

        /// <summary>
        /// Returns the committed navigation URL if it is still the current URL when traffic
        /// settles, otherwise null. Leaving the site, failed traffic and timeout throw
        /// NeedsUserException.
        /// </summary>
        public async Task<string?> WaitAsync(TimeSpan timeout, Action? ensureSession, CancellationToken ct)
        {
            var elapsed = Stopwatch.StartNew();
            string? committedNavigation = null;
            while (elapsed.Elapsed < timeout)
            {
                ct.ThrowIfCancellationRequested();
                ensureSession?.Invoke();
                // A closed page or a URL off the member site means the outcome can only be checked
                // by the user.
                if (page.IsClosed || !IsMemberUrl(page.Url))
                    throw new NeedsUserException("已離開樂屋會員網站，這筆儲存結果待查證。");
                lock (pending)
                {
                    // When the finished navigation is where the page now is, earlier tracked calls
                    // that already have a response are dropped, so they cannot hold the wait open.
                    // E.g. a responded POST with ordinal 1 is removed when the navigation with
                    // ordinal 2 matches.
                    if (finishedNavigation is { } navigation && navigation.Url == page.Url)
                    {
                        foreach (var request in pending.Where(p => p.Value.Ordinal < navigation.Ordinal &&
                                                                   p.Value.HasResponse).Select(p => p.Key)
                                     .ToArray())
                            pending.Remove(request);
                        committedNavigation = navigation.Url;
                        finishedNavigation = null;
                    }

                    // Settled means a write was seen, nothing is pending, and at least 500 ms have
                    // passed both overall and since the last activity.
                    if (sawMutation && pending.Count == 0 && elapsed.Elapsed >= QuietPeriod &&
                        Stopwatch.GetElapsedTime(lastActivity) >= QuietPeriod)
                    {
                        // Failure is only reported at settle time, after all tracked calls have
                        // ended.
                        if (failed)
                            throw new NeedsUserException("樂屋儲存的連線中斷或網站回應有錯誤，請查看上次結果。");
                        // Null when no navigation committed or the page has moved on since.
                        return committedNavigation == page.Url ? committedNavigation : null;
                    }
                }

                // Polls every 100 ms; cancellation ends the delay.
                await Task.Delay(100, ct);
            }

            // Reached also when a write completed but traffic never stayed quiet long enough to
            // settle.
            throw new NeedsUserException("等候樂屋儲存回應逾時，這筆結果待查證，請查看上次結果。");
        }

        public void Dispose()
        {
            page.Request -= Started;
            page.Response -= Responded;
            page.RequestFinished -= Finished;
            page.RequestFailed -= Interrupted;
        }

        /// <summary>
        /// The ordinal orders calls against finished navigations; HasResponse lets answered calls
        /// be dropped once a later navigation commits.
        /// </summary>
        private readonly record struct Call(int Ordinal, bool HasResponse);
    }
}
