// Stand-in for the Rennevel API server (SignIn.ApiBase), which cannot be had here. It serves the
// requests that BelreTia.Core's ApiClient sends and the sign-in link that SignIn.StartUrl opens, and
// does the work behind them in memory: sign-in codes bound to a PKCE challenge, an optional second
// factor, expiring access tokens and one-use refresh tokens, devices with tunnel addresses from a
// pool, and locations (locations.json) that boot and come up.
// Sign-in is a plain stand-in for Google and GitHub: each provider is one account. Billing is not
// rebuilt: every account is on the free plan, and only a test's own in-process call (MakePaid) makes
// one paid.
//
//   dotnet run --project stubs/RennevelApi -- --urls http://127.0.0.1:5080
//     [--two-factor-code 123456] [--token-seconds 3600] [--boot-seconds 5]
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using BelreTia.Core;

namespace Rennevel.Api;

public sealed class RennevelApi
{
    public const int MaxDevices = 5;
    public const long CapBytes = 100L << 30;
    static readonly string[] Dns = ["10.64.0.1"];

    sealed record Grant(string Account, string Challenge);
    sealed record Access(string Account, DateTimeOffset Expires);
    sealed record Device(string Account, VpnDevice Info);

    sealed record TokenRequest([property: JsonPropertyName("code")] string Code, [property: JsonPropertyName("code_verifier")] string Verifier);
    sealed record TwoFactorRequest([property: JsonPropertyName("challenge")] string Challenge, [property: JsonPropertyName("code")] string Code);
    sealed record RefreshRequest([property: JsonPropertyName("refresh_token")] string RefreshToken);
    sealed record DeviceRequest(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("public_key")] string PublicKey,
        [property: JsonPropertyName("platform")] string Platform);

    readonly object _lock = new();
    readonly Dictionary<string, Grant> _codes = [];
    readonly Dictionary<string, string> _challenges = [];
    readonly Dictionary<string, Access> _access = [];
    readonly Dictionary<string, string> _refresh = [];
    readonly HashSet<string> _paid = [];
    readonly List<Device> _devices = [];
    readonly HashSet<string> _removed = [];
    readonly List<VpnLocation> _locations;
    readonly Dictionary<string, DateTimeOffset> _upAt = [];
    readonly string? _twoFactorCode;
    readonly TimeSpan _tokenLife, _bootTime;

    public WebApplication App { get; }

    public static void Main(string[] args) => new RennevelApi(args).App.Run();

    public RennevelApi(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = builder.Configuration;
        _twoFactorCode = config["two-factor-code"];
        _tokenLife = TimeSpan.FromSeconds(config.GetValue("token-seconds", 3600.0));
        _bootTime = TimeSpan.FromSeconds(config.GetValue("boot-seconds", 5.0));
        _locations = Json.Decode<List<VpnLocation>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "locations.json")))
            .Select(l => l with { StatusRaw = "off" }).ToList();

        App = builder.Build();
        App.MapGet("/api/auth/mobile/{provider}", SignInStart);
        App.MapPost("/api/auth/mobile/token", (TokenRequest r) => Locked(() => Exchange(r)));
        App.MapPost("/api/auth/two-factor", (TwoFactorRequest r) => Locked(() => TwoFactor(r)));
        App.MapPost("/api/auth/refresh", (RefreshRequest r) => Locked(() => Refresh(r)));
        App.MapGet("/api/vpn/status", (HttpContext c) => Signed(c, a => Ok(Status(a))));
        App.MapPost("/api/vpn/locations/{code}/start", (HttpContext c, string code) => Signed(c, a => Start(a, code)));
        App.MapPost("/api/vpn/devices", (HttpContext c, DeviceRequest r) => Signed(c, a => CreateDevice(a, r)));
        App.MapDelete("/api/vpn/devices/{id}", (HttpContext c, string id) => Signed(c, a => DeleteDevice(a, id)));
        App.MapPost("/api/vpn/devices/{id}/heartbeat", (HttpContext c, string id) => Signed(c, a => Heartbeat(a, id)));
    }

    /// <summary>Billing's word, for tests only: there is no HTTP route or start option for it.</summary>
    public void MakePaid(string account)
    {
        lock (_lock) _paid.Add(account);
    }

    // ---------------------------------------------------------------- sign-in

    IResult SignInStart(string provider, string? app, string? state, string? code_challenge)
    {
        if (provider is not ("google" or "github")) return Error(404, "unknown_provider", "No such sign-in provider");
        if (app != "vpn" || string.IsNullOrEmpty(state) || string.IsNullOrEmpty(code_challenge))
            return Error(400, "bad_request", "app=vpn, state and code_challenge are required");

        var code = NewToken();
        lock (_lock) _codes[code] = new Grant(provider, code_challenge);
        return Results.Redirect($"{SignIn.CallbackScheme}://auth/callback?code={code}&state={Uri.EscapeDataString(state)}");
    }

    IResult Exchange(TokenRequest r)
    {
        if (!_codes.Remove(r.Code, out var grant) || Pkce.ChallengeFor(r.Verifier) != grant.Challenge)
            return Error(400, "invalid_grant", "The sign-in code is unknown, used or does not match");
        if (_twoFactorCode is null) return Ok(Tokens(grant.Account));

        var challenge = NewToken();
        _challenges[challenge] = grant.Account;
        return Ok(new { challenge });
    }

    IResult TwoFactor(TwoFactorRequest r)
    {
        if (!_challenges.TryGetValue(r.Challenge, out var account) || r.Code != _twoFactorCode)
            return Error(400, "two_factor_failed", "The code is not right");
        _challenges.Remove(r.Challenge);
        return Ok(Tokens(account));
    }

    IResult Refresh(RefreshRequest r) =>
        _refresh.Remove(r.RefreshToken, out var account)
            ? Ok(Tokens(account))
            : Error(401, null, "Sign in again");

    SessionTokens Tokens(string account)
    {
        var tokens = new SessionTokens(NewToken(), NewToken());
        _access[tokens.AccessToken] = new Access(account, DateTimeOffset.UtcNow + _tokenLife);
        _refresh[tokens.RefreshToken] = account;
        return tokens;
    }

    // ---------------------------------------------------------------- the VPN

    VpnStatus Status(string account)
    {
        var paid = _paid.Contains(account);
        return new VpnStatus(paid, paid ? "paid" : "free_plan", new VpnUsage(0, CapBytes), new VpnLimits(MaxDevices),
            _devices.Where(d => d.Account == account).Select(d => d.Info).ToList(),
            _locations.Select(l => Current(l.Code)!).ToList(), Dns);
    }

    /// <summary>A location as it stands now: a booting one is up once its boot time has passed.</summary>
    VpnLocation? Current(string code)
    {
        var i = _locations.FindIndex(l => l.Code == code);
        if (i < 0) return null;
        var l = _locations[i];
        if (l.StatusRaw == "booting" && DateTimeOffset.UtcNow >= _upAt[code])
            l = _locations[i] = l with
            {
                StatusRaw = "up", ReadyRunId = NewToken(), EndpointV4 = $"192.0.2.{10 + i}",
                ServerPublicKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            };
        return l;
    }

    IResult Start(string account, string code)
    {
        var location = Current(code);
        if (location is null) return Error(404, "unknown_location", $"No location {code}");
        if (!_paid.Contains(account)) return Error(403, "free_plan", "The free plan does not include the VPN");

        if (location.StatusRaw is "off" or "failed")
        {
            _upAt[code] = DateTimeOffset.UtcNow + _bootTime;
            location = _locations[_locations.IndexOf(location)] = location with
            {
                StatusRaw = "booting", ReadyRunId = null, EndpointV4 = null, ServerPublicKey = null,
            };
            location = Current(code)!;
        }
        return Ok(new StartResult(location.StatusRaw));
    }

    IResult CreateDevice(string account, DeviceRequest r)
    {
        if (_devices.Count(d => d.Account == account) >= MaxDevices)
            return Error(409, "device_limit", $"At most {MaxDevices} devices");

        var slot = Enumerable.Range(2, 250).First(n => _devices.All(d => d.Info.AddressV4 != $"10.64.0.{n}"));
        var device = new VpnDevice(NewToken(), r.Name, r.Platform, r.PublicKey, $"10.64.0.{slot}", $"fd64::{slot:x}",
            DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        _devices.Add(new Device(account, device));
        return Ok(device);
    }

    IResult DeleteDevice(string account, string id)
    {
        if (_devices.RemoveAll(d => d.Account == account && d.Info.Id == id) == 0) return Error(404, "not_found", "No such device");
        _removed.Add(id);
        return Results.NoContent();
    }

    IResult Heartbeat(string account, string id)
    {
        var paid = _paid.Contains(account);
        var revoked = _removed.Contains(id) || !_devices.Any(d => d.Account == account && d.Info.Id == id);
        return Ok(new HeartbeatResult(revoked, paid, paid ? "paid" : "free_plan"));
    }

    // ---------------------------------------------------------------- plumbing

    /// <summary>Runs a call for the account whose unexpired access token it carries; 401 without one.</summary>
    IResult Signed(HttpContext c, Func<string, IResult> call) => Locked(() =>
    {
        var header = c.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") && _access.TryGetValue(header[7..], out var access) && access.Expires > DateTimeOffset.UtcNow
            ? call(access.Account)
            : Error(401, null, "Sign in again");
    });

    IResult Locked(Func<IResult> call)
    {
        lock (_lock) return call();
    }

    static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    static IResult Ok<T>(T value) => Results.Json(value, Json.Options);

    static IResult Error(int status, string? reason, string message) =>
        Results.Json(new { error = reason, message }, Json.Options, statusCode: status);
}
