/*
 * Drives a Rakuya listing re-list through a write session and journals it in the local store.
 * ExecuteAsync takes an approved plan, checks that the live editor still matches a fresh capture,
 * opens a journal record, writes each changed field, then, unless the original is preserved,
 * interleaves updates of original photos with uploads of new ones. It checks the whole result,
 * saves once and hands the same session to reconciliation. InspectAsync captures a submitted
 * plan's closed listing into a new JSON file. Every refusal throws the exception built by Stop.
 */
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

/// <summary>
/// Without open, sessions come from PortalRakuyaSession.OpenAsync for the plan's account; readPhoto
/// is only passed on to PortalRakuyaPersistenceRead.
/// </summary>
public sealed class PortalRakuyaDriver(LocalStore store, Func<PortalIdentity, CancellationToken, Task<IPortalRakuyaWriteSession>>? open = null, Func<Uri, CancellationToken, Task<byte[]>>? readPhoto = null)
{
	/// <summary>
	/// Keys written first, in this order; any other changed key follows them.
	/// </summary>
	private static readonly string[] FirstFields =
		["is_size_including_parkings", "is_price_including_parkings", "typecode", "is_community", "ageMode", "floors_type", "parkings", "manage", "isOwnerContact"];

	private static InvalidOperationException Stop()
		=> new("這次樂屋回填的帳號、欄位、照片順序或紀錄尚未核對，已停止；請先查看原結果，不會重送。");

	private async Task<IPortalRakuyaWriteSession> OpenAsync(PortalIdentity identity, CancellationToken ct)
		=> open is null ? await PortalRakuyaSession.OpenAsync(store, identity.AccountId, ct) : await open(identity, ct);

	/// <summary>
	/// Equal only when both hold the same keys with the same values; sorting by key makes insertion
	/// order irrelevant.
	/// </summary>
	private static bool SameValues(Dictionary<string, string> left, Dictionary<string, string> right)
		=> left.OrderBy(p => p.Key, StringComparer.Ordinal).SequenceEqual(right.OrderBy(p => p.Key, StringComparer.Ordinal));

	public async Task<PortalRakuyaOriginalReadback> InspectAsync(Guid planId, Action<string>? progress, CancellationToken ct)
	{
		var plan = new PortalDrafts(store).Get(planId);
		ct.ThrowIfCancellationRequested();
		// Accepts only plans in state 已提交 or 無法確認 that have a submit time, an existing listing id
		// and a review whose member email still matches the stored account.
		if (plan.Identity.Portal != PropertyPortal.Rakuya || plan.State is not PortalDraftState.Submitted and not PortalDraftState.NeedsReview || plan.SubmittedAt is null || plan.ExistingId is null || plan.RakuyaReview is null ||
			new PortalRakuyaAccounts(store).Find(plan.Identity.AccountId)?.Email != plan.RakuyaReview.MemberEmail)
			throw Stop();
		PortalRakuyaOriginalReadback result;
		await using (var session = await OpenAsync(plan.Identity, ct))
		{
			if (session.Identity != plan.Identity) throw Stop();
			var inventory = await session.ReadInventoryAsync(plan.RakuyaReview.MemberEmail, progress, ct);
			// Single throws if the listing is absent, not closed, or present twice, so the capture
			// never runs on an ambiguous item.
			var current = inventory.Items.Single(i => i.Id == plan.ExistingId && i.State == PortalRakuyaInventoryState.Closed);
			result = await PortalRakuyaOriginalRead.CaptureAsync(session, plan.RakuyaReview.MemberEmail, current, progress, ct);
		}
		ct.ThrowIfCancellationRequested();
		var directory = Path.Combine(store.Workspace, "portal-rakuya-inspections", plan.Id.ToString("N"));
		Directory.CreateDirectory(directory);
		// The random suffix plus FileMode.CreateNew means an earlier capture is never overwritten.
		using var file = new FileStream(Path.Combine(directory, $"{result.CheckedAt:yyyyMMddTHHmmssfffZ}-{Guid.NewGuid():N}.json"), FileMode.CreateNew, FileAccess.Write, FileShare.Read);
		var bytes = System.Text.Encoding.UTF8.GetBytes(DataJson.Serialize(new { plan.Id, plan.ContentHash, original = result }));
		file.Write(bytes);
		// Flush(true) pushes the bytes to disk before the result is returned.
		file.Flush(true);
		return result;
	}

	/// <summary>
	/// Returns the changed review fields in write order, stopping if any lacks an expected value or
	/// is not supported by PortalRakuyaFieldWriter.
	/// </summary>
	private static PortalRakuyaReviewField[] Fields(PortalRakuyaFrozenReview review)
	{
		var fields = review.Fields.Where(f => f.Changed).ToArray();
		foreach (var field in fields)
			if (!review.ExpectedValues.TryGetValue(field.Key, out var expected) || !PortalRakuyaFieldWriter.Supports(field.Key, expected))
			{
				// An unsupported community change is tolerated only when it expects an empty
				// value, is_community expects "0" and is_community is also being written; since
				// is_community sorts first, ExecuteAsync later either finds community already
				// matching and skips it, or stops at its own Supports check.
				if (field.Key == "community" && review.ExpectedValues.GetValueOrDefault("community") == "" && review.ExpectedValues.GetValueOrDefault("is_community") == "0")
				{
					if (fields.Any(f => f.Key == "is_community")) continue;
				}
				throw Stop();
			}
		// Keys in FirstFields take their position and others int.MaxValue; OrderBy is stable, so
		// price, parkings, typecode come out as typecode (2), parkings (6), price.
		return fields.OrderBy(f =>
		{
			var index = Array.IndexOf(FirstFields, f.Key);
			return index < 0 ? int.MaxValue : index;
		}).ToArray();
	}

	public async Task<PortalDraftPlan> ExecuteAsync(Guid planId, Action<string>? progress, CancellationToken ct)
	{
		var journal = new PortalDrafts(store);
		ct.ThrowIfCancellationRequested();
		var plan = journal.Get(planId);
		if (plan.State != PortalDraftState.Confirmed || plan.Identity.Portal != PropertyPortal.Rakuya || plan.ExistingId is null || plan.RakuyaReview is null || plan.PhotoSections is null) throw Stop();
		plan.RakuyaReview.Verify();
		plan.PhotoSections.Validate(plan.Photos.Length, PropertyPortal.Rakuya);
		// Field support is checked before any session opens, so an unwritable field stops the run
		// without touching the site.
		var fields = Fields(plan.RakuyaReview);
		var inventory = DataJson.Deserialize<PortalRakuyaInventorySnapshot>(plan.RakuyaReview.InventoryJson);
		var preflightClosed = inventory.Items.Single(i => i.Id == plan.ExistingId);
		IPortalRakuyaWriteSession? session = null;
		var closedStepBegan = false;
		var persisted = false;
		try
		{
			session = await OpenAsync(plan.Identity, ct);
			ct.ThrowIfCancellationRequested();
			if (session.Identity != plan.Identity) throw Stop();
			var original = await PortalRakuyaOriginalRead.CaptureAsync(session, plan.RakuyaReview.MemberEmail, preflightClosed, progress, ct);
			var current = await session.ReadEditorAsync(plan.ExistingId, ct);
			ct.ThrowIfCancellationRequested();
			// The editor read after the capture must hash the same as the captured editor, so the
			// preflight check describes the page actually edited.
			if (DataJson.Hash(current) != DataJson.Hash(original.Editor)) throw Stop();
			var began = DateTimeOffset.UtcNow;
			var check = PortalRakuyaWritePreflight.Capture(plan, original, began);
			// From here a journal record exists; closedStepBegan tells the catch block that a
			// failure must be flagged for review.
			journal.Begin(plan.Id, new PortalInventory(plan.Identity, began, true, [new PortalExisting(plan.ExistingId, true)]), began, check);
			closedStepBegan = true;
			foreach (var field in fields)
			{
				ct.ThrowIfCancellationRequested();
				// Matching fields are not written; current is re-read after each step, so an
				// earlier field's effect counts here.
				if (current.Values.GetValueOrDefault(field.Key) == plan.RakuyaReview.ExpectedValues.GetValueOrDefault(field.Key)) continue;
				if (!PortalRakuyaFieldWriter.Supports(field.Key, plan.RakuyaReview.ExpectedValues[field.Key])) throw Stop();
				progress?.Invoke($"正在填入已核對的「{field.Label}」，每一步都會保存紀錄…");
				var expected = await session.ApplyFieldAsync(plan.Id, field.Key, ct);
				// A step counts only if it succeeded and its recorded request hashes identical to
				// a field-fill request for this key.
				if (expected.State != PortalRakuyaStepState.Observed || DataJson.Hash(expected.Request) != DataJson.Hash(new PortalRakuyaStepRequest(PortalRakuyaStepKind.Field, field.Key)))
					throw Stop();
				var step = journal.RakuyaStepView(plan.Id, expected.Id, DateTimeOffset.UtcNow);
				// current is rebuilt from the journal's readback of the step rather than assumed
				// from what was sent.
				current = new(step.ExistingId, step.Values, step.HousingSourceUrls, step.LayoutSourceUrls);
			}
			if (!SameValues(current.Values, plan.RakuyaReview.ExpectedValues)) throw Stop();
			if (!plan.RakuyaReview.PreserveOriginal)
			{
				// Maps each new photo's index in plan.Photos to the URL that appeared when it was
				// added.
				var uploads = new Dictionary<int, string>();
				var originalHousing = plan.RakuyaReview.OriginalHousing.Select(p => p.SourceUrl).ToHashSet(StringComparer.Ordinal);
				async Task KeepOriginal(PortalRakuyaStepRequest request)
				{
					ct.ThrowIfCancellationRequested();
					var previous = current.PhotoUrls.Concat(current.LayoutPhotoUrls).ToArray();
					progress?.Invoke("正在更新已核對的房屋照片與格局圖，尚未按儲存…");
					var step = await session.ApplyPhotoAsync(plan.Id, request, ct);
					if (step.State != PortalRakuyaStepState.Observed || DataJson.Hash(step.Request) != DataJson.Hash(request)) throw Stop();
					var readback = journal.RakuyaStepView(plan.Id, step.Id, DateTimeOffset.UtcNow);
					current = new(readback.ExistingId, readback.Values, readback.HousingSourceUrls, readback.LayoutSourceUrls);
					if (request.Kind is PortalRakuyaStepKind.UploadHousing or PortalRakuyaStepKind.UploadLayout)
					{
						var added = current.PhotoUrls.Concat(current.LayoutPhotoUrls).Except(previous, StringComparer.Ordinal).ToArray();
						// An add must yield exactly one new URL, and an index already in uploads
						// stops the run.
						if (added.Length != 1 || !uploads.TryAdd(request.NewPhotoIndex!.Value, added[0])) throw Stop();
					}
					// After every step the non-original housing URLs, in page order, must equal
					// the uploads so far in HousingIndexes order; indexes [2, 0, 1] with 2 and 0
					// uploaded require [url of 2, url of 0].
					var expectedHousing = plan.PhotoSections.HousingIndexes.Where(uploads.ContainsKey).Select(i => uploads[i]);
					if (!current.PhotoUrls.Where(u => !originalHousing.Contains(u)).SequenceEqual(expectedHousing, StringComparer.Ordinal))
						throw Stop();
				}
				// Order: 更新房屋照 for each original housing photo but the last, 新增房屋照 for the first
				// index, 更新房屋照 for the last original, the remaining indexes, then layouts. This
				// needs at least one original housing photo and one housing index.
				foreach (var photo in plan.RakuyaReview.OriginalHousing.SkipLast(1))
					await KeepOriginal(new(PortalRakuyaStepKind.RemoveHousing, OriginalSourceUrl: photo.SourceUrl));
				var indexes = plan.PhotoSections.HousingIndexes;
				await KeepOriginal(new(PortalRakuyaStepKind.UploadHousing, NewPhotoIndex: indexes[0]));
				await KeepOriginal(new(PortalRakuyaStepKind.RemoveHousing, OriginalSourceUrl: plan.RakuyaReview.OriginalHousing[^1].SourceUrl));
				foreach (var index in indexes.Skip(1))
					await KeepOriginal(new(PortalRakuyaStepKind.UploadHousing, NewPhotoIndex: index));
				foreach (var photo in plan.RakuyaReview.OriginalLayouts)
					await KeepOriginal(new(PortalRakuyaStepKind.RemoveLayout, OriginalSourceUrl: photo.SourceUrl));
				if (plan.PhotoSections.LayoutIndex is int layoutIndex)
					await KeepOriginal(new(PortalRakuyaStepKind.UploadLayout, NewPhotoIndex: layoutIndex));
				// Every plan photo was uploaded once, values still match, housing URLs are exactly
				// the uploads in HousingIndexes order, and layouts hold only the uploaded layout,
				// or nothing without a layout index.
				if (uploads.Count != plan.Photos.Length || !SameValues(current.Values, plan.RakuyaReview.ExpectedValues) ||
					!current.PhotoUrls.SequenceEqual(indexes.Select(i => uploads[i]), StringComparer.Ordinal) ||
					!current.LayoutPhotoUrls.AsSpan().SequenceEqual(plan.PhotoSections.LayoutIndex is int li ? [uploads[li]] : [], StringComparer.Ordinal))
					throw Stop();
			}
			progress?.Invoke(plan.RakuyaReview.PreserveOriginal
				? "原圖文與照片順序已核對。單次儲存後，會等網站回應再重新開啟兩次確認原資料…"
				: "完整內容已核對。單次儲存後，會等網站回應再重新開啟兩次確認結果…");
			// Once saved, persisted makes finally leave the session open for ReconcileAsync, which
			// returns the plan.
			await session.SaveAsync(plan.Id, ct);
			ct.ThrowIfCancellationRequested();
			persisted = true;
			return await new PortalRakuyaPersistenceRead(store, readPhoto, null).ReconcileAsync(plan.Id, session, progress, ct);
		}
		catch
		{
			// Flags review only if the journal record was started and the plan now reads 已提交 or
			// 無法確認; the exception is always rethrown.
			if (closedStepBegan && journal.Get(planId).State is PortalDraftState.Submitted or PortalDraftState.NeedsReview)
				journal.NeedsReview(planId, "本次樂屋操作已留下紀錄，尚未完成網站核對；請先查看結果，不會自動重送。");
			throw;
		}
		finally { if (session is not null && !persisted) await session.DisposeAsync(); }
	}
}
