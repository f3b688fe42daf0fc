/*
 * Defines the alert set for a simulated compressor. It has seven condition alarms and two manual
 * alarms, each tied to a bit of a named alarm register. Each condition alarm carries default
 * limit, delay, hysteresis and register numbers, plus a ConditionCheck predicate over
 * CompressorSystemData. The predicate falls back to its hard-coded limit when it gets no
 * parameters. The two manual alarms carry only an id, a description and a bit. Two private helpers
 * turn gauge pressures into absolute pressures by adding atmospheric pressure: one scales the
 * suction limit during startup, the other computes the discharge-to-suction ratio.
 */
namespace TelteRex.Services
{
    /// <summary>
    /// Stateless holder: every member is static, and the only state is the atmospheric constant.
    /// </summary>
    public static class TTAlarmDefinitions
    {
        /// <summary>
        /// Standard atmospheric pressure in psi. Adding it to a gauge reading gives absolute
        /// pressure, so that ratios and scale factors work on absolute values.
        /// </summary>
        private const double AtmosphericPressurePsi = 14.696;

        /// <summary>
        /// Scales a gauge limit in absolute terms and converts back to gauge. For the suction
        /// defaults, (35 + 14.696) * 0.85 - 14.696 ≈ 27.55 psig. Scaling the gauge value directly
        /// would give 29.75.
        /// </summary>
        private static double ApplySuctionPressureStartupFactor(double gaugeLimit, double factor)
        {
            // The factor multiplies the absolute pressure, so a factor below 1 lowers the gauge
            // result by more than the same factor applied to the gauge number alone.
            return (gaugeLimit + AtmosphericPressurePsi) * factor - AtmosphericPressurePsi;
        }

        /// <summary>
        /// Ratio of absolute discharge pressure to absolute suction pressure. With 35 psig suction
        /// and 350 psig discharge it gives 364.696 / 49.696 ≈ 7.34, under the default limit of 8.
        /// </summary>
        private static double CalculatePressureRatio(CompressorSystemData data)
        {
            var suctionAbsolute = data.SuctionPressure + AtmosphericPressurePsi;
            var dischargeAbsolute = data.DischargePressure + AtmosphericPressurePsi;

            // When absolute suction is zero or negative (a gauge reading at or below -14.696), the
            // method returns 0 instead of dividing. A ratio of 0 never exceeds a positive limit,
            // so the ratio alarm stays off.
            return suctionAbsolute > 0 ? dischargeAbsolute / suctionAbsolute : 0.0;
        }

        /// <summary>
        /// Returns all alert definitions for the simulator
        /// </summary>
        public static AlertDefinition[] GetDefinitions()
        {
            // Each call builds a new array of new definition objects, so callers that change one
            // result do not affect later calls.
            return new AlertDefinition[]
            {
                // =====================================================
                // ConditionAlarm: condition-based alarms
                // =====================================================

                new AlertDefinition
                {
                    // ConditionCheck compares only the live value with the limit, using a strict
                    // comparison. The delays, hysteresis and Direction in Parameters are not read
                    // inside any predicate here. The default inside the predicate matches
                    // AlarmLimit, so omitting the parameters gives the same threshold.
                    AlertId = "CCAlarm_InverterTemperatureHigh",
                    Description = "Inverter Temperature High Alarm",
                    RegisterName = "CCAlarms",
                    BitNumber = 0,
                    AlertType = AlertType.ConditionAlarm,
                    Parameters = new AlertConditionParameters
                    {
                        AlarmLimitRegister = 40224,
                        AlarmLimit = 65.0,
                        AlarmDelaySeconds = 2.0,
                        AlarmClearDelaySeconds = 1.0,
                        AlarmHysteresis = 2.0,
                        Direction = ThresholdDirection.Rising
                    },
                    ConditionCheck = (data, p) => data.InverterTemperature > (p?.AlarmLimit ?? 65)
                },

                new AlertDefinition
                {
                    AlertId = "CCAlarm_SuctionPressureLow",
                    Description = "Suction Pressure Low Alarm",
                    RegisterName = "CCAlarms",
                    BitNumber = 2,
                    AlertType = AlertType.ConditionAlarm,
                    Parameters = new AlertConditionParameters
                    {
                        AlarmLimitRegister = 40226,
                        AlarmFaultFactorRegister = 40058,
                        AlarmDelayRegister = 40059,
                        AlarmLimit = 35.0,
                        AlarmDelaySeconds = 5.0,
                        AlarmClearDelaySeconds = 2.0,
                        AlarmHysteresis = 2.0,
                        AlarmFaultFactor = 0.85,
                        Direction = ThresholdDirection.Falling
                    },
                    ConditionCheck = (data, p) =>
                    {
                        // The threshold starts from the parameter limit, or 35 psig when no
                        // parameters are passed.
                        var threshold = p?.AlarmLimit ?? 35;

                        // The threshold is lowered only while the compressor is starting and a
                        // fault factor is set. The ?. test also proves p is non-null, which makes
                        // p.AlarmFaultFactor.Value safe on the next lines.
                        if (data.IsStarting && p?.AlarmFaultFactor != null)
                        {
                            // With the default 0.85 factor the threshold drops from 35 to about
                            // 27.55 psig during startup, so suction can dip lower before the alarm
                            // condition holds.
                            threshold = ApplySuctionPressureStartupFactor(
                                threshold,
                                p.AlarmFaultFactor.Value);
                        }

                        // Falling alarm: the condition holds only strictly below the threshold. A
                        // reading exactly at 35 does not trip it.
                        return data.SuctionPressure < threshold;
                    }
                },

                new AlertDefinition
                {
                    AlertId = "CCAlarm_DischargePressureHigh",
                    Description = "Discharge Pressure High Alarm",
                    RegisterName = "CCAlarms",
                    BitNumber = 3,
                    AlertType = AlertType.ConditionAlarm,
                    Parameters = new AlertConditionParameters
                    {
                        AlarmLimitRegister = 40223,
                        AlarmLimit = 350.0,
                        AlarmDelaySeconds = 3.0,
                        AlarmClearDelaySeconds = 1.0,
                        AlarmHysteresis = 5.0,
                        Direction = ThresholdDirection.Rising
                    },
                    ConditionCheck = (data, p) => data.DischargePressure > (p?.AlarmLimit ?? 350)
                },

                new AlertDefinition
                {
                    AlertId = "CCAlarm_ThreePhaseOvercurrent",
                    Description = "Three-Phase Overcurrent Alarm",
                    RegisterName = "CCAlarms",
                    BitNumber = 4,
                    AlertType = AlertType.ConditionAlarm,
                    Parameters = new AlertConditionParameters
                    {
                        AlarmLimitRegister = 40230,
                        AlarmLimit = 130.0,
                        AlarmDelaySeconds = 3.0,
                        AlarmClearDelaySeconds = 1.0,
                        AlarmHysteresis = 5.0,
                        Direction = ThresholdDirection.Rising
                    },
                    ConditionCheck = (data, p) => data.MotorCurrent > (p?.AlarmLimit ?? 130)
                },

                new AlertDefinition
                {
                    AlertId = "CCAlarm_CavityTemperatureHigh",
                    Description = "Cavity Temperature High Alarm",
                    RegisterName = "CCAlarms",
                    BitNumber = 5,
                    AlertType = AlertType.ConditionAlarm,
                    Parameters = new AlertConditionParameters
                    {
                        AlarmLimitRegister = 40227,
                        AlarmLimit = 75.0,
                        AlarmDelaySeconds = 5.0,
                        AlarmClearDelaySeconds = 2.0,
                        AlarmHysteresis = 3.0,
                        Direction = ThresholdDirection.Rising
                    },
                    ConditionCheck = (data, p) => data.CavityTemperature > (p?.AlarmLimit ?? 75)
                },

                new AlertDefinition
                {
                    AlertId = "CCAlarm_PressureRatioHigh",
                    Description = "Pressure Ratio High Alarm",
                    RegisterName = "CCAlarms",
                    BitNumber = 7,
                    AlertType = AlertType.ConditionAlarm,
                    Parameters = new AlertConditionParameters
                    {
                        AlarmLimitRegister = 40229,
                        AlarmLimit = 8.0,
                        AlarmDelaySeconds = 3.0,
                        AlarmClearDelaySeconds = 1.0,
                        AlarmHysteresis = 0.2,
                        Direction = ThresholdDirection.Rising
                    },
                    ConditionCheck = (data, p) => CalculatePressureRatio(data) > (p?.AlarmLimit ?? 8)
                },

                new AlertDefinition
                {
                    AlertId = "CCAlarm_ScrTemperatureHigh",
                    Description = "SCR Temperature High Alarm",
                    RegisterName = "CCAlarms",
                    BitNumber = 8,
                    AlertType = AlertType.ConditionAlarm,
                    Parameters = new AlertConditionParameters
                    {
                        AlarmLimitRegister = 42041,
                        AlarmLimit = 65.0,
                        AlarmDelaySeconds = 3.0,
                        AlarmClearDelaySeconds = 1.0,
                        AlarmHysteresis = 2.0,
                        Direction = ThresholdDirection.Rising
                    },
                    ConditionCheck = (data, p) => data.ScrTemperature > (p?.AlarmLimit ?? 65)
                },

                // =====================================================
                // ManualAlarm: SET/RESET only
                // =====================================================

                new AlertDefinition
                {
                    AlertId = "SensorAlarm_InverterCoolingControl",
                    Description = "Inverter Cooling Control Alarm",
                    RegisterName = "SensorAlarms",
                    BitNumber = 7,
                    AlertType = AlertType.ManualAlarm
                },
                new AlertDefinition
                {
                    AlertId = "SensorAlarm_MotorCoolingControl",
                    Description = "Motor Cooling Control Alarm",
                    RegisterName = "SensorAlarms",
                    BitNumber = 8,
                    AlertType = AlertType.ManualAlarm
                }
            };
        }
    }
}
