namespace TelteRex.Services
{
    /// <summary>
    /// Defines a condition-based alert that monitors multiple parameters and triggers 
    /// the appropriate alert bit when conditions are met
    /// </summary>
    public class AlertDefinition
    {
        /// <summary>
        /// The bit number that gets set when this alert is triggered
        /// </summary>
        public int BitNumber { get; set; }

        /// <summary>
        /// Unique identifier for this alert, used by flow diagram events
        /// </summary>
        public string AlertId { get; set; } = "";

        /// <summary>
        /// Human-readable description of this alert
        /// </summary>
        public string Description { get; set; } = "";

        /// <summary>
        /// Name of the alert register (e.g., "AlarmWord4", "FaultWord1")
        /// Used for event notifications
        /// </summary>
        public string RegisterName { get; set; } = "";

        /// <summary>
        /// Type of threshold comparison to perform
        /// </summary>
        public AlertType AlertType { get; set; } = AlertType.ManualFault;

        /// <summary>
        /// Parameters that can be configured through the UI
        /// </summary>
        public AlertConditionParameters Parameters { get; set; }

        /// <summary>
        /// Function that checks if the alert condition is met
        /// </summary>
        public Func<CompressorSystemData, AlertConditionParameters, bool>? ConditionCheck { get; set; }

        /// <summary>
        /// Display-only lockout metadata. Lockout clear behavior sets and clears bits directly.
        /// </summary>
        public LockoutFaultMetadata? LockoutMetadata { get; set; }

        /// <summary>
        /// Internal tracking of when the alert condition was first met
        /// </summary>
        internal DateTime? ConditionFirstMetTime { get; set; }

        /// <summary>
        /// Internal tracking of when the alert condition first cleared (for alarms)
        /// </summary>
        internal DateTime? ConditionFirstClearedTime { get; set; }

        /// <summary>
        /// Gives text such as "High discharge (FaultWord1 Bit 3)" for lists and debugging.
        /// </summary>
        public override string ToString()
        {
            return $"{Description} ({RegisterName} Bit {BitNumber})";
        }
    }

    /// <summary>
    /// Parameters for condition-based alert configuration
    /// </summary>
    public class AlertConditionParameters
    {
        /// <summary>
        /// The threshold value that triggers the ALARM scenario
        /// </summary>
        public double? AlarmLimit { get; set; }
        
        /// <summary>
        /// The threshold value that triggers the FAULT scenario
        /// </summary>
        public double? FaultLimit { get; set; }
        
        /// <summary>
        /// Time delay between condition met and fault triggered (in seconds)
        /// </summary>
        public double? FaultDelaySeconds { get; set; }
        
        /// <summary>
        /// Time delay between condition met and alarm triggered (in seconds)
        /// </summary>
        public double? AlarmDelaySeconds { get; set; }

        /// <summary>
        /// Time delay between condition cleared and alarm cleared (in seconds)
        /// </summary>
        public double? AlarmClearDelaySeconds { get; set; }
        
        /// <summary>
        /// Hysteresis value for alarm threshold - prevents alarm clearing until value returns past this point
        /// For Rising direction: alarm clears when value drops below (AlarmLimit - Hysteresis)
        /// For Falling direction: alarm clears when value rises above (AlarmLimit + Hysteresis)
        /// </summary>
        public double? AlarmHysteresis { get; set; }
        
        /// <summary>
        /// Hysteresis value for fault threshold - prevents fault clearing until value returns past this point
        /// For Rising direction: fault clears when value drops below (FaultLimit - Hysteresis)
        /// For Falling direction: fault clears when value rises above (FaultLimit + Hysteresis)
        /// </summary>
        public double? FaultHysteresis { get; set; }
        
        /// <summary>
        /// Whether thresholds are checked as Rising (>=) or Falling (&lt;=)
        /// </summary>
        public ThresholdDirection Direction { get; set; } = ThresholdDirection.Rising;
        
        /// <summary>
        /// Factor used to calculate ALARM boundary relative to FAULT boundary when only FaultLimit is set
        /// For Rising direction: Alarm = Fault * factor (e.g., Fault * 0.98)
        /// For Falling direction: Alarm = Fault / factor (e.g., Fault / 0.98)
        /// </summary>
        public double? AlarmFaultFactor { get; set; }
        
        /// <summary>
        /// Register address where AlarmLimit is stored (for web UI editing)
        /// </summary>
        public int? AlarmLimitRegister { get; set; }
        
        /// <summary>
        /// Register address where FaultLimit is stored (for web UI editing)
        /// </summary>
        public int? FaultLimitRegister { get; set; }
        
        /// <summary>
        /// Register address where FaultDelaySeconds is stored (for web UI editing)
        /// </summary>
        public int? FaultDelayRegister { get; set; }
        
        /// <summary>
        /// Register address where AlarmDelaySeconds is stored (for web UI editing)
        /// </summary>
        public int? AlarmDelayRegister { get; set; }
        
        /// <summary>
        /// Register address where AlarmFaultFactor is stored (for web UI editing)
        /// </summary>
        public int? AlarmFaultFactorRegister { get; set; }

        /// <summary>
        /// Register address where alert hysteresis is stored (for web UI editing)
        /// </summary>
        public int? HysteresisRegister { get; set; }
    }

    /// <summary>
    /// Obsolete - use AlertConditionParameters instead
    /// </summary>
    [Obsolete("Use AlertConditionParameters instead")]
    public class FaultConditionParameters : AlertConditionParameters
    {
    }
}
