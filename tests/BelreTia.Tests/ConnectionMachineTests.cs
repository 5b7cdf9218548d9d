/*
 * Exercises ConnectionMachine.Reduce, which takes a state and an event and returns the next state
 * with a sequence of effects. E, S and V alias the effect, state and event types. Flat joins the
 * effects into one string so that a whole step compares as one tuple, and the order of the effects
 * counts.
 */
using BelreTia.Core;
using E = BelreTia.Core.ConnectionEffect;
using S = BelreTia.Core.ConnectionState;
using V = BelreTia.Core.ConnectionEvent;

namespace BelreTia.Tests;

public class ConnectionMachineTests
{
    /// <summary>
    /// The defaults give a snapshot that is ready to connect, so each case changes only the field
    /// it tests.
    /// </summary>
    static LocationSnapshot Snap(string code, LocationStatus status, string? endpoint = "192.0.2.7:51820", string? runId = "run-1") =>
        new(code, status, endpoint, runId);

    [Fact]
    public void ConnectStartsAndSwitchingPlacesStopsTheOldTunnelFirst()
    {
        Assert.Equal((new S.Starting("de"), Fx(new E.CallStart("de"))), Flat(S.IdleState, new V.UserConnect("de")));
        // Switching from a connected "de" to "nl" emits StopTunnel before CallStart.
        Assert.Equal((new S.Starting("nl"), Fx(new E.StopTunnel(), new E.CallStart("nl"))),
            Flat(new S.Connected("de", "r"), new V.UserConnect("nl")));
    }

    [Fact]
    public void DisconnectStopsOnlyWhatRuns()
    {
        // From idle, a disconnect emits nothing; only the connected state gets StopTunnel.
        Assert.Equal((S.IdleState, Fx()), Flat(S.IdleState, new V.UserDisconnect()));
        Assert.Equal((S.IdleState, Fx(new E.StopTunnel())), Flat(new S.Connected("de", "r"), new V.UserDisconnect()));
    }

    [Fact]
    public void StartReplyWaitsOrFailsWithTheServersReason()
    {
        // Start replies map to states. "booting" waits and fetches status, "capacity" and
        // "device_removed" fail with their own problem, and an unrecognised word such as "teapot"
        // fails as Unknown.
        Assert.Equal((new S.WaitingReady("de"), Fx(new E.FetchStatus())), Flat(new S.Starting("de"), new V.StartReply("booting")));
        Assert.Equal((new S.Failed("de", new ConnectionProblem.Capacity()), Fx()), Flat(new S.Starting("de"), new V.StartReply("capacity")));
        Assert.Equal((new S.Failed("de", new ConnectionProblem.Unknown()), Fx()), Flat(new S.Starting("de"), new V.StartReply("teapot")));
        Assert.Equal((new S.Failed("de", new ConnectionProblem.DeviceRemoved()), Fx()), Flat(new S.Starting("de"), new V.StartReply("device_removed")));
    }

    [Fact]
    public void WaitingReadyConfiguresOnlyAnUpLocationWithItsEndpoint()
    {
        var waiting = new S.WaitingReady("de");
        Assert.Equal((new S.Connecting("de", "run-1"), Fx(new E.ConfigureTunnel("de", "192.0.2.7:51820", "run-1"))),
            Flat(waiting, new V.StatusUpdate(Snap("de", LocationStatus.Up))));
        // An up location without a run id is not configured, a snapshot for another location is
        // ignored, and booting keeps waiting.
        Assert.Equal((waiting, Fx()), Flat(waiting, new V.StatusUpdate(Snap("de", LocationStatus.Up, runId: null))));
        Assert.Equal((waiting, Fx()), Flat(waiting, new V.StatusUpdate(Snap("nl", LocationStatus.Failed))));
        Assert.Equal((new S.Failed("de", new ConnectionProblem.Failed()), Fx()), Flat(waiting, new V.StatusUpdate(Snap("de", LocationStatus.Failed))));
        Assert.Equal((waiting, Fx()), Flat(waiting, new V.StatusUpdate(Snap("de", LocationStatus.Booting))));
    }

    [Fact]
    public void TunnelUpConnectsAndBrokenHealthReconnects()
    {
        Assert.Equal((new S.Connected("de", "r"), Fx()), Flat(new S.Connecting("de", "r"), new V.TunnelUp()));
        Assert.Equal((new S.Reconnecting("de", 1), Fx(new E.FetchStatus())), Flat(new S.Connected("de", "r"), new V.TunnelDown()));
        Assert.Equal((new S.Reconnecting("de", 1), Fx(new E.FetchStatus())), Flat(new S.Connecting("de", "r"), new V.HealthBroken()));
        Assert.Equal((S.IdleState, Fx()), Flat(S.IdleState, new V.TunnelUp()));
    }

    [Fact]
    public void ReconnectingRestartsAnOffLocationAndGivesUpOnABadReply()
    {
        var again = new S.Reconnecting("de", 1);
        // While reconnecting, an off location is started again at the same attempt, and a start
        // reply of "up" only raises Attempt from 1 to 2. Failures here also emit StopTunnel,
        // unlike the failure from WaitingReady above, which emits no effect.
        Assert.Equal((again, Fx(new E.CallStart("de"))), Flat(again, new V.StatusUpdate(Snap("de", LocationStatus.Off))));
        Assert.Equal((again, Fx()), Flat(again, new V.StatusUpdate(Snap("de", LocationStatus.Booting))));
        Assert.Equal((new S.Connecting("de", "run-1"), Fx(new E.ConfigureTunnel("de", "192.0.2.7:51820", "run-1"))),
            Flat(again, new V.StatusUpdate(Snap("de", LocationStatus.Up))));
        Assert.Equal((new S.Failed("de", new ConnectionProblem.Unknown()), Fx(new E.StopTunnel())),
            Flat(again, new V.StatusUpdate(Snap("de", LocationStatus.Unknown))));
        Assert.Equal((again with { Attempt = 2 }, Fx()), Flat(again, new V.StartReply("up")));
        Assert.Equal((new S.Failed("de", new ConnectionProblem.Budget()), Fx(new E.StopTunnel())), Flat(again, new V.StartReply("budget")));
    }

    [Fact]
    public void HeartbeatFailsARevokedOrUnpaidConnection()
    {
        var up = new S.Connected("de", "r");
        // By these cases, a true first flag means the device was removed. A false second flag
        // fails the connection as NotIncluded, with the third value as its reason. An idle state
        // ignores the heartbeat.
        Assert.Equal((up, Fx()), Flat(up, new V.Heartbeat(false, true, "")));
        Assert.Equal((S.IdleState, Fx()), Flat(S.IdleState, new V.Heartbeat(true, false, "free_plan")));
        Assert.Equal((new S.Failed("de", new ConnectionProblem.DeviceRemoved()), Fx(new E.StopTunnel())), Flat(up, new V.Heartbeat(true, true, "")));
        Assert.Equal((new S.Failed("de", new ConnectionProblem.NotIncluded("fair_use")), Fx(new E.StopTunnel())),
            Flat(up, new V.Heartbeat(false, false, "fair_use")));
    }

    /// <summary>
    /// Joins each effect's string form with ", "; no effects gives an empty string.
    /// </summary>
    static string Fx(params E[] effects) => string.Join(", ", effects);

    static (S, string) Flat(S s, V e)
    {
        var (next, fx) = ConnectionMachine.Reduce(s, e);
        // Spreads the effect sequence into an array for the params call.
        return (next, Fx([.. fx]));
    }
}
