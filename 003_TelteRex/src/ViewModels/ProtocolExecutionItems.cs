/*
 * Builds read-only display rows for the protocol runtime: one per transport channel snapshot and
 * one per endpoint register image together with its projection links. Properties format their
 * snapshot on each read, show times in local time as HH:mm:ss.fff and show missing values as an em
 * dash. In the endpoint row, projections sorted by register offset drive both the address summary
 * and the raw preview, which reads words out of the image's register list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TelteRex.Helpers;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public sealed class ProtocolChannelExplorerItem
{
    public required ProtocolTransportChannelSnapshot Snapshot { get; init; }

    public string ChannelId => Snapshot.ChannelId.Value;
    public string Protocol => SystemPointDisplayFormatter.Humanize(Snapshot.Protocol.ToString());
    public string Binding => Snapshot.Binding;
    /// <summary>
    /// A stopped channel whose binding equals "disabled" in any letter case reads "Map only", and
    /// other stopped channels read "Stopped"; both get the grey brush.
    /// </summary>
    public string Status => Snapshot.IsRunning
        ? "Online"
        : string.Equals(Snapshot.Binding, "disabled", StringComparison.OrdinalIgnoreCase)
            ? "Map only"
            : "Stopped";
    public string StatusBrush => Snapshot.IsRunning ? "#2E7D32" : "#607D8B";
    public int EndpointCount => Snapshot.EndpointCount;
    public long ExternalWriteEvents => Snapshot.ExternalWriteEvents;
    /// <summary>
    /// A null last-sync time yields the dash, because the null-conditional operator skips
    /// ToLocalTime and ToString.
    /// </summary>
    public string LastSynchronized => Snapshot.LastSynchronizedUtc?.ToLocalTime()
                                          .ToString("HH:mm:ss.fff", CultureInfo.CurrentCulture) ?? "—";
}

/// <summary>
/// Endpoint, Image and Projections are all required, so each has to be set in the object
/// initializer.
/// </summary>
public sealed class ProtocolEndpointImageExplorerItem
{
    public required ProtocolEndpointRuntimeSnapshot Endpoint { get; init; }
    public required ProtocolEndpointRegisterImage Image { get; init; }
    public required IReadOnlyList<ProtocolProjectionRuntimeLink> Projections { get; init; }

    public string DisplayName => Endpoint.DisplayName;
    public string EndpointId => Endpoint.EndpointId.Value;
    public string ChannelId => Endpoint.ChannelId.Value;
    public byte UnitId => Endpoint.UnitId;
    public string MapProfile => Endpoint.MapProfileId.Value;
    public string SystemObject => Endpoint.SystemObjectId?.Value ?? "—";
    public string EquipmentDevice => Endpoint.EquipmentDeviceId?.Value ?? "—";
    /// <summary>
    /// Tables other than the three listed show their raw enum name.
    /// </summary>
    public string Table => Image.Table switch
    {
        RawModbusTable.HoldingRegister => "Holding registers",
        RawModbusTable.InputRegister => "Input registers",
        RawModbusTable.Coil => "Coils",
        _ => Image.Table.ToString()
    };

    public string AddressSpace
    {
        get
        {
            // The basis is the usual one-based Modbus reference start for each table, such as
            // 40001 for holding registers; any other table starts at 0.
            int basis = Image.Table switch
            {
                RawModbusTable.HoldingRegister => 40001,
                RawModbusTable.InputRegister => 30001,
                RawModbusTable.Coil => 1,
                _ => 0
            };
            // For example, 10 holding registers give "40001–40010 (10)"; an image with no
            // registers shows the dash.
            return Image.Registers.Count == 0
                ? "—"
                : $"{basis}–{basis + Image.Registers.Count - 1} ({Image.Registers.Count})";
        }
    }

    /// <summary>
    /// Projections are listed in register order. "←" marks ingress flow; any other flow shows "→".
    /// </summary>
    public string ProjectionSummary => Projections.Count == 0
        ? "No mapped System Signals"
        : string.Join(" · ", Projections
            .OrderBy(item => item.RegisterOffset)
            .Select(item =>
            {
                string direction = item.Flow == ProtocolProjectionFlow.Ingress ? "←" : "→";
                return $"{direction} {item.DisplayAddress} {item.TargetId}";
            }));

    /// <summary>
    /// Lists each projection's current raw words in register order, or the dash when there are no
    /// projections.
    /// </summary>
    public string RawPreview => Projections.Count == 0
        ? "—"
        : string.Join(" · ", Projections
            .OrderBy(item => item.RegisterOffset)
            .Select(item =>
            {
                // Takes WordCount offsets starting at RegisterOffset and drops any outside the
                // register list, so a projection past the image end shows fewer values or none.
                // For example, offset 2 with WordCount 2 over registers [5, 6, 7, 8] gives
                // "<DisplayAddress>=7/8".
                IEnumerable<string> values = Enumerable
                    .Range(item.RegisterOffset, item.WordCount)
                    .Where(offset => offset >= 0 && offset < Image.Registers.Count)
                    .Select(offset => Image.Registers[offset]
                        .ToString(CultureInfo.InvariantCulture));
                return $"{item.DisplayAddress}={string.Join("/", values)}";
            }));

    public long ImageVersion => Image.SystemVersion;
    /// <summary>
    /// The image's simulation timestamp is converted from UTC to local time before formatting.
    /// </summary>
    public string UpdatedAt => Image.SimulationTimestampUtc.ToLocalTime()
        .ToString("HH:mm:ss.fff", CultureInfo.CurrentCulture);
}
