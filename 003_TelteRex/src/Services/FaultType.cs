namespace TelteRex.Services;

/// <summary>
/// Backward-compatible alias for AlertType. Use AlertType for new code.
/// </summary>
[Obsolete("Use AlertType instead")]
public enum FaultType
{
  /// <summary>
  /// Members mirror AlertType only by name; their numeric values do not line up with it.
  /// </summary>
  Manual,
  Condition
}
