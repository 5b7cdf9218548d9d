using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelreTia.Core;

/// <summary>JSON helpers: ignore null when writing, reject empty bodies
/// (a body that decodes to nothing must be a failure, not a crash).</summary>
public static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Deserialize returns null for the JSON literal null; that becomes a JsonException, so callers
    /// handle a single failure type.
    /// </summary>
    public static T Decode<T>(string text) =>
        JsonSerializer.Deserialize<T>(text, Options)
        ?? throw new JsonException("empty body");

    public static string Encode<T>(T value) => JsonSerializer.Serialize(value, Options);
}
