using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BelreTia.Core;

namespace BelreTia.Client
{
#pragma warning disable CA1416 // the client only runs on Windows
    /// <summary>
    /// One request, one response, then the connection is dropped. The client never calls back, so
    /// neither side can be made to wait on the other.
    /// </summary>
    public sealed class NamedPipeChannel : IServiceChannel
    {
        public async Task<PipeResponse> SendAsync(PipeRequest request, CancellationToken ct = default)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(
                    ".", Pipe.Name, PipeDirection.InOut, PipeOptions.Asynchronous);
                await pipe.ConnectAsync(timeout: 2_000, ct);
                // A pipe created before the service runs would be here already. Naming is not trust.
                if (OperatingSystem.IsWindows())
                {
                    if (!GetNamedPipeServerSessionId(pipe.SafePipeHandle.DangerousGetHandle(), out var serverSession) ||
                        serverSession != 0)
                        throw new IOException("the pipe does not belong to the belreTia service");
                }

                await Pipe.WriteLineAsync(pipe, Json.Encode(request), ct);
                var line = await Pipe.ReadLineAsync(pipe, ct)
                    ?? throw new IOException("service closed the pipe");
                return Json.Decode<PipeResponse>(line);
            }
            catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException or JsonException)
            {
                throw new ServiceUnavailableException(e);
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerSessionId(nint pipe, out uint sessionId);
    }
#pragma warning restore CA1416
}
