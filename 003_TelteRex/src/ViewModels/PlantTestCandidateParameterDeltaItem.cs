/*
 * Describes how one parameter's candidate value differs from its original value. The descriptor is
 * optional: without it, the name falls back to the id, the unit to "unitless", and the node and
 * bounds are left empty.
 */
using System;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public sealed class PlantTestCandidateParameterDeltaItem
{
    public PlantTestCandidateParameterDeltaItem(PlantTestTuningParameterValue value, PlantTestTuningParameterDescriptor? descriptor)
    {
        ParameterId = value.ParameterId;
        NodeId = descriptor?.NodeId ?? string.Empty;
        Name = descriptor?.DisplayName ?? value.ParameterId;
        Original = value.OriginalValue;
        Candidate = value.CandidateValue;
        Delta = value.CandidateValue - value.OriginalValue;
        // A percentage is meaningless for an original value at or near zero, so it is null then.
        // Otherwise it is taken against the original's magnitude, so its sign follows Delta.
        // Original -2 and candidate -1.5 give a delta of 0.5 and +25%.
        DeltaPercent = Math.Abs(value.OriginalValue) <= 1e-12 ? null : Delta / Math.Abs(value.OriginalValue) * 100;
        Unit = descriptor?.UnitId ?? "unitless";
        Bounds = descriptor is null
            ? string.Empty
            : $"{descriptor.MinimumValue:0.###}–{descriptor.MaximumValue:0.###}";
    }

    public string ParameterId { get; }
    public string NodeId { get; }
    public string Name { get; }
    public double Original { get; }
    public double Candidate { get; }
    public double Delta { get; }
    public double? DeltaPercent { get; }
    public string Unit { get; }
    public string Bounds { get; }
}
