/*
 * Works out the alarm and fault limits shown on the home panel threshold cards for one compressor.
 * In TT mode the pressure cards read the compressor's point-threshold display values. Otherwise
 * limits come from alert IDs tried in order, and the first one with a value is used. Superheat
 * limits are stored in kelvin and are scaled to the display unit. Directed pairs also carry
 * whether the protection trips on a rising or a falling value.
 */
using TelteRex.Models;
using TelteRex.ViewModels;

namespace TelteRex.Services;

public readonly record struct CompressorThresholdDisplayPair(double? AlarmLimit, double? FaultLimit);

public readonly record struct CompressorDirectedThresholdDisplayPair(
    double? AlarmLimit,
    double? FaultLimit,
    ThresholdDirection Direction);

/// <summary>
/// Presentation semantics for compatibility-panel threshold cards.
/// The service intentionally does not format strings or mutate fault/runtime state.
/// </summary>
public sealed class CompressorHomePanelPresentationService
{
    public CompressorThresholdDisplayPair GetDischargePressureThresholds(CompressorInstanceViewModel compressor)
    {
        // TT mode uses the point thresholds; VT falls back to alert IDs, trying the CC alarm
        // before the VT warning and the FaultWord1 bit before the VT fault bit.
        if (compressor.IsTtMode)
        {
            return new CompressorThresholdDisplayPair(
                compressor.GetPointThresholdDisplayValue("DischargePressure", CompressorPointThresholdKind.Alarm),
                compressor.GetPointThresholdDisplayValue("DischargePressure", CompressorPointThresholdKind.Fault));
        }

        return new CompressorThresholdDisplayPair(
            GetAlertLimit(compressor, "CCAlarm_DischargePressureHigh", "VTWarning1_DischargePressure"),
            GetFaultLimit(compressor, "FaultWord1_Bit3", "VtTFault1_Bit3"));
    }

    public CompressorThresholdDisplayPair GetSuctionPressureThresholds(CompressorInstanceViewModel compressor)
    {
        if (compressor.IsTtMode)
        {
            return new CompressorThresholdDisplayPair(
                compressor.GetPointThresholdDisplayValue("SuctionPressure", CompressorPointThresholdKind.Alarm),
                compressor.GetPointThresholdDisplayValue("SuctionPressure", CompressorPointThresholdKind.Fault));
        }

        // Only one alarm ID is tried for VT suction pressure, so the alarm is null when that alert
        // has no limit.
        return new CompressorThresholdDisplayPair(
            GetAlertLimit(compressor, "CCAlarm_SuctionPressureLow"),
            GetFaultLimit(compressor, "FaultWord1_Bit2", "VtTFault1_Bit2"));
    }

    /// <summary>
    /// Has no alarm value and always reports a rising direction.
    /// </summary>
    public CompressorDirectedThresholdDisplayPair GetSuctionSuperheatThresholds(CompressorInstanceViewModel compressor)
    {
        // The point threshold is tried first in both modes; alert limits are only a fallback.
        var fault = compressor.GetPointThresholdDisplayValue("SuctionSuperheat", CompressorPointThresholdKind.Fault);
        if (fault == null)
        {
            // A fallback limit is in kelvin; for example 5 K shows as 5 in metric and as 9
            // otherwise.
            fault = ConvertKelvinSuperheatToDisplay(
                compressor,
                GetFaultLimit(compressor, "FaultWord1_Bit13", "VtTFault1_Bit5"));
        }

        return new CompressorDirectedThresholdDisplayPair(null, fault, ThresholdDirection.Rising);
    }

    /// <summary>
    /// For falling protections, alarms are low-limit warnings and faults are low-limit shutdown cards.
    /// TT mode is intentionally explicit rather than implicitly falling.
    /// </summary>
    public CompressorDirectedThresholdDisplayPair GetDischargeSuperheatThresholds(CompressorInstanceViewModel compressor)
    {
        // TT mode reports no limits for this card, only the falling direction.
        if (compressor.IsTtMode)
        {
            return new CompressorDirectedThresholdDisplayPair(null, null, ThresholdDirection.Falling);
        }

        var alarm = ConvertKelvinSuperheatToDisplay(
            compressor,
            GetAlertLimit(compressor, "VTWarning3_LowDischargeSuperHeat"));
        var fault = ConvertKelvinSuperheatToDisplay(
            compressor,
            GetFaultLimit(compressor, "VtTFault3_Bit1"));
        return new CompressorDirectedThresholdDisplayPair(alarm, fault, ThresholdDirection.Falling);
    }

    /// <summary>
    /// Returns the first non-null alarm limit in the given ID order, or null if none has a value or
    /// no IDs are passed.
    /// </summary>
    private static double? GetAlertLimit(CompressorInstanceViewModel compressor, params string[] alertIds)
    {
        foreach (var alertId in alertIds)
        {
            var limit = compressor.GetAlarmLimit(alertId);
            if (limit.HasValue)
                return limit.Value;
        }

        return null;
    }

    /// <summary>
    /// Works like GetAlertLimit but reads fault limits.
    /// </summary>
    private static double? GetFaultLimit(CompressorInstanceViewModel compressor, params string[] alertIds)
    {
        foreach (var alertId in alertIds)
        {
            var limit = compressor.GetFaultLimit(alertId);
            if (limit.HasValue)
                return limit.Value;
        }

        return null;
    }

    /// <summary>
    /// Superheat is a temperature difference, so converting to Fahrenheit degrees only multiplies
    /// by 1.8 and adds no offset; null passes through.
    /// </summary>
    private static double? ConvertKelvinSuperheatToDisplay(
        CompressorInstanceViewModel compressor,
        double? kelvin)
    {
        if (!kelvin.HasValue)
            return null;

        return compressor.IsMetricUnit ? kelvin.Value : kelvin.Value * 1.8;
    }
}
