/*
 * Runs a WireGuard tunnel as a Windows service and reads its state back. UpAsync stops any
 * existing tunnel service, writes the plan's config to a system-only file, registers and starts a
 * service that runs exePath with /tunnel and that file, and then waits for the adapter named
 * TunnelName to appear. The active plan is kept in current so that SetKillSwitchAsync can apply
 * the filters again later. DownAsync reverses the steps: it disables the kill switch, stops and
 * deletes the service, and then removes the config. TunnelDllKeys produces base64 keypairs through
 * the same native layer.
 */
using System.Net;
using System.Runtime.InteropServices;
using BelreTia.Core;

namespace BelreTia.Service;

sealed class TunnelServiceDriver(string exePath, string tunnelDir, KillSwitch killSwitch) : ITunnelDriver
{
    public const string TunnelName = "rennevel", ServiceName = "WireGuardTunnel$rennevel";

    string ConfPath => Path.Combine(tunnelDir, "rennevel.conf");
    TunnelPlan? current;

    public async Task UpAsync(TunnelPlan plan, CancellationToken ct)
    {
        // This stops and deletes any leftover service first, because CreateService would otherwise
        // find the name taken. StopTunnelServiceAsync returns quietly when no service exists.
        await StopTunnelServiceAsync(ct);
        Paths.WriteSystemOnlyFile(ConfPath, System.Text.Encoding.UTF8.GetBytes(plan.Config));
        // On failure the config file is deleted and the exception is rethrown. The earlier tunnel
        // has already been stopped at this point, and current is left unchanged.
        try { await StartTunnelServiceAsync(ct); await WaitForAdapterAsync(ct); }
        catch { TryDelete(ConfPath); throw; }
        // current is set only after the adapter exists, because ApplyKillSwitch looks up the
        // adapter's LUID by its alias.
        current = plan;
        if (plan.KillSwitch) ApplyKillSwitch(plan);
        else killSwitch.Disable();
    }

    public async Task DownAsync(CancellationToken ct)
    {
        // current is cleared first, so a later SetKillSwitchAsync(true) finds no plan and does
        // nothing.
        current = null;
        killSwitch.Disable();
        await StopTunnelServiceAsync(ct);
        TryDelete(ConfPath);
    }

    // Off tears the filters down.
    public Task SetKillSwitchAsync(bool on, CancellationToken ct)
    {
        // Turning the switch on without an active plan is a no-op. There is no error.
        if (on && current is { } p) ApplyKillSwitch(p);
        if (!on) killSwitch.Disable();
        return Task.CompletedTask;
    }

    // Endpoint host may be a domain — the allow rule needs an address, so
    // resolve once here (before the block).
    void ApplyKillSwitch(TunnelPlan p)
    {
        if (Native.ConvertInterfaceAliasToLuid(TunnelName, out var luid) != 0)
            throw new InvalidOperationException("tunnel adapter not found");
        // An IP literal is used as given. A host name takes the first address DNS returns, and a
        // failed lookup throws before any filter is enabled.
        var ip = IPAddress.TryParse(p.EndpointHost, out var a) ? a : Dns.GetHostAddresses(p.EndpointHost)[0];
        killSwitch.Enable(new(luid, ip, (ushort)p.EndpointPort, exePath));
    }

    public Task<long?> LastHandshakeUnixAsync(CancellationToken ct)
    {
        // A zero handle means the adapter could not be opened, so the handshake is reported as
        // unknown (null).
        var h = Native.WireGuardOpenAdapter(TunnelName);
        if (h == 0) return Task.FromResult<long?>(null);
        try
        {
            uint size = 4096;
            // There are at most four attempts, and each retry grows the buffer to the size the
            // call reported or to double the current size, whichever is larger. For example, with
            // 4096 bytes and 5000 needed, the next try uses 8192. With 10000 needed, it uses
            // 10000. Any error other than ERROR_MORE_DATA ends the loop with null.
            for (int i = 0; i < 4; i++)
            {
                var buf = new byte[size];
                uint needed = size;
                if (Native.WireGuardGetConfiguration(h, buf, ref needed))
                    return Task.FromResult(WireGuardNt.LastHandshake(buf.AsSpan(0, (int)Math.Min(needed, size))));
                if (Marshal.GetLastWin32Error() != Native.ERROR_MORE_DATA) break;
                size = Math.Max(needed, size * 2);
            }
            return Task.FromResult<long?>(null);
        }
        finally { Native.WireGuardCloseAdapter(h); }
    }

    /// <summary>
    /// This is the dependency list in CreateService's format: names separated by nulls and ended by
    /// an extra null. The service depends on Nsi and TcpIp.
    /// </summary>
    const string Deps = "Nsi\0TcpIp\0\0";

    async Task StartTunnelServiceAsync(CancellationToken ct)
    {
        var scm = Native.OpenSCManager(null, null, Native.SC_MANAGER_ALL_ACCESS);
        if (scm == IntPtr.Zero) throw Native.LastError("OpenSCManager");
        try
        {
            string bin = $"\"{exePath}\" /tunnel \"{ConfPath}\"";
            var svc = IntPtr.Zero;
            // A service marked for delete blocks re-creation. The loop retries for up to 20 × 250
            // ms, about 5 s, before the timeout below.
            for (int i = 0; i < 20 && svc == IntPtr.Zero; i++)
            {
                svc = Native.CreateService(scm, ServiceName, "belreTia tunnel", Native.SERVICE_ALL_ACCESS,
                    Native.SERVICE_WIN32_OWN_PROCESS, Native.SERVICE_DEMAND_START, Native.SERVICE_ERROR_NORMAL,
                    bin, null, 0, Deps, null, null);
                if (svc != IntPtr.Zero) break;
                if (Marshal.GetLastWin32Error() != Native.ERROR_SERVICE_MARKED_FOR_DELETE)
                    throw Native.LastError("CreateService");
                await Task.Delay(250, ct); // still winding down from a previous tunnel
            }
            if (svc == IntPtr.Zero) throw new TimeoutException("tunnel service still marked for delete");
            try
            {
                // The unrestricted service SID is set before StartService so that it takes effect
                // for the process being started.
                var info = new Native.SERVICE_SID_INFO { dwServiceSidType = Native.SERVICE_SID_TYPE_UNRESTRICTED };
                if (!Native.ChangeServiceConfig2(svc, Native.SERVICE_CONFIG_SERVICE_SID_INFO, ref info))
                    throw Native.LastError("ChangeServiceConfig2");
                if (!Native.StartService(svc, 0, 0)) throw Native.LastError("StartService");
                // If the service stops or times out here, the catch deletes the half-created
                // service so that the next UpAsync can create it again.
                await WaitForStateAsync(svc, Native.SERVICE_RUNNING, TimeSpan.FromSeconds(30), ct);
            }
            catch { Native.DeleteService(svc); throw; }
            finally { Native.CloseServiceHandle(svc); }
        }
        finally { Native.CloseServiceHandle(scm); }
    }

    static async Task StopTunnelServiceAsync(CancellationToken ct)
    {
        var scm = Native.OpenSCManager(null, null, Native.SC_MANAGER_ALL_ACCESS);
        if (scm == IntPtr.Zero) throw Native.LastError("OpenSCManager");
        try
        {
            var svc = Native.OpenService(scm, ServiceName, Native.SERVICE_ALL_ACCESS);
            if (svc == IntPtr.Zero)
            {
                if (Marshal.GetLastWin32Error() == Native.ERROR_SERVICE_DOES_NOT_EXIST) return;
                throw Native.LastError("OpenService");
            }
            try
            {
                // A service that is already stopped is accepted, so that deletion still goes
                // ahead.
                if (!Native.ControlService(svc, Native.SERVICE_CONTROL_STOP, out _)
                    && Marshal.GetLastWin32Error() != Native.ERROR_SERVICE_NOT_ACTIVE)
                    throw Native.LastError("ControlService");
                await WaitForStateAsync(svc, Native.SERVICE_STOPPED, TimeSpan.FromSeconds(15), ct);
                // After deletion, the loop polls for up to 100 × 100 ms, about 10 s, for the
                // adapter to vanish. It continues without error if the adapter is still present.
                Native.DeleteService(svc);

                // The adapter can outlive the service briefly; wait for it to go.
                for (int i = 0; i < 100 && Native.ConvertInterfaceAliasToLuid(TunnelName, out _) == 0; i++)
                    await Task.Delay(100, ct);
            }
            finally { Native.CloseServiceHandle(svc); }
        }
        finally { Native.CloseServiceHandle(scm); }
    }

    static async Task WaitForStateAsync(IntPtr svc, uint state, TimeSpan timeout, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            if (!Native.QueryServiceStatus(svc, out var st)) throw Native.LastError("QueryServiceStatus");
            if (st.dwCurrentState == state) return;
            // When waiting for RUNNING, a STOPPED state fails at once with the service's exit
            // codes instead of waiting out the timeout.
            if (state == Native.SERVICE_RUNNING && st.dwCurrentState == Native.SERVICE_STOPPED)
                throw new InvalidOperationException($"tunnel service stopped (exit {st.dwWin32ExitCode}/{st.dwServiceSpecificExitCode})");
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"tunnel service did not reach state {state}");
            await Task.Delay(100, ct);
        }
    }

    async Task WaitForAdapterAsync(CancellationToken ct)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < deadline)
        {
            if (Native.ConvertInterfaceAliasToLuid(TunnelName, out _) == 0) return;
            await Task.Delay(100, ct);
        }
        throw new TimeoutException("tunnel adapter did not appear");
    }

    /// <summary>
    /// Only IO and access errors are swallowed. A missing file does not throw from File.Delete.
    /// </summary>
    static void TryDelete(string path) { try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
}

sealed class TunnelDllKeys : IKeyGenerator
{
    /// <summary>
    /// The native call fills both 32-byte buffers. The private key buffer is zeroed once it has
    /// been encoded, even if encoding throws.
    /// </summary>
    public (string PrivateKey, string PublicKey) Generate()
    {
        var pub = new byte[32];
        var priv = new byte[32];
        Native.WireGuardGenerateKeypair(pub, priv);
        try { return (Convert.ToBase64String(priv), Convert.ToBase64String(pub)); }
        finally { Array.Clear(priv); }
    }
}
