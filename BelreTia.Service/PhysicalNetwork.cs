using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BelreTia.Core;

namespace BelreTia.Service;

/// <summary>
/// The engine's HTTP calls must reach the API over the PHYSICAL adapter even
/// while the kill switch is on. Each connection resolves the host (falling
/// back to the last good answer) and opens a socket steered with
/// IP_UNICAST_IF / IPV6_UNICAST_IF to a physical interface that has a
/// default gateway of the address's family.
/// </summary>
internal sealed class PhysicalHttp : IHttpTransport, IDisposable
{
    private readonly HttpClient _http;
    private readonly Uri _base;
    // Resolving may fail while the kill switch is engaged, so answers found
    // at other times are remembered.
    private readonly Dictionary<string, IPAddress[]> _lastGood = new();
    /// <summary>
    /// Both options share the same numeric value; the socket option level tells them apart.
    /// </summary>
    private const int IP_UNICAST_IF = 31;
    private const int IPV6_UNICAST_IF = 31;

    public PhysicalHttp(string apiBase)
    {
        _base = new Uri(apiBase);
        var handler = new SocketsHttpHandler
        {
            ConnectCallback = ConnectAsync,
            PooledConnectionLifetime = TimeSpan.FromSeconds(30),
            ConnectTimeout = TimeSpan.FromSeconds(8),
        };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"belretia-windows/{typeof(PhysicalHttp).Assembly.GetName().Version}");
    }

    public async Task<HttpResponseData> SendAsync(HttpRequestData request, CancellationToken ct = default)
    {
        using var msg = new HttpRequestMessage(new HttpMethod(request.Method), new Uri(_base, request.Path));
        foreach (var (name, value) in request.Headers)
            if (!name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                msg.Headers.TryAddWithoutValidation(name, value);
        if (request.Body != null)
            msg.Content = new StringContent(request.Body, Encoding.UTF8, "application/json");

        // Non-success statuses are returned, not thrown; callers read the status code.
        using var res = await _http.SendAsync(msg, ct);
        var text = await res.Content.ReadAsStringAsync(ct);
        return new HttpResponseData((int)res.StatusCode, text);
    }

    private async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext ctx, CancellationToken ct)
    {
        var host = ctx.DnsEndPoint.Host;
        IPAddress[] addresses;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // A 3-second cap on resolving, so a resolver cut off by the kill switch falls back to
            // the cache well within the 8-second connect timeout.
            cts.CancelAfter(TimeSpan.FromSeconds(3));
            addresses = await Dns.GetHostAddressesAsync(host, cts.Token);
            lock (_lastGood) _lastGood[host] = addresses;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            lock (_lastGood)
                addresses = _lastGood.GetValueOrDefault(host)
                            ?? throw new HttpRequestException($"cannot resolve {host}");
        }

        Exception? last = null;
        // IPv4 addresses are tried first. OrderBy is stable, so the resolver's order within each
        // family is kept.
        foreach (var ip in addresses.OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1))
        {
            var index = PhysicalInterfaceIndex(ip.AddressFamily);
            // Addresses of a family with no physical default gateway are skipped.
            if (index == null) continue;

            var socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                    socket.SetSocketOption(SocketOptionLevel.IP, (SocketOptionName)IP_UNICAST_IF,
                                           IPAddress.HostToNetworkOrder(index.Value));
                else
                    socket.SetSocketOption(SocketOptionLevel.IPv6, (SocketOptionName)IPV6_UNICAST_IF, index.Value);

                await socket.ConnectAsync(new IPEndPoint(ip, ctx.DnsEndPoint.Port), ct);
                // The stream owns the socket, so disposing the pooled connection closes it.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (Exception ex)
            {
                // A failed socket is disposed. Its error is kept as the inner exception if no
                // address works.
                socket.Dispose();
                last = ex;
            }
        }
        throw new HttpRequestException($"cannot reach {host} on the physical network", last);
    }

    /// <summary>
    /// The first interface that is up, is neither loopback nor a tunnel nor
    /// the VPN adapter, and has a default gateway of the family.
    /// </summary>
    private static int? PhysicalInterfaceIndex(AddressFamily family)
    {
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.OperationalStatus != OperationalStatus.Up
                || adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel
                || adapter.Name.Equals(TunnelServiceDriver.TunnelName, StringComparison.OrdinalIgnoreCase)
                || adapter.Description.Contains("WireGuard", StringComparison.OrdinalIgnoreCase))
                continue;

            var props = adapter.GetIPProperties();
            if (!props.GatewayAddresses.Any(g => g.Address.AddressFamily == family
                                                 && !g.Address.Equals(IPAddress.Any)
                                                 && !g.Address.Equals(IPAddress.IPv6Any)))
                continue;

            try
            {
                return family == AddressFamily.InterNetwork
                    ? props.GetIPv4Properties()?.Index
                    : props.GetIPv6Properties()?.Index;
            }
            catch (NetworkInformationException)
            {
                // Thrown when the adapter has no configuration for that family; the next adapter
                // is tried.
                continue;
            }
        }
        return null;
    }

    public void Dispose() => _http.Dispose();
}

internal sealed class PhysicalApis : IApiFactory
{
    private readonly PhysicalHttp _http;
    /// <summary>
    /// One ApiClient per user sid, created on first use and kept for the process lifetime. The lock
    /// covers concurrent pipe requests.
    /// </summary>
    private readonly Dictionary<string, ApiClient> _clients = new();
    private readonly IUserVault _vault;
    public PhysicalApis(PhysicalHttp http, IUserVault vault) { _http = http; _vault = vault; }

    public ApiClient For(string userSid)
    {
        lock (_clients)
            return _clients.TryGetValue(userSid, out var client)
                ? client
                : _clients[userSid] = new ApiClient(_http, _vault.Tokens(userSid));
    }
}

/// <summary>
/// Named pipe protocol: the client writes one line of JSON, the service
/// writes one line of JSON back, then the pipe is closed.
///
/// The caller's identity is taken from the pipe itself (the client's session
/// id) and from the client's token while impersonating it, never from the
/// request. Access is limited to SYSTEM and interactive users; network logons
/// are denied, and session 0 callers are refused.
/// </summary>
internal sealed class PipeServer
{
    private readonly VpnEngine _engine;
    private readonly Action<string> _log;

    public PipeServer(VpnEngine engine, Action<string> log) { _engine = engine; _log = log; }

    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // A fresh instance is created for each client, each with the same ACL. Several can be
            // connected while this loop waits for the next.
            var pipe = NamedPipeServerStreamAcl.Create(
                Core.Pipe.Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.WriteThrough,
                64 * 1024, 64 * 1024, Security());

            try { await pipe.WaitForConnectionAsync(ct); }
            catch { await pipe.DisposeAsync(); throw; } // else a cancelled wait would leave its instance open
            // ServeAsync catches the expected failure types itself; the task is never awaited.
            _ = Task.Run(() => ServeAsync(pipe, ct)); // served in the background while the next instance waits
        }
    }

    private static PipeSecurity Security()
    {
        var security = new PipeSecurity();
        // Nothing is inherited.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        // Interactive users only. Network logons stay out.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
        // Explicit deny entries are checked before allows, so a token in the NETWORK group is
        // refused even if it also matches an allow.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Deny));
        return security;
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using var _ = pipe;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Sixty seconds bounds the whole exchange: reading, handling and writing.
            timeout.CancelAfter(TimeSpan.FromSeconds(60));
            var line = await Core.Pipe.ReadLineAsync(pipe, timeout.Token);
            // A null line means the client closed without sending a full line.
            if (line == null) return;

            // Identification comes after the read, because a pipe client can only be impersonated
            // once data has been read from it.
            var caller = Identify(pipe);
            if (caller == null) return;

            PipeRequest? request;
            // Malformed JSON still produces a request, so the client gets a response instead of a
            // closed pipe.
            try { request = Json.Decode<PipeRequest>(line); } catch (JsonException) { request = null; }

            var response = await _engine.HandleAsync(request ?? new PipeRequest("?", null, null, null), caller, timeout.Token);
            await Core.Pipe.WriteLineAsync(pipe, Json.Encode(response), timeout.Token);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or InvalidDataException or UnauthorizedAccessException)
        {
            _log($"pipe client dropped: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// The session id comes from the pipe; the user sid and logon sid are
    /// read from the client's token while impersonating it.
    /// </summary>
    private static Caller? Identify(NamedPipeServerStream pipe)
    {
        // Session 0 (services) and unknown sessions are refused.
        if (!Native.GetNamedPipeClientSessionId(pipe.SafePipeHandle.DangerousGetHandle(), out var sessionId)
            || sessionId == 0) return null;

        string? user = null, logon = null;
        pipe.RunAsClient(() =>
        {
            // Query access is enough, since the token is only read.
            using var identity = WindowsIdentity.GetCurrent(desiredAccess: TokenAccessLevels.Query);
            user = identity.User?.Value;
            logon = LogonSid(identity.Token);
        });
        // Both sids are required. Without them no response is written and the pipe just closes.
        return user != null && logon != null
            ? new Caller(user, logon, (int)sessionId)
            : null;
    }

    private static string? LogonSid(IntPtr token)
    {
        // The first call with no buffer only reports the needed length; its failure is expected.
        Native.GetTokenInformation(token, Native.TokenLogonSid, IntPtr.Zero, 0, out var length);
        if (length <= 0) return null;
        var buffer = Marshal.AllocHGlobal(length);
        try
        {
            if (!Native.GetTokenInformation(token, Native.TokenLogonSid, buffer, length, out _)) return null;
            // TOKEN_GROUPS: a count, alignment padding, then one (sid, attributes) entry.
            if (Marshal.ReadInt32(buffer) < 1) return null;
            // The entry starts at IntPtr.Size because the 4-byte count is padded to pointer
            // alignment, for example at offset 8 on 64-bit. The sid is read before the buffer is
            // freed.
            return new SecurityIdentifier(Marshal.ReadIntPtr(buffer, IntPtr.Size)).Value;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }
}
