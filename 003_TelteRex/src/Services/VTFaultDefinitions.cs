/*
 * Builds the fixed table of alert definitions for the VT compressor, keyed by bits of the
 * VtTFault1, VtTFault2, VtTFault3 and VtBearingFault registers. Condition-fault entries pair a
 * Parameters object with a ConditionCheck delegate that evaluates the current
 * CompressorSystemData. When no parameter set is passed, the delegate falls back to literal
 * limits. Manual-fault entries carry no delegate. The private pressure-ratio helper converts gauge
 * pressures to absolute before dividing, and only the maximum-pressure-ratio entry uses it.
 */
namespace TelteRex.Services;

/// <summary>
/// VT compressor fault and alarm bit definitions.
/// All "limit" values are engineering-unit constants.
/// </summary>
public static class VTFaultDefinitions
{
    /// <summary>
    /// Standard atmosphere in psi, used to turn gauge readings into absolute ones. This class keeps
    /// its own copy, so a change here does not alter the TT definitions.
    /// </summary>
    private const double AtmosphericPressurePsi = 14.696;

    /// <summary>
    /// Computes absolute discharge over absolute suction from the gauge readings, for the VT
    /// maximum-pressure-ratio check.
    /// </summary>
    private static double CalculatePressureRatio(CompressorSystemData data)
    {
        // Both readings are shifted by the same atmospheric offset, so a suction of 0 psig counts
        // as 14.696 psia.
        double suctionAbsolute = data.SuctionPressure + AtmosphericPressurePsi;
        double dischargeAbsolute = data.DischargePressure + AtmosphericPressurePsi;
        // A zero or negative absolute suction returns 0 rather than dividing, which keeps a
        // positive ratio limit from tripping. For example, at 30 psig suction the absolute value
        // is 44.696. The 3.5 default is then exceeded once absolute discharge passes 156.436,
        // which is above about 141.74 psig.
        return suctionAbsolute <= 0 ? 0 : dischargeAbsolute / suctionAbsolute;
    }

    /// <summary>
    /// Returns a newly built array of newly created VT definitions on each call, so callers do not
    /// share entries.
    /// </summary>
    public static AlertDefinition[] GetDefinitions()
    {
        // Entries are not sorted strictly by register; for example, a VtTFault3 entry sits among
        // the VtTFault1 entries. The low-discharge-superheat check also requires a positive
        // Demand, so it never trips while demand is zero or negative.
        return new[]
        {
            new AlertDefinition
            {
                // AlertId is the register name joined to the bit number in every entry. In each
                // delegate, a null parameter set falls back to a literal limit. For the
                // single-threshold checks, that literal equals the entry's own FaultLimit.
                AlertId = "VtTFault1_Bit0",
                Description = "VT Winding Temperature Fault",
                RegisterName = "VtTFault1",
                BitNumber = 0,
                AlertType = AlertType.ConditionFault,
                Parameters = new AlertConditionParameters
                {
                    FaultLimitRegister = 46325,
                    FaultLimit = 143.0,
                    FaultDelaySeconds = 10.0,
                    Direction = ThresholdDirection.Rising
                },
                ConditionCheck = (data, p) => data.MotorTemperature > (p?.FaultLimit ?? 143.0)
            },

            new AlertDefinition
            {
                AlertId = "VtTFault1_Bit1",
                Description = "VT Current High Fault",
                RegisterName = "VtTFault1",
                BitNumber = 1,
                AlertType = AlertType.ConditionFault,
                Parameters = new AlertConditionParameters
                {
                    FaultLimitRegister = 46356,
                    AlarmLimitRegister = 46353,
                    AlarmLimit = 355.0,
                    FaultLimit = 366.0,
                    FaultDelaySeconds = 8.0,
                    Direction = ThresholdDirection.Rising
                },
                ConditionCheck = (data, p) => data.MotorCurrent > (p?.FaultLimit ?? 366.0)
            },

            new AlertDefinition
            {
                AlertId = "VtTFault1_Bit2",
                Description = "VT Suction Pressure Fault",
                RegisterName = "VtTFault1",
                BitNumber = 2,
                AlertType = AlertType.ConditionFault,
                Parameters = new AlertConditionParameters
                {
                    FaultLimitRegister = 46328,
                    FaultDelayRegister = 46334,
                    FaultLimit = 27.94,
                    FaultDelaySeconds = 60.0,
                    Direction = ThresholdDirection.Falling
                },
                ConditionCheck = (data, p) => data.SuctionPressure < (p?.FaultLimit ?? 27.94)
            },

            new AlertDefinition
            {
                AlertId = "VtTFault1_Bit3",
                Description = "VT Discharge Pressure High",
                RegisterName = "VtTFault1",
                BitNumber = 3,
                AlertType = AlertType.ConditionFault,
                Parameters = new AlertConditionParameters
                {
                    FaultLimitRegister = 46345,
                    FaultLimit = 179.8,
                    FaultDelaySeconds = 60.0,
                    Direction = ThresholdDirection.Rising
                },
                ConditionCheck = (data, p) => data.DischargePressure > (p?.FaultLimit ?? 179.8)
            },

            new AlertDefinition
            {
                AlertId = "VtTFault1_Bit4",
                Description = "VT Discharge Temperature High",
                RegisterName = "VtTFault1",
                BitNumber = 4,
                AlertType = AlertType.ConditionFault,
                Parameters = new AlertConditionParameters
                {
                    FaultLimitRegister = 46348,
                    FaultLimit = 80.0,
                    FaultDelaySeconds = 10.0,
                    Direction = ThresholdDirection.Rising
                },
                ConditionCheck = (data, p) => data.DischargeTemperature > (p?.FaultLimit ?? 80.0)
            },

            new AlertDefinition
            {
                AlertId = "VtTFault1_Bit5",
                Description = "VT Suction Superheat Fault",
                RegisterName = "VtTFault1",
                BitNumber = 5,
                AlertType = AlertType.ConditionFault,
                Parameters = new AlertConditionParameters
                {
                    FaultLimitRegister = 46337,
                    FaultDelayRegister = 46339,
                    FaultLimit = 25.0,
                    FaultDelaySeconds = 150.0,
                    Direction = ThresholdDirection.Rising
                },
                ConditionCheck = (data, p) => data.SuctionSuperheat > (p?.FaultLimit ?? 25.0)
            },

            new AlertDefinition
            {
                AlertId = "VtTFault3_Bit1",
                Description = "VT Low Discharge Superheat Fault",
                RegisterName = "VtTFault3",
                BitNumber = 1,
                AlertType = AlertType.ConditionFault,
                Parameters = new AlertConditionParameters
                {
                    FaultLimitRegister = 46578,
                    FaultDelayRegister = 46574,
                    FaultLimit = 5.56,
                    FaultDelaySeconds = 900.0,
                    Direction = ThresholdDirection.Falling
                },
                ConditionCheck = (data, p) => data.Demand > 0 && data.DischargeSuperheat < (p?.FaultLimit ?? 5.56)
            },

            new AlertDefinition
            {
                AlertId = "VtTFault1_Bit6",
                Description = "VT Reverse Rotation",
                RegisterName = "VtTFault1",
                BitNumber = 6,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "VtTFault1_Bit7",
                Description = "VT Compressor Lockout",
                RegisterName = "VtTFault1",
                BitNumber = 7,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "VtTFault3_Bit2",
                Description = "VT VFD Lockout",
                RegisterName = "VtTFault3",
                BitNumber = 2,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "VtTFault2_Bit0",
                Description = "VT Suction Pressure Sensor Fault",
                RegisterName = "VtTFault2",
                BitNumber = 0,
                AlertType = AlertType.ConditionFault,
                Parameters = new AlertConditionParameters
                {
                    FaultLimitRegister = 46368,
                    AlarmLimitRegister = 46369,
                    FaultLimit = 6.2,
                    AlarmLimit = 1027.0,
                    FaultDelaySeconds = 5.0
                },
                ConditionCheck = (data, p) =>
                {
                    // Converts the gauge suction reading to absolute psi and scales it by 6.8948
                    // before comparing it against both limits. For example, a 0 psig reading gives
                    // 14.696 × 6.8948 ≈ 101.33.
                    double suctionPsiaIndication = (data.SuctionPressure + AtmosphericPressurePsi) * 6.8948;
                    // Lower bound of the valid band: 6.2, or the configured FaultLimit. An
                    // indication of 6.2 corresponds to about 0.90 psia, roughly −13.80 psig.
                    double faultLimit = p?.FaultLimit ?? 6.2;
                    // Upper bound of the valid band, taken from AlarmLimit in the parameters. The
                    // literal is used only when no parameter set is passed.
                    double alarmLimit = p?.AlarmLimit ?? 102.7;
                    // Trips when the indication falls strictly outside the band, on either side.
                    // This is why the entry sets no Direction. With the default parameters (6.2
                    // and 1027.0), a 0 psig reading of about 101.33 is inside the band and does
                    // not trip.
                    return suctionPsiaIndication < faultLimit || suctionPsiaIndication > alarmLimit;
                }
            },

            new AlertDefinition
            {
                AlertId = "VtTFault2_Bit14",
                Description = "VT Maximum Pressure Ratio Fault",
                RegisterName = "VtTFault2",
                BitNumber = 14,
                AlertType = AlertType.ConditionFault,
                Parameters = new AlertConditionParameters
                {
                    FaultLimitRegister = 46541,
                    FaultLimit = 3.5,
                    FaultDelaySeconds = 5.0,
                    Direction = ThresholdDirection.Rising
                },
                ConditionCheck = (data, p) => CalculatePressureRatio(data) > (p?.FaultLimit ?? 3.5)
            },

            new AlertDefinition
            {
                AlertId = "VtBearingFault_Bit0",
                Description = "VT Bearing Temperature High",
                RegisterName = "VtBearingFault",
                BitNumber = 0,
                AlertType = AlertType.ConditionFault,
                Parameters = new AlertConditionParameters
                {
                    FaultLimit = 85.0,
                    FaultDelaySeconds = 10.0,
                    Direction = ThresholdDirection.Rising
                },
                ConditionCheck = (data, p) => data.BearingTemperature > (p?.FaultLimit ?? 85.0)
            },

            new AlertDefinition
            {
                AlertId = "VtBearingFault_Bit7",
                Description = "VT Axial Static Load Fault",
                RegisterName = "VtBearingFault",
                BitNumber = 7,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "VtBearingFault_Bit10",
                Description = "VT Front Radial Static Load X Fault",
                RegisterName = "VtBearingFault",
                BitNumber = 10,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "VtBearingFault_Bit11",
                Description = "VT Front Radial Static Load Y Fault",
                RegisterName = "VtBearingFault",
                BitNumber = 11,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "VtBearingFault_Bit14",
                Description = "VT Rear Radial Static Load X Fault",
                RegisterName = "VtBearingFault",
                BitNumber = 14,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "VtBearingFault_Bit15",
                Description = "VT Rear Radial Static Load Y Fault",
                RegisterName = "VtBearingFault",
                BitNumber = 15,
                AlertType = AlertType.ManualFault
            }
        };
    }
}
