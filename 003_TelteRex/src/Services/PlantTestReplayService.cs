/*
 * Replays a captured evidence bundle through a freshly compiled graph in its own execution engine
 * and scores how closely the replayed outputs match the recorded ones. Replay reads the manifest,
 * graph, parameter catalog and initial state from fixed file names under one directory. It can
 * overwrite tunable values through ApplyCandidates, then compiles, restores state and streams
 * input frames from a JSON-lines file. InputFor feeds each point from the current frame and counts
 * misses, while error totals build up across frames into mean, RMS and maximum absolute error.
 * Every failure path, exceptions included, returns the same result object through Failed.
 */
using System.IO;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed class PlantTestReplayService {
	/// <summary>
	/// Property names match case-insensitively and enums are read from their names; every artifact
	/// and frame read uses these options.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new() {
		PropertyNameCaseInsensitive = true,
		Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
	};
	private readonly ReusableIntegrationGraphCompiler _compiler;

	public PlantTestReplayService(ReusableIntegrationGraphCompiler compiler) {
		_compiler = compiler ?? throw new ArgumentNullException(nameof(compiler));
	}

	public PlantTestReplayResult Replay(
		string evidenceDirectory,
		IReadOnlyDictionary<string, double>? candidateValues = null,
		IReadOnlySet<string>? capturedOutputIds = null) {
		var result = new PlantTestReplayResult();
		try {
			var root = Path.GetFullPath(evidenceDirectory);
			var manifest = ReadJson<PlantTestEvidenceManifest>(root, "evidence-manifest.json");
			// Only bundles marked replay-compatible go on; otherwise no other artifact is read.
			if (manifest.Compatibility != PlantTestEvidenceCompatibility.ReplayCompatible)
				return Failed(result, "This evidence bundle is observation-only and cannot be replayed.");

			var graph = ReadJson<VisualIntegrationGraphDocument>(root, "active-graph.json");
			var catalog = ReadJson<List<PlantTestTuningParameterDescriptor>>(root, "parameter-catalog.json");
			var initialState = ReadJson<Dictionary<string, ReusableNodeStateSnapshot>>(root, "initial-replay-state.json");
			result.RecordedSignature = manifest.IntegrationPlanSignature;
			// Candidates are written into the deserialized graph before compiling, so the compiled
			// plan carries them; an invalid candidate throws and ends in the catch block.
			ApplyCandidates(graph, catalog, candidateValues, result);

			var compiled = _compiler.Compile(graph);
			if (!compiled.Succeeded || compiled.Plan is null) {
				result.Diagnostics.AddRange(compiled.Diagnostics.Select(item => $"{item.Code}: {item.Message}"));
				return Failed(result, "The captured graph could not be compiled for isolated replay.");
			}
			// The recorded signature is enforced only when no candidate values were supplied; a
			// tuned replay skips this check.
			if ((candidateValues is null || candidateValues.Count == 0) &&
				!string.Equals(compiled.Plan.Signature, manifest.IntegrationPlanSignature, StringComparison.Ordinal))
				return Failed(result, "The captured graph does not compile to the recorded active signature.");

			// A new engine is built for each call, activated with the compiled plan, and then has
			// its node state restored from the captured snapshot.
			var engine = new ReusableGraphExecutionEngine(null);
			engine.Activate(compiled.Plan, false);
			engine.RestoreState(initialState);
			result.ReplaySignature = compiled.Plan.Signature;
			double squared = 0;
			double absolute = 0;
			double maximum = 0;
			// If replay-inputs.jsonl is missing, no frames are produced and the FrameCount check
			// below reports the failure.
			foreach (var frame in ReadFrames(Path.Combine(root, "replay-inputs.jsonl"))) {
				result.FrameCount++;
				// Point, raw and system reads are all answered from the frame's captured inputs;
				// the two remaining reader callbacks always return null.
				var executed = engine.Execute(
					frame.TimestampUtc,
					point => InputFor(frame, result, point.NodeId, point.Definition.EngineeringUnit?.Id ?? "unitless",
						point.Definition.EngineeringUnit?.Dimension ?? "None",
						SignalType(point.Definition.DataType)),
					raw => InputFor(frame, result, raw.NodeId, raw.UnitId, raw.Dimension, raw.SignalType),
					system => InputFor(frame, result, system.NodeId, system.Definition.EngineeringUnit.Id,
						system.Definition.EngineeringUnit.Dimension, SignalType(system.Definition.DataType)),
					(_, _) => null,
					(_, _) => null,
					frame.InjectionFactors,
					null);
				foreach (var output in executed.Outputs) {
					// A given capturedOutputIds limits only which series are stored; the error
					// comparison below still covers every expected output.
					if (capturedOutputIds is not null && !capturedOutputIds.Contains(output.Key)) continue;
					if (!result.OutputSeries.TryGetValue(output.Key, out var series))
						result.OutputSeries[output.Key] = series = [];
					series.Add(new PlantTestReplayOutputPoint(frame.ElapsedSeconds, output.Value.Value, output.Value.Quality));
				}
				foreach (var expected in frame.ExpectedOutputs) {
					// A pair counts only when both sides are Good quality and finite. For example,
					// actual 10.5 against expected 10.0 and actual 3 against expected 4 give
					// deltas 0.5 and 1, so mean 0.75, RMS √(1.25/2) ≈ 0.79 and maximum 1.
					if (!executed.Outputs.TryGetValue(expected.Key, out var actual) ||
						expected.Value.Quality != SystemPointQuality.Good ||
						actual.Quality != SystemPointQuality.Good ||
						!double.IsFinite(expected.Value.Value) ||
						!double.IsFinite(actual.Value))
						continue;
					var delta = Math.Abs(actual.Value - expected.Value.Value);
					absolute += delta;
					squared += delta * delta;
					maximum = Math.Max(maximum, delta);
					result.ComparedOutputCount++;
				}
			}

			if (result.FrameCount == 0)
				return Failed(result, "No replay input frames were found.");
			// This check also keeps the divisions below from dividing by zero.
			if (result.ComparedOutputCount == 0)
				return Failed(result, "Replay produced no comparable good-quality outputs.");
			result.MeanAbsoluteError = absolute / result.ComparedOutputCount;
			result.RootMeanSquareError = Math.Sqrt(squared / result.ComparedOutputCount);
			result.MaximumAbsoluteError = maximum;
			// Success requires every input of every frame to have been captured, but the error
			// metrics are filled in either way.
			result.Succeeded = result.MissingInputCount == 0;
			result.Status = result.Succeeded
				? $"Replayed {result.FrameCount.ToString(System.Globalization.CultureInfo.InvariantCulture)} sampled frames in an isolated engine."
				: $"Replay completed with {result.MissingInputCount.ToString(System.Globalization.CultureInfo.InvariantCulture)} missing input values.";
			return result;
		} catch (Exception exception) {
			// Counters and series set before the exception stay on the returned result.
			result.Diagnostics.Add(exception.Message);
			return Failed(result, "Replay failed while reading or evaluating the evidence bundle.");
		}
	}

	/// <summary>
	/// Checks each candidate for a known catalog id, a tunable parameter, a finite value within the
	/// inclusive bounds and an existing graph node, then writes it to the node value or a named
	/// block parameter. The first failure throws, but candidates handled before it are already
	/// written into the graph and AppliedParameters.
	/// </summary>
	private static void ApplyCandidates(
		VisualIntegrationGraphDocument graph,
		IReadOnlyList<PlantTestTuningParameterDescriptor> catalog,
		IReadOnlyDictionary<string, double>? candidateValues,
		PlantTestReplayResult result) {
		if (candidateValues is null || candidateValues.Count == 0) return;
		// Duplicate ids make ToDictionary throw, which ends the replay through the catch block.
		var parameters = catalog.ToDictionary(item => item.Id, StringComparer.Ordinal);
		var nodes = graph.Nodes.ToDictionary(item => item.Id, StringComparer.Ordinal);
		foreach (var candidate in candidateValues) {
			if (!parameters.TryGetValue(candidate.Key, out var parameter))
				throw new InvalidOperationException($"Candidate parameter '{candidate.Key}' is not in the evidence catalog.");
			if (!parameter.IsTunable)
				throw new InvalidOperationException($"Candidate parameter '{candidate.Key}' is frozen by the evidence catalog.");
			if (!double.IsFinite(candidate.Value) || candidate.Value < parameter.MinimumValue || candidate.Value > parameter.MaximumValue)
				throw new InvalidOperationException($"Candidate parameter '{candidate.Key}' is outside its recorded bounds.");
			if (!nodes.TryGetValue(parameter.NodeId, out var node))
				throw new InvalidOperationException($"Candidate node '{parameter.NodeId}' is missing from the captured graph.");
			switch (parameter.Kind) {
				case PlantTestTuningParameterKind.Constant:
					node.Value = candidate.Value;
					break;
				case PlantTestTuningParameterKind.BlockParameter:
					node.Parameters[parameter.MemberName] = candidate.Value;
					break;
				default:
					throw new InvalidOperationException($"Candidate kind '{parameter.Kind}' is not allowed for replay tuning.");
			}
			result.AppliedParameters.Add(new PlantTestTuningParameterValue {
				ParameterId = parameter.Id,
				OriginalValue = parameter.CurrentValue,
				CandidateValue = candidate.Value
			});
		}
	}

	private static T ReadJson<T>(string root, string fileName) {
		var value = JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(root, fileName)), JsonOptions);
		// A file that deserializes to null raises here, and a missing file throws from
		// File.ReadAllText; both reach Replay's catch.
		return value ?? throw new InvalidDataException($"Evidence artifact '{fileName}' is empty or invalid.");
	}

	/// <summary>
	/// Lines are read lazily as Replay iterates, so malformed JSON throws partway through the
	/// replay; blank lines and null frames are skipped.
	/// </summary>
	private static IEnumerable<PlantTestReplayFrame> ReadFrames(string path) {
		if (!File.Exists(path))
			yield break;
		foreach (var line in File.ReadLines(path)) {
			if (string.IsNullOrWhiteSpace(line)) continue;
			var frame = JsonSerializer.Deserialize<PlantTestReplayFrame>(line, JsonOptions);
			if (frame is not null) yield return frame;
		}
	}

	private static ReusablePointReadResult InputFor(
		PlantTestReplayFrame frame,
		PlantTestReplayResult result,
		string nodeId,
		string unitId,
		string dimension,
		ReusableSignalType type) {
		// The captured value is used as recorded, with its own type, unit and quality.
		if (frame.Inputs.TryGetValue(nodeId, out var captured))
			return new ReusablePointReadResult(new ReusableSignalValue(
				captured.Value, captured.Type, captured.UnitId, captured.Dimension,
				captured.Quality, "Captured Plant Test replay input."), null);
		// Without a captured value, the miss is counted and a Disabled-quality zero carrying the
		// point's expected type and unit is returned.
		result.MissingInputCount++;
		return new ReusablePointReadResult(new ReusableSignalValue(
			0, type, unitId, dimension, SystemPointQuality.Disabled,
			"Replay input was not captured for this frame."), null);
	}

	/// <summary>
	/// Anything other than Boolean or Enumeration maps to Number.
	/// </summary>
	private static ReusableSignalType SignalType(SystemPointDataType type) =>
		type switch {
			SystemPointDataType.Boolean => ReusableSignalType.Boolean,
			SystemPointDataType.Enumeration => ReusableSignalType.Enumeration,
			_ => ReusableSignalType.Number
		};

	private static PlantTestReplayResult Failed(PlantTestReplayResult result, string status) {
		result.Succeeded = false;
		result.Status = status;
		return result;
	}
}
