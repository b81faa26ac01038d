/*
 * Converts values to and from the JSON text kept in the database using one shared set of web-style
 * options, and hashes a value as SHA-256 of that same JSON text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace RealtorAuto.Core;

public static class DataJson
{
    /// <summary>
    /// Properties are camel-cased and enums are written as names. Unknown properties make
    /// deserialization fail instead of being dropped.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);
    /// <summary>
    /// A JSON null literal raises an exception instead of returning null.
    /// </summary>
    public static T Deserialize<T>(string value) =>
        JsonSerializer.Deserialize<T>(value, Options) ?? throw new InvalidDataException("資料為空。 ");
    /// <summary>
    /// The hash depends on the exact serialized text, so any change to Options changes every hash.
    /// </summary>
    public static string Hash<T>(T value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Serialize(value))));
}
