using TelteRex.Services;

namespace TelteRex.ViewModels;

/// <summary>
/// One saved assembly test run offered for calibration or validation: its evidence directory, the
/// loaded evidence (frames dropped once listed) and the length of its recorded history.
/// </summary>
public sealed record AssemblyEvidenceItem(string Directory, AssemblyReplayService.Evidence Evidence, double HistorySeconds);
