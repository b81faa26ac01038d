/*
 * Ties a photo file name and byte length to its source address.
 */
namespace RealtorAuto.Core;

public sealed record PortalRakuyaUploadMatch(
    string FileName,
    long Size,
    string SourceUrl);
