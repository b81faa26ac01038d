/*
 * Refills one closed sale listing on the 591 portal in place, then proves the result by reading it
 * back. RunAsync checks the plan, account, inventory and the original editor's address, marks the
 * journal as begun, and writes a receipt; WriteAndVerifyAsync fills the fields, uploads photos one
 * at a time, saves once, and hands off to VerifyAsync. Each risky step is first recorded in the
 * receipt file, and the resume paths read it to refuse any resend. ResumeBeforeSaveAsync continues
 * only runs that never tried to save. ResumeResolvedSaveAsync continues a tried save only against
 * a hash-bound proof, writing a per-operation child receipt.
 */
using System.Text.RegularExpressions;
using RealtorAuto.Core;
using System.Security.Cryptography;

namespace RealtorAuto.Automation;

/// <summary>
/// Holds no state besides the store; every method reopens the journal and accounts from it, so
/// journal state and receipt files are the only memory between calls.
/// </summary>
public sealed class Portal591Backfill
{
    private LocalStore store;
    public Portal591Backfill(LocalStore store) => this.store = store;

    /// <summary>
    /// Original receipt for a plan, one per plan id; RunAsync refuses to start when it exists, and
    /// other evidence files are written beside it.
    /// </summary>
    private string ReceiptPath(Guid id) => Path.Combine(store.Workspace, "portal-backfill", "591", id + ".json");
    /// <summary>
    /// Writes a child receipt to its per-operation path after checking its hash bindings. Once a
    /// save operation exists, the original receipt is never overwritten, because
    /// RequireChildReceiptBinding hashes that file. The write goes to a uniquely named temp file
    /// and is then moved over the target, so a reader never sees a half-written receipt.
    /// </summary>
    private void SaveReceipt(Receipt receipt)
    {
        var path = ReceiptPath(receipt.PlanId);
        if (receipt.OperationId is { } operationId)
        {
            RequireChildReceiptBinding(receipt);
            path = OperationReceiptPath(receipt.PlanId, operationId);
        }
        else if (new PortalDrafts(store).GetSaveOperation(receipt.PlanId) is not null)
        {
            throw new InvalidOperationException("已有接續紀錄，不能覆寫原儲存收據。");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, DataJson.Serialize(receipt));
        File.Move(temporary, path, true);
    }
    /// <summary>
    /// Best-effort failure log in a new uniquely named file (CreateNew, UTF-8 without BOM); the
    /// message is capped at 20000 chars. IO and access errors are swallowed so that logging never
    /// replaces the exception the caller rethrows.
    /// </summary>
    private void RecordFailure(PortalDraftPlan plan, Exception error, Guid? operationId = null)
    {
        try { using var stream=new FileStream(Path.Combine(Path.GetDirectoryName(ReceiptPath(plan.Id))!,plan.Id+".failure-"+Guid.NewGuid().ToString("N")+".json"),FileMode.CreateNew,FileAccess.Write,FileShare.None); using var writer=new StreamWriter(stream,new System.Text.UTF8Encoding(false)); writer.Write(DataJson.Serialize(new{at=DateTimeOffset.UtcNow,planId=plan.Id,operationId,plan.ContentHash,phase="591Backfill",exceptionType=error.GetType().FullName,error=error.Message[..Math.Min(error.Message.Length,20000)]})); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Trims and collapses each whitespace run to one space, e.g. "  a \n  b " becomes "a b", so
    /// layout differences read back from the page don't count as mismatches.
    /// </summary>
    private static string Text(string value) => Regex.Replace(value.Trim(), @"\s+", " ");
    /// <summary>
    /// Nine address keys checked on the original listing before anything is written, so the wrong
    /// house is never overwritten.
    /// </summary>
    private static readonly string[] AddressKeys=["city","district","road","lane","alley","number","numberPart","floor","unit"];
    internal static string? PhotoIdentity(string url)=>Uri.TryCreate(url,UriKind.Absolute,out var u)&&u.Scheme=="https"&&u.IsDefaultPort&&u.UserInfo.Length==0&&u.Query.Length==0&&u.Fragment.Length==0&&u.Host.EndsWith(".591.com.tw",StringComparison.Ordinal)?(u.Host is "img1.591.com.tw" or "img2.591.com.tw"?"591-observed-img1-img2:":u.GetLeftPart(UriPartial.Authority))+Regex.Replace(u.AbsolutePath,@"!(?:x|198x142\.water2)\.jpg\z",""):null;
    /// <summary>
    /// Builds the full set of values the editor must show. It refuses when the source fields are
    /// incomplete, when the facts change under Portal591Defaults.Apply (compared by hash), when the
    /// description is over 2500 chars, or when the buyer-fee disclosure gives null. It copies the
    /// field values, then adds the description, an entrustment text (Signed or not) and a
    /// service-fee text.
    /// </summary>
    internal static Dictionary<string,string> Expected(PortalDraftPlan plan, Portal591SaleFields fields) { if(!fields.Ready) throw new InvalidOperationException("來源資料還沒齊，這次沒有寫入網站。請先確認："+string.Join("、",fields.Missing)+"。"); if(DataJson.Hash(plan.Facts)!=DataJson.Hash(Portal591Defaults.Apply(plan.Facts,false))) throw new InvalidOperationException("這份舊預覽尚未包含 591 固定填寫規則，請取消尚未送出的預覽後重新核對。"); if(plan.Description.Length>2500) throw new InvalidOperationException("591 完整說明超過 2500 字，請先調整並重新核對預覽。"); bool pays=Portal591Defaults.BuyerPaysServiceFee(plan.Disclosure)??throw new InvalidOperationException("請先核對公開的服務費提示，確認是否向買方收費。"); var expected=fields.Values.ToDictionary(); expected["description"]=plan.Description; expected["entrustment"]=plan.Entrustment==PortalEntrustment.General?"有簽訂":"有簽訂專任約"; expected["serviceFee"]=pays?"收取服務費":"不收服務費"; return expected; }
    /// <summary>
    /// The account id must match, and ClosedIdForPreview must return exactly the plan's ExistingId.
    /// The inventory item is looked up as "S" plus that id with Single, so a missing or duplicated
    /// item also throws.
    /// </summary>
    private static Portal591InventoryItem RequireClosed(PortalDraftPlan plan, Portal591InventorySnapshot inventory, string brokerId) { if(inventory.BrokerId!=brokerId) throw new InvalidOperationException("591 帳號身分已改變，請先核對原帳號。"); var closed=Portal591DuplicateReview.ClosedIdForPreview(plan.Facts,inventory,plan.ExistingId!,"S"+plan.ExistingId!); if(closed!=plan.ExistingId) throw new InvalidOperationException("591 原編號不符，已停止回填。"); return inventory.Items.Single(i=>i.Id=="S"+closed); }
    private static string FieldLabel(string key)=>key switch{"description"=>"完整說明","community"=>"社區名稱","entrustment"=>"委託書","serviceFee"=>"服務費","title"=>"廣告標題","price"=>"售價","city"=>"縣市","district"=>"鄉鎮市區","road"=>"路段","lane"=>"巷","alley"=>"弄","number"=>"門牌號碼","numberPart"=>"門牌附號","floor"=>"樓層","unit"=>"室別","houseArea"=>"建物坪數","landArea"=>"土地坪數","mainArea"=>"主建物","attachedArea"=>"附屬建物","sharedArea"=>"共有部分","areaUnit"=>"坪數單位","areaParking"=>"建物車位坪數","priceParking"=>"售價是否含車位","totalFloor"=>"總樓層","rooms"=>"房數","halls"=>"廳數","bathrooms"=>"衛浴數","balconies"=>"陽台數","rocYear"=>"完工年份","month"=>"完工月份","day"=>"完工日期","ageType"=>"屋齡填寫方式","managementFee"=>"管理費","managementPeriod"=>"管理費週期","downPaymentPercent"=>"自備款比例","lease"=>"帶租約","decoration"=>"裝潢程度","direction"=>"朝向",_=>"房屋欄位"};
    /// <summary>
    /// Each key must be present in the editor. Numeric keys compare as decimals when both sides
    /// parse with a decimal point only (invariant culture), so "1200" equals "1200.0". Otherwise,
    /// such as "1,200", which doesn't parse, both sides fall back to Text comparison. Passing keys
    /// gives the address-mismatch message; VerifyAsync catches it per key anyway.
    /// </summary>
    internal static void RequireValues(Portal591EditorSnapshot actual, IReadOnlyDictionary<string,string> expected, IEnumerable<string>? keys=null) { var numeric=new HashSet<string>(["price","houseArea","landArea","mainArea","attachedArea","sharedArea","totalFloor","rooms","halls","bathrooms","balconies","rocYear","month","day","managementFee","downPaymentPercent"],StringComparer.Ordinal); foreach(var key in keys??expected.Keys) { if(!actual.Values.TryGetValue(key,out var observed)) throw new InvalidOperationException("591「"+FieldLabel(key)+"」尚未完整讀回，請先查看原筆資料。"); var same=numeric.Contains(key)&&decimal.TryParse(expected[key],System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.InvariantCulture,out var e)&&decimal.TryParse(observed,System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.InvariantCulture,out var o)?e==o:Text(expected[key])==Text(observed); if(!same) throw new InvalidOperationException(keys is null?"591「"+FieldLabel(key)+"」與已確認的預覽不一致，這次先不儲存；請先查看原筆資料。":"591 原物件的門牌、樓或室與來源不符，已停止；沒有改寫地址或建立副本。"); } }
    /// <summary>
    /// Same count, same order, and every pair maps to a non-null, equal PhotoIdentity.
    /// RequirePhotos(x, []) therefore asserts no photos, and RequirePhotos(x, x) asserts every URL
    /// is well-formed.
    /// </summary>
    internal static void RequirePhotos(string[] actual,string[] expected)
    {
        if (actual.Length != expected.Length || actual.Zip(expected).Any(pair => PhotoIdentity(pair.First) is not { } identity || identity != PhotoIdentity(pair.Second)))
            throw new InvalidOperationException("照片張數、順序或上傳結果尚未查證，已停止；不會清空原照片或重送。");
    }
    /// <summary>
    /// The only entry that writes to a fresh plan: the plan must be checked, not yet written or
    /// submitted, and must target an existing closed id.
    /// </summary>
    public async Task<PortalDraftPlan> RunAsync(Guid planId, IPortal591BackfillBrowser browser, Action<string?>? progress, CancellationToken ct)
    {
        var journal = new PortalDrafts(store);
        var plan = journal.Get(planId);
        if (plan.Identity.Portal != PropertyPortal.Sale591 || plan.State != PortalDraftState.Confirmed || plan.ExistingId is null || plan.SubmittedAt is not null) throw new InvalidOperationException("請先核對 591 原關閉編號的有效預覽。已開始的回填只能查證，不能再次送出。");
        var fields = Portal591SaleFields.Build(plan.Facts); var expected = Expected(plan, fields);
        var account = new Portal591Accounts(store).Find(plan.Identity.AccountId) ?? throw new InvalidOperationException("請先連接這份預覽的 591 帳號。");
        foreach (var photo in plan.Photos) PublicationService.VerifyPhoto(photo);
        // An existing receipt means an earlier attempt; stop here so nothing is sent twice.
        ct.ThrowIfCancellationRequested(); if (File.Exists(ReceiptPath(planId))) throw new InvalidOperationException("這份回填已有作業紀錄，請先查看上次結果，勿重送。");
        // The inventory time is taken right after the read and goes into the journal's Begin
        // record; the snapshot itself becomes the receipt's Before baseline.
        var before = await browser.ReadInventoryAsync(account.BrokerId, progress, ct); var inventoryAt = DateTimeOffset.UtcNow; RequireClosed(plan, before, account.BrokerId);
        var original = await browser.ReadSaleEditorAsync(plan.ExistingId, ct); if (original.Id != plan.ExistingId) throw new InvalidOperationException("目前不是指定的 591 原物件，沒有寫入網站。");
        // Only the address is compared now, since other fields are about to be overwritten. Any
        // existing photo stops the run because uploads append to the listing's photo list.
        RequireValues(original, expected, AddressKeys); if (original.PhotoUrls.Length != 0) throw new InvalidOperationException("原物件已有照片，這次先停止核對；不會清空或混入未知照片。");
        await browser.CheckSaleEditorAsync(plan, fields, ct);
        var started = false;
        try
        {
            // From Begin onward the journal marks the plan as started. The started flag limits the
            // catch below to failures after this point; earlier failures leave the journal
            // untouched.
            ct.ThrowIfCancellationRequested(); plan=journal.Begin(planId,new(plan.Identity,inventoryAt,true,[new(plan.ExistingId,true)]),DateTimeOffset.UtcNow);
            started = true;
            // The receipt is saved before any site write, so any later failure finds it and takes
            // the verify or resume paths.
            var receipt = new Receipt(plan.Id,plan.ContentHash,account.BrokerId,before,expected,[],false,0,false); SaveReceipt(receipt);
            return await WriteAndVerifyAsync(plan,receipt,browser,progress,ct);
        }
        catch (Exception error) { if (started&&journal.Get(plan.Id).State is PortalDraftState.Submitted or PortalDraftState.NeedsReview) { RecordFailure(plan,error); var message="回填尚未全部查證，請先查看原筆資料；不要重新送出。"+error.Message; journal.NeedsReview(plan.Id,message[..Math.Min(message.Length,1900)]); } throw; }
    }
    /// <summary>
    /// Shared write path for RunAsync and both resumes. The order is write fields, read back,
    /// upload photos, read back, save, verify, and each step is gated on the one before it.
    /// </summary>
    private async Task<PortalDraftPlan> WriteAndVerifyAsync(PortalDraftPlan plan,Receipt receipt,IPortal591BackfillBrowser browser,Action<string?>? progress,CancellationToken ct)
    {
        // Recomputed from the plan instead of trusting the receipt's copy; callers have already
        // compared the two by hash.
        var fields=Portal591SaleFields.Build(plan.Facts); var expected=Expected(plan,fields);
        progress?.Invoke("正在把已確認的房屋資料填入原關閉物件；不開啟刊登、不購買方案…");
        await browser.WriteSaleFieldsAsync(plan,fields,ct);
        progress?.Invoke("正在逐項核對已填入的房屋資料，全部一致後才上傳照片…");
        var fieldsCheck=await browser.ReadCurrentSaleEditorAsync(plan.ExistingId!,ct);
        // The readback is persisted before it is judged, so a mismatch still leaves its evidence
        // on disk.
        await File.WriteAllTextAsync(Path.Combine(Path.GetDirectoryName(ReceiptPath(plan.Id))!,plan.Id+".fields-check-"+Guid.NewGuid().ToString("N")+".json"),DataJson.Serialize(new{at=DateTimeOffset.UtcNow,planId=plan.Id,phase="BeforePhotos",expected,actual=fieldsCheck}),ct);
        if(fieldsCheck.Id!=plan.ExistingId) throw new InvalidOperationException("回填頁已切換，已停止；沒有上傳照片或儲存其他物件。");
        RequireValues(fieldsCheck,expected);
        // The editor must still show no photos before the first upload.
        RequirePhotos(fieldsCheck.PhotoUrls,[]);
        // PhotoUploadAttempted is saved before each upload, so a crash mid-upload blocks
        // ResumeBeforeSaveAsync unless rebuild is asked for. The browser gets the URLs recorded so
        // far, and must return them unchanged plus exactly one new, well-formed URL. For example,
        // after two uploads it must return three URLs whose first two match. Each accepted list is
        // saved at once.
        foreach (var (photo,index) in plan.Photos.Select((p,i)=>(p,i))) { ct.ThrowIfCancellationRequested(); PublicationService.VerifyPhoto(photo); progress?.Invoke($"正在上傳照片 {index+1}／{plan.Photos.Length}，並確認照片順序…"); receipt=receipt with {PhotoUploadAttempted=true}; SaveReceipt(receipt); var uploaded=await browser.UploadSalePhotoAsync(plan.ExistingId!,photo,receipt.PhotoUrls,ct); if(uploaded.Length!=receipt.PhotoUrls.Length+1||!uploaded.Take(receipt.PhotoUrls.Length).SequenceEqual(receipt.PhotoUrls,StringComparer.Ordinal)) throw new InvalidOperationException("上傳後照片順序或張數不符，已停止；不重送。"); RequirePhotos(uploaded,uploaded); receipt=receipt with {PhotoUrls=uploaded}; SaveReceipt(receipt); }
        var latest=await browser.ReadCurrentSaleEditorAsync(plan.ExistingId!,ct);
        // Final gate before the single save: all fields, photos equal to the recorded URLs in
        // order, and the browser's own readiness check.
        if(latest.Id!=plan.ExistingId) throw new InvalidOperationException("回填頁已切換，已停止；不會儲存其他物件。"); RequireValues(latest,expected); RequirePhotos(latest.PhotoUrls,receipt.PhotoUrls); await browser.CheckSaveReadyAsync(plan.ExistingId,ct); ct.ThrowIfCancellationRequested();
        // SaveAttempted is persisted before the click. Any failure after this is final for
        // ResumeBeforeSaveAsync, and only the proof-backed resume can go on.
        receipt=receipt with {SaveAttempted=true}; SaveReceipt(receipt);
        progress?.Invoke("已核對全部欄位與照片，正在儲存原筆關閉物件；這次只按一次確認修改…");
        await browser.SaveSaleAsync(plan.ExistingId,ct);
        return await VerifyAsync(plan.Id,browser,progress,ct);
    }
    /// <summary>
    /// Resumes only a NeedsReview plan whose external id is its existing id and whose receipt shows
    /// no save attempt. With rebuildUnsavedPhotos, recorded uploads are dropped, but the live
    /// editor must still show zero photos.
    /// </summary>
    public async Task<PortalDraftPlan> ResumeBeforeSaveAsync(Guid id, IPortal591BackfillBrowser browser, Action<string?>? progress, DateTimeOffset reviewedAt, CancellationToken ct, bool rebuildUnsavedPhotos=false)
    {
        var journal=new PortalDrafts(store); var plan=journal.Get(id); if(plan.State!=PortalDraftState.NeedsReview||plan.Identity.Portal!=PropertyPortal.Sale591||plan.ExternalId!=plan.ExistingId||plan.ExistingId is null) throw new InvalidOperationException("請先選取原筆待查證回填，已完成的作業不能接續。");
        // The raw bytes are kept for the legacy proof hash and for byte-exact archiving when
        // photos are rebuilt.
        var receiptBytes=await File.ReadAllBytesAsync(ReceiptPath(id),ct); var receipt=DataJson.Deserialize<Receipt>(System.Text.Encoding.UTF8.GetString(receiptBytes)); var account=new Portal591Accounts(store).Find(plan.Identity.AccountId)??throw new InvalidOperationException("請先連接原591帳號。"); var fields=Portal591SaleFields.Build(plan.Facts); var expected=Expected(plan,fields);
        // Besides matching plan, account and expected hash, a null PhotoUploadAttempted counts as
        // unknown: it resumes only with the reviewed legacy proof, while true or any recorded URL
        // blocks it unless rebuild is asked for.
        if(receipt.PlanId!=id||receipt.ContentHash!=plan.ContentHash||receipt.BrokerId!=account.BrokerId||DataJson.Hash(receipt.Expected)!=DataJson.Hash(expected)||receipt.SaveAttempted||(!rebuildUnsavedPhotos&&(receipt.PhotoUrls.Length!=0||receipt.PhotoUploadAttempted==true||(receipt.PhotoUploadAttempted is null&&!HasReviewedLegacyFieldsOnlyProof(plan,receiptBytes,reviewedAt))))) throw new InvalidOperationException("已嘗試儲存、有上傳紀錄或證據不符的回填只能查證，不會再次送出。");
        progress?.Invoke("正在重新核對尚未儲存的原關閉物件，這一步不寫入…");
        var inventory=await browser.ReadInventoryAsync(account.BrokerId,progress,ct); var inventoryAt=DateTimeOffset.UtcNow; RequireClosed(plan,inventory,account.BrokerId);
        // Points and the full item list, sorted by id before hashing, must equal the receipt's
        // Before snapshot, so nothing on the account moved since the first attempt.
        if(inventory.Points!=receipt.Before.Points||DataJson.Hash(inventory.Items.OrderBy(i=>i.Id,StringComparer.Ordinal).ToArray())!=DataJson.Hash(receipt.Before.Items.OrderBy(i=>i.Id,StringComparer.Ordinal).ToArray())) throw new InvalidOperationException("點數或原刊登清單已變更，不能接續，請先核對。");
        var editor=await browser.ReadSaleEditorAsync(plan.ExistingId,ct); if(editor.Id!=plan.ExistingId||editor.PhotoUrls.Length!=0) throw new InvalidOperationException("原物件已有照片或編號不符，這次不接續、不清空照片。");
        RequireValues(editor,expected,AddressKeys); await browser.CheckSaleEditorAsync(plan,fields,ct); ct.ThrowIfCancellationRequested();
        // Read-only evidence of this pre-check, written before the journal is changed.
        var at=DateTimeOffset.UtcNow; await File.WriteAllTextAsync(Path.Combine(Path.GetDirectoryName(ReceiptPath(id))!,id+".continue-check-"+Guid.NewGuid().ToString("N")+".json"),DataJson.Serialize(new{at,readOnly=true,inventory,editor,receipt.SaveAttempted,recordedPhotoCount=receipt.PhotoUrls.Length}),ct);
        // The journal is switched to a continued state here; from now on the catch moves the plan
        // back to NeedsReview on failure, with no started flag needed.
        plan=journal.ContinueBeforeSave(id,new(plan.Identity,inventoryAt,true,[new(plan.ExistingId,true)]),new(plan.Identity,plan.ExistingId,0,true,true,at,reviewedAt),at);
        try
        {
            if(rebuildUnsavedPhotos)
            {
                var prior=id+".receipt-before-stage-rebuild-"+Guid.NewGuid().ToString("N")+".json";
                // The old receipt is archived with CreateNew under a unique name before it is
                // replaced, and its file name is kept in PreviousStageReceipt.
                using(var archive=new FileStream(Path.Combine(Path.GetDirectoryName(ReceiptPath(id))!,prior),FileMode.CreateNew,FileAccess.Write,FileShare.None)) await archive.WriteAsync(receiptBytes,ct);
                receipt=receipt with {StagingRestarts=checked(receipt.StagingRestarts+1),PreviousStageReceipt=prior,PhotoUrls=[]};
            }
            // Counters use checked arithmetic, so an overflow throws instead of wrapping.
            // PhotoUploadAttempted is reset to false because the editor was just seen with no
            // photos.
            receipt=receipt with {Continuations=checked(receipt.Continuations+1),PhotoUploadAttempted=false}; SaveReceipt(receipt);
            return await WriteAndVerifyAsync(plan,receipt,browser,progress,ct);
        }
        catch (Exception error) { if(journal.Get(id).State is PortalDraftState.Submitted or PortalDraftState.NeedsReview) { RecordFailure(plan,error); var message="接續尚未全部查證，請只查看原筆資料。"+error.Message; journal.NeedsReview(id,message[..Math.Min(1900,message.Length)]); } throw; }
    }
    private sealed record LegacyFieldsOnlyProof(Guid PlanId,string OriginalReceiptSha256,string ContentHash,string ExistingId,string EvidenceSha256,DateTimeOffset ReviewedAt,string Scope);
    /// <summary>
    /// Accepts a fields-only proof for a receipt with no upload flag. The proof and evidence files
    /// sit beside the receipt ("&lt;id&gt;.json" becomes "&lt;id&gt;.legacy-no-upload-proof.json").
    /// The proof must match plan, content, id and scope. Its ReviewedAt must fall between
    /// SubmittedAt and the caller's reviewedAt; a null SubmittedAt makes the comparison false and
    /// rejects it. It must also hash both the original receipt bytes and the evidence file,
    /// compared as hex without regard to case.
    /// </summary>
    private bool HasReviewedLegacyFieldsOnlyProof(PortalDraftPlan plan,byte[] originalReceipt,DateTimeOffset reviewedAt)
    {
        var receipt=ReceiptPath(plan.Id);
        var proofPath=Path.ChangeExtension(receipt,".legacy-no-upload-proof.json");
        var evidencePath=Path.ChangeExtension(receipt,".fields-only-evidence.json");
        if(!File.Exists(proofPath)||!File.Exists(evidencePath)) return false;
        var proof=DataJson.Deserialize<LegacyFieldsOnlyProof>(File.ReadAllText(proofPath));
        if(proof.PlanId!=plan.Id||proof.ContentHash!=plan.ContentHash||proof.ExistingId!=plan.ExistingId||proof.Scope!="SupervisedWriteSaleFieldsFailureBeforeFirstUpload") return false;
        if(!(proof.ReviewedAt>=plan.SubmittedAt)||proof.ReviewedAt>reviewedAt||!string.Equals(proof.OriginalReceiptSha256,Convert.ToHexString(SHA256.HashData(originalReceipt)),StringComparison.OrdinalIgnoreCase)) return false;
        return string.Equals(proof.EvidenceSha256,Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(evidencePath))),StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Read-only check of a started backfill. It never writes to the site, and either marks the
    /// plan verified or leaves it for review.
    /// </summary>
    public async Task<PortalDraftPlan> VerifyAsync(Guid planId, IPortal591BackfillBrowser browser, Action<string?>? progress, CancellationToken ct)
    {
        var journal = new PortalDrafts(store); var plan = journal.Get(planId);
        if (plan.Identity.Portal != PropertyPortal.Sale591 || plan.State is not (PortalDraftState.Submitted or PortalDraftState.NeedsReview) || plan.ExternalId is null) throw new InvalidOperationException("請選擇已開始、但結果尚未確認的 591 回填紀錄。");
        try
        {
            // Picks the child receipt when a save operation exists, otherwise the original.
            ct.ThrowIfCancellationRequested(); var receipt = await ReadVerificationReceiptAsync(plan, ct);
            var expected = Expected(plan, Portal591SaleFields.Build(plan.Facts));
            var account = new Portal591Accounts(store).Find(plan.Identity.AccountId) ?? throw new InvalidOperationException("請先連接原本的 591 帳號。");
            if (receipt.PlanId != plan.Id || receipt.ContentHash != plan.ContentHash || receipt.BrokerId!=account.BrokerId || DataJson.Hash(receipt.Expected)!=DataJson.Hash(expected))
                throw new InvalidOperationException("這份回填證據與原帳號或預覽不符，請先查證；不補送。");
            // The saved Before snapshot must still pass the closed-id check, before the live
            // inventory is read and checked the same way.
            RequireClosed(plan, receipt.Before, account.BrokerId);
            progress?.Invoke("正在重新讀取原帳號、物件清單、全部欄位與照片；只查證，不重送…"); var after = await browser.ReadInventoryAsync(account.BrokerId, progress, ct); var target=RequireClosed(plan, after, account.BrokerId);
            var actual = await browser.ReadSaleEditorAsync(plan.ExternalId, ct);
            if (actual.Id != plan.ExternalId) throw new InvalidOperationException("讀回的物件編號不符，請先查證。");
            // The readback is saved before any judgment, so a failed check still leaves what was
            // seen.
            await File.WriteAllTextAsync(Path.Combine(Path.GetDirectoryName(ReceiptPath(planId))!,planId+".readback-"+Guid.NewGuid().ToString("N")+".json"),DataJson.Serialize(new{at=DateTimeOffset.UtcNow,planId,after,actual,receipt.SaveAttempted,recordedPhotoUrls=receipt.PhotoUrls,readOnly=true}),ct);
            // Without a recorded save attempt and one URL per planned photo, the result can't be
            // tied to this run, so the plan stays unresolved.
            if (!receipt.SaveAttempted||receipt.PhotoUrls.Length!=plan.Photos.Length) throw new InvalidOperationException($"已重新讀取原筆資料，目前網站有 {actual.PhotoUrls.Length} 張照片；上次儲存或照片對應的證據仍不完整，保留待查證。這次沒有補送。");
            if (after.Points!=receipt.Before.Points) throw new InvalidOperationException($"591 點數與回填前不同：原有 {receipt.Before.Points} 點，目前 {after.Points} 點。保留待查證，這次沒有再次儲存。");
            // All items except the target, sorted by id, must hash the same before and after, so
            // any change to another listing stops verification.
            var beforeOthers=receipt.Before.Items.Where(i=>i.Id!="S"+plan.ExternalId).OrderBy(i=>i.Id,StringComparer.Ordinal).ToArray();
            var afterOthers=after.Items.Where(i=>i.Id!="S"+plan.ExternalId).OrderBy(i=>i.Id,StringComparer.Ordinal).ToArray();
            if (DataJson.Hash(beforeOthers)!=DataJson.Hash(afterOthers)) throw new InvalidOperationException("其他原刊登的清單與回填前不同，請先核對；保留待查證，這次沒有再次儲存。");
            // The listed title may show as the plain title or as city-district_title; either form
            // passes. Mismatches are gathered so a single message names all of them.
            var wrong=new List<string>(); if(target.PriceYuan!=plan.Facts.PriceYuan)wrong.Add("清單售價"); var title=Text(target.Title); if(title!=Text(expected["title"])&&title!=Text(expected["city"]+"-"+expected["district"]+"_"+expected["title"]))wrong.Add("清單標題");
            foreach(var key in expected.Keys) try{RequireValues(actual,expected,[key]);}catch(InvalidOperationException){wrong.Add(FieldLabel(key));}
            try{RequirePhotos(actual.PhotoUrls,receipt.PhotoUrls);}catch(InvalidOperationException){wrong.Add("照片張數／順序");}
            if(wrong.Count>0) throw new InvalidOperationException($"已重新讀取原關閉編號 {actual.Id}；點數 {after.Points} 與其他原刊登均未變。網站 {actual.PhotoUrls.Length}／{plan.Photos.Length} 張照片；尚未符合預覽：{string.Join("、",wrong)}。保留待查證，這次沒有再次儲存。");
            // Builds the display address from the readback. An empty lane, alley, number part or
            // unit is dropped along with its marker, while number and floor always get theirs. For
            // example, lane "5" with an empty alley gives "…5巷" followed directly by the number.
            var a=actual.Values;var address=a["city"]+a["district"]+a["road"]+(a["lane"].Length==0?"":a["lane"]+"巷")+(a["alley"].Length==0?"":a["alley"]+"弄")+a["number"]+(a["numberPart"].Length==0?"":"之"+a["numberPart"])+"號"+a["floor"]+"樓"+(a["unit"].Length==0?"":"之"+a["unit"]);
            // The editor price is parsed in invariant culture, multiplied by 10,000 and truncated
            // to long, e.g. "1288.5" becomes 12885000.
            var at=DateTimeOffset.UtcNow;var result=journal.VerifyClosed(plan.Id,new(plan.Identity,actual.Id,a["title"],(long)(decimal.Parse(a["price"],System.Globalization.CultureInfo.InvariantCulture)*10000m),address,a["description"],actual.PhotoUrls.Length,true,true,true,at),at);
            progress?.Invoke($"已查證原編號 {actual.Id} 仍在關閉區，全部欄位及 {actual.PhotoUrls.Length} 張照片相符，點數未變；其他原刊登均保留。");
            return result;
        }
        catch (Exception error) { var message="上次回填結果尚未全部查證，這次沒有補送。"+error.Message; var operation=journal.GetSaveOperation(plan.Id); if(operation is not null&&operation.State!=PortalSaveOperationState.Verified) journal.FinishSaveOperation(operation.Id,false,message,DateTimeOffset.UtcNow); else if(journal.Get(plan.Id).State!=PortalDraftState.ClosedVerified) journal.NeedsReview(plan.Id,message[..Math.Min(message.Length,1900)]); throw; }
    }
    /// <summary>
    /// Per-operation child receipt beside the original, so the original stays byte-identical for
    /// hash binding.
    /// </summary>
    private string OperationReceiptPath(Guid planId,Guid operationId)=>Path.Combine(Path.GetDirectoryName(ReceiptPath(planId))!,planId+".save-operation-"+operationId+".json");
    public Portal591CheckedSaveInput CheckHistoricalSaveProof(Guid planId,DateTimeOffset now)
    {
        // File, access and JSON errors become one InvalidOperationException with the cause kept as
        // inner, so callers handle a single type.
        try{ return CheckHistoricalSaveProofCore(planId,now); }
        catch(Exception error) when(error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { throw new InvalidOperationException("沒有已查明上次按鈕未送出的完整紀錄，仍只能查證；這次沒有再次送出。",error); }
    }
    private Portal591CheckedSaveInput CheckHistoricalSaveProofCore(Guid planId,DateTimeOffset now)
    {
        var journal=new PortalDrafts(store); var plan=journal.Get(planId); plan.Facts.RequireSupportedProperty();
        // Valid only before any save operation exists, for a NeedsReview plan still bound to its
        // original closed id.
        if(journal.GetSaveOperation(planId) is not null||plan.State!=PortalDraftState.NeedsReview||plan.Identity.Portal!=PropertyPortal.Sale591||plan.ExistingId is null||plan.ExternalId!=plan.ExistingId) throw new InvalidOperationException("這筆接續已開始、已完成或不屬於原待查證作業；請只查看原筆結果。");
        var bytes=File.ReadAllBytes(ReceiptPath(planId)); var receipt=DataJson.Deserialize<Receipt>(System.Text.Encoding.UTF8.GetString(bytes)); var account=new Portal591Accounts(store).Find(plan.Identity.AccountId)??throw new InvalidOperationException("請先連接原591帳號。");
        var expected=Expected(plan,Portal591SaleFields.Build(plan.Facts));
        // Only the original receipt qualifies: it must have no operation id, a recorded save
        // attempt, one URL per photo and a matching expected hash.
        if(receipt.PlanId!=plan.Id||receipt.ContentHash!=plan.ContentHash||receipt.BrokerId!=account.BrokerId||receipt.OperationId is not null||!receipt.SaveAttempted||receipt.PhotoUrls.Length!=plan.Photos.Length||DataJson.Hash(receipt.Expected)!=DataJson.Hash(expected)) throw new InvalidOperationException("原儲存收據與核准圖文不符，仍只能查證。");
        RequireClosed(plan,receipt.Before,account.BrokerId);
        return Portal591SaveInputProof.Check(store,plan,bytes,now);
    }
    /// <summary>
    /// Continues a run whose save was tried, only after the proof check shows the earlier click did
    /// not go through, and only once per registered resolution.
    /// </summary>
    public async Task<PortalDraftPlan> ResumeResolvedSaveAsync(Guid planId,IPortal591BackfillBrowser browser,Action<string?>? progress,DateTimeOffset previewReviewedAt,CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var journal=new PortalDrafts(store); var plan=journal.Get(planId); var proof=CheckHistoricalSaveProof(planId,DateTimeOffset.UtcNow);
        var resolveNow=DateTimeOffset.UtcNow;
        // The preview review must come no earlier than the evidence review, not lie in the future,
        // and be at most 30 minutes old. For example, evidence at 10:00 and preview at 10:05 pass
        // at 10:20 but fail at 10:40.
        if(previewReviewedAt<proof.Evidence.ReviewedAt||previewReviewedAt>resolveNow||resolveNow-previewReviewedAt>TimeSpan.FromMinutes(30)) throw new InvalidOperationException("請先重新核對這份相同圖文，再接續原關閉物件。");
        // The null-forgiving Find relies on CheckHistoricalSaveProof having just required the
        // account.
        var fields=Portal591SaleFields.Build(plan.Facts); var expected=Expected(plan,fields); var account=new Portal591Accounts(store).Find(plan.Identity.AccountId)!;
        progress?.Invoke("上次確認修改按鈕未送出；正在重新查證原帳號、完整清單與原物件，這一步不寫入…");
        var inventory=await browser.ReadInventoryAsync(account.BrokerId,progress,ct); var inventoryAt=DateTimeOffset.UtcNow; RequireClosed(plan,inventory,account.BrokerId);
        if(!Portal591SaveInputProof.SameInventory(inventory,proof.Inventory)) throw new InvalidOperationException("原帳號、點數或既有刊登清單已變動，這次不接續。");
        var editor=await browser.ReadSaleEditorAsync(plan.ExistingId!,ct); if(editor.Id!=plan.ExistingId||editor.PhotoUrls.Length!=0||!Portal591SaveInputProof.SameEditor(editor,proof.Editor)) throw new InvalidOperationException("原關閉物件已出現照片或資料改變，這次不接續、不清空照片。");
        // The proof is checked again after the browser reads, and its evidence must equal the one
        // taken at the start, so a proof changed during the checks stops the run.
        RequireValues(editor,expected,AddressKeys); await browser.CheckSaleEditorAsync(plan,fields,ct); ct.ThrowIfCancellationRequested(); if(CheckHistoricalSaveProof(planId,DateTimeOffset.UtcNow).Evidence!=proof.Evidence) throw new InvalidOperationException("原結果證明已變動，這次不接續。");
        var check=Path.Combine(Path.GetDirectoryName(ReceiptPath(planId))!,planId+".resolved-save-check-"+Guid.NewGuid().ToString("N")+".json"); var at=DateTimeOffset.UtcNow; await File.WriteAllTextAsync(check,DataJson.Serialize(new{at,planId,proof.Evidence.ProofSha256,inventory,editor,readOnly=true}),ct);
        // Registering and then consuming the resolution gives one save operation id, which binds
        // the child receipt.
        var resolution=journal.RegisterSaveInputResolution(planId,proof.Evidence,at);
        var operation=journal.ConsumeSaveInputResolution(resolution.Id,proof.Evidence.OriginalReceiptSha256,proof.Evidence.ProofSha256,new(new(plan.Identity,inventoryAt,true,[new(plan.ExistingId!,true)]),0,true,true,at,previewReviewedAt),DateTimeOffset.UtcNow);
        plan=journal.Get(planId);
        // The child starts with a fresh inventory baseline and empty photos, and SaveReceipt sends
        // it to the operation path after the binding check.
        try { var child=new Receipt(planId,plan.ContentHash,account.BrokerId,inventory,expected,[],false,0,false,0,null,operation.Id,proof.Evidence.OriginalReceiptSha256,resolution.Id); SaveReceipt(child); return await WriteAndVerifyAsync(plan,child,browser,progress,ct); }
        catch (Exception error) { RecordFailure(plan,error,operation.Id); if(journal.Get(planId).State!=PortalDraftState.ClosedVerified) journal.FinishSaveOperation(operation.Id,false,"這次接續尚未全部查證，請只查看原筆結果。"+error.Message,DateTimeOffset.UtcNow); throw; }
    }
    private void RequireChildReceiptBinding(Receipt receipt)
    {
        // Every save of a child receipt re-proves its chain. The journal's operation and
        // resolution ids must match the receipt, and both the original receipt file and the proof
        // file on disk must still hash to the recorded evidence values.
        var journal=new PortalDrafts(store);var operation=journal.GetSaveOperation(receipt.PlanId);var resolution=journal.GetSaveInputResolution(receipt.PlanId);if(operation is null||resolution is null||operation.Id!=receipt.OperationId||operation.ResolutionId!=resolution.Id||receipt.ResolutionId!=resolution.Id||receipt.OriginalReceiptSha256 is null||!string.Equals(receipt.OriginalReceiptSha256,resolution.Evidence.OriginalReceiptSha256,StringComparison.OrdinalIgnoreCase)||!string.Equals(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(ReceiptPath(receipt.PlanId)))),resolution.Evidence.OriginalReceiptSha256,StringComparison.OrdinalIgnoreCase)||!string.Equals(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Portal591SaveInputProof.PathFor(store,receipt.PlanId)))),resolution.Evidence.ProofSha256,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("原儲存收據、結果證明或本次接續收據不符，已停止；不能重送。");
    }
    /// <summary>
    /// Null PhotoUploadAttempted marks an unknown upload state. OperationId, OriginalReceiptSha256
    /// and ResolutionId are set only on child receipts.
    /// </summary>
    private sealed record Receipt(Guid PlanId,string ContentHash,string BrokerId,Portal591InventorySnapshot Before,Dictionary<string,string> Expected,string[] PhotoUrls,bool SaveAttempted,int Continuations=0,bool? PhotoUploadAttempted=null,int StagingRestarts=0,string? PreviousStageReceipt=null,Guid? OperationId=null,string? OriginalReceiptSha256=null,Guid? ResolutionId=null);
    private async Task<Receipt> ReadVerificationReceiptAsync(PortalDraftPlan plan,CancellationToken ct)
    {
        var operation=new PortalDrafts(store).GetSaveOperation(plan.Id);var child=DataJson.Deserialize<Receipt>(await File.ReadAllTextAsync(operation is null?ReceiptPath(plan.Id):OperationReceiptPath(plan.Id,operation.Id),ct));
        // An original receipt that carries an operation id while the journal has none is rejected,
        // since it can't be bound.
        if(operation is not null) RequireChildReceiptBinding(child);else if(child.OperationId is not null) throw new InvalidOperationException("接續收據缺少對應作業，請先核對原紀錄。");
        return child;
    }
}
