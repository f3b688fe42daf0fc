/*
 * Builds the startup alarm and fault limit set for a compressor model and refrigerant pair.
 * Resolve creates a new profile and fills it in layers through Apply. FixedDefaults goes in first.
 * Then comes either the commissioned profile mapped to that exact pair, or
 * SharedStartupParameterDefaults. A later layer overwrites matching keys and leaves other keys
 * alone. Each call returns new dictionaries, so a caller can edit the result without changing the
 * static profiles.
 */
using TelteRex.Models;
using PidLab.Core;

namespace TelteRex.Services;

/// <summary>
/// Five independent string-keyed tables. Every key in this file is the nameof of a
/// CompressorRuntimeStatus member, so a key is the exact spelling of that member's name.
/// </summary>
public sealed class TTDefaultLimitProfile
{
    /// <summary>
    /// The properties are get-only, but the dictionaries can still be changed. The static profiles
    /// fill them through nested collection initializers, and Apply writes into them. The [key] =
    /// value initializer form goes through the indexer, so a repeated key keeps its last value
    /// instead of throwing.
    /// </summary>
    public Dictionary<string, double> AlarmLimits { get; } = new();
    public Dictionary<string, double> FaultLimits { get; } = new();
    public Dictionary<string, double> AlarmFaultFactors { get; } = new();
    public Dictionary<string, double> AlarmDelaysSeconds { get; } = new();
    public Dictionary<string, double> FaultDelaysSeconds { get; } = new();
}

/// <summary>
/// Startup defaults intentionally follow loaded compressor AOH + CMS parameters
/// when available, otherwise station-commissioned behaviour for each product.
/// They are standalone-simulator startup values only. The processing
/// timer's 8, 70, and 65 C severity floors remain the absolute OEM hard guards.
/// </summary>
public static class TTDefaultLimitRegistry
{
    /// <summary>
    /// Base layer laid under every resolved profile. None of its keys appear in
    /// SharedStartupParameterDefaults, so a shared result keeps all of them, such as
    /// PressureRatioHigh 8.0 and the 0.85 factors with 60-second delays. Both commissioned profiles
    /// redefine every key here, so for those pairs none of these values survive.
    /// </summary>
    private static readonly TTDefaultLimitProfile FixedDefaults = new()
    {
        AlarmLimits =
        {
            [nameof(CompressorRuntimeStatus.CCAlarm_PressureRatioHigh)] = 8.0,
            [nameof(CompressorRuntimeStatus.CCAlarm_ScrTemperatureHigh)] = 65.0
        },
        FaultLimits =
        {
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit7)] = 9.0,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit10)] = 70.0,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit12)] = 3000.0,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit13)] = 38.0,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit14)] = 500.0,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit15)] = 80.0,

        },
        AlarmFaultFactors =
        {
            [nameof(CompressorRuntimeStatus.CCAlarm_SuctionPressureLow)] = 0.85,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit2)] = 0.85
        },
        AlarmDelaysSeconds =
        {
            [nameof(CompressorRuntimeStatus.CCAlarm_SuctionPressureLow)] = 60.0
        },
        FaultDelaysSeconds =
        {
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit2)] = 60.0
        }
    };

    /// <summary>
    /// Used only for TTS350 with R134a. Because it covers every FixedDefaults key, a resolve for
    /// this pair returns exactly these values. For example, PressureRatioHigh goes from 8.0 to 5.2,
    /// FaultWord1_Bit7 from 9.0 to 5.5, and the suction delays from 60 to 240 seconds.
    /// </summary>
    private static readonly TTDefaultLimitProfile Tts350R134aCommissionedDefaults = new()
    {
        AlarmLimits =
        {
            [nameof(CompressorRuntimeStatus.CCAlarm_InverterTemperatureHigh)] = 65.0,
            [nameof(CompressorRuntimeStatus.CCAlarm_CavityTemperatureHigh)] = 75.0,
            [nameof(CompressorRuntimeStatus.CCAlarm_ScrTemperatureHigh)] = 65.0,
            [nameof(CompressorRuntimeStatus.CCAlarm_DischargePressureHigh)] = 250.7,
            [nameof(CompressorRuntimeStatus.CCAlarm_SuctionPressureLow)] = 30.8,
            [nameof(CompressorRuntimeStatus.CCAlarm_PressureRatioHigh)] = 5.2,
            [nameof(CompressorRuntimeStatus.CCAlarm_ThreePhaseOvercurrent)] = 162.0
        },
        FaultLimits =
        {
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit0)] = 70.0,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit5)] = 80.0,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit10)] = 70.0,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit12)] = 3000.0,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit13)] = 38.0,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit14)] = 500.0,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit15)] = 80.0,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit1)] = 121.1,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit2)] = 28.8,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit3)] = 260.9,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit4)] = 170.0,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit7)] = 5.5
        },
        AlarmFaultFactors =
        {
            // TTS350 takes this far less conservative practical thermodynamic floor from commission.
            [nameof(CompressorRuntimeStatus.CCAlarm_SuctionPressureLow)] = 0.5,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit2)] = 0.5
        },
        AlarmDelaysSeconds =
        {
            [nameof(CompressorRuntimeStatus.CCAlarm_SuctionPressureLow)] = 240.0
        },
        FaultDelaysSeconds =
        {
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit2)] = 240.0
        }
    };

    /// <summary>
    /// Used only for TTH375 with R513A. Like the TTS350 profile, it redefines every FixedDefaults
    /// key, so the result is exactly this table. It differs from TTS350 in the pressure, current
    /// and FaultWord1_Bit1, Bit4, Bit7 and Bit14 values.
    /// </summary>
    private static readonly TTDefaultLimitProfile Tth375R513aCommissionedDefaults = new()
    {
        AlarmLimits =
        {
            [nameof(CompressorRuntimeStatus.CCAlarm_InverterTemperatureHigh)] = 65.0,
            [nameof(CompressorRuntimeStatus.CCAlarm_CavityTemperatureHigh)] = 75.0,
            [nameof(CompressorRuntimeStatus.CCAlarm_ScrTemperatureHigh)] = 65.0,
            [nameof(CompressorRuntimeStatus.CCAlarm_DischargePressureHigh)] = 259.9,
            [nameof(CompressorRuntimeStatus.CCAlarm_SuctionPressureLow)] = 35.9,
            [nameof(CompressorRuntimeStatus.CCAlarm_PressureRatioHigh)] = 6.3,
            [nameof(CompressorRuntimeStatus.CCAlarm_ThreePhaseOvercurrent)] = 115.0
        },
        FaultLimits =
        {
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit0)] = 70.0,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit1)] = 110.0,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit2)] = 28.8,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit3)] = 269.9,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit4)] = 125.0,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit5)] = 80.0,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit7)] = 6.5,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit10)] = 70.0,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit12)] = 3000.0,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit13)] = 38.0,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit14)] = 371.16,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit15)] = 80.0
        },
        AlarmFaultFactors =
        {
            [nameof(CompressorRuntimeStatus.CCAlarm_SuctionPressureLow)] = 0.5,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit2)] = 0.5
        },
        AlarmDelaysSeconds =
        {
            [nameof(CompressorRuntimeStatus.CCAlarm_SuctionPressureLow)] = 240.0
        },
        FaultDelaysSeconds =
        {
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit2)] = 240.0
        }
    };

    /// <summary>
    /// Serves as both the mapped profile for most pairs and the fallback in Resolve. It shares no
    /// key with FixedDefaults, so a result built from it is the union of both tables: seven alarm
    /// limits, twelve fault limits, plus the fixed factors and delays.
    /// </summary>
    private static readonly TTDefaultLimitProfile SharedStartupParameterDefaults = new()
    {
        AlarmLimits =
        {
            [nameof(CompressorRuntimeStatus.CCAlarm_InverterTemperatureHigh)] = 65.0,
            [nameof(CompressorRuntimeStatus.CCAlarm_CavityTemperatureHigh)] = 75.0,
            [nameof(CompressorRuntimeStatus.CCAlarm_DischargePressureHigh)] = 350.0,
            [nameof(CompressorRuntimeStatus.CCAlarm_SuctionPressureLow)] = 35.0,
            [nameof(CompressorRuntimeStatus.CCAlarm_ThreePhaseOvercurrent)] = 130.0
        },
        FaultLimits =
        {
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit0)] = 70.0,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit1)] = 121.1,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit2)] = 29.0,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit3)] = 362.6,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit4)] = 150.0,
            [nameof(CompressorRuntimeStatus.FaultWord1_Bit5)] = 80.0
        }
    };

    /// <summary>
    /// Every entry here except TTS350/R134a and TTH375/R513A points to the shared profile, which is
    /// also the fallback. So only those two pairs resolve differently from an unmapped pair such as
    /// TTS500/R513A. The tuple key uses the default string comparison, so the model must match
    /// exactly, including case, with no surrounding spaces. "tts350" falls through to the shared
    /// profile.
    /// </summary>
    private static readonly Dictionary<(string Model, RefrigerantProperties.RefrigerantType Refrigerant), TTDefaultLimitProfile> CmsDefaultsByModel = new()
    {
        [("TTS300", RefrigerantProperties.RefrigerantType.R134a)] = SharedStartupParameterDefaults,
        [("TTS300", RefrigerantProperties.RefrigerantType.R22)] = SharedStartupParameterDefaults,
        [("TTS300", RefrigerantProperties.RefrigerantType.R513A)] = SharedStartupParameterDefaults,
        [("TTS350", RefrigerantProperties.RefrigerantType.R134a)] = Tts350R134aCommissionedDefaults,
        [("TTS350", RefrigerantProperties.RefrigerantType.R513A)] = SharedStartupParameterDefaults,
        [("TTS400", RefrigerantProperties.RefrigerantType.R134a)] = SharedStartupParameterDefaults,
        [("TTS400", RefrigerantProperties.RefrigerantType.R513A)] = SharedStartupParameterDefaults,
        [("TTS450", RefrigerantProperties.RefrigerantType.R134a)] = SharedStartupParameterDefaults,
        [("TTS450", RefrigerantProperties.RefrigerantType.R513A)] = SharedStartupParameterDefaults,
        [("TTS500", RefrigerantProperties.RefrigerantType.R134a)] = SharedStartupParameterDefaults,
        [("TTS700", RefrigerantProperties.RefrigerantType.R134a)] = SharedStartupParameterDefaults,
        [("TTS700", RefrigerantProperties.RefrigerantType.R513A)] = SharedStartupParameterDefaults,
        [("TGS230", RefrigerantProperties.RefrigerantType.R1234ze)] = SharedStartupParameterDefaults,
        [("TGS230", RefrigerantProperties.RefrigerantType.R515B)] = SharedStartupParameterDefaults,
        [("TGS310", RefrigerantProperties.RefrigerantType.R1234ze)] = SharedStartupParameterDefaults,
        [("TGS310", RefrigerantProperties.RefrigerantType.R515B)] = SharedStartupParameterDefaults,
        [("TGS380", RefrigerantProperties.RefrigerantType.R1234ze)] = SharedStartupParameterDefaults,
        [("TGS380", RefrigerantProperties.RefrigerantType.R515B)] = SharedStartupParameterDefaults,
        [("TGS390", RefrigerantProperties.RefrigerantType.R1234ze)] = SharedStartupParameterDefaults,
        [("TGS390", RefrigerantProperties.RefrigerantType.R515B)] = SharedStartupParameterDefaults,
        [("TGS490", RefrigerantProperties.RefrigerantType.R1234ze)] = SharedStartupParameterDefaults,
        [("TGS490", RefrigerantProperties.RefrigerantType.R515B)] = SharedStartupParameterDefaults,
        [("TGS520", RefrigerantProperties.RefrigerantType.R1234ze)] = SharedStartupParameterDefaults,
        [("TGS520", RefrigerantProperties.RefrigerantType.R515B)] = SharedStartupParameterDefaults,
        [("TTH375", RefrigerantProperties.RefrigerantType.R134a)] = SharedStartupParameterDefaults,
        [("TTH375", RefrigerantProperties.RefrigerantType.R513A)] = Tth375R513aCommissionedDefaults,
        [("TGH285", RefrigerantProperties.RefrigerantType.R1234ze)] = SharedStartupParameterDefaults
    };

    /// <summary>
    /// Never returns null and never throws for an unknown pair; any combination not in the map gets
    /// the fixed-plus-shared result.
    /// </summary>
    public static TTDefaultLimitProfile Resolve(string model, RefrigerantProperties.RefrigerantType refrigerant)
    {
        // A new instance is built each time so the static tables are only read.
        var profile = new TTDefaultLimitProfile();
        Apply(profile, FixedDefaults);

        // A null, empty or blank model skips the map lookup and goes straight to the fallback.
        if (!string.IsNullOrWhiteSpace(model) &&
            CmsDefaultsByModel.TryGetValue((model, refrigerant), out var cmsDefaults))
        {
            // Returning here keeps the shared profile from being layered on top of a commissioned
            // one. Without the early return, any shared key would overwrite the commissioned
            // value, for example DischargePressureHigh 250.7 would become 350.0.
            Apply(profile, cmsDefaults);
            return profile;
        }

        // Unmapped pairs and blank models end here with the same content as a pair mapped to the
        // shared profile.
        Apply(profile, SharedStartupParameterDefaults);
        return profile;
    }

    /// <summary>
    /// Copies each entry of the source into the target through the indexer. A matching key is
    /// overwritten and a new key is added, but target keys missing from the source are never
    /// removed. That is why call order decides the result. The source is only read.
    /// </summary>
    private static void Apply(TTDefaultLimitProfile target, TTDefaultLimitProfile source)
    {
        foreach (var value in source.AlarmLimits) target.AlarmLimits[value.Key] = value.Value;
        foreach (var value in source.FaultLimits) target.FaultLimits[value.Key] = value.Value;
        foreach (var value in source.AlarmFaultFactors) target.AlarmFaultFactors[value.Key] = value.Value;
        foreach (var value in source.AlarmDelaysSeconds) target.AlarmDelaysSeconds[value.Key] = value.Value;
        foreach (var value in source.FaultDelaysSeconds) target.FaultDelaysSeconds[value.Key] = value.Value;
    }
}
