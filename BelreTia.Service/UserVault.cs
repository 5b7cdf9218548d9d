using System.Text;
using System.Text.Json.Serialization;
using BelreTia.Core;

namespace BelreTia.Service;

/// <summary>
/// Each user's session tokens, device record, kill-switch preference and last location, in a
/// folder per user SID under Paths.Users that only SYSTEM and Administrators can read. Saving null
/// forgets what a file held.
/// </summary>
internal sealed class UserVault : IUserVault
{
    private sealed record Prefs(
        [property: JsonPropertyName("kill_switch")] bool KillSwitch = false,
        [property: JsonPropertyName("last_location")] string? LastLocation = null);

    /// <summary>
    /// A single lock covers all users and files. Read and Write take it again inside SetKillSwitch
    /// and SetLastLocation, which Monitor allows because it is reentrant.
    /// </summary>
    private readonly object _lock = new();

    public ITokenStore Tokens(string userSid) => new TokenFile(this, userSid);

    public DeviceRecord? LoadDevice(string userSid) => Read<DeviceRecord>(userSid, "device.json");

    public void SaveDevice(string userSid, DeviceRecord device) => Write(userSid, "device.json", device);

    public bool KillSwitch(string userSid) => PrefsOf(userSid).KillSwitch;

    /// <summary>
    /// Holding the lock across read, change and write keeps a concurrent SetLastLocation from
    /// losing this change, and the reverse.
    /// </summary>
    public void SetKillSwitch(string userSid, bool on) { lock (_lock) Write(userSid, "prefs.json", PrefsOf(userSid) with { KillSwitch = on }); }

    public string? LastLocation(string userSid) => PrefsOf(userSid).LastLocation;

    public void SetLastLocation(string userSid, string code) { lock (_lock) Write(userSid, "prefs.json", PrefsOf(userSid) with { LastLocation = code }); }

    /// <summary>
    /// With no prefs file the defaults apply: kill switch off, no last location.
    /// </summary>
    private Prefs PrefsOf(string userSid) => Read<Prefs>(userSid, "prefs.json") ?? new Prefs();

    private T? Read<T>(string userSid, string name) where T : class
    {
        var path = FileOf(userSid, name);
        // A missing file gives null, not an error.
        lock (_lock) return File.Exists(path) ? Json.Decode<T>(File.ReadAllText(path)) : null;
    }

    private void Write<T>(string userSid, string name, T? value) where T : class
    {
        var path = FileOf(userSid, name);
        lock (_lock)
        {
            if (value is not null) Paths.WriteSystemOnlyFile(path, Encoding.UTF8.GetBytes(Json.Encode(value)));
            else if (File.Exists(path)) File.Delete(path);
        }
    }

    private static string FileOf(string userSid, string name) => Path.Combine(Paths.Users, userSid, name);

    private sealed class TokenFile(UserVault vault, string userSid) : ITokenStore
    {
        public SessionTokens? Load() => vault.Read<SessionTokens>(userSid, "tokens.json");

        public void Save(SessionTokens tokens) => vault.Write(userSid, "tokens.json", tokens);
    }
}
