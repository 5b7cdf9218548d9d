/*
 * Records whose properties map to fixed snake_case JSON keys through explicit names rather than
 * any serializer naming policy.
 */
using System.Text.Json.Serialization;

namespace BelreTia.Core;

public sealed record StartResult([property: JsonPropertyName("status")] string Status);

/// <summary>
/// Reason is nullable, so under Json.Options its key is left out when encoding a null value.
/// </summary>
public sealed record HeartbeatResult(
    [property: JsonPropertyName("revoked")] bool Revoked,
    [property: JsonPropertyName("entitled")] bool Entitled,
    [property: JsonPropertyName("reason")] string? Reason);

public sealed record SessionTokens(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("refresh_token")] string RefreshToken);
