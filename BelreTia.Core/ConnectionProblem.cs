namespace BelreTia.Core;

/// <summary>Why a connection did not come up. A code FromRaw does not know
/// is not guessed at; it becomes Unknown.</summary>
public abstract record ConnectionProblem
{
    public sealed record Failed : ConnectionProblem;
    public sealed record Capacity : ConnectionProblem;
    public sealed record Budget : ConnectionProblem;
    public sealed record DeviceRemoved : ConnectionProblem;
    public sealed record Unknown : ConnectionProblem;

    public sealed record NotIncluded(string Reason) : ConnectionProblem;

    /// <summary>The raw code. For NotIncluded, its reason.</summary>
    public string Code => this switch
    {
        Failed => "failed", Capacity => "capacity", Budget => "budget",
        DeviceRemoved => "device_removed", NotIncluded x => x.Reason, _ => "unknown",
    };

    public static ConnectionProblem FromRaw(string raw) => raw switch
    {
        "failed" => new Failed(), "capacity" => new Capacity(), "budget" => new Budget(),
        "device_removed" => new DeviceRemoved(), _ => new Unknown(),
    };
}
