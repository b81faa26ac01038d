/*
 * Runs the built command-line program through `dotnet` as a child process, with its workspace
 * under a per-instance temporary root. `Run` feeds optional standard input and returns the exit
 * code with both output streams. `SetupAsync` saves the data that the plan, media and scheduler
 * tests build on. Each test checks exit codes and printed text for a group of verbs. Steps that go
 * to a website are expected to fail at their first navigation with a `net::ERR_` error.
 */
using System.Diagnostics;
using RealtorAuto.Automation;
using RealtorAuto.Core;
using SkiaSharp;
using Xunit;

namespace RealtorAuto.Tests;

/// <summary>Runs the built command-line program as a user does, in a temporary workspace.</summary>
public sealed class ProgramTests : IDisposable
{
    /// <summary>
    /// The root is created by the constructor and deleted with all contents by `Dispose`. The
    /// workspace itself is the "ws" folder inside it.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "realtorauto-cli-" + Guid.NewGuid().ToString("N"));
    public ProgramTests() => Directory.CreateDirectory(root);
    public void Dispose() => Directory.Delete(root, true);

    async Task<(int Code, string Out)> Run(string? input, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = root };
        // The program's DLL is expected in the test's own output folder.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RealtorAuto.Automation.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["REALTORAUTO_WORKSPACE"] = Path.Combine(root, "ws");
        using var process = Process.Start(start)!;
        // Closing input after writing lets a program that reads standard input see its end.
        await process.StandardInput.WriteAsync(input ?? "");
        process.StandardInput.Close();
        // Both streams start being read before the wait. That keeps a full pipe buffer from
        // blocking the child while the test waits for it to exit.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        // Standard output comes first, followed by standard error.
        return (process.ExitCode, await output + await error);
    }

    async Task<string> Ok(string? input, params string[] args)
    {
        var (code, output) = await Run(input, args);
        // The program's output becomes the failure message when the exit code is not 0.
        Assert.True(code == 0, output);
        return output;
    }

    /// <summary>Saves a brand, an account, a group and a sale listing with one photo; returns the listing id.</summary>
    async Task<string> SetupAsync()
    {
        var photo = Path.Combine(root, "photo.jpg");
        using (var bitmap = new SKBitmap(1200, 900)) using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.SteelBlue);
            using var image = SKImage.FromBitmap(bitmap); using var data = image.Encode(SKEncodedImageFormat.Jpeg, 90);
            File.WriteAllBytes(photo, data.ToArray());
        }
        // The brand JSON uses camelCase property names.
        File.WriteAllText(Path.Combine(root, "brand.json"), """{"agentName":"王小明","contact":"0912-345-678","brokerage":"好房仲介","licenseNumber":"(113)北市經字第001號","serviceFeeNotice":"買方服務費 2%"}""");
        File.WriteAllText(Path.Combine(root, "property.json"), DataJson.Serialize(new PropertyDraft { Facts = new() { Kind = PropertyKind.Sale, Template = PropertyTemplate.SaleHome,
            Title = "信義區景觀三房", SalePriceWan = 1288, Region = "台北市信義區", Address = "台北市信義區松仁路1號", Layout = "3房2廳2衛" }, OriginalPhotos = [photo] }));
        Assert.Equal(0, (await Run(null, "brand-save", "brand.json")).Code);
        // The account-add output includes the saved account with its id "primary".
        Assert.Contains("\"id\": \"primary\"", (await Run(null, "account-add", "primary", "https://www.facebook.com/profile.php?id=100000000000001", "王小明")).Out);
        Assert.Equal(0, (await Run(null, "group-add", "https://www.facebook.com/groups/123456789/", "台北買屋", "台北", "住宅")).Code);
        var saved = await Run(null, "property-save", "property.json");
        Assert.Equal(0, saved.Code);
        // property-save prints the new listing's id, trimmed here of surrounding whitespace.
        return saved.Out.Trim();
    }

    [Fact]
    public async Task HelpUnknownVerbAndMissingArgument()
    {
        // With no arguments the program prints usage that mentions browser-check.
        Assert.Contains("browser-check", (await Run(null)).Out);
        Assert.Equal(0, (await Run(null, "-h")).Code);
        var unknown = await Run(null, "bogus");
        // An unknown verb exits with 1 and still prints usage naming account-add.
        Assert.Equal((1, true), (unknown.Code, unknown.Out.Contains("account-add")));
        Assert.Equal(1, (await Run(null, "account-add", "primary")).Code);
    }

    [Fact]
    public async Task LocalDataAndMediaVerbs()
    {
        // init prints the workspace path taken from the environment variable.
        Assert.Equal(Path.Combine(root, "ws"), (await Run(null, "init")).Out.Trim());
        var id = await SetupAsync();
        Assert.Contains(id, (await Run(null, "properties")).Out);
        // This group address has a name instead of digits and only a name is given, and the
        // command exits with 1.
        Assert.Equal(1, (await Run(null, "group-add", "https://www.facebook.com/groups/somename/", "別名社團")).Code);
        // The "1:1" media run writes a cover.png somewhere under exports.
        await Ok(null, "media", id, "1:1");
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(root, "ws", "exports"), "cover.png", SearchOption.AllDirectories));
        // dm prints one file path per line, and each must exist.
        var dm = await Run(null, "dm", id, Path.Combine(root, "flyer"));
        Assert.Equal(0, dm.Code);
        Assert.All(dm.Out.Trim().Split('\n'), path => Assert.True(File.Exists(path.Trim())));
        var report = await Run(null, "report", id, "2026-01-01T00:00:00Z", "2027-01-01T00:00:00Z", Path.Combine(root, "report.html"));
        Assert.Equal(0, report.Code);
        Assert.True(File.Exists(Path.Combine(root, "report.html")));
        File.WriteAllText(Path.Combine(root, "source.html"), "<html></html>");
        // Parsing HTML with no listing data exits with 1.
        Assert.Equal(1, (await Run(null, "source-parse", "https://rent.591.com.tw/12345678", "source.html")).Code);
    }

    [Fact]
    public async Task PauseResumeStatusAndCancelToday()
    {
        await Ok(null, "pause");
        Assert.Contains("\"Paused\"", await Ok(null, "status"));
        await Ok(null, "resume");
        // After resume, status for the "primary" account reads Ready.
        Assert.Contains("\"Ready\"", await Ok(null, "status", "primary"));
        await Ok(null, "cancel-today");
    }

    [Fact]
    public async Task BrowserCheckLaunchesChromium() =>
        Assert.Contains("Chromium", await Ok(null, "browser-check"));

    [Fact]
    public async Task PlanNeedsTypedConfirmationBeforeRun()
    {
        var id = await SetupAsync();
        var plan = await Ok(null, "plan", id, "primary", "123456789");
        // The plan output is JSON followed by a "預覽：" line. Only the part before that marker is
        // deserialized.
        var planId = DataJson.Deserialize<PublicationPlan>(plan[..plan.IndexOf("預覽：")]).Id;
        Assert.True(File.Exists(Path.Combine(root, "ws", "previews", planId + ".html")));
        // Typing PUBLISH without the plan id does not confirm. run on an unconfirmed plan also
        // exits with 1.
        Assert.Equal(1, (await Run("PUBLISH", "confirm", planId.ToString())).Code);
        Assert.Equal(1, (await Run(null, "run", planId.ToString())).Code);
        var created = new PublicationService(new LocalStore(Path.Combine(root, "ws"))).GetPlan(planId).CreatedAt;
        // A confirmation dated 31 minutes after the plan was created throws
        // `InvalidOperationException`.
        Assert.Throws<InvalidOperationException>(() => new PublicationService(new LocalStore(Path.Combine(root, "ws"))).ConfirmPlan(planId, created.AddMinutes(31)));
        // The typed text must be PUBLISH followed by the plan id.
        await Ok($"PUBLISH {planId}\n", "confirm", planId.ToString());
        await Ok(null, "run", planId.ToString());
        // An action still in flight must be reconciled before the worker may resume.
        var store = new LocalStore(Path.Combine(root, "ws"));
        var publications = new PublicationService(store);
        var confirmed = publications.GetPlan(planId);
        // A publish entry begun in the ledger and never finished is what resume must reconcile
        // first.
        new ActionLedger(store).Begin(confirmed, publications.GetSnapshot(confirmed.SnapshotId), ActionKind.Publish, null, DateTimeOffset.UtcNow);
        var resume = await Run(null, "resume");
        Assert.Equal((1, true), (resume.Code, resume.Out.Contains("對帳")));
    }

    [Fact]
    public async Task ConfirmedPlanTasksAreDispatchedBehindTheMemberCheck()
    {
        var id = await SetupAsync();
        var plan = await Ok(null, "plan", id, "primary", "123456789");
        var planId = DataJson.Deserialize<PublicationPlan>(plan[..plan.IndexOf("預覽：")]).Id;
        await Ok($"PUBLISH {planId}\n", "confirm", planId.ToString());
        await Ok(null, "run", planId.ToString());
        var store = new LocalStore(Path.Combine(root, "ws"));
        var queue = new SchedulerQueue(store);
        // This local function is named `Task`, which hides the type. That is why the full
        // `System.Threading.Tasks.Task` name is used further down.
        ScheduledTask Task(ActionKind kind) => queue.Tasks().Single(t => t.Kind == kind);
        // The member service's ticket comes first: an unbound device is refused and nothing is taken.
        using var cloud = new CloudClient("http://localhost:5000/");
        await Assert.ThrowsAsync<InvalidOperationException>(() => new AutomationScheduler(store, ct => cloud.AuthorizeAsync(store, ct)).DispatchNextAsync(default, WorkQueue.All));
        Assert.Equal("Queued", Task(ActionKind.Publish).State);
        // Test code alone stands in for a granted ticket from here on.
        var scheduler = new AutomationScheduler(store, _ => System.Threading.Tasks.Task.CompletedTask);
        store.SetPaused(true, "測試暫停");
        // While the store is paused, dispatch takes nothing and reports `Idle`.
        Assert.Equal(DispatchOutcome.Idle, await scheduler.DispatchNextAsync(default, WorkQueue.All));
        store.SetPaused(false);
        // Both tasks are taken, in the queue's order. The publish step opens its session and stops at
        // its first request to Facebook, recorded on the task; shares wait for a verified listing.
        var outcomes = new List<DispatchOutcome>();
        // The pause flag is cleared after each dispatch, so the next dispatch is not held by a
        // pause left by the one before.
        for (var i = 0; i < 2; i++) { outcomes.Add(await scheduler.DispatchNextAsync(default, WorkQueue.All)); store.SetPaused(false); }
        // The outcomes are sorted before being compared with the expected pair.
        Assert.Equal([DispatchOutcome.Handled, DispatchOutcome.ShareSkipped], outcomes.Order());
        Assert.Equal("NeedsUser", Task(ActionKind.Publish).State);
        Assert.Contains("net::ERR_", Task(ActionKind.Publish).Error);
        Assert.Equal(("Queued", "等待 Marketplace 刊登查證後再分享。"), (Task(ActionKind.Share).State, Task(ActionKind.Share).Error));
        // The skipped share is deferred to a later time.
        Assert.True(Task(ActionKind.Share).NotBefore > DateTimeOffset.UtcNow);
        queue.RetryNotSubmitted(Task(ActionKind.Publish).Id);
        // After the publish task is put back in the queue, a Locked pause for "primary" makes
        // dispatch `Idle`. The task is marked `AccountHeld`.
        store.SetPaused(true, FacebookAccountPause.Encode("primary", FacebookAccountPause.Locked));
        Assert.Equal(DispatchOutcome.Idle, await scheduler.DispatchNextAsync(default, WorkQueue.All));
        Assert.Equal("AccountHeld", Task(ActionKind.Publish).State);
    }

    [Fact]
    public async Task WebsiteVerbsStopAtTheFirstNavigation()
    {
        await Ok(null, "account-add", "primary", "https://www.facebook.com/profile.php?id=100000000000001", "王小明");
        foreach (var verb in new[] { new[] { "facebook-check" }, ["login", "primary"], ["groups-scan", "primary"],
            ["inspect", "primary", "https://www.facebook.com/marketplace/you/selling"], ["import", "https://rent.591.com.tw/12345678"] })
        {
            var (code, output) = await Run(null, verb);
            // The failure message names the verb and includes its output.
            Assert.True(code == 1 && output.Contains("net::ERR_"), string.Join(' ', verb) + ": " + output);
        }
    }
}
