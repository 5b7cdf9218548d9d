/*
 * Test doubles and fixed response data for the client and core tests. FakeChannel records each
 * pipe request and answers through a replaceable function. FakeHttp records each request and hands
 * back queued replies in order. MemoryTokens keeps tokens in a settable property. Responses builds
 * pipe responses, locations and statuses with fixed defaults that tests can override per argument.
 */
using BelreTia.Client;
using BelreTia.Core;

namespace BelreTia.Tests;

/// <summary>Test doubles for the seams the program hands in: the pipe channel, the HTTP transport, the token store.</summary>
sealed class FakeChannel : IServiceChannel
{
    public List<PipeRequest> Sent { get; } = [];
    /// <summary>
    /// By default every request gets an "idle" response owned by "you"; tests swap this function to
    /// script other replies.
    /// </summary>
    public Func<PipeRequest, PipeResponse> Answer { get; set; } = _ => Responses.Of("idle");

    public Task<PipeResponse> SendAsync(PipeRequest request, CancellationToken ct = default)
    {
        Sent.Add(request);
        return Task.FromResult(Answer(request));
    }
}

sealed class FakeHttp : IHttpTransport
{
    public List<HttpRequestData> Sent { get; } = [];
    public Queue<HttpResponseData> Replies { get; } = new();

    public Task<HttpResponseData> SendAsync(HttpRequestData request, CancellationToken ct = default)
    {
        Sent.Add(request);
        // Dequeue throws InvalidOperationException once the queue is empty, so a test must enqueue
        // one reply for each request it expects.
        return Task.FromResult(Replies.Dequeue());
    }
}

sealed class MemoryTokens : ITokenStore
{
    public SessionTokens? Tokens { get; set; }
    public SessionTokens? Load() => Tokens;
    public void Save(SessionTokens tokens) => Tokens = tokens;
}

static class Responses
{
    public static PipeResponse Of(string kind, string? lastLocation = null, VpnStatus? status = null, string owner = "you") =>
        new(true, null, true, owner, new StateView(kind), null, null, status, null, false, false, lastLocation);

    public static VpnLocation Location(string code, string status = "up") =>
        new(code, code.ToUpperInvariant(), "City " + code, "europe", code + ".example", 51820, status,
            "c2VydmVyLWtleQ==", "192.0.2.7", null, "run-1");

    public static VpnStatus Status(bool entitled, string reason, params VpnLocation[] locations) =>
        new(entitled, reason, new VpnUsage(0, 10L << 30), new VpnLimits(5), [], locations, ["10.64.0.1"]);
}
