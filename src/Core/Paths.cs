using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Spindle.Core;

/// <summary>Where Spindle keeps its database and log.</summary>
public static class Paths
{
    /// <summary>For testing only: a folder to use instead, so the check engine and test mode can be tried without writing under ProgramData or needing the service. Never set this for real use.</summary>
    public static string? DevDir
    {
        // An empty variable counts as unset, so the ProgramData folder is used.
        get { var d = System.Environment.GetEnvironmentVariable("SPINDLE_DATA_DIR"); return string.IsNullOrEmpty(d) ? null : d; }
    }

    public static string DataDir => DevDir ?? Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Spindle");

    public static string DbFile => Path.Combine(DataDir, "spindle.db");
    public static string LogFile => Path.Combine(DataDir, "spindle.log");

    /// <summary>Creates the data folder, and gives it a lock the program can still write to. The
    /// service is the only one that can put it in writing without that help, so the app has to be
    /// able to make its own readings afterwards: left with no write access, it failed to save and
    /// to log, and misreported every detection as an error.</summary>
    public static void EnsureDataDir()
    {
        var d = new DirectoryInfo(DataDir);
        if (!d.Exists) d.Create();
        try
        {
            // Everyone who can run the app already holds access to the drive, so this lets it work the database
            // without holding the service's privileges, without asking the service to answer for it.
            var acl = d.GetAccessControl();
            // Modify for the built-in Users group, inherited by subfolders and files, so the
            // database and log created inside later get it too.
            acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.Modify, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            // Changing the access list needs the right to do so; when that is refused, the catch
            // leaves the folder as it was.
            d.SetAccessControl(acl);
        }
        catch { /* if the lock cannot be changed, better to try with what is there than to stop */ }
    }

    /// <summary>Whether the app is running with the rights to read SATA and USB drives, which the
    /// service always has. Without them the app can only look at NVMe ones.</summary>
    public static bool Elevated
    {
        get
        {
            try
            {
                using var id = WindowsIdentity.GetCurrent();
                // Under UAC an administrator's unelevated token reports false here; any failure
                // also counts as not elevated.
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }
    }
}
