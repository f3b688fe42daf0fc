/*
 * Picks black or white text for a background color and rewrites color strings in "#RRGGBB" form.
 * The foreground choice parses the background and computes its contrast ratio against pure white
 * and against pure black from sRGB relative luminance. It then returns whichever foreground gives
 * the higher ratio. Both public methods catch parse failures and use a fallback instead, so a bad
 * color value does not throw to the caller.
 */
using System;
using System.Windows.Media;

namespace TelteRex.Helpers
{
    public static class ColorContrastHelper
    {
        public const string LightForeground = "#FFFFFF";
        public const string DarkForeground = "#000000";

        public static string GetReadableForegroundColorHex(string backgroundHex)
        {
            // Input that cannot be parsed falls back to a fixed color instead of throwing.
            Color background = TryParseColor(backgroundHex, Color.FromRgb(102, 217, 239));
            double lightContrast = GetContrastRatio(background, Colors.White);
            double darkContrast = GetContrastRatio(background, Colors.Black);

            // Ties go to black. Example: mid-gray 128,128,128 has luminance about 0.216. That
            // gives 0.266/0.05 ≈ 5.3 against black but 1.05/0.266 ≈ 3.9 against white, so black
            // text is returned.
            return darkContrast >= lightContrast
                ? DarkForeground
                : LightForeground;
        }

        public static string NormalizeColorHex(string colorHex, string fallback)
        {
            try
            {
                object converted = ColorConverter.ConvertFromString(colorHex);
                if (converted is Color color)
                {
                    // Alpha is dropped, so "#80FF0000" becomes "#FF0000".
                    return ToRgbHex(color);
                }
            }
            catch
            {
                // Keep surfaces editable even if a user or file has a malformed color value.
            }

            return fallback;
        }

        private static Color TryParseColor(string colorHex, Color fallback)
        {
            try
            {
                object converted = ColorConverter.ConvertFromString(colorHex);
                return converted is Color color ? color : fallback;
            }
            catch
            {
                return fallback;
            }
        }

        private static double GetContrastRatio(Color first, Color second)
        {
            double lighter = Math.Max(GetRelativeLuminance(first), GetRelativeLuminance(second));
            double darker = Math.Min(GetRelativeLuminance(first), GetRelativeLuminance(second));
            // The 0.05 offset keeps the ratio finite for black. White against black gives
            // 1.05/0.05 = 21, the maximum, and two equal colors give 1.
            return (lighter + 0.05) / (darker + 0.05);
        }

        private static double GetRelativeLuminance(Color color)
        {
            return (0.2126 * ToLinear(color.R)) +
                   (0.7152 * ToLinear(color.G)) +
                   (0.0722 * ToLinear(color.B));
        }

        private static double ToLinear(byte channel)
        {
            double normalized = channel / 255d;
            return normalized <= 0.03928
                ? normalized / 12.92
                : Math.Pow((normalized + 0.055) / 1.055, 2.4);
        }

        private static string ToRgbHex(Color color) =>
            $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    }
}
