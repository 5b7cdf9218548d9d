using System.Diagnostics;
using System.ServiceProcess;
using BelreTia.Core;

namespace BelreTia.Service;

/// <summary>
/// The exe's three ways in: <c>--selftest</c>; <c>/tunnel &lt;conf&gt;</c>, the WireGuard tunnel
/// service that TunnelServiceDriver registers as this same exe; otherwise the belreTia service.
/// </summary>
internal static class Program
{
    public static int Main(string[] args)
    {
        // An empty variable is ignored, so SignIn.ApiBase keeps its own value. This runs before
        // the switch, so the self-test and both services all use the override.
        if (Environment.GetEnvironmentVariable("BELRETIA_API_BASE") is { Length: > 0 } api) SignIn.ApiBase = api;

        switch (args)
        {
            case ["--selftest"]:
                return SelfTest.RunAsync().GetAwaiter().GetResult();
            // Matches only "/tunnel" followed by exactly one argument, the form
            // TunnelServiceDriver writes into the tunnel service's command line. The result
            // becomes the process exit code.
            case ["/tunnel", var conf]:
                return Native.WireGuardTunnelService(conf) ? 0 : 1;
            default:
                // Blocks until the service has stopped.
                ServiceBase.Run(new BelreTiaService());
                return 0;
        }
    }
}

/// <summary>
/// The Windows service: serves the pipe through VpnEngine, ticks the engine about once a second,
/// hands it each session's logoff, and brings everything down on stop. Its log is the
/// Application event log, under the service's name.
/// </summary>
internal sealed class BelreTiaService : ServiceBase
{
    private readonly CancellationTokenSource _stop = new();
    private KillSwitch? _kill;
    private PhysicalHttp? _http;
    private VpnEngine? _engine;

    public BelreTiaService()
    {
        ServiceName = "belretia";
        CanStop = true;
        CanShutdown = true;
        CanHandleSessionChangeEvent = true;
    }

    protected override void OnStart(string[] args)
    {
        _kill = new KillSwitch();
        _http = new PhysicalHttp(SignIn.ApiBase);
        var vault = new UserVault();
        _engine = new VpnEngine(new PhysicalApis(_http, vault), vault,
            new TunnelServiceDriver(Environment.ProcessPath!, Paths.Tunnel, _kill),
            new TunnelDllKeys(), () => DateTimeOffset.UtcNow, Environment.MachineName);

        // Not awaited: Logged catches every failure, and a cancellation after stop is not logged.
        _ = Logged("pipe server", () => new PipeServer(_engine, Log).RunAsync(_stop.Token));
        _ = Logged("ticks", TickAsync);
    }

    private async Task TickAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        // Cancelling _stop makes the wait throw, which ends the loop. A failed tick is logged and
        // the next tick still runs.
        while (await timer.WaitForNextTickAsync(_stop.Token))
        {
            try { await _engine!.TickAsync(_stop.Token); }
            catch (Exception ex) when (ex is not OperationCanceledException) { Log($"tick failed: {ex}"); }
        }
    }

    protected override void OnSessionChange(SessionChangeDescription change)
    {
        // Blocks the session-change callback until the engine has handled the logoff.
        if (change.Reason == SessionChangeReason.SessionLogoff)
            _engine?.OnLogoffAsync(change.SessionId).GetAwaiter().GetResult();
    }

    protected override void OnStop() => Shutdown();

    protected override void OnShutdown() => Shutdown();

    private void Shutdown()
    {
        // Cancel first so the pipe server and tick loop wind down. The finally disposes the kill
        // switch and HTTP client even if StopAllAsync throws.
        _stop.Cancel();
        try { _engine?.StopAllAsync().GetAwaiter().GetResult(); }
        finally
        {
            _kill?.Dispose();
            _http?.Dispose();
        }
    }

    private async Task Logged(string what, Func<Task> run)
    {
        try { await run(); }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception ex) { Log($"{what} stopped: {ex}"); }
    }

    private void Log(string message) => EventLog.WriteEntry(message, EventLogEntryType.Information);
}
