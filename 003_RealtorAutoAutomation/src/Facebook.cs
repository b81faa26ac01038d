/*
 * Declares dispatch and health enums, a group-membership browser contract, and
 * TimelinePublishScreen. That record finds the personal-timeline publish button only after the
 * screen matches a PublicationSnapshot. OpenAsync checks the composer first. If a Post button is
 * showing, it uses the composer as is; otherwise it clicks Next and locates the "Post settings"
 * dialog. VerifyAsync then checks the screen again and returns the enabled Post button, or throws
 * NeedsUserException.
 */
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

public enum DispatchOutcome { Idle, Handled, ShareSubmitted, ShareSkipped, Busy }

public enum FacebookCheckResult { Healthy, Inconclusive, Restricted, NeedsPerson }

public interface IGroupMembershipBrowser
{
    Task<MembershipObservation> InspectAsync(MyGroup group, CancellationToken ct);
    Task<MembershipObservation> RequestAsync(MyGroup group, CancellationToken ct);
}

internal sealed record TimelinePublishScreen(ILocator Dialog, bool HasSettings)
{
    private static readonly Regex Publish = FacebookUi.Names("發佈", "Post");
    private static readonly Regex Continue = FacebookUi.Names("繼續", "下一步", "Continue", "Next");

    internal static async Task<TimelinePublishScreen> OpenAsync(
        IPage page, ILocator composer, PublicationSnapshot snapshot, CancellationToken ct)
    {
        await FacebookTimelineWorker.VerifyComposerAsync(composer, snapshot, ct);
        var post = composer.GetByRole(AriaRole.Button, new() { NameRegex = Publish });
        var next = composer.GetByRole(AriaRole.Button, new() { NameRegex = Continue });
        // post.Or(next) lets one lookup cover both layouts, with and without a settings step.
        await FacebookUi.UniqueVisibleAsync(post.Or(next), "個人貼文的下一步");
        // A single visible Post button means the composer publishes directly, so Dialog is the
        // composer and HasSettings is false.
        if (await post.Filter(new() { Visible = true }).CountAsync() == 1)
            return new(composer, false);

        var nextButton = next.Filter(new() { Visible = true });
        // A disabled Next button is taken to mean uploaded photos are still processing.
        if (!await nextButton.IsEnabledAsync()) throw new NeedsUserException("照片仍在處理，尚未發佈。");
        await FacebookClick.ClickFacebookAsync(nextButton);
        var dialog = await FacebookUi.UniqueVisibleAsync(
            page.GetByRole(AriaRole.Dialog, new() { NameRegex = FacebookUi.Names("建立貼文", "Create post") })
                .Filter(new() { Has = page.GetByRole(AriaRole.Heading, new() { NameRegex = FacebookUi.Names("貼文設定", "Post settings") }) }),
            "個人動態牆的貼文設定");
        return new(dialog, true);
    }

    internal async Task<ILocator> VerifyAsync(PublicationSnapshot snapshot, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (HasSettings)
        {
            // These exact accessible names carry the current values: audience Everyone, publish
            // now, story sharing off and group sharing. Any other value stops publishing.
            if (!await Visible(Dialog.GetByRole(AriaRole.Button, new() { Name = "貼文分享對象 所有人", Exact = true }))
                || !await Visible(Dialog.GetByRole(AriaRole.Button, new() { Name = "排程選項 立即發佈", Exact = true }))
                || !await Visible(Dialog.GetByRole(AriaRole.Button, new() { Name = "分享到限時動態 已關閉", Exact = true }))
                || !await Visible(Dialog.GetByRole(AriaRole.Button, new() { Name = "分享到社團 在相關的社團分享貼文可觸及更多用戶。", Exact = true })))
                throw new NeedsUserException("請核對貼文的分享對象、發佈時間與額外分享設定。");
            var boost = Dialog.GetByRole(AriaRole.Switch, new() { Name = "加強推廣貼文", Exact = true });
            // A missing boost switch also stops publishing, because promotion cannot then be
            // confirmed as off.
            if (!await Visible(boost) || await boost.IsCheckedAsync())
                throw new NeedsUserException("無法確認貼文推廣已關閉，已停止發佈。");
            // Snapshot.Photos[0] must exist. The first image is matched by file name only, so each
            // photo is then rechecked.
            if (!await Visible(Dialog.GetByText(FacebookTimelineWorker.Text(snapshot), new() { Exact = true }))
                || !await Visible(Dialog.GetByRole(AriaRole.Img,
                    new() { Name = Path.GetFileName(snapshot.Photos[0].Path), Exact = true })))
                throw new NeedsUserException("貼文設定中的文案或首圖與預覽不符，已停止發佈。");
            foreach (var photo in snapshot.Photos) PublicationService.VerifyPhoto(photo);
        }
        else
            await FacebookTimelineWorker.VerifyComposerAsync(Dialog, snapshot, ct);
        var button = await FacebookUi.UniqueVisibleAsync(
            Dialog.GetByRole(AriaRole.Button, new() { NameRegex = Publish }),
            "發佈個人貼文");
        if (!await button.IsEnabledAsync()) throw new NeedsUserException("貼文尚未準備完成。");
        return button;

        // Returns true only for exactly one visible match; zero or several matches give false.
        static async Task<bool> Visible(ILocator locator)
            => await locator.Filter(new() { Visible = true }).CountAsync() == 1;
    }
}
