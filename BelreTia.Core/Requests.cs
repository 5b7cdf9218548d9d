using System.Text.Json.Serialization;

namespace BelreTia.Core;

/// <summary>Client → service request. Only <c>Cmd</c> is always set; the rest
/// ride along per command. Nullable fields omit their key when null.</summary>
public sealed record PipeRequest(
    [property: JsonPropertyName("cmd")] string Cmd,
    [property: JsonPropertyName("code")] string? Code = null,
    [property: JsonPropertyName("verifier")] string? Verifier = null,
    [property: JsonPropertyName("on")] bool? On = null);
