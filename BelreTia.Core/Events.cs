/*
 * Input events as sealed records nested under one abstract base; payloads carry the user's code, a
 * reply status, a location snapshot or heartbeat flags.
 */
namespace BelreTia.Core;

/// Everything the driver can react to.
public abstract record ConnectionEvent
{
    public sealed record UserConnect(string Code) : ConnectionEvent;
    public sealed record UserDisconnect() : ConnectionEvent;
    public sealed record StartReply(string Status) : ConnectionEvent;
    public sealed record StatusUpdate(LocationSnapshot Location) : ConnectionEvent;
    public sealed record TunnelUp() : ConnectionEvent;
    public sealed record TunnelDown() : ConnectionEvent;
    public sealed record HealthBroken() : ConnectionEvent;
    /// <summary>
    /// Carries the revocation and entitlement flags together with a reason string in one event.
    /// </summary>
    public sealed record Heartbeat(bool Revoked, bool Entitled, string Reason) : ConnectionEvent;
}
