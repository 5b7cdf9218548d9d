using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelreTia.Core;

/// <summary>
/// The service's answer to a request on the pipe, serialized as JSON with
/// snake_case property names.
/// </summary>
public sealed record PipeResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("error")] string Error,
    [property: JsonPropertyName("signed_in")] bool SignedIn,
    [property: JsonPropertyName("owner")] string? Owner,
    [property: JsonPropertyName("state")] StateView State,
    [property: JsonPropertyName("connected_since_ms")] long? ConnectedSinceMs,
    [property: JsonPropertyName("started_at_ms")] long? StartedAtMs,
    [property: JsonPropertyName("status")] VpnStatus Status,
    [property: JsonPropertyName("notice")] Notice Notice,
    [property: JsonPropertyName("needs_two_factor")] bool NeedsTwoFactor,
    [property: JsonPropertyName("kill_switch")] bool KillSwitch,
    [property: JsonPropertyName("last_location")] string? LastLocation
);

/// <summary>The caller on one pipe connection.</summary>
public sealed record Caller(string? UserSid, string? LogonSid, int SessionId);

/// <summary>
/// Both checks compare LogonSid, not UserSid, so the same user in a different logon session counts
/// as a different caller.
/// </summary>
public static class Ownership
{
    /// <summary>
    /// A caller may control the connection when nobody owns it, when the caller
    /// shares the owner's logon session, or when the connection is idle or failed.
    /// </summary>
    public static bool MayControl(Caller? owner, ConnectionState state, Caller caller) =>
        owner is null
        || owner.LogonSid == caller.LogonSid
        || state is ConnectionState.Idle or ConnectionState.Failed;

    /// <summary>A caller sees the connection only when it shares the owner's
    /// logon session.</summary>
    public static bool MaySee(Caller? owner, Caller caller) =>
        owner is not null && owner.LogonSid == caller.LogonSid;
}

/// <summary>One device: its id, its private key and its tunnel addresses.</summary>
public sealed record DeviceRecord(string Id, string PrivateKey, string AddressV4, string AddressV6);

/// <summary>Renders the WireGuard config for Windows.
///
/// AllowedIPs covers the address space in two halves per family instead of a
/// single default route, so the machine's own default route stays untouched.</summary>
public static class WireGuardConfig
{
    public static string RenderWindows(DeviceRecord device, VpnLocation location, IReadOnlyList<string> dns, string endpoint)
    {
        // Rendering needs the server key, so a location without one fails here rather than
        // producing a config with an empty PublicKey.
        var serverKey = location.ServerPublicKey
            ?? throw new InvalidOperationException("Location has no server key yet");
        var config = new StringBuilder();
        config.Append("[Interface]\n");
        config.Append("PrivateKey = ").Append(device.PrivateKey).Append('\n');
        // Single-host prefixes: /32 for the IPv4 address and /128 for the IPv6 one.
        config.Append("Address = ").Append(device.AddressV4).Append("/32, ")
            .Append(device.AddressV6).Append("/128\n");
        // With no DNS servers, the DNS line is left out entirely rather than written empty.
        if (dns.Count > 0) config.Append("DNS = ").Append(string.Join(", ", dns)).Append('\n');
        config.Append('\n');
        config.Append("[Peer]\n");
        config.Append("PublicKey = ").Append(serverKey).Append('\n');
        config.Append("AllowedIPs = 0.0.0.0/1, 128.0.0.0/1, ::/1, 8000::/1\n");
        config.Append("Endpoint = ").Append(endpoint).Append('\n');
        // Sends a keepalive every 25 seconds so NAT mappings along the path do not expire while
        // the link is idle.
        config.Append("PersistentKeepalive = 25\n");
        return config.ToString();
    }
}

/// <summary>Reads the last handshake time out of a WireGuardNT configuration
/// buffer.
///
/// The interface header is 80 bytes with the peer count at offset 72. Each peer
/// is 136 bytes, followed by its allowed-IP entries of 24 bytes each.</summary>
public static class WireGuardNt
{
    public const int InterfaceSize = 80;
    public const int PeerSize = 136;
    public const int AllowedIpSize = 24;
    private const int HandshakeOffset = 120;
    private const int AllowedIpsOffset = 128;

    /// <summary>The max across peers of last_handshake as Unix seconds; null when
    /// no peer has ever handshaked or the data does not parse.</summary>
    public static long? LastHandshake(ReadOnlySpan<byte> config)
    {
        if (config.Length < InterfaceSize) return null;
        // This read needs bytes 72 to 75, which the 80-byte minimum above guarantees.
        var peers = BinaryPrimitives.ReadUInt32LittleEndian(config[72..]);
        long? seen = null;

        // Peers start right after the header. A peer with 2 allowed IPs ends at 80 + 136 + 2 * 24
        // = 264.
        var at = InterfaceSize;
        for (var i = 0; i < peers; i++)
        {
            if (config.Length < at + PeerSize) return null;   // truncated: no verdict
            var handshake = BinaryPrimitives.ReadInt64LittleEndian(
                config[(at + HandshakeOffset)..]);
            var allowedIps = BinaryPrimitives.ReadUInt32LittleEndian(
                config[(at + AllowedIpsOffset)..]);
            // Zero or negative means this peer never handshaked; it is skipped instead of counting
            // as the 1601 epoch.
            if (handshake > 0)
            {
                // The raw value is a Windows FILETIME, counting 100 ns ticks since 1601.
                var unix = DateTimeOffset.FromFileTime(handshake).ToUnixTimeSeconds();
                seen = Math.Max(seen ?? 0, unix);
            }
            // Clamp a junk allowed-IP count so the offset arithmetic stays bounded;
            // the length check below then rejects it.
            at += PeerSize + (int)Math.Min(allowedIps, 100_000) * AllowedIpSize;
            if (config.Length < at) return null;               // truncated child list
        }
        // Null also when there are zero peers, or when every peer reports no handshake.
        return seen;
    }
}
