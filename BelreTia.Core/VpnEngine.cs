/*
 * Runs one VPN connection for the machine, shared by several signed-in sessions, and drives it
 * from pipe requests, periodic ticks, logoff and shutdown. Every entry point takes the same
 * semaphore, so only one path at a time touches the shared state: the connection state, the owning
 * caller, per-user cached status, pending two-factor challenges and per-logon notices. Requests
 * are checked against Ownership, then turned into events that DispatchAsync reduces through
 * ConnectionMachine into a new state plus effects. PerformAsync carries out those effects (API
 * calls, tunnel up or down), and they may dispatch further events in turn. TickAsync must be
 * called repeatedly to poll status while starting, retry recovery with backoff, and check tunnel
 * health and heartbeats while connected.
 */
namespace BelreTia.Core;

public sealed class VpnEngine
{
    private IApiFactory _apis;
    private IUserVault _vault;
    private ITunnelDriver _tunnel;
    private IKeyGenerator _keys;
    private Func<DateTimeOffset> _now;
    private string _deviceName;
    /// <summary>
    /// While Starting or WaitingReady, status is polled at most once per this many seconds.
    /// </summary>
    public const int PollSeconds = 3;
    public const int HeartbeatSeconds = 300;
    /// <summary>
    /// For example, a status fetched 29 seconds ago is served from the cache, and one fetched 30
    /// seconds ago is fetched again.
    /// </summary>
    public const int StatusFreshSeconds = 30;
    /// <summary>
    /// This semaphore is not reentrant, so code running under it must never call HandleAsync,
    /// TickAsync, StopAllAsync or OnLogoffAsync, or it waits on itself.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Status is cached per user SID, together with the time it was fetched, and is read by
    /// Snapshot and by tunnel configuration.
    /// </summary>
    private readonly Dictionary<string, (VpnStatus status, DateTimeOffset at)> _status = [];
    /// <summary>
    /// Pending two-factor challenges are keyed by user SID, and notices are keyed by logon SID, so
    /// each session sees only its own problems.
    /// </summary>
    private readonly Dictionary<string, string> _challenges = [];
    private readonly Dictionary<string, Notice> _notices = [];
    /// <summary>
    /// The connection start time is set on the first entry into Connected, kept across repeated
    /// Connected states, and cleared on any other state.
    /// </summary>
    private DateTimeOffset? _connectedSince;
    private DateTimeOffset? _startedAt;
    private DateTimeOffset _lastPoll;
    private DateTimeOffset _lastHealth;
    private DateTimeOffset _lastHeartbeat;
    /// <summary>
    /// Tunnel start time lets TunnelHealth give a freshly raised tunnel a grace period before a
    /// missing handshake counts as broken.
    /// </summary>
    private DateTimeOffset _tunnelStartedAt;
    /// <summary>
    /// Recovery backoff counters are reset only on entering Reconnecting, not on each step inside
    /// it.
    /// </summary>
    private DateTimeOffset _nextRecover;
    private int _recoverTries;

    public ConnectionState State { get; private set; }
    public Caller? Owner { get; private set; }

    public VpnEngine(IApiFactory apis, IUserVault vault, ITunnelDriver tunnel,
        IKeyGenerator keys, Func<DateTimeOffset> now, string deviceName)
    {
        _apis = apis;
        _vault = vault;
        _tunnel = tunnel;
        _keys = keys;
        _now = now;
        _deviceName = deviceName;
        State = ConnectionState.IdleState;
    }

    public async Task<PipeResponse> HandleAsync(PipeRequest req, Caller caller, CancellationToken ct = default)
    {
        // The wait sits outside the try, so a cancelled wait never releases a slot it did not
        // take.
        await _gate.WaitAsync(ct);
        try { return await HandleLockedAsync(req, caller, ct); }
        finally { _gate.Release(); }
    }

    public async Task TickAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try { await TickLockedAsync(ct); }
        finally { _gate.Release(); }
    }

    /// <summary>Service shutdown.</summary>
    public async Task StopAllAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await DispatchAsync(new ConnectionEvent.UserDisconnect(), ct);
            Owner = null;
        }
        finally { _gate.Release(); }
    }

    /// <summary>A session is leaving: only its own connection answers to it.</summary>
    public async Task OnLogoffAsync(int sessionId, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // With no owner, the null-conditional comparison is true, so the call returns without
            // acting.
            if (Owner?.SessionId != sessionId) return;

            await DispatchAsync(new ConnectionEvent.UserDisconnect(), ct);
            Owner = null;
        }
        finally { _gate.Release(); }
    }

    private async Task<PipeResponse> HandleLockedAsync(PipeRequest req, Caller caller, CancellationToken ct)
    {
        // API clients are per user SID, so every session of the same user shares sign-in state.
        var api = _apis.For(caller.UserSid);

        switch (req.Cmd)
        {
            case Pipe.Commands.Status:
            {
                if (api.IsSignedIn)
                {
                    // A failed refresh is swallowed, and the snapshot then shows whatever status
                    // is still cached.
                    try { await FreshStatusAsync(caller.UserSid, force: false, ct); }
                    catch (Exception) { /* report what we know */ }
                }
                return Snapshot(caller);
            }
            case Pipe.Commands.SignIn:
            {
                if (req.Code is null || req.Verifier is null) return Snapshot(caller, error: Pipe.Errors.BadRequest);

                // The old notice is cleared first, so the reply shows only a failure from this
                // attempt.
                _notices.Remove(caller.LogonSid);
                await SignInAsync(caller, () => api.ExchangeAsync(req.Code, req.Verifier, ct), ct);
                return Snapshot(caller);
            }
            case Pipe.Commands.TwoFactor:
            {
                // A code is accepted only after a sign-in has stored a challenge for this user.
                if (req.Code is null || !_challenges.TryGetValue(caller.UserSid, out var challenge))
                    return Snapshot(caller, error: Pipe.Errors.BadRequest);

                _notices.Remove(caller.LogonSid);
                await SignInAsync(caller, () => api.TwoFactorAsync(challenge, req.Code, ct), ct);
                return Snapshot(caller);
            }
            case Pipe.Commands.SignOut:
            {
                // The running connection is dropped only when the caller may see it, but sign-out
                // and cache clearing always apply to the caller's own user.
                if (Ownership.MaySee(Owner, caller))
                {
                    await DispatchAsync(new ConnectionEvent.UserDisconnect(), ct);
                    Owner = null;
                }
                api.SignOut();
                _status.Remove(caller.UserSid);
                _challenges.Remove(caller.UserSid);
                return Snapshot(caller);
            }
            case Pipe.Commands.Connect:
            {
                // Checks run in order: malformed request, then ownership, then sign-in, and the
                // first failure wins.
                if (string.IsNullOrEmpty(req.Code)) return Snapshot(caller, error: Pipe.Errors.BadRequest);
                if (!Ownership.MayControl(Owner, State, caller)) return Snapshot(caller, error: Pipe.Errors.BusyOtherSession);
                if (!api.IsSignedIn) return Snapshot(caller, error: Pipe.Errors.NotSignedIn);

                _notices.Remove(caller.LogonSid);
                await ConnectAsync(caller, req.Code, ct);
                return Snapshot(caller);
            }
            case Pipe.Commands.Disconnect:
            {
                // With no owner, anyone may disconnect, and the event is still dispatched.
                if (Owner is not null && !Ownership.MayControl(Owner, State, caller))
                    return Snapshot(caller, error: Pipe.Errors.BusyOtherSession);

                _notices.Remove(caller.LogonSid);
                await DispatchAsync(new ConnectionEvent.UserDisconnect(), ct);
                Owner = null;
                return Snapshot(caller);
            }
            case Pipe.Commands.RemoveDevice:
            {
                if (!Ownership.MayControl(Owner, State, caller)) return Snapshot(caller, error: Pipe.Errors.BusyOtherSession);

                if (Ownership.MaySee(Owner, caller))
                {
                    await DispatchAsync(new ConnectionEvent.UserDisconnect(), ct);
                    Owner = null;
                }
                var device = _vault.LoadDevice(caller.UserSid);
                if (device is not null)
                {
                    try
                    {
                        // A 404 counts as success so that the local record is still cleared, while
                        // any other failure keeps the record and returns before the status
                        // refresh.
                        await api.DeleteDeviceAsync(device.Id, ct);
                    }
                    catch (ApiException ex) when (ex.Status == 404) { /* already gone server-side */ }
                    catch (Exception ex)
                    {
                        Note(caller, Problem(ex));
                        return Snapshot(caller);
                    }
                    _vault.SaveDevice(caller.UserSid, null);
                }
                try { await FreshStatusAsync(caller.UserSid, force: true, ct); }
                catch (Exception ex) { Note(caller, Problem(ex)); }
                return Snapshot(caller);
            }
            case Pipe.Commands.SetKillSwitch:
            {
                // A missing value is rejected rather than read as off.
                if (req.On is not { } on) return Snapshot(caller, error: Pipe.Errors.BadRequest);

                _vault.SetKillSwitch(caller.UserSid, on);
                // Toggling the preference while connected must change the running block now, not only at the next connect.
                if (Ownership.MaySee(Owner, caller)
                    && State is ConnectionState.Connected or ConnectionState.Reconnecting)
                    await _tunnel.SetKillSwitchAsync(on, ct);
                return Snapshot(caller);
            }
            default:
                return Snapshot(caller, error: Pipe.Errors.BadRequest);
        }
    }

    private async Task SignInAsync(Caller caller, Func<Task<SignInResult>> op, CancellationToken ct)
    {
        try
        {
            // A two-factor result stores its challenge for the TwoFactor command, and any other
            // result clears it and forces a status fetch. Errors from either step become a notice,
            // with "sign_in_failed" used for non-API errors.
            switch (await op()) // a challenge here is the service's, not the UI's
            {
                case SignInResult.NeedsTwoFactor t: _challenges[caller.UserSid] = t.Challenge; break;
                default: _challenges.Remove(caller.UserSid); await FreshStatusAsync(caller.UserSid, force: true, ct); break;
            }
        }
        catch (Exception e)
        {
            Note(caller, Problem(e, "sign_in_failed"));
        }
    }

    private async Task ConnectAsync(Caller caller, string code, CancellationToken ct)
    {
        VpnStatus status;
        // A null status is turned into an exception, so it reaches the same notice path as a
        // failed call.
        try { status = await FreshStatusAsync(caller.UserSid, force: true, ct) ?? throw new ApiException(0, "no status"); }
        catch (Exception e) { Note(caller, Problem(e)); return; }

        // The server's stated reason is shown, and no connection is attempted.
        if (!status.Entitled) { Note(caller, new Notice(status.Reason, null)); return; }

        try { await EnsureDeviceAsync(caller.UserSid, status, ct); }
        catch (Exception e) { Note(caller, Problem(e)); return; }

        // Another logon's live connection is torn down before ownership moves, while the same
        // logon reconnects without a disconnect.
        if (Owner is not null && Owner.LogonSid != caller.LogonSid && State is not ConnectionState.Idle)
            await DispatchAsync(new ConnectionEvent.UserDisconnect(), ct);

        Owner = caller;
        _vault.SetLastLocation(caller.UserSid, code);
        // The poll timer is reset here, so the first tick poll waits PollSeconds after the
        // connect.
        _startedAt = _now();

        _lastPoll = _now();
        await DispatchAsync(new ConnectionEvent.UserConnect(code), ct);
    }

    private async Task EnsureDeviceAsync(string userSid, VpnStatus status, CancellationToken ct)
    {
        var record = _vault.LoadDevice(userSid);
        // A local key is kept only while the server still lists its device id.
        if (record is not null && status.Devices.Any(x => x.Id == record.Id)) return; // server's facts still hold

        if (record is not null) _vault.SaveDevice(userSid, null); // server no longer has it: stale key is useless

        // The private key stays in the vault, and only the public key is sent. The forced refresh
        // that follows makes the cached device list include the new device.
        var (priv, pub) = _keys.Generate();
        var device = await _apis.For(userSid).CreateDeviceAsync(_deviceName, pub, "windows", ct);
        _vault.SaveDevice(userSid, new DeviceRecord(device.Id, priv, device.AddressV4, device.AddressV6));
        await FreshStatusAsync(userSid, force: true, ct);
    }

    /// <summary>Serves a cached status younger than StatusFreshSeconds unless forced.</summary>
    private async Task<VpnStatus?> FreshStatusAsync(string userSid, bool force, CancellationToken ct)
    {
        // Any refresh error other than 401 leaves the old cache entry in place.
        if (!force && _status.TryGetValue(userSid, out var cached) && _now() - cached.at is { TotalSeconds: < StatusFreshSeconds })
            return cached.status;

        try
        {
            var status = await _apis.For(userSid).StatusAsync(ct);
            _status[userSid] = (status, _now());
            return status;
        }
        catch (ApiException e) when (e.Status == 401) // refresh could not save this: drop the tunnel rather than strand it
        {
            _status.Remove(userSid);
            if (Owner?.UserSid == userSid)
            {
                await DispatchAsync(new ConnectionEvent.UserDisconnect(), ct);
                Owner = null;
            }
            throw;
        }
    }

    private async Task DispatchAsync(ConnectionEvent e, CancellationToken ct)
    {
        var (next, fx) = ConnectionMachine.Reduce(State, e);
        // This is read before State is replaced, so backoff resets only on the transition into
        // Reconnecting.
        var wasRecovering = State is ConnectionState.Reconnecting;
        State = next;

        if (next is ConnectionState.Connected) _connectedSince ??= _now();
        else _connectedSince = null;
        if (next is ConnectionState.Idle) _startedAt = null;

        if (next is ConnectionState.Reconnecting && !wasRecovering) { _recoverTries = 0; _nextRecover = _now(); }

        // Effects run in order and can dispatch further events recursively, so State may already
        // differ by the time a later effect runs.
        foreach (var effect in fx) await PerformAsync(effect, ct);
    }

    private async Task PerformAsync(ConnectionEffect fx, CancellationToken ct)
    {
        // The owner is captured once, and effects guarded by owner being non-null are skipped
        // entirely when nobody owns the connection. StopTunnel runs regardless.
        var owner = Owner;
        switch (fx)
        {
            case ConnectionEffect.CallStart { } st when owner is not null:
            {
                try
                {
                    var started = await _apis.For(owner.UserSid).StartAsync(st.Code, ct);
                    await DispatchAsync(new ConnectionEvent.StartReply(started.Status), ct);
                }
                catch (Exception e)
                {
                    // While reconnecting, a failed start is retried by the status poll with backoff; otherwise it is shown once.
                    if (State is not ConnectionState.Reconnecting)
                    {
                        Note(owner, Problem(e));
                        await DispatchAsync(new ConnectionEvent.UserDisconnect(), ct);
                    }
                }
                break;
            }
            case ConnectionEffect.FetchStatus when owner is not null:
            {
                VpnStatus? fresh;
                // Only a location whose code matches the current state's code produces a
                // StatusUpdate, and no match means no event.
                try { fresh = await FreshStatusAsync(owner.UserSid, force: true, ct); }
                catch (Exception) { break; /* the next tick retries */ }

                if (fresh?.Locations.FirstOrDefault(l => l.Code == State.Code) is { } loc)
                    await DispatchAsync(new ConnectionEvent.StatusUpdate(LocationSnapshot.From(loc)), ct);
                break;
            }
            case ConnectionEffect.ConfigureTunnel cfg when owner is not null:
            {
                try
                {
                    // Configuration needs both a stored device and a cached status. A missing
                    // location makes First throw, and all such failures end in the tunnel_failed
                    // notice and a disconnect.
                    var record = _vault.LoadDevice(owner.UserSid) ?? throw new InvalidOperationException("no device");
                    var status = _status.GetValueOrDefault(owner.UserSid).status ?? throw new InvalidOperationException("no status");
                    var location = status.Locations.First(l => l.Code == cfg.Code);
                    var (host, port) = SplitEndpoint(cfg.Endpoint);

                    var plan = new TunnelPlan(
                        WireGuardConfig.RenderWindows(record, location, status.Dns, cfg.Endpoint),
                        EndpointHost: host, EndpointPort: port, Dns: status.Dns,
                        KillSwitch: _vault.KillSwitch(owner.UserSid));

                    await _tunnel.UpAsync(plan, ct);
                    // Health, heartbeat and grace timers all restart from the moment the tunnel
                    // comes up.
                    _tunnelStartedAt = _now();
                    _lastHealth = _now();
                    _lastHeartbeat = _now();
                }
                catch (Exception)
                {
                    Note(owner, new Notice("tunnel_failed", null));
                    await DispatchAsync(new ConnectionEvent.UserDisconnect(), ct);
                    break;
                }
                // TunnelUp is dispatched outside the try, so errors raised while handling it are
                // not reported as tunnel failures.
                await DispatchAsync(new ConnectionEvent.TunnelUp(), ct);
                break;
            }
            case ConnectionEffect.StopTunnel:
            {
                try { await _tunnel.DownAsync(ct); }
                catch (Exception) { }
                break;
            }
        }
    }

    private async Task TickLockedAsync(CancellationToken ct)
    {
        // Ticks do nothing without an owner, because every branch needs that owner's API client or
        // device.
        if (Owner is null) return;
        var now = _now();

        switch (State)
        {
            case ConnectionState.Starting or ConnectionState.WaitingReady when (now - _lastPoll).TotalSeconds >= PollSeconds:
                _lastPoll = now; await PerformAsync(new ConnectionEffect.FetchStatus(), ct); break;

            case ConnectionState.Reconnecting when now >= _nextRecover:
                // Prime with the server's word first: handing a peer that is off a fresh endpoint strands it where the service stopped it.
                _recoverTries++; _nextRecover = now.AddSeconds(TunnelHealth.BackoffSeconds(_recoverTries));
                await PerformAsync(new ConnectionEffect.FetchStatus(), ct); break;

            case ConnectionState.Connected:
            {
                if ((now - _lastHealth).TotalSeconds >= TunnelHealth.CheckIntervalSeconds)
                {
                    _lastHealth = now;
                    long? last = null;
                    try { last = await _tunnel.LastHandshakeUnixAsync(ct); }
                    catch (Exception) { /* unknown health is treated as unknown, not as broken */ }
                    // A failed or empty handshake read gives a null age, which TunnelHealth judges
                    // together with the seconds since the tunnel came up.
                    var age = last is { } l ? (now.ToUnixTimeSeconds() - l) : (double?)null;
                    if (TunnelHealth.IsBroken(age, (now - _tunnelStartedAt).TotalSeconds))
                    {
                        await DispatchAsync(new ConnectionEvent.HealthBroken(), ct);
                        // Once health is broken, the heartbeat is skipped for this tick.
                        break;
                    }
                }
                if ((now - _lastHeartbeat).TotalSeconds >= HeartbeatSeconds && _vault.LoadDevice(Owner.UserSid) is { } device)
                {
                    // The timer advances before the call, so a failed heartbeat waits a full
                    // interval before the next try.
                    _lastHeartbeat = now;
                    try
                    {
                        var hb = await _apis.For(Owner.UserSid).HeartbeatAsync(device.Id, ct);
                        await DispatchAsync(new ConnectionEvent.Heartbeat(hb.Revoked, hb.Entitled, hb.Reason), ct);
                    }
                    catch (Exception) { /* a missed heartbeat is retried at the next interval */ }
                }
                break;
            }
        }
    }

    /// <summary>Splits a relay endpoint into host and port (IPv6 arrives bracketed).</summary>
    internal static (string Host, int Port) SplitEndpoint(string endpoint)
    {
        // The last colon separates the port. For example, "[2001:db8::1]:51820" gives host
        // "2001:db8::1" and port 51820. A missing or leading colon, or a non-numeric port, throws
        // FormatException.
        var i = endpoint.LastIndexOf(':');
        if (i <= 0 || !int.TryParse(endpoint.AsSpan(i + 1), out var port)) throw new FormatException($"bad endpoint {endpoint}");

        return (endpoint[..i].Trim('[', ']'), port);
    }

    /// <summary>
    /// Each logon keeps only its latest notice, and a later problem replaces an earlier one.
    /// </summary>
    private void Note(Caller c, Notice n) => _notices[c.LogonSid] = n;

    /// <summary>
    /// An API reason is used when present; otherwise a 401 maps to "signed_out" and any other
    /// status to "server". A non-API exception gets the fallback code.
    /// </summary>
    private static Notice Problem(Exception e, string fallback = "network") => e switch
    {
        ApiException api => new Notice(api.Reason ?? (api.Status == 401 ? "signed_out" : "server"), api.Message),
        _ => new Notice(fallback, null),
    };

    // ---------------------------------------------------------------- view

    private PipeResponse Snapshot(Caller caller, string? error = null)
    {
        // Callers who may not see the connection get the idle state and no timings, but still
        // learn that another session owns it.
        var mine = Ownership.MaySee(Owner, caller);
        // Cached status is shown only while the caller's user is signed in.
        var id = _apis.For(caller.UserSid).IsSignedIn;
        return new PipeResponse(
            Ok: error is null, Error: error,
            SignedIn: id,
            Owner: Owner is null ? "none" : mine ? "you" : "other",
            State: mine ? StateView.Of(State) : StateView.Of(ConnectionState.IdleState),
            ConnectedSinceMs: mine ? _connectedSince?.ToUnixTimeMilliseconds() : null,
            StartedAtMs: mine ? _startedAt?.ToUnixTimeMilliseconds() : null,
            Status: id && _status.TryGetValue(caller.UserSid, out var s) ? s.status : null,
            Notice: _notices.GetValueOrDefault(caller.LogonSid),
            NeedsTwoFactor: _challenges.ContainsKey(caller.UserSid),
            KillSwitch: _vault.KillSwitch(caller.UserSid),
            LastLocation: _vault.LastLocation(caller.UserSid));
    }
}
