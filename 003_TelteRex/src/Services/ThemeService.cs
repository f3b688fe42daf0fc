/*
 * Switches the WPF application's theme by replacing the merged resource dictionary whose source
 * contains "Windows11" with the light or dark theme file. It then rewrites a fixed set of accent
 * color and brush resources derived from one accent color, and forwards title bar theming to
 * WindowsThemeHelper. The dark-mode flag and the accent text color are kept in fields, so later
 * accent changes pick the matching variants and keep the chosen text color. ApplyTheme reads the
 * current accent before the swap and writes it back afterwards, so the accent survives a theme
 * change.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using TelteRex.Helpers;

namespace TelteRex.Services
{
    /// <summary>
    /// Manages application theme switching (Light/Dark) with full Windows 11 title bar support
    /// </summary>
    public class ThemeService : IThemeService
    {
        /// <summary>
        /// Relative URIs resolved against the application. Both contain "Windows11", which is how
        /// ApplyTheme finds the dictionary to remove.
        /// </summary>
        private const string LightThemeUri = "Styles/Windows11Theme.xaml";
        private const string DarkThemeUri = "Styles/Windows11DarkTheme.xaml";
        /// <summary>
        /// Starts false, so ApplyAccentColor called before any ApplyTheme derives the light-mode
        /// stroke and alpha.
        /// </summary>
        private bool _isDarkMode;
        /// <summary>
        /// Text color used on accent fills. It persists across accent changes until
        /// ApplyAccentForegroundColor parses a new one.
        /// </summary>
        private Color _accentForegroundColor = Colors.White;

        /// <summary>
        /// Applies a theme to the application
        /// </summary>
        /// <param name="isDarkMode">True for dark theme, false for light theme</param>
        public void ApplyTheme(bool isDarkMode)
        {
            var app = Application.Current;
            // Does nothing when there is no running application or no resources.
            if (app?.Resources == null)
                return;

            // Read before the old theme dictionary is removed, since TryFindResource also searches
            // merged dictionaries and the accent may be defined there.
            var accentColor = GetCurrentAccentColor(app);

            // Set before ApplyAccentResources, which picks the stroke color and fill alpha from
            // this flag.
            _isDarkMode = isDarkMode;

            // Remove existing theme dictionary
            var existingTheme = app.Resources.MergedDictionaries
                .FirstOrDefault(d => d.Source?.OriginalString?.Contains("Windows11") ?? false);

            if (existingTheme != null)
            {
                app.Resources.MergedDictionaries.Remove(existingTheme);
            }

            // Add new theme dictionary
            string resourceUri = isDarkMode ? DarkThemeUri : LightThemeUri;
            // Accent keys written straight into app.Resources are found before any merged
            // dictionary, so the accent set below overrides values defined in the theme file.
            var newTheme = new ResourceDictionary
            {
                Source = new Uri(resourceUri, UriKind.Relative)
            };

            // Insert at position 0 to ensure it's loaded first
            app.Resources.MergedDictionaries.Insert(0, newTheme);

            // Apply accent color to update resources
            ApplyAccentResources(app.Resources, accentColor);

            // Update title bar if main window exists
            if (app.MainWindow != null)
            {
                // Only the main window is updated; other open windows keep their title bar until
                // ApplyTitleBarTheme is called for them.
                ApplyTitleBarTheme(app.MainWindow, isDarkMode);
            }
        }

        /// <summary>
        /// Applies accent color to the application
        /// </summary>
        /// <param name="colorHex">Hex color string (e.g., "#0078D4")</param>
        public void ApplyAccentColor(string colorHex)
        {
            var app = Application.Current;
            if (app?.Resources == null)
                return;

            try
            {
                // An unparsable string throws and is swallowed, leaving the current accent
                // resources unchanged.
                var color = (Color)ColorConverter.ConvertFromString(colorHex);
                ApplyAccentResources(app.Resources, color);
            }
            catch
            {
                // Ignore invalid color
            }
        }

        public void ApplyAccentForegroundColor(string colorHex)
        {
            var app = Application.Current;
            if (app?.Resources == null)
                return;

            try
            {
                // The field changes only if parsing succeeds, so a bad string keeps the previous
                // text color.
                _accentForegroundColor = (Color)ColorConverter.ConvertFromString(colorHex);
                ApplyAccentForegroundResources(app.Resources);
            }
            catch
            {
                // Ignore invalid color
            }
        }

        /// <summary>
        /// Applies title bar theme settings to a specific window
        /// </summary>
        public void ApplyTitleBarTheme(Window window, bool isDarkMode)
        {
            WindowsThemeHelper.SetTitleBarTheme(window, isDarkMode);
        }

        private void ApplyAccentResources(ResourceDictionary resources, Color color)
        {
            // Worked example for #0078D4 (0, 120, 212) at 0.24 toward white: 0+255·0.24=61.2→61,
            // 120+135·0.24=152.4→152, 212+43·0.24=222.32→222.
            var light1 = Blend(color, Colors.White, 0.24);
            var light2 = Blend(color, Colors.White, 0.46);
            var dark1 = Blend(color, Colors.Black, 0.18);
            // The stroke is the lighter variant on dark backgrounds and the darker one on light
            // backgrounds.
            var stroke = _isDarkMode ? light1 : dark1;
            // The secondary fill is the accent at alpha 0x33 in dark mode and 0x1F in light mode.
            var secondaryAccent = WithAlpha(color, _isDarkMode ? (byte)0x33 : (byte)0x1F);

            resources["SystemAccentColor"] = color;
            resources["SystemAccentColorLight1"] = light1;
            resources["SystemAccentColorLight2"] = light2;
            resources["SystemAccentColorDark1"] = dark1;

            // Each key gets a new frozen brush, replacing the resource rather than changing an
            // existing brush.
            resources["SystemAccentBrush"] = CreateBrush(color);
            resources["SystemAccentBrushLight1"] = CreateBrush(light1);
            resources["SystemAccentBrushLight2"] = CreateBrush(light2);
            resources["SystemAccentBrushDark1"] = CreateBrush(dark1);

            resources["AccentFillColorDefaultBrush"] = CreateBrush(color);
            resources["AccentFillColorSecondaryBrush"] = CreateBrush(secondaryAccent);
            resources["AccentStrokeColorDefaultBrush"] = CreateBrush(stroke);
            resources["ControlFocusBorderBrush"] = CreateBrush(stroke);
            // Reapplies the stored text color so it survives accent changes.
            ApplyAccentForegroundResources(resources);

            resources["SystemAccentColorPrimaryBrush"] = CreateBrush(color);
            resources["NavigationViewSelectionIndicatorBrush"] = CreateBrush(color);
        }

        private void ApplyAccentForegroundResources(ResourceDictionary resources)
        {
            resources["TextOnAccentFillColorPrimaryBrush"] = CreateBrush(_accentForegroundColor);
        }

        private static Color GetCurrentAccentColor(Application app)
        {
            // Lookup order is a Color resource, then a solid brush's color, then a fixed fallback
            // color.
            if (app.TryFindResource("SystemAccentColor") is Color color)
                return color;

            if (app.TryFindResource("SystemAccentBrush") is SolidColorBrush brush)
                return brush.Color;

            return Color.FromRgb(0x66, 0xD9, 0xEF);
        }

        private static SolidColorBrush CreateBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            // A frozen brush cannot be modified and can be shared across threads without change
            // tracking.
            if (brush.CanFreeze)
                brush.Freeze();

            return brush;
        }

        private static Color WithAlpha(Color color, byte alpha)
        {
            return Color.FromArgb(alpha, color.R, color.G, color.B);
        }

        private static Color Blend(Color source, Color target, double amount)
        {
            // Clamping keeps each blended channel between the source and target values, so the
            // byte cast cannot overflow.
            amount = Math.Clamp(amount, 0, 1);
            return Color.FromArgb(
                source.A,
                BlendChannel(source.R, target.R, amount),
                BlendChannel(source.G, target.G, amount),
                BlendChannel(source.B, target.B, amount));
        }

        private static byte BlendChannel(byte source, byte target, double amount)
        {
            // Linear step toward the target, rounded to the nearest integer: 120 toward 255 at
            // 0.24 gives 152.4, stored as 152.
            return (byte)Math.Round(source + ((target - source) * amount));
        }
    }
}
