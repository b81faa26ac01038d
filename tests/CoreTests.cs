/*
 * Tests core rules directly against a `LocalStore` in a temporary workspace named per test-class
 * instance, removed again in `Dispose`. Each test builds its own inputs, calls one service or
 * static rule and checks only the outcome it names. Covered areas are account pauses and the
 * recovery queue, advertising issues, listing import from HTML, the social journal and rotation,
 * Marketplace text reading and portal photo rendering. Two tests never touch the workspace, so it
 * may not exist when `Dispose` runs.
 */
using RealtorAuto.Core;
using SkiaSharp;
using Xunit;

namespace RealtorAuto.Tests;

public sealed class CoreTests : IDisposable
{
    /// <summary>
    /// The GUID uses the "N" format, 32 hex digits with no hyphens, so every instance gets its own
    /// folder name. The folder is not created here.
    /// </summary>
    readonly string workspace = Path.Combine(Path.GetTempPath(), "realtorauto-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The existence check matters because `Directory.Delete` throws on a missing folder. Tests
    /// that never create the workspace would otherwise fail during cleanup.
    /// </summary>
    public void Dispose() { if (Directory.Exists(workspace)) Directory.Delete(workspace, true); }

    [Fact]
    public void AccountPauseConfirmsOnlyRestrictionReasons()
    {
        var store = new LocalStore(workspace);
        // A pause encoded with the `Locked` reason counts as a confirmed restriction. The login
        // reason below only holds the account without confirming a restriction.
        store.SetPaused(true, FacebookAccountPause.Encode("restricted", FacebookAccountPause.Locked));
        Assert.True(store.IsFacebookRestrictionConfirmed("restricted"));
        store.SetPaused(true, FacebookAccountPause.Encode("login", "Facebook 要求登入或完成安全驗證。"));
        Assert.False(store.IsFacebookRestrictionConfirmed("login"));
        Assert.True(store.IsFacebookAccountHeld("login"));
    }

    [Fact]
    public void RecoveryCheckIsClaimedOnceAndOnlyTheClaimedRevisionResumes()
    {
        var store = new LocalStore(workspace);
        var reason = FacebookAccountPause.Encode("held", FacebookAccountPause.Locked);
        store.SetPaused(true, reason);
        var queue = new FacebookRecoveryQueue(store, "held");
        // This is one minute past the restriction check interval. A claim at this time is due,
        // while a claim at the current time is still too early.
        var due = DateTimeOffset.UtcNow + FacebookRecoveryQueue.RestrictionCheckInterval + TimeSpan.FromMinutes(1);
        Assert.Null(queue.Claim(reason, DateTimeOffset.UtcNow));
        // The stored reason has to match exactly. A different reason for the same account gets no
        // claim even when it is due.
        Assert.Null(queue.Claim(FacebookAccountPause.Encode("held", "Facebook 要求登入或完成安全驗證。"), due));
        var claim = queue.Claim(reason, due)!.Value;
        // Once a claim has been taken, the same reason at the same time yields null. That is what
        // makes the check claimed once.
        Assert.Null(queue.Claim(reason, due));
        queue.Wait(claim, due, "查證中", "held");
        Assert.Equal(("查證中", "held"), (queue.State().Note, queue.State().HumanAccount));
        FacebookAccount[] accounts = [new("held", "https://www.facebook.com/profile.php?id=1", "Held", workspace)];
        // The claim is a revision number, so one revision earlier is refused. An empty account
        // list is refused as well, and only the matching claim with the account present releases
        // the hold.
        Assert.False(queue.ResumeVerified(claim - 1, reason, FacebookAccountPause.Locked, accounts, due));
        Assert.False(queue.ResumeVerified(claim, reason, FacebookAccountPause.Locked, [], due));
        Assert.True(queue.ResumeVerified(claim, reason, FacebookAccountPause.Locked, accounts, due));
        Assert.False(store.IsFacebookAccountHeld("held"));
    }

    [Fact]
    public void FieldDraftNeedsConsentAClassificationAndAnUploadedAdvertisingPhoto()
    {
        var blank = new FieldPropertyDocument();
        // A blank document reports both the missing consent and the unconfirmed classification.
        Assert.Contains("請先確認屋主允許網路廣告。", FieldSchema.AdvertisingIssues(blank));
        Assert.Contains("此分類與房屋型態組合尚未確認，請補齊或重新選擇。", FieldSchema.AdvertisingIssues(blank));
        // The record `with` expression copies the blank document and replaces these four parts. It
        // sets consent to Yes, a full classification and one uploaded advertisement photo.
        var classified = blank with
        {
            Facts = new() { Kind = PropertyKind.Sale, Template = PropertyTemplate.SaleHome },
            Classification = new() { LegalUse = "住家用", Category = "住宅", BuildingForm = "公寓" },
            Details = new() { ["onlineAdPermission"] = new() { State = FieldAnswerState.Yes } },
            Photos = [new() { Purpose = FieldPhotoPurpose.Advertisement, Uploaded = true }],
        };
        // Only the absence of the three named issues is checked. Other issues may remain in the
        // list.
        var issues = FieldSchema.AdvertisingIssues(classified);
        Assert.DoesNotContain("請先確認屋主允許網路廣告。", issues);
        Assert.DoesNotContain("此分類與房屋型態組合尚未確認，請補齊或重新選擇。", issues);
        Assert.DoesNotContain("至少選一張已同步的廣告照片。", issues);
    }

    [Fact]
    public async Task SourceImportReadsListingDataAndSavesDraft()
    {
        const string url = "https://sale.591.com.tw/home/house/detail/2/12345678.html";
        // The JSON-LD script carries everything the import reads: type, name, price, address
        // parts, floor size and room count.
        const string html = """
            <html><head><script type="application/ld+json">{"@type":"Product","name":"信義區景觀三房",
            "offers":{"price":"12880000"},"address":{"addressRegion":"台北市","addressLocality":"信義區","streetAddress":"松仁路1號"},
            "floorSize":{"value":35.5},"numberOfRooms":3}</script></head></html>
            """;
        // A page without that script throws `InvalidDataException`. An address outside the
        // supported listing site throws `ArgumentException`.
        Assert.Throws<InvalidDataException>(() => PropertySourceAdapter.Parse(url, "<html></html>"));
        Assert.Throws<ArgumentException>(() => PropertySourceAdapter.SourceUri("https://example.com/12345678"));
        var store = new LocalStore(workspace);
        // The fetch delegate returns the HTML above, so the import reads it without touching the
        // network.
        var draft = await new PropertySourceAdapter(store).ImportAsync(url, (_, _) => Task.FromResult(html), default);
        // The price 12880000 becomes 1288 萬 after dividing by 10000. Region joins 台北市 and 信義區, and
        // numberOfRooms 3 becomes "3房".
        Assert.Equal((PropertyKind.Sale, 1288m, "台北市信義區", "3房", url),
            (draft.Facts.Kind, draft.Facts.SalePriceWan, draft.Facts.Region, draft.Facts.Layout, draft.Facts.SourceUrl));
        // The import also saves the draft, and it is the store's only property.
        Assert.Equal(draft.Id, store.GetProperties().Single().Id);
    }

    [Fact]
    public void SocialSendIsBlockedWhilePendingAndRotationTakesTheLongestUnposted()
    {
        var journal = new SocialLocalJournal(workspace, "http://localhost:5000/", "member");
        var now = DateTimeOffset.UtcNow;
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        SocialLocalDraft Draft(Guid property, DateTimeOffset created) => new(Guid.NewGuid(), SocialPlatform.Instagram, property, "信義區三房", 12880000,
            "文案", "揭露", [], "agent", "https://www.instagram.com/agent/", created);
        // Each job expires one day after it was submitted.
        SocialJobInfo Job(Guid property, SocialJobState state, DateTimeOffset submitted) => new(Guid.NewGuid(), SocialPlatform.Instagram, property, "信義區三房",
            12880000, "agent", "https://www.instagram.com/agent/", "文案", "揭露", [], "", state, submitted, submitted.AddDays(1), SubmittedAt: submitted);
        journal.Save(Draft(a, now));
        // A saved draft is pending for its own platform, property and account. The same property
        // on Threads is not pending.
        Assert.True(journal.Pending(SocialPlatform.Instagram, a, "agent", now));
        Assert.False(journal.Pending(SocialPlatform.Threads, a, "agent", now));
        // A draft whose job is in `Unknown` state, submitted two hours earlier, still counts as
        // pending.
        journal.Save(Draft(b, now.AddHours(-2)) with { Job = Job(b, SocialJobState.Unknown, now.AddHours(-2)) });
        Assert.True(journal.Pending(SocialPlatform.Instagram, b, "agent", now));
        SocialRotationEntry Entry(Guid property, DateTimeOffset approved) => new(Draft(property, approved), "", approved);
        // A was posted yesterday and B a week ago: B goes next, though A was approved first.
        SocialJobInfo[] history = [Job(a, SocialJobState.Verified, now.AddDays(-1)), Job(b, SocialJobState.Verified, now.AddDays(-7))];
        Assert.Equal(b, SocialRotation.Next([Entry(a, now.AddDays(-9)), Entry(b, now.AddDays(-8))], history)!.Content.PropertyId);
        // When A's last job is marked `Failed` instead of `Verified`, A is chosen over B, which
        // was verified a week ago.
        Assert.Equal(a, SocialRotation.Next([Entry(a, now.AddDays(-9)), Entry(b, now.AddDays(-8))], [history[0] with { State = SocialJobState.Failed }, history[1]])!.Content.PropertyId);
    }

    [Fact]
    public void MarketplaceSalePostWithAMonthlyFeeIsReadAsASale()
    {
        const string url = "https://www.facebook.com/marketplace/item/1/";
        // The text has both a 售價 and a monthly 管理費. The fee does not make it a rental, and
        // 12880000 reads as 1288 萬.
        var sale = MarketplaceImportFacts.Read("信義區電梯大樓出售", 12880000, "售價 1288 萬\n管理費 3000/月", url);
        Assert.Equal((PropertyKind.Sale, 1288m), (sale!.Kind, sale.SalePriceWan));
        // A title with no sale wording, plus text offering rent or sale, gives null.
        Assert.Null(MarketplaceImportFacts.Read("信義區電梯大樓", 12880000, "出租或出售，售價 1288 萬", url));
    }

    [Fact]
    public void PortalMediaKeepsEveryPhotoAndTheLayoutAtItsIndex()
    {
        Directory.CreateDirectory(workspace);
        string Photo(string name, int width, int height)
        {
            var path = Path.Combine(workspace, name);
            using var bitmap = new SKBitmap(width, height); using var canvas = new SKCanvas(bitmap);
            // The red channel is the width cast to a byte: 400 gives 144 and 1200 gives 176. The
            // two photos therefore differ in content as well as in size.
            canvas.Clear(new SKColor((byte)width, 90, 140));
            using var image = SKImage.FromBitmap(bitmap); using var data = image.Encode(SKEncodedImageFormat.Jpeg, 90);
            File.WriteAllBytes(path, data.ToArray());
            return path;
        }
        var draft = new PropertyDraft { Facts = new() { Kind = PropertyKind.Sale, Template = PropertyTemplate.SaleHome, Title = "信義區景觀三房",
            SalePriceWan = 1288, Region = "台北市信義區", Address = "台北市信義區松仁路1號", Layout = "3房2廳2衛" },
            OriginalPhotos = [Photo("plan.jpg", 400, 200), Photo("room.jpg", 1200, 900)] };
        var brand = new BrandProfile { AgentName = "王小明", Contact = "0912-345-678", Brokerage = "好房仲介",
            LicenseNumber = "(113)北市經字第001號", ServiceFeeNotice = "買方服務費 2%" };
        // Passing layout index 0 marks plan.jpg, the first original photo, as the layout.
        var assets = MarketingMedia.Generate(draft, brand, Path.Combine(workspace, "rendered"), portalLayoutIndex: 0);
        Assert.Equal(2, assets.Photos.Length);
        // The layout photo keeps its original 400×200 size.
        using (var layout = SKBitmap.Decode(assets.Photos[0])) Assert.Equal((400, 200), (layout.Width, layout.Height));
        // The cover is the same file as the second photo, the room picture.
        Assert.Equal(assets.Cover, assets.Photos[1]);
    }
}
