using System;
using System.Collections.Generic;

namespace TelteRex.Models;

/// <summary>
/// Result of loading/validating a chiller model definition.
///
/// Bridge owns model policy and validation.  TelteRex receives this presentation/model
/// handoff contract and owns Modbus runtime device creation separately.
/// </summary>
public sealed class ChillerModelLoadResult
{
    /// <summary>
    /// No initializer, so this is null unless set at construction.
    /// </summary>
    public string ModelPath { get; init; }

    public bool IsLoaded { get; init; }

    /// <summary>
    /// Defaults to an empty definition rather than null, so StatusText can always call
    /// DisplayNameOrName and, with no name, reports "UNKNOWN".
    /// </summary>
    public ChillerModelDefinition Model { get; init; } = new();

    public List<ChillerResolvedCompressor> Compressors { get; init; } = new();

    public List<string> Warnings { get; init; } = new();

    public bool HasWarnings => Warnings.Count > 0;

    public string StatusText
    {
        get
        {
            // The not-loaded message takes priority; warnings are reported only once the model is
            // loaded.
            if (!IsLoaded)
            {
                return "No chiller model loaded: " + Model.DisplayNameOrName();
            }

            return HasWarnings
                ? "Loaded chiller model with warnings: " + Model.DisplayNameOrName()
                : "Loaded chiller model: " + Model.DisplayNameOrName();
        }
    }
}

/// <summary>
/// Pure chiller-bundle exposure of the Bridge-owned compressor model-profile contract.
///
/// This presentation record carries the external schema identity
/// (CompressorModelSchemaVersion) for support and diagnostic distinction, but it is NOT the
/// hard model-profile part of the schema 1.2 upgrade policy. The hard path is the
/// Bridge-owned CompressorModelProfileLoader, which engages by model-profile reference
/// resolution result (Found outcome) under its one frozen allow-list.
///
/// No Modbus, no simulator code, no behavior execution.
/// </summary>
public sealed class ChillerResolvedCompressor
{
    public int CompressorNumber { get; init; }

    public string Name { get; init; } = string.Empty;

    public string Role { get; init; } = string.Empty;

    public CompressorBehaviorIdentity Identity { get; init; } = CompressorBehaviorIdentity.Unknown;

    public CompressorModelProfileResolution ModelProfileResolution { get; init; } = new();

    public CompressorBehaviorTableResolution BehaviorTableResolution { get; init; } = new();

    /// <summary>
    /// Derived on each read from the resolution object, so it follows later changes to that
    /// object's status.
    /// </summary>
    public string ModelProfileStatus => ModelProfileResolution.StatusText;

    public string BehaviorTableStatus => BehaviorTableResolution.StatusText;
}

public static class ChillerModelDefinitionExtensions
{
    /// <summary>
    /// Falls back from a non-blank DisplayName to a non-blank Name, then to "UNKNOWN";
    /// whitespace-only values count as missing. Throws ArgumentNullException for a null model.
    /// </summary>
    public static string DisplayNameOrName(this ChillerModelDefinition model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!string.IsNullOrWhiteSpace(model.DisplayName))
        {
            return model.DisplayName;
        }

        return string.IsNullOrWhiteSpace(model.Name) ? "UNKNOWN" : model.Name;
    }
}
