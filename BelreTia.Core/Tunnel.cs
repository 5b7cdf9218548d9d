namespace BelreTia.Core;

/// <summary>
/// How the service judges whether the tunnel is still carrying traffic: the age
/// of the last handshake.
/// </summary>
public static class TunnelHealth
{
    /// <summary>A last handshake older than this, in seconds, means the tunnel
    /// is broken.</summary>
    public const int MaxHandshakeAgeSeconds = 240;

    /// <summary>How long after start a first handshake may take before the
    /// tunnel counts as broken.</summary>
    public const int FirstHandshakeGraceSeconds = 30;

    /// <summary>How often the watchdog looks, in seconds.</summary>
    public const int CheckIntervalSeconds = 20;

    /// <summary>True when the last handshake is too old, or when none has
    /// happened within the grace period since start.</summary>
    public static bool IsBroken(double? lastHandshakeAgeSeconds, double secondsSinceStart) =>
        lastHandshakeAgeSeconds > MaxHandshakeAgeSeconds
        ||
        lastHandshakeAgeSeconds is null
            && secondsSinceStart > FirstHandshakeGraceSeconds;

    /// <summary>5s, 15s, 30s, 60s — flaky links should recover, but not hammer
    /// the server while they cannot.</summary>
    public static int BackoffSeconds(int attempt) =>
        new[] { 5, 15, 30, 60 }[Math.Clamp(attempt, 1, 4) - 1];
}

/// <summary>Brings the tunnel up and down and reports on it.</summary>
public interface ITunnelDriver
{
    Task UpAsync(TunnelPlan plan, CancellationToken ct);
    Task DownAsync(CancellationToken ct);
    /// <summary>
    /// If this null is passed to IsBroken as the age, the tunnel counts as broken only after 30
    /// seconds since start. Before that, a missing handshake is tolerated.
    /// </summary>
    Task<long?> LastHandshakeUnixAsync(CancellationToken ct);
    /// <summary>
    /// Passing false turns the kill switch off.
    /// </summary>
    Task SetKillSwitchAsync(bool on, CancellationToken ct);
}
