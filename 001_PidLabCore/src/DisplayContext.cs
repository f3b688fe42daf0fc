/*
 * Converts scenario values between native and display units and formats localized text and
 * numbers. Values use scale plus offset, deltas use scale only, gains use the inverse scale, and
 * loads have their own scale. All labels and texts are looked up by language and scenario index.
 */
using System.Globalization;
using System.Linq;
namespace PidLab.Core;

public sealed record DisplayContext(string Language = "en", UnitSystem Units = UnitSystem.Metric)
{
    public static readonly string[] Languages = { "en", "fr", "de", "es", "zh" };
    /// <summary>
    /// This shared default is used when a recommendation is built without a context.
    /// </summary>
    public static DisplayContext Current { get; set; } = new();
    public CultureInfo Culture => CultureInfo.GetCultureInfo(Language switch { "fr" => "fr-FR", "de" => "de-DE", "es" => "es-ES", "zh" => "zh-CN", _ => "en-US" });
    public string T(string key, params object[] values) => string.Format(Culture, TextCatalog.Get(key, Language), values);
    /// <summary>
    /// Numbers are formatted with the language's culture, so French or German output shows decimal
    /// commas.
    /// </summary>
    public string N(double value, string format = "0.###") => value.ToString(format, Culture);

    public double Scale(HvacScenario s) => Units != UnitSystem.Metric ? s.Unit == "Pa" ? 0.40146309209282307 / 100 : 1.8 : 1;
    /// <summary>
    /// The offset applies only to imperial °C, so 20 °C displays as 20 × 1.8 + 32 = 68 °F.
    /// </summary>
    public double Offset(HvacScenario s) => Units == UnitSystem.Imperial && s.Unit == "°C" ? 32 : 0;
    public double Value(HvacScenario s, double native) => native * Scale(s) + Offset(s);
    public double NativeValue(HvacScenario s, double display) => (display - Offset(s)) / Scale(s);
    public double Delta(HvacScenario s, double native) => native * Scale(s);
    public double NativeDelta(HvacScenario s, double display) => display / Scale(s);
    /// <summary>
    /// Gains are per unit, so they are divided by the scale: 2 %/°C becomes about 1.111 %/°F.
    /// </summary>
    public double Gain(HvacScenario s, double native) => native / Scale(s);
    public double NativeGain(HvacScenario s, double display) => display * Scale(s);
    public double LoadScale(HvacScenario s) => Units != UnitSystem.Metric ? s.LoadUnit == "Pa" ? 0.40146309209282307 / 100 : 3.41214163312794448 : 1;
    public double Load(HvacScenario s, double native) => native * LoadScale(s);
    public double NativeLoad(HvacScenario s, double display) => display / LoadScale(s);
    public string Unit(HvacScenario s) => Units != UnitSystem.Metric ? s.Unit == "Pa" ? "inH2O" : "°F" : s.Unit;
    public string LoadUnit(HvacScenario s) => Units != UnitSystem.Metric ? s.LoadUnit == "Pa" ? "inH2O" : "kBtu/h" : s.LoadUnit;
    public string ScenarioName(HvacScenario s) => T($"scenario.{Index(s)}");
    public string Actuator(HvacScenario s) => T($"actuator.{Index(s)}");
    public string LoadName(HvacScenario s) => T($"load.{Index(s)}");

    /// <summary>
    /// Scenarios are matched by Name. An unknown scenario gives -1, which produces keys like
    /// scenario.-1.
    /// </summary>
    public static int Index(HvacScenario s) => HvacScenario.All.ToList().FindIndex(x => x.Name == s.Name);
    /// <summary>
    /// The load gain is shown as display units per display load unit, with explicit signs.
    /// </summary>
    public string Model(HvacScenario s) => $"{T($"model.{Index(s)}")}\n" + T("model.equation",
        N(Value(s, s.Baseline)), N(Delta(s, s.Gain), "+0.####;-0.####;0"), N(Delta(s, s.LoadGain) / LoadScale(s), "+0.####;-0.####;0"),
        Unit(s), LoadUnit(s), N(s.Tau), N(s.Delay));
}
