/*
 * Runs NamedPipeChannel against a real named-pipe server on Pipe.Name. Each server task reads one
 * request line, answers or hangs up, and is awaited so that its failures surface in the test. Two
 * results are checked: a full round trip of one request and one reply, and a
 * ServiceUnavailableException both when no server exists and when the server reads but never
 * answers.
 */
using System.IO.Pipes;
using BelreTia.Client;
using BelreTia.Core;

namespace BelreTia.Tests;

public class NamedPipeChannelTests
{
    /// <summary>
    /// Byte mode and a single instance, so messages are framed only by Pipe's newline handling and
    /// one client at a time can connect.
    /// </summary>
    static NamedPipeServerStream Serve() =>
        new(Pipe.Name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    [Fact]
    public async Task SendsOneLineAndReadsOneLineBack()
    {
        await using var server = Serve();
        var serving = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            var request = Json.Decode<PipeRequest>((await Pipe.ReadLineAsync(server, default))!);
            // Sends the request's Code back as lastLocation so the client side can show that the
            // request arrived intact.
            await Pipe.WriteLineAsync(server, Json.Encode(Responses.Of("starting", lastLocation: request.Code)), default);
            return request;
        });

        var response = await new NamedPipeChannel().SendAsync(new PipeRequest("connect", Code: "nl"));

        Assert.Equal(("connect", "nl"), ((await serving).Cmd, (await serving).Code));
        Assert.Equal(("starting", "nl"), (response.State.Kind, response.LastLocation));
    }

    [Fact]
    public async Task NoServiceOrNoAnswerIsUnavailable()
    {
        // No server stream exists yet, so the connection attempt itself fails.
        await Assert.ThrowsAsync<ServiceUnavailableException>(() => new NamedPipeChannel().SendAsync(new("status")));

        await using var server = Serve();
        var serving = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            await Pipe.ReadLineAsync(server, default);
            // Hangs up after reading and never writes a reply.
            server.Disconnect();
        });
        await Assert.ThrowsAsync<ServiceUnavailableException>(() => new NamedPipeChannel().SendAsync(new("status")));
        await serving;
    }
}
