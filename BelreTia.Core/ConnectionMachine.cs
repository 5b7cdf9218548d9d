/*
 * Computes connection transitions as a pure reducer: Reduce takes the current state and one event
 * and returns the next state plus the effects the caller must run, such as stopping or configuring
 * the tunnel, calling start, or fetching status. Match arms are tried in order, so disconnect,
 * connect and heartbeat events win in any state before the state-specific arms. Status updates
 * whose location code differs from the current one fall through to the last arm, which keeps the
 * state and emits no effects.
 */
using System.Collections.Generic;
namespace BelreTia.Core;
public static class ConnectionMachine
{
    /// <summary>
    /// Raw start-reply statuses that count as accepted, compared case-sensitively. Any other status
    /// becomes Failed through ConnectionProblem.FromRaw.
    /// </summary>
    static readonly HashSet<string> Startable = new() { "booting", "off", "stopping", "up" };
    /// <summary>
    /// Shared empty effect list, returned whenever a transition needs no action.
    /// </summary>
    static readonly IReadOnlyList<ConnectionEffect> None = System.Array.Empty<ConnectionEffect>();
    /// <summary>
    /// A connect to a different code stops the tunnel before calling start. Revocation is checked
    /// before entitlement, so a revoked, unentitled heartbeat yields DeviceRemoved. An Up status
    /// lacking Endpoint or RunId keeps the state until a fuller update arrives. Example: Connected
    /// at X, TunnelDown gives Reconnecting(X, 1) and FetchStatus; status Off gives CallStart(X);
    /// reply "booting" gives Attempt 2; status Up with endpoint and run id gives Connecting and
    /// ConfigureTunnel.
    /// </summary>
    public static (ConnectionState, IReadOnlyList<ConnectionEffect>) Reduce(ConnectionState s, ConnectionEvent e) => (s, e) switch
    {
        (_, ConnectionEvent.UserDisconnect) => (ConnectionState.IdleState,
            s is ConnectionState.Idle ? None : new[] { new ConnectionEffect.StopTunnel() }),
        (_, ConnectionEvent.UserConnect c) => (new ConnectionState.Starting(c.Code),
            s.Code is null || s.Code == c.Code ? new[] { new ConnectionEffect.CallStart(c.Code) }
            : new ConnectionEffect[] { new ConnectionEffect.StopTunnel(), new ConnectionEffect.CallStart(c.Code) }),
        (_, ConnectionEvent.Heartbeat) when s.Code is null => (s, None),
        (_, ConnectionEvent.Heartbeat h) when h.Revoked => (new ConnectionState.Failed(s.Code!, new ConnectionProblem.DeviceRemoved()), new[] { new ConnectionEffect.StopTunnel() }),
        (_, ConnectionEvent.Heartbeat h) when !h.Entitled => (new ConnectionState.Failed(s.Code!, new ConnectionProblem.NotIncluded(h.Reason)), new[] { new ConnectionEffect.StopTunnel() }),
        (_, ConnectionEvent.Heartbeat) => (s, None),
        (ConnectionState.Starting a, ConnectionEvent.StartReply r) =>
            Startable.Contains(r.Status) ? (new ConnectionState.WaitingReady(a.Location), new[] { new ConnectionEffect.FetchStatus() })
                : (new ConnectionState.Failed(a.Location, ConnectionProblem.FromRaw(r.Status)), None),
        (ConnectionState.WaitingReady or ConnectionState.Starting, ConnectionEvent.StatusUpdate su) when su.Location.Code == s.Code => su.Location.Status switch
        {
            LocationStatus.Up => su.Location is { Endpoint: { } ep, RunId: { } rid }
                ? (new ConnectionState.Connecting(s.Code!, rid), new[] { new ConnectionEffect.ConfigureTunnel(s.Code!, ep, rid) }) : (s, None),
            LocationStatus.Failed => (new ConnectionState.Failed(s.Code!, new ConnectionProblem.Failed()), None),
            LocationStatus.Unknown => (new ConnectionState.Failed(s.Code!, new ConnectionProblem.Unknown()), None),
            _ => (new ConnectionState.WaitingReady(s.Code!), None),
        },
        (ConnectionState.Connecting cg, ConnectionEvent.TunnelUp) => (new ConnectionState.Connected(cg.Location, cg.RunId), None),
        (ConnectionState.Connecting, ConnectionEvent.HealthBroken) =>
            (new ConnectionState.Reconnecting(s.Code, 1), new[] { new ConnectionEffect.FetchStatus() }),
        (ConnectionState.Connected, ConnectionEvent.HealthBroken or ConnectionEvent.TunnelDown) =>
            (new ConnectionState.Reconnecting(s.Code, 1), new[] { new ConnectionEffect.FetchStatus() }),
        (ConnectionState.Reconnecting rg, ConnectionEvent.StatusUpdate su) when su.Location.Code == rg.Location => su.Location.Status switch
        {
            LocationStatus.Up => su.Location is { Endpoint: { } ep, RunId: { } rid }
                ? (new ConnectionState.Connecting(rg.Location, rid), new[] { new ConnectionEffect.ConfigureTunnel(rg.Location, ep, rid) }) : (s, None),
            LocationStatus.Booting or LocationStatus.Stopping => (s, None),
            LocationStatus.Off or LocationStatus.Failed => (s, new[] { new ConnectionEffect.CallStart(rg.Location) }),
            _ => (new ConnectionState.Failed(rg.Location, new ConnectionProblem.Unknown()), new[] { new ConnectionEffect.StopTunnel() }),
        },
        (ConnectionState.Reconnecting rg, ConnectionEvent.StartReply r) =>
            Startable.Contains(r.Status) ? (rg with { Attempt = rg.Attempt + 1 }, None)
                : (new ConnectionState.Failed(rg.Location, ConnectionProblem.FromRaw(r.Status)), new[] { new ConnectionEffect.StopTunnel() }),
        _ => (s, None),
    };
}
