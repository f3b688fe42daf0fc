using NCalc;
using System;
using System.Collections.Generic;

namespace TelteRex.Services;

/// <summary>
/// Service for evaluating mathematical equations with variable substitution and bit operations
/// </summary>
public class EquationEngine
{
    /// <summary>
    /// Evaluates a mathematical equation with the provided variables
    /// </summary>
    /// <param name="equation">The mathematical equation to evaluate</param>
    /// <param name="variables">Dictionary of variable names and their values</param>
    /// <returns>The result of the equation evaluation</returns>
    public double Evaluate(string equation, Dictionary<string, object> variables)
    {
        // Blank input yields 0 without building an expression.
        if (string.IsNullOrWhiteSpace(equation))
            return 0;

        try
        {
            var expression = new Expression(equation, EvaluateOptions.IgnoreCase);
            
            // Set up variable evaluation
            expression.EvaluateParameter += (name, args) =>
            {
                if (variables.TryGetValue(name, out var value))
                {
                    // Every variable reaches the expression as a double, and a bool variable
                    // arrives as 1 or 0.
                    args.Result = ConvertToDouble(value);
                }
                else
                {
                    // This exception is raised during evaluation and caught below. Callers
                    // therefore only ever see the wrapping InvalidOperationException, never this
                    // ArgumentException directly.
                    throw new ArgumentException($"Variable '{name}' not found in provided variables");
                }
            };

            var result = expression.Evaluate();
            // A boolean result comes back as 1 or 0. A string that does not parse as a number
            // throws, and that exception is wrapped below.
            return ConvertToDouble(result);
        }
        catch (Exception ex)
        {
            // Every failure is wrapped, including parse errors, missing variables and
            // unconvertible results. The original exception is kept as the inner exception.
            throw new InvalidOperationException($"Failed to evaluate equation '{equation}': {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Evaluates a boolean condition with the provided variables
    /// </summary>
    /// <param name="condition">The boolean condition to evaluate</param>
    /// <param name="variables">Dictionary of variable names and their values</param>
    /// <returns>The boolean result of the condition</returns>
    public bool EvaluateCondition(string condition, Dictionary<string, object> variables)
    {
        // Blank input yields false without building an expression.
        if (string.IsNullOrWhiteSpace(condition))
            return false;

        try
        {
            var expression = new Expression(condition, EvaluateOptions.IgnoreCase);
            
            // Set up variable evaluation
            expression.EvaluateParameter += (name, args) =>
            {
                if (variables.TryGetValue(name, out var value))
                {
                    args.Result = ConvertToDouble(value);
                }
                else
                {
                    throw new ArgumentException($"Variable '{name}' not found in provided variables");
                }
            };

            var result = expression.Evaluate();
            // Unlike numeric evaluation, an unrecognised result type yields false instead of
            // throwing.
            return ConvertToBoolean(result);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to evaluate condition '{condition}': {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Sets a specific bit in a 16-bit value
    /// </summary>
    /// <param name="value">The original value</param>
    /// <param name="bitIndex">The bit index (0-15)</param>
    /// <returns>The modified value with the bit set</returns>
    public ushort SetBit(ushort value, int bitIndex)
    {
        if (bitIndex < 0 || bitIndex > 15)
            throw new ArgumentOutOfRangeException(nameof(bitIndex), "Bit index must be between 0 and 15");

        // The shift is done in int and then narrowed. Index 15 gives 0x8000, which still fits in
        // 16 bits.
        return (ushort)(value | (1 << bitIndex));
    }

    /// <summary>
    /// Clears a specific bit in a 16-bit value
    /// </summary>
    /// <param name="value">The original value</param>
    /// <param name="bitIndex">The bit index (0-15)</param>
    /// <returns>The modified value with the bit cleared</returns>
    public ushort ClearBit(ushort value, int bitIndex)
    {
        if (bitIndex < 0 || bitIndex > 15)
            throw new ArgumentOutOfRangeException(nameof(bitIndex), "Bit index must be between 0 and 15");

        // The complement is taken in int, so its upper bits are set. The cast discards them, and
        // only the chosen bit among the low 16 is cleared.
        return (ushort)(value & ~(1 << bitIndex));
    }

    /// <summary>
    /// Toggles a specific bit in a 16-bit value
    /// </summary>
    /// <param name="value">The original value</param>
    /// <param name="bitIndex">The bit index (0-15)</param>
    /// <returns>The modified value with the bit toggled</returns>
    public ushort ToggleBit(ushort value, int bitIndex)
    {
        if (bitIndex < 0 || bitIndex > 15)
            throw new ArgumentOutOfRangeException(nameof(bitIndex), "Bit index must be between 0 and 15");

        return (ushort)(value ^ (1 << bitIndex));
    }

    /// <summary>
    /// Checks if a specific bit is set in a 16-bit value
    /// </summary>
    /// <param name="value">The value to check</param>
    /// <param name="bitIndex">The bit index (0-15)</param>
    /// <returns>True if the bit is set, false otherwise</returns>
    public bool IsBitSet(ushort value, int bitIndex)
    {
        if (bitIndex < 0 || bitIndex > 15)
            throw new ArgumentOutOfRangeException(nameof(bitIndex), "Bit index must be between 0 and 15");

        return (value & (1 << bitIndex)) != 0;
    }

    /// <summary>
    /// Gets the bit value (0 or 1) at a specific position
    /// </summary>
    /// <param name="value">The value to check</param>
    /// <param name="bitIndex">The bit index (0-15)</param>
    /// <returns>1 if the bit is set, 0 if it's not</returns>
    public int GetBitValue(ushort value, int bitIndex)
    {
        // An out-of-range index throws from IsBitSet, the same way it does for the other bit
        // helpers.
        return IsBitSet(value, bitIndex) ? 1 : 0;
    }

    /// <summary>
    /// Sets multiple bits at once using a bit mask
    /// </summary>
    /// <param name="value">The original value</param>
    /// <param name="mask">The bit mask to apply</param>
    /// <returns>The modified value</returns>
    public ushort SetBitsMask(ushort value, ushort mask)
    {
        return (ushort)(value | mask);
    }

    /// <summary>
    /// Clears multiple bits at once using a bit mask
    /// </summary>
    /// <param name="value">The original value</param>
    /// <param name="mask">The bit mask to apply</param>
    /// <returns>The modified value</returns>
    public ushort ClearBitsMask(ushort value, ushort mask)
    {
        // The complement of the mask widens to int, and the cast keeps only the low 16 bits of the
        // result.
        return (ushort)(value & ~mask);
    }

    /// <summary>
    /// Converts various numeric types to double
    /// </summary>
    private static double ConvertToDouble(object value)
    {
        return value switch
        {
            double d => d,
            float f => f,
            int i => i,
            long l => l,
            short s => s,
            ushort us => us,
            byte b => b,
            bool bo => bo ? 1 : 0,
            string str when double.TryParse(str, out var parsed) => parsed,
            _ => throw new InvalidCastException($"Cannot convert {value?.GetType().Name ?? "null"} to double")
        };
    }

    /// <summary>
    /// Converts various types to boolean
    /// </summary>
    private static bool ConvertToBoolean(object value)
    {
        return value switch
        {
            bool b => b,
            double d => d != 0,
            float f => f != 0,
            int i => i != 0,
            long l => l != 0,
            short s => s != 0,
            ushort us => us != 0,
            byte b => b != 0,
            string str when bool.TryParse(str, out var parsed) => parsed,
            _ => false
        };
    }

    /// <summary>
    /// Applies scaling to a value based on the scaling string (e.g., "1:10")
    /// </summary>
    /// <param name="value">The original value</param>
    /// <param name="scaling">The scaling string in format "numerator:denominator"</param>
    /// <param name="reverse">If true, applies reverse scaling (division becomes multiplication)</param>
    /// <returns>The scaled value</returns>
    public double ApplyScaling(double value, string scaling, bool reverse = false)
    {
        // An empty string or the exact text "1:1" returns the value untouched. Other identity
        // forms, such as "2:1", still go through parsing.
        if (string.IsNullOrWhiteSpace(scaling) || scaling == "1:1")
            return value;

        // Parse scaling string (e.g., "1:10" -> 0.1)
        var parts = scaling.Split(':');
        // A string with no colon, or with more than one colon, such as "1:10:2", is rejected.
        if (parts.Length != 2)
            throw new ArgumentException($"Invalid scaling format: '{scaling}'. Expected format: '1:10'");

        // Only the number after the colon is read; the number before it has no effect on the
        // result. A zero divisor is rejected here so the forward division can never divide by
        // zero. Parsing follows the current culture's number format.
        if (!double.TryParse(parts[1], out var divisor) || divisor == 0)
            throw new ArgumentException($"Invalid scaling divisor in '{scaling}'");

        // Apply scaling based on direction
        if (reverse)
        {
            // Reverse: convert display value back to register
            return value * divisor;
        }
        else
        {
            // Forward: convert register value to display
            return value / divisor;
        }
    }

    /// <summary>
    /// Converts a register value to display value using scaling
    /// </summary>
    /// <param name="registerValue">The raw register value</param>
    /// <param name="scaling">The scaling string</param>
    /// <returns>The scaled display value</returns>
    public double RegisterToDisplay(ushort registerValue, string scaling)
    {
        // Forward scaling divides, so a register value of 123 with "1:10" displays as 12.3.
        return ApplyScaling(registerValue, scaling, false);
    }

    /// <summary>
    /// Converts a display value to register value using scaling
    /// </summary>
    /// <param name="displayValue">The display value</param>
    /// <param name="scaling">The scaling string</param>
    /// <returns>The register value</returns>
    public ushort DisplayToRegister(double displayValue, string scaling)
    {
        var registerValue = ApplyScaling(displayValue, scaling, true);
        // Clamping happens before the cast, so out-of-range results saturate at 0 or 65535 instead
        // of wrapping. The cast then drops any fraction toward zero. For example, 12.34 with
        // "1:10" becomes 123.4, which is stored as 123.
        return (ushort)Math.Clamp(registerValue, 0, 65535);
    }
}
