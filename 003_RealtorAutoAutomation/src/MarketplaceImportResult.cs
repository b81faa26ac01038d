namespace RealtorAuto.Automation;

/// <summary>
/// Outcome of sweeping the Marketplace profile's "Your listings" page into the inventory DB.
/// </summary>
public sealed record MarketplaceImportResult(int Imported, int Existing, int Skipped, int Incomplete, int WithoutPhoto, bool Complete, int Repaired = 0, int Ambiguous = 0)
  {
  }
