using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace TelteRex.Services;

/// <summary>Runtime engineering property lookup: kPa(g) dew tables at 0.25 °C.</summary>
public static class EngineeringSaturationProperties
{
    public const double AtmosphereKpa = 101.325;
    private static readonly Dictionary<string, double[]> Tables = Load();

    private static Dictionary<string, double[]> Load()
    {
        using Stream stream = typeof(EngineeringSaturationProperties).Assembly.GetManifestResourceStream(
            "TelteRex.saturation-dew.json") ?? throw new InvalidDataException("Engineering saturation tables are missing.");
        using JsonDocument document = JsonDocument.Parse(stream);
        return JsonSerializer.Deserialize<Dictionary<string, double[]>>(document.RootElement.GetProperty("fluids"));
    }

    public static bool Supports(string refrigerant) => Tables.ContainsKey(refrigerant);

    public static double PressureKpag(string refrigerant, double celsius)
    {
        // Converts between a refrigerant's dew temperature and gauge pressure using per-fluid
        // tables read once from an embedded JSON resource. Each table entry is treated as absolute
        // kPa, spaced 0.25 °C apart from -40 °C, and AtmosphereKpa shifts between absolute and
        // gauge. PressureKpag indexes the table directly, while TemperatureCelsius binary-searches
        // it, which requires values to ascend.
        if (!Tables.TryGetValue(refrigerant, out double[] values) || !double.IsFinite(celsius) || celsius < -40 || celsius > 75)
            throw new ArgumentOutOfRangeException(nameof(celsius), refrigerant + ": engineering dew table supports -40 to 75 °C.");
        // The table index is 4 steps per degree, so 20 °C gives raw 240.
        double raw = (celsius + 40.0) * 4.0;
        // The clamp keeps i + 1 in range at 75 °C, where the fraction then reaches exactly 1.
        int i = Math.Min((int)raw, values.Length - 2);
        return values[i] + (values[i + 1] - values[i]) * (raw - i) - AtmosphereKpa;
    }

    public static double TemperatureCelsius(string refrigerant, double kpag)
    {
        if (!Tables.TryGetValue(refrigerant, out double[] values) || !double.IsFinite(kpag))
            throw new ArgumentException("Unsupported refrigerant or non-finite pressure.");
        double absolutePressure = kpag + AtmosphereKpa;
        if (absolutePressure < values[0] || absolutePressure > values[^1])
            throw new ArgumentOutOfRangeException(nameof(kpag), "Pressure lies outside the engineering dew table.");
        // A negative result is the complement of the next larger entry's index. The range check
        // above keeps both neighbours inside the array.
        int exact = Array.BinarySearch(values, absolutePressure);
        if (exact >= 0) return -40.0 + exact * 0.25;
        int upper = ~exact;
        int lower = upper - 1;
        double fraction = (lower + (absolutePressure - values[lower]) / (values[upper] - values[lower])) * 0.25;
        return -40.0 + fraction;
    }
}
