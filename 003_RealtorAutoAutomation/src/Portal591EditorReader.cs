/*
 * Confirms the browser is on the 591 sale edit page for an id, waits for the confirm button, then
 * repeatedly runs an in-page script that scrapes the form into named values, thumbnail sources and
 * layout errors. It stops when a title and a positive price appear, and gives up after 15 seconds.
 * The URL is checked around every scrape, and photo sources become https URLs or local hash
 * identities.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

/// <summary>Reads the already matched 591 sale editor snapshot, including thumbnail identities.</summary>
public static class Portal591EditorReader
{
    /// <summary>
    /// Mirrors the JSON the scrape script returns, and Url is the page location at the moment of
    /// the scrape.
    /// </summary>
    sealed record Capture(string Url, Dictionary<string, string> Values, string[] PhotoUrls, string[] Errors);

    /// <summary>
    /// Returns the selected label texts for the entrustment and service-fee rows, or null unless
    /// there are exactly four visible radios named radioGroup, all inside those rows. Each row must
    /// hold two enabled ones with the expected texts and values in order, and the ant wrapper and
    /// inner checked classes must agree, with exactly one marked per row. Since all four share a
    /// name, the browser keeps at most one natively checked, so the classes decide each row and the
    /// single native check must be one of the two chosen.
    /// </summary>
    const string ReadControlledContractPair = """
        (entrustment,serviceFee)=>{
          const visible=e=>e.getClientRects().length>0;
          const radios=row=>row?Array.from(row.querySelectorAll('input[type="radio"]')).filter(visible):[];
          const paired=[radios(entrustment),radios(serviceFee)];
          const names=[['有簽訂','有簽訂專任約'],['收取服務費','不收服務費']],codes=[['1','3'],['1','0']];
          const sameName=Array.from(document.querySelectorAll('input[type="radio"][name="radioGroup"]')).filter(visible),chosen=[];
          if(sameName.length!==4 || !sameName.every(e=>paired.flat().includes(e)))return null;
          for(const [g,group] of paired.entries()){
            if(group.length!==2)return null;
            const marked=[];
            for(const [i,e] of group.entries()){
              const wrapper=e.closest('label'),inner=e.closest('.ant-radio');
              const outerChecked=!!wrapper?.classList.contains('ant-radio-wrapper-checked'),innerChecked=!!inner?.classList.contains('ant-radio-checked');
              if(e.disabled||e.name!=='radioGroup'||!e.classList.contains('ant-radio-input')||!wrapper?.classList.contains('ant-radio-wrapper')||!inner||
                wrapper.textContent.trim()!==names[g][i]||e.value!==codes[g][i]||outerChecked!==innerChecked)return null;
              if(outerChecked)marked.push(e);
            }
            if(marked.length!==1)return null;
            chosen.push(marked[0]);
          }
          const native=paired.flat().filter(e=>e.checked);
          return native.length===1 && chosen.includes(native[0]) ? chosen.map(e=>e.closest('label').textContent.trim()) : null;
        }
        """;

    /// <summary>
    /// True only when the pair reads cleanly and the entrustment choice is exactly that row's first
    /// option text.
    /// </summary>
    internal static async Task<bool> HasGeneralControlledEntrustmentAsync(Microsoft.Playwright.IPage page, Microsoft.Playwright.ILocator row)
    {
        var fee = await Portal591EditorWriter.Row(page, "服務費");
        return await ReadContractPairAsync(row, fee) is { Length: > 0 } pair && pair[0] == "有簽訂";
    }

    /// <summary>
    /// The fee row goes to the script as an element handle argument while the script runs on the
    /// entrustment row, and the handle is disposed afterwards. A missing fee element gives null.
    /// </summary>
    internal static async Task<string[]?> ReadContractPairAsync(Microsoft.Playwright.ILocator row, Microsoft.Playwright.ILocator fee)
    {
        var handle = await fee.ElementHandleAsync();
        if (handle is null) return null;
        await using (handle) return await row.EvaluateAsync<string[]?>(ReadControlledContractPair, handle);
    }

    public static void RequireUrl(string url, string id)
    {
        if (!Regex.IsMatch(id, @"\A[1-9][0-9]{3,19}\z") || !Uri.TryCreate(url, UriKind.Absolute, out var u)
            || u.Scheme != Uri.UriSchemeHttps || u.Host != "user.591.com.tw" || !u.IsDefaultPort || u.UserInfo.Length != 0
            || u.AbsolutePath != "/post/two/sale/" + id || u.Query.Length != 0 || u.Fragment.Length != 0)
            throw new NeedsUserException("目前不是這筆 591 原物件的出售修改頁，已停止；沒有寫入網站。");
    }

    public static async Task<Portal591EditorSnapshot> ReadAsync(Microsoft.Playwright.IPage page, string id, System.Threading.CancellationToken ct, bool allowLocalPreviews = false)
    {
        ct.ThrowIfCancellationRequested(); RequireUrl(page.Url, id);
        await page.GetByRole(Microsoft.Playwright.AriaRole.Button, new() { Name = "確認修改", Exact = true })
            .WaitForAsync(new() { State = Microsoft.Playwright.WaitForSelectorState.Visible, Timeout = 15_000 })
            .WaitAsync(ct);
        var deadline = DateTimeOffset.UtcNow.AddSeconds(15);
        while (DateTimeOffset.UtcNow < deadline)
        {
            // After each scrape both the captured location and the current URL are checked again,
            // so values read during a navigation away end in an exception instead of a snapshot.
            ct.ThrowIfCancellationRequested(); RequireUrl(page.Url, id);
            var c = DataJson.Deserialize<Capture>(await page.EvaluateAsync<string>(Script));
            RequireUrl(c.Url, id); RequireUrl(page.Url, id);
            // Reported layout errors are not retried: one error ends the read, and duplicate
            // messages are collapsed.
            if (c.Errors.Length != 0) throw new InvalidDataException("591 表單讀取未完成：" + string.Join("；", c.Errors.Distinct(StringComparer.Ordinal)));
            var photos = PhotoSources(c.PhotoUrls, allowLocalPreviews);
            // A blank title, or a price that is missing, unparseable or not above zero, means the
            // form is still loading, so it waits 200 ms and scrapes again. "1,280" parses to 1280
            // under the invariant number style.
            if (!string.IsNullOrWhiteSpace(c.Values["title"]) && decimal.TryParse(c.Values["price"], NumberStyles.Number, CultureInfo.InvariantCulture, out var price) && price > 0)
                return new(id, c.Values, photos);
            await Task.Delay(200, ct);
        }
        throw new NeedsUserException("591 原物件資料尚未完整載入，已停止；沒有寫入網站。");
    }

    /// <summary>
    /// Keeps https sources as they are. When allowLocalPreviews is set, it turns a base64 jpeg or
    /// png data URL into "local-sha256:" plus the uppercase hex SHA-256 of the decoded bytes, so
    /// identical previews get identical identities. Order is preserved.
    /// </summary>
    internal static string[] PhotoSources(IEnumerable<string> sources, bool allowLocalPreviews) => sources.Select(source =>
    {
        if (source.StartsWith("https://", StringComparison.Ordinal)) return source;
        // Other schemes, disallowed previews and data URLs over 35,000,000 characters throw before
        // decoding. Decoded images over 25,000,000 bytes throw after decoding.
        if (!allowLocalPreviews || source.Length > 35_000_000 || !Regex.IsMatch(source, @"\Adata:image/(jpeg|png);base64,"))
            throw new InvalidDataException("照片仍為本機預覽，尚未對應網站上傳完成證據。");
        var bytes = Convert.FromBase64String(source[(source.IndexOf(',') + 1)..]);
        if (bytes.Length > 25_000_000) throw new InvalidDataException("照片預覽超過網站限制。");
        return "local-sha256:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
    }).ToArray();

    /// <summary>
    /// The $$ raw string lets {{ReadControlledContractPair}} embed the shared pair function while
    /// single braces stay JavaScript. The script reads only visible elements and records an error
    /// whenever a needed field is not found exactly once or a group has an unexpected count, such
    /// as three address selections, four house-number inputs, two floor inputs or four layout
    /// spinners. The pair function is used only when a radio named radioGroup sits in the contract
    /// rows, and the thumbnail count must equal 30 minus the remaining-upload number shown.
    /// </summary>
    const string Script = $$"""
() => {
  const values={}, errors=[], visible=e=>e && e.getClientRects().length>0;
  const clean=s=>(s||'').replace(/\s+/g,' ').trim();
  const all=(root,selector)=>root?Array.from(root.querySelectorAll(selector)).filter(visible):[];
  const unique=(items,label)=>{if(items.length!==1){errors.push(label+'欄位無法唯一確認');return null;}return items[0];};
  const group=(key,label)=>unique(all(document,'[data-position="'+key+'"]'),label);
  const labelRow=name=>{
    const labels=all(document,'label').filter(e=>clean(e.title||e.textContent).replace(/\s|\(說明\)|說明/g,'')===name);
    const label=unique(labels,name);return label?.closest('.ant-form-row,.ant-form-item');
  };
  const inputs=row=>all(row,'input').filter(e=>!e.disabled && e.type!=='hidden' && !['checkbox','radio','search'].includes(e.type) && e.getAttribute('role')!=='combobox');
  const spin=row=>inputs(row).filter(e=>e.getAttribute('role')==='spinbutton'||e.type==='number');
  const text=row=>inputs(row).filter(e=>e.getAttribute('role')!=='spinbutton'&&e.type!=='number');
  const inputValue=(items,label)=>{const e=unique(items,label);return e?e.value:'';};
  const pick=(row,label)=>{const selected=all(row,'input[type="radio"]').filter(e=>!e.disabled&&e.checked);if(selected.length>1)errors.push(label+'選項不明');return selected.length===1?clean(selected[0].closest('label')?.textContent):'';};
  const selected=(row,label)=>{const items=all(row,'.ant-select-selection-item');if(items.length>1)errors.push(label+'選項不明');return items.length===1?clean(items[0].getAttribute('title')||items[0].textContent):'';};
  const address=group('address','出售地址'), addressChoices=all(address,'.ant-select-selection-item');
  if(addressChoices.length!==3) errors.push('出售地址縣市鄉鎮與路段尚未完整');
  ['city','district','road'].forEach((key,i)=>values[key]=addressChoices[i]?clean(addressChoices[i].getAttribute('title')||addressChoices[i].textContent):'');
  const addressInputs=inputs(address);if(addressInputs.length!==4) errors.push('門牌欄位格式已改變');
  ['lane','alley','number','numberPart'].forEach((key,i)=>values[key]=addressInputs[i]?.value||'');
  const floor=unique(all(document,'.ant-form-row,.ant-form-item').filter(e=>e.textContent.includes('出售樓層0為整棟')&&!Array.from(e.children).some(c=>c.matches('.ant-form-row,.ant-form-item'))),'出售樓層');
  const floorInputs=inputs(floor);if(floorInputs.length!==2) errors.push('出售樓層欄位格式已改變');
  values.floor=floorInputs[0]?.value||'';values.unit=floorInputs[1]?.value||'';
  values.totalFloor=inputValue(spin(group('total_floor','出售總樓層')),'出售總樓層');
  const community=group('community_name','社區名稱');
  values.community=clean(unique(all(community,'.select-value'),'已選取社區')?.textContent);
  const layout=spin(group('layout','格局'));if(layout.length!==4)errors.push('格局欄位格式已改變');
  ['rooms','halls','bathrooms','balconies'].forEach((key,i)=>values[key]=layout[i]?.value||'');
  const ageRow=group('age','建築完工時間'), age=spin(ageRow);if(age.length!==3)errors.push('建築完工日期欄位格式已改變');
  ['rocYear','month','day'].forEach((key,i)=>values[key]=age[i]?.value||'');
  values.ageType=pick(ageRow,'建築完工時間');values.direction=selected(group('direction','朝向'),'朝向');
  const area=group('house_area','權狀坪數');values.houseArea=inputValue(spin(area),'權狀坪數');values.areaUnit=selected(area,'坪數單位');values.areaParking=pick(area,'車位面積');
  for(const [label,key] of [['主建物','mainArea'],['附屬建物','attachedArea'],['共有部分','sharedArea'],['土地坪數土地持分坪數','landArea']]) values[key]=inputValue(spin(labelRow(label)),label);
  const price=group('price','售價');values.price=inputValue(text(price),'售價');values.priceParking=pick(price,'車位價格');
  values.downPaymentPercent=inputValue(spin(labelRow('自備款')),'自備款比例');
  const management=labelRow('管理費');values.managementFee=pick(management,'管理費')==='無'?'0':inputValue(spin(management),'管理費');values.managementPeriod=selected(management,'管理費繳費週期');
  values.lease=pick(labelRow('帶租約'),'帶租約');values.decoration=pick(labelRow('裝潢程度'),'裝潢程度');
  values.title=inputValue(text(labelRow('廣告標題')),'廣告標題');
  const editor=unique(all(document,'#are-wrapper[contenteditable="true"][role="textbox"]'),'特色描述');
  values.description=editor?Array.from(editor.querySelectorAll('p')).filter(visible).map(p=>p.innerText||'').join('\n'):'';
  const entrustment=labelRow('委託書'),serviceFee=labelRow('服務費');
  const pairedRows=[entrustment,serviceFee],paired=pairedRows.map(row=>all(row,'input[type="radio"]'));
  if(paired.flat().some(e=>e.name==='radioGroup')){
    const choice=({{ReadControlledContractPair}})(entrustment,serviceFee);
    if(!choice)errors.push('委託書／服務費的同名單選欄位尚未完整確認');
    values.entrustment=choice?.[0]??'';
    values.serviceFee=choice?.[1]??'';
  }else{
    values.entrustment=pick(entrustment,'委託書');values.serviceFee=pick(serviceFee,'服務費');
  }
  const pictures=group('pictures','房屋照片');
  const items=all(pictures,'.image-sort .wrapper > .image-item');
  const photoUrls=items.map(item=>{const images=all(item,'.image-content img');if(images.length!==1)errors.push('照片縮圖無法唯一確認');return images[0]?.currentSrc||images[0]?.src||'';});
  const remaining=pictures?.textContent.match(/還可以上傳([0-9]+)張照片/);
  if(!remaining || 30-Number(remaining[1])!==photoUrls.length)errors.push('照片張數尚未完整或格式已改變');
  return JSON.stringify({url:location.href,values,photoUrls,errors});
}
""";
}
