/*
 * Defines the data shapes for a per-model compressor profile: an identity, register defaults tied
 * to Modbus addresses, string-keyed limit and delay tables, and source notes.
 * CompressorInjectionResponseSettings is an observable settings object. Its generated properties
 * serialize under the camelCase JSON names given, and Copy makes an independent instance with the
 * same values. CompressorModelProfileResolution wraps the chosen profile with its lookup level,
 * path, fallback flag and warnings, and turns them into a status line.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.Models;

public sealed class CompressorModelProfile
{
    public string SchemaVersion { get; set; } = "1.0";

    /// <summary>
    /// Starts as the shared Unknown identity instead of null, so readers of Identity need no null
    /// check.
    /// </summary>
    public CompressorBehaviorIdentity Identity { get; set; } = CompressorBehaviorIdentity.Unknown;

    public List<CompressorProfileRegisterDefault> RegisterDefaults { get; set; } = new();

    public CompressorProfileLimitDefaults LimitDefaults { get; set; } = new();

    public CompressorModelProfileSource Source { get; set; } = new();
}

public sealed class CompressorProfileRegisterDefault
{
    public string Name { get; set; } = string.Empty;

    public int ModbusAddress { get; set; }

    /// <summary>
    /// A ushort holds exactly one 16-bit Modbus register, so defaults are limited to 0–65535.
    /// </summary>
    public ushort Value { get; set; }

    public string? Description { get; set; }

    public string? Source { get; set; }
}

public sealed class CompressorProfileLimitDefaults
{
    /// <summary>
    /// Each table is keyed by a string name, and a missing key is simply absent. Nothing here
    /// supplies a value for keys that are not present.
    /// </summary>
    public Dictionary<string, double> AlarmLimits { get; set; } = new();

    public Dictionary<string, double> FaultLimits { get; set; } = new();

    public Dictionary<string, double> AlarmFaultFactors { get; set; } = new();

    public Dictionary<string, double> AlarmDelaysSeconds { get; set; } = new();

    public Dictionary<string, double> FaultDelaysSeconds { get; set; } = new();
}

public sealed class CompressorModelProfileSource
{
    public string? Manual { get; set; }

    public string? CommissioningRecord { get; set; }

    public string? Notes { get; set; }
}

public sealed partial class CompressorInjectionResponseSettings : ObservableObject
{
    /// <summary>
    /// The ObservableProperty attribute generates a public ResponseSeconds property that raises
    /// change notifications. Its default is 10.
    /// </summary>
    [ObservableProperty]
    [property: System.Text.Json.Serialization.JsonPropertyName("responseSeconds")]
    private double _responseSeconds = 10;

    [ObservableProperty]
    [property: System.Text.Json.Serialization.JsonPropertyName("vaporCoolingKelvin")]
    private double _vaporCoolingKelvin = 2;

    [ObservableProperty]
    [property: System.Text.Json.Serialization.JsonPropertyName("liquidCoolingKelvin")]
    private double _liquidCoolingKelvin = 12;

    /// <summary>
    /// Left at the double default of 0, as is PressureChangePsig below.
    /// </summary>
    [ObservableProperty]
    [property: System.Text.Json.Serialization.JsonPropertyName("liquidFraction")]
    private double _liquidFraction;

    [ObservableProperty]
    [property: System.Text.Json.Serialization.JsonPropertyName("pressureChangePsig")]
    private double _pressureChangePsig;

    [ObservableProperty]
    [property: System.Text.Json.Serialization.JsonPropertyName("maximumTemperatureRateKelvinPerSecond")]
    private double _maximumTemperatureRateKelvinPerSecond = 0.25;

    [ObservableProperty]
    [property: System.Text.Json.Serialization.JsonPropertyName("maximumPressureRatePsiPerSecond")]
    private double _maximumPressureRatePsiPerSecond = 0.25;

    /// <summary>
    /// Copies all seven values through the generated setters. Every field is a double, so later
    /// edits to the copy never reach the original.
    /// </summary>
    public CompressorInjectionResponseSettings Copy() => new()
    {
        ResponseSeconds = ResponseSeconds,
        VaporCoolingKelvin = VaporCoolingKelvin,
        LiquidCoolingKelvin = LiquidCoolingKelvin,
        LiquidFraction = LiquidFraction,
        PressureChangePsig = PressureChangePsig,
        MaximumTemperatureRateKelvinPerSecond = MaximumTemperatureRateKelvinPerSecond,
        MaximumPressureRatePsiPerSecond = MaximumPressureRatePsiPerSecond
    };
}

public sealed class CompressorModelProfileResolution
{
    public CompressorModelProfile Profile { get; init; } = new();

    public CompressorModelProfileResolutionLevel Level { get; init; }

    public string? ProfilePath { get; init; }

    public bool IsFallback { get; init; }

    public List<string> Warnings { get; init; } = new();

    /// <summary>
    /// Level is written by its enum name. A fallback resolution reads "Using fallback model profile
    /// (&lt;Level&gt;)".
    /// </summary>
    public string StatusText => IsFallback
        ? $"Using fallback model profile ({Level})"
        : $"Using model profile ({Level})";
}
