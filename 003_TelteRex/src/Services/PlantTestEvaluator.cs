/*
 * Accumulates per-criterion pass and fail counts from a stream of sampled plant readings, then
 * turns them into per-criterion results and one overall verdict. The constructor creates one
 * accumulator for each enabled criterion, keyed by Id. Each Observe call filters criteria by
 * phase, settling time and load, then calls Evaluate, which switches on the criterion kind and
 * returns applicability, a pass flag, an error magnitude and an evidence text. The startup-ready
 * criterion is handled apart: Observe only records the first elapsed time at which the chiller
 * reported ready, and CreateResults judges that time against the criterion maximum. CreateResults
 * can be called at any time, and its final flag changes how missing evidence is reported.
 */
using System.Globalization;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>Evaluates sampled chiller-only process evidence against the active test plan.</summary>
public sealed class PlantTestEvaluator
{
    /// <summary>
    /// Running tally for one enabled criterion. Observed holds the text of the sample with the
    /// largest error magnitude seen so far, whether or not that sample passed.
    /// </summary>
    private sealed class CriterionAccumulator
    {
        public required PlantTestCriterionDefinition Definition { get; init; }
        public long EvaluatedSamples { get; set; }
        public long PassedSamples { get; set; }
        /// <summary>
        /// Set by the first failing sample and never overwritten after that.
        /// </summary>
        public double? FirstFailureElapsedSeconds { get; set; }
        /// <summary>
        /// Starts at zero. Observe compares with &gt;=, so a later sample with an equal magnitude
        /// replaces Observed; when all samples score zero, Observed shows the most recent one.
        /// </summary>
        public double WorstMagnitude { get; set; }
        /// <summary>
        /// Kept as the reported evidence until at least one applicable sample is recorded.
        /// </summary>
        public string Observed { get; set; } = "No applicable samples";
    }

    /// <summary>
    /// Outcome of one criterion for one sample. When Applicable is false, the sample counts neither
    /// as evaluated nor as passed.
    /// </summary>
    private readonly record struct Evaluation(bool Applicable, bool Passed, double Magnitude, string Observed);

    private readonly PlantTestPlan _plan;
    private readonly Dictionary<string, CriterionAccumulator> _criteria;
    /// <summary>
    /// Stays null until a sample with ChillerReady arrives, and only the first such time is kept.
    /// </summary>
    private double? _firstReadyElapsedSeconds;

    /// <summary>Creates an evaluator bound to an immutable test plan.</summary>
    public PlantTestEvaluator(PlantTestPlan plan)
    {
        _plan = plan ?? throw new ArgumentNullException(nameof(plan));
        // Disabled criteria get no accumulator and never appear in results. ToDictionary throws if
        // two enabled criteria share the same Id under ordinal, case-sensitive comparison.
        _criteria = plan.AcceptanceCriteria
            .Where(item => item.Enabled)
            .ToDictionary(item => item.Id, item => new CriterionAccumulator { Definition = item }, StringComparer.Ordinal);
    }

    /// <summary>Adds one steady-state sample to all active criteria.</summary>
    public void Observe(
        PlantTestSample sample,
        IReadOnlyList<PlantTestKeyedSignalValue>? keyedSignals = null,
        double? requestedLoadPercent = null)
    {
        // Readiness is recorded before any phase, settling or load filtering, so it counts in
        // every phase.
        if (sample.ChillerReady && _firstReadyElapsedSeconds.HasValue == false)
            _firstReadyElapsedSeconds = sample.ElapsedSeconds;

        // When several keyed values share a SignalId, the last one in the list wins. A null list
        // leaves the map null, which EvaluateKeyedSignal treats as a missing signal.
        Dictionary<string, PlantTestKeyedSignalValue>? signalsById = keyedSignals?
            .GroupBy(item => item.SignalId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal);
        foreach (CriterionAccumulator accumulator in _criteria.Values)
        {
            PlantTestCriterionDefinition definition = accumulator.Definition;
            // Startup readiness is judged once in CreateResults from _firstReadyElapsedSeconds,
            // not sample by sample.
            if (definition.Kind == PlantTestCriterionKind.StartupReadyWithinSeconds)
                continue;
            // An empty PhaseIds list means the criterion applies in every phase.
            if (definition.PhaseIds.Count > 0 && !definition.PhaseIds.Contains(sample.PhaseId, StringComparer.Ordinal))
                continue;
            // Early samples in a phase are skipped until SettlingSeconds have passed. For example,
            // with 60 s of settling, a sample at 45 s of phase time is ignored.
            if (sample.PhaseElapsedSeconds < definition.SettlingSeconds)
                continue;
            // When a requested load is supplied, the minimum-load gate uses it instead of the
            // sample's own LoadPercent.
            double evaluatedLoad = requestedLoadPercent ?? sample.LoadPercent;
            if (evaluatedLoad < definition.MinimumLoadPercent)
                continue;

            Evaluation evaluation = Evaluate(definition, sample, signalsById);
            if (!evaluation.Applicable)
                continue;
            accumulator.EvaluatedSamples++;
            if (evaluation.Passed)
                accumulator.PassedSamples++;
            else
                accumulator.FirstFailureElapsedSeconds ??= sample.ElapsedSeconds;

            // Because the comparison is >=, a later sample with an equal magnitude refreshes
            // Observed. Failures scored as infinity or double.MaxValue keep their text ahead of
            // any finite error.
            if (evaluation.Magnitude >= accumulator.WorstMagnitude)
            {
                accumulator.WorstMagnitude = evaluation.Magnitude;
                accumulator.Observed = evaluation.Observed;
            }
        }
    }

    /// <summary>Creates independent per-criterion outcomes from observations so far.</summary>
    public IReadOnlyList<PlantTestCriterionResult> CreateResults(bool final)
    {
        List<PlantTestCriterionResult> results = new();
        foreach (CriterionAccumulator accumulator in _criteria.Values)
        {
            PlantTestCriterionDefinition definition = accumulator.Definition;
            if (definition.Kind == PlantTestCriterionKind.StartupReadyWithinSeconds)
            {
                // A missing Maximum becomes 0, so readiness then passes only if it was first seen
                // at an elapsed time of 0 or less.
                double maximumSeconds = definition.Maximum ?? 0;
                // For example, with a Maximum of 300, readiness first seen at 240 s passes, while
                // readiness seen at 310 s, or never seen, fails.
                bool passed = _firstReadyElapsedSeconds.HasValue && _firstReadyElapsedSeconds.Value <= maximumSeconds;
                // Before final, a chiller that has not yet reported ready is NotRun with zero
                // samples. At final, readiness that was never seen gives the severity outcome, one
                // evaluated sample, and the maximum as the first-failure time.
                results.Add(new PlantTestCriterionResult
                {
                    Id = definition.Id,
                    Name = definition.Name,
                    Kind = definition.Kind,
                    Severity = definition.Severity,
                    Outcome = !final && !_firstReadyElapsedSeconds.HasValue
                        ? PlantTestOutcome.NotRun
                        : passed ? PlantTestOutcome.Pass : SeverityOutcome(definition.Severity),
                    EvaluatedSamples = !final && !_firstReadyElapsedSeconds.HasValue ? 0 : 1,
                    PassedSamples = passed ? 1 : 0,
                    PassPercent = passed ? 100 : 0,
                    Expected = $"Ready ≤ {maximumSeconds:0.##} s",
                    Observed = _firstReadyElapsedSeconds.HasValue
                        ? $"Ready at {_firstReadyElapsedSeconds.Value:0.##} s"
                        : "Ready was not observed",
                    FirstFailureElapsedSeconds = final && !passed ? maximumSeconds : null
                });
                continue;
            }

            // For example, 57 passes out of 60 evaluated samples gives 95%. Against a
            // RequiredPassPercent of 95 that is a Pass; against 96 it falls to the severity
            // outcome.
            double passPercent = accumulator.EvaluatedSamples == 0 ? 0 : accumulator.PassedSamples * 100.0 / accumulator.EvaluatedSamples;
            // With no applicable samples, the criterion is NotRun while the test continues and
            // Incomplete once the result is final.
            PlantTestOutcome outcome = accumulator.EvaluatedSamples == 0
                ? final ? PlantTestOutcome.Incomplete : PlantTestOutcome.NotRun
                : passPercent >= definition.RequiredPassPercent
                    ? PlantTestOutcome.Pass
                    : SeverityOutcome(definition.Severity);
            results.Add(new PlantTestCriterionResult
            {
                Id = definition.Id,
                Name = definition.Name,
                Kind = definition.Kind,
                Severity = definition.Severity,
                Outcome = outcome,
                EvaluatedSamples = accumulator.EvaluatedSamples,
                PassedSamples = accumulator.PassedSamples,
                PassPercent = passPercent,
                Expected = FormatExpected(definition),
                Observed = accumulator.Observed,
                FirstFailureElapsedSeconds = accumulator.FirstFailureElapsedSeconds
            });
        }
        return results;
    }

    /// <summary>Returns Fail, Watch, NotRun, or Pass from worst severity.</summary>
    public PlantTestOutcome GetOverallOutcome(bool final)
    {
        // Interim calls return NotRun straight away without building any results.
        if (!final)
            return PlantTestOutcome.NotRun;
        IReadOnlyList<PlantTestCriterionResult> criteria = CreateResults(final: true);
        // Any Fail decides the verdict first. Otherwise any NotRun, Watch or Incomplete gives
        // Watch. With no enabled criteria at all, neither check matches and the verdict is Pass.
        if (criteria.Any(item => item.Outcome == PlantTestOutcome.Fail))
            return PlantTestOutcome.Fail;
        if (criteria.Any(item => item.Outcome is PlantTestOutcome.NotRun or PlantTestOutcome.Watch or PlantTestOutcome.Incomplete))
            return PlantTestOutcome.Watch;
        return PlantTestOutcome.Pass;
    }

    /// <summary>
    /// Each case returns a nonnegative error magnitude in the criterion's own units. Observe uses
    /// the magnitude only to choose which sample's text is reported as the worst.
    /// </summary>
    private Evaluation Evaluate(
        PlantTestCriterionDefinition definition,
        PlantTestSample sample,
        Dictionary<string, PlantTestKeyedSignalValue>? keyedSignals)
    {
        switch (definition.Kind)
        {
            case PlantTestCriterionKind.MachineCoolingWithinBand:
                // When the machine is not requested, the sample is not applicable, so idle periods
                // do not count against the band.
                if (!sample.EnableRequested)
                    return new Evaluation(false, false, 0, "Tested machine is not requested");
                // Uses the building model's machine cooling when present; otherwise cooling is
                // flow × heat capacity × (entering − leaving). For example, 10 kg/s × 4.18 × 5 K
                // gives 209 kW, which is 52.25% of a 400 kW full load.
                double coolingPercent = (sample.Building?.MachineCoolingKw ?? PlantThermalModel.CalculateCoolingCapacityKw(
                    sample.EvaporatorFlowKgPerSecond,
                    _plan.Fluid.HeatCapacityKjPerKgK,
                    sample.EvaporatorEnteringCelsius,
                    sample.EvaporatorLeavingCelsius)) / _plan.Design.FullLoadCapacityKw * 100.0;
                double coolingMinimum = definition.Minimum ?? 0;
                // With no bounds configured, the band runs from 0% to 110% of design.
                double coolingMaximum = definition.Maximum ?? 110;
                // Gives the distance outside the band and zero inside it. For example, with a
                // 40–60 band, 52.25% gives 0 and 65% gives 5.
                double coolingError = Math.Max(0, Math.Max(coolingMinimum - coolingPercent, coolingPercent - coolingMaximum));
                // A sample passes only if the percentage is finite, evaporator flow is positive,
                // and the error is zero. With zero flow, the sample fails even if the percentage
                // lies inside the band.
                return new Evaluation(
                    true,
                    double.IsFinite(coolingPercent) && sample.EvaporatorFlowKgPerSecond > 0 && coolingError == 0,
                    coolingError,
                    $"Machine cooling {coolingPercent:0.###}% of machine design at {sample.ElapsedSeconds:0.#} s");
            case PlantTestCriterionKind.BuildingSupplyTemperatureWithinBand:
                // Missing building evidence is applicable and fails with an infinite magnitude, so
                // that message takes over Observed.
                if (!_plan.BuildingEnvironment.Enabled || sample.Building is null)
                    return new Evaluation(true, false, double.PositiveInfinity, "Building temperature evidence is unavailable");
                double supplyError = Math.Abs(sample.Building.SupplyCelsius - _plan.BuildingEnvironment.SupplySetpointCelsius);
                // A null Tolerance counts as 0 here, so only an exact match with the setpoint
                // passes.
                return new Evaluation(
                    true,
                    double.IsFinite(supplyError) && supplyError <= definition.Tolerance.GetValueOrDefault(),
                    supplyError,
                    $"Building supply error {supplyError:0.###} K at {sample.ElapsedSeconds:0.#} s");
            case PlantTestCriterionKind.LeavingTemperatureWithinBand:
                double tolerance = definition.Tolerance.GetValueOrDefault();
                // For example, a leaving temperature of 7.3 °C against a 7.0 °C setpoint gives an
                // error of 0.3.
                double lwtError = Math.Abs(sample.EvaporatorLeavingCelsius - sample.LeavingSetpointCelsius);
                return new Evaluation(
                    true,
                    lwtError <= tolerance,
                    lwtError,
                    $"Worst LWT error {lwtError:0.###} °C at {sample.ElapsedSeconds:0.#} s; LWT {sample.EvaporatorLeavingCelsius:0.###} °C");
            case PlantTestCriterionKind.EvaporatorDeltaWithinBand:
                // When the building environment is enabled, this criterion is never applicable.
                if (_plan.BuildingEnvironment.Enabled)
                    return new Evaluation(false, false, 0, "Whole-building demand is not a machine evaporator ΔT target");
                if (sample.EvaporatorFlowKgPerSecond <= 0)
                    return new Evaluation(false, false, 0, "No usable evaporator flow");
                // Expected ΔT is load / (flow × cp). For example, 209 kW / (10 × 4.18) = 5 K; an
                // actual ΔT of 4.6 K then gives an error of 0.4.
                double expectedDelta = sample.LoadKw / (sample.EvaporatorFlowKgPerSecond * _plan.Fluid.HeatCapacityKjPerKgK);
                double actualDelta = sample.EvaporatorEnteringCelsius - sample.EvaporatorLeavingCelsius;
                double deltaError = Math.Abs(actualDelta - expectedDelta);
                return new Evaluation(
                    true,
                    deltaError <= definition.Tolerance.GetValueOrDefault(),
                    deltaError,
                    $"Worst ΔT error {deltaError:0.###} K at {sample.ElapsedSeconds:0.#} s; actual {actualDelta:0.###} K, expected {expectedDelta:0.###} K");
            case PlantTestCriterionKind.EvaporatorFlowWithinDesignBand:
                double minimum = definition.Minimum ?? double.NegativeInfinity;
                double maximum = definition.Maximum ?? double.PositiveInfinity;
                // A bound that is not set is open-ended, so a flow within the set bounds scores 0.
                double flowError = sample.EvaporatorFlowPercent < minimum ? minimum - sample.EvaporatorFlowPercent
                    : sample.EvaporatorFlowPercent > maximum ? sample.EvaporatorFlowPercent - maximum
                    : 0;
                return new Evaluation(true, flowError <= 0, flowError, $"Flow {sample.EvaporatorFlowPercent:0.###}% of design at {sample.ElapsedSeconds:0.#} s");
            case PlantTestCriterionKind.RefrigerantLevelWithinBand:
                // A non-finite level is treated as an unmapped point and is not applicable.
                if (!double.IsFinite(sample.RefrigerantLevelPercent))
                    return new Evaluation(false, false, 0, "Refrigerant-level point is not mapped");
                double levelMinimum = definition.Minimum ?? double.NegativeInfinity;
                double levelMaximum = definition.Maximum ?? double.PositiveInfinity;
                double levelError = sample.RefrigerantLevelPercent < levelMinimum ? levelMinimum - sample.RefrigerantLevelPercent
                    : sample.RefrigerantLevelPercent > levelMaximum ? sample.RefrigerantLevelPercent - levelMaximum
                    : 0;
                return new Evaluation(true, levelError <= 0, levelError, $"Refrigerant level {sample.RefrigerantLevelPercent:0.###}% at {sample.ElapsedSeconds:0.#} s");
            case PlantTestCriterionKind.CondenserDeltaWithinBand:
                // Only water-cooled plans with positive condenser flow are evaluated. This also
                // keeps the division by CondenserFlowPercent below from dividing by zero.
                if (_plan.CondenserType != PlantTestCondenserType.WaterCooled || sample.CondenserFlowPercent <= 0)
                    return new Evaluation(false, false, 0, "Condenser-water model is not active");
                // Without the building model, the design rise scales up with load and down with
                // flow. For example, a 5 K design rise at 50% load and 50% flow gives 5 × 0.5 × 2
                // = 5 K.
                double expectedCondenserDelta = (_plan.Design.CondenserLeavingCelsius - _plan.Design.CondenserEnteringCelsius)
                    * sample.LoadPercent / 100.0 * 100.0 / sample.CondenserFlowPercent;
                // With building data, the expected ΔT is the modelled heat rejection divided by
                // (design condenser flow × flow fraction × cp).
                if (sample.Building is not null)
                    expectedCondenserDelta = sample.Building.MachineHeatRejectionKw /
                        (_plan.Design.CondenserFlowKgPerSecond * sample.CondenserFlowPercent / 100.0 * _plan.Fluid.HeatCapacityKjPerKgK);
                double actualCondenserDelta = sample.CondenserLeavingCelsius - sample.CondenserEnteringCelsius;
                double condenserError = Math.Abs(actualCondenserDelta - expectedCondenserDelta);
                return new Evaluation(
                    true,
                    condenserError <= definition.Tolerance.GetValueOrDefault(),
                    condenserError,
                    $"Worst condenser ΔT error {condenserError:0.###} K at {sample.ElapsedSeconds:0.#} s; actual {actualCondenserDelta:0.###} K, expected {expectedCondenserDelta:0.###} K");
            case PlantTestCriterionKind.KeyedSystemSignalWithinBand:
                return EvaluateKeyedSignal(definition, sample.ElapsedSeconds, keyedSignals);
            case PlantTestCriterionKind.NoActiveAlarmsOrFaults:
                // Count criteria pass only at zero, and the count itself serves as the magnitude.
                return CountEvaluation(sample.ActiveAlarmCount, sample.ElapsedSeconds, "active alarms/faults");
            case PlantTestCriterionKind.NoStaleCriticalPoints:
                return CountEvaluation(sample.StalePointCount, sample.ElapsedSeconds, "stale points");
            case PlantTestCriterionKind.NoOwnershipConflicts:
                return CountEvaluation(sample.ConflictCount, sample.ElapsedSeconds, "ownership conflicts");
            case PlantTestCriterionKind.NoRuntimeFailures:
                // Passes only while RuntimeFailedCycles is zero, and the cycle count serves as the
                // magnitude.
                return new Evaluation(
                    true,
                    sample.RuntimeFailedCycles == 0,
                    sample.RuntimeFailedCycles,
                    $"{sample.RuntimeFailedCycles} failed cycles accumulated by {sample.ElapsedSeconds:0.#} s");
            default:
                // Kinds not listed above are never applicable, so they end as NotRun or
                // Incomplete.
                return new Evaluation(false, false, 0, "Criterion is not evaluated by this release");
        }
    }

    private static Evaluation CountEvaluation(int count, double elapsedSeconds, string label)
        => new(true, count == 0, count, $"{count} {label} at {elapsedSeconds:0.#} s");

    private static Evaluation EvaluateKeyedSignal(
        PlantTestCriterionDefinition definition,
        double elapsedSeconds,
        Dictionary<string, PlantTestKeyedSignalValue>? keyedSignals)
    {
        // A missing, bad-quality or non-numeric signal fails with double.MaxValue as its
        // magnitude, so its message ranks as the worst evidence.
        if (keyedSignals is null || !keyedSignals.TryGetValue(definition.SignalId, out PlantTestKeyedSignalValue? value))
            return new Evaluation(true, false, double.MaxValue, $"Signal '{definition.SignalId}' was missing at {elapsedSeconds:0.#} s");
        // Quality is checked only when RequireGoodQuality is set; otherwise any quality can pass
        // on its value alone.
        if (definition.RequireGoodQuality && value.Quality != SystemPointQuality.Good)
            return new Evaluation(true, false, double.MaxValue, $"{value.DisplayName} quality was {value.Quality} at {elapsedSeconds:0.#} s; writer {value.Writer}");
        if (!TryConvertFiniteDouble(value.Value, out double numeric))
            return new Evaluation(true, false, double.MaxValue, $"{value.DisplayName} was not a finite numeric value at {elapsedSeconds:0.#} s; quality {value.Quality}");
        double minimum = definition.Minimum ?? double.NegativeInfinity;
        double maximum = definition.Maximum ?? double.PositiveInfinity;
        // For example, with bounds 10–20, a value of 8 gives an error of 2, 23 gives 3, and 15
        // gives 0.
        double error = numeric < minimum ? minimum - numeric : numeric > maximum ? numeric - maximum : 0;
        // The unit is added with a leading space, and only when one is given.
        string unit = string.IsNullOrWhiteSpace(value.UnitId) ? string.Empty : " " + value.UnitId;
        return new Evaluation(
            true,
            error <= 0,
            error,
            $"{value.DisplayName} {numeric:0.###}{unit} at {elapsedSeconds:0.#} s; quality {value.Quality}; writer {value.Writer}");
    }

    private static bool TryConvertFiniteDouble(object? value, out double result)
    {
        try
        {
            // Booleans map to 1 or 0, and other IConvertible values, strings included, convert
            // under the invariant culture. Null and values that cannot be converted become NaN.
            result = value switch
            {
                null => double.NaN,
                bool boolean => boolean ? 1 : 0,
                IConvertible convertible => convertible.ToDouble(CultureInfo.InvariantCulture),
                _ => double.NaN
            };
            // NaN and both infinities make the conversion report false.
            return double.IsFinite(result);
        }
        catch (Exception) when (value is not null)
        {
            // Conversion exceptions, such as those from unparsable text, return false here instead
            // of propagating.
            result = double.NaN;
            return false;
        }
    }

    /// <summary>
    /// Any severity other than Fail downgrades a missed criterion to Watch.
    /// </summary>
    private static PlantTestOutcome SeverityOutcome(PlantTestCriterionSeverity severity)
        => severity == PlantTestCriterionSeverity.Fail ? PlantTestOutcome.Fail : PlantTestOutcome.Watch;

    /// <summary>
    /// Missing Minimum or Maximum values print as 0 here, even though evaluation treats them as
    /// open bounds, or as 0–110 for machine cooling.
    /// </summary>
    private static string FormatExpected(PlantTestCriterionDefinition definition)
        => definition.Kind switch
        {
            PlantTestCriterionKind.LeavingTemperatureWithinBand
                or PlantTestCriterionKind.EvaporatorDeltaWithinBand
                or PlantTestCriterionKind.CondenserDeltaWithinBand
                or PlantTestCriterionKind.BuildingSupplyTemperatureWithinBand
                => $"Tolerance ±{definition.Tolerance.GetValueOrDefault():0.###}; ≥ {definition.RequiredPassPercent:0.###}% samples",
            PlantTestCriterionKind.EvaporatorFlowWithinDesignBand
                or PlantTestCriterionKind.RefrigerantLevelWithinBand
                or PlantTestCriterionKind.MachineCoolingWithinBand
                => $"{definition.Minimum.GetValueOrDefault():0.###}–{definition.Maximum.GetValueOrDefault():0.###}% of design; ≥ {definition.RequiredPassPercent:0.###}% samples",
            PlantTestCriterionKind.KeyedSystemSignalWithinBand
                => $"{definition.SignalId}: {FormatBounds(definition.Minimum, definition.Maximum)}; {(definition.RequireGoodQuality ? "Good quality required" : "all qualities accepted")}; ≥ {definition.RequiredPassPercent:0.###}% samples",
            _ => $"Zero occurrences; ≥ {definition.RequiredPassPercent:0.###}% samples"
        };

    /// <summary>
    /// When neither bound is set, the signal passes on any finite number, subject to the quality
    /// check.
    /// </summary>
    private static string FormatBounds(double? minimum, double? maximum)
        => minimum is not null && maximum is not null
            ? $"{minimum:0.###}–{maximum:0.###}"
            : minimum is not null
                ? $"≥ {minimum:0.###}"
                : maximum is not null
                    ? $"≤ {maximum:0.###}"
                    : "finite numeric value";
}
