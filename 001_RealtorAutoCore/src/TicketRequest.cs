namespace RealtorAuto.Core;

/// <summary>Device ticket request containing identity, secret, and usage.</summary>
public sealed record TicketRequest(string DeviceBindingId, string DeviceSecret, ResourceUsage Usage);
