using BelreTia.Core;
using Rennevel.Api;

namespace BelreTia.Tests;

/// <summary>The pipe commands and the watchdog, through VpnEngine.HandleAsync and TickAsync against the API stand-in.</summary>
public class VpnEngineTests
{
    [Fact]
    public async Task StatusIsEmptyUntilSignedInThenCarriesTheAccount()
    {
        await using var rig = await EngineRig.StartAsync();

        var before = await rig.SendAsync(new("status"));
        // Before sign-in a status request still succeeds, with no status data and owner "none".
        Assert.Equal((true, false, null, "none"), (before.Ok, before.SignedIn, before.Status, before.Owner));

        await rig.SignInAsync();
        var after = await rig.SendAsync(new("status"));
        Assert.True(after.SignedIn);
        Assert.Equal(["de", "nl", "us", "jp", "ae", "aq"], after.Status.Locations.Select(l => l.Code));
        Assert.Equal((false, "free_plan", RennevelApi.MaxDevices), (after.Status.Entitled, after.Status.Reason, after.Status.Limits.MaxDevices));
    }

    [Fact]
    public async Task SignInWithoutASecondFactor()
    {
        await using var rig = await EngineRig.StartAsync();

        var r = await rig.SignInAsync();

        Assert.Equal((true, false, null), (r.SignedIn, r.NeedsTwoFactor, r.Notice));
        Assert.NotNull(r.Status);
    }

    [Fact]
    public async Task SignInWithASecondFactorWaitsForTheRightCode()
    {
        await using var rig = await EngineRig.StartAsync("--two-factor-code", "123456");

        // A code sent before any sign-in asked for one is refused as a bad request.
        Assert.Equal("bad_request", (await rig.SendAsync(new("twofactor", Code: "123456"))).Error);
        var asked = await rig.SignInAsync();
        Assert.Equal((false, true), (asked.SignedIn, asked.NeedsTwoFactor));

        var wrong = await rig.SendAsync(new("twofactor", Code: "000000"));
        // A wrong code keeps NeedsTwoFactor set so the user can try again.
        Assert.Equal((false, true, "two_factor_failed"), (wrong.SignedIn, wrong.NeedsTwoFactor, wrong.Notice?.Code));

        var right = await rig.SendAsync(new("twofactor", Code: "123456"));
        Assert.Equal((true, false, null), (right.SignedIn, right.NeedsTwoFactor, right.Notice));
    }

    [Fact]
    public async Task ACodeIsExchangedOnlyOnceAndOnlyWithItsVerifier()
    {
        await using var rig = await EngineRig.StartAsync();
        var pkce = Pkce.Make();
        // StartUrl is absolute, so cutting off ApiBase leaves a path relative to rig.Http. The
        // code comes from the redirect's Location header.
        using var reply = await rig.Http.GetAsync(SignIn.StartUrl(SignIn.Provider.Google, pkce)[SignIn.ApiBase.Length..]);
        var code = SignIn.Code(reply.Headers.Location!.ToString(), pkce);

        var forged = await rig.SendAsync(new("signin", code, Pkce.Make().Verifier));
        // The genuine verifier comes second, after a forged attempt has already presented the
        // code, and it still fails.
        var replayed = await rig.SendAsync(new("signin", code, pkce.Verifier));

        Assert.Equal((false, "invalid_grant"), (forged.SignedIn, forged.Notice?.Code));
        Assert.Equal((false, "invalid_grant"), (replayed.SignedIn, replayed.Notice?.Code));
    }

    [Fact]
    public async Task SignOutForgetsTheAccount()
    {
        await using var rig = await EngineRig.StartAsync();
        await rig.ConnectAsync();

        var r = await rig.SendAsync(new("signout"));

        Assert.Equal((false, null, "idle", "none"), (r.SignedIn, r.Status, r.State.Kind, r.Owner));
        // Signing out while connected also takes the tunnel down exactly once.
        Assert.Equal(1, rig.Tunnel.Downs);
    }

    [Fact]
    public async Task ConnectOnTheFreePlanExplainsAndStaysIdle()
    {
        await using var rig = await EngineRig.StartAsync();
        await rig.SignInAsync();

        var r = await rig.SendAsync(new("connect", Code: "de"));

        Assert.Equal(("idle", "free_plan"), (r.State.Kind, r.Notice?.Code));
        // On the free plan no tunnel is raised at all.
        Assert.Empty(rig.Tunnel.Ups);
    }

    [Fact]
    public async Task ConnectOnAPaidPlanWaitsForTheLocationAndHandsTheTunnelItsConfig()
    {
        await using var rig = await EngineRig.StartAsync();
        await rig.SignInAsync();
        rig.Api.MakePaid("github");

        var starting = await rig.SendAsync(new("connect", Code: "de"));
        // The first reply only reports the wait for the location, with a start time, before any
        // tunnel is up.
        Assert.Equal(("waiting_ready", "de"), (starting.State.Kind, starting.LastLocation));
        Assert.NotNull(starting.StartedAtMs);

        var connected = await rig.ConnectAsync();
        Assert.Equal(("connected", "you", "de"), (connected.State.Kind, connected.Owner, connected.State.Location));
        var device = rig.Vault.LoadDevice(EngineRig.Alice.UserSid!)!;
        // The device key stored in the vault belongs to the single device registered on the
        // server.
        Assert.Equal(device.Id, Assert.Single(connected.Status.Devices).Id);

        var plan = Assert.Single(rig.Tunnel.Ups);
        Assert.Equal(("192.0.2.10", 51820, false), (plan.EndpointHost, plan.EndpointPort, plan.KillSwitch));
        Assert.Contains($"PrivateKey = {device.PrivateKey}\n", plan.Config);
        Assert.Contains($"Address = {device.AddressV4}/32, {device.AddressV6}/128\n", plan.Config);
        Assert.Contains("Endpoint = 192.0.2.10:51820\n", plan.Config);
    }

    [Fact]
    public async Task DisconnectTakesTheTunnelDown()
    {
        await using var rig = await EngineRig.StartAsync();
        await rig.ConnectAsync();

        var r = await rig.SendAsync(new("disconnect"));

        Assert.Equal(("idle", "none", null), (r.State.Kind, r.Owner, r.ConnectedSinceMs));
        Assert.Equal(1, rig.Tunnel.Downs);
    }

    [Fact]
    public async Task RemoveDeviceDisconnectsAndDeletesItOnTheServer()
    {
        await using var rig = await EngineRig.StartAsync();
        await rig.ConnectAsync();

        var r = await rig.SendAsync(new("remove_device"));

        Assert.Equal("idle", r.State.Kind);
        Assert.Null(rig.Vault.LoadDevice(EngineRig.Alice.UserSid!));
        Assert.Empty(r.Status.Devices);
        Assert.Equal(1, rig.Tunnel.Downs);

        // Every later request whose path ends in "/status" now fails, so a second removal reports
        // a "network" notice.
        rig.Fails = request => request.Path.EndsWith("/status");
        Assert.Equal("network", (await rig.SendAsync(new("remove_device"))).Notice?.Code);
    }

    [Fact]
    public async Task KillSwitchChangesTheRunningTunnelOnlyWhileConnected()
    {
        await using var rig = await EngineRig.StartAsync();
        await rig.SignInAsync();

        Assert.True((await rig.SendAsync(new("set_kill_switch", On: true))).KillSwitch);
        // With no connection, the setting is stored and returned but not pushed to any tunnel.
        Assert.Empty(rig.Tunnel.KillSwitches);
        Assert.Equal("bad_request", (await rig.SendAsync(new("set_kill_switch"))).Error);

        await rig.ConnectAsync();
        // The stored setting is applied when the tunnel next comes up.
        Assert.True(Assert.Single(rig.Tunnel.Ups).KillSwitch);
        var off = await rig.SendAsync(new("set_kill_switch", On: false));
        // While connected, the change is pushed to the running tunnel exactly once.
        Assert.Equal([false], rig.Tunnel.KillSwitches);
        Assert.False(off.KillSwitch);
    }

    [Fact]
    public async Task AStaleHandshakeReconnects()
    {
        await using var rig = await EngineRig.StartAsync();
        await rig.ConnectAsync();

        // One second past the first-handshake grace period with no handshake makes the tick bring
        // the tunnel up a second time.
        rig.Now = rig.Now.AddSeconds(TunnelHealth.FirstHandshakeGraceSeconds + 1);
        await rig.Engine.TickAsync();

        Assert.Equal(2, rig.Tunnel.Ups.Count);
        Assert.Equal("connected", (await rig.SendAsync(new("status"))).State.Kind);
    }

    [Fact]
    public async Task AHeartbeatAfterTheDeviceWasDeletedFailsTheConnection()
    {
        await using var rig = await EngineRig.StartAsync();
        await rig.ConnectAsync();
        var device = rig.Vault.LoadDevice(EngineRig.Alice.UserSid!)!;
        // Deletes the device on the server directly with Alice's stored tokens, bypassing the
        // engine.
        await new ApiClient(rig.Transport, rig.Vault.Tokens(EngineRig.Alice.UserSid!)).DeleteDeviceAsync(device.Id);

        rig.Now = rig.Now.AddSeconds(VpnEngine.HeartbeatSeconds);
        // A fresh handshake keeps the stale-handshake path out of this tick, so only the heartbeat
        // finds the missing device.
        rig.Tunnel.LastHandshake = rig.Now.ToUnixTimeSeconds();
        await rig.Engine.TickAsync();

        var r = await rig.SendAsync(new("status"));
        Assert.Equal(("failed", "device_removed"), (r.State.Kind, r.State.Problem));
        Assert.Equal(1, rig.Tunnel.Downs);
    }

    [Fact]
    public async Task OnlyTheOwnersLogoffOrAStopEndsTheConnection()
    {
        await using var rig = await EngineRig.StartAsync();
        await rig.ConnectAsync();
        Assert.Equal("busy_other_session", (await rig.SendAsync(new("disconnect"), EngineRig.Bob)).Error);
        var seen = await rig.SendAsync(new("status"), EngineRig.Bob);
        // The other session sees owner "other" and an idle state rather than the owner's
        // connection.
        Assert.Equal(("other", "idle"), (seen.Owner, seen.State.Kind));

        // A logoff by a session that does not own the connection leaves it connected.
        await rig.Engine.OnLogoffAsync(EngineRig.Bob.SessionId);
        Assert.IsType<ConnectionState.Connected>(rig.Engine.State);
        await rig.Engine.OnLogoffAsync(EngineRig.Alice.SessionId);
        Assert.Equal((ConnectionState.IdleState, null), (rig.Engine.State, rig.Engine.Owner));

        await rig.ConnectAsync();
        await rig.Engine.StopAllAsync();
        // The two downs are the logoff and the stop.
        Assert.Equal((ConnectionState.IdleState, null, 2), (rig.Engine.State, rig.Engine.Owner, rig.Tunnel.Downs));
    }

    [Fact]
    public async Task AnExpiredAccessTokenIsRefreshed()
    {
        await using var rig = await EngineRig.StartAsync("--token-seconds", "0.3");
        await rig.SignInAsync();
        var first = rig.Vault.Tokens(EngineRig.Alice.UserSid!).Load();

        await Task.Delay(400);
        // The 400 ms real wait outlasts the token lifetime, and moving rig.Now by
        // StatusFreshSeconds makes the status request go to the API.
        rig.Now = rig.Now.AddSeconds(VpnEngine.StatusFreshSeconds);
        var r = await rig.SendAsync(new("status"));

        Assert.True(r.SignedIn);
        Assert.NotNull(r.Status);
        // The refreshed tokens are saved back to the vault.
        Assert.NotEqual(first, rig.Vault.Tokens(EngineRig.Alice.UserSid!).Load());
    }

    [Fact]
    public async Task ConnectWithoutALocationIsABadRequest()
    {
        await using var rig = await EngineRig.StartAsync();
        await rig.SignInAsync();

        // An empty location code is refused before any other check.
        Assert.Equal("bad_request", (await rig.SendAsync(new("connect", Code: ""))).Error);
    }
}
