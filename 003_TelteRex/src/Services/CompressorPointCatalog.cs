using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Read-only lookup of point definitions by runtime id, Modbus address and chart variable, built
/// once from the supplied definitions.
/// </summary>
public class CompressorPointCatalog
{
    public static CompressorPointCatalog Empty { get; } = new(Array.Empty<CompressorPointDefinition>());

    private readonly ReadOnlyDictionary<string, CompressorPointDefinition> _definitionsByRuntimeId;
    private readonly ReadOnlyDictionary<int, CompressorPointDefinition[]> _definitionsByModbusAddress;
    private readonly ReadOnlyDictionary<string, CompressorPointDefinition[]> _definitionsByChartVariable;

    public CompressorPointCatalog(IEnumerable<CompressorPointDefinition> definitions)
    {
        ArgumentNullException.ThrowIfNull(definitions);

        // The input is enumerated once; a duplicate RuntimeId makes ToDictionary throw, so runtime
        // ids have to be unique, while addresses and chart variables may be shared.
        var definitionArray = definitions.ToArray();
        _definitionsByRuntimeId = new ReadOnlyDictionary<string, CompressorPointDefinition>(
            definitionArray.ToDictionary(def => def.RuntimeId, StringComparer.Ordinal));
        // Definitions without a Modbus address are left out of the address index; points that
        // share an address are grouped together.
        _definitionsByModbusAddress = new ReadOnlyDictionary<int, CompressorPointDefinition[]>(
            definitionArray
                .Where(def => def.ModbusAddress.HasValue)
                .GroupBy(def => def.ModbusAddress!.Value)
                .ToDictionary(group => group.Key, group => group.ToArray()));
        // A definition without a chart variable name is indexed under its runtime id, so a runtime
        // id can also resolve through the chart index.
        _definitionsByChartVariable = new ReadOnlyDictionary<string, CompressorPointDefinition[]>(
            definitionArray
                .GroupBy(def => def.ChartVariableName ?? def.RuntimeId, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal));
    }

    public IReadOnlyCollection<CompressorPointDefinition> GetAllDefinitions()
    {
        return _definitionsByRuntimeId.Values;
    }

    public CompressorPointDefinition GetDefinition(string runtimeId)
    {
        if (!_definitionsByRuntimeId.TryGetValue(runtimeId, out var definition))
        {
            throw new ArgumentOutOfRangeException(nameof(runtimeId), $"Unknown compressor runtime point '{runtimeId}'.");
        }

        return definition;
    }

    public bool TryGetDefinition(string runtimeId, out CompressorPointDefinition definition)
    {
        return _definitionsByRuntimeId.TryGetValue(runtimeId, out definition);
    }

    /// <summary>
    /// The runtime id is tried first; on a miss the name is treated as a chart variable and the
    /// first definition in that group is used.
    /// </summary>
    public bool TryResolveDefinition(string runtimeIdOrChartVariable, out CompressorPointDefinition definition)
    {
        if (_definitionsByRuntimeId.TryGetValue(runtimeIdOrChartVariable, out definition))
        {
            return true;
        }

        return TryGetDefinitionForChartVariable(runtimeIdOrChartVariable, out definition);
    }

    /// <summary>
    /// Returns an empty list for an unknown address rather than throwing.
    /// </summary>
    public IReadOnlyList<CompressorPointDefinition> GetDefinitionsForModbusAddress(int modbusAddress)
    {
        if (!_definitionsByModbusAddress.TryGetValue(modbusAddress, out var definitions))
        {
            return Array.Empty<CompressorPointDefinition>();
        }

        return definitions;
    }

    public IReadOnlyList<CompressorPointDefinition> GetDefinitionsForChartVariable(string chartVariableName)
    {
        if (!_definitionsByChartVariable.TryGetValue(chartVariableName, out var definitions))
        {
            return Array.Empty<CompressorPointDefinition>();
        }

        return definitions;
    }

    public bool TryGetDefinitionForChartVariable(string chartVariableName, out CompressorPointDefinition definition)
    {
        // With several definitions per chart variable, the first in input order wins.
        if (_definitionsByChartVariable.TryGetValue(chartVariableName, out var definitions) && definitions.Length > 0)
        {
            definition = definitions[0];
            return true;
        }

        definition = null!;
        return false;
    }
}
