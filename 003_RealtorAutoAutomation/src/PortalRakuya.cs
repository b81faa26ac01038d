/*
 * Reads one saved for-sale listing from the portal's edit page in a Playwright browser and returns
 * it as a snapshot, without submitting anything. ReadAsync checks the page address, runs the
 * in-page Script, and checks the address again against the URL the script reports. It then accepts
 * the capture only when the script found no problems, the title and price look valid, and every
 * photo link points to the portal's static image host. Until that happens it polls every 200 ms
 * for up to 15 seconds. Any mismatch ends in a NeedsUserException carrying a message for the user.
 */
using System.Text.RegularExpressions;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

public static class PortalRakuyaEditorReader
{
    /// <summary>
    /// The script runs inside the page and returns one JSON string holding the URL, a flat values
    /// map keyed by element id or radio/checkbox group name, both photo lists and an error list.
    /// Extra keys use suffixes: ".label" holds a chosen option's text and ".enabled" records
    /// whether a floor input is disabled. Each lookup marks its id or group as consumed. The final
    /// sweep reports any visible input, select or textarea that was not consumed, so a new visible
    /// field on the page blocks the read until the script handles it.
    /// </summary>
    internal const string Script = """
    () => {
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
    }
    """;

    /// <summary>
    /// Accepts only one exact page address, and only when the id is 8 to 40 lowercase hex
    /// characters. The URL must be absolute https on the fixed member host with the default port
    /// and no user info or fragment. The path must be the edit path, and the whole query must equal
    /// "?ehid=" plus the id. For example, id "abc12345" accepts "?ehid=abc12345", but
    /// "?ehid=abc12345&amp;x=1" and "?ehid=ABC12345" both fail.
    /// </summary>
    public static void RequireUrl(string url, string id)
    {
        if (!(Regex.IsMatch(id, @"\A[0-9a-f]{8,40}\z", RegexOptions.CultureInvariant)
            && Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == "https"
            && u.Host == "member.rakuya.com.tw" && u.IsDefaultPort
            && u.UserInfo.Length == 0 && u.AbsolutePath == "/sell/post/edit"
            && u.Query == "?ehid=" + id && u.Fragment.Length == 0))
            throw new NeedsUserException("目前不是這筆樂屋原物件的出售修改頁，已停止；沒有寫入網站。");
    }

    /// <summary>
    /// Polls the page until a capture passes every check, then returns it as a snapshot.
    /// Cancellation stops the loop, and a 15 second limit turns a form that never settles into a
    /// user-facing stop.
    /// </summary>
    public static async Task<PortalRakuyaEditorSnapshot> ReadAsync(Microsoft.Playwright.IPage page,
        string id, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Checking before the first evaluation means the script never runs on some other page.
        RequireUrl(page.Url, id);
        // The deadline is measured in UTC wall-clock time. An attempt that starts just before it
        // still runs to completion, so the whole call can last a little longer than 15 seconds.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(15);
        while (DateTimeOffset.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            // The page can navigate during the previous delay, so the address is checked again
            // before every evaluation.
            RequireUrl(page.Url, id);
            // WaitAsync lets cancellation give up on an evaluation that never returns. The script
            // returns a JSON string rather than an object, and DataJson turns it into a Capture.
            var c = DataJson.Deserialize<Capture>(await page.EvaluateAsync<string>(Script).WaitAsync(ct));
            // The URL here is location.href as seen inside the page at capture time. Checking it
            // catches a navigation that happened between the check above and the script run.
            RequireUrl(c.Url, id);
            // An attempt is accepted only if the script reported no errors, the title is 1 to 25
            // characters, and the price parses as a positive decimal. The parse allows only digits
            // and a decimal point, so "1280.5" passes, while "1,280" and "-5" fail and cause
            // another attempt rather than an exception.
            if (c.Errors.Length == 0 && c.Values.GetValueOrDefault("hname") is { Length: > 0 and <= 25 } title
                && decimal.TryParse(c.Values.GetValueOrDefault("listprice"),
                    System.Globalization.NumberStyles.AllowDecimalPoint,
                    System.Globalization.CultureInfo.InvariantCulture, out var price) && price > 0)
            {
                // This check throws at once instead of retrying. An empty currentSrc fails
                // Uri.TryCreate. A blob: or data: preview fails the https scheme check, and a link
                // on any other host fails the host check.
                foreach (var url in c.PhotoUrls.Concat(c.LayoutPhotoUrls))
                    if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != "https"
                        || u.Host != "static.rakuya.com.tw" || !u.IsDefaultPort || u.UserInfo.Length != 0
                        || u.Fragment.Length != 0)
                        throw new NeedsUserException(
                            "樂屋照片仍是本機預覽、來源不明或網址已改變，請先核對；沒有寫入網站。");
                // The snapshot keeps the requested id together with the values map and both photo
                // lists exactly as the script captured them.
                return new PortalRakuyaEditorSnapshot(id, c.Values, c.PhotoUrls, c.LayoutPhotoUrls);
            }
            // Waits 200 ms between attempts. If cancellation is requested during the wait,
            // Task.Delay throws and the loop ends.
            await Task.Delay(200, ct);
        }
        // Reached only when no attempt passed every check before the deadline, which covers forms
        // still loading and forms the script reports as unrecognised.
        throw new NeedsUserException("樂屋原物件欄位或照片尚未完整載入，或這種表單尚未核對，已停止；沒有寫入網站。");
    }

    /// <summary>
    /// Matches the JSON object the script builds: url, values, photoUrls, layoutPhotoUrls and
    /// errors.
    /// </summary>
    private sealed record Capture(string Url, Dictionary<string, string> Values,
        string[] PhotoUrls, string[] LayoutPhotoUrls, string[] Errors);
}

public sealed record PortalRakuyaFieldRow(string Key, string Label, string Original, string Proposed,
    string Note, bool Changed);
