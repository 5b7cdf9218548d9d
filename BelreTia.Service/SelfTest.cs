using System;
using System.Linq;
using System.Net.Http;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using BelreTia.Core;

namespace BelreTia.Service;

/// <summary>
/// Developer self-test, run as the service itself: <c>--selftest</c>.
///
/// Requires administrator rights. It brings a tunnel up briefly with the kill
/// switch on, then tears it down again.
///
///   * proves the service reaches the API through the PHYSICAL adapter while
///     the kill switch is on,
///   * proves the kill switch actually blocks other programs,
///   * proves the tunnel adapter and service are gone afterwards.
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// Static and never reset, so RunAsync is meant to run once per process.
    /// </summary>
    private static int _failures;

    private static void Check(string name, bool ok, string detail = "")
    {
        Console.WriteLine($"{(ok ? "PASS" : "FAIL")} {name}{(detail.Length > 0 ? " - " + detail : "")}");
        if (!ok) _failures++;
    }

    private static int Curl(string url)
    {
        // Exit code 0 means the request succeeded. "-m 5" caps each try at 5 s, so a blocked
        // request fails with a nonzero code instead of hanging. The body goes to NUL.
        using var process = Process.Start(new ProcessStartInfo("curl.exe", $"-s -m 5 -o NUL {url}") { UseShellExecute = false })!;
        process.WaitForExit();
        return process.ExitCode;
    }

    private static async Task<int?> ApiStatus(PhysicalHttp http)
    {
        // Any HTTP status counts as reachable. Null means the request threw.
        try { return (await http.SendAsync(new HttpRequestData("GET", "/", new Dictionary<string, string>(), null))).Status; }
        catch (Exception ex) { Console.WriteLine($"  api error: {ex.GetType().Name}: {ex.Message}"); return null; }
    }

    public static async Task<int> RunAsync()
    {
        var path = Environment.ProcessPath!;
        using var kill = new KillSwitch();
        var driver = new TunnelServiceDriver(path, Paths.Tunnel, kill);

        using var http = new PhysicalHttp(SignIn.ApiBase);

        try
        {
            // First, with nothing engaged: the address is cached for later.
            Check("api reachable before (fills the address cache)", (await ApiStatus(http)) != null);
            // The baseline that makes the "blocked" check below meaningful.
            Check("other program online before", Curl("https://1.1.1.1") == 0);

            // A real WireGuard tunnel through tunnel.dll.
            var keys = new TunnelDllKeys();
            // Private and public keys come from two different pairs, so the client and the stated
            // server do not belong together and no handshake is expected.
            var (clientPrivate, _) = keys.Generate();
            var (_, serverPublic) = keys.Generate();
            // 32 key bytes in Base64 are 44 characters: ceil(32 / 3) * 4 = 44.
            Check("tunnel.dll makes keys", clientPrivate.Length == 44 && serverPublic.Length == 44);

            var device = new DeviceRecord("selftest", clientPrivate, "10.200.0.2", "fd5a:d05a::2");
            var location = new VpnLocation("xx", "XX", "Test", "europe", "selftest.invalid", 51820,
                                           "up", serverPublic, "192.0.2.1", null, null);
            var plan = new TunnelPlan(
                WireGuardConfig.RenderWindows(device, location, ["9.9.9.9"], "192.0.2.1:51820"),
                "192.0.2.1", 51820, ["9.9.9.9"], KillSwitch: true);

            await driver.UpAsync(plan, CancellationToken.None);
            Check("tunnel up", Native.ConvertInterfaceAliasToLuid(TunnelServiceDriver.TunnelName, out _) == 0);
            Check("kill switch on", kill.Enabled);
            Check("handshake read via wireguard.dll (none yet)",
                  (await driver.LastHandshakeUnixAsync(CancellationToken.None)) == null);

            Check("other program blocked by the kill switch", Curl("https://1.1.1.1") != 0);
            // But the API answers on the physical adapter.
            var api = await ApiStatus(http);
            Check("service still reaches the API (physical adapter, cached address)",
                  api != null, $"status {api}");

            await driver.SetKillSwitchAsync(false, CancellationToken.None);
            Check("kill switch off", !kill.Enabled);
        }
        catch (Exception ex)
        {
            Check("no exception", false, ex.ToString());
        }
        finally
        {
            // Always tears down, even after a failed check or exception. A failure here is counted
            // as a check, not rethrown.
            try { await driver.DownAsync(CancellationToken.None); } catch (Exception ex) { Check("down", false, ex.Message); }
        }

        // These run after teardown whatever happened above.
        Check("tunnel adapter gone", Native.ConvertInterfaceAliasToLuid(TunnelServiceDriver.TunnelName, out _) != 0);
        Check("tunnel service gone",
              !System.ServiceProcess.ServiceController.GetServices().Any(s => s.ServiceName == TunnelServiceDriver.ServiceName));
        Check("other program online after", Curl("https://1.1.1.1") == 0);

        // Leave nothing behind.
        try { System.IO.Directory.Delete(Paths.Root, recursive: true); } catch (Exception) { }

        Console.WriteLine(_failures == 0 ? "SELFTEST OK" : $"SELFTEST FAILED ({_failures})");
        // 0 only if every check passed.
        return _failures == 0 ? 0 : 1;
    }
}
