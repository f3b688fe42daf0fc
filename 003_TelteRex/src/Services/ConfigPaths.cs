/*
 * Resolves where configuration files and settings live. When the install marker file sits beside
 * the executable, a per-version workspace under LocalApplicationData is created once and seeded.
 * Seeding takes the newest earlier release's configuration, or a legacy install's, then fills gaps
 * from the shipped defaults. Without the marker, configuration sits beside the executable and
 * settings go to LocalApplicationData\TelteRex. Dir is cached in _dir, so UseDiagnosticDirectory
 * has to run before the first Dir read.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace TelteRex.Services;

public static class ConfigPaths {
    private const string LegacyRegistryKey = "Software\\Modbus Simulation\\Modbus System Simulator";
    private const string LegacySetupAppName = "Modbus System Simulator";
    /// <summary>
    /// Lazy with the default thread-safe mode, so seeding runs at most once per process, on the
    /// first use of SettingsDirectory or Dir in an installed copy.
    /// </summary>
    private static readonly Lazy<string> InstalledRoot = new(InitializeWorkspace);
    /// <summary>
    /// Stays null until Dir or UseDiagnosticDirectory sets it.
    /// </summary>
    private static string? _dir;

    /// <summary>
    /// Checked again on every access; the result is not cached.
    /// </summary>
    internal static bool IsInstalled => File.Exists(Path.Combine(AppContext.BaseDirectory, "quavodor-install.ini"));

    internal static string SettingsDirectory => IsInstalled
        ? InstalledRoot.Value
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelteRex");

    /// <summary>
    /// Redirects only Dir; SettingsDirectory still points to the normal location.
    /// </summary>
    internal static void UseDiagnosticDirectory(string directory) {
        if (_dir != null) throw new InvalidOperationException("Configuration was already initialized before diagnostic isolation.");
        _dir = Path.GetFullPath(directory);
        Directory.CreateDirectory(_dir);
    }

    public static string Dir {
        get {
            if (_dir == null) {
                _dir = Path.Combine(IsInstalled ? InstalledRoot.Value : AppContext.BaseDirectory, "Configuration");
                Directory.CreateDirectory(_dir);
            }
            return _dir;
        }
    }

    public static string Get(string fileName) => Path.Combine(Dir, fileName);

    private static string InitializeWorkspace() {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string root = Path.Combine(local, "QuavoDor", "Releases");
        // Three version parts, for example 2.4.1, name the per-release folder.
        string version = typeof(ConfigPaths).Assembly.GetName().Version!.ToString(3);
        string target = Path.Combine(root, version);
        // An existing release folder is reused as it is and never seeded again.
        if (Directory.Exists(target)) return target;

        Directory.CreateDirectory(root);
        (string? path, Version? version) latest = Directory.EnumerateDirectories(root)
            .Select(path => { Version.TryParse(Path.GetFileName(path), out Version? parsed); return (path, parsed); })
            .Where(item => item.parsed is not null && item.parsed < Version.Parse(version) && Directory.Exists(Path.Combine(item.path, "Configuration")))
            .OrderByDescending(item => item.parsed)
            .FirstOrDefault();

        string? previous = latest.path is null
            ? LegacyConfigurations(local).FirstOrDefault(Directory.Exists)
            : Path.Combine(latest.path, "Configuration");
        string defaults = Path.Combine(AppContext.BaseDirectory, "Configuration");
        // With no earlier release, settings.json is taken from the non-installed SettingsDirectory
        // location.
        string settings = Path.Combine(latest.path ?? Path.Combine(local, "TelteRex"), "settings.json");
        return SeedWorkspace(target, defaults, previous, settings);
    }

    /// <summary>
    /// A lazy sequence, probed in order: registry CurrentUser then LocalMachine, each in the 32-bit
    /// then 64-bit view, then the per-user Programs folder, then ProgramFilesX86 and ProgramFiles.
    /// FirstOrDefault stops at the first folder that exists. InstallPath values that are not fully
    /// qualified are ignored.
    /// </summary>
    private static IEnumerable<string> LegacyConfigurations(string local) {
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 }) {
            using RegistryKey registry = RegistryKey.OpenBaseKey(hive, view);
            using RegistryKey? legacy = registry.OpenSubKey(LegacyRegistryKey);
            if (legacy?.GetValue("InstallPath") is string path && Path.IsPathFullyQualified(path)) yield return Path.Combine(path, "Configuration");
        }
        yield return Path.Combine(local, "Programs", LegacySetupAppName, "Configuration");
        foreach (Environment.SpecialFolder root in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
            yield return Path.Combine(Environment.GetFolderPath(root), LegacySetupAppName, "Configuration");
    }

    /// <summary>
    /// Everything is built in a uniquely named staging folder and then moved into place, so the
    /// target is either complete or absent. Previous files are copied before defaults, and CopyTree
    /// skips files that already exist, so previous files win and defaults only fill the gaps.
    /// </summary>
    internal static string SeedWorkspace(string target, string defaults, string? previous, string settings) {
        if (Directory.Exists(target)) return target;
        string staging = target + ".initializing-" + Guid.NewGuid().ToString("N");
        string configuration = Path.Combine(staging, "Configuration");
        Directory.CreateDirectory(configuration);
        try {
            if (previous is not null && Directory.Exists(previous)) CopyTree(previous, configuration, optional: true);
            CopyTree(defaults, configuration, optional: false);
            if (File.Exists(settings)) CopyFile(settings, Path.Combine(staging, "settings.json"), optional: true);
            // If another process created the target first, the move fails and that target is used.
            try { Directory.Move(staging, target); } catch (IOException) when (Directory.Exists(target)) { }
            return target;
        } finally {
            // Removes staging after a failure or a lost race; after a successful move it no longer
            // exists.
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        }
    }

    /// <summary>
    /// Skips reparse points at the root and below. Only optional copies turn IO and access errors
    /// into a warning. A failure while copying defaults propagates and stops the seeding.
    /// </summary>
    private static void CopyTree(string source, string destination, bool optional) {
        try {
            var directory = new DirectoryInfo(source);
            if (directory.Attributes.HasFlag(FileAttributes.ReparsePoint)) return;
            Directory.CreateDirectory(destination);
            foreach (FileSystemInfo item in directory.EnumerateFileSystemInfos()) {
                if (item.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                string target = Path.Combine(destination, item.Name);
                if (item is DirectoryInfo child) CopyTree(child.FullName, target, optional);
                else if (!File.Exists(target)) CopyFile(item.FullName, target, optional);
            }
        } catch (Exception ex) when (optional && ex is IOException or UnauthorizedAccessException) {
            Trace.TraceWarning("Could not import legacy configuration {0}: {1}", source, ex.Message);
        }
    }

    /// <summary>
    /// Resets attributes such as read-only on the copy. When an optional copy fails, any partial
    /// destination is removed.
    /// </summary>
    private static void CopyFile(string source, string destination, bool optional) {
        try {
            File.Copy(source, destination);
            File.SetAttributes(destination, FileAttributes.Normal);
        } catch (Exception ex) when (optional && ex is IOException or UnauthorizedAccessException) {
            if (File.Exists(destination)) File.Delete(destination);
            Trace.TraceWarning("Could not import {0}: {1}", source, ex.Message);
        }
    }
}
