using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelteRex.Models
{
    /// <summary>
    /// Full simulation configuration supporting both table and formula modes.
    /// </summary>
    public class SimulationConfiguration
    {
        /// <summary>
        /// Configuration schema version.
        /// </summary>
        [JsonPropertyName("schemaVersion")]
        public string SchemaVersion { get; set; } = "1.0";

        /// <summary>
        /// Human-readable description of this configuration.
        /// </summary>
        [JsonPropertyName("description")]
        public string Description { get; set; } = "";

        /// <summary>
        /// Simulation mode: "formula" or "table".
        /// </summary>
        [JsonPropertyName("simulationMode")]
        public string SimulationMode { get; set; } = "formula";

        /// <summary>
        /// Path to the table simulation data file (Excel or CSV).
        /// </summary>
        [JsonPropertyName("tableDataSource")]
        public string TableDataSource { get; set; } = "";

        /// <summary>
        /// Table simulation settings.
        /// </summary>
        [JsonPropertyName("tableSimulation")]
        public TableSimulationSettings TableSimulation { get; set; }

        /// <summary>
        /// State-based simulation settings.
        /// </summary>
        [JsonPropertyName("stateBasedSimulation")]
        public StateBasedSimulationSettings StateBasedSimulation { get; set; }

        /// <summary>
        /// Per-compressor simulation model configurations, keyed by cmdSpeed index (as string).
        /// Defines the mathematical model used to derive each output from the master speed value.
        /// </summary>
        [JsonPropertyName("compressorModels")]
        public Dictionary<string, CompressorSimulationModel> CompressorModels { get; set; }
            = new Dictionary<string, CompressorSimulationModel>();

        /// <summary>
        /// Named easing function definitions available to speed calculation settings.
        /// </summary>
        [JsonPropertyName("easingFunctions")]
        public Dictionary<string, EasingFunctionDefinition>? EasingFunctions { get; set; }

        /// <summary>
        /// Custom notes or comments.
        /// </summary>
        [JsonPropertyName("notes")]
        public Dictionary<string, string>? Notes { get; set; }
    }

    /// <summary>
    /// Configuration for CSV-driven input playback/replay mode.
    /// </summary>
    public class TableSimulationSettings
    {
        /// <summary>
        /// Path to CSV file containing input data for playback.
        /// </summary>
        [JsonPropertyName("csvFilePath")]
        public string CsvFilePath { get; set; } = "";

        /// <summary>
        /// Compressor number/identifier from CSV data (1 or 2).
        /// </summary>
        [JsonPropertyName("compressorNumber")]
        public int CompressorNumber { get; set; } = 1;

        /// <summary>
        /// Loop back to start when reaching end of data.
        /// </summary>
        [JsonPropertyName("loopWhenFinished")]
        public bool LoopWhenFinished { get; set; } = true;

        /// <summary>
        /// Stop after this many rows (null = unlimited).
        /// </summary>
        [JsonPropertyName("maxRows")]
        public int? MaxRows { get; set; }

        /// <summary>
        /// Whether playback is enabled.
        /// </summary>
        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Description of this playback setting.
        /// </summary>
        [JsonPropertyName("description")]
        public string Description { get; set; } = "";
    }

    /// <summary>
    /// Simulation model for a single compressor (cmdSpeed index 0–3).
    /// Cmd Speed 0 is the master/control signal; its formula produces the base speed.
    /// Cmd Speeds 1–3 are slave channels whose formulas transform the master speed.
    /// </summary>
    public class CompressorSimulationModel
    {
        /// <summary>
        /// Compressor type: VFD | OSC-C | Velo1 | Velo2 | Velo3 | Unknown.
        /// Used to select the correct telemetry CSV and power/capacity methodology.
        /// </summary>
        [JsonPropertyName("compressorType")]
        public string CompressorType { get; set; } = "";

        /// <summary>
        /// Human-readable description of what this channel simulates.
        /// </summary>
        [JsonPropertyName("description")]
        public string Description { get; set; } = "";

        /// <summary>
        /// Speed calculation settings.
        /// For cmdSpeed 0 (master) this is the primary output.
        /// For cmdSpeed 1–3 it defines the slave speed formula.
        /// </summary>
        [JsonPropertyName("speedCalculation")]
        public SpeedCalculationSettings? SpeedCalculation { get; set; }

        /// <summary>
        /// Surge/Choke calculation settings.
        /// </summary>
        [JsonPropertyName("surgeChokeCalculation")]
        public SurgeChokeCalculationSettings? SurgeChokeCalculation { get; set; }

        /// <summary>
        /// Power and capacity calculation settings.
        /// </summary>
        [JsonPropertyName("powerCalculation")]
        public PowerCalculationSettings? PowerCalculation { get; set; }

        /// <summary>
        /// Demand behavior settings.
        /// </summary>
        [JsonPropertyName("demandBehavior")]
        public DemandBehaviorSettings? DemandBehavior { get; set; }
    }

    /// <summary>
    /// Configuration for calculating Speed (cmdSpeed) from Demand.
    /// 
    /// Method Options:
    /// - "Formula": Calculate speed directly from demand using the formula
    /// - "Ramp": Ramp from current speed to target speed over time
    /// - "RampThenFormula": Ramp from current speed to formula-calculated target, 
    ///   then continue tracking speed changes using the formula
    /// </summary>
    public class SpeedCalculationSettings
    {
        /// <summary>
        /// Method for calculating speed:
        /// - "Formula": Direct formula calculation from demand
        /// - "Ramp": Linear ramp to target speed over time
        /// - "RampThenFormula": Ramp to formula target, then track formula
        /// </summary>
        [JsonPropertyName("method")]
        public string Method { get; set; } = "RampThenFormula";

        /// <summary>
        /// Duration in seconds for ramp transitions.
        /// Used by Ramp and RampThenFormula methods.
        /// </summary>
        [JsonPropertyName("rampDurationSeconds")]
        public double RampDurationSeconds { get; set; } = 20.0;

        /// <summary>
        /// Built-in easing function name used while ramping.
        /// </summary>
        [JsonPropertyName("easingFunction")]
        public string EasingFunction { get; set; } = "linear";

        /// <summary>
        /// Minimum speed limit in RPM.
        /// </summary>
        [JsonPropertyName("minSpeedRPM")]
        public double MinSpeedRPM { get; set; } = 5000.0;

        /// <summary>
        /// Maximum speed limit in RPM.
        /// </summary>
        [JsonPropertyName("maxSpeedRPM")]
        public double MaxSpeedRPM { get; set; } = 24000.0;

        /// <summary>
        /// Formula equation metadata used for speed calculations.
        /// </summary>
        [JsonPropertyName("formula")]
        public EquationDefinition? Formula { get; set; }

    }

    /// <summary>
    /// Single point of a speed-to-power lookup table.
    /// </summary>
    public class PowerLookupPoint
    {
        /// <summary>
        /// Speed in RPM (Hz-scale in RPM form, e.g., 12750 = 127.5 Hz).
        /// </summary>
        [JsonPropertyName("speedRPM")]
        public double SpeedRPM { get; set; }

        /// <summary>
        /// Actual power in kW at this speed.
        /// </summary>
        [JsonPropertyName("actualKW")]
        public double ActualKW { get; set; }

        /// <summary>
        /// Requested power in kW at this speed.
        /// </summary>
        [JsonPropertyName("requestedKW")]
        public double RequestedKW { get; set; }
    }

    /// <summary>
    /// Polynomial coefficients for power calculation: power = a*x³ + b*x² + c*x + d
    /// where x = (speedRPM / 1000).
    /// </summary>
    public class PolynomialCoefficients
    {
        /// <summary>x³ coefficient.</summary>
        [JsonPropertyName("a")]
        public double A { get; set; }

        /// <summary>x² coefficient.</summary>
        [JsonPropertyName("b")]
        public double B { get; set; }

        /// <summary>x coefficient.</summary>
        [JsonPropertyName("c")]
        public double C { get; set; }

        /// <summary>Constant term coefficient.</summary>
        [JsonPropertyName("d")]
        public double D { get; set; }
    }

    /// <summary>
    /// Named easing function definition.
    /// </summary>
    public class EasingFunctionDefinition
    {
        /// <summary>
        /// Only a description is carried here; the easing behaviour is chosen elsewhere by name.
        /// </summary>
        [JsonPropertyName("description")]
        public string Description { get; set; } = "";
    }

    /// <summary>
    /// State-based simulation settings for playing back realistic compressor behavior.
    /// </summary>
    public class StateBasedSimulationSettings
    {
        /// <summary>
        /// Whether state-based simulation is enabled.
        /// </summary>
        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Path to the state simulation tables (JSON format).
        /// Set automatically after training completes.
        /// </summary>
        [JsonPropertyName("trainedTablesPath")]
        public string TrainedTablesPath { get; set; } = "";

        /// <summary>
        /// CSV files used as training input.
        /// Full paths are used during runtime.
        /// </summary>
        [JsonPropertyName("trainingCsvFiles")]
        public List<string> TrainingCsvFiles { get; set; } = new List<string>();

        /// <summary>
        /// Compressor number to driver identity mapping.
        /// 1 = Lead, 2 = Lag, 3 = Lag 2.
        /// Baseline behavior resolves to VFD driver identity.
        /// </summary>
        [JsonPropertyName("compressorNumber")]
        public int CompressorNumber { get; set; } = 1;

        /// <summary>
        /// Explicit torque/behavior regime identity used by table lookup resolution.
        /// When set, table selection is resolved through this identity instead of compressor-number inference.
        /// </summary>
        [JsonIgnore]
        public CompressorBehaviorIdentity? ActiveBehaviorIdentity { get; set; }

        /// <summary>
        /// State machine configuration settings.
        /// </summary>
        [JsonPropertyName("stateMachineConfig")]
        public StateMachineConfigSettings? StateMachineConfig { get; set; }

        /// <summary>
        /// Runtime logging configuration.
        /// </summary>
        [JsonPropertyName("runtimeLogging")]
        public RuntimeLoggingSettings? RuntimeLogging { get; set; }

        /// <summary>
        /// Enable detailed logging of state transitions and interpolation.
        /// </summary>
        [JsonPropertyName("detailedLogging")]
        public bool DetailedLogging { get; set; }

        /// <summary>
        /// Automatically train and reload after configuration changes.
        /// </summary>
        [JsonPropertyName("autoTrain")]
        public bool AutoTrain { get; set; }

        /// <summary>
        /// Maximum number of rows read per training CSV file.
        /// </summary>
        [JsonPropertyName("maxRowsPerFile")]
        public int? MaxRowsPerFile { get; set; }

        /// <summary>
        /// When enabled, values blend over TransitionBlendDurationSeconds when the state changes.
        /// </summary>
        [JsonPropertyName("transitionBlendEnabled")]
        public bool TransitionBlendEnabled { get; set; } = true;

        [JsonPropertyName("transitionBlendDurationSeconds")]
        public double TransitionBlendDurationSeconds { get; set; } = 2.0;

        [JsonPropertyName("runningRegimesEnabled")]
        public bool RunningRegimesEnabled { get; set; } = true;

        /// <summary>
        /// Minimum time a running regime is held before another may be chosen.
        /// </summary>
        [JsonPropertyName("runningRegimeMinHoldSeconds")]
        public double RunningRegimeMinHoldSeconds { get; set; } = 30.0;

        /// <summary>
        /// A fixed seed makes regime selection repeatable between runs with the same configuration.
        /// </summary>
        [JsonPropertyName("runningRegimeRandomSeed")]
        public int RunningRegimeRandomSeed { get; set; } = 12345;

        /// <summary>
        /// Enables a synthetic startup sequence at simulation start.
        /// </summary>
        [JsonPropertyName("syntheticStartingEnabled")]
        public bool SyntheticStartingEnabled { get; set; } = true;

        /// <summary>
        /// Total duration of the synthetic startup sequence in seconds.
        /// Applies to all compressor types when enabled. Set to 0 to disable.
        /// </summary>
        [JsonPropertyName("syntheticStartingDurationSeconds")]
        public double SyntheticStartingDurationSeconds { get; set; } = 20.0;

        /// <summary>
        /// Paired-variable point dynamics: couples discharge pressure and superheat
        /// using reachability-based step acceptance to produce more realistic transients.
        /// </summary>
        [JsonPropertyName("pointDynamics")]
        public PointDynamicsSettings? PointDynamics { get; set; }

        /// <summary>
        /// Description of state-based simulation setting.
        /// </summary>
        [JsonPropertyName("description")]
        public string Description { get; set; } = "";
    }

    /// <summary>
    /// Thresholds the state machine uses to decide transitions. RPM values are in RPM, and
    /// RPMStabilityTolerance is a fraction, so 0.05 means 5%.
    /// </summary>
    public class StateMachineConfigSettings
    {
        /// <summary>
        /// Keys are state names, and the values are the minimum seconds to stay in each state
        /// before leaving it.
        /// </summary>
        [JsonPropertyName("minimumDwellTimesSeconds")]
        public Dictionary<string, double>? MinimumDwellTimesSeconds { get; set; }

        [JsonPropertyName("minimumRunningRPM")]
        public double MinimumRunningRPM { get; set; } = 9000.0;

        [JsonPropertyName("rpmStabilityTolerance")]
        public double RPMStabilityTolerance { get; set; } = 0.05;

        [JsonPropertyName("rpmStabilityDuration")]
        public double RPMStabilityDuration { get; set; } = 3.0;

        [JsonPropertyName("runningUnstableExitDuration")]
        public double RunningUnstableExitDuration { get; set; } = 3.0;

        /// <summary>
        /// A supply voltage below this value is treated as a power interruption.
        /// </summary>
        [JsonPropertyName("powerInterruptVACThreshold")]
        public double PowerInterruptVACThreshold { get; set; } = 400.0;

        [JsonPropertyName("stoppedRPMThreshold")]
        public double StoppedRPMThreshold { get; set; } = 100.0;

        /// <summary>
        /// A demand at or below this percentage is treated as a stop request.
        /// </summary>
        [JsonPropertyName("stopDemandThreshold")]
        public double StopDemandThreshold { get; set; } = 1.0;
    }

    /// <summary>
    /// Settings for writing simulated values to CSV while the simulation runs.
    /// </summary>
    public class RuntimeLoggingSettings
    {
        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; }

        [JsonPropertyName("outputPath")]
        public string OutputPath { get; set; } = "Logs/simulation_output.csv";

        /// <summary>
        /// Rows written per file before rolling over; null leaves the size unbounded.
        /// </summary>
        [JsonPropertyName("maxRowsPerFile")]
        public int? MaxRowsPerFile { get; set; } = 5000;

        [JsonPropertyName("timestampFilenames")]
        public bool TimestampFilenames { get; set; } = true;

        [JsonPropertyName("autoStartOnSimulation")]
        public bool AutoStartOnSimulation { get; set; } = true;

        [JsonPropertyName("includeMetadata")]
        public bool IncludeMetadata { get; set; } = false;

        [JsonPropertyName("description")]
        public string Description { get; set; } = "Runtime logging of simulated values to CSV";
    }
    /// <summary>
    /// Surge and choke limits from formulas of the speed percentage; applied only when enabled.
    /// </summary>
    public class SurgeChokeCalculationSettings
    {
        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; }

        [JsonPropertyName("speedPercentFormula")]
        public string SpeedPercentFormula { get; set; } = "";

        [JsonPropertyName("surgeLimitFormula")]
        public string SurgeLimitFormula { get; set; } = "";

        [JsonPropertyName("chokeLimitFormula")]
        public string ChokeLimitFormula { get; set; } = "";
    }

    /// <summary>
    /// Power calculation: "LookupTable" interpolates the speed-to-power table, "Polynomial" uses
    /// the alternative polynomial when it is enabled.
    /// </summary>
    public class PowerCalculationSettings
    {
        [JsonPropertyName("method")]
        public string Method { get; set; } = "";

        [JsonPropertyName("lookupTable")]
        public List<PowerLookupPoint>? LookupTable { get; set; }

        [JsonPropertyName("alternativePolynomial")]
        public AlternativePolynomialSettings? AlternativePolynomial { get; set; }
    }

    /// <summary>
    /// Polynomial used instead of the lookup table when enabled.
    /// </summary>
    public class AlternativePolynomialSettings
    {
        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; }

        [JsonPropertyName("coefficients")]
        public PolynomialCoefficients? Coefficients { get; set; }
    }

    /// <summary>
    /// Demand behavior settings of a compressor model; no member is read yet.
    /// </summary>
    public class DemandBehaviorSettings
    {
    }
} // namespace TelteRex.Models
