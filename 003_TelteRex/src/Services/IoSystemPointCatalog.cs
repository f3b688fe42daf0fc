/*
 * Builds a fixed catalogue of point definitions for one device, plus a holding-register binding
 * for each I/O point, and turns a Modbus data snapshot into name-keyed values for a point
 * registry. The constructor adds, in order, outputs, temperatures, one configuration point, analog
 * inputs and digital inputs. It then validates the list and exposes definitions and bindings as
 * read-only views. CreateValueSnapshot has to produce the same local names the constructor
 * assigns, because Publish hands the registry values keyed by those names for the catalogue's
 * device.
 */
using System.Collections.ObjectModel;
using ModbusPointBinding = TelteRex.Models.ModbusPointBinding;
using SystemDeviceId = TelteRex.Models.SystemDeviceId;
using SystemPointCategory = TelteRex.Models.SystemPointCategory;
using SystemPointDataType = TelteRex.Models.SystemPointDataType;
using SystemPointDefinition = TelteRex.Models.SystemPointDefinition;
using SystemPointId = TelteRex.Models.SystemPointId;

namespace TelteRex.Services;

/// <summary>Builds the named point catalogue for the dedicated I/O server.</summary>
public sealed class IoSystemPointCatalog
{
    /// <summary>
    /// These counts set both the number of definitions and the register spans. Analog and
    /// temperature points use one register each, and digital points are packed eight per register.
    /// </summary>
    private const int AnalogOutputCount = 12;
    private const int DigitalOutputCount = 12;
    private const int TemperatureInputCount = 8;
    private const int AnalogInputCount = 8;
    private const int DigitalInputCount = 24;

    /// <summary>
    /// Keyed by point id; DesignWaterFlow has a definition but no entry here.
    /// </summary>
    private readonly IReadOnlyDictionary<SystemPointId, ModbusPointBinding> _modbusBindings;

    public IoSystemPointCatalog(SystemDeviceId deviceId)
    {
        var definitions = new List<SystemPointDefinition>();
        var bindings = new Dictionary<SystemPointId, ModbusPointBinding>();

        // Analog outputs AO-1 to AO-12 occupy registers 40001–40012.
        AddAnalogChannels(
            definitions,
            bindings,
            deviceId,
            "AnalogOutput",
            "AO",
            AnalogOutputCount,
            firstRegister: 40001,
            "PercentToRaw920",
            TelteRex.Models.SystemPointAccess.Command);
        // The twelve digital outputs pack into 40013 (DO-1 to DO-8, bits 0–7) and 40014 (DO-9 to
        // DO-12, bits 0–3).
        AddDigitalChannels(
            definitions,
            bindings,
            deviceId,
            "DigitalOutput",
            "DO",
            DigitalOutputCount,
            firstRegister: 40013,
            TelteRex.Models.SystemPointAccess.Command);

        // Temperature inputs take registers 40017–40024. Ordinals 1 to 5 get fixed local names,
        // and the rest fall back to TemperatureInputN.
        for (var index = 0; index < TemperatureInputCount; index++)
        {
            var ordinal = index + 1;
            var localName = ordinal switch
            {
                1 => "EnteringWaterTemperature",
                2 => "LeavingWaterTemperature",
                3 => "EnteringCondenserWaterTemperature",
                4 => "LeavingCondenserWaterTemperature",
                5 => "AmbientTemperature",
                _ => $"TemperatureInput{ordinal}"
            };
            var pointId = SystemPointId.Create(deviceId, localName);
            definitions.Add(new SystemPointDefinition(
                pointId,
                deviceId,
                localName,
                $"TI-{ordinal}",
                SystemPointCategory.Temperature,
                SystemPointDataType.FloatingPoint,
                TelteRex.Models.EngineeringUnits.DegreesCelsius,
                TelteRex.Models.SystemPointAccess.IntegrationOutput,
                ordinal switch
                {
                    1 => "Entering evaporator-water temperature; canonical value is degrees Celsius.",
                    2 => "Leaving evaporator-water temperature; canonical value is degrees Celsius.",
                    3 => "Entering condenser-water temperature; canonical value is degrees Celsius.",
                    4 => "Leaving condenser-water temperature; canonical value is degrees Celsius.",
                    5 => "Outdoor ambient temperature; canonical value is degrees Celsius.",
                    _ => "Temperature input; canonical value is degrees Celsius."
                }));
            // The register is 40017 plus the zero-based index, so EnteringWaterTemperature sits at
            // 40017 and TemperatureInput8 at 40024.
            bindings.Add(pointId, new ModbusPointBinding(
                40017 + index,
                "CelsiusToRawPolynomial"));
        }

        // Named water-loop design flow used when a visual graph selects point-based flow.
        definitions.Add(new SystemPointDefinition(
            SystemPointId.Create(deviceId, "DesignWaterFlow"),
            deviceId,
            "DesignWaterFlow",
            "Design Water Flow",
            SystemPointCategory.Configuration,
            SystemPointDataType.FloatingPoint,
            TelteRex.Models.EngineeringUnits.KilogramsPerSecond,
            TelteRex.Models.SystemPointAccess.Configuration,
            "Named water-loop design flow used when a visual graph selects point-based flow."));

        // Analog inputs AI-1 to AI-8 occupy 40026–40033. They still carry Percent units, because
        // AddAnalogChannels sets that unit for every analog point.
        AddAnalogChannels(
            definitions,
            bindings,
            deviceId,
            "AnalogInput",
            "AI",
            AnalogInputCount,
            firstRegister: 40026,
            "EngineeringToRawLinear",
            TelteRex.Models.SystemPointAccess.IntegrationOutput);
        // The twenty-four digital inputs fill three registers, 40034 to 40036, with eight bits
        // each.
        AddDigitalChannels(
            definitions,
            bindings,
            deviceId,
            "DigitalInput",
            "DI",
            DigitalInputCount,
            firstRegister: 40034,
            TelteRex.Models.SystemPointAccess.IntegrationOutput);

        // Validation runs before the fields are assigned; if it throws, construction fails and no
        // catalogue exists.
        SystemPointCatalogValidator.ValidateAndThrow(definitions);
        Definitions = Array.AsReadOnly(definitions.ToArray());
        _modbusBindings = new ReadOnlyDictionary<SystemPointId, ModbusPointBinding>(bindings);
    }

    public IReadOnlyList<SystemPointDefinition> Definitions { get; }

    internal IReadOnlyDictionary<SystemPointId, ModbusPointBinding> ModbusBindings => _modbusBindings;

    /// <summary>
    /// Keys are local names built from each snapshot list's length, not from the channel counts, so
    /// a longer list yields keys such as AnalogOutput13 that have no definition.
    /// </summary>
    public IReadOnlyDictionary<string, object> CreateValueSnapshot(ModbusDataSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var values = new Dictionary<string, object>(StringComparer.Ordinal);
        AddValues(values, "AnalogOutput", snapshot.AnalogOutputs);
        AddValues(values, "DigitalOutput", snapshot.DigitalOutputs);
        // The index here is zero-based, so these arms sit one below the constructor's ordinal
        // switch. Both switches must list the names in the same order, or values land under the
        // wrong points.
        for (var index = 0; index < snapshot.TemperatureInputs.Count; index++)
        {
            var localName = index switch
            {
                0 => "EnteringWaterTemperature",
                1 => "LeavingWaterTemperature",
                2 => "EnteringCondenserWaterTemperature",
                3 => "LeavingCondenserWaterTemperature",
                4 => "AmbientTemperature",
                _ => $"TemperatureInput{index + 1}"
            };
            values[localName] = snapshot.TemperatureInputs[index];
        }

        AddValues(values, "AnalogInput", snapshot.AnalogInputs);
        AddValues(values, "DigitalInput", snapshot.DigitalInputs);
        return new ReadOnlyDictionary<string, object>(values);
    }

    /// <summary>
    /// Publishes under Definitions[0].DeviceId, which is the constructor's device because every
    /// definition is created with it. Returns whatever PublishDeviceValues returns.
    /// </summary>
    public int Publish(
        SystemPointRegistry registry,
        ModbusDataSnapshot snapshot,
        string writer = nameof(IoModbusServerService))
    {
        return registry.PublishDeviceValues(
            Definitions[0].DeviceId,
            CreateValueSnapshot(snapshot),
            TelteRex.Models.SystemPointValueSource.SystemIntegration,
            writer);
    }

    /// <summary>
    /// Adds one definition and one binding per channel: channel N gets local name prefix+N, display
    /// name displayPrefix-N and register firstRegister+N-1. Every point added here gets Percent
    /// units along with the given encoding and access.
    /// </summary>
    private static void AddAnalogChannels(
        ICollection<SystemPointDefinition> definitions,
        IDictionary<SystemPointId, ModbusPointBinding> bindings,
        SystemDeviceId deviceId,
        string localPrefix,
        string displayPrefix,
        int count,
        int firstRegister,
        string encoding,
        TelteRex.Models.SystemPointAccess access)
    {
        for (var index = 0; index < count; index++)
        {
            var ordinal = index + 1;
            var localName = $"{localPrefix}{ordinal}";
            var pointId = SystemPointId.Create(deviceId, localName);
            definitions.Add(new SystemPointDefinition(
                pointId,
                deviceId,
                localName,
                $"{displayPrefix}-{ordinal}",
                SystemPointCategory.Analog,
                SystemPointDataType.FloatingPoint,
                TelteRex.Models.EngineeringUnits.Percent,
                access));
            // Dictionary.Add throws on a repeated point id, for example if two calls shared a
            // prefix.
            bindings.Add(pointId, new ModbusPointBinding(firstRegister + index, encoding));
        }
    }

    /// <summary>
    /// Packs channels eight per register with bit offsets 0–7. Index 10 gives register offset 1 and
    /// bit 2, so DigitalOutput11 is bit 2 of 40014.
    /// </summary>
    private static void AddDigitalChannels(
        ICollection<SystemPointDefinition> definitions,
        IDictionary<SystemPointId, ModbusPointBinding> bindings,
        SystemDeviceId deviceId,
        string localPrefix,
        string displayPrefix,
        int count,
        int firstRegister,
        TelteRex.Models.SystemPointAccess access)
    {
        for (var index = 0; index < count; index++)
        {
            var ordinal = index + 1;
            var localName = $"{localPrefix}{ordinal}";
            var pointId = SystemPointId.Create(deviceId, localName);
            var registerOffset = index / 8;
            var bitOffset = index % 8;
            definitions.Add(new SystemPointDefinition(
                pointId,
                deviceId,
                localName,
                $"{displayPrefix}-{ordinal}",
                SystemPointCategory.Digital,
                SystemPointDataType.Boolean,
                TelteRex.Models.EngineeringUnits.Boolean,
                access));
            bindings.Add(pointId, new ModbusPointBinding(
                firstRegister + registerOffset,
                "Bit",
                bitOffset));
        }
    }

    /// <summary>
    /// Each item is stored as object under prefix plus its one-based position, for example
    /// DigitalInput1 for source[0].
    /// </summary>
    private static void AddValues<T>(IDictionary<string, object> values, string prefix, IReadOnlyList<T> source)
    {
        for (var index = 0; index < source.Count; index++)
        {
            values[$"{prefix}{index + 1}"] = source[index]!;
        }
    }
}
