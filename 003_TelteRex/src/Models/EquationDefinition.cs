using System.Text.Json.Serialization;

namespace TelteRex.Models;

/// <summary>
/// Modern equation definition using expression string.
/// Uses variables from equation variables dictionary resolved against simulator state.
/// </summary>
public class EquationDefinition
{
    /// <summary>
    /// Expression string using variable names (e.g., "CHW_RTN_TEMP - 50.5")
    /// Variables from equation.variables dictionary are resolved against simulator state.
    /// </summary>
    [JsonPropertyName("value")]
    public string? Value { get; set; }

    /// <summary>
    /// Alternative: Expression string
    /// If provided, takes precedence over value
    /// </summary>
    [JsonPropertyName("equation")]
    public string? Equation { get; set; }

    /// <summary>
    /// Variable definitions from simulator state.
    /// Maps variable names to variable keys in simulator state.
    /// Example: { "SUCTION_PRESS": "SCH_COMP_SUCTION_PRESS" }
    /// </summary>
    [JsonPropertyName("variables")]
    public Dictionary<string, string>? Variables { get; set; }

    /// <summary>
    /// Type hint for result (e.g., "double", "integer", "boolean")
    /// </summary>
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    /// <summary>
    /// Default value if equation evaluation fails
    /// </summary>
    [JsonPropertyName("defaultValue")]
    public object? DefaultValue { get; set; }

    /// <summary>
    /// Whether this equation is enabled (allows disabling without removing from config)
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Get the expression string (from value or equation property)
    /// </summary>
    public string? GetEquationString()
    {
        // Equation wins when both are set; an empty Equation string is not null and still
        // overrides Value. Returns null when neither is given.
        return Equation ?? Value;
    }
}
