/*
 * Builds the property-task commands of the main view model: confirming and queueing a Facebook
 * publish plan, pausing, resuming and cancelling the scheduler, rechecking paused share pickers,
 * and the Marketplace and group cleanup workflow, along with helpers that build and recheck
 * rotation drafts. Every command works through the shared Store, the cloud session and the stop
 * token, and several reset nextHeartbeat after changing scheduler state. The command properties
 * stay null until InitializeTaskCommands assigns them. Cleanup feedback is held in cleanupFeedback
 * and cleanupFeedbackId, so CleanupStatus can show an in-progress message before the store
 * reflects the request.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using Microsoft.Playwright;
using RealtorAuto.Automation;
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

public sealed partial class AppViewModel : Notify, IDisposable
{
	/// <summary>
	/// The journal is saved first and rotationSettings is replaced only if that save succeeds, so a
	/// failed save leaves the in-memory settings matching what is stored. Changed is raised either
	/// way, so a bound toggle snaps back to the unchanged value after an error.
	/// </summary>
	private void PersistRotationSettings(SocialRotationSettings updated, string property, string platform, bool enabled)
	{
		try { SocialJournal().SaveRotationSettings(updated); rotationSettings = updated; Message = enabled ? $"已開啟 {platform} 輪播。啟用中的物件會依序安排。" : $"已關閉 {platform} 輪播。"; }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { Message = ex.Message; }
		Changed(property);
	}
	private static SocialLocalDraft ApprovedRotationContent(IEnumerable<SocialRotationEntry> entries, PropertyDraft property, PublicationSnapshot snapshot, SocialPlatform platform, string username, string profileUrl)
	{
		var fingerprint = SocialRotation.Fingerprint(property, snapshot.Brand);
		// An entry counts as approved only if platform, property, username, profile URL and the
		// fingerprint of the current property and brand all match, so any edit that changes the
		// fingerprint makes earlier approvals unusable and the method returns null.
		return entries.FirstOrDefault(entry => entry.Content.Platform == platform && entry.Content.PropertyId == property.Id && entry.Content.Username == username && entry.Content.ProfileUrl == profileUrl && entry.PropertyFingerprint == fingerprint)?.Content;
	}
	private bool CanContinueRotation(SocialLocalDraft draft)
	{
		// Rejects the draft outright unless it is street-only, its caption passes the address
		// check, a member is signed in, rotation is enabled for the platform and the draft carries
		// a snapshot id.
		if (!draft.StreetOnly || !SocialStreetAddress.AllowedCaption(draft.Title, draft.Caption, draft.Disclosure) || cloud.Member is null || !rotationSettings.IsEnabled(draft.Platform) || draft.RotationSnapshotId is not { } snapshotId) return false;
		var journal = SocialJournal(); var automation = new PropertyAutomation(Store);
		var property = Store.GetProperties().FirstOrDefault(item => item.Id == draft.PropertyId);
		if (property is null || property.Facts.Template == PropertyTemplate.Land) return false;
		// Fast path: the snapshot enabled for this property under the member key is the same one
		// the draft was built from.
		if (automation.EnabledSnapshots(journal.MemberKey).GetValueOrDefault(property.Id) == snapshotId) return true;
		var entries = journal.RotationEntries();
		if (entries.Length == 0) return false;
		var approved = ApprovedRotationContent(entries, property, new PublicationService(Store).GetSnapshot(snapshotId), draft.Platform, draft.Username, draft.ProfileUrl);
		// Otherwise an approved entry must match field for field, including photo hashes in the
		// same order, and the second EnabledSnapshots lookup, called with true, must also point at
		// this snapshot.
		return approved is not null && approved.Title == draft.Title && approved.PriceYuan == draft.PriceYuan && approved.Caption == draft.Caption && approved.Disclosure == draft.Disclosure && approved.Photos.Select(p => p.Sha256).SequenceEqual(draft.Photos.Select(p => p.Sha256)) && automation.EnabledSnapshots(journal.MemberKey, true).GetValueOrDefault(property.Id) == snapshotId;
	}

	private SocialLocalDraft PrepareRotationDraft(PublicationService publications, PublicationSnapshot snapshot, SocialPlatform platform, RealtorAuto.Core.SocialConnectionStatus account)
	{
		var version = publications.GetVersion(snapshot.VersionId); var address = SocialStreetAddress.ForRotation(version.Facts); var disclosure = snapshot.Brand.Disclosure;
		// Falls back to a short caption when the default body exceeds the platform limit: title,
		// then price and the street address, or the region when the address is empty. For example,
		// an empty address with region set gives title on one line and price｜region on the next.
		var caption = SocialContent.Caption(SocialContent.DefaultBody(version.Facts, platform), disclosure); if (SocialText.Count(caption, platform) > SocialText.Limit(platform)) caption = SocialContent.Caption($"{address.ListingTitle}\n{address.DisplayPrice}｜{(address.Address.Length > 0 ? address.Address : address.Region)}", disclosure);
		SocialText.Validate(caption, platform); var temporary = Path.Combine(Store.Workspace, "social-publishing", "photos");
		// Only the first 20 original photos are used, and each is verified before any image is
		// rendered.
		var first = version.OriginalPhotos.Take(20).ToArray();
		foreach (var photo in first) PublicationService.VerifyPhoto(photo);
		// The media copy of the property puts the street address in Region when one exists and
		// keeps only the first photo, so the generated cover is built from that photo and that
		// text.
		var propertyForMedia = Store.GetProperty(snapshot.PropertyId) with { Facts = address with { Region = address.Address.Length > 0 ? address.Address : address.Region }, OriginalPhotos = [first[0].Path] };
		var cover = MarketingMedia.Generate(propertyForMedia, snapshot.Brand, Path.Combine(temporary, "covers"), version).Cover;
		// The generated cover takes the place of the first photo, and every image is converted to
		// a square file in the temporary folder.
		var photos = new[] { cover }.Concat(first.Skip(1).Select(p => p.Path)).Select(path => SocialMedia.Square(path, temporary)).ToArray();
		return new(Guid.Empty, platform, snapshot.PropertyId, address.ListingTitle, snapshot.PriceYuan, caption, disclosure, photos, account.Username, account.ProfileUrl, DateTimeOffset.UtcNow, null, false, false, null, true);
	}
	private bool CanUseApprovedPhotos(SocialLocalDraft approved, SocialLocalDraft current, PhotoFile[] originals)
	{
		// A draft whose approval holds no photos is never accepted. Hashes are compared
		// case-insensitively against the current draft's photos.
		if (approved.Photos.Length == 0) return false; var safe = current.Photos.Select(p => p.Sha256).ToHashSet(StringComparer.OrdinalIgnoreCase);
		if (approved.Photos.All(p => safe.Contains(p.Sha256))) return true;
		// As a second chance, the square of the plain first original is also allowed, because the
		// current draft replaces that photo with the cover.
		safe.Add(SocialMedia.Square(originals[0].Path, Path.Combine(Store.Workspace, "social-publishing", "photos")).Sha256);
		return approved.Photos.All(p => safe.Contains(p.Sha256));
	}
	public ObservableCollection<GroupSelection> PublishGroups { get; }
	public FacebookAccount SelectedAccount
	{
		get => selectedAccount;
		set
		{
			var previous = selectedAccount?.Id;
			// Groups reload only when the account id changes, not when Set reports a new object
			// with the same id.
			if (!Set(ref selectedAccount, value))
				return;
			if (previous != value?.Id)
				ReloadGroups();
		}
	}
	public ActionCommand PreviewPublishCommand { get; private set; }
	public ActionCommand PauseCommand { get; private set; }
	public ActionCommand ResumeCommand { get; private set; }
	public ActionCommand CheckSharePickerCommand { get; private set; }
	public string PickerCheckMessage { get => pickerCheckMessage; private set => Set(ref pickerCheckMessage, value); }
	public ActionCommand CancelTodayCommand { get; private set; }
	public ActionCommand RestartAfterCleanupCommand { get; private set; }
	public ActionCommand CleanupCommand { get; private set; }
	public string CleanupReceiptListingId { get; set; }
	public string CleanupReceiptText { get; set; }
	public ActionCommand ArchiveMissingListingCommand { get; private set; }
	public ActionCommand RecordCleanupReceiptCommand { get; private set; }
	private void InitializeTaskCommands()
	{
		CheckSharePickerCommand = new ActionCommand(async value =>
		{
			// Ignores stale rows that are no longer in PickerPauses or cannot be checked. A held
			// account gets a message and no browser probe.
			if (value is not PausedSharePicker entry || !entry.CanCheck || !PickerPauses.Contains(entry)) return;
			if (Store.IsFacebookAccountHeld(entry.AccountId)) { PickerCheckMessage = $"{entry.Name} 的排程已暫停，可到「我的」查看帳號狀態。"; return; }
			try
			{
				var account = Store.GetAccount(entry.AccountId);
				await cloud.AuthorizeAsync(Store, stop.Token);
				SetForegroundActivity($"正在檢查 {entry.Name} 的社團選單");
				var opened = await FacebookRecoveryProbe.CheckPausedSharePickerAsync(Store, account, entry.PausedAt, stop.Token);
				PickerCheckMessage = opened ? $"{entry.Name} 已可開啟社團選單，原分享排程已解除選單暫停。" : $"{entry.Name} 的選單仍未顯示可選社團，原排程會依等候時間重試。";
				// Clears nextHeartbeat, as Pause and Resume also do, but only after the picker
				// opened.
				if (opened) Interlocked.Exchange(ref nextHeartbeat, 0);
			}
			catch (AccountVerificationException verification)
			{
				// A verification failure pauses the whole scheduler with the reason taken from the
				// exception.
				Store.SetPaused(true, verification.PauseReason);
				PickerCheckMessage = $"{entry.Name} 需要處理 Facebook 帳號狀態。{PlainMessage.ForUser(verification.Message)}";
			}
			catch (Exception ex) when (ex is NeedsUserException or PlaywrightException or TimeoutException)
			{
				// Page-load and user-action failures only update the message. The finally block
				// clears the activity banner and refreshes on every path.
				PickerCheckMessage = $"{entry.Name} 這次未能確認選單。{(ex is NeedsUserException ? PlainMessage.ForUser(ex.Message) : "Facebook 頁面未完成載入。")}";
			}
			finally { SetForegroundActivity(null); RefreshLocal(); }
		}, ex => PickerCheckMessage = PlainMessage.ForUser(ex.Message), commands, stop.Token);
		PreviewPublishCommand = Command(async () =>
		{
			// Order matters: the editor is saved first, an account must exist, authorization
			// happens before rendering, and rendering runs off the UI thread before the snapshot
			// is built from its photos.
			var draft = SaveEditor(false);
			var account = SelectedAccount ?? throw new InvalidOperationException("請先連接 Facebook 帳號。");
			await cloud.AuthorizeAsync(Store, stop.Token);
			var brand = Store.GetBrand();
			var assets = await Task.Run(() => MarketingMedia.Generate(draft, brand, Path.Combine(Store.Workspace, "rendered")), stop.Token);
			var publications = new PublicationService(Store);
			var snapshot = publications.Prepare(draft.Id, DateTimeOffset.UtcNow, assets.Photos);
			// Only groups that are both ticked and enabled go into the plan.
			var selected = PublishGroups.Where(g => g.Selected && g.Group.Enabled).Select(g => g.Group.Id).ToArray();
			var plan = publications.CreatePlan(snapshot.Id, account.Id, selected, DateTimeOffset.UtcNow);
			var previous = new ActionLedger(Store).GetListing(draft.Id, account.Id);
			// The preview receives the previous listing data for this draft and account, if any.
			// Nothing is confirmed or queued unless the dialog returns true.
			var approved = new PublishPreviewWindow(Store, plan, snapshot, previous?.Item2) { Owner = Application.Current.MainWindow }.ShowDialog() == true;
			if (!approved) { Message = "發布預覽未確認，沒有送出。"; return; }
			// The plan is confirmed, enqueued and then the queue is resumed, so confirming also
			// starts processing.
			publications.ConfirmPlan(plan.Id, DateTimeOffset.UtcNow); new SchedulerQueue(Store).EnqueueConfirmedPlan(plan.Id, DateTimeOffset.UtcNow); new SchedulerQueue(Store).Resume();
			Message = "你已確認刊登，工作已排入清單並開始處理。軟體會逐筆確認 Facebook 結果，請在下方查看進度。";
		});
		PauseCommand = Command(() =>
		{
			Store.SetPaused(true, "使用者暫停");
			Interlocked.Exchange(ref nextHeartbeat, 0);
			Message = "已安排暫停。目前正在處理的一筆會先完成，接著不再開始其他工作。";
			return Task.CompletedTask;
		});
		ResumeCommand = Command(async () =>
		{
			var state = Store.GetWorkerState();
			// A pause carrying a Facebook account pause reason is not resumed directly. It asks
			// the recovery queue to recheck instead.
			if (state.Paused && FacebookAccountPause.Read(state.Reason) is not null)
			{
				new FacebookRecoveryQueue(Store).RecheckAfterManualVisit(state.Reason);
				Message = "已要求重新查證。確認帳號與執行權限後會自動繼續排程。";
				return;
			}
			await RefreshSocialHistoryAsync();
			await cloud.AuthorizeAsync(Store, stop.Token);
			// When a user action is still pending and the recovery panel is hidden, the user must
			// confirm. Answering no returns before the queue is touched.
			if (!ShowFacebookRecovery && !string.IsNullOrWhiteSpace(NeedsUser) && MessageBox.Show("你已完成登入、驗證，並處理畫面提示的問題了嗎？按「是」會繼續之前確認的工作，使用當時的貼文內容。", "恢復原排程", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
			// Recover runs before Resume, and the remaining not-submitted tasks that can be
			// retried are counted for the message.
			var queue = new SchedulerQueue(Store); queue.Recover(); queue.Resume(); Interlocked.Exchange(ref nextHeartbeat, 0);
			var notSubmitted = queue.Tasks().Count(t => t.CanRetryNotSubmitted);
			Message = notSubmitted == 0 ? "已繼續之前確認的工作，使用的是當時的貼文內容。" : $"排程已恢復。另有 {notSubmitted} 筆工作尚未送出，可在工作清單查看原因。";
		});
		CancelTodayCommand = Command(() =>
		{
			if (MessageBox.Show("取消今日尚未開始的任務？已送出的內容與目前單一動作會保留。", "取消未開始任務", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
			{ new SchedulerQueue(Store).CancelToday(DateTimeOffset.UtcNow); Message = "今日未開始任務已取消。"; }
			return Task.CompletedTask;
		});
		OpenCleanupTargetCommand = new ActionCommand(value =>
		{
			if (value is not CleanupRemainder entry || !PendingCleanup.Contains(entry)) throw new InvalidOperationException("請先選取一筆待處理的紀錄。");
			// Requires an absolute URL that is recognised as either a group post or a Marketplace
			// listing. The shell then opens it in the default browser.
			if (!Uri.TryCreate(entry.Target, UriKind.Absolute, out _) || FacebookUrls.GroupPost(entry.Target) is null && FacebookUrls.ListingId(entry.Target) is null)
				throw new InvalidOperationException("這筆紀錄缺少精確貼文網址，已保留待處理。");
			Process.Start(new ProcessStartInfo(entry.Target) { UseShellExecute = true });
			Message = "已開啟原連結。可在 Facebook 確認目前帳號與該筆刊登。";
			return Task.CompletedTask;
		}, ex => Message = PlainMessage.ForUser(ex.Message), null, stop.Token);
		ArchiveMissingListingCommand = new ActionCommand(value =>
		{
			// Only a Marketplace remainder that is still pending, with a selected property, a
			// signed-in member and a parsable listing id, can be archived.
			if (value is not CleanupRemainder entry || entry.Source != "Marketplace" || !PendingCleanup.Contains(entry) || SelectedProperty is not { } property || cloud.Member is not { } member || FacebookUrls.ListingId(entry.Target) is not { } listingId)
				throw new InvalidOperationException("請選取已在原帳號賣家後台核對過的 Marketplace 舊刊登。");
			if (MessageBox.Show($"{CleanupAccountName(entry.Account)} · 商品 {listingId}\n{property.Facts.Title}\n\n你已在這個帳號的賣家後台確認查無原刊登嗎？封存後會保留刪除結果未確認的紀錄。若已安排重新啟用，工作台會在其他位置處理完後接續。", "封存查無的原刊登", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return Task.CompletedTask;
			// The same observation time is passed for both timestamps.
			var observed = DateTimeOffset.UtcNow;
			new PropertyCleanup(Store).RecordSellerAbsence(member.Id, property.Id, entry.Account, entry.Target, observed, observed);
			RefreshLocal(); Message = "賣家後台查無這筆原刊登。已封存原編號，Facebook 未回報刪除完成。"; return Task.CompletedTask;
		}, ex => Message = PlainMessage.ForUser(ex.Message), null, stop.Token);
		RecordCleanupReceiptCommand = new ActionCommand(value =>
		{
			if (value is not CleanupRemainder entry || entry.Source != "Marketplace" || SelectedProperty is not { } property || cloud.Member is not { } member)
				throw new InvalidOperationException("請選取待確認的 Marketplace 原刊登。");
			var listingId = FacebookUrls.ListingId(entry.Target);
			// The typed listing id, after trimming, must equal the id parsed from the target URL,
			// and the notice text must not be blank.
			if (listingId is null || CleanupReceiptListingId.Trim() != listingId || string.IsNullOrWhiteSpace(CleanupReceiptText)) throw new InvalidOperationException("請輸入刪除完成通知對應的商品編號與通知原文。");
			if (MessageBox.Show($"你已親自核對 Facebook 的刪除完成通知嗎？\n\n{property.Facts.Title}\n{CleanupAccountName(entry.Account)} · 商品 {listingId}\n{CleanupReceiptText}\n\n登記後只結束這筆 Marketplace 刊登的待確認狀態。", "登記刪除完成通知", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return Task.CompletedTask;
			new PropertyCleanup(Store).RecordOwnerDeletionNotice(member.Id, property.Id, entry.Account, entry.Target, listingId, CleanupReceiptText, DateTimeOffset.UtcNow);
			// These are plain properties, so clearing them needs explicit Changed calls for the
			// inputs to empty.
			CleanupReceiptListingId = CleanupReceiptText = ""; Changed(nameof(CleanupReceiptListingId)); Changed(nameof(CleanupReceiptText)); RefreshLocal(); Message = "已登記這筆原刊登的刪除完成通知。"; return Task.CompletedTask;
		}, ex => Message = PlainMessage.ForUser(ex.Message), null, stop.Token);
		RestartAfterCleanupCommand = new ActionCommand(selected =>
		{
			var property = CurrentCleanupSelection(selected); var member = cloud.Member ?? throw new InvalidOperationException("請先登入會員。");
			// Fails when the store finds no stopped request to continue from.
			if (!new PropertyCleanup(Store).RequestRestartAfterCleanup(property.Id, member.Id, DateTimeOffset.UtcNow)) throw new InvalidOperationException("這筆物件沒有可接續的下架要求。");
			RefreshLocal(); Message = "已安排清理完成後自動啟用。舊刊登仍待確認，物件目前停用。"; return Task.CompletedTask;
		}, ex => Message = PlainMessage.ForUser(ex.Message), commands, stop.Token);
		CleanupCommand = new ActionCommand(async selected =>
		{
			var property = CurrentCleanupSelection(selected);
			// Feedback is keyed to the property id, so CleanupStatus shows it only while that
			// property stays selected.
			cleanupFeedbackId = property.Id;
			cleanupFeedback = $"已收到「{property.Facts.Title}」的清理要求，正在核對刊登紀錄。";
			Changed(nameof(CleanupStatus)); Changed(nameof(CanRequestCleanupRestart));
			try
			{
				var tag = await cloud.AuthorizeAsync(Store, stop.Token);
				// The selection is checked again after the awaited authorization, because the user
				// may have changed it in the meantime.
				CurrentCleanupSelection(property);
				var cleanup = new PropertyCleanup(Store);
				var summary = cleanup.Start(property.Id, DateTimeOffset.UtcNow, tag.Member.Id);
				// Clearing the feedback lets CleanupStatus fall back to the status held in the
				// store.
				cleanupFeedback = ""; RefreshLocal();
				var pending = new PropertyCleanup(Store).PendingListingStatus(tag.Member.Id, property.Id, CleanupAccountName, false);
				// Multi-line pending status is joined with ideographic spaces so it fits the
				// single message line.
				Message = pending.Length > 0 ? pending.Replace(Environment.NewLine, "\u3000") : $"已停止「{property.Facts.Title}」的排程。Marketplace {summary.Listings} 筆、社團分享 {summary.Groups} 筆待處理。";
				Changed(nameof(CleanupStatus)); Changed(nameof(CanRequestCleanupRestart));
				await ProcessSocialCleanupAsync(tag.Member.Id, property.Id);
			}
			catch (Exception ex)
			{
				// The failure is kept as status feedback and then rethrown, so the command's error
				// handler also sets Message.
				cleanupFeedback = PlainMessage.ForUser(ex.Message); Changed(nameof(CleanupStatus)); Changed(nameof(CanRequestCleanupRestart));
				throw;
			}
		}, ex => Message = PlainMessage.ForUser(ex.Message), null, stop.Token);
	}
	private PropertyDraft CurrentCleanupSelection(object selected)
	{
		// The argument must be the selected property, the selected row must hold that same draft,
		// and the row must still pass the current filters.
		if (selected is not PropertyDraft property || SelectedProperty?.Id != property.Id || SelectedPropertyRow is not { } row || row.Draft.Id != property.Id || !MatchesPropertyFilters(row))
			throw new InvalidOperationException("物件清單的選取已變更，請重新選取要處理的物件。");
		return property;
	}
	/// <summary>
	/// This and PendingCleanup query a new PropertyCleanup on every read and notify only through
	/// explicit Changed calls.
	/// </summary>
	public bool CanRequestCleanupRestart => SelectedProperty is { } property && cloud.Member is { } member && new PropertyCleanup(Store).HasStoppedRequest(property.Id, member.Id);
	public CleanupRemainder[] PendingCleanup => SelectedProperty is { } property ? new PropertyCleanup(Store).Remainders(property.Id) : [];
	public ActionCommand OpenCleanupTargetCommand { get; private set; }
	public string CleanupStatus
	{
		get
		{
			if (SelectedProperty is not { } property) return "";
			// Precedence: no selection gives empty text, then in-progress feedback for this
			// property, then empty text without a member, and otherwise the status from the store.
			if (cleanupFeedbackId == property.Id && cleanupFeedback.Length > 0) return cleanupFeedback;
			if (cloud.Member is not { } member) return "";
			return new PropertyCleanup(Store).Status(member.Id, property.Id, Store.GetWorkerState().Paused, CleanupAccountName);
		}
	}
}
