namespace RealtorAuto.Core;

/// <summary>Current resource usage counts.</summary>
public sealed record ResourceUsage(int FacebookAccounts, int Properties, int EnabledGroups);
