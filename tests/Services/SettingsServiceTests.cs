/*
 * Tests the settings file: values and selections saved through one service are read by a fresh
 * one, change events fire per compressor or for the count, and unreadable JSON leaves the
 * defaults.
 */
using TelteRex.Services;

namespace Tests.Services;

public class SettingsServiceTests
{
    /// <summary>
    /// The random directory is not created, so the first save has to create it for the reload to
    /// find the file.
    /// </summary>
    private static string NewPath() => Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "settings.json");

    [Fact]
    public void Saved_settings_and_compressor_selections_are_read_back_from_the_file()
    {
        var path = NewPath();
        var settings = new SettingsService(path) { IsDarkMode = true, Language = "DE" };
        settings.SaveCompressorSelection(new CompressorSelectionSettings { CompressorNumber = 2, SelectedModel = "TT300" });
        settings.SaveMonitorLayout(new MonitorLayoutProfileSettings { Name = "Loop" });
        // A layout with the same name replaces the earlier one, leaving one layout with 120 s.
        settings.SaveMonitorLayout(new MonitorLayoutProfileSettings { Name = "Loop", TimeWindowSeconds = 120 });

        // A new service over the same path reads only what was written to the file.
        var reloaded = new SettingsService(path);

        Assert.True(reloaded.IsDarkMode);
        Assert.Equal("DE", reloaded.Language);
        Assert.Equal("TT300", reloaded.GetCompressorSelection(2).SelectedModel);
        Assert.Equal(120, Assert.Single(reloaded.GetMonitorLayouts()).TimeWindowSeconds);
    }

    [Fact]
    public void A_saved_selection_refreshes_its_compressor_and_a_new_count_refreshes_all()
    {
        var settings = new SettingsService(NewPath());
        var changes = new List<CompressorWorkingConfigurationChangedEventArgs>();
        settings.CompressorWorkingConfigurationChanged += (_, e) => changes.Add(e);

        settings.SaveCompressorSelection(new CompressorSelectionSettings { CompressorNumber = 3 });
        settings.LiveCompressorCount = 4;
        // Setting the same count again must raise no second event.
        settings.LiveCompressorCount = 4;

        // A saved selection names its compressor without a count change, and a new count names no
        // compressor and sets the flag.
        Assert.Equal([(3, false), (null, true)], changes.Select(e => (e.CompressorNumber, e.CompressorCountChanged)));
    }

    [Fact]
    public void An_unreadable_file_leaves_the_defaults()
    {
        var path = NewPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Invalid JSON must not throw from the constructor.
        File.WriteAllText(path, "{ not json");

        var settings = new SettingsService(path);

        Assert.Equal("EN", settings.Language);
        Assert.True(settings.IsLeftMenuExpandedByDefault);
        Assert.Equal(1, settings.LiveCompressorCount);
    }
}
