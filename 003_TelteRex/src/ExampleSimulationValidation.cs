/*
 * Four static console demos drive SimulationValidationManager through logging and validation.
 * Example 1 builds a 60-second synthetic compressor run and logs one point per second. Examples 2
 * and 3 compare a real CSV against a logged simulation CSV, first overall and then per operating
 * state. Example 4 chains training tables with SimulationTableTrainer, logging synthetic points
 * and validating the first created log against the training CSV. Every logging run calls
 * StartLogging, then LogSimulationPoint for each point, then StopLogging, and only then reads the
 * summary and CreatedLogFiles; each manager is a using declaration, so it is disposed when its
 * method returns.
 */
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex
{
    /// <summary>
    /// Comprehensive examples of using the simulation validation system
    /// This demonstrates runtime logging, CSV comparison, and validation workflows
    /// </summary>
    public class ExampleSimulationValidation
    {
        /// <summary>
        /// Example 1: Enable runtime logging and capture simulation data
        /// This shows how to start logging when your simulation runs
        /// </summary>
        public static void Example1_RuntimeLogging()
        {
            Console.WriteLine("═══════════════════════════════════════════════════════════");
            Console.WriteLine("EXAMPLE 1: Runtime Logging of Simulation Data");
            Console.WriteLine("═══════════════════════════════════════════════════════════\n");

            // Initialize logging settings
            var loggingSettings = new RuntimeLoggingSettings
            {
                Enabled = true,
                OutputPath = "Logs/simulation_run.csv",
                MaxRowsPerFile = 5000,
                IncludeMetadata = true,
                TimestampFilenames = true,
                AutoStartOnSimulation = true
            };

            // Create validation manager with logging
            using var validationManager = new SimulationValidationManager(loggingSettings);

            // Start logging
            validationManager.StartLogging();
            Console.WriteLine("Logging started...\n");

            // Simulate 60 seconds of compressor operation
            var startTime = DateTime.Now;
            // State and demand carry over between iterations and change only at i = 5, 20 and 50.
            // So i 0–4 are IDLE at 0%, 5–19 STARTING at 30%, 20–49 RUNNING at 75%, and 50–59
            // STOPPING at 0%.
            var currentState = CompressorState.IDLE;
            double demandPercent = 0;

            // Simulate data points at 1 Hz (once per second)
            for (int i = 0; i < 60; i++)
            {
                // Timestamps come from one captured start time plus i seconds, so the 60 points
                // are exactly one second apart. They span 59 seconds however fast the loop
                // actually runs.
                var timestamp = startTime.AddSeconds(i);

                // Simulate state changes
                if (i == 5) 
                {
                    currentState = CompressorState.STARTING;
                    demandPercent = 30;
                }
                else if (i == 20)
                {
                    currentState = CompressorState.RUNNING;
                    demandPercent = 75;
                }
                else if (i == 50)
                {
                    currentState = CompressorState.STOPPING;
                    demandPercent = 0;
                }

                // Create simulation data (example values)
                var simulationData = new Dictionary<string, double>
                {
                    ["ActualSpeedRPM"] = currentState == CompressorState.RUNNING ? 18000 + (i * 10) : 0,
                    ["ActualPowerKW"] = currentState == CompressorState.RUNNING ? 150 + (i * 0.5) : 0,
                    ["SuctionPressure"] = 100 + (i * 0.1),
                    ["DischargePressure"] = 400 + (i * 0.2),
                    ["SuctionTemperature"] = 25 + (i * 0.05),
                    ["DischargeTemperature"] = 80 + (i * 0.1)
                };

                // Log this data point
                validationManager.LogSimulationPoint(timestamp, simulationData, currentState, demandPercent);

                // Display progress every 10 seconds
                if (i % 10 == 0)
                {
                    // This prints only for i = 0, 10, 20, 30, 40 and 50, which is six lines. Speed
                    // and power are nonzero only while RUNNING; for example i = 30 gives 18000 +
                    // 300 = 18300 RPM and 150 + 15 = 165 kW. At i = 10 the state is STARTING, so
                    // both print as 0. The pressures and temperatures are logged but never shown.
                    Console.WriteLine($"[{timestamp:HH:mm:ss}] State: {currentState,-12} Demand: {demandPercent,3}% " +
                                    $"RPM: {simulationData["ActualSpeedRPM"],5:F0} kW: {simulationData["ActualPowerKW"],3:F0}");
                }
            }

            // Stop logging
            validationManager.StopLogging();

            Console.WriteLine("\n✓ Logging complete!");
            // The summary and file list are read after StopLogging, so they reflect the finished
            // run.
            Console.WriteLine(validationManager.GetLoggingSummary());
            Console.WriteLine("\nFiles created:");
            // Every path the manager reports as created is listed, one per line.
            foreach (var file in validationManager.CreatedLogFiles)
            {
                Console.WriteLine($"  - {file}");
            }
            Console.WriteLine();
        }

        /// <summary>
        /// Example 2: Compare real data vs simulated data
        /// This shows how to validate your simulation accuracy
        /// </summary>
        public static void Example2_CompareData()
        {
            Console.WriteLine("═══════════════════════════════════════════════════════════");
            Console.WriteLine("EXAMPLE 2: Comparing Real vs Simulated Data");
            Console.WriteLine("═══════════════════════════════════════════════════════════\n");

            // The manager is built with null settings; this example calls only ValidateSimulation
            // and never the logging methods.
            using var validationManager = new SimulationValidationManager(null);

            // Define file paths
            string realDataPath = @"Configuration\TT_Table.csv";           // Real compressor data
            // The simulated-data path is fixed, so it must name a log that already exists. Any
            // failure to read it ends up in the catch block below.
            string simulatedDataPath = @"Logs\simulation_run_20260105_143000.csv";  // Simulated data
            string reportPath = @"Reports\validation_report.txt";           // Output report

            Console.WriteLine($"Real data:      {realDataPath}");
            Console.WriteLine($"Simulated data: {simulatedDataPath}");
            Console.WriteLine($"Report output:  {reportPath}\n");

            // Any exception from validation is caught and only its message is printed, so the
            // method still returns normally to its caller.
            try
            {
                // Perform comparison and generate report
                Console.WriteLine("Comparing data...\n");
                // The positional arguments after the paths are compressor 1 and the output format
                // "text".
                var result = validationManager.ValidateSimulation(
                    realDataPath,
                    simulatedDataPath,
                    reportPath,
                    1,
                    "text"
                );

                // Display summary
                Console.WriteLine("─────────────────────────────────────────────────────");
                Console.WriteLine("VALIDATION SUMMARY");
                Console.WriteLine("─────────────────────────────────────────────────────");
                // N0 prints the point count with group separators and no decimals, for example
                // 12345 becomes "12,345" under an English culture. F4 keeps four decimals on each
                // error metric.
                Console.WriteLine($"Aligned data points:   {result.AlignedDataPointCount:N0}");
                Console.WriteLine($"Parameters compared:   {result.ComparedParameters.Count}");
                Console.WriteLine($"Overall MAE:           {result.OverallMAE:F4}");
                Console.WriteLine($"Overall RMSE:          {result.OverallRMSE:F4}");
                Console.WriteLine($"Overall Correlation:   {result.OverallCorrelation:F4}");
                
                // Enumerable.Average throws on an empty sequence, so the Any check maps "no
                // parameters" to 0. Otherwise the score is the plain mean, for example scores 90
                // and 80 give 85.0%.
                double avgAccuracy = result.ParameterMetrics.Any() 
                    ? result.ParameterMetrics.Values.Average(m => m.AccuracyScore)
                    : 0;
                Console.WriteLine($"Accuracy Score:        {avgAccuracy:F1}%");
                Console.WriteLine();
                Console.WriteLine($"✓ Detailed report saved to: {reportPath}\n");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠ Error: {ex.Message}\n");
            }
        }

        /// <summary>
        /// Example 3: State-specific validation
        /// This shows how simulation accuracy varies by operating state
        /// </summary>
        public static void Example3_StateSpecificValidation()
        {
            Console.WriteLine("═══════════════════════════════════════════════════════════");
            Console.WriteLine("EXAMPLE 3: State-Specific Validation");
            Console.WriteLine("═══════════════════════════════════════════════════════════\n");

            // As in Example 2, the manager needs no logging settings because only validation is
            // run.
            using var validationManager = new SimulationValidationManager(null);

            string realDataPath = @"Configuration\TT_Table.csv";
            string simulatedDataPath = @"Logs\simulation_run_20260105_143000.csv";
            string reportPath = @"Reports\state_validation_report.txt";

            // Exceptions from the per-state validation are caught here, and only their message is
            // shown.
            try
            {
                Console.WriteLine("Analyzing simulation accuracy by state...\n");

                // Validate by state
                var resultsByState = validationManager.ValidateSimulationByState(
                    realDataPath,
                    simulatedDataPath,
                    reportPath,
                    1
                );

                // Display results by state
                Console.WriteLine("─────────────────────────────────────────────────────────────────");
                Console.WriteLine($"{"State",-20} {"Points",10} {"MAE",10} {"RMSE",10} {"Score",10}");
                Console.WriteLine("─────────────────────────────────────────────────────────────────");

                // Rows are sorted by key with its default comparer, so the table order does not
                // depend on the dictionary's internal order. Each KeyValuePair is deconstructed
                // into state and result.
                foreach (var (state, result) in resultsByState.OrderBy(kvp => kvp.Key))
                {
                    // This applies the same empty guard as Example 2, once per state, so a state
                    // with no parameter metrics shows 0.0%.
                    double avgAccuracy = result.ParameterMetrics.Any()
                        ? result.ParameterMetrics.Values.Average(m => m.AccuracyScore)
                        : 0;

                    // Column widths match the header line: 20 for the state, then 10 for each
                    // number. The score uses width 9 plus the '%' sign, so that column also fills
                    // 10 characters.
                    Console.WriteLine($"{state,-20} {result.AlignedDataPointCount,10:N0} {result.OverallMAE,10:F4} {result.OverallRMSE,10:F4} {avgAccuracy,9:F1}%");
                }

                Console.WriteLine();
                Console.WriteLine($"✓ State-specific report saved to: {reportPath}\n");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠ Error: {ex.Message}\n");
            }
        }

        /// <summary>
        /// Example 4: Complete workflow - train tables, simulate, and validate
        /// </summary>
        public static void Example4_CompleteWorkflow()
        {
            Console.WriteLine("═══════════════════════════════════════════════════════════");
            Console.WriteLine("EXAMPLE 4: Complete Workflow");
            Console.WriteLine("═══════════════════════════════════════════════════════════\n");

            // Step 1: Train tables from real data
            Console.WriteLine("STEP 1: Train simulation tables from real CSV data");
            Console.WriteLine("─────────────────────────────────────────────────────────");

            // The list holds one CSV, which is used for training here and reused as the real data
            // in step 3.
            var csvPaths = new List<string>
            {
                @"Configuration\TT_Global_Table.csv"
            };

            var dataLoader = new SystemDataLoader();
            // One config object is handed to both the state engine and the trainer, so state
            // detection and training work from the same RPM thresholds.
            var config = new StateMachineConfig
            {
                MinimumRunningRPM = 18000,
                RPMStabilityTolerance = 0.05,
                RPMStabilityDuration = 3.0
            };
            var stateEngine = new StateDetectionEngine(config);
            // The trainer gets the loader, the state engine and the config; TrainFromCsvFiles
            // below returns the tables that SaveTables writes.
            var trainer = new SimulationTableTrainer(dataLoader, stateEngine, config);

            // The arguments after the paths are passed positionally: compressor 1, at most 5000
            // rows a file as elsewhere in this file, the lambda prints progress lines indented,
            // and "TT" matches the suffix of the saved tables file.
            var tables = trainer.TrainFromCsvFiles(
                csvPaths,
                1,
                5000,
                msg => Console.WriteLine($"  {msg}"),
                "TT"
            );

            string tablesPath = @"Configuration\TrainedStateTables_TT.json";
            // The tables are written to the JSON path whose "_TT" suffix matches the "TT" argument
            // passed to training.
            trainer.SaveTables(tables, tablesPath);
            Console.WriteLine($"✓ Tables trained and saved\n");

            // Step 2: Run simulation with logging enabled
            Console.WriteLine("STEP 2: Run simulation with logging enabled");
            Console.WriteLine("─────────────────────────────────────────────────────────");

            // Unlike Example 1, TimestampFilenames and AutoStartOnSimulation are not set, so they
            // keep whatever defaults RuntimeLoggingSettings gives them.
            var loggingSettings = new RuntimeLoggingSettings
            {
                Enabled = true,
                OutputPath = @"Logs/complete_workflow.csv",
                MaxRowsPerFile = 5000,
                IncludeMetadata = true
            };

            // This manager stays alive for both logging and the validation in step 3, and is
            // disposed only when the method returns.
            using var validationManager = new SimulationValidationManager(loggingSettings);
            validationManager.StartLogging();

            // Simulate data (in real usage, this would come from your actual simulation engine)
            var startTime = DateTime.Now;
            // All 100 points are logged as RUNNING at 75% demand. RPM rises from 18000 to 18000 +
            // 99 × 50 = 22950, and power rises from 150 to 150 + 99 × 0.3 = 179.7 kW.
            for (int i = 0; i < 100; i++)
            {
                var timestamp = startTime.AddSeconds(i);
                var simData = new Dictionary<string, double>
                {
                    ["ActualSpeedRPM"] = 18000 + (i * 50),
                    ["ActualPowerKW"] = 150 + (i * 0.3)
                };

                validationManager.LogSimulationPoint(
                    timestamp, 
                    simData, 
                    CompressorState.RUNNING, 
                    75
                );
            }

            // Logging is stopped before validation, so the file named by CreatedLogFiles[0] has
            // been fully written when it is compared.
            validationManager.StopLogging();
            Console.WriteLine($"  {validationManager.GetLoggingSummary()}\n");

            // Step 3: Validate simulation against real data
            Console.WriteLine("STEP 3: Validate simulation against real data");
            Console.WriteLine("─────────────────────────────────────────────────────────");

            string reportPath = @"Reports\complete_workflow_report.html";
            // The real data is the same CSV the tables were trained on, and the simulated data is
            // the first file logged in step 2. Indexing requires at least one created log file.
            // There is no try/catch here, so any exception from this call reaches the caller.
            var validationResult = validationManager.ValidateSimulation(
                csvPaths[0],
                validationManager.CreatedLogFiles[0],
                reportPath,
                1,
                "html"
            );

            // The overall accuracy printed here is the mean AccuracyScore across all compared
            // parameters. Unlike Examples 2 and 3, it is computed without an Any check.
            Console.WriteLine($"  Overall Accuracy: {validationResult.ParameterMetrics.Values.Average(m => m.AccuracyScore):F1}%");
            Console.WriteLine($"  Report: {reportPath}");
            Console.WriteLine();
            Console.WriteLine("✓ Complete workflow finished!\n");
        }
    }
}
