/*
 * Records that map a VPN status JSON payload through System.Text.Json attributes, with snake_case
 * keys for locations and devices and camelCase keys for usage and limits. VpnStatus nests usage,
 * limits, devices, locations and DNS strings, and VpnLocation adds two computed properties that
 * are kept out of serialization.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BelreTia.Core;

/// <summary>
/// The last four parameters default to null, so a location can be built without key or endpoint
/// data.
/// </summary>
public sealed record VpnLocation(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("country")] string Country,
    [property: JsonPropertyName("city")] string City,
    [property: JsonPropertyName("region")] string Region,
    [property: JsonPropertyName("hostname")] string Hostname,
    [property: JsonPropertyName("port")] int Port,
    [property: JsonPropertyName("status")] string StatusRaw,
    [property: JsonPropertyName("server_public_key")] string? ServerPublicKey = null,
    [property: JsonPropertyName("endpoint_v4")] string? EndpointV4 = null,
    [property: JsonPropertyName("endpoint_v6")] string? EndpointV6 = null,
    [property: JsonPropertyName("ready_run_id")] string? ReadyRunId = null
)
{
    /// <summary>
    /// Parsed from StatusRaw on every access, and JsonIgnore keeps only the raw "status" string in
    /// the JSON.
    /// </summary>
    [JsonIgnore]
    public LocationStatus Status => LocationStatusParser.Parse(StatusRaw);

    /// <summary>
    /// Prefers EndpointV4 over Hostname, and EndpointV6 is not used; with EndpointV4 null, Hostname
    /// "h" and Port 443 this gives "h:443".
    /// </summary>
    [JsonIgnore]
    public string Endpoint => $"{EndpointV4 ?? Hostname}:{Port}";
}

public sealed record VpnDevice(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("public_key")] string PublicKey,
    [property: JsonPropertyName("address_v4")] string AddressV4,
    [property: JsonPropertyName("address_v6")] string AddressV6,
    [property: JsonPropertyName("created_at")] long CreatedAt,
    [property: JsonPropertyName("last_handshake_at")] long? LastHandshakeAt = null
);

public sealed record VpnUsage(
    [property: JsonPropertyName("usedBytes")] long UsedBytes,
    [property: JsonPropertyName("capBytes")] long CapBytes
);

public sealed record VpnLimits(
    [property: JsonPropertyName("maxDevices")] int MaxDevices
);

public sealed record VpnStatus(
    [property: JsonPropertyName("entitled")] bool Entitled,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("usage")] VpnUsage Usage,
    [property: JsonPropertyName("limits")] VpnLimits Limits,
    [property: JsonPropertyName("devices")] IReadOnlyList<VpnDevice> Devices,
    [property: JsonPropertyName("locations")] IReadOnlyList<VpnLocation> Locations,
    [property: JsonPropertyName("dns")] IReadOnlyList<string> Dns
);
