using TelteRex.Models;

namespace TelteRex.ViewModels;

/// <summary>Which side of a state boundary is moved when a transition jump is tuned.</summary>
public enum TransitionTuneSide
{
    TargetEntry,
    SourceExit
}

/// <summary>An allowed transition from Source to Target and the side tuned to close its gap.</summary>
public sealed record TransitionTuneRule(CompressorState Source, CompressorState Target, TransitionTuneSide TuneSide);
