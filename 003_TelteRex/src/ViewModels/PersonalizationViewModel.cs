/*
 * Holds the state of a personalization screen (dark mode, accent color and its foreground,
 * wallpaper, language and default menu expansion) and writes each change through to
 * ISettingsService, saving immediately. The constructor loads stored values while _isInitializing
 * is set, so the generated change hooks skip writing them back. The accent foreground is either
 * derived from the accent by ColorContrastHelper in automatic mode or taken from an explicit
 * choice. Commands mostly just assign properties and rely on those hooks to persist.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using System.Collections.ObjectModel;
using System.Linq;
using TelteRex.Services;

namespace TelteRex.ViewModels
{
    /// <summary>
    /// Pairs a selectable foreground color with the color used to draw its preview; the two options
    /// in the constructor preview each color against its opposite, e.g. "#FFFFFF" against
    /// "#242424".
    /// </summary>
    public sealed class AccentForegroundColorOption
    {
        public AccentForegroundColorOption(string colorHex, string previewForegroundColor)
        {
            ColorHex = colorHex;
            PreviewForegroundColor = previewForegroundColor;
        }

        public string ColorHex { get; }

        public string PreviewForegroundColor { get; }
    }

    public partial class PersonalizationViewModel : ViewModelBase
    {
        private readonly ISettingsService _settingsService;
        private readonly ILocalizationService _localizationService;
        /// <summary>
        /// True only while the constructor assigns loaded values; every change hook returns early
        /// while it is set, so loading neither saves settings nor re-applies state.
        /// </summary>
        private bool _isInitializing = true;
        /// <summary>
        /// Also the accent that ResetTheme restores, which is why it sits inside the palette below.
        /// </summary>
        private const string WebsiteAccentColor = "#66D9EF";

        [ObservableProperty]
        private bool _isDarkMode;

        [ObservableProperty]
        private bool _useAutomaticAccentForegroundColor = true;

        /// <summary>
        /// Not loaded from settings; only OnIsDarkModeChanged and ResetTheme change it, and no hook
        /// persists it.
        /// </summary>
        [ObservableProperty]
        private string _selectedTheme = "Windows (Light)";

        [ObservableProperty]
        private string _selectedAccentColor;

        [ObservableProperty]
        private string _selectedAccentForegroundColor;

        [ObservableProperty]
        private string _wallpaperPath;

        [ObservableProperty]
        private ObservableCollection<string> _accentColors;

        [ObservableProperty]
        private ObservableCollection<AccentForegroundColorOption> _accentForegroundColors;

        [ObservableProperty]
        private ObservableCollection<string> _themes;

        [ObservableProperty]
        private ObservableCollection<LanguageOption> _languages = new();

        [ObservableProperty]
        private LanguageOption _selectedLanguage;

        [ObservableProperty]
        private bool _isLeftMenuExpandedByDefault = true;

        public PersonalizationViewModel(ISettingsService settingsService, ILocalizationService localizationService)
        {
            _settingsService = settingsService;
            _localizationService = localizationService;
            Title = "Personalization";

            AccentColors = new ObservableCollection<string>
            {
                "#FFB900", "#FF8C00", "#F7630C", "#CA5010", "#DA3B01", "#EF6950",
                "#D13438", "#FF4B4B", "#E74856", "#E81123", "#EA005E", "#C30052",
                "#E3008C", "#BF0077", "#C239B3", "#9A0089", WebsiteAccentColor,
                "#0078D4", "#0063B1", "#8E8CD8", "#6B69D6", "#8764B8", "#744DA9", "#B146C2", "#881798",
                "#0099BC", "#2D7D9A", "#00B7C3", "#038387", "#00B294", "#018574", "#00CC6A", "#10893E",
                "#7A7574", "#5D5A58", "#68768A", "#515C6B", "#567C73", "#486860", "#498205", "#107C10", "#767676", "#4C4A48", "#69797E", "#4A5459", "#647C64", "#525E54", "#847545", "#7E735F"
            };

            AccentForegroundColors = new ObservableCollection<AccentForegroundColorOption>
            {
                new("#FFFFFF", "#242424"),
                new("#000000", "#FFFFFF")
            };

            Themes = new ObservableCollection<string>
            {
                "Windows (Light)",
                "Windows (Dark)",
                "Contrast",
                "Custom"
            };

            Languages = new ObservableCollection<LanguageOption>(_localizationService.Languages);
            IsDarkMode = _settingsService.IsDarkMode;
            SelectedAccentColor = _settingsService.AccentColor;
            UseAutomaticAccentForegroundColor = _settingsService.UseAutomaticAccentForegroundColor;
            // In automatic mode the stored foreground is ignored and recomputed from the loaded
            // accent.
            SelectedAccentForegroundColor = UseAutomaticAccentForegroundColor
                ? Helpers.ColorContrastHelper.GetReadableForegroundColorHex(SelectedAccentColor)
                : _settingsService.AccentForegroundColor;
            WallpaperPath = _settingsService.WallpaperPath;
            IsLeftMenuExpandedByDefault = _settingsService.IsLeftMenuExpandedByDefault;
            // Codes match case-insensitively; an unknown stored code falls back to the default
            // language.
            SelectedLanguage = Languages.FirstOrDefault(l => string.Equals(l.Code, _settingsService.Language, System.StringComparison.OrdinalIgnoreCase)) ?? _localizationService.DefaultLanguage;
            // Applied directly because OnSelectedLanguageChanged is suppressed during
            // initialization.
            _localizationService.ApplyLanguage(SelectedLanguage ?? _localizationService.DefaultLanguage);
            // Must stay last so none of the assignments above trigger saves.
            _isInitializing = false;
        }

        partial void OnIsDarkModeChanged(bool value)
        {
            if (_isInitializing) return;

            _settingsService.IsDarkMode = value;
            _settingsService.SaveSettings();

            SelectedTheme = value ? "Windows (Dark)" : "Windows (Light)";
        }

        partial void OnSelectedAccentColorChanged(string value)
        {
            if (_isInitializing) return;

            // Assigning the derived foreground fires its own hook, which saves it before the
            // accent itself is saved below.
            if (UseAutomaticAccentForegroundColor)
            {
                SelectedAccentForegroundColor = Helpers.ColorContrastHelper.GetReadableForegroundColorHex(value);
            }

            _settingsService.AccentColor = value;
            _settingsService.SaveSettings();
        }

        partial void OnSelectedAccentForegroundColorChanged(string value)
        {
            if (_isInitializing) return;

            _settingsService.AccentForegroundColor = value;
            _settingsService.SaveSettings();
        }

        partial void OnUseAutomaticAccentForegroundColorChanged(bool value)
        {
            if (_isInitializing) return;

            // Turning automatic mode off keeps the current foreground; turning it on recomputes
            // it, which saves through the foreground hook before the save below.
            _settingsService.UseAutomaticAccentForegroundColor = value;

            if (value)
            {
                SelectedAccentForegroundColor = Helpers.ColorContrastHelper.GetReadableForegroundColorHex(SelectedAccentColor);
            }

            _settingsService.SaveSettings();
        }

        [RelayCommand]
        private void SetLightMode()
        {
            IsDarkMode = false;
        }

        [RelayCommand]
        private void SetDarkMode()
        {
            IsDarkMode = true;
        }

        [RelayCommand]
        private void SelectAccentColor(string color)
        {
            SelectedAccentColor = color;
        }

        [RelayCommand]
        private void SelectAccentForegroundColor(string color)
        {
            // Switched off first so later accent changes stop overwriting the chosen color.
            UseAutomaticAccentForegroundColor = false;
            SelectedAccentForegroundColor = color;
        }

        [RelayCommand]
        private void BrowseWallpaper()
        {
            WallpaperPath = @"C:\Windows\Web\Wallpaper\Theme1\img1.jpg";
            // WallpaperPath has no change hook, so it is written and saved here explicitly.
            _settingsService.WallpaperPath = WallpaperPath;
            _settingsService.SaveSettings();
        }

        [RelayCommand]
        private void ResetTheme()
        {
            // Each assignment saves through its hook only if the value actually changes, so a
            // reset can cause several separate saves.
            IsDarkMode = false;
            UseAutomaticAccentForegroundColor = true;
            SelectedAccentColor = WebsiteAccentColor;
            // Set explicitly because the accent and automatic-mode hooks do not fire when their
            // values are already the reset values.
            SelectedAccentForegroundColor = Helpers.ColorContrastHelper.GetReadableForegroundColorHex(SelectedAccentColor);
            SelectedTheme = "Windows (Light)";
            // If DefaultLanguage is null, the language hook returns without applying or saving
            // anything.
            SelectedLanguage = _localizationService.DefaultLanguage;
            IsLeftMenuExpandedByDefault = true;
        }

        partial void OnSelectedLanguageChanged(LanguageOption value)
        {
            // A null selection is ignored, leaving the applied language and stored code unchanged.
            if (_isInitializing || value is null)
            {
                return;
            }

            _localizationService.ApplyLanguage(value);
            _settingsService.Language = value.Code;
            _settingsService.SaveSettings();
        }

        partial void OnIsLeftMenuExpandedByDefaultChanged(bool value)
        {
            if (_isInitializing) return;

            _settingsService.IsLeftMenuExpandedByDefault = value;
            _settingsService.SaveSettings();
        }

        [RelayCommand]
        private void SaveSettings()
        {
            // Writes all current values in one save; the wallpaper is not included, and the
            // language only when one is selected.
            _settingsService.IsDarkMode = IsDarkMode;
            _settingsService.AccentColor = SelectedAccentColor;
            _settingsService.UseAutomaticAccentForegroundColor = UseAutomaticAccentForegroundColor;
            _settingsService.AccentForegroundColor = SelectedAccentForegroundColor;
            _settingsService.IsLeftMenuExpandedByDefault = IsLeftMenuExpandedByDefault;
            if (SelectedLanguage is not null)
            {
                _settingsService.Language = SelectedLanguage.Code;
            }
            _settingsService.SaveSettings();
        }
    }
}
