using System;
using System.Collections.Generic;

namespace TelteRex.Services;

/// <summary>
/// Represents complete results of Phase 8 technical validation.
/// </summary>
public sealed class Phase8ValidationResult
{
    /// <summary>
    /// Gets or sets a value indicating whether validation passed.
    /// </summary>
    public bool Passed { get; set; }

    /// <summary>
    /// Gets or sets the schema version tested.
    /// </summary>
    public string SchemaVersion { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the path of the temporarily generated test project.
    /// </summary>
    public string SampleProjectPath { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the path of the screenshot.
    /// </summary>
    public string ScreenshotPath { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the path of the configuration view capture screenshot.
    /// </summary>
    public string ConfigurationScreenshotPath { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the path of the control quality capture screenshot.
    /// </summary>
    public string ControlQualityScreenshotPath { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the path of the protocol configuration capture screenshot.
    /// </summary>
    public string ProtocolConfigurationScreenshotPath { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the path of the protocol configuration light capture screenshot.
    /// </summary>
    public string ProtocolConfigurationLightScreenshotPath { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the path of the water cooled configuration light capture screenshot.
    /// </summary>
    public string WaterCooledConfigurationLightScreenshotPath { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the path of the equipment binding editor capture screenshot.
    /// </summary>
    public string EquipmentBindingScreenshotPath { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the list of checks performed.
    /// </summary>
    public List<Phase8ValidationCheck> Checks { get; set; } = [];

    /// <summary>
    /// Gets or sets the list of failures.
    /// </summary>
    public List<string> Failures { get; set; } = [];

    /// <summary>
    /// Gets or sets the capture UTC date and time.
    /// </summary>
    public DateTime TimestampUtc { get; set; }
}
