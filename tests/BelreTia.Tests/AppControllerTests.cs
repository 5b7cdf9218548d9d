/*
 * Tests AppController over a FakeChannel that records each request sent and answers with its
 * Answer function. The cases check the command and fields each user action sends, how a status
 * answer is kept and announced through Changed, the sign-in link and callback with their PKCE
 * state, and what happens while the service cannot be reached.
 */
using BelreTia.Client;
using BelreTia.Core;

namespace BelreTia.Tests;

public class AppControllerTests
{
    readonly FakeChannel _channel = new();
    readonly AppController _app;

    public AppControllerTests() => _app = new AppController(_channel);

    [Fact]
    public async Task RefreshAsksForStatusAndKeepsTheAnswer()
    {
        var changed = 0;
        _app.Changed += () => changed++;
        _channel.Answer = _ => Responses.Of("connected");

        await _app.RefreshAsync();

        Assert.Equal("status", Assert.Single(_channel.Sent).Cmd);
        Assert.Equal("connected", _app.Last!.State.Kind);
        Assert.Equal(1, changed);
    }

    [Fact]
    public async Task SignInLinkAndCallbackSendTheCodeWithItsVerifierOnce()
    {
        var url = _app.SignInUrl(SignIn.Provider.GitHub);
        // State and challenge are cut out of the link's query, so the callback can echo the state
        // and the challenge can be checked against the verifier that is sent.
        var state = Uri.UnescapeDataString(url.Split("state=")[1].Split('&')[0]);
        var challenge = Uri.UnescapeDataString(url.Split("code_challenge=")[1]);
        Assert.StartsWith(SignIn.ApiBase + "/api/auth/mobile/github?app=vpn", url);

        // A forged state is refused, the real one is accepted once, and a replay is refused, so
        // exactly one signin request goes out.
        Assert.False(await _app.HandleCallbackAsync("belretia://auth/callback?code=abc&state=forged"));
        Assert.True(await _app.HandleCallbackAsync($"belretia://auth/callback?code=abc&state={Uri.EscapeDataString(state)}"));
        Assert.False(await _app.HandleCallbackAsync($"belretia://auth/callback?code=abc&state={Uri.EscapeDataString(state)}"));

        var sent = Assert.Single(_channel.Sent);
        Assert.Equal(("signin", "abc"), (sent.Cmd, sent.Code));
        Assert.Equal(challenge, Pkce.ChallengeFor(sent.Verifier!));
    }

    [Fact]
    public async Task TwoFactorSendsTheTrimmedCode()
    {
        await _app.SubmitTwoFactorAsync(" 123456 ");
        Assert.Equal(("twofactor", "123456"), (_channel.Sent[0].Cmd, _channel.Sent[0].Code));
    }

    [Fact]
    public async Task ToggleConnectsToTheLastPlaceOrTheDefaultAndDisconnectsWhenBusy()
    {
        // With no status answer yet, the toggle connects to "de". Later indexes skip the status
        // request that each RefreshAsync sends.
        await _app.ToggleAsync();
        Assert.Equal(("connect", "de"), (_channel.Sent[0].Cmd, _channel.Sent[0].Code));

        // A failed state with "nl" as the last location makes the toggle reconnect there, while
        // waiting_ready counts as busy and turns the toggle into a disconnect.
        _channel.Answer = _ => Responses.Of("failed", lastLocation: "nl");
        await _app.RefreshAsync();
        await _app.ToggleAsync();
        Assert.Equal(("connect", "nl"), (_channel.Sent[2].Cmd, _channel.Sent[2].Code));

        _channel.Answer = _ => Responses.Of("waiting_ready", lastLocation: "nl");
        await _app.RefreshAsync();
        await _app.ToggleAsync();
        Assert.Equal("disconnect", _channel.Sent[4].Cmd);
    }

    [Fact]
    public async Task EachActionSendsItsCommand()
    {
        await _app.ConnectAsync("fr");
        await _app.DisconnectAsync();
        await _app.RemoveDeviceAsync();
        await _app.SignOutAsync();
        await _app.SetKillSwitchAsync(true);

        Assert.Equal(["connect", "disconnect", "remove_device", "signout", "set_kill_switch"], _channel.Sent.Select(r => r.Cmd));
        Assert.Equal("fr", _channel.Sent[0].Code);
        Assert.True(_channel.Sent[4].On);
    }

    [Fact]
    public async Task AnUnavailableServiceKeepsTheLastAnswer()
    {
        _channel.Answer = _ => Responses.Of("connected");
        await _app.RefreshAsync();
        // The failing channel marks the service unavailable, but Last keeps the earlier connected
        // answer and Changed still fires once. The next good answer clears the flag.
        _channel.Answer = _ => throw new ServiceUnavailableException(new IOException());
        var changed = 0;
        _app.Changed += () => changed++;

        await _app.RefreshAsync();

        Assert.True(_app.ServiceUnavailable);
        Assert.Equal("connected", _app.Last!.State.Kind);
        Assert.Equal(1, changed);

        _channel.Answer = _ => Responses.Of("idle");
        await _app.RefreshAsync();
        Assert.False(_app.ServiceUnavailable);
    }
}
