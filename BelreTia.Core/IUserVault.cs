namespace BelreTia.Core;

/// <summary>Per-user storage: tokens, device, kill switch and last location.</summary>
public interface IUserVault
{
    ITokenStore Tokens(string userSid);
    DeviceRecord? LoadDevice(string userSid);
    void SaveDevice(string userSid, DeviceRecord device);
    bool KillSwitch(string userSid);
    void SetKillSwitch(string userSid, bool on);
    string? LastLocation(string userSid);
    void SetLastLocation(string userSid, string code);
}
