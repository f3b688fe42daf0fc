using System;
using System.Collections.Generic;

namespace TelteRex.Services;

/// <summary>
/// Represents complete results of a Phase 9 technical validation.
/// </summary>
public sealed class Phase9ValidationResult
{
    /// <summary>
    /// Gets or sets a value indicating whether validation passed.
    /// </summary>
    public bool Passed { get; set; }

    /// <summary>
    /// Gets or sets the list of technical checks of this phase.
    /// </summary>
    public List<Phase9ValidationCheck> Checks { get; set; } = [];

    /// <summary>
    /// Gets or sets the list of validation failures.
    /// </summary>
    public List<string> Failures { get; set; } = [];

    /// <summary>
    /// Gets or sets the capture date and time in UTC.
    /// </summary>
    public DateTime CapturedUtc { get; set; }

    /// <summary>
    /// Gets or sets the 95th percentile duration of external Modbus Slave write cycles.
    /// </summary>
    public double ExternalWriteP95Milliseconds { get; set; }

    /// <summary>
    /// Gets or sets the 95th percentile duration of WPF UI updates.
    /// </summary>
    public double UiRefreshP95Milliseconds { get; set; }

    /// <summary>
    /// Gets or sets the result of the 1000-cycle resource Smoke Test soak.
    /// </summary>
    public Phase9SoakResult Soak { get; set; } = new(false, 0, 0.0, 0L, 0, 0.0, 0.0);

    /// <summary>
    /// Gets or sets the generated capture screenshot path in Sombre theme.
    /// </summary>
    public string DarkScreenshot { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the generated capture screenshot path in Clair theme.
    /// </summary>
    public string LightScreenshot { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the generated capture screenshot path of the ring and cell signal review in Sombre theme.
    /// </summary>
    public string SignalDarkScreenshot { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the generated capture screenshot path of the faults, alarms and acknowledgements review in Sombre theme.
    /// </summary>
    public string ReviewDarkScreenshot { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the screenshot path of the ring and cell signal review in French.
    /// </summary>
    public string SignalFrenchScreenshot { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the screenshot path of the ring and cell signal review in German.
    /// </summary>
    public string SignalGermanScreenshot { get; set; } = string.Empty;
}
