using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace BelreTia.Service;

internal static class Paths
{
    private static readonly SecurityIdentifier LocalSystem =
        new(WellKnownSidType.LocalSystemSid, null);
    private static readonly SecurityIdentifier Admins =
        new(WellKnownSidType.BuiltinAdministratorsSid, null);
    /// <summary>
    /// Guards _rootChecked, so concurrent first callers run the check once. Later calls return Root
    /// without touching the disk.
    /// </summary>
    private static readonly object RootLock = new();
    private static bool _rootChecked;

    // State lives under ProgramData, in a root directory owned by SYSTEM
    // (or Administrators) and readable by nobody else.
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "belreTia");
    /// <summary>
    /// Each access re-applies the SYSTEM/Administrators ACL to the subdirectory.
    /// </summary>
    public static string Tunnel => EnsureSystemOnlyDirectory(Path.Combine(SecureRoot(), "tunnel"));
    public static string Users => EnsureSystemOnlyDirectory(Path.Combine(SecureRoot(), "users"));

    /// <summary>
    /// Checked once per process: a reparse point or a directory owned by
    /// anyone other than SYSTEM or Administrators is removed, then the root
    /// is created if needed and given a non-inherited SYSTEM/Administrators
    /// ACL with SYSTEM as owner.
    /// </summary>
    public static string SecureRoot()
    {
        lock (RootLock)
        {
            if (_rootChecked) return Root;

            var info = new DirectoryInfo(Root);
            // An untrusted root is deleted rather than repaired, so nothing already inside it
            // survives.
            if (info.Exists && !Trusted(info))
            {
                // A reparse point is deleted without recursion, so only the link goes, not the
                // contents of its target.
                if (info.Attributes.HasFlag(FileAttributes.ReparsePoint)) info.Delete();
                else info.Delete(recursive: true);
                info.Refresh();
            }
            // Created with the protected ACL from the start, so it never holds ProgramData's
            // inherited permissions.
            if (!info.Exists) info.Create(SystemOnly());
            try
            {
                var security = SystemOnly();
                security.SetOwner(LocalSystem);
                info.SetAccessControl(security);
            }
            catch (InvalidOperationException)
            {
                // If SYSTEM cannot be made the owner, Administrators is.
                var security = SystemOnly();
                security.SetOwner(Admins);
                info.SetAccessControl(security);
            }
            _rootChecked = true;
            return Root;
        }
    }

    private static bool Trusted(DirectoryInfo info)
    {
        if (info.Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
        var owner = info.GetAccessControl().GetOwner(typeof(SecurityIdentifier));
        return owner == LocalSystem || owner == Admins;
    }

    private static DirectorySecurity SystemOnly()
    {
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { LocalSystem, Admins })
            security.AddAccessRule(new FileSystemAccessRule(
                sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        return security;
    }

    public static string EnsureSystemOnlyDirectory(string path)
    {
        var info = new DirectoryInfo(path);
        // A reparse point here is removed so the directory cannot lead somewhere else.
        if (info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            info.Delete();
            info.Refresh();
        }
        if (!info.Exists) info.Create(SystemOnly());
        else info.SetAccessControl(SystemOnly());
        return path;
    }

    /// <summary>
    /// Writes to a temporary file and moves it into place, inside a directory
    /// only SYSTEM and Administrators can access.
    /// </summary>
    public static void WriteSystemOnlyFile(string path, byte[] bytes)
    {
        EnsureSystemOnlyDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits in the same directory, so the move is a rename within the
        // volume.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, path, overwrite: true);
    }
}
