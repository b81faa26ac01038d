/*
 * Immutable records for a remote command request and its device acknowledgement.
 */
namespace RealtorAuto.Core;

public sealed record RemoteCommandRequest(string Command, string? ExpectedDeviceBindingId = null);

/// <summary>A command the phone left for this device, read on each poll and acknowledged by Id.</summary>
public sealed record RemoteCommand(Guid Id, string Command, DateTimeOffset CreatedAt);

public sealed record CommandAck(string DeviceBindingId, string DeviceSecret, string Result);
