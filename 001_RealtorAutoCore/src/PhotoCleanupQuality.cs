/*
 * Names the desktop imports by alias in AppViewModel.RakuyaReview.cs.
 * No caller reads a member of them yet, so they carry none.
 */
namespace RealtorAuto.Core;

public sealed class PhotoCleanupAiScanCatalog { }
public sealed class PhotoCleanupQualityForecast { }
public sealed class PhotoCleanupQualityOperation { }
public sealed class PhotoCleanupQualityPreview { }
