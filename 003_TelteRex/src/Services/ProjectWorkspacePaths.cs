/*
 * Tracks the loaded project or standalone test-plan file and derives from it the folders for
 * dialogs, plant-test evidence and analysis reports. ProjectPath takes precedence over
 * TestPlanPath. With neither set, a remembered folder from settings is used if CanRestoreDirectory
 * accepts it, else a lazily resolved default. The chosen folder and the application directory are
 * persisted together, so a later session can tell whether the folder came from this install.
 */
using System;
using System.IO;

namespace TelteRex.Services;

/// <summary>
/// Single owner of the working copy's filesystem identity.
/// </summary>
public sealed class ProjectWorkspacePaths
{
    private readonly ISettingsService? _settings;
    private readonly string _applicationDirectory;
    private readonly string _documentsDirectory;
    private readonly string _configurationDirectory;
    /// <summary>
    /// Cached on the first read of DefaultDirectory; if resolution throws, it stays null and is
    /// retried on the next read.
    /// </summary>
    private string? _defaultDirectory;

    public ProjectWorkspacePaths(ISettingsService? settings = null)
        : this(settings, AppContext.BaseDirectory,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "QuavoDor Projects"),
            ConfigPaths.Dir)
    {
    }

    public string ProjectPath { get; private set; } = string.Empty;

    public string TestPlanPath { get; private set; } = string.Empty;

    /// <summary>
    /// Both directories are made absolute so later comparisons don't depend on the current
    /// directory; without a configuration directory, a Configuration folder under the application
    /// directory is used.
    /// </summary>
    internal ProjectWorkspacePaths(ISettingsService? settings, string applicationDirectory, string documentsDirectory,
        string? configurationDirectory = null)
    {
        _settings = settings;
        _applicationDirectory = Path.GetFullPath(applicationDirectory);
        _documentsDirectory = Path.GetFullPath(documentsDirectory);
        _configurationDirectory = configurationDirectory ?? Path.Combine(_applicationDirectory, "Configuration");
    }

    public string DefaultDirectory => _defaultDirectory ??= ResolveDefaultDirectory();

    /// <summary>Loaded project file or standalone test-plan file location.</summary>
    public string ProjectDirectory
    {
        get
        {
            if (!string.IsNullOrEmpty(ProjectPath))
                return Path.GetDirectoryName(ProjectPath)!;
            if (!string.IsNullOrEmpty(TestPlanPath))
                return Path.GetDirectoryName(TestPlanPath)!;
            // A loaded project owns its evidence. Do not let a stale integration
            // directory from an earlier session redirect Plant Test exports.
            var remembered = _settings?.LastSystemIntegrationDirectory;
            // Falling back to DefaultDirectory can throw IOException when no candidate folder is
            // writable.
            return CanRestoreDirectory(remembered) ? Path.GetFullPath(remembered!) : DefaultDirectory;
        }
    }

    /// <summary>Folder to prefill in Save/Open dialogs.</summary>
    public string SaveDirectory
    {
        get
        {
            // The write probe creates the project folder if it is missing, so reading this
            // property can change the disk.
            return CanWriteDirectory(ProjectDirectory) ? ProjectDirectory : DefaultDirectory;
        }
    }

    public string EvidenceRoot => Path.Combine(ProjectDirectory, "Reports", "PlantTests");

    public string AnalysisRoot => Path.Combine(ProjectDirectory, "Reports", "PlantTestAnalysis");

    public string SuggestedTestPlanName
    {
        get
        {
            // Example: a project Line1.proj in C:\Work suggests "Line1" plus the test-plan
            // extension; with only a plan loaded, its own file name is kept.
            if (!string.IsNullOrEmpty(ProjectPath))
                return Path.GetFileNameWithoutExtension(ProjectPath) + ".modbustest";
            return string.IsNullOrEmpty(TestPlanPath) ? "PlantTest.modbustest" : Path.GetFileName(TestPlanPath);
        }
    }

    public void UseProject(string path)
    {
        ProjectPath = Path.GetFullPath(path);
        TestPlanPath = string.Empty;
        RememberDirectory(Path.GetDirectoryName(ProjectPath));
    }

    public void UseTestPlan(string path)
    {
        TestPlanPath = Path.GetFullPath(path);
        // Loading a plant-test program while a project is open must not retarget
        // the project's evidence folder. Only remember the plan's folder in the
        // absence of a project, where that IS the project location.
        if (string.IsNullOrEmpty(ProjectPath))
            RememberDirectory(Path.GetDirectoryName(TestPlanPath));
    }

    public void ClearProject()
    {
        // Settings are untouched, so ProjectDirectory then falls back to the last remembered
        // folder.
        ProjectPath = string.Empty;
        TestPlanPath = string.Empty;
    }

    public void RememberDirectory(string? path)
    {
        // Without a settings service nothing is remembered. Path.GetFullPath rejects null, so
        // callers must pass a real directory.
        if (_settings is null) return;
        _settings.LastSystemIntegrationDirectory = Path.GetFullPath(path!);
        _settings.LastSystemIntegrationApplicationDirectory = _applicationDirectory;
        _settings.SaveSettings();
    }

    public string PrepareEvidenceRoot()
    {
        var root = EvidenceRoot;
        // The probe also creates Reports\PlantTests, so a returned root already exists.
        if (!CanWriteDirectory(root))
            throw new IOException($"Cannot write Plant Test evidence to '{root}'. " +
                                  "Use Save project to save the portable project in a writable folder, " +
                                  "then start the test again.");
        return root;
    }

    private string ResolveDefaultDirectory()
    {
        // Preference order is Projects under the configuration directory, then the documents
        // folder; each check creates the folder if it can.
        var candidate = Path.Combine(_configurationDirectory, "Projects");
        if (CanWriteDirectory(candidate)) return candidate;
        if (CanWriteDirectory(_documentsDirectory)) return _documentsDirectory;
        throw new IOException($"Cannot create a project folder in '{candidate}' or '{_documentsDirectory}'. " +
                              "Choose a writable project location.");
    }

    private bool CanRestoreDirectory(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || !Directory.Exists(path))
            return false;

        var rememberedApplication = _settings?.LastSystemIntegrationApplicationDirectory;
        // When the application root was recorded, the folder is restored only for the same
        // install, compared case-insensitively and ignoring a trailing separator.
        if (!string.IsNullOrEmpty(rememberedApplication))
        {
            return string.Equals(Path.TrimEndingDirectorySeparator(rememberedApplication),
                Path.TrimEndingDirectorySeparator(_applicationDirectory), StringComparison.OrdinalIgnoreCase);
        }

        // Older settings did not record the application root. Only its own
        // managed project area is known to be machine-local.
        var restored = Path.GetFullPath(path);
        var managedRoot = _configurationDirectory;
        // Example: with the configuration directory at C:\App\Configuration,
        // D:\Old\Configuration\Projects is refused, while D:\Work is accepted.
        return IsWithin(restored, managedRoot) ||
               !Array.Exists(restored.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                   part => string.Equals(part, "Configuration", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Appending the separator before StartsWith keeps C:\AppX from counting as inside C:\App.
    /// </summary>
    private static bool IsWithin(string path, string parent)
        => string.Equals(Path.TrimEndingDirectorySeparator(path),
               Path.TrimEndingDirectorySeparator(parent), StringComparison.OrdinalIgnoreCase)
           || path.StartsWith(Path.TrimEndingDirectorySeparator(parent) + Path.DirectorySeparatorChar,
               StringComparison.OrdinalIgnoreCase);

    internal static bool CanWriteDirectory(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            // A random name avoids clashing with existing files, CreateNew never overwrites, and
            // DeleteOnClose removes the probe when the stream is disposed.
            var probe = Path.Combine(directory, $".quavodor-write-{Guid.NewGuid():N}.tmp");
            using var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, bufferSize: 1, FileOptions.DeleteOnClose);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }
}
