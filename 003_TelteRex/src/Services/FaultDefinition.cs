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
            // Maps across the two enums by name, not by cast; any AlertType that is not a manual
            // kind reads back as Condition.
            get => AlertType is AlertType.ManualFault or AlertType.ManualAlarm ? FaultType.Manual : FaultType.Condition;
            // Any value other than Manual, including undefined ones, is stored as
            // AlertType.ConditionFault.
            set => AlertType = value == FaultType.Manual ? AlertType.ManualFault : AlertType.ConditionFault;
        }
    }
}
