/*
 * Records for group text, AI input, usage and advice; AiGroupInput builds two hashes from one
 * shared payload, so equal input gives equal hashes.
 */
using System.Text.Json;

namespace RealtorAuto.Core;

public sealed record GroupGuidanceSource(
    string GroupUrl,
    string GroupName,
    string Text,
    DateTimeOffset ReadAt,
    string AccountProfile = "",
    string FacebookUserId = "");

public sealed record AiGroupInput(
    string GroupUrl,
    string GroupName,
    string Rules,
    string[] Questions,
    Dictionary<string, string> Facts)
{
    /// <summary>
    /// Copies the shared options with indentation turned off, so the text being hashed is compact
    /// JSON.
    /// </summary>
    private static readonly JsonSerializerOptions HashOptions = new(DataJson.Options) { WriteIndented = false };

    /// <summary>
    /// Facts are re-sorted by ordinal key, so the same pairs added in a different order give the
    /// same hash; the order of Questions still changes it.
    /// </summary>
    private object HashPayload() => new
    {
        GroupUrl,
        GroupName,
        Rules,
        Questions,
        Facts = Facts.OrderBy(p => p.Key, StringComparer.Ordinal).ToDictionary()
    };

    /// <summary>
    /// Uppercase hex of the SHA-256 of the JSON's UTF-8 bytes; JsonIgnore keeps both hashes out of
    /// serialized records.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string Hash => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(HashPayload(), HashOptions))));
    [System.Text.Json.Serialization.JsonIgnore] public string LegacyHash => DataJson.Hash(HashPayload());
}

public sealed record AiGroupRequest(string Ticket, AiGroupInput Input, string RequestId);

public sealed record AiGroupUsage(
    int Limit,
    int Used,
    DateTimeOffset ResetsAt,
    bool TemporarilyLimited);

public sealed record GroupRuleAdvice(string Quote, string Note);

public sealed record GroupAnswerAdvice(
    int Number,
    string Mode,
    string[] FactKeys,
    string Quote,
    string Note);
