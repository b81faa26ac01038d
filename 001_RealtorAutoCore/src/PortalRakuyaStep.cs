/*
 * One numbered step with its request, state, before and after evidence, and any save
 * acknowledgement.
 */
using System.Text.Json.Serialization;

namespace RealtorAuto.Core;

/// <summary>
/// A null SaveAcknowledgement is omitted from JSON output instead of being written as null.
/// </summary>
public sealed record PortalRakuyaStep(
    Guid Id,
    int Sequence,
    string ContentHash,
    PortalRakuyaStepRequest Request,
    DateTimeOffset StartedAt,
    PortalRakuyaStepState State,
    PortalRakuyaStepEvidence Before,
    PortalRakuyaStepEvidence? After = null,
    DateTimeOffset? ObservedAt = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    PortalRakuyaSaveAcknowledgement? SaveAcknowledgement = null);
