/*
 * Defines the lifecycle states a location can report, and converts raw status strings into them.
 */
namespace BelreTia.Core;

public enum LocationStatus
{
    Unknown,
    Off,
    Booting,
    Up,
    Stopping,
    Failed,
}

/// <summary>
/// Matching is exact and case-sensitive, so "Up" or " up" parse as Unknown.
/// </summary>
public static class LocationStatusParser
{
    /// <summary>Unknown strings map to Unknown.</summary>
    public static LocationStatus Parse(string raw) => raw switch
    {
        "off" => LocationStatus.Off,
        "booting" => LocationStatus.Booting,
        "up" => LocationStatus.Up,
        "stopping" => LocationStatus.Stopping,
        "failed" => LocationStatus.Failed,
        _ => LocationStatus.Unknown,
    };
}
