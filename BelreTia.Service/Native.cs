/*
 * Declares the P/Invoke signatures and Win32 constants the service uses for the tunnel and driver
 * DLLs, service control manager, named pipes, tokens and interface lookup. Calls marked
 * SetLastError pair with LastError, which must run right after the failing call so the error code
 * is still the one it set.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace BelreTia.Service;

/// <summary>
/// Native entry points: P/Invoke into the tunnel and driver DLLs and the Win32 service,
/// pipe, token and interface APIs.
/// </summary>
internal static class Native
{
    // tunnel.dll ---------------------------------------------------------------------------

    [DllImport("tunnel.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool WireGuardTunnelService(string confFile);

    /// <summary>
    /// Both arrays are filled by the native side, so the caller must allocate them at the size the
    /// native code writes.
    /// </summary>
    [DllImport("tunnel.dll", ExactSpelling = true)]
    internal static extern void WireGuardGenerateKeypair(byte[] publicKey, byte[] privateKey);

    // wireguard.dll (driver control) -------------------------------------------------------

    [DllImport("wireguard.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern nint WireGuardOpenAdapter(string name);

    /// <summary>
    /// Releases a handle returned by WireGuardOpenAdapter.
    /// </summary>
    [DllImport("wireguard.dll", ExactSpelling = true)]
    internal static extern void WireGuardCloseAdapter(nint adapter);

    /// <summary>
    /// bytes is in/out: it passes the buffer size in and the size the native side reports out.
    /// ERROR_MORE_DATA is the error code for a buffer that is too small.
    /// </summary>
    [DllImport("wireguard.dll", ExactSpelling = true, SetLastError = true)]
    internal static extern bool WireGuardGetConfiguration(nint adapter, byte[] config, ref uint bytes);

    // advapi32 (service control) -----------------------------------------------------------

    [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern nint OpenSCManager(string? machine, string? database, uint access);

    /// <summary>
    /// Returns a zero handle on failure, with the cause available through LastError.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern nint CreateService(nint scm, string name, string display, uint access,
        uint type, uint start, uint error, string binaryPath, string? loadOrderGroup,
        nint tagId, string? dependencies, string? account, string? password);

    [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern nint OpenService(nint scm, string name, uint access);

    /// <summary>
    /// Used with SERVICE_CONFIG_SERVICE_SID_INFO as the level, so the struct passed must be
    /// SERVICE_SID_INFO.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", SetLastError = true)]
    internal static extern bool ChangeServiceConfig2(nint service, uint level, ref SERVICE_SID_INFO info);

    /// <summary>
    /// argc and argv give the service start arguments; a zero count and null pointer start it with
    /// none.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "StartServiceW", SetLastError = true)]
    internal static extern bool StartService(nint service, uint argc, nint argv);

    /// <summary>
    /// The status struct is filled even when the call fails, so its current state can still be
    /// checked.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool ControlService(nint service, uint control, out SERVICE_STATUS status);

    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool QueryServiceStatus(nint service, out SERVICE_STATUS status);

    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool DeleteService(nint service);

    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool CloseServiceHandle(nint handle);

    /// <summary>
    /// Reports the session ID of the process at the other end of a named pipe.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetNamedPipeClientSessionId(nint pipe, out uint sessionId);

    /// <summary>
    /// Follows the usual two-call pattern: a first call with too small a buffer reports the length
    /// needed in returnLength.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool GetTokenInformation(nint token, int infoClass, nint info, int length, out int returnLength);

    /// <summary>
    /// Returns its status code directly rather than through the last-error mechanism, so
    /// SetLastError is not set.
    /// </summary>
    [DllImport("iphlpapi.dll", CharSet = CharSet.Unicode)]
    internal static extern int ConvertInterfaceAliasToLuid(string alias, out ulong luid);

    internal const int ERROR_MORE_DATA = 234;

    internal const uint SC_MANAGER_ALL_ACCESS = 0xF003F;
    internal const uint SERVICE_ALL_ACCESS = 0xF01FF;
    internal const uint SERVICE_WIN32_OWN_PROCESS = 0x10;
    internal const uint SERVICE_DEMAND_START = 3;
    internal const uint SERVICE_ERROR_NORMAL = 1;
    internal const uint SERVICE_CONFIG_SERVICE_SID_INFO = 5;
    /// <summary>
    /// Sets the service SID type to unrestricted.
    /// </summary>
    internal const uint SERVICE_SID_TYPE_UNRESTRICTED = 1;
    internal const uint SERVICE_CONTROL_STOP = 1;
    internal const uint SERVICE_STOPPED = 1;
    internal const uint SERVICE_RUNNING = 4;
    /// <summary>
    /// These service error codes let callers tell an expected state (already gone, not running,
    /// pending deletion) from a real failure.
    /// </summary>
    internal const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
    internal const int ERROR_SERVICE_NOT_ACTIVE = 1062;
    internal const int ERROR_SERVICE_MARKED_FOR_DELETE = 1072;

    internal struct SERVICE_SID_INFO { public uint dwServiceSidType; }

    /// <summary>
    /// Seven 32-bit fields in the order of the native struct, filled by ControlService and
    /// QueryServiceStatus.
    /// </summary>
    internal struct SERVICE_STATUS
    {
        public uint dwServiceType;
        public uint dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
    }

    /// <summary>
    /// TOKEN_INFORMATION_CLASS value passed as infoClass to GetTokenInformation.
    /// </summary>
    internal const int TokenLogonSid = 28;

    /// <summary>
    /// Only meaningful straight after a call declared with SetLastError = true; any P/Invoke in
    /// between can overwrite the stored code.
    /// </summary>
    internal static Win32Exception LastError(string what) => new(Marshal.GetLastWin32Error(), what);
}
