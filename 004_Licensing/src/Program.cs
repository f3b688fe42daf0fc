/*
 * Command-line entry point that reports license coverage through its exit code. `--release-date`
 * prints the built-in release date. `--setup-notice <version>` inspects the per-release activation
 * store under the current user's local AppData and returns that store's notice as the exit code.
 * Otherwise `<version> user|shared` checks the license key of the current user, or of every
 * Windows user profile, against that version. CheckProfiles walks the lazily produced directory
 * list from LicenseDirectories, so any exception raised while a profile is located or its hive is
 * loaded surfaces inside Main's catch and becomes exit code 2.
 */
using System;
using System.Text.Json;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using TelteRex.Licensing;

internal static class Program
{
    [DllImport("advapi32.dll", EntryPoint = "RegLoadAppKeyW", CharSet = CharSet.Unicode, SetLastError = false)]
    private static extern int RegLoadAppKey(string file, out SafeRegistryHandle handle, int access, int options, int reserved);

    /// <summary>
    /// Exit codes: 0 means covered (or the date was printed), 1 means a profile's license is
    /// outside coverage, and 2 means bad arguments, an unknown result or any failure.
    /// </summary>
    private static int Main(string[] args)
    {
        if (args is { Length: 1 } && args[0] == "--release-date")
        {
            // The invariant culture keeps the printed form exactly yyyy-MM-dd whatever the
            // machine's regional settings are.
            Console.WriteLine(LicenseReleaseInfo.CurrentReleaseDateUtc.ToString("yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture));
            return 0;
        }
        // Version.TryParse only gates the argument; the raw string, not a normalized Version, is
        // what gets compared against the license.
        if (args is { Length: 2 } && args[0] == "--setup-notice" && Version.TryParse(args[1], out _))
        {
            string release = args[1];
            try
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Machine binding is on and time-manipulation detection is off, so this tool never
                // reads or rewrites the time-tracking file.
                var validator = new LicenseValidator(
                    "MIIBCgKCAQEAs6MNw2tOCD+BlmEmQe5cGAgNX2s7tbB0d7uR3sNifr81lsIJeAps4gBUsN/7p4kJckiuMZ/T1qIFqsGY2pryS03ltYVTftBHmEQop4OXLZ8sQuFL7Y6dJwhDI6sLRH+F4X6UQwC9q7n9vXlP1LaL/6eRRjuqHgn4RUkD0A3Xm7GCK3i7mM3qs4Y27jDJdHHmpBb74Wl4o4lC4vhz9L7QvO37pd2IbCQS9eZqMin7z+GoRRJjvRujSaLJBw4X3CmrpHprmGMgOkTtbuS8mGvOvCV+FPNNsw31OvwAvjhdp9YYJY8A6kYyh3aCZpvEiFhtbfZL7+fIMQg0V2cxl/8DoQIDAQAB",
                    true, false);
                var store = new ReleaseActivationStore(ReleaseLicensePolicy.ReleaseKeyPath(root, release),
                    ReleaseLicensePolicy.KeyPath(root));
                // The callback validates each key against the requested release string and the
                // built-in release date, not against the running program's own version.
                store.Inspect(key => validator.Validate(key, release,
                    LicenseReleaseInfo.CurrentReleaseDateUtc), false, out var notice);
                return (int)notice;
            }
            catch
            {
                return 2;
            }
        }
        // The default mode requires exactly a parseable version followed by "user" or "shared";
        // anything else exits with 2 before any file or registry access.
        if (args.Length != 2 || !Version.TryParse(args[0], out _) ||
            args[1] is not ("user" or "shared")) return 2;
        try
        {
            var validator = new LicenseValidator(
                "MIIBCgKCAQEAs6MNw2tOCD+BlmEmQe5cGAgNX2s7tbB0d7uR3sNifr81lsIJeAps4gBUsN/7p4kJckiuMZ/T1qIFqsGY2pryS03ltYVTftBHmEQop4OXLZ8sQuFL7Y6dJwhDI6sLRH+F4X6UQwC9q7n9vXlP1LaL/6eRRjuqHgn4RUkD0A3Xm7GCK3i7mM3qs4Y27jDJdHHmpBb74Wl4o4lC4vhz9L7QvO37pd2IbCQS9eZqMin7z+GoRRJjvRujSaLJBw4X3CmrpHprmGMgOkTtbuS8mGvOvCV+FPNNsw31OvwAvjhdp9YYJY8A6kYyh3aCZpvEiFhtbfZL7+fIMQg0V2cxl/8DoQIDAQAB",
                true, false);
            // LicenseDirectories is an iterator, so its registry and hive work runs during
            // CheckProfiles' loop, and its IOExceptions are caught just below.
            return CheckProfiles(LicenseDirectories(args[1] == "shared"), args[0], validator);
        }
        catch (Exception)
        {
            return 2;
        }
    }

    /// <summary>
    /// Stops at the first profile that is outside coverage (1) or unknown (2); 0 only when every
    /// directory gives some other result. Stopping early also means later profiles' hives are never
    /// loaded.
    /// </summary>
    internal static int CheckProfiles(IEnumerable<string> directories, string version, LicenseValidator validator)
    {
        foreach (string directory in directories)
        {
            var coverage = ReleaseLicensePolicy.Inspect(ReleaseLicensePolicy.KeyPath(directory), version,
                LicenseReleaseInfo.CurrentReleaseDateUtc, validator, out _);
            if (coverage == UpdateCoverage.OutsideCoverage) return 1;
            if (coverage == UpdateCoverage.Unknown) return 2;
        }
        return 0;
    }

    private static IEnumerable<string> LicenseDirectories(bool shared)
    {
        // The current user's folder always comes first; in shared mode that user also appears in
        // ProfileList, so their key is checked a second time.
        string current = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); yield return current;
        if (!shared) yield break;
        using RegistryKey root = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList")
            ?? throw new IOException("Windows profiles unavailable.");
        foreach (string sid in root.GetSubKeyNames())
        {
            if (!sid.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase) &&
                !sid.StartsWith("S-1-12-1-", StringComparison.OrdinalIgnoreCase)) continue; // Users only, never service/system hives
            using RegistryKey? profile = root.OpenSubKey(sid);
            // A user profile without ProfileImagePath aborts the whole enumeration, so the run
            // exits with 2 instead of skipping that profile.
            string image = profile?.GetValue("ProfileImagePath") as string
                ?? throw new IOException();
            using RegistryKey? mounted = Registry.Users.OpenSubKey(sid);
            // A hive that is already mounted under HKEY_USERS is read in place; only unmounted
            // profiles have their NTUSER.DAT loaded from disk.
            if (mounted is not null) { yield return LocalAppData(mounted, image); continue; }
            // RegistryRead is the read-only access mask passed to RegLoadAppKey.
            const int RegistryRead = 0x20019;
            // Any nonzero status aborts the run. The using declarations below release the loaded
            // hive when the iterator moves to the next profile or the caller stops early.
            if (RegLoadAppKey(Path.Combine(image, "NTUSER.DAT"), out SafeRegistryHandle hive,
                    RegistryRead, 0, 0) != 0)
                throw new IOException("Profile unavailable.");
            using SafeRegistryHandle owner = hive;
            using RegistryKey loaded = RegistryKey.FromHandle(owner);
            yield return LocalAppData(loaded, image);
        }
    }

    /// <summary>
    /// Resolves a user's Local AppData path from that user's own hive. When the shell-folder value
    /// is absent, it falls back to the profile path plus AppData\Local.
    /// </summary>
    private static string LocalAppData(RegistryKey hive, string root)
    {
        using RegistryKey? folders = hive.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders");
        // The value is read unexpanded because expanding it would substitute the calling process's
        // environment, not the target user's.
        string value = folders?.GetValue("Local AppData", null,
            RegistryValueOptions.DoNotExpandEnvironmentNames) as string
            ?? Path.Combine(root, "AppData", "Local");
        value = value.Replace("%USERPROFILE%", root, StringComparison.OrdinalIgnoreCase)
            .Replace("%SystemDrive%", Path.GetPathRoot(root)?.TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase);
        // Any variable left unresolved, or a relative result, throws rather than letting the
        // caller read a path in the wrong place.
        if (value.Contains('%') || !Path.IsPathFullyQualified(value))
            throw new IOException();
        return value;
    }
}
