/*
 * Builds the fixed table of alert definitions for bits in the VTWarning1, VTWarning2 and
 * VTWarning3 registers. Each entry is either a condition alarm or a manual alarm. A condition
 * alarm pairs a parameter set with a predicate over CompressorSystemData. A manual alarm has only
 * an identity and a bit position. The predicates read the limit from the parameters passed in, or
 * fall back to a literal equal to the entry's own default limit. The maximum pressure ratio check
 * uses a private helper that converts gauge pressures to absolute pressures before dividing.
 */
namespace TelteRex.Services;

public static class VTAlarmDefinitions
{
    /// <summary>
    /// Standard atmospheric pressure in psi. Adding it to a gauge reading gives an absolute
    /// pressure, which a compression ratio needs so that suction near zero gauge does not produce a
    /// huge or infinite ratio.
    /// </summary>
    private const double AtmosphericPressurePsi = 14.696;

    /// <summary>
    /// Returns the absolute discharge pressure divided by the absolute suction pressure. For
    /// example, discharge 150 and suction 30 give 164.696 / 44.696 ≈ 3.685, which exceeds the
    /// default 3.3 limit.
    /// </summary>
    private static double CalculatePressureRatio(CompressorSystemData data)
    {
        // Both readings are offset by the same constant, so the ratio is never computed from raw
        // gauge values.
        double dischargePressureAbs = data.DischargePressure + AtmosphericPressurePsi;
        double suctionPressureAbs = data.SuctionPressure + AtmosphericPressurePsi;
        // If suction is at or below -14.696 gauge, the absolute value is zero or negative. In that
        // case the method returns 0 instead of dividing, so the ratio alarm stays false rather
        // than producing an infinite or negative result.
        return suctionPressureAbs > 0 ? dischargePressureAbs / suctionPressureAbs : 0;
    }

    /// <summary>
    /// Allocates a new array and new definition objects on every call, so a caller can change
    /// parameters on its copy without affecting other callers.
    /// </summary>
    public static AlertDefinition[] GetDefinitions()
    {
        // Each predicate tests only the instantaneous comparison: strictly greater for rising
        // entries and strictly less for the falling one. The delay, clear delay, hysteresis and
        // direction values are carried as data and are not applied inside the lambdas. The
        // fallback literals are used only when a null parameter set is passed, so a limit edited
        // through Parameters takes effect only if that object is the one passed in. The low
        // discharge superheat check also requires Demand above 0. With Demand 40 and superheat 4.0
        // it is true, but with Demand 0 it is false whatever the superheat is. The two VTWarning2
        // motor sensor entries and VTWarning1 bit 0 all read the same MotorTemperature field, each
        // against its own limit. The two VTWarning2 entries set no AlarmLimitRegister.
        return new AlertDefinition[]
        {
            // VTWarning1 - Bit 0: Motor Winding Temperature
            new AlertDefinition
            {
                // Each AlertId joins the register name with a short label, which keeps IDs
                // distinct even when two registers use the same bit number (bit 4 appears in both
                // VTWarning1 and VTWarning2). RegisterName and BitNumber together locate the bit.
                // Manual alarm entries set neither Parameters nor ConditionCheck, so code reading
                // these definitions must handle both being left at their defaults.
                AlertId = "VTWarning1_WindingTemperature",
                Description = "Motor Winding Temperature",
                RegisterName = "VTWarning1",
                BitNumber = 0,
                AlertType = AlertType.ConditionAlarm,
                Parameters = new AlertConditionParameters
                {
                    AlarmLimitRegister = 46321,
                    AlarmLimit = 138.0,
                    AlarmDelaySeconds = 10.0,
                    AlarmClearDelaySeconds = 5.0,
                    AlarmHysteresis = 3.0,
                    Direction = ThresholdDirection.Rising
                },
                ConditionCheck = (data, p) => data.MotorTemperature > (p?.AlarmLimit ?? 138.0)
            },
            // VTWarning1 - Bit 1: Input Current High
            new AlertDefinition
            {
                AlertId = "VTWarning1_InputCurrent",
                Description = "Input Current High",
                RegisterName = "VTWarning1",
                BitNumber = 1,
                AlertType = AlertType.ConditionAlarm,
                Parameters = new AlertConditionParameters
                {
                    AlarmLimitRegister = 46353,
                    AlarmLimit = 355.0,
                    AlarmDelaySeconds = 5.0,
                    AlarmClearDelaySeconds = 2.0,
                    AlarmHysteresis = 5.0,
                    Direction = ThresholdDirection.Rising
                },
                ConditionCheck = (data, p) => data.MotorCurrent > (p?.AlarmLimit ?? 355.0)
            },
            // VTWarning1 - Bit 3: Discharge Pressure High
            new AlertDefinition
            {
                AlertId = "VTWarning1_DischargePressure",
                Description = "Discharge Pressure High",
                RegisterName = "VTWarning1",
                BitNumber = 3,
                AlertType = AlertType.ConditionAlarm,
                Parameters = new AlertConditionParameters
                {
                    AlarmLimitRegister = 46341,
                    AlarmLimit = 172.5,
                    AlarmDelaySeconds = 3.0,
                    AlarmClearDelaySeconds = 1.0,
                    AlarmHysteresis = 1.5,
                    Direction = ThresholdDirection.Rising
                },
                ConditionCheck = (data, p) => data.DischargePressure > (p?.AlarmLimit ?? 172.5)
            },
            // VTWarning1 - Bit 4: Maximum Pressure Ratio
            new AlertDefinition
            {
                AlertId = "VTWarning1_MaxPressureRatio",
                Description = "Maximum Pressure Ratio",
                RegisterName = "VTWarning1",
                BitNumber = 4,
                AlertType = AlertType.ConditionAlarm,
                Parameters = new AlertConditionParameters
                {
                    AlarmLimitRegister = 46540,
                    AlarmLimit = 3.3,
                    AlarmDelaySeconds = 5.0,
                    AlarmClearDelaySeconds = 2.0,
                    AlarmHysteresis = 0.1,
                    Direction = ThresholdDirection.Rising
                },
                ConditionCheck = (data, p) => CalculatePressureRatio(data) > (p?.AlarmLimit ?? 3.3)
            },
            // VTWarning1 - Bit 12: DC/DC Temperature
            new AlertDefinition
            {
                AlertId = "VTWarning1_DCDCTemperature",
                Description = "DC/DC Temperature High",
                RegisterName = "VTWarning1",
                BitNumber = 12,
                AlertType = AlertType.ConditionAlarm,
                Parameters = new AlertConditionParameters
                {
                    AlarmLimitRegister = 46349,
                    AlarmLimit = 100.0,
                    AlarmDelaySeconds = 5.0,
                    AlarmClearDelaySeconds = 2.0,
                    AlarmHysteresis = 3.0,
                    Direction = ThresholdDirection.Rising
                },
                ConditionCheck = (data, p) => data.InverterTemperature > (p?.AlarmLimit ?? 100.0)
            },
            // VTWarning1 - Bit 13: Warning from VFD (manual alarm only)
            new AlertDefinition
            {
                AlertId = "VTWarning1_VFDWarning",
                Description = "Warning from VFD",
                RegisterName = "VTWarning1",
                BitNumber = 13,
                AlertType = AlertType.ManualAlarm
            },
            // VTWarning1 - Bit 14: IFV Communication Feedback (manual alarm only)
            new AlertDefinition
            {
                AlertId = "VTWarning1_IFVCommFeedback",
                Description = "IFV Communication Feedback",
                RegisterName = "VTWarning1",
                BitNumber = 14,
                AlertType = AlertType.ManualAlarm
            },
            // VTWarning2 - Bit 4: Motor Temperature Sensor 1 High
            new AlertDefinition
            {
                AlertId = "VTWarning2_MotorTemp1",
                Description = "Motor Temperature Sensor 1 High",
                RegisterName = "VTWarning2",
                BitNumber = 4,
                AlertType = AlertType.ConditionAlarm,
                Parameters = new AlertConditionParameters
                {
                    AlarmLimit = 210.0,
                    AlarmDelaySeconds = 8.0,
                    AlarmClearDelaySeconds = 5.0,
                    AlarmHysteresis = 5.0,
                    Direction = ThresholdDirection.Rising
                },
                ConditionCheck = (data, p) => data.MotorTemperature > (p?.AlarmLimit ?? 210.0)
            },
            // VTWarning2 - Bit 5: Motor Temperature Sensor 2 High
            new AlertDefinition
            {
                AlertId = "VTWarning2_MotorTemp2",
                Description = "Motor Temperature Sensor 2 High",
                RegisterName = "VTWarning2",
                BitNumber = 5,
                AlertType = AlertType.ConditionAlarm,
                Parameters = new AlertConditionParameters
                {
                    AlarmLimit = 210.0,
                    AlarmDelaySeconds = 8.0,
                    AlarmClearDelaySeconds = 5.0,
                    AlarmHysteresis = 5.0,
                    Direction = ThresholdDirection.Rising
                },
                ConditionCheck = (data, p) => data.MotorTemperature > (p?.AlarmLimit ?? 210.0)
            },
            // VTWarning2 - Bit 15: Internal System Fault (manual alarm only)
            new AlertDefinition
            {
                AlertId = "VTWarning2_InternalSystem",
                Description = "Internal System Fault",
                RegisterName = "VTWarning2",
                BitNumber = 15,
                AlertType = AlertType.ManualAlarm
            },
            // VTWarning3 - Bit 1: Low Discharge Super Heat
            new AlertDefinition
            {
                AlertId = "VTWarning3_LowDischargeSuperHeat",
                Description = "Low Discharge Super Heat",
                RegisterName = "VTWarning3",
                BitNumber = 1,
                AlertType = AlertType.ConditionAlarm,
                Parameters = new AlertConditionParameters
                {
                    AlarmLimitRegister = 46578,
                    AlarmLimit = 5.56,
                    AlarmDelaySeconds = 10.0,
                    AlarmClearDelaySeconds = 5.0,
                    AlarmHysteresis = 2.0,
                    Direction = ThresholdDirection.Falling
                },
                ConditionCheck = (data, p) => data.Demand > 0 && data.DischargeSuperheat < (p?.AlarmLimit ?? 5.56)
            }
        };
    }
}
