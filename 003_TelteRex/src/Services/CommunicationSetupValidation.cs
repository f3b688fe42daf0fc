/*
 * Review turns equipment connections and server-mode channels into a list of setup issues. Each
 * connection or channel is first mapped into a settings dictionary, which AddBinding parses and
 * checks into a Binding. Only bindings that pass those checks are compared pairwise for shared
 * resources. When an inventory is supplied, each remaining binding is then checked against local
 * serial ports, addresses and listeners, plus the optional probes; ProbeTcpBind fits the probeTcp
 * signature. Every issue goes through Report, which renames field names for the Equipment area.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>Validates communication bindings and checks that Windows resources are available before QuavoDor occupies them.</summary>
public static class CommunicationSetupValidation
{
    /// <summary>
    /// Shared remedy text for both the occupied-listener and failed-bind TCP issues.
    /// </summary>
    public const string TcpRemedy = "Stop the application/channel holding this local address and port, or choose another port in both applications. Start QuavoDor's server, then connect the external client. A normal client uses its own local source port; it must not bind QuavoDor's listening port.";

    /// <summary>
    /// Without an inventory only the static checks run, and both probes and runningProtocolBindings
    /// are ignored.
    /// </summary>
    public static IReadOnlyList<CommunicationSetupIssue> Review(
        IEnumerable<ProjectConnectionDefinition> connections,
        IEnumerable<ProjectProtocolChannelDefinition> channels,
        CommunicationResourceInventory? inventory = null,
        Func<IPEndPoint, string?>? probeTcp = null,
        IReadOnlyDictionary<string, string>? runningProtocolBindings = null,
        Func<string, string?>? probeSerial = null)
    {
        var issues = new List<CommunicationSetupIssue>();
        var bindings = new List<Binding>();
        foreach (var connection in connections)
        {
            // Any type other than Tcp maps to RTU here, but the next check rejects everything
            // except Tcp and Rtu, so only those two reach AddBinding.
            var protocol = connection.ConnectionType.Equals("Tcp", StringComparison.OrdinalIgnoreCase)
                ? ProtocolKind.ModbusTcp : ProtocolKind.ModbusRtu;
            if (!connection.ConnectionType.Equals("Tcp", StringComparison.OrdinalIgnoreCase)
                && !connection.ConnectionType.Equals("Rtu", StringComparison.OrdinalIgnoreCase))
            { issues.Add(new("Equipment", connection.StableId, connection.DisplayName, "InvalidConnectionType", "Select TCP or RTU.", "Choose the transport used by this connection.", ["ConnectionType"])); continue; }
            // Connection properties are renamed to the parser's keys, so connections and channels
            // are validated by the same code; TCP and serial keys are both supplied whatever the
            // transport.
            AddBinding("Equipment", connection.StableId, connection.DisplayName, protocol,
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["listenAddress"] = connection.IpAddress,
                    ["port"] = connection.TcpPort.ToString(CultureInfo.InvariantCulture),
                    ["serialPort"] = connection.SerialPortName,
                    ["baudRate"] = connection.BaudRate.ToString(CultureInfo.InvariantCulture),
                    ["dataBits"] = connection.DataBits.ToString(CultureInfo.InvariantCulture),
                    ["parity"] = connection.Parity,
                    ["stopBits"] = connection.StopBits
                }, issues, bindings);
        }
        foreach (var channel in channels)
        {
            // Catches mode values cast to the enum that match no declared member.
            if (!Enum.IsDefined(channel.Mode)) { issues.Add(new("Communications", channel.Id, channel.DisplayName, "InvalidChannelMode", "Select a valid channel mode.", "Use Server for QuavoDor's listening endpoints.", ["Mode"])); continue; }
            // Clients own ephemeral source endpoints. Reserving their peer endpoint
            // would block an external application's legitimate operation.
            if (channel.Mode == ProtocolChannelMode.Client) continue;
            // Copying into a new case-insensitive dictionary means the lines below and
            // AddBinding's autoStart overwrite never change the channel's own settings.
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in channel.TransportSettings ?? new Dictionary<string, string>()) settings[item.Key] = item.Value;
            // Only a present but unparsable value is reported; the channel still continues on to
            // get a binding.
            if (settings.TryGetValue("autoStart", out var autoStart) && !bool.TryParse(autoStart, out _))
                issues.Add(new("Communications", channel.Id, channel.DisplayName, "InvalidAutoStart", "Auto Start must be true or false.", "Correct the channel startup setting.", ["AutoStart"]));
            // The value comparison is exact and case-sensitive, so "True" does not enable this
            // mapping.
            if (settings.GetValueOrDefault("nativeServer") == "true")
            {
                // Native-server keys are copied to the parser's names; a missing comPort becomes
                // an empty name, which cannot match the COM pattern, and a missing baud defaults
                // to 19200.
                settings["serialPort"] = settings.GetValueOrDefault("comPort", "");
                settings["baudRate"] = settings.GetValueOrDefault("baud", "19200");
            }
            AddBinding("Communications", channel.Id, channel.DisplayName, channel.Protocol, settings, issues, bindings);
        }
        // Each unordered pair is visited once (j < i) and both sides get an issue naming the
        // other, so three bindings on COM3 give each binding two duplicate issues.
        for (var i = 0; i < bindings.Count; i++)
            for (var j = 0; j < i; j++)
                if (Overlap(bindings[i].Options, bindings[j].Options))
                {
                    // Overlap only matches bindings of the same protocol, so bindings[i]'s
                    // protocol picks the fields for both.
                    var fields = bindings[i].Options.Protocol == ProtocolKind.ModbusRtu ? new[] { "SerialPort" } : new[] { "TcpPort", "ListenAddress" };
                    Duplicate(bindings[i], bindings[j], issues, fields);
                    Duplicate(bindings[j], bindings[i], issues, fields);
                }
        // Resource checks need the inventory; returning here leaves the result to parsing and
        // duplicate checks alone.
        if (inventory is null) return issues;
        foreach (var binding in bindings)
        {
            var options = binding.Options;
            // A running channel whose active binding key equals its configured key already holds
            // the resource, and checking it would report its own port as occupied.
            if (binding.Area == "Communications" && runningProtocolBindings?.TryGetValue(binding.Id, out var runningKey) == true && string.Equals(runningKey, options.BindingKey, StringComparison.OrdinalIgnoreCase)) continue;
            // The else-if chain reports at most one serial issue per binding; ports are compared
            // after trimming and upper-casing, and the open probe is skipped for a port already
            // reported as duplicated.
            if (options.Protocol == ProtocolKind.ModbusRtu)
            {
                if (inventory.SerialError.Length > 0) Report(binding, "SerialInventoryUnavailable", "Windows could not enumerate serial ports: " + inventory.SerialError, "Check the adapter/driver and run Check local ports again.", ["SerialPort"], issues);
                else if (!inventory.SerialPorts.Any(p => NormalizeSerial(p) == NormalizeSerial(options.SerialPortName)))
                    Report(binding, "SerialPortMissing", options.SerialPortName + " does not exist on this PC.", "Select the simulator's physical or virtual port. Available: " + (inventory.SerialPorts.Count == 0 ? "none." : string.Join(", ", inventory.SerialPorts) + "."), ["SerialPort"], issues);
                else if (probeSerial is not null && !issues.Any(i => i.Area == binding.Area && i.OwnerId == binding.Id && i.Code == "DuplicateCommunicationResource"))
                { var error = probeSerial(NormalizeSerial(options.SerialPortName)); if (error is not null) Report(binding, "SerialPortUnavailable", "Cannot open " + options.SerialPortName + ": " + error, "Close the application using this COM port or select another port. For a virtual pair, use opposite ends in QuavoDor and the controller. If access remains denied, ask IT to check device permissions and the driver.", ["SerialPort"], issues); }
                // Serial bindings never reach the TCP checks below.
                continue;
            }
            // Wildcard and loopback addresses count as local; the probe runs only when no listed
            // listener overlaps, and ListenerError is reported only when no probe was given.
            var address = options.ListenAddress;
            if (inventory.NetworkError.Length > 0) Report(binding, "LocalNetworkInventoryUnavailable", inventory.NetworkError, "Check the network adapter and retry.", ["ListenAddress"], issues);
            else if (!Wildcard(address) && !IPAddress.IsLoopback(address) && !inventory.LocalAddresses.Contains(address))
                Report(binding, "ListenAddressNotLocal", $"{address} is not assigned to an active adapter on this PC.", "Select an assigned local address or ask the user/IT to configure the intended address on the appropriate adapter. A remote gateway IP is a destination, not QuavoDor's local listening IP. Local addresses: " + string.Join(", ", inventory.LocalAddresses), ["ListenAddress"], issues);
            else if (inventory.TcpListeners.Any(listener => CommunicationChannelResources.Overlaps(address, options.TcpPort, listener.Address, listener.Port)))
                Report(binding, "TcpEndpointOccupied", Endpoint(options) + " is already listening in another channel or application.", TcpRemedy, ["TcpPort", "ListenAddress"], issues);
            else if (probeTcp is not null)
            { var error = probeTcp(new IPEndPoint(address, options.TcpPort)); if (error is not null) Report(binding, "TcpEndpointUnavailable", "Cannot bind " + Endpoint(options) + ": " + error, TcpRemedy, ["TcpPort", "ListenAddress"], issues); }
            else if (inventory.ListenerError.Length > 0) Report(binding, "TcpInventoryUnavailable", inventory.ListenerError, "Run Check local ports again to verify Windows can bind this endpoint.", ["ListenAddress", "TcpPort"], issues);
        }
        return issues;
    }

    /// <summary>
    /// For example " com3 " becomes "COM3".
    /// </summary>
    private static string NormalizeSerial(string port) => port.Trim().ToUpperInvariant();
    private static bool Wildcard(IPAddress address) => address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any);
    /// <summary>
    /// Bindings with different protocols never overlap.
    /// </summary>
    private static bool Overlap(ProtocolServerTransportOptions a, ProtocolServerTransportOptions b)
        => a.Protocol == b.Protocol && (a.Protocol == ProtocolKind.ModbusRtu
            ? NormalizeSerial(a.SerialPortName) == NormalizeSerial(b.SerialPortName)
            : CommunicationChannelResources.Overlaps(a.ListenAddress, a.TcpPort, b.ListenAddress, b.TcpPort));

    private static string Endpoint(ProtocolServerTransportOptions options)
        => options.Protocol == ProtocolKind.ModbusRtu ? options.SerialPortName : new IPEndPoint(options.ListenAddress, options.TcpPort).ToString();

    /// <summary>Attempts a non-listening exclusive bind so an occupied TCP endpoint is reported before acquisition.</summary>
    public static string? ProbeTcpBind(IPEndPoint endpoint)
    {
        try
        {
            // The exclusive flag makes Bind fail while another socket holds the endpoint; the
            // socket never listens, and disposal at scope end releases the endpoint at once.
            using var socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
            {
                ExclusiveAddressUse = true
            };
            socket.Bind(endpoint);
            // Null means the bind succeeded.
            return null;
        }
        catch (SocketException ex)
        {
            // Three common codes get readable text and all others fall back to the exception
            // message; only SocketException is caught.
            return ex.SocketErrorCode switch
            {
                SocketError.AddressAlreadyInUse => "the local port is in use (including a client bound to this source port)",
                SocketError.AccessDenied => "Windows denied access; the port may be reserved or held exclusively",
                SocketError.AddressNotAvailable => "the local IP address is unavailable",
                _ => ex.Message
            };
        }
    }

    /// <summary>
    /// Writes the issue from owner's side, naming other as the second holder.
    /// </summary>
    private static void Duplicate(Binding owner, Binding other, List<CommunicationSetupIssue> issues, string[] fields)
        => Report(owner, "DuplicateCommunicationResource", $"{Endpoint(owner.Options)} is also assigned to '{other.Name}' ({other.Area}).", "Give separate connections/channels distinct resources. Devices may share one channel with different Unit IDs. For a virtual serial pair, assign QuavoDor one end and the controller the other end.", fields, issues);
    private static void AddBinding(string area, string id, string name, ProtocolKind protocol, Dictionary<string, string> settings, List<CommunicationSetupIssue> issues, List<Binding> bindings)
    {
        // A blank display name falls back to the id, so messages always name the owner.
        name = string.IsNullOrWhiteSpace(name) ? id : name;
        try
        {
            // Forcing autoStart also overwrites an invalid value that Review has already reported,
            // so the parser does not raise it again.
            settings["autoStart"] = "true"; // Binding validation must not reject a saved channel because the user is not starting it now.
            // Everything is parsed as a Server channel definition; an ArgumentException thrown
            // anywhere in this block becomes an InvalidCommunicationIdentity issue.
            if (!ProtocolTransportSettingsParser.TryParse(new ProtocolChannelDefinition(new(id), name, protocol, ProtocolChannelMode.Server, settings), out var parsed, out var error))
            {
                // The field is guessed from the parser's error text, taking the first key found;
                // an error mentioning "parity" highlights Parity, and anything unmatched falls
                // back to SerialPort or TcpPort by protocol.
                var field = error?.Contains("listenAddress") == true ? "ListenAddress" : error?.Contains("parity") == true ? "Parity" : error?.Contains("stopBits") == true ? "StopBits" : error?.Contains("baudRate") == true ? "BaudRate" : error?.Contains("dataBits") == true ? "DataBits" : protocol == ProtocolKind.ModbusRtu ? "SerialPort" : "TcpPort";
                // parsed may be null here, which is harmless because Report only reads Area, Id,
                // Name and Field.
                Report(new(area, id, name, parsed), "InvalidCommunicationSettings", error ?? "Invalid channel settings.", "Correct the highlighted setting.", [field], issues);
                return;
            }
            var binding = new Binding(area, id, name, parsed);
            // Accepts COM1 or com14; rejects COM0, COM01 and a bare COM.
            if (protocol == ProtocolKind.ModbusRtu && !System.Text.RegularExpressions.Regex.IsMatch(parsed!.SerialPortName, "^COM[1-9][0-9]*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            { Report(binding, "InvalidSerialPortName", "Enter a Windows serial port such as COM14.", "Use the COM name shown by Windows Device Manager.", ["SerialPort"], issues); return; }
            // Each failed check returns before the Add below, so a rejected binding takes no part
            // in duplicate or inventory checks.
            if (protocol == ProtocolKind.ModbusRtu && parsed!.DataBits != 8)
            { Report(binding, "InvalidModbusDataBits", "Modbus RTU requires 8 data bits.", "Set 8 data bits on both ends of the serial link.", ["DataBits"], issues); return; }
            if (protocol == ProtocolKind.ModbusRtu
                && parsed!.StopBits is not (StopBits.One or StopBits.Two))
            {
                Report(binding, "InvalidModbusStopBits", "Modbus RTU requires one or two stop bits.", "Match the stop-bit setting at both ends of the serial link.", ["StopBits"], issues);
                return;
            }
            if (protocol == ProtocolKind.ModbusTcp && ((parsed!.ListenAddress.Equals(IPAddress.Broadcast)
                || parsed.ListenAddress.IsIPv6Multicast)
                || (parsed.ListenAddress.AddressFamily == AddressFamily.InterNetwork
                    && parsed.ListenAddress.GetAddressBytes()[0] is >= 224 and <= 239)))
            { Report(binding, "InvalidListenAddress", "TCP cannot listen on a broadcast or multicast address.", "Choose a local unicast address or 0.0.0.0 for all IPv4 interfaces.", ["ListenAddress"], issues); return; }
            // Only bindings that pass every check are added.
            bindings.Add(binding);
        }
        catch (ArgumentException ex) { issues.Add(new(area, id, name, "InvalidCommunicationIdentity", ex.Message, "Enter a valid unique connection/channel ID.", [area == "Equipment" ? "StableId" : "Id"])); }
    }
    /// <summary>
    /// Carries an owner's area, id and name with its parsed options so later checks and reports can
    /// refer back to it.
    /// </summary>
    private sealed record Binding(string Area, string Id, string Name, ProtocolServerTransportOptions Options)
    {
        /// <summary>
        /// Equipment connections name their properties IpAddress and SerialPortName, so those
        /// fields are renamed; other fields and all Communications fields pass through unchanged.
        /// </summary>
        public string Field(string field) => Area == "Equipment" ? field switch { "ListenAddress" => "IpAddress", "SerialPort" => "SerialPortName", _ => field } : field;
    }
    /// <summary>
    /// Every field name is mapped through Field before the issue is stored.
    /// </summary>
    private static void Report(Binding b, string code, string message, string remedy, string[] fields, List<CommunicationSetupIssue> issues)
        => issues.Add(new(b.Area, b.Id, b.Name, code, message, remedy, fields.Select(b.Field).ToArray()));
}
