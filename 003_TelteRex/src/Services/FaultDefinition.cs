namespace TelteRex.Services
{
    /// <summary>
    /// Obsolete - use AlertDefinition instead
    /// </summary>
    [Obsolete("Use AlertDefinition instead")]
    public class FaultDefinition : AlertDefinition
    {
        /// <summary>
        /// Obsolete - use AlertType instead
        /// </summary>
        public FaultType FaultType 
        { 
            // Maps across the two enums by name, not by cast; any AlertType that is not Manual
            // reads back as Condition.
            get => AlertType == AlertType.Manual ? FaultType.Manual : FaultType.Condition;
            // Any value other than Manual, including undefined ones, is stored as
            // AlertType.Condition.
            set => AlertType = value == FaultType.Manual ? AlertType.Manual : AlertType.Condition;
        }
    }

    /// <summary>
    /// Obsolete - use AlertType instead
    /// </summary>
    [Obsolete("Use AlertType instead")]
    public enum FaultType
    {
        /// <summary>
        /// The values match AlertType so numbers that were persisted stay the same after moving to
        /// the new enum.
        /// </summary>
        Manual = 0,
        Condition = 1
    }
}
