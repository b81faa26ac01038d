/*
 * Picks which approved listing to repost next and orders published snapshots so that properties
 * sent least recently come first. Ties are broken by approval or creation time, then by property
 * id.
 */
using System.Text.Json.Serialization;
namespace RealtorAuto.Core;
/// <summary>
/// IsEnabled treats every platform other than Instagram as Threads, and Timeline is left out of the
/// JSON when it is null. Next counts only verified posts with no cancel request, matched on the
/// exact platform, username and property. Order counts every job for the platform, whatever its
/// status, and matches the username ignoring case. Next returns null when nothing is eligible.
/// </summary>
public sealed record SocialRotationSettings(bool Instagram = false, bool Threads = false,[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? Timeline=null){public bool IsEnabled(SocialPlatform platform)=>platform==SocialPlatform.Instagram?Instagram:Threads;}public static class SocialRotation{public static string Fingerprint(PropertyDraft property,BrandProfile brand)=>DataJson.Hash(new{property.Facts,property.OriginalPhotos,Brand=brand});public static SocialRotationEntry Next(IEnumerable<SocialRotationEntry> eligible,IEnumerable<SocialJobInfo> history){var verified=history.Where(post=>post is{State:SocialJobState.Verified,DeletionStartedAt:null}).ToLookup(post=>(post.Platform,post.Username,post.PropertyId));return eligible.OrderBy(entry=>verified[(entry.Content.Platform,entry.Content.Username,entry.Content.PropertyId)].Max(post=>post.SubmittedAt)).ThenBy(entry=>entry.ApprovedAt).ThenBy(entry=>entry.Content.PropertyId).FirstOrDefault();}public static IEnumerable<PublicationSnapshot> Order(IEnumerable<PublicationSnapshot> enabled,SocialPlatform platform,string username,IEnumerable<SocialJobInfo> history){var lastSent=history.Where(job=>job is{Platform:var value,Username:var account}&&value==platform&&string.Equals(account,username,StringComparison.OrdinalIgnoreCase)).ToLookup(job=>job.PropertyId);return enabled.OrderBy(snapshot=>lastSent[snapshot.PropertyId].Max(job=>job.SubmittedAt)).ThenBy(snapshot=>snapshot.CreatedAt).ThenBy(snapshot=>snapshot.PropertyId);}}
public sealed record SocialRotationEntry(SocialLocalDraft Content,string PropertyFingerprint,DateTimeOffset ApprovedAt);
