namespace RealtorAuto.Core;

/// <summary>A local device identity and its secret.</summary>
public sealed record DeviceBinding(string Id, string Secret);
