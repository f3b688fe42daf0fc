/*
 * Translates a compressor point catalog into system point definitions and Modbus bindings, then
 * pushes runtime values into a SystemPointRegistry. The constructor does all the mapping once.
 * Each catalog point gets an id built from the device id and its runtime id, a category, data type
 * and access derived from its unit and flags, and a binding when it has a Modbus address. After
 * validation the definitions are frozen in ordinal id order. Both Publish overloads then filter
 * incoming values to known local ids, coerce them to each definition's data type, and hand them to
 * the registry under the single device id.
 */
using TelteRex.Models;
using System.Collections.ObjectModel;

namespace TelteRex.Services;

/// <summary>
/// Owns the production enrollment contract between compressor runtime points and system integration projections.
/// </summary>
public sealed class CompressorSystemPointAdapter
{
    /// <summary>
    /// Keyed by the same SystemPointId as the matching definition; points without a Modbus address
    /// have no entry.
    /// </summary>
    private readonly IReadOnlyDictionary<SystemPointId, ModbusPointBinding> _modbusBindings;

    public CompressorSystemPointAdapter(
        SystemDeviceId deviceId,
        CompressorPointCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);

        var definitions = new List<SystemPointDefinition>();
        var bindings = new Dictionary<SystemPointId, ModbusPointBinding>();

        foreach (CompressorPointDefinition point in catalog.GetAllDefinitions())
        {
            var pointId = SystemPointId.Create(deviceId, point.RuntimeId);
            definitions.Add(new SystemPointDefinition(
                pointId,
                deviceId,
                point.RuntimeId,
                point.DisplayName,
                ResolveCategory(point),
                ResolveDataType(point),
                EngineeringUnits.FromLegacySymbol(point.EngineeringUnit),
                ResolveAccess(point),
                point.Description));

            // Only addressed points get a binding; Dictionary.Add throws if two catalog points
            // produce the same point id.
            if (point.ModbusAddress is { } address)
            {
                bindings.Add(pointId, new ModbusPointBinding(
                    address,
                    point.RegisterEncoding.ToString()));
            }
        }

        // Validation sees the definitions in catalog order, before sorting and before any property
        // is assigned, so a failure leaves no adapter behind.
        SystemPointCatalogValidator.ValidateAndThrow(definitions);
        // Ordinal sorting makes the listing order independent of catalog order and of the current
        // culture.
        Definitions = Array.AsReadOnly(definitions
            .OrderBy(item => item.Id.Value, StringComparer.Ordinal)
            .ToArray());
        _modbusBindings = new ReadOnlyDictionary<SystemPointId, ModbusPointBinding>(bindings);
    }

    public IReadOnlyList<SystemPointDefinition> Definitions { get; }

    internal IReadOnlyDictionary<SystemPointId, ModbusPointBinding> ModbusBindings
        => _modbusBindings;

    public int Publish(
        SystemPointRegistry registry,
        IReadOnlyDictionary<string, object> runtimeValues,
        SystemPointValueSource source = SystemPointValueSource.Simulation,
        string writer = "CompressorRuntimeContext")
    {
        // Every definition carries the constructor's deviceId, so the first one supplies it;
        // values are normalized before the registry sees them.
        return registry.PublishDeviceValues(
            Definitions[0].DeviceId,
            NormalizeValues(runtimeValues),
            source,
            writer);
    }

    /// <summary>
    /// Publishes the complete runtime observation shape, including which writer last changed each value.
    /// </summary>
    public int Publish(
        SystemPointRegistry registry,
        IReadOnlyDictionary<string, RuntimePointObservation> runtimeValues)
    {
        var observations = new Dictionary<string, SystemPointValueObservation>(StringComparer.Ordinal);
        // Lookup by local runtime id; entries whose key has no definition are dropped without
        // error.
        var definitionsByLocalId = Definitions.ToDictionary(item => item.LocalPointId, StringComparer.Ordinal);
        foreach (KeyValuePair<string, RuntimePointObservation> entry in runtimeValues)
        {
            if (!definitionsByLocalId.TryGetValue(entry.Key, out SystemPointDefinition? definition))
            {
                continue;
            }

            // Quality is always reported as Good here; the writer and timestamp pass through from
            // the runtime observation unchanged.
            observations[entry.Key] = new SystemPointValueObservation(
                NormalizeValue(definition.DataType, entry.Value.Value),
                SystemPointQuality.Good,
                MapSource(entry.Value.Source),
                entry.Value.LastWriter,
                entry.Value.TimestampUtc);
        }

        return registry.PublishDeviceObservations(
            Definitions[0].DeviceId,
            observations);
    }

    private IReadOnlyDictionary<string, object> NormalizeValues(
        IReadOnlyDictionary<string, object> values)
    {
        var definitionsByLocalId = Definitions.ToDictionary(
            item => item.LocalPointId,
            StringComparer.Ordinal);

        return values
            .Where(item => definitionsByLocalId.ContainsKey(item.Key))
            .ToDictionary(
                item => item.Key,
                item => NormalizeValue(definitionsByLocalId[item.Key].DataType, item.Value),
                StringComparer.Ordinal);
    }

    /// <summary>
    /// Coerces a raw value to the CLR shape of a data type. Boolean treats any nonzero number as
    /// true, so 2 becomes true; Enumeration keeps strings and enums and converts others with
    /// Convert.ToInt32, so 3.6 becomes 4. If conversion throws and the value is IConvertible, the
    /// original value is returned: 70000 for a Bitfield overflows UInt16 and stays 70000. A
    /// non-convertible value that throws lets the exception propagate.
    /// </summary>
    private static object? NormalizeValue(
        SystemPointDataType dataType,
        object? value)
    {
        if (value == null)
        {
            return null;
        }

        try
        {
            return dataType switch
            {
                SystemPointDataType.Boolean => value is bool boolValue
                    ? boolValue
                    : Convert.ToDouble(value) != 0.0,
                SystemPointDataType.Enumeration => value is string or Enum
                    ? value
                    : Convert.ToInt32(value),
                SystemPointDataType.Bitfield => Convert.ToUInt16(value),
                SystemPointDataType.SignedInteger => Convert.ToInt32(value),
                SystemPointDataType.UnsignedInteger => Convert.ToUInt32(value),
                SystemPointDataType.FloatingPoint => Convert.ToDouble(value),
                _ => value
            };
        }
        catch (Exception) when (value is IConvertible)
        {
            return value;
        }
    }

    /// <summary>
    /// Any runtime source not listed falls through to SystemIntegration.
    /// </summary>
    private static SystemPointValueSource MapSource(RuntimePointSource source)
    {
        return source switch
        {
            RuntimePointSource.DefaultIdleSeed => SystemPointValueSource.Default,
            RuntimePointSource.DerivedValueCalculation => SystemPointValueSource.Derived,
            RuntimePointSource.ActiveSimulationModeOutput => SystemPointValueSource.Simulation,
            RuntimePointSource.ManualUiOverride => SystemPointValueSource.ManualOverride,
            RuntimePointSource.ExternalModbusWrite => SystemPointValueSource.ExternalProtocol,
            _ => SystemPointValueSource.SystemIntegration
        };
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins. A Protection point measured in "%" is
    /// classed as Capacity, because the capacity test precedes the plain protection test, while a
    /// Protection point in "C" becomes Protection.
    /// </summary>
    private static SystemPointCategory ResolveCategory(CompressorPointDefinition point)
    {
        if (point.EngineeringUnit == "PSIG")
        {
            return SystemPointCategory.Pressure;
        }

        if (point.EngineeringUnit is "C" or "F" or "K")
        {
            return point.Kind == CompressorPointKind.Protection
                ? SystemPointCategory.Protection
                : SystemPointCategory.Temperature;
        }

        if (point.EngineeringUnit is "kW" or "A" or "V")
        {
            return SystemPointCategory.Electrical;
        }

        if (point.RuntimeId.Contains("Demand", StringComparison.Ordinal)
            || point.EngineeringUnit == "%")
        {
            return SystemPointCategory.Capacity;
        }

        if (point.Kind == CompressorPointKind.Protection)
        {
            return SystemPointCategory.Protection;
        }

        return point.IsExternalModbusWritable
            ? SystemPointCategory.Command
            : SystemPointCategory.State;
    }

    /// <summary>
    /// Units double as type markers; any other unit, including real engineering units such as PSIG,
    /// yields FloatingPoint.
    /// </summary>
    private static SystemPointDataType ResolveDataType(CompressorPointDefinition point)
    {
        return point.EngineeringUnit switch
        {
            "bool" => SystemPointDataType.Boolean,
            "enum" => SystemPointDataType.Enumeration,
            "word" => SystemPointDataType.Bitfield,
            "count" => SystemPointDataType.SignedInteger,
            _ => SystemPointDataType.FloatingPoint
        };
    }

    /// <summary>
    /// External Modbus writability takes precedence over IsWritable, so a point with both flags
    /// gets Command.
    /// </summary>
    private static SystemPointAccess ResolveAccess(CompressorPointDefinition point)
    {
        if (point.IsExternalModbusWritable)
        {
            return SystemPointAccess.Command;
        }

        return point.IsWritable
            ? SystemPointAccess.ReadWrite
            : SystemPointAccess.ReadOnly;
    }
}
