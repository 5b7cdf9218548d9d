namespace BelreTia.Core;

/// <summary>A location's code, status, endpoint and ready run id at one moment.</summary>
public sealed record LocationSnapshot(
    string Code,
    LocationStatus Status,
    string? Endpoint,
    string? RunId)
{
    /// <summary>The endpoint is kept only while the location is Up.</summary>
    public static LocationSnapshot From(VpnLocation l) => new(
        l.Code,
        l.Status,
        l.Status == LocationStatus.Up ? l.Endpoint : null,
        l.ReadyRunId);
}
