/*
 * Builds a VpnEngine against a real RennevelApi listening on loopback, joined to an in-memory
 * vault, a recording tunnel and numbered keys, with helpers for a browser-style sign-in and a full
 * connect. Time is the settable Now, which the engine reads through a lambda, so tests move the
 * clock by hand. Fails makes chosen requests throw, as on a dropped network, before they reach
 * HttpClient. The server is started before the rig is built because the client's base address is
 * read from it.
 */
using System.Text;
using BelreTia.Core;
using Rennevel.Api;

namespace BelreTia.Tests;

/// <summary>VpnEngine as the service joins it, with the real ApiClient over plain HTTP to the API
/// stand-in on 127.0.0.1, and the tunnel, vault, keys and clock supplied here.</summary>
sealed class EngineRig : IAsyncDisposable
{
    public static readonly Caller Alice = new("S-1-5-21-1001", "S-1-5-5-0-1001", 1);
    public static readonly Caller Bob = new("S-1-5-21-1002", "S-1-5-5-0-1002", 2);

    public RennevelApi Api { get; }
    public HttpClient Http { get; }
    public IHttpTransport Transport { get; }
    /// <summary>Requests this answers true for fail as on a dropped network.</summary>
    public Func<HttpRequestData, bool> Fails { get; set; } = _ => false;
    public MemoryVault Vault { get; } = new();
    public FakeTunnel Tunnel { get; } = new();
    public DateTimeOffset Now { get; set; } = DateTimeOffset.UnixEpoch.AddYears(56);
    public VpnEngine Engine { get; }

    EngineRig(RennevelApi api)
    {
        Api = api;
        Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(api.App.Urls.First()) };
        // The lambda reads Fails at each request, so a test can replace Fails after the rig is
        // built. Passing the property's value would keep only the first delegate.
        Transport = new PlainHttp(Http, r => Fails(r));
        Engine = new VpnEngine(new Apis(Transport, Vault), Vault, Tunnel, new Keys(), () => Now, "test-pc");
    }

    public static async Task<EngineRig> StartAsync(params string[] options)
    {
        // Port 0 lets the system pick a free port, and a 0.2 second boot lets locations come up
        // within a few ticks. The caller's options come last.
        var api = new RennevelApi(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning", "--boot-seconds", "0.2", .. options]);
        await api.App.StartAsync();
        return new EngineRig(api);
    }

    public Task<PipeResponse> SendAsync(PipeRequest request, Caller? caller = null) => Engine.HandleAsync(request, caller ?? Alice);

    /// <summary>The browser's round trip: open the start link, take the code from the belretia:// redirect.</summary>
    public async Task<PipeResponse> SignInAsync(Caller? caller = null)
    {
        var pkce = Pkce.Make();
        // StartUrl is absolute, so ApiBase is cut off and the rest goes to the local server
        // through BaseAddress.
        using var reply = await Http.GetAsync(SignIn.StartUrl(SignIn.Provider.GitHub, pkce)[SignIn.ApiBase.Length..]);
        return await SendAsync(new("signin", SignIn.Code(reply.Headers.Location!.ToString(), pkce), pkce.Verifier), caller);
    }

    /// <summary>A paid account, connected to "de" through the ticks that wait for the location to come up.</summary>
    public async Task<PipeResponse> ConnectAsync(Caller? caller = null)
    {
        await SignInAsync(caller);
        Api.MakePaid("github");
        var r = await SendAsync(new("connect", Code: "de"), caller);
        // The loop runs up to 50 rounds. In each, the real 50 ms wait lets the server's boot time
        // pass on its own clock, then Now moves by one PollSeconds, the engine ticks and status is
        // read again. The last answer is returned even if it never reached connected.
        for (var i = 0; i < 50 && r.State.Kind != "connected"; i++)
        {
            await Task.Delay(50);
            Now = Now.AddSeconds(VpnEngine.PollSeconds);
            await Engine.TickAsync();
            r = await SendAsync(new("status"), caller);
        }
        return r;
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await Api.App.DisposeAsync();
    }

    sealed class PlainHttp(HttpClient http, Func<HttpRequestData, bool> fails) : IHttpTransport
    {
        public async Task<HttpResponseData> SendAsync(HttpRequestData request, CancellationToken ct = default)
        {
            if (fails(request)) throw new HttpRequestException("network down");
            using var msg = new HttpRequestMessage(new HttpMethod(request.Method), request.Path);
            // Headers are added without validation, so values such as the bearer token pass as
            // given.
            foreach (var (name, value) in request.Headers) msg.Headers.TryAddWithoutValidation(name, value);
            if (request.Body != null) msg.Content = new StringContent(request.Body, Encoding.UTF8, "application/json");
            using var res = await http.SendAsync(msg, ct);
            return new HttpResponseData((int)res.StatusCode, await res.Content.ReadAsStringAsync(ct));
        }
    }

    sealed class Apis(IHttpTransport http, IUserVault vault) : IApiFactory
    {
        /// <summary>
        /// Each call makes a new client, but over the vault's store for that user, so tokens carry
        /// over between clients.
        /// </summary>
        public ApiClient For(string userSid) => new(http, vault.Tokens(userSid));
    }

    sealed class Keys : IKeyGenerator
    {
        int _n;
        /// <summary>
        /// Pairs are numbered from 1: the first call gives private-1 and public-1.
        /// </summary>
        public (string PrivateKey, string PublicKey) Generate() => ($"private-{++_n}", $"public-{_n}");
    }
}

/// <summary>
/// Keeps per-user state keyed by the user SID string. Tokens makes a store on first use and returns
/// that same store afterwards; SaveDevice with null removes the record.
/// </summary>
sealed class MemoryVault : IUserVault
{
    readonly Dictionary<string, MemoryTokens> _tokens = [];
    readonly Dictionary<string, DeviceRecord> _devices = [];
    readonly HashSet<string> _killSwitch = [];
    readonly Dictionary<string, string> _last = [];

    public ITokenStore Tokens(string userSid) => _tokens.TryGetValue(userSid, out var t) ? t : _tokens[userSid] = new MemoryTokens();
    public DeviceRecord? LoadDevice(string userSid) => _devices.GetValueOrDefault(userSid);
    public void SaveDevice(string userSid, DeviceRecord device)
    {
        if (device is null) _devices.Remove(userSid);
        else _devices[userSid] = device;
    }
    public bool KillSwitch(string userSid) => _killSwitch.Contains(userSid);
    public void SetKillSwitch(string userSid, bool on)
    {
        if (on) _killSwitch.Add(userSid);
        else _killSwitch.Remove(userSid);
    }
    public string? LastLocation(string userSid) => _last.GetValueOrDefault(userSid);
    public void SetLastLocation(string userSid, string code) => _last[userSid] = code;
}

/// <summary>
/// Records each Up plan, counts Down calls and keeps each kill-switch setting in order.
/// LastHandshake is whatever the test sets, and no call fails.
/// </summary>
sealed class FakeTunnel : ITunnelDriver
{
    public List<TunnelPlan> Ups { get; } = [];
    public int Downs { get; private set; }
    public List<bool> KillSwitches { get; } = [];
    public long? LastHandshake { get; set; }

    public Task UpAsync(TunnelPlan plan, CancellationToken ct) { Ups.Add(plan); return Task.CompletedTask; }
    public Task DownAsync(CancellationToken ct) { Downs++; return Task.CompletedTask; }
    public Task<long?> LastHandshakeUnixAsync(CancellationToken ct) => Task.FromResult(LastHandshake);
    public Task SetKillSwitchAsync(bool on, CancellationToken ct) { KillSwitches.Add(on); return Task.CompletedTask; }
}
