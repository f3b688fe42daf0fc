/*
 * Builds one formula-mode simulation frame from a demand value. Evaluate asks SimulationEngine for
 * a ramped speed and puts it, the demand and the speed limits into a case-insensitive map. If
 * surge/choke is enabled, it then runs three formulas in order through EquationEngine, and each
 * one can read the values written before it. Power is added when configured and the state is
 * derived. Every value is then tagged with its source, and the speed limits are dropped before the
 * frame is returned.
 */
using System;
using System.Collections.Generic;
using TelteRex.Models;

namespace TelteRex.Services
{
    public sealed class FormulaSimulationFrameContext
    {
        /// <summary>
        /// Treated as a percentage in the diagnostic text. Below 1.0 the frame state is IDLE unless
        /// there is a fault.
        /// </summary>
        public required double Demand { get; init; }
        public required string CompressorId { get; init; }
        public required CompressorSimulationModel SimulationSettings { get; init; }
        /// <summary>
        /// Live readings that formula variables fall back to when a key is not among this frame's
        /// own values.
        /// </summary>
        public required Dictionary<string, object?> CurrentValues { get; init; }
        /// <summary>
        /// Overrides the state: when true, the state is FAULT whatever the demand or speed.
        /// </summary>
        public required bool HasFault { get; init; }
    }

    public sealed class FormulaSimulationFrameService
    {
        private readonly SimulationEngine _simulationEngine;
        private readonly EquationEngine _equationEngine;

        public FormulaSimulationFrameService(
            SimulationEngine simulationEngine,
            EquationEngine equationEngine)
        {
            _simulationEngine = simulationEngine ?? throw new ArgumentNullException(nameof(simulationEngine));
            _equationEngine = equationEngine ?? throw new ArgumentNullException(nameof(equationEngine));
        }

        public SimulationFrame Evaluate(FormulaSimulationFrameContext context)
        {
            ArgumentNullException.ThrowIfNull(context);

            // Fails with InvalidOperationException when no speed settings are configured, so a
            // frame always has a speed.
            var speed = _simulationEngine.CalculateRampedSpeed(
                context.CompressorId,
                context.Demand,
                context.SimulationSettings.SpeedCalculation
                    ?? throw new InvalidOperationException("Speed calculation is required."),
                context.CurrentValues);
            // Case-insensitive keys let formula variables such as "demand" bind to "Demand".
            var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            {
                ["Demand"] = context.Demand,
                ["ActualSpeedRPM"] = speed
            };
            var speedSettings = context.SimulationSettings.SpeedCalculation;
            if (speedSettings is not null)
            {
                // These limits are added only so the formulas below can use them. They are removed
                // again before the frame is returned.
                values["MinSpeedRPM"] = speedSettings.MinSpeedRPM;
                values["MaxSpeedRPM"] = speedSettings.MaxSpeedRPM;
            }

            var surgeChokeSettings = context.SimulationSettings.SurgeChokeCalculation;
            if (surgeChokeSettings?.Enabled == true)
            {
                // The order matters. The wrapper binds every key already present in values, so
                // TT_Speed_Percent written here is visible to the surge and choke formulas that
                // follow.
                TryEvaluateFormula(
                    surgeChokeSettings.SpeedPercentFormula,
                    "TT_Speed_Percent",
                    context.CurrentValues,
                    values);
                TryEvaluateFormula(
                    surgeChokeSettings.SurgeLimitFormula,
                    "SurgeSpeed",
                    context.CurrentValues,
                    values);
                TryEvaluateFormula(
                    surgeChokeSettings.ChokeLimitFormula,
                    "ChokeSpeed",
                    context.CurrentValues,
                    values);
            }

            // Power is derived from the ramped speed. Without power settings, neither power key
            // appears in the frame.
            if (context.SimulationSettings.PowerCalculation is not null)
            {
                var (requestedPower, actualPowerKW) = _simulationEngine.CalculatePowerFromSpeed(
                    speed,
                    context.SimulationSettings.PowerCalculation);
                values["ActualPowerKW"] = actualPowerKW;
                values["RequestedPower"] = requestedPower;
            }

            // Uses the raw demand and speed from above, not values from the formulas.
            var state = DetermineState(context.Demand, speed, context.HasFault);
            var valuesWithMetadata = new Dictionary<string, SimulatedValue>(StringComparer.OrdinalIgnoreCase);
            foreach (var (key, value) in values)
            {
                // Only Demand is marked as a manual override from the external controller. Every
                // other key, including the formula outputs, is marked as a formula result.
                valuesWithMetadata[key] = new SimulatedValue(
                    value,
                    string.Equals(key, "Demand", StringComparison.OrdinalIgnoreCase)
                        ? ValueSource.ManualOverride
                        : ValueSource.FormulaCalculation,
                    lookupParameter: string.Equals(key, "Demand", StringComparison.OrdinalIgnoreCase)
                        ? "External Controller"
                        : "Formula");
            }

            // This runs after the metadata loop, so both maps lose the limits and still carry the
            // same keys.
            values.Remove("MinSpeedRPM");
            values.Remove("MaxSpeedRPM");
            valuesWithMetadata.Remove("MinSpeedRPM");
            valuesWithMetadata.Remove("MaxSpeedRPM");

            return new SimulationFrame
            {
                Mode = SimulationModeType.Formula,
                State = state,
                Values = values,
                ValuesWithMetadata = valuesWithMetadata,
                DiagnosticInfo = $"Formula, Demand={context.Demand:F1}%"
            };
        }

        /// <summary>
        /// Checks run in order: fault, then demand, then speed. For example, demand 50 with speed
        /// 800 gives STARTING, while demand 0.5 gives IDLE even at 3000 RPM.
        /// </summary>
        private static CompressorState DetermineState(double demand, double speedRpm, bool hasFault)
        {
            if (hasFault)
            {
                return CompressorState.FAULT;
            }

            if (demand < 1.0)
            {
                return CompressorState.IDLE;
            }

            return speedRpm < 1000.0 ? CompressorState.STARTING : CompressorState.RUNNING;
        }

        /// <summary>
        /// Writes outputKey only on success. A disabled or blank equation, or one that throws,
        /// leaves any earlier value for that key untouched.
        /// </summary>
        /// <summary>
        /// A plain formula names the signals themselves, so each value of this frame and each
        /// current reading is bound under its own key.
        /// </summary>
        private void TryEvaluateFormula(
            string formula,
            string outputKey,
            IReadOnlyDictionary<string, object?> currentValues,
            IDictionary<string, double> values) =>
            TryEvaluateFormula(
                new EquationDefinition
                {
                    Equation = formula,
                    Variables = currentValues.Keys.Concat(values.Keys)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(key => key, key => key, StringComparer.OrdinalIgnoreCase)
                },
                outputKey,
                currentValues,
                values);

        private void TryEvaluateFormula(
            EquationDefinition? definition,
            string outputKey,
            IReadOnlyDictionary<string, object?> currentValues,
            IDictionary<string, double> values)
        {
            // A null definition, or one whose Enabled is not true, returns without touching
            // values.
            if (definition?.Enabled != true)
            {
                return;
            }

            var equation = definition.GetEquationString();
            if (string.IsNullOrWhiteSpace(equation))
            {
                return;
            }

            try
            {
                var variables = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                if (definition.Variables is not null)
                {
                    // Each entry maps a variable name to a signal key. A value computed in this
                    // frame wins over a current reading with the same key, and a key found in
                    // neither is left unbound.
                    foreach (var (variableName, signalKey) in definition.Variables)
                    {
                        if (values.TryGetValue(signalKey, out var calculatedValue))
                        {
                            variables[variableName] = calculatedValue;
                            continue;
                        }

                        if (currentValues.TryGetValue(signalKey, out var currentValue))
                        {
                            variables[variableName] = currentValue;
                        }
                    }
                }

                // Overwrites any earlier value stored under outputKey.
                values[outputKey] = _equationEngine.Evaluate(equation, variables);
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so one bad formula does not stop the frame.
                // Later formulas simply do not see this output.
                Console.WriteLine($"[FormulaSimulation] Failed to evaluate {outputKey}: {ex.Message}");
            }
        }
    }
}
