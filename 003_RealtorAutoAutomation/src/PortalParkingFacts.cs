/*
 * Strips all whitespace from a listing's parking text, treating null as empty, then classifies it
 * by exact match against a few fixed phrases.
 */
using System.Linq;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

internal static class PortalParkingFacts
{
    private static string Normalized(PublicProperty facts) => string.Concat((facts.Parking ?? "").Where(c => !char.IsWhiteSpace(c)));
    public static bool ExplicitlyNoParking(PublicProperty facts)
    {
        var s = Normalized(facts);
        return s == "無車位" || s == "無汽車位；無機車位";
    }

    public static bool NeedsParkingRightsCheck(PublicProperty facts)
    {
        var s = Normalized(facts);
        // Any other text, such as different punctuation or extra wording, makes both checks return
        // false.
        return s == "無汽車位" || s == "無汽車位；有機車位";
    }
}
