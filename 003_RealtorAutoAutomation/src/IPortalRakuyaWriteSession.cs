/*
 * Extends the Rakuya reader into a write session exposing its portal identity, where field, photo
 * and save steps are each applied per plan id.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

public interface IPortalRakuyaWriteSession : IPortalRakuyaOriginalReader
{
    PortalIdentity Identity { get; }
    Task<PortalRakuyaStep> ApplyFieldAsync(Guid planId, string key, CancellationToken ct);
    Task<PortalRakuyaStep> ApplyPhotoAsync(Guid planId, PortalRakuyaStepRequest request, CancellationToken ct);
    Task<PortalRakuyaStep> SaveAsync(Guid planId, CancellationToken ct);
}
