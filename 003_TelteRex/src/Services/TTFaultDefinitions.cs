/*
 * Builds the fixed table of alert definitions for the TT compressor. Each entry ties one bit of a
 * named status register (FaultWord1, BearingFaults, MotorFaults or SensorFaults) to an alert ID, a
 * description and an alert type. Condition-fault entries carry a ConditionCheck delegate that
 * reads the current CompressorSystemData and an optional parameter set and returns whether the
 * fault condition holds. Manual-fault entries here carry no delegate. The two private helpers
 * serve those delegates: one turns gauge pressures into an absolute discharge-to-suction ratio,
 * the other rescales the low-suction limit while the compressor is starting.
 */
namespace TelteRex.Services;

/// <summary>
/// TT compressor fault and alarm bit definitions.
/// All "limit" values are engineering-unit constants.
/// </summary>
public static class TTFaultDefinitions
{
    /// <summary>
    /// Standard atmosphere in psi, added to gauge readings to get absolute pressure. A reading of 0
    /// psig therefore becomes 14.696 psia rather than zero, which keeps both the ratio division and
    /// the startup scaling away from a zero or negative base under normal suction.
    /// </summary>
    private const double AtmosphericPressurePsi = 14.696;

    /// <summary>
    /// Scales a gauge-pressure limit by a factor on the absolute scale rather than the gauge scale.
    /// It is used only by the low-suction check, and only while the compressor reports that it is
    /// starting. A factor below 1 lowers the limit, and a factor above 1 raises it.
    /// </summary>
    private static double ApplySuctionPressureStartupFactor(double gaugeLimit, double factor)
    {
        // Converts to absolute, multiplies, then converts back to gauge. For example, with the
        // 29.0 psig limit and the 0.85 factor: (29.0 + 14.696) × 0.85 = 37.1416 psia, and 37.1416
        // − 14.696 ≈ 22.45 psig. Scaling the gauge value directly would instead give 24.65 psig.
        return ((gaugeLimit + AtmosphericPressurePsi) * factor) - AtmosphericPressurePsi;
    }

    /// <summary>
    /// Returns the ratio of absolute discharge pressure to absolute suction pressure, computed from
    /// the gauge readings in the data. The TT pressure-ratio fault compares this value against its
    /// limit.
    /// </summary>
    private static double CalculatePressureRatio(CompressorSystemData data)
    {
        // Shifts the gauge suction reading onto the absolute scale so the ratio is not distorted
        // near 0 psig.
        double suctionAbsolute = data.SuctionPressure + AtmosphericPressurePsi;
        // The discharge reading gets the same shift so that both sides of the ratio use the same
        // scale.
        double dischargeAbsolute = data.DischargePressure + AtmosphericPressurePsi;
        // When absolute suction is zero or negative (gauge suction at or below −14.696), the
        // method returns 0 instead of dividing. Against a positive limit, the ratio fault then
        // does not trip. For example, suction 50 psig and discharge 300 psig give 314.696 / 64.696
        // ≈ 4.86, which is under the 9.0 default. At 20 psig suction, the ratio first exceeds 9.0
        // once discharge rises above about 297.57 psig.
        return suctionAbsolute <= 0 ? 0 : dischargeAbsolute / suctionAbsolute;
    }

    /// <summary>
    /// Returns every TT alert definition as a newly built array, with newly created definition
    /// objects on each call. A caller that changes an entry or a Parameters object does not affect
    /// what later calls return. For each ConditionFault entry that sets Parameters, the literal
    /// fallback inside its delegate matches that entry's FaultLimit. So passing null for the
    /// parameter set gives the same result as passing the entry's own Parameters.
    /// </summary>
    public static AlertDefinition[] GetDefinitions()
    {
        // Entries are grouped by register in this order: FaultWord1, then BearingFaults,
        // MotorFaults and SensorFaults. Within each group they run in ascending bit order. Only
        // FaultWord1 entries are ConditionFault. All BearingFaults, MotorFaults and SensorFaults
        // entries are ManualFault and carry no delegate.
        return new[]
        {
            new AlertDefinition
            {
                // In every entry, AlertId is the register name joined to the bit number, so the ID
                // is unique as long as each register/bit pair appears once. For ConditionFault
                // entries, the delegate receives the data snapshot and a possibly null parameter
                // set. A null set makes "p?.FaultLimit" null, and the "??" then supplies the
                // literal. The register-number fields in Parameters are carried as data only; no
                // delegate in this class reads them. Bit 8 has no Parameters at all and trips on
                // any positive controller state.
                AlertId = "FaultWord1_Bit0",
                Description = "Inverter Temperature High Fault",
                RegisterName = "FaultWord1",
                BitNumber = 0,
                AlertType = AlertType.ConditionFault,
                Parameters = new AlertConditionParameters
                {
                    FaultLimitRegister = 40242,
                    FaultLimit = 70.0,
                    Direction = ThresholdDirection.Rising
                },
                ConditionCheck = (data, p) => data.InverterTemperature > (p?.FaultLimit ?? 70.0)
            },

            new AlertDefinition
            {
                AlertId = "FaultWord1_Bit1",
                Description = "Discharge Temperature High Fault",
                RegisterName = "FaultWord1",
                BitNumber = 1,
                AlertType = AlertType.ConditionFault,
                Parameters = new AlertConditionParameters
                {
                    FaultLimitRegister = 40243,
                    FaultLimit = 121.1,
                    Direction = ThresholdDirection.Rising
                },
                ConditionCheck = (data, p) => data.DischargeTemperature > (p?.FaultLimit ?? 121.1)
            },

            new AlertDefinition
            {
                AlertId = "FaultWord1_Bit2",
                Description = "Suction Pressure Low Fault",
                RegisterName = "FaultWord1",
                BitNumber = 2,
                AlertType = AlertType.ConditionFault,
                Parameters = new AlertConditionParameters
                {
                    AlarmLimitRegister = 40226,
                    FaultLimitRegister = 40244,
                    FaultDelayRegister = 40059,
                    AlarmFaultFactorRegister = 40058,
                    FaultLimit = 29.0,
                    FaultDelaySeconds = 5.0,
                    AlarmFaultFactor = 0.85,
                    Direction = ThresholdDirection.Falling
                },
                ConditionCheck = (data, p) =>
                {
                    // Starts from the configured limit, or 29.0 psig when no parameter set is
                    // passed.
                    double limitPsi = p?.FaultLimit ?? 29.0;
                    // The startup adjustment needs three things at once: the data flagged as
                    // starting, a non-null parameter set and a factor value. With a null parameter
                    // set, the plain 29.0 limit applies even during startup, because the factor is
                    // read only from the parameters.
                    if (data.IsStarting && p != null && p.AlarmFaultFactor.HasValue)
                    {
                        // With the default parameters (29.0 and 0.85), this lowers the limit to
                        // about 22.45 psig while starting. Suction can then dip further than in
                        // steady running before the fault trips.
                        limitPsi = ApplySuctionPressureStartupFactor(limitPsi, p.AlarmFaultFactor.Value);
                    }

                    // Uses a strict comparison, so suction exactly at the limit does not trip. For
                    // example, with the default parameters in steady running, 28.9 psig trips and
                    // 29.0 does not.
                    return data.SuctionPressure < limitPsi;
                }
            },

            new AlertDefinition
            {
                AlertId = "FaultWord1_Bit3",
                Description = "Discharge Pressure High Fault",
                RegisterName = "FaultWord1",
                BitNumber = 3,
                AlertType = AlertType.ConditionFault,
                Parameters = new AlertConditionParameters
                {
                    AlarmLimitRegister = 40223,
                    FaultLimitRegister = 40241,
                    FaultLimit = 362.6,
                    FaultDelaySeconds = 2.0,
                    Direction = ThresholdDirection.Rising
                },
                ConditionCheck = (data, p) => data.DischargePressure > (p?.FaultLimit ?? 362.6)
            },

            new AlertDefinition
            {
                AlertId = "FaultWord1_Bit4",
                Description = "Three-Phase Overcurrent Fault",
                RegisterName = "FaultWord1",
                BitNumber = 4,
                AlertType = AlertType.ConditionFault,
                Parameters = new AlertConditionParameters
                {
                    AlarmLimitRegister = 40230,
                    FaultLimitRegister = 40248,
                    FaultLimit = 150.0,
                    FaultDelaySeconds = 2.0,
                    Direction = ThresholdDirection.Rising
                },
                ConditionCheck = (data, p) => data.MotorCurrent > (p?.FaultLimit ?? 150.0)
            },

            new AlertDefinition
            {
                AlertId = "FaultWord1_Bit5",
                Description = "Cavity Temperature High Fault",
                RegisterName = "FaultWord1",
                BitNumber = 5,
                AlertType = AlertType.ConditionFault,
                Parameters = new AlertConditionParameters
                {
                    AlarmLimitRegister = 40227,
                    FaultLimitRegister = 40245,
                    FaultLimit = 80.0,
                    Direction = ThresholdDirection.Rising
                },
                ConditionCheck = (data, p) => data.CavityTemperature > (p?.FaultLimit ?? 80.0)
            },

            new AlertDefinition
            {
                AlertId = "FaultWord1_Bit7",
                Description = "Pressure Ratio High Fault",
                RegisterName = "FaultWord1",
                BitNumber = 7,
                AlertType = AlertType.ConditionFault,
                Parameters = new AlertConditionParameters
                {
                    AlarmLimitRegister = 40229,
                    FaultLimitRegister = 40247,
                    FaultLimit = 9.0,
                    Direction = ThresholdDirection.Rising
                },
                ConditionCheck = (data, p) => CalculatePressureRatio(data) > (p?.FaultLimit ?? 9.0)
            },

            new AlertDefinition
            {
                AlertId = "FaultWord1_Bit8",
                Description = "Bearing/Motor Controller Fault",
                RegisterName = "FaultWord1",
                BitNumber = 8,
                AlertType = AlertType.ConditionFault,
                ConditionCheck = (data, p) => data.BearingMotorControllerState > 0
            },

            new AlertDefinition
            {
                AlertId = "FaultWord1_Bit9",
                Description = "Sensor Fault",
                RegisterName = "FaultWord1",
                BitNumber = 9,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "FaultWord1_Bit10",
                Description = "SCR Temperature High Fault",
                RegisterName = "FaultWord1",
                BitNumber = 10,
                AlertType = AlertType.ConditionFault,
                Parameters = new AlertConditionParameters
                {
                    AlarmLimitRegister = 42041,
                    FaultLimitRegister = 42042,
                    FaultLimit = 70.0,
                    Direction = ThresholdDirection.Rising
                },
                ConditionCheck = (data, p) => data.ScrTemperature > (p?.FaultLimit ?? 70.0)
            },

            new AlertDefinition
            {
                AlertId = "FaultWord1_Bit11",
                Description = "Lockout",
                RegisterName = "FaultWord1",
                BitNumber = 11,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "FaultWord1_Bit12",
                Description = "Winding Temperature High Fault",
                RegisterName = "FaultWord1",
                BitNumber = 12,
                AlertType = AlertType.ManualFault,
                Parameters = new AlertConditionParameters
                {
                    FaultLimitRegister = 41892
                }
            },

            new AlertDefinition
            {
                AlertId = "FaultWord1_Bit13",
                Description = "Suction Superheat High Fault",
                RegisterName = "FaultWord1",
                BitNumber = 13,
                AlertType = AlertType.ConditionFault,
                Parameters = new AlertConditionParameters
                {
                    FaultLimitRegister = 42062,
                    FaultLimit = 38.0,
                    Direction = ThresholdDirection.Rising
                },
                ConditionCheck = (data, p) => data.SuctionSuperheat > (p?.FaultLimit ?? 38.0)
            },

            new AlertDefinition
            {
                AlertId = "FaultWord1_Bit14",
                Description = "Earth Leakage Current High Fault",
                RegisterName = "FaultWord1",
                BitNumber = 14,
                AlertType = AlertType.ManualFault,
                Parameters = new AlertConditionParameters
                {
                    FaultLimitRegister = 40444,
                    FaultLimit = 500.0
                }
            },

            new AlertDefinition
            {
                AlertId = "FaultWord1_Bit15",
                Description = "Soft Start Temperature High Fault",
                RegisterName = "FaultWord1",
                BitNumber = 15,
                AlertType = AlertType.ManualFault,
                Parameters = new AlertConditionParameters
                {
                    FaultLimitRegister = 40304,
                    FaultLimit = 80.0
                }
            },

            new AlertDefinition
            {
                AlertId = "BearingFaults_Bit4",
                Description = "Calibration Failed",
                RegisterName = "BearingFaults",
                BitNumber = 4,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "BearingFaults_Bit5",
                Description = "Startup Calibration Check Fault",
                RegisterName = "BearingFaults",
                BitNumber = 5,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "BearingFaults_Bit6",
                Description = "Axial Displacement Fault",
                RegisterName = "BearingFaults",
                BitNumber = 6,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "BearingFaults_Bit7",
                Description = "Axial Overcurrent Fault",
                RegisterName = "BearingFaults",
                BitNumber = 7,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "BearingFaults_Bit8",
                Description = "Front Radial X Displacement Fault",
                RegisterName = "BearingFaults",
                BitNumber = 8,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "BearingFaults_Bit9",
                Description = "Front Radial Y Displacement Fault",
                RegisterName = "BearingFaults",
                BitNumber = 9,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "BearingFaults_Bit10",
                Description = "Front Radial X Overcurrent Fault",
                RegisterName = "BearingFaults",
                BitNumber = 10,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "BearingFaults_Bit11",
                Description = "Front Radial Y Overcurrent Fault",
                RegisterName = "BearingFaults",
                BitNumber = 11,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "BearingFaults_Bit12",
                Description = "Rear Radial X Displacement Fault",
                RegisterName = "BearingFaults",
                BitNumber = 12,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "BearingFaults_Bit13",
                Description = "Rear Radial Y Displacement Fault",
                RegisterName = "BearingFaults",
                BitNumber = 13,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "BearingFaults_Bit14",
                Description = "Rear Radial X Overcurrent Fault",
                RegisterName = "BearingFaults",
                BitNumber = 14,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "BearingFaults_Bit15",
                Description = "Rear Radial Y Overcurrent Fault",
                RegisterName = "BearingFaults",
                BitNumber = 15,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "MotorFaults_Bit0",
                Description = "Motor Single Phase Overcurrent",
                RegisterName = "MotorFaults",
                BitNumber = 0,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "MotorFaults_Bit1",
                Description = "DC Bus Overvoltage",
                RegisterName = "MotorFaults",
                BitNumber = 1,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "MotorFaults_Bit2",
                Description = "Motor Overcurrent Alarm",
                RegisterName = "MotorFaults",
                BitNumber = 2,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "MotorFaults_Bit3",
                Description = "Motor Overcurrent Fault",
                RegisterName = "MotorFaults",
                BitNumber = 3,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "MotorFaults_Bit4",
                Description = "Inverter Error",
                RegisterName = "MotorFaults",
                BitNumber = 4,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "MotorFaults_Bit5",
                Description = "Rotor Starting Torque Fault",
                RegisterName = "MotorFaults",
                BitNumber = 5,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "MotorFaults_Bit6",
                Description = "Bearing Fault",
                RegisterName = "MotorFaults",
                BitNumber = 6,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "MotorFaults_Bit7",
                Description = "Bearing Alarm Active",
                RegisterName = "MotorFaults",
                BitNumber = 7,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "MotorFaults_Bit8",
                Description = "Low Inverter Current",
                RegisterName = "MotorFaults",
                BitNumber = 8,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "MotorFaults_Bit9",
                Description = "DC Bus Under/Over Voltage Fault",
                RegisterName = "MotorFaults",
                BitNumber = 9,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "MotorFaults_Bit10",
                Description = "24 VDC Out of Range",
                RegisterName = "MotorFaults",
                BitNumber = 10,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "MotorFaults_Bit11",
                Description = "Low Motor Back EMF",
                RegisterName = "MotorFaults",
                BitNumber = 11,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "MotorFaults_Bit12",
                Description = "EEPROM Checksum Fault",
                RegisterName = "MotorFaults",
                BitNumber = 12,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "MotorFaults_Bit13",
                Description = "Generator Mode Active",
                RegisterName = "MotorFaults",
                BitNumber = 13,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "MotorFaults_Bit14",
                Description = "SCR Ripple Voltage Fault",
                RegisterName = "MotorFaults",
                BitNumber = 14,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "MotorFaults_Bit15",
                Description = "System in Startup Mode",
                RegisterName = "MotorFaults",
                BitNumber = 15,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "SensorFaults_Bit0",
                Description = "Inverter Temperature Sensor Fault",
                RegisterName = "SensorFaults",
                BitNumber = 0,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "SensorFaults_Bit1",
                Description = "Cavity Temperature Sensor Fault",
                RegisterName = "SensorFaults",
                BitNumber = 1,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "SensorFaults_Bit2",
                Description = "Suction Temperature Sensor Fault",
                RegisterName = "SensorFaults",
                BitNumber = 2,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "SensorFaults_Bit3",
                Description = "Discharge Temperature Sensor Fault",
                RegisterName = "SensorFaults",
                BitNumber = 3,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "SensorFaults_Bit4",
                Description = "Suction Pressure Sensor Fault",
                RegisterName = "SensorFaults",
                BitNumber = 4,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "SensorFaults_Bit5",
                Description = "Discharge Pressure Sensor Fault",
                RegisterName = "SensorFaults",
                BitNumber = 5,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "SensorFaults_Bit6",
                Description = "Invalid Bearing Calibration",
                RegisterName = "SensorFaults",
                BitNumber = 6,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "SensorFaults_Bit7",
                Description = "Inverter Cooling Control",
                RegisterName = "SensorFaults",
                BitNumber = 7,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "SensorFaults_Bit8",
                Description = "Motor Cooling Control",
                RegisterName = "SensorFaults",
                BitNumber = 8,
                AlertType = AlertType.ManualFault
            },

            new AlertDefinition
            {
                AlertId = "SensorFaults_Bit9",
                Description = "Soft Start Temperature Sensor Fault",
                RegisterName = "SensorFaults",
                BitNumber = 9,
                AlertType = AlertType.ManualFault
            }
        };
    }
}
