using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelreTia.Core;

/// <summary>An API request as the transport sends it; Path is under the API's base.</summary>
public sealed record HttpRequestData(string Method, string Path, IReadOnlyDictionary<string, string> Headers, string? Body);

/// <summary>An API response: its status code and its body.</summary>
public sealed record HttpResponseData(int Status, string Body);

/// <summary>Where a sign-in step ended: signed in, or asked for a second factor.</summary>
public abstract record SignInResult
{
    public sealed record SignedIn() : SignInResult;
    public sealed record NeedsTwoFactor(string Challenge) : SignInResult;
}

/// <summary>The API answered with an error: its status, and the reason code its body gave.</summary>
public sealed class ApiException(int status, string message, string? reason = null) : Exception(message)
{
    public int Status { get; } = status;
    public string? Reason { get; } = reason;
}

/// <summary>
/// One user's calls to the Rennevel API. Every call carries the user's access token; a 401 is
/// answered by one refresh, whose tokens are kept, and the call is sent once more. A refused
/// refresh forgets the tokens: the user is signed out.
/// </summary>
public sealed class ApiClient(IHttpTransport http, ITokenStore tokens)
{
    private sealed record SignInReply(
        [property: JsonPropertyName("access_token")] string? AccessToken,
        [property: JsonPropertyName("refresh_token")] string? RefreshToken,
        [property: JsonPropertyName("challenge")] string? Challenge);

    private sealed record ErrorBody(
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("message")] string? Message);

    public bool IsSignedIn => tokens.Load() is not null;

    public Task<SignInResult> ExchangeAsync(string code, string verifier, CancellationToken ct = default) =>
        SignInAsync("/api/auth/mobile/token", new { code, code_verifier = verifier }, ct);

    public Task<SignInResult> TwoFactorAsync(string challenge, string code, CancellationToken ct = default) =>
        SignInAsync("/api/auth/two-factor", new { challenge, code }, ct);

    public void SignOut() => tokens.Save(null);

    public Task<VpnStatus> StatusAsync(CancellationToken ct = default) =>
        CallAsync<VpnStatus>("GET", "/api/vpn/status", null, ct);

    public Task<StartResult> StartAsync(string locationCode, CancellationToken ct = default) =>
        CallAsync<StartResult>("POST", $"/api/vpn/locations/{Uri.EscapeDataString(locationCode)}/start", null, ct);

    public Task<HeartbeatResult> HeartbeatAsync(string deviceId, CancellationToken ct = default) =>
        CallAsync<HeartbeatResult>("POST", $"/api/vpn/devices/{Uri.EscapeDataString(deviceId)}/heartbeat", null, ct);

    public Task<VpnDevice> CreateDeviceAsync(string name, string publicKey, string platform, CancellationToken ct = default) =>
        CallAsync<VpnDevice>("POST", "/api/vpn/devices", new { name, public_key = publicKey, platform }, ct);

    public Task DeleteDeviceAsync(string deviceId, CancellationToken ct = default) =>
        SendAsync("DELETE", $"/api/vpn/devices/{Uri.EscapeDataString(deviceId)}", null, ct);

    private async Task<SignInResult> SignInAsync(string path, object body, CancellationToken ct)
    {
        var reply = Json.Decode<SignInReply>(Ok(await http.SendAsync(Request("POST", path, body, null), ct)));
        if (reply.Challenge is { } challenge) return new SignInResult.NeedsTwoFactor(challenge);

        tokens.Save(new SessionTokens(
            reply.AccessToken ?? throw new JsonException("no access token"),
            reply.RefreshToken ?? throw new JsonException("no refresh token")));
        return new SignInResult.SignedIn();
    }

    private async Task<T> CallAsync<T>(string method, string path, object? body, CancellationToken ct) =>
        Json.Decode<T>(await SendAsync(method, path, body, ct));

    private async Task<string> SendAsync(string method, string path, object? body, CancellationToken ct)
    {
        var res = await http.SendAsync(Request(method, path, body, tokens.Load()), ct);
        if (res.Status == 401 && tokens.Load() is { } old)
        {
            var refresh = await http.SendAsync(
                Request("POST", "/api/auth/refresh", new { refresh_token = old.RefreshToken }, null), ct);
            if (refresh.Status is < 200 or >= 300)
            {
                tokens.Save(null);
                throw Error(res);
            }
            tokens.Save(Json.Decode<SessionTokens>(refresh.Body));
            res = await http.SendAsync(Request(method, path, body, tokens.Load()), ct);
        }
        return Ok(res);
    }

    private static HttpRequestData Request(string method, string path, object? body, SessionTokens? auth)
    {
        var headers = new Dictionary<string, string>();
        if (auth is not null) headers["Authorization"] = $"Bearer {auth.AccessToken}";
        return new HttpRequestData(method, path, headers, body is null ? null : Json.Encode(body));
    }

    private static string Ok(HttpResponseData res) => res.Status is >= 200 and < 300 ? res.Body : throw Error(res);

    /// <summary>The body's reason code and message, when it has them.</summary>
    private static ApiException Error(HttpResponseData res)
    {
        try
        {
            var body = Json.Decode<ErrorBody>(res.Body);
            return new ApiException(res.Status, body.Message ?? $"HTTP {res.Status}", body.Error);
        }
        catch (JsonException)
        {
            return new ApiException(res.Status, $"HTTP {res.Status}");
        }
    }
}
