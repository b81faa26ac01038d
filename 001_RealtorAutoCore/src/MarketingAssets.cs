/*
 * Holds a listing's cover and photo paths; the story image sits beside the cover.
 */
namespace RealtorAuto.Core;

public sealed record MarketingAssets(string Cover, string[] Photos)
{
    public string Story => Path.Combine(Path.GetDirectoryName(Cover)!, "story.jpg");
    public string Review { get; init; } = "";
}
