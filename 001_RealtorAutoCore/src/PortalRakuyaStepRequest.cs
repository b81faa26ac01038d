/*
 * Describes one requested step: its kind, an optional field key, a source URL and a photo index.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace RealtorAuto.Core;

public sealed record PortalRakuyaStepRequest(
    PortalRakuyaStepKind Kind, string? FieldKey = null, string? OriginalSourceUrl = null,
    int? NewPhotoIndex = null);
