/*
 * Dispatches command-line verbs: the first argument picks a branch in Main, and most branches open
 * a LocalStore workspace and pass it to Core services that read or write data or drive a
 * Playwright browser session. PublicationService and ActionLedger are built over that same store,
 * so every branch sees the same plans, intents and group posts. One Ctrl+C token is handed to
 * every awaited step, so a cancel ends the run through the OperationCanceledException handler.
 * Publishing spans separate runs in a fixed order: plan builds a snapshot, rendered photos and an
 * HTML preview; confirm needs typed confirmation text; run only enqueues the confirmed plan.
 */
using System.Net;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Playwright;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

public static class Program
{
    /// <summary>
    /// Printed for help and for an empty argument list, and appended to the error text for unknown
    /// commands and missing arguments.
    /// </summary>
    const string Usage = """
    RealtorAuto 第一階段 Playwright 真實瀏覽器驗證工具
    所有資料預設留在目前目錄的 data；可設定 REALTORAUTO_WORKSPACE。
    init
    account-add <帳號代稱> <個人檔案 HTTPS 網址> <顯示名稱>
    connect [帳號代稱]                手動登入後自動辨識並確認綁定（預設 primary）
    login <帳號代稱>                  開啟專屬 Profile，手動登入，關閉瀏覽器完成
    brand-save <品牌 JSON 檔案>
    property-save <物件 JSON 檔案>
    properties
    group-add <數字 ID 社團網址> <名稱> [地區] [類型]
    groups-scan <帳號代稱>             唯讀掃描已加入社團，儲存候選清單，不啟用或發布
    guidance-read <帳號代稱> <社團網址> 唯讀讀取介紹與版規，不加入社團或發文
    plan <物件 ID> <帳號代稱> [逗號分隔社團 ID]
    confirm <計畫 ID>                30 分鐘內檢查雙價格與揭露，輸入確認文字
    run <計畫 ID>                    建立刊登並轉分享到已確認的社團
    status [帳號代稱]
    reconcile <動作 ID>              僅查證既有結果，不重送
    delete-group <計畫 ID> <社團貼文紀錄 ID>  手動確認刪除已追蹤社團文
    pause | resume | cancel-today
    browser-check                    實際啟動 Chromium 並檢查本機瀏覽器環境
    facebook-check                   連到真實 Facebook 登入頁，驗證匿名狀態會停機
    inspect <帳號代稱> <Facebook 網址> [賣家搜尋字詞]  唯讀檢查真實頁面
    help
    """;

    public static async Task<int> Main(string[] args)
    {
        // UTF-8 both ways so the Chinese prompts print correctly and the typed PUBLISH and DELETE
        // lines are read back unchanged for the exact string comparison.
        Console.OutputEncoding = Encoding.UTF8;
        Console.InputEncoding = Encoding.UTF8;
        using var cancelled = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive, so Ctrl+C only cancels the token; the awaited
        // step then throws OperationCanceledException, which is caught below and returns 130.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancelled.Cancel(); };
        // Exit codes: 0 on success, 130 on cancellation, 1 for any other exception, with
        // NeedsUserException messages prefixed "Needs User:" so a pause for the user can be told
        // apart from an error.
        try
        {
            // Handled before the workspace is resolved, so help and the two check commands create
            // no data folder.
            if (args.Length == 0 || args[0] is "help" or "--help" or "-h") { Console.WriteLine(Usage); return 0; }
            // Passes the call to Playwright's own command line to install Chromium and returns its
            // exit code unchanged.
            if (args[0] == "install-browser") return Microsoft.Playwright.Program.Main(["install", "chromium"]);
            if (args[0] == "browser-check") return await BrowserCheckAsync();
            if (args[0] == "facebook-check") return await FacebookCheckAsync();
            // REALTORAUTO_WORKSPACE wins when set; otherwise data lives in a data folder under the
            // current directory, so running from another directory uses another store.
            var workspace = Environment.GetEnvironmentVariable("REALTORAUTO_WORKSPACE") ?? Path.Combine(Environment.CurrentDirectory, "data");
            var store = new LocalStore(workspace);
            var publications = new PublicationService(store);
            var ledger = new ActionLedger(store);
            switch (args[0])
            {
                case "init": Console.WriteLine(store.Workspace); break;
                case "account-add": Console.WriteLine(DataJson.Serialize(store.RegisterAccount(Arg(1), Arg(2), Arg(3)))); break;
                // With no alias argument the account alias defaults to "primary".
                case "connect": Console.WriteLine(DataJson.Serialize(await AccountConnection.ConnectAsync(store, args.ElementAtOrDefault(1) ?? "primary", cancelled.Token))); break;
                case "groups-scan": Console.WriteLine(DataJson.Serialize(await JoinedGroupScanner.ScanAsync(store, store.GetAccount(Arg(1)), null, cancelled.Token))); break;
                case "guidance-read":
                    {
                        var source = await GroupGuidanceReader.ReadAsync(store, store.GetAccount(Arg(1)), Arg(2), cancelled.Token);
                        // Each group's guidance is saved as group-guidance/<numeric group
                        // id>.json, so reading the same group again overwrites the earlier file.
                        var folder = Path.Combine(store.Workspace, "group-guidance"); Directory.CreateDirectory(folder);
                        await File.WriteAllTextAsync(Path.Combine(folder, FacebookUrls.GroupId(source.GroupUrl) + ".json"), DataJson.Serialize(source), cancelled.Token);
                        // Only metadata and a character count are printed; the full rules text
                        // stays in the saved file.
                        Console.WriteLine(DataJson.Serialize(new { source.GroupUrl, source.GroupName, source.ReadAt, source.AccountProfile, source.FacebookUserId, Characters = source.Text.Length }));
                        break;
                    }
                case "groups-resolve": Console.WriteLine(DataJson.Serialize(await JoinedGroupScanner.ResolveSavedAsync(store, store.GetAccount(Arg(1)), null, cancelled.Token))); break;
                case "inspect":
                    {
                        var account = store.GetAccount(Arg(1));
                        // The address goes through FacebookUrls.Parse, and the page opens its
                        // absolute form rather than the raw argument.
                        var url = FacebookUrls.Parse(Arg(2)).AbsoluteUri;
                        await using (var session = await BrowserSession.OpenAsync(store, account, cancelled.Token))
                        {
                            await session.WorkPage.GotoAsync(url, new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
                            // The guard runs right after navigation, before any search or page
                            // read, so a page it stops on is never scraped.
                            await new HardStopGuard(session).VerifyAsync(cancelled.Token);
                            // An optional fourth argument is a search term; it is allowed only on
                            // the seller listing page, and the trailing slash is trimmed so both
                            // "/marketplace/you/selling" and "/marketplace/you/selling/" pass.
                            if (args.Length > 3)
                            {
                                if (new Uri(url).AbsolutePath.TrimEnd('/') != "/marketplace/you/selling") throw new ArgumentException("搜尋字詞僅用於賣家清單。");
                                await FacebookUi.FillAsync(session.WorkPage, Arg(3), "搜尋你的商品", "Search your listings");
                                await session.WorkPage.GetByLabel(FacebookUi.Names("搜尋你的商品", "Search your listings")).PressAsync("Enter");
                                // Fixed two-second wait for search results before the snapshot; it
                                // still ends early on Ctrl+C.
                                await Task.Delay(2000, cancelled.Token);
                            }
                            // Collects only visible elements (non-empty client rects): title and
                            // URL, the first 16000 characters of text, up to 30 headings, up to 80
                            // controls with password inputs skipped, up to 60 links to Marketplace
                            // items or groups, up to 13 ancestors of each "joined groups" heading
                            // with their group link counts, and al:, og:url and canonical
                            // metadata.
                            var snapshot = await session.WorkPage.Locator("body").EvaluateAsync<object>("""
                            body => ({ title:document.title, url:location.href, text:body.innerText.slice(0,16000),
                              headings:[...body.querySelectorAll('h1,h2,[role=heading]')].filter(e=>e.getClientRects().length).slice(0,30).map(e=>e.innerText),
                              controls:[...body.querySelectorAll('input,textarea,select,[role=button],[role=combobox],[role=textbox]')].filter(e=>e.getClientRects().length && e.type!=='password').slice(0,80).map(e=>({tag:e.tagName,type:e.type,role:e.getAttribute('role'),label:e.getAttribute('aria-label'),labelText:[...(e.labels||[])].map(l=>l.innerText).join(' '),placeholder:e.getAttribute('placeholder'),name:e.getAttribute('name'),text:(e.innerText||'').slice(0,180)})),
                              links:[...body.querySelectorAll('a[href]')].filter(e=>e.getClientRects().length && /\/marketplace\/item\/|\/groups\//.test(e.href)).slice(0,60).map(e=>({text:e.innerText.slice(0,180),href:e.href})),
                              groupSections:[...body.querySelectorAll('h1,h2,[role=heading]')].filter(e=>/你加入的所有社團|All groups you've joined/i.test(e.innerText)).map(e=>{const a=[];for(let p=e,i=0;p&&i<13;p=p.parentElement,i++)a.push({tag:p.tagName,role:p.getAttribute('role'),headings:[...p.querySelectorAll('h1,h2,[role=heading]')].map(h=>h.innerText),links:p.querySelectorAll('a[href*="/groups/"]').length,text:p.innerText.slice(0,180)});return a;}),
                              groupMetadata:[...document.querySelectorAll('meta[property^="al:"],meta[property="og:url"],link[rel=canonical]')].map(e=>({property:e.getAttribute('property')||'canonical',content:e.getAttribute('content')||e.href})) })
                            """);
                            var folder = Path.Combine(store.Workspace, "diagnostics"); Directory.CreateDirectory(folder);
                            // The name is the UTC time to the second, so two inspections within
                            // the same second overwrite each other's screenshot and JSON.
                            var path = Path.Combine(folder, DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss"));
                            await session.WorkPage.ScreenshotAsync(new PageScreenshotOptions { Path = path + ".png", FullPage = true });
                            await File.WriteAllTextAsync(path + ".json", DataJson.Serialize(snapshot), cancelled.Token);
                            Console.WriteLine(DataJson.Serialize(snapshot));
                        }
                        break;
                    }
                case "login":
                    {
                        var account = store.GetAccount(Arg(1));
                        await using (var session = await BrowserSession.OpenAsync(store, account, cancelled.Token))
                        {
                            // Runs once the session is open so actions left half-done by an
                            // earlier run are marked before the user works in the browser; its
                            // count is not used here.
                            ledger.RecoverInterrupted();
                            await session.WorkPage.GotoAsync("https://www.facebook.com/", new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
                            Console.WriteLine("請在瀏覽器自行登入及處理驗證碼。完成後關閉這個瀏覽器視窗，登入狀態會保留在專屬 Profile。");
                            // Polls once a second until the user closes the work page, calling
                            // CheckPagesAsync on each tick; the session is disposed only after the
                            // loop exits.
                            while (!session.WorkPage.IsClosed) { await session.CheckPagesAsync(); await Task.Delay(1000, cancelled.Token); }
                        }
                        break;
                    }
                case "brand-save": store.SaveBrand(DataJson.Deserialize<BrandProfile>(await File.ReadAllTextAsync(Arg(1), cancelled.Token))); Console.WriteLine("品牌整組已儲存。"); break;
                // The draft's Id is printed because media, dm, plan and report take it as their
                // Guid argument.
                case "property-save": { var draft = DataJson.Deserialize<PropertyDraft>(await File.ReadAllTextAsync(Arg(1), cancelled.Token)); store.SaveProperty(draft); Console.WriteLine(draft.Id); break; }
                case "properties": Console.WriteLine(DataJson.Serialize(store.GetProperties())); break;
                case "source-parse": Console.WriteLine(DataJson.Serialize(PropertySourceAdapter.Parse(Arg(1), await File.ReadAllTextAsync(Arg(2), cancelled.Token)))); break;
                case "import": Console.WriteLine(DataJson.Serialize(await PropertySourceBrowser.ImportAsync(store, Arg(1), cancelled.Token))); break;
                case "media":
                    {
                        var property = store.GetProperty(Guid.Parse(Arg(1))); var brand = store.GetBrand();
                        // A square cover is produced only when the third argument is exactly
                        // "1:1"; output goes to exports.
                        Console.WriteLine(DataJson.Serialize(MarketingMedia.Generate(property, brand, Path.Combine(store.Workspace, "exports"), squareCover: args.ElementAtOrDefault(2) == "1:1")));
                        break;
                    }
                case "dm":
                    {
                        // The second argument is passed straight to ExportDm; the returned image
                        // and copy are printed on separate lines.
                        var (image, copy) = MarketingMedia.ExportDm(store.GetProperty(Guid.Parse(Arg(1))), store.GetBrand(), Arg(2));
                        Console.WriteLine(image); Console.WriteLine(copy);
                        break;
                    }
                case "report":
                    {
                        // Arguments are property id, start, end and output HTML path; both times
                        // parse with the invariant culture, so the format does not depend on the
                        // machine's regional settings.
                        var from = DateTimeOffset.Parse(Arg(2), System.Globalization.CultureInfo.InvariantCulture);
                        var to = DateTimeOffset.Parse(Arg(3), System.Globalization.CultureInfo.InvariantCulture);
                        var report = OwnerReports.Create(store, Guid.Parse(Arg(1)), from, to);
                        await File.WriteAllTextAsync(Arg(4), report.Html, cancelled.Token);
                        Console.WriteLine(report.Text);
                        break;
                    }
                case "group-add":
                    {
                        // Only URLs from which GroupId extracts a numeric ID are accepted; region
                        // and type default to empty strings and the URL is stored without a
                        // trailing slash.
                        var id = FacebookUrls.GroupId(Arg(1)) ?? throw new ArgumentException("請使用數字社團 ID 的網址。");
                        var group = new MyGroup(id, Arg(2), Arg(1).TrimEnd('/'), args.ElementAtOrDefault(3) ?? "", args.ElementAtOrDefault(4) ?? "", true);
                        store.SaveGroup(group); Console.WriteLine(DataJson.Serialize(group)); break;
                    }
                case "plan":
                    {
                        var property = store.GetProperty(Guid.Parse(Arg(1)));
                        // Media is rendered into the rendered folder, not exports, and those photo
                        // files are fixed into the snapshot that Prepare builds for the property.
                        var assets = MarketingMedia.Generate(property, store.GetBrand(), Path.Combine(store.Workspace, "rendered"));
                        var snapshot = publications.Prepare(property.Id, DateTimeOffset.UtcNow, assets.Photos);
                        // Group IDs come from a comma list with blank entries removed and spaces
                        // trimmed, e.g. "123, ,456" gives ["123", "456"]; with no third argument
                        // the plan has no groups.
                        var plan = publications.CreatePlan(snapshot.Id, Arg(2), args.Length > 3 ? Arg(3).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : [], DateTimeOffset.UtcNow);
                        // The preview is built from the same snapshot and version the plan points
                        // to, so the user reviews exactly what will be sent.
                        var preview = WritePreview(store, plan, snapshot, publications.GetVersion(snapshot.VersionId));
                        Console.WriteLine(DataJson.Serialize(plan));
                        Console.WriteLine($"預覽：{preview}");
                        break;
                    }
                case "confirm":
                    {
                        var plan = publications.GetPlan(Guid.Parse(Arg(1))); var snapshot = publications.GetSnapshot(plan.SnapshotId); var version = publications.GetVersion(snapshot.VersionId);
                        // Shows the listing's own display price next to the Marketplace price in
                        // yuan so the user can compare the two before confirming.
                        Console.WriteLine($"{snapshot.Title}\n原價：{version.Facts.DisplayPrice}\nMarketplace 元價：{snapshot.PriceYuan.ToString(System.Globalization.CultureInfo.InvariantCulture)}\n\n{snapshot.Description}");
                        // The share text is shown only when the plan targets groups.
                        if (plan.GroupIds.Length > 0) Console.WriteLine($"\n社團分享文案：\n{snapshot.GroupShareText ?? "只有原 Marketplace 商品卡，沒有附加文字。"}");
                        Console.WriteLine($"\nFB 帳號：{store.GetAccount(plan.AccountId).ProfileUrl}");
                        foreach (var id in plan.GroupIds) Console.WriteLine($"社團：{store.GetGroup(id).Url}");
                        Console.WriteLine($"\n檢查上方真實資料與固定照片預覽。輸入 PUBLISH {plan.Id} 確認（30 分鐘內有效）：");
                        // The typed line must equal "PUBLISH " plus the plan's Guid exactly; any
                        // other input throws, and ConfirmPlan is never called.
                        if (Console.ReadLine() != $"PUBLISH {plan.Id}") throw new InvalidOperationException("沒有確認，未啟用計畫。");
                        publications.ConfirmPlan(plan.Id, DateTimeOffset.UtcNow); Console.WriteLine("已確認。run 命令才會開始送出。"); break;
                    }
                case "run":
                    {
                        var plan = publications.GetPlan(Guid.Parse(Arg(1)));
                        // Only enqueues the confirmed plan with the current time; no browser is
                        // opened in this command.
                        new SchedulerQueue(store).EnqueueConfirmedPlan(plan.Id, DateTimeOffset.UtcNow);
                        Console.WriteLine("已加入工作台排程；社團分享將使用「在更多地方上架」。");
                        break;
                    }
                // Worker state is read twice, once for the flag and once for the reason; intents
                // are filtered by the optional account argument and group posts are listed in
                // full.
                case "status": Console.WriteLine(DataJson.Serialize(new { Worker = store.GetWorkerState().Paused ? "Paused" : "Ready", store.GetWorkerState().Reason, Intents = ledger.GetIntents(args.ElementAtOrDefault(1)), Posts = ledger.GetGroupPosts() })); break;
                case "reconcile":
                    {
                        // Single throws when no intent has the given id, which ends the command
                        // with code 1.
                        var intent = ledger.GetIntents().Single(x => x.Id == Guid.Parse(Arg(1)));
                        await using (var session = await BrowserSession.OpenAsync(store, store.GetAccount(intent.AccountId), cancelled.Token))
                        {
                            ledger.RecoverInterrupted();
                            // Reread after recovery because RecoverInterrupted can change stored
                            // intents, and the worker must see the state after recovery, not the
                            // copy read before.
                            intent = ledger.GetIntents().Single(x => x.Id == intent.Id);
                            await new FacebookWorker(store, session).ReconcileAsync(intent, cancelled.Token);
                            Console.WriteLine("已根據真實網址完成對帳。排程仍維持原暫停狀態。");
                        }
                        break;
                    }
                case "delete-group":
                    {
                        var plan = publications.GetPlan(Guid.Parse(Arg(1)));
                        // The group post is picked from the ledger by its own id, not by the plan.
                        var post = ledger.GetGroupPosts().Single(x => x.Id == Guid.Parse(Arg(2)));
                        Console.WriteLine($"只刪除此社團文，保留 Marketplace 本體：{post.PostUrl}"); Console.WriteLine($"輸入 DELETE {post.Id} 確認：");
                        // Confirmation is taken before the browser opens, so refusing costs no
                        // session.
                        if (Console.ReadLine() != $"DELETE {post.Id}") throw new InvalidOperationException("未確認刪除。");
                        await using (var session = await BrowserSession.OpenAsync(store, store.GetAccount(plan.AccountId), cancelled.Token))
                        {
                            // Any interrupted action found on recovery stops the delete, so
                            // nothing new is sent while earlier outcomes are unknown.
                            if (ledger.RecoverInterrupted() > 0) throw new NeedsUserException("有中斷動作待對帳。");
                            // The plan is marked started before the worker deletes the post.
                            publications.StartPlan(plan.Id, DateTimeOffset.UtcNow);
                            await new FacebookWorker(store, session).DeleteGroupPostAsync(plan, post, cancelled.Token);
                            Console.WriteLine("Facebook 已回報刪除原社團貼文。");
                        }
                        break;
                    }
                case "pause": store.SetPaused(true, "使用者暫停"); Console.WriteLine("已暫停。"); break;
                case "resume":
                    // Resume is refused while any intent is Unknown, Executing or Interrupted;
                    // pause has no such check.
                    if (ledger.GetIntents().Any(x => x.State is IntentState.Unknown or IntentState.InFlight or IntentState.Submitted)) throw new NeedsUserException("存在未決動作，必須先對帳。");
                    store.SetPaused(false); Console.WriteLine("已繼續。"); break;
                case "cancel-today":
                    // Day boundaries come from TaiwanClock.DayRange for the current UTC instant,
                    // giving a half-open start and end.
                    var (dayStart, dayEnd) = TaiwanClock.DayRange(DateTimeOffset.UtcNow);
                    // Sets cancelled=1 on every plan created in that range, with times compared as
                    // LocalStore.Ms millisecond values; the connection is disposed after this one
                    // statement.
                    using (var writer = store.Open()) LocalStore.Execute(writer, null, "UPDATE PublicationPlans SET cancelled=1 WHERE created_at>=$start AND created_at<$end", ("$start", LocalStore.Ms(dayStart)), ("$end", LocalStore.Ms(dayEnd)));
                    Console.WriteLine("今日未開始的後續動作已取消；已送出內容保留。");
                    break;
                default: throw new ArgumentException("未知命令。\n" + Usage);
            }
            return 0;
        }
        catch (OperationCanceledException) { Console.Error.WriteLine("已停止；已送出的未決請先到 Facebook 查看上次操作的結果。"); return 130; }
        catch (Exception exception) { Console.Error.WriteLine(exception is NeedsUserException ? $"Needs User: {exception.Message}" : $"錯誤：{exception.Message}"); return 1; }

        // Missing arguments throw ArgumentException with the usage text, which the outer handler
        // turns into exit code 1.
        string Arg(int index)
        {
            if (args.Length <= index) throw new ArgumentException("缺少命令參數。\n" + Usage);
            return args[index];
        }
    }

    /// <summary>
    /// Writes previews/&lt;plan id&gt;.html, overwriting any earlier preview for the plan, and
    /// returns its path for printing.
    /// </summary>
    static string WritePreview(LocalStore store, PublicationPlan plan, PublicationSnapshot snapshot, PropertyVersion version)
    {
        var folder = Path.Combine(store.Workspace, "previews"); Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"{plan.Id}.html");
        // Each photo path is turned into a file URI so the browser can load it locally; new Uri
        // needs an absolute path. Hash and byte size are shown so the user can match the fixed
        // copies.
        var images = string.Concat(snapshot.Photos.Select(x => $"<figure><img src='{Html(new Uri(x.Path).AbsoluteUri)}' alt='固定物件照片'><figcaption>{Html(x.Sha256)} · {x.Size:N0} bytes</figcaption></figure>"));
        // Each group ID is looked up in the store twice, once for the name and once for the URL.
        var groups = string.Concat(plan.GroupIds.Select(id => $"<li>{Html(store.GetGroup(id).Name)} · {Html(store.GetGroup(id).Url)}</li>"));
        // The $$ raw string keeps single braces in the CSS literal, while {{...}} interpolates;
        // every stored text goes through Html before insertion.
        File.WriteAllText(path, $$"""
        <!doctype html><html lang="zh-Hant"><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
        <title>發布預覽 · 貼文怪獸</title><style>body{font:17px/1.7 system-ui;background:#f3f7fb;color:#20354b;margin:32px auto;padding:0 20px;max-width:900px}header,section{background:white;padding:24px;border-radius:20px;margin:20px 0}h1{font-size:28px}dl{display:grid;grid-template-columns:1fr 1fr;gap:12px}dd{font-size:24px;margin:0;font-weight:650;color:#387ba6}pre{white-space:pre-wrap;font:inherit}img{max-width:100%;max-height:500px}figure{margin:20px 0}figcaption{overflow-wrap:anywhere;font-size:12px}strong{color:#9b302c}</style>
        <header><p>貼文怪獸 / 發布預覽</p><h1>{{Html(snapshot.Title)}}</h1><dl><div><dt>原始價格</dt><dd>{{Html(version.Facts.DisplayPrice)}}</dd></div><div><dt>Marketplace 欄位</dt><dd>{{snapshot.PriceYuan}} 元</dd></div></dl><p>帳號：{{Html(store.GetAccount(plan.AccountId).ProfileUrl)}}</p><strong>本頁不會送出貼文。預覽 30 分鐘內須回本機確認，確認後 30 分鐘內開始。</strong></header>
        <section><h2>Marketplace 文案與聯絡資料</h2><pre>{{Html(snapshot.Description)}}</pre></section><section><h2>社團分享文案</h2><p>會附上原 Marketplace 商品卡；本次指定 {{plan.GroupIds.Length}} 個社團。</p><pre>{{Html(snapshot.GroupShareText ?? "只有商品卡，沒有附加文字（沿用原已確認內容）。")}}</pre></section><section><h2>指定轉分享社團</h2><ul>{{groups}}</ul></section><section><h2>固定照片副本</h2>{{images}}</section><footer>計畫 {{plan.Id}} · 建立於 {{TimeZoneInfo.ConvertTime(plan.CreatedAt, TaiwanClock.Zone):yyyy-MM-dd HH:mm:ss}}（台北）</footer></html>
        """, Encoding.UTF8);
        return path;
    }
    /// <summary>
    /// Checks only the local browser: headless Chromium must open about:blank, report an empty
    /// title and still be connected.
    /// </summary>
    static async Task<int> BrowserCheckAsync()
    {
        using var playwright = await Microsoft.Playwright.Playwright.CreateAsync();
        await using var browser = await playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions { Headless = true, Channel = "chromium", ExecutablePath = Environment.GetEnvironmentVariable("REALTORAUTO_CHROMIUM") });
        var page = await browser.NewPageAsync();
        await page.GotoAsync("about:blank");
        if (await page.TitleAsync() != "" || !browser.IsConnected) throw new InvalidOperationException("Chromium 啟動檢查失敗。");
        Console.WriteLine("Chromium 已實際啟動、建立分頁並正常關閉。此檢查不代表 Facebook 流程已通過。");
        return 0;
    }

    /// <summary>
    /// Succeeds only when the guard rejects an anonymous Facebook page with NeedsUserException; if
    /// the guard lets the page through, the thrown exception reaches Main's handler and the exit
    /// code is 1.
    /// </summary>
    static async Task<int> FacebookCheckAsync()
    {
        using var playwright = await Microsoft.Playwright.Playwright.CreateAsync();
        await using var browser = await playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions { Headless = true, Channel = "chromium", ExecutablePath = Environment.GetEnvironmentVariable("REALTORAUTO_CHROMIUM") });
        // The page uses the zh-TW locale.
        var page = await browser.NewPageAsync(new BrowserNewPageOptions { Locale = "zh-TW" });
        await page.GotoAsync("https://www.facebook.com/", new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
        try
        {
            await HardStopGuard.CheckPageAsync(page);
        }
        catch (NeedsUserException exception)
        {
            Console.WriteLine($"真實 Facebook 登入頁守衛已攔截：{exception.Message}");
            Console.WriteLine("未執行建立、分享或刪除；不代表已登入帳號的發文流程通過。");
            return 0;
        }
        throw new InvalidOperationException("匿名 Facebook 頁未偵測到預期登入限制，必須檢查頁面後才能操作。");
    }

    /// <summary>
    /// Encodes text for HTML element content and quoted attributes in the preview; internal so
    /// other types in the assembly can reuse it.
    /// </summary>
    internal static string Html(string text) => WebUtility.HtmlEncode(text);
}
