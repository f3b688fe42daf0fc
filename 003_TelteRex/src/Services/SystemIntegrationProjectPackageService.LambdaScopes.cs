/*
 * Groups helper types for SystemIntegrationProjectPackageService that carry state and expose
 * single-item predicates, selectors and mappings. Two scope classes answer compressor questions:
 * one against a loaded package and the service settings, the other against one compressor. A
 * conversions class maps project package definitions into protocol model types, replacing blank
 * optional ids with default or null values. Other members hold a set of graph output signal ids,
 * static delegate fields, and structs that carry a device id set or diagnostic collections. The
 * classes have empty constructors, so their public fields must be assigned before any method that
 * reads them is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationProjectPackageService
{

    /// <summary>
    /// Both load and owner must be assigned before either method is called, since neither method
    /// checks for null.
    /// </summary>
    private sealed class CompressorSelectionScope
    {

        public TelteRex.Models.ProjectPackageLoadResult load;

        public SystemIntegrationProjectPackageService owner;

        public CompressorSelectionScope()
        {
        }

        /// <summary>
        /// Returns true only when the compressor has no HeatExchangerEconomizer value of its own
        /// and its circuit has an economizer in the same slot with Type exactly "HeatExchanger".
        /// For example, a compressor on circuit 2, slot 1 matches if circuit 2 has a slot 1
        /// economizer typed "HeatExchanger", but not one typed "heatexchanger", because the
        /// comparison is ordinal and case-sensitive. A compressor that has its own value returns
        /// false.
        /// </summary>
        internal bool HasHeatExchangerEconomizer(TelteRex.Models.ProjectPlantCompressorDefinition compressor)
        {
            if (compressor.HeatExchangerEconomizer is null)
            {
                // FirstOrDefault uses the first circuit with that number, so any later duplicate
                // numbers are ignored. A missing circuit gives false, not an exception.
                TelteRex.Models.ProjectRefrigerantCircuitDefinition? circuit = load.Package.PlantTopology.Circuits.FirstOrDefault(
                                circuit => circuit.Number == compressor.CircuitNumber);
                if (circuit is null)
                {
                    return false;
                }

                return circuit.Economizers.Any(
                                    economizer => economizer.Slot == compressor.EconomizerSlot && economizer.Type == "HeatExchanger");
            }

            return false;
        }

        internal CompressorSelectionSettings GetCompressorSelection(int number)
        {
            // The setting is read through the owner's _settings at call time, so owner must
            // already be set.
            return CloneValue(owner._settings.GetCompressorSelection(number));
        }
    }

    private sealed class CompressorScope
    {

        /// <summary>
        /// Must be assigned before either method is used; both methods dereference it.
        /// </summary>
        public TelteRex.Models.ProjectPlantCompressorDefinition compressor;

        public CompressorScope()
        {
        }

        internal bool IsCompressorCircuit(TelteRex.Models.ProjectRefrigerantCircuitDefinition circuit)
        {
            return circuit.Number == compressor.CircuitNumber;
        }

        /// <summary>
        /// Matches on both Slot and Type, so an economizer in the right slot but with any other
        /// Type string is rejected.
        /// </summary>
        internal bool IsHeatExchangerEconomizer(TelteRex.Models.ProjectEconomizerDefinition economizer)
        {
            // Compares against the literal "HeatExchanger", as HasHeatExchangerEconomizer does, so
            // the two checks agree.
            return economizer.Slot == compressor.EconomizerSlot && economizer.Type == "HeatExchanger";
        }
    }

    internal sealed partial class ProtocolConversions
    {

        /// <summary>
        /// Missing Entries or CompatibleEquipmentProfiles lists become empty arrays rather than
        /// throwing. Each entry is built the same way as in ToProtocolMapEntry: a blank SignalId
        /// becomes default, the codec is filled from the entry's fields, and the engineering unit
        /// is always created with true as its fourth argument.
        /// </summary>
        internal TelteRex.Models.ProtocolMapProfileDefinition ToProtocolMapProfile(TelteRex.Models.ProjectProtocolMapProfileDefinition profile)
        {
            return new TelteRex.Models.ProtocolMapProfileDefinition(new TelteRex.Models.ProtocolMapProfileId(profile.Id), profile.DisplayName, profile.Revision, (from item in profile.Entries ?? new System.Collections.Generic.List<TelteRex.Models.ProjectProtocolMapEntryDefinition>()
                                                                                                                                                                              select new TelteRex.Models.ProtocolMapEntryDefinition(item.Id, string.IsNullOrWhiteSpace(item.SignalId) ? default : new TelteRex.Models.SystemSignalId(item.SignalId), item.Flow, item.Table, item.RegisterOffset, item.ValueType, item.ByteOrder, item.WordOrder, new TelteRex.Models.RawCodecConfiguration
                                                                                                                                                                              {
                                                                                                                                                                                  Kind = item.CodecKind,
                                                                                                                                                                                  Scale = item.Scale,
                                                                                                                                                                                  Offset = item.Offset,
                                                                                                                                                                                  Precision = item.Precision,
                                                                                                                                                                                  UnitId = item.UnitId
                                                                                                                                                                              }, new TelteRex.Models.EngineeringUnitDefinition(item.UnitId, item.UnitSymbol, item.Dimension, true), item.Access, item.Priority, item.Enabled, item.Description, item.SignalRole, item.EquipmentPointRole, item.ValueSource, item.ConstantValue)).ToArray(), profile.TargetSystemObjectKind, (from contract in profile.CompatibleEquipmentProfiles ?? new System.Collections.Generic.List<TelteRex.Models.ProjectEquipmentProfileCompatibilityDefinition>()
                                                                                                                                                                                                                                                                                                                           select new TelteRex.Models.EquipmentProfileCompatibilityContract(new TelteRex.Models.EquipmentProfileId(contract.ProfileId), contract.MinimumRevision, contract.MaximumRevision)).ToArray());
        }

        internal TelteRex.Models.ProtocolMapEntryDefinition ToProtocolMapEntry(TelteRex.Models.ProjectProtocolMapEntryDefinition item)
        {
            string id = item.Id;
            // A null, empty or whitespace-only SignalId gives default(SystemSignalId), so no
            // signal id is ever constructed from a blank string.
            TelteRex.Models.SystemSignalId signalId = (string.IsNullOrWhiteSpace(item.SignalId) ? default : new TelteRex.Models.SystemSignalId(item.SignalId));
            TelteRex.Models.ProtocolProjectionFlow flow = item.Flow;
            TelteRex.Models.RawModbusTable table = item.Table;
            int registerOffset = item.RegisterOffset;
            TelteRex.Models.RawRegisterValueType valueType = item.ValueType;
            TelteRex.Models.RawByteOrder byteOrder = item.ByteOrder;
            TelteRex.Models.RawWordOrder wordOrder = item.WordOrder;
            // The codec's UnitId and the engineering unit's id are both taken from item.UnitId, so
            // the two always agree.
            TelteRex.Models.RawCodecConfiguration rawCodec = new TelteRex.Models.RawCodecConfiguration();
            rawCodec.Kind = item.CodecKind;
            rawCodec.Scale = item.Scale;
            rawCodec.Offset = item.Offset;
            rawCodec.Precision = item.Precision;
            rawCodec.UnitId = item.UnitId;

            return new TelteRex.Models.ProtocolMapEntryDefinition(id, signalId, flow, table, registerOffset, valueType, byteOrder, wordOrder, rawCodec, new TelteRex.Models.EngineeringUnitDefinition(item.UnitId, item.UnitSymbol, item.Dimension, true), item.Access, item.Priority, item.Enabled, item.Description, item.SignalRole, item.EquipmentPointRole, item.ValueSource, item.ConstantValue);
        }

        /// <summary>
        /// The revision bounds are passed through unchecked; this method does not compare minimum
        /// against maximum.
        /// </summary>
        internal TelteRex.Models.EquipmentProfileCompatibilityContract ToCompatibilityContract(TelteRex.Models.ProjectEquipmentProfileCompatibilityDefinition contract)
        {
            return new TelteRex.Models.EquipmentProfileCompatibilityContract(new TelteRex.Models.EquipmentProfileId(contract.ProfileId), contract.MinimumRevision, contract.MaximumRevision);
        }

        internal TelteRex.Models.ProtocolEndpointDefinition ToProtocolEndpoint(TelteRex.Models.ProjectProtocolEndpointDefinition item)
        {
            TelteRex.Models.ProtocolEndpointId id = new TelteRex.Models.ProtocolEndpointId(item.Id);
            TelteRex.Models.ProtocolChannelId channelId = new TelteRex.Models.ProtocolChannelId(item.ChannelId);
            string displayName = item.DisplayName;
            byte unitId = item.UnitId;
            TelteRex.Models.ProtocolMapProfileId mapProfileId = new TelteRex.Models.ProtocolMapProfileId(item.MapProfileId);
            int holdingRegisterCount = item.HoldingRegisterCount;
            int inputRegisterCount = item.InputRegisterCount;
            bool enabled = item.Enabled;
            // Blank optional object and device ids become null, not ids wrapped around empty
            // strings.
            TelteRex.Models.SystemObjectId? systemObjectId = (string.IsNullOrWhiteSpace(item.SystemObjectId) ?
                                null : new TelteRex.Models.SystemObjectId(item.SystemObjectId));
            TelteRex.Models.SystemDeviceId? equipmentDeviceId = (string.IsNullOrWhiteSpace(item.EquipmentDeviceId) ?
                                                                                                                                                                                                   null : new TelteRex.Models.SystemDeviceId(item.EquipmentDeviceId));

            // CoilCount is passed straight from the item, in the last position, after the optional
            // ids.
            return new TelteRex.Models.ProtocolEndpointDefinition(id, channelId, displayName, unitId, mapProfileId, holdingRegisterCount, inputRegisterCount, enabled, systemObjectId, equipmentDeviceId, item.CoilCount);
        }

        internal bool IsModuleEnableProjection(TelteRex.Models.CompiledProtocolProjection p)
        {
            // When Signal is null, the null-conditional makes the left side null, so the
            // comparison runs on a null value instead of dereferencing a missing signal.
            return (p.Signal?.Id) == TelteRex.Models.ModuleEnableTcpEndpoint.Signal;
        }

        internal bool IsModuleEnableReadBinding(TelteRex.Models.ProjectEquipmentBindingDefinition b)
        {
            // All three conditions must hold: the binding is enabled, its direction is ToSystem,
            // and its raw string SignalId ordinally equals the module-enable signal's Value.
            return b.Enabled && b.Direction == TelteRex.Models.EquipmentBindingDirection.ToSystem && b.SignalId == TelteRex.Models.ModuleEnableTcpEndpoint.Signal.Value;
        }

        internal string GetSystemPointId(TelteRex.Models.VisualGraphNode item)
        {
            return item.SystemPointId;
        }

        internal bool IsNotBlank(string item)
        {
            return !string.IsNullOrWhiteSpace(item);
        }

        internal string Identity(string item)
        {
            return item;
        }

        /// <summary>
        /// Only Error severity counts; any other severity returns false.
        /// </summary>
        internal bool IsError(TelteRex.Models.ProtocolProjectionDiagnostic item)
        {
            return item.Severity == TelteRex.Models.ProtocolProjectionDiagnosticSeverity.Error;
        }
    }

    private sealed class GraphOutputScope
    {

        /// <summary>
        /// Must be assigned before IsGraphOutput is called. Membership uses whatever comparer the
        /// set was built with.
        /// </summary>
        public HashSet<string> graphOutputs;

        public System.Func<TelteRex.Models.CompiledProtocolProjection, bool> isGraphOutputPredicate;

        public GraphOutputScope()
        {
        }

        internal bool IsGraphOutput(TelteRex.Models.CompiledProtocolProjection item)
        {
            // Projections without a Signal are excluded before the set lookup, so a signal-less
            // projection never reaches Signal.Id.
            return item.Signal is not null && graphOutputs.Contains(item.Signal.Id.Value);
        }
    }

    private static class CachedDelegates
    {

        /// <summary>
        /// These static fields start as null and are shared by every instance of the service.
        /// </summary>
        public static System.Func<TelteRex.Models.ProjectProtocolInitialInput, TelteRex.Models.ProjectProtocolInitialInput> InitialInputMap;

        public static System.Func<string, bool> NonBlankFilter;

        public static System.Func<TelteRex.Models.ProjectDeviceDefinition, TelteRex.Models.ProjectDeviceDefinition> DeviceMap;

        public static System.Func<TelteRex.Models.ProjectConnectionDefinition, TelteRex.Models.ProjectConnectionDefinition> ConnectionMap;

        public static System.Func<TelteRex.Models.VisualGraphDiagnostic, TelteRex.Models.ProjectPackageDiagnostic> GraphDiagnosticMap;

        public static System.Func<TelteRex.Models.ProjectEquipmentBindingDefinition, TelteRex.Models.ProjectEquipmentBindingDefinition> EquipmentBindingMap;

        public static System.Func<TelteRex.Models.VisualGraphNode, bool> GraphNodeFilter;

        public static System.Func<TelteRex.Models.VisualGraphNode, string> GraphNodePointSelector;

        public static System.Func<TelteRex.Models.ProjectMigrationRecord, TelteRex.Models.ProjectMigrationRecord> MigrationRecordMap;

        public static System.Func<TelteRex.Models.IntegrationLogicTextDiagnostic, TelteRex.Models.ProjectPackageDiagnostic> LogicTextDiagnosticMap;

        public static System.Func<TelteRex.Models.ProjectProtocolMapProfileDefinition, System.Collections.Generic.IEnumerable<TelteRex.Models.ProtocolProjectionDiagnostic>> ProfileDiagnosticsSelector;
    }

    /// <summary>
    /// Auto layout lets the runtime order these fields. Copies of the struct still share the same
    /// set and list objects, so additions made through one copy are seen through all of them.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct DeviceCheckScope
    {

        public HashSet<string> deviceIds;

        public List<TelteRex.Models.ProjectPackageDiagnostic> diagnostics;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct DiagnosticScope
    {

        /// <summary>
        /// Typed as ICollection, so any collection that supports Add can receive the diagnostics.
        /// </summary>
        public System.Collections.Generic.ICollection<TelteRex.Models.ProjectPackageDiagnostic> diagnostics;
    }
}
