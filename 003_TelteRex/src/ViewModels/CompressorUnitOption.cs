/*
 * Pairs a display label with a flag for whether the units are metric.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.ViewModels;

public sealed record CompressorUnitOption(string Label, bool IsMetric);
