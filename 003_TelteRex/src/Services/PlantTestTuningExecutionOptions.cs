/*
 * Holds init-only settings for a Plant Test tuning run: the search shape, objective weights,
 * cached evaluations, cancellation and progress callbacks.
 */
using System.Collections.Generic;
using System.Threading;
using TelteRex.Models;

namespace TelteRex.Services
{
    public sealed class PlantTestTuningExecutionOptions
    {
        public PlantTestTuningObjectiveProfile ObjectiveProfile { get; init; }
        public PlantTestTuningSearchProfile SearchProfile { get; init; } = PlantTestTuningSearchProfile.Balanced;
        public int MaximumScreenedParameters { get; init; } = 16;
        public int MaximumCoordinateParameters { get; init; } = 8;
        public int CoordinatePassCount { get; init; } = 3;
        public double CalibrationObjectiveWeight { get; init; } = 1.0;
        /// <summary>
        /// The validation and parameter-movement weights default to 0, so by default only
        /// calibration, at weight 1.0, has weight.
        /// </summary>
        public double ValidationObjectiveWeight { get; init; }
        public double ParameterMovementObjectiveWeight { get; init; }
        /// <summary>
        /// Cache keys are compared ordinally, so keys that differ only in case are treated as
        /// separate entries.
        /// </summary>
        public IReadOnlyDictionary<string, PlantTestTuningEvaluationSnapshot> CachedEvaluations { get; init; } =
            new Dictionary<string, PlantTestTuningEvaluationSnapshot>(System.StringComparer.Ordinal);
        public CancellationToken CancellationToken { get; init; }
        /// <summary>
        /// The callbacks have no default and stay null unless they are set.
        /// </summary>
        public System.Action<string> BeforeEvaluation { get; init; }
        public System.Action<PlantTestTuningEvaluationSnapshot> EvaluationCompleted { get; init; }
        public System.Action<PlantTestTuningProgressUpdate> ProgressChanged { get; init; }
    }
}
