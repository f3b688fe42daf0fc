/*
 * Keeps every setting in one SettingsData object that is loaded from a JSON file at construction
 * and written back whole. Property getters and setters go through that object; Set assigns and
 * raises PropertyChanged only when the value differs, and plain setters change memory alone until
 * SaveSettings runs. The compressor, connection and layout save methods update the object and
 * write the file at once. Keyed lists hold one entry per key, kept by Replace, and
 * CompressorWorkingConfigurationChanged tells listeners which compressor changed or that the count
 * changed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Settings kept in settings.json under ConfigPaths.SettingsDirectory. Setters change the values
/// in memory and raise PropertyChanged; SaveSettings writes the file and raises SettingsChanged.
/// </summary>
public sealed class SettingsService : ObservableObject, ISettingsService
{
    /// <summary>
    /// Shared by every save so the file is always written indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _path;
    /// <summary>
    /// Overwritten by LoadSettings in the constructor; the initializer only covers the time before
    /// that runs.
    /// </summary>
    private SettingsData _data = Defaults();

    public SettingsService() : this(Path.Combine(ConfigPaths.SettingsDirectory, "settings.json")) { }

    /// <summary>
    /// Loading runs in the constructor, so properties read the file's values from the first access.
    /// </summary>
    public SettingsService(string path)
    {
        _path = path;
        LoadSettings();
    }

    public event EventHandler? SettingsChanged;
    public event EventHandler<CompressorWorkingConfigurationChangedEventArgs>? CompressorWorkingConfigurationChanged;

    public bool IsDarkMode { get => _data.IsDarkMode; set => Set(_data.IsDarkMode, value, v => _data.IsDarkMode = v); }
    public string AccentColor { get => _data.AccentColor; set => Set(_data.AccentColor, value, v => _data.AccentColor = v); }
    public string AccentForegroundColor { get => _data.AccentForegroundColor; set => Set(_data.AccentForegroundColor, value, v => _data.AccentForegroundColor = v); }
    /// <summary>
    /// Set compares against the getter's effective value, so assigning true while the stored field
    /// is null counts as no change and leaves it null.
    /// </summary>
    public bool UseAutomaticAccentForegroundColor { get => _data.UseAutomaticAccentForegroundColor ?? true; set => Set(UseAutomaticAccentForegroundColor, value, v => _data.UseAutomaticAccentForegroundColor = v); }
    public bool IsLeftMenuExpandedByDefault { get => _data.IsLeftMenuExpandedByDefault ?? true; set => Set(IsLeftMenuExpandedByDefault, value, v => _data.IsLeftMenuExpandedByDefault = v); }
    public WindowPlacementSettings MainWindowPlacement { get => _data.MainWindowPlacement; set => Set(_data.MainWindowPlacement, value, v => _data.MainWindowPlacement = v); }
    public bool ShowNotifications { get => _data.ShowNotifications; set => Set(_data.ShowNotifications, value, v => _data.ShowNotifications = v); }
    public bool AutoStart { get => _data.AutoStart; set => Set(_data.AutoStart, value, v => _data.AutoStart = v); }
    public bool MinimizeToTray { get => _data.MinimizeToTray; set => Set(_data.MinimizeToTray, value, v => _data.MinimizeToTray = v); }
    public string WallpaperPath { get => _data.WallpaperPath; set => Set(_data.WallpaperPath, value, v => _data.WallpaperPath = v); }
    public double Transparency { get => _data.Transparency; set => Set(_data.Transparency, value, v => _data.Transparency = v); }
    public string Language { get => _data.Language; set => Set(_data.Language, value, v => _data.Language = v); }
    public bool AutoConnect { get => _data.AutoConnect; set => Set(_data.AutoConnect, value, v => _data.AutoConnect = v); }
    public bool MeteredConnection { get => _data.MeteredConnection; set => Set(_data.MeteredConnection, value, v => _data.MeteredConnection = v); }
    public bool TelemetryEnabled { get => _data.TelemetryEnabled; set => Set(_data.TelemetryEnabled, value, v => _data.TelemetryEnabled = v); }
    public bool LocationEnabled { get => _data.LocationEnabled; set => Set(_data.LocationEnabled, value, v => _data.LocationEnabled = v); }
    public bool CameraEnabled { get => _data.CameraEnabled; set => Set(_data.CameraEnabled, value, v => _data.CameraEnabled = v); }
    public bool MicrophoneEnabled { get => _data.MicrophoneEnabled; set => Set(_data.MicrophoneEnabled, value, v => _data.MicrophoneEnabled = v); }
    public bool AdvancedMode { get => _data.AdvancedMode; set => Set(_data.AdvancedMode, value, v => _data.AdvancedMode = v); }
    public string? LastPointConfigFilePath { get => _data.LastPointConfigFilePath; set => Set(_data.LastPointConfigFilePath, value, v => _data.LastPointConfigFilePath = v!); }
    public string? LastPointConfigDirectory { get => _data.LastPointConfigDirectory; set => Set(_data.LastPointConfigDirectory, value, v => _data.LastPointConfigDirectory = v!); }
    public string? LastSystemIntegrationDirectory { get => _data.LastSystemIntegrationDirectory; set => Set(_data.LastSystemIntegrationDirectory, value, v => _data.LastSystemIntegrationDirectory = v!); }
    public string? LastSystemIntegrationApplicationDirectory { get => _data.LastSystemIntegrationApplicationDirectory; set => Set(_data.LastSystemIntegrationApplicationDirectory, value, v => _data.LastSystemIntegrationApplicationDirectory = v!); }
    public int SelectedBehaviorSourceCompressorNumber { get => _data.SelectedBehaviorSourceCompressorNumber; set => Set(_data.SelectedBehaviorSourceCompressorNumber, value, v => _data.SelectedBehaviorSourceCompressorNumber = v); }

    /// <summary>
    /// A new count is announced to the compressor view model as a count change for every
    /// compressor.
    /// </summary>
    public int LiveCompressorCount
    {
        get => _data.LiveCompressorCount;
        set
        {
            // The event fires only when the count actually changes, because Set returns false for
            // an equal value.
            if (Set(_data.LiveCompressorCount, value, v => _data.LiveCompressorCount = v))
                CompressorWorkingConfigurationChanged?.Invoke(this, new CompressorWorkingConfigurationChangedEventArgs(compressorCountChanged: true));
        }
    }

    public void SaveSettings()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // SettingsChanged is raised only after the write succeeds, so handlers that reread the
        // file see the new content.
        File.WriteAllText(_path, JsonSerializer.Serialize(_data, JsonOptions));
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A missing or unreadable file leaves the defaults; values the file lacks keep their defaults.
    /// </summary>
    public void LoadSettings()
    {
        try
        {
            // A file holding JSON null deserializes to null and also falls back to defaults.
            _data = File.Exists(_path) ? JsonSerializer.Deserialize<SettingsData>(File.ReadAllText(_path)) ?? Defaults() : Defaults();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            _data = Defaults();
        }
        // These five reference values are refilled when the file stores them as null, so callers
        // never get null for them.
        var defaults = Defaults();
        _data.AccentColor ??= defaults.AccentColor;
        _data.AccentForegroundColor ??= defaults.AccentForegroundColor;
        _data.Language ??= defaults.Language;
        _data.WallpaperPath ??= defaults.WallpaperPath;
        _data.MainWindowPlacement ??= defaults.MainWindowPlacement;
        // An empty property name tells bindings that every property may have changed.
        OnPropertyChanged(string.Empty);
    }

    public void ResetToDefaults()
    {
        // A reset replaces the whole object and writes it straight to the file.
        _data = Defaults();
        OnPropertyChanged(string.Empty);
        SaveSettings();
    }

    /// <summary>
    /// A compressor without a stored entry gets a fresh object that is not added to the list until
    /// it is saved.
    /// </summary>
    public CompressorAccessCodeSettings GetCompressorAccessCodes(int compressorNumber) =>
        _data.CompressorAccessCodes?.FirstOrDefault(item => item.CompressorNumber == compressorNumber)
        ?? new CompressorAccessCodeSettings { CompressorNumber = compressorNumber };

    public void SaveCompressorAccessCodes(CompressorAccessCodeSettings settings)
    {
        // The file is written before the event, so listeners reading settings already find the
        // saved entry.
        _data.CompressorAccessCodes = Replace(_data.CompressorAccessCodes, settings, item => item.CompressorNumber == settings.CompressorNumber);
        SaveSettings();
        CompressorWorkingConfigurationChanged?.Invoke(this, new CompressorWorkingConfigurationChangedEventArgs(settings.CompressorNumber));
    }

    public CompressorSelectionSettings GetCompressorSelection(int compressorNumber) =>
        _data.CompressorSelections?.FirstOrDefault(item => item.CompressorNumber == compressorNumber)
        ?? new CompressorSelectionSettings { CompressorNumber = compressorNumber };

    /// <summary>
    /// Saving one compressor's selection commits that compressor only, so only its instance is
    /// refreshed.
    /// </summary>
    public void SaveCompressorSelection(CompressorSelectionSettings settings)
    {
        _data.CompressorSelections = Replace(_data.CompressorSelections, settings, item => item.CompressorNumber == settings.CompressorNumber);
        SaveSettings();
        CompressorWorkingConfigurationChanged?.Invoke(this, new CompressorWorkingConfigurationChangedEventArgs(settings.CompressorNumber));
    }

    /// <summary>
    /// The first read creates and stores a default instance in memory; it reaches the file with the
    /// next save.
    /// </summary>
    public ModbusConnectionSettings GetIoConnectionSettings() => _data.IoConnectionSettings ??= new ModbusConnectionSettings();

    public void SaveIoConnectionSettings(ModbusConnectionSettings settings)
    {
        _data.IoConnectionSettings = settings;
        SaveSettings();
    }

    public ModbusConnectionSettings GetCompressorConnectionSettings() => _data.CompressorConnectionSettings ??= new ModbusConnectionSettings();

    public void SaveCompressorConnectionSettings(ModbusConnectionSettings settings)
    {
        _data.CompressorConnectionSettings = settings;
        SaveSettings();
    }

    /// <summary>
    /// Returns the stored list itself, or a new empty list when none exists.
    /// </summary>
    public IReadOnlyList<MonitorLayoutProfileSettings> GetMonitorLayouts() => _data.MonitorLayouts ?? [];

    /// <summary>
    /// Layout names are the key: saving a layout under an existing name replaces it.
    /// </summary>
    public void SaveMonitorLayout(MonitorLayoutProfileSettings layout)
    {
        _data.MonitorLayouts = Replace(_data.MonitorLayouts, layout, item => item.Name == layout.Name);
        SaveSettings();
    }

    public void DeleteMonitorLayout(MonitorLayoutProfileSettings layout)
    {
        // Every layout with that name is removed, and the file is saved even when nothing matched.
        _data.MonitorLayouts?.RemoveAll(item => item.Name == layout.Name);
        SaveSettings();
    }

    /// <summary>
    /// Removes every entry with the same key, then appends the new one, so the saved item moves to
    /// the end; e.g. saving layout "B" in [A, B, C] gives [A, C, B].
    /// </summary>
    private static List<T> Replace<T>(List<T>? items, T item, Predicate<T> sameKey)
    {
        items ??= [];
        items.RemoveAll(sameKey);
        items.Add(item);
        return items;
    }

    /// <summary>
    /// CallerMemberName supplies the property name for the notification; the return value tells
    /// callers whether anything changed.
    /// </summary>
    private bool Set<T>(T current, T value, Action<T> assign, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(current, value)) return false;
        assign(value);
        OnPropertyChanged(name);
        return true;
    }

    /// <summary>
    /// Each call builds a new instance, so a reset or fallback never shares an object with earlier
    /// data.
    /// </summary>
    private static SettingsData Defaults() => new()
    {
        AccentColor = "#66D9EF",
        AccentForegroundColor = "#000000",
        UseAutomaticAccentForegroundColor = true,
        IsLeftMenuExpandedByDefault = true,
        MainWindowPlacement = new WindowPlacementSettings(),
        ShowNotifications = true,
        WallpaperPath = string.Empty,
        Transparency = 1,
        Language = "EN"
    };
}
