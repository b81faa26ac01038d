/*
 * Records one evidence file's path, SHA-256 digest and byte length.
 */
namespace RealtorAuto.Core;

public sealed record PortalRakuyaStepEvidence(
    string Path,
    string Sha256,
    long Size);
