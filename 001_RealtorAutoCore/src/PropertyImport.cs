/*
 * Bundles imported listing facts with their photo URLs and import warnings.
 */
namespace RealtorAuto.Core;

public sealed record PropertyImport(PublicProperty Facts, string[] PhotoUrls, string[] Warnings);
