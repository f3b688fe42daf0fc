using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services
{
    /// <summary>
    /// Core simulation engine for calculating compressor behaviors including
    /// speed ramping and power calculation.
    /// </summary>
    public class SimulationEngine
    {
        private readonly EquationEngine _equationEngine;
        /// <summary>
        /// Keyed as "{compressorId}_Speed". State persists between calls until it is cleared or
        /// reset.
        /// </summary>
        private readonly Dictionary<string, RampingState> _rampingStates = new Dictionary<string, RampingState>();

        public SimulationEngine(EquationEngine equationEngine)
        {
            _equationEngine = equationEngine ?? throw new ArgumentNullException(nameof(equationEngine));
        }

        /// <summary>
        /// Calculates the current speed based on target demand and ramping configuration.
        /// </summary>
        public double CalculateRampedSpeed(
            string compressorId,
            double currentDemand,
            SpeedCalculationSettings settings,
            Dictionary<string, object> currentValues)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            var stateKey = $"{compressorId}_Speed";

            // Get or create ramping state
            if (!_rampingStates.TryGetValue(stateKey, out var state))
            {
                state = new RampingState
                {
                    CurrentValue = 0,
                    TargetValue = 0,
                    StartValue = 0,
                    StartTime = DateTime.Now,
                    PreviousDemand = 0
                };
                _rampingStates[stateKey] = state;
            }

            // Calculate target speed from demand
            double targetSpeed = 0;

            // Zero or negative demand leaves the target at 0, and a missing formula or blank
            // expression does the same.
            if (currentDemand > 0 && settings.Formula != null)
            {
                var expression = settings.Formula.GetEquationString();
                if (!string.IsNullOrWhiteSpace(expression))
                {
                    try
                    {
                        var vars = new Dictionary<string, object> { { "demand", currentDemand } };

                        // Add variable mappings if specified
                        if (settings.Formula.Variables != null)
                        {
                            foreach (var (varName, sourceValue) in settings.Formula.Variables)
                            {
                                // A mapped variable whose source is absent stays unset. If
                                // evaluation then throws, the fallback below applies.
                                if (currentValues.TryGetValue(sourceValue, out var value))
                                {
                                    vars[varName] = value;
                                }
                            }
                        }

                        targetSpeed = _equationEngine.Evaluate(expression, vars);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[SimulationEngine] Error calculating target speed: {ex.Message}");
                        // Fallback scaling: a demand of 50 gives 9000 RPM, which is still clamped
                        // below.
                        targetSpeed = currentDemand * 180;
                    }
                }
            }

            // Apply speed limits
            if (targetSpeed > 0)
            {
                targetSpeed = Math.Clamp(targetSpeed, settings.MinSpeedRPM, settings.MaxSpeedRPM);
            }

            // Update ramping state when target changes significantly
            bool shouldUpdateTarget = false;

            // Check if this is start-up (transitioning from 0 to demand)
            if (state.PreviousDemand == 0 && currentDemand > 0)
            {
                shouldUpdateTarget = true;
            }
            else if (Math.Abs(targetSpeed - state.TargetValue) > 100) // Significant demand change
            {
                shouldUpdateTarget = true;
            }

            if (shouldUpdateTarget)
            {
                state.StartValue = state.CurrentValue;
                state.TargetValue = targetSpeed;
                state.StartTime = DateTime.Now;
            }

            // When demand is 0, reset ramping state for quick start-up next time
            if (currentDemand == 0)
            {
                state.CurrentValue = 0;
                state.PreviousDemand = 0;
                return 0;
            }

            // Calculate current speed with ramping
            var elapsed = (DateTime.Now - state.StartTime).TotalSeconds;
            var rampDuration = settings.RampDurationSeconds;

            // A duration of 0 or less jumps straight to the target and never divides by it.
            if (elapsed >= rampDuration)
            {
                // Ramping complete
                state.CurrentValue = state.TargetValue;
            }
            else
            {
                // Apply easing function
                var progress = elapsed / rampDuration;
                var easedProgress = ApplyEasing(progress, settings.EasingFunction);

                // Interpolate between start and target
                state.CurrentValue = state.StartValue + (state.TargetValue - state.StartValue) * easedProgress;
            }

            // Remember previous demand for next iteration
            state.PreviousDemand = currentDemand;

            return state.CurrentValue;
        }

        /// <summary>
        /// Calculates power (Requested and Actual) based on speed using the configured power calculation.
        /// </summary>
        public (double RequestedKW, double ActualKW) CalculatePowerFromSpeed(
            double speedRPM,
            PowerCalculationSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            // Method 1: Lookup Table (preferred for accuracy)
            if (settings.Method == "LookupTable" && settings.LookupTable != null && settings.LookupTable.Count > 0)
            {
                return InterpolatePowerFromLookupTable(speedRPM, settings.LookupTable);
            }

            // Method 2: Polynomial (legacy, less accurate)
            // Only use if enabled and has coefficients
            if (settings.Method == "Polynomial" && settings.AlternativePolynomial?.Enabled == true &&
                settings.AlternativePolynomial.Coefficients != null)
            {
                return CalculatePowerFromPolynomial(speedRPM, settings.AlternativePolynomial.Coefficients);
            }

            // Method 3: Heuristic fallback
            var requested = (speedRPM / 24000.0) * 60.0;
            var actual = requested + 2.0;

            return (requested, actual);
        }

        /// <summary>
        /// Interpolates Actual and Requested power from a lookup table.
        /// Automatically finds surrounding points and performs linear interpolation.
        /// </summary>
        private (double RequestedKW, double ActualKW) InterpolatePowerFromLookupTable(double speedRPM, List<PowerLookupPoint> lookupTable)
        {
            if (lookupTable.Count == 0)
                return (0, 0);

            // Handle edge cases
            if (speedRPM <= lookupTable[0].SpeedRPM)
                return (lookupTable[0].RequestedKW, lookupTable[0].ActualKW);

            if (speedRPM >= lookupTable[lookupTable.Count - 1].SpeedRPM)
            {
                var last = lookupTable[lookupTable.Count - 1];
                return (last.RequestedKW, last.ActualKW);
            }

            // Find surrounding points for interpolation
            for (int i = 0; i < lookupTable.Count - 1; i++)
            {
                var p1 = lookupTable[i];
                var p2 = lookupTable[i + 1];

                if (speedRPM >= p1.SpeedRPM && speedRPM <= p2.SpeedRPM)
                {
                    // Linear interpolation for both values
                    double ratio = (speedRPM - p1.SpeedRPM) / (p2.SpeedRPM - p1.SpeedRPM);
                    double actual = p1.ActualKW + (p2.ActualKW - p1.ActualKW) * ratio;
                    double requested = p1.RequestedKW + (p2.RequestedKW - p1.RequestedKW) * ratio;

                    return (requested, actual);
                }
            }

            // Fallback (shouldn't reach here)
            return (0, 0);
        }

        /// <summary>
        /// Calculates Actual power from a polynomial: Actual(kW) = A + B×RPM + C×RPM² + D×RPM³
        /// Legacy method - lookup table is preferred for accuracy.
        /// </summary>
        private (double RequestedKW, double ActualKW) CalculatePowerFromPolynomial(double speedRPM, PolynomialCoefficients coeff)
        {
            double rpm = speedRPM;
            double actual = coeff.A + (coeff.B * rpm) + (coeff.C * rpm * rpm) + (coeff.D * rpm * rpm * rpm);
            double requested = actual + 2.0; // Requested is typically slightly higher by ~2 kW

            // Negative polynomial results are floored at 0 kW.
            return (Math.Max(0, requested), Math.Max(0, actual));
        }

        /// <summary>
        /// Applies an easing function to a normalized time value (0-1).
        /// </summary>
        public double ApplyEasing(double t, string easingFunction)
        {
            // Clamp t to 0-1
            t = Math.Clamp(t, 0, 1);

            // Matching ignores case, and a null or unknown name falls back to linear.
            return easingFunction?.ToLowerInvariant() switch
            {
                "linear" => t,

                // Ease In (Quadratic): Start slow -> Speed up
                "easein" => t * t,

                // Ease Out (Quadratic): Start fast -> Slow down
                "easeout" => 1 - (1 - t) * (1 - t),

                "easeinout" => t < 0.5
                    ? 2 * t * t
                    : 1 - 2 * (1 - t) * (1 - t),

                _ => t // Default to linear
            };
        }

        /// <summary>
        /// Ramping state for a single parameter.
        /// </summary>
        private class RampingState
        {
            public double CurrentValue { get; set; }
            public double TargetValue { get; set; }
            public double StartValue { get; set; }
            public DateTime StartTime { get; set; }
            public double PreviousDemand { get; set; }
        }

        /// <summary>
        /// Clears all ramping states. Useful when restarting simulation.
        /// </summary>
        public void ClearRampingStates()
        {
            _rampingStates.Clear();
        }

        /// <summary>
        /// Resets a specific compressor's speed ramping state.
        /// Called when compressor goes Off, so it will quickly accelerate when started again.
        /// </summary>
        public void ResetRampingState(string compressorId)
        {
            // Remove all ramping states for this compressor (Speed, etc.)
            var keysToRemove = _rampingStates.Keys.Where(k => k.StartsWith(compressorId + "_")).ToList();
            foreach (var key in keysToRemove)
            {
                _rampingStates.Remove(key);
            }
        }
    }
}
