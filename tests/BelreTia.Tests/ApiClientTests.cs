/*
 * Drives ApiClient through a FakeHttp whose queued replies are handed out in order and whose sent
 * requests are recorded, with the token store seeded with an old pair. The cases cover one refresh
 * and retry after a 401, sign-out when the refresh is refused, error bodies read into
 * ApiException, and tokens kept only once any second factor is passed.
 */
using BelreTia.Core;

namespace BelreTia.Tests;

public class ApiClientTests
{
    readonly FakeHttp _http = new();
    readonly MemoryTokens _tokens = new() { Tokens = new SessionTokens("old-access", "old-refresh") };
    readonly ApiClient _api;

    public ApiClientTests() => _api = new ApiClient(_http, _tokens);

    const string StartBody = """{"status":"booting"}""";

    [Fact]
    public async Task AnExpiredTokenIsRefreshedOnceAndTheCallSentAgain()
    {
        // Three replies are used in turn: the start call is refused, the refresh answers with a
        // new pair, and the retried start succeeds.
        _http.Replies.Enqueue(new(401, ""));
        _http.Replies.Enqueue(new(200, """{"access_token":"new-access","refresh_token":"new-refresh"}"""));
        _http.Replies.Enqueue(new(200, StartBody));

        Assert.Equal("booting", (await _api.StartAsync("de")).Status);

        // The middle request is the refresh, sent with no Authorization header, and the retry
        // carries the new access token.
        Assert.Equal(["Bearer old-access", null, "Bearer new-access"], _http.Sent.Select(r => r.Headers.GetValueOrDefault("Authorization")));
        Assert.Contains("old-refresh", _http.Sent[1].Body);
        Assert.Equal(new SessionTokens("new-access", "new-refresh"), _tokens.Tokens);
    }

    [Fact]
    public async Task ARefusedRefreshSignsOut()
    {
        _http.Replies.Enqueue(new(401, """{"error":"token_expired","message":"expired"}"""));
        _http.Replies.Enqueue(new(401, """{"error":"refresh_used"}"""));

        var e = await Assert.ThrowsAsync<ApiException>(() => _api.StatusAsync());

        Assert.Equal(401, e.Status);
        Assert.False(_api.IsSignedIn);
        // Only two requests go out: once the refresh is refused, the original call is not sent
        // again.
        Assert.Equal(2, _http.Sent.Count);
    }

    [Fact]
    public async Task AnErrorBodyGivesTheReasonAndMessage()
    {
        _http.Replies.Enqueue(new(409, """{"error":"start_limit","message":"Too many starts"}"""));
        // A body that is not JSON still gives an ApiException with the status, but Reason stays
        // null.
        _http.Replies.Enqueue(new(502, "<html>bad gateway</html>"));

        var known = await Assert.ThrowsAsync<ApiException>(() => _api.StartAsync("de"));
        var bare = await Assert.ThrowsAsync<ApiException>(() => _api.DeleteDeviceAsync("d1"));

        Assert.Equal((409, "start_limit", "Too many starts"), (known.Status, known.Reason, known.Message));
        Assert.Equal((502, null), (bare.Status, bare.Reason));
    }

    [Fact]
    public async Task SignInKeepsTokensUnlessASecondFactorIsAsked()
    {
        _tokens.Tokens = null;
        _http.Replies.Enqueue(new(200, """{"challenge":"ch-1"}"""));
        _http.Replies.Enqueue(new(200, """{"access_token":"a","refresh_token":"r"}"""));

        // A challenge reply leaves the client signed out until TwoFactorAsync returns tokens.
        Assert.Equal(new SignInResult.NeedsTwoFactor("ch-1"), await _api.ExchangeAsync("code", "verifier"));
        Assert.False(_api.IsSignedIn);
        Assert.IsType<SignInResult.SignedIn>(await _api.TwoFactorAsync("ch-1", "123456"));
        Assert.Equal(new SessionTokens("a", "r"), _tokens.Tokens);

        _api.SignOut();
        Assert.False(_api.IsSignedIn);
    }
}
