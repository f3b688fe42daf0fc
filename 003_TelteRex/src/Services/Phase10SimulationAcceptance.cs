/*
 * Declares two immutable result records; every positional parameter has a default, so a result can
 * be built by naming only the values that were produced.
 */
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// CondenserLeavingCelsius alone is nullable and defaults to null, so having no value stays
/// distinct from a reading of 0.
/// </summary>
public sealed record Phase10ThermalResult(bool Passed = false, bool StimuliPassed = false, int Cycles = 0,
    long FailedCycles = 0, double EvaporatorEnteringCelsius = 0, double EvaporatorFlowPercent = 0,
    double? CondenserLeavingCelsius = null, double AmbientCelsius = 0, bool EnableRequest = false,
    string NodeError = "");

/// <summary>
/// A default-constructed instance reports Outcome as PlantTestOutcome.NotRun with all counts zero
/// and paths empty.
/// </summary>
public sealed record Phase10SoakResult(PlantTestOutcome Outcome = PlantTestOutcome.NotRun,
    double SimulatedHours = 0, int Samples = 0, int MaximumRetainedSamples = 0, long MemoryDeltaBytes = 0,
    double ElapsedSeconds = 0, bool KeyedCriterionPassed = false, bool EvidenceComplete = false, long CsvRows = 0,
    long KeyedRows = 0, string EvidenceDirectory = "", string ReportPath = "");
