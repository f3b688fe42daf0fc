/*
 * Holds the static tables and pure helpers used to render compressor state transitions: rules that
 * pair a source and target state with the side to tune, a fixed order of states, a colour palette,
 * a mapping from data x to plot x, and per-state colours and display labels. Every table is a
 * static readonly field, so all instances share one copy, built once at type initialisation. The
 * helpers keep no state and can be called in any order.
 */
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels
{
    public partial class TrainingDataVisualizerViewModel : ViewModelBase
    {
        /// <summary>
        /// One registry instance, created at type initialisation and shared by every view model
        /// instance.
        /// </summary>
        private static readonly CompressorChartMetadataRegistry _chartMetadata = new();

        /// <summary>
        /// Eight rules, one for each listed from/to pair, and no pair appears twice; each rule says
        /// whether tuning applies to the target state's entry or the source state's exit.
        /// </summary>
        private static readonly TransitionTuneRule[] TransitionTuneRules = new[]
        {
            new TransitionTuneRule(CompressorState.IDLE, CompressorState.STARTING,
                TransitionTuneSide.TargetEntry),
            new TransitionTuneRule(CompressorState.STARTING, CompressorState.RUNNING,
                TransitionTuneSide.SourceExit),
            new TransitionTuneRule(CompressorState.RUNNING, CompressorState.STOPPING,
                TransitionTuneSide.TargetEntry),
            new TransitionTuneRule(CompressorState.STOPPING, CompressorState.IDLE,
                TransitionTuneSide.SourceExit),
            new TransitionTuneRule(CompressorState.RUNNING, CompressorState.FAULT,
                TransitionTuneSide.TargetEntry),
            new TransitionTuneRule(CompressorState.FAULT, CompressorState.IDLE,
                TransitionTuneSide.SourceExit),
            new TransitionTuneRule(CompressorState.RUNNING, CompressorState.POWER_INTERRUPTING,
                TransitionTuneSide.TargetEntry),
            new TransitionTuneRule(CompressorState.POWER_INTERRUPTING, CompressorState.IDLE,
                TransitionTuneSide.SourceExit),
        };

        /// <summary>
        /// Six entries with nullable from and to states; the first entry has no from state, and the
        /// last three entries are the same pair.
        /// </summary>
        private static readonly (CompressorState? FromState, CompressorState? ToState)[] StateFlow =
        {
            (null, CompressorState.STARTING),
            (CompressorState.IDLE, CompressorState.RUNNING),
            (CompressorState.STARTING, CompressorState.STOPPING),
            (CompressorState.RUNNING, CompressorState.IDLE),
            (CompressorState.RUNNING, CompressorState.IDLE),
            (CompressorState.RUNNING, CompressorState.IDLE),
        };

        /// <summary>
        /// All six states this file names, in one fixed order.
        /// </summary>
        private static readonly CompressorState[] StateOrder =
        {
            CompressorState.IDLE, CompressorState.STARTING, CompressorState.RUNNING,
            CompressorState.STOPPING, CompressorState.FAULT, CompressorState.POWER_INTERRUPTING,
        };

        /// <summary>
        /// Sixteen opaque colours built with FromRgb.
        /// </summary>
        private static readonly System.Windows.Media.Color[] BitPalette =
        {
            System.Windows.Media.Color.FromRgb(0xEF, 0x53, 0x50), System.Windows.Media.Color.FromRgb(0xFF, 0x98, 0x00),
            System.Windows.Media.Color.FromRgb(0xFF, 0xD5, 0x00), System.Windows.Media.Color.FromRgb(0x66, 0xBB, 0x6A),
            System.Windows.Media.Color.FromRgb(0x26, 0xC6, 0xDA), System.Windows.Media.Color.FromRgb(0x42, 0xA5, 0xF5),
            System.Windows.Media.Color.FromRgb(0xAB, 0x47, 0xBC), System.Windows.Media.Color.FromRgb(0xEC, 0x40, 0x7A),
            System.Windows.Media.Color.FromRgb(0x9C, 0xCC, 0x65), System.Windows.Media.Color.FromRgb(0x29, 0xB6, 0xF6),
            System.Windows.Media.Color.FromRgb(0xFF, 0x7A, 0x00), System.Windows.Media.Color.FromRgb(0x7E, 0x57, 0xC2),
            System.Windows.Media.Color.FromRgb(0xF4, 0x8F, 0xB1), System.Windows.Media.Color.FromRgb(0x4D, 0xD0, 0xE1),
            System.Windows.Media.Color.FromRgb(0xC5, 0xE1, 0xA5), System.Windows.Media.Color.FromRgb(0xFF, 0xE0, 0x82),
        };

        /// <summary>
        /// Linear map from the x range to the plot's horizontal span; for example, xd 5 in 0..10
        /// onto 100..300 gives 100 + 0.5 * 200 = 200. An empty or inverted range (xMax &lt;= xMin)
        /// maps every value to plotLeft instead of dividing by zero.
        /// </summary>
        internal static double MapToPlotX(double xd, double xMin, double xMax, double plotLeft, double plotRight) =>
            plotLeft + (xMax > xMin ? (xd - xMin) / (xMax - xMin) * (plotRight - plotLeft) : 0d);

        /// <summary>
        /// Matches the exact upper-case name, so any other string, including a differently cased
        /// one, falls through to the grey default.
        /// </summary>
        internal static (byte R, byte G, byte B) ResolveStateColor(string name) => name switch
        {
            "IDLE" => ((byte)0x42, (byte)0xA5, (byte)0xF5),
            "STARTING" => ((byte)0x66, (byte)0xBB, (byte)0x6A),
            "RUNNING" => ((byte)0x26, (byte)0xC6, (byte)0xDA),
            "STOPPING" => ((byte)0xFF, (byte)0xA7, (byte)0x26),
            "FAULT" => ((byte)0xEF, (byte)0x53, (byte)0x50),
            "POWER_INTERRUPTING" => ((byte)0xAB, (byte)0x47, (byte)0xBC),
            _ => ((byte)0x80, (byte)0x80, (byte)0x80),
        };

        /// <summary>
        /// Only POWER_INTERRUPTING is relabelled; every other name, known or not, is returned
        /// unchanged.
        /// </summary>
        internal static string ResolveDisplayStateLabel(string name) => name switch
        {
            "POWER_INTERRUPTING" => "POWER LOSS",
            _ => name,
        };

        /// <summary>
        /// Immutable value type with X, Y and an IsFixed flag; as a record struct it compares by
        /// value.
        /// </summary>
        private readonly record struct AnchorSeed(double X, double Y, bool IsFixed);

        private readonly partial record struct AnchorDefaultProfile(double StartY, double EndY, bool IsFlat);
    }
}
