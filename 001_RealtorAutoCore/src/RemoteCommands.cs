/*
 * Immutable records for a remote command request and its device acknowledgement.
 */
namespace RealtorAuto.Core;

public sealed record RemoteCommandRequest(string Command, string? ExpectedDeviceBindingId = null);

public sealed record CommandAck(string DeviceBindingId, string DeviceSecret, string Result);
