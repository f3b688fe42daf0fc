/*
 * Checks whether the serial port or TCP listening endpoint that a channel needs is available on
 * this PC. Capture takes one snapshot of serial port names, the addresses of adapters that are up
 * plus loopback, and the active TCP listeners. If an enumeration throws a resource error, it keeps
 * the message instead of throwing. Check validates the settings, tests them against a snapshot and
 * returns one issue or null. Require and RequireSerial turn a problem into a
 * CommunicationResourceException, and OpenFailure maps an exception thrown while opening into the
 * same issue shape.
 */
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>Conservative Windows resource prevalidation for concurrently configured native channels.</summary>
public static class CommunicationChannelResources
{
    public static CommunicationResourceInventory Capture()
    {
        // Empty means that enumeration succeeded; Check and RequireSerial test Length to choose
        // the enumeration-failure issue over the not-found one.
        string serialError = "", addressError = "", endpointError = "";
        string[] ports = [];
        IPAddress[] local = [];
        IPEndPoint[] listeners = [];
        // Port names are de-duplicated case-insensitively and sorted, so the "Available ports"
        // text in messages has a stable order.
        try { ports = SerialPort.GetPortNames().Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p).ToArray(); }
        catch (Exception ex) when (IsResourceError(ex)) { serialError = ex.Message; }
        try
        {
            // Only adapters whose status is Up count. IPv4 loopback is always appended, IPv6
            // loopback only when the OS supports IPv6, and Distinct drops any repeats.
            local = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                .Concat(Socket.OSSupportsIPv6 ? [IPAddress.Loopback, IPAddress.IPv6Loopback] : [IPAddress.Loopback]).Distinct().ToArray();
        }
        catch (Exception ex) when (IsResourceError(ex)) { addressError = ex.Message; }
        // These are the endpoints already listening for TCP on this machine; Check compares the
        // channel's address and port against each one.
        try { listeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners(); }
        catch (Exception ex) when (IsResourceError(ex)) { endpointError = ex.Message; }
        return new(ports, local, listeners, serialError, addressError, endpointError);
    }

    /// <summary>
    /// Validate runs before the alreadyRunning shortcut, so invalid settings still throw. A running
    /// TCP channel skips the checks because its own listener would appear among TcpListeners and be
    /// reported as in use.
    /// </summary>
    public static CommunicationResourceIssue? Check(string name, ModularNativeChannelSettings settings, CommunicationResourceInventory inventory, bool alreadyRunning = false)
    {
        settings.Validate();
        if (alreadyRunning) return null;
        var endpoint = Endpoint(settings);
        // Only ModbusRtu takes the serial path, which checks just the port name; every other
        // protocol goes through the IP address and port checks below.
        if (settings.Protocol == ProtocolKind.ModbusRtu)
        {
            if (inventory.SerialError.Length > 0) return new(name, endpoint, $"Windows could not enumerate serial ports: {inventory.SerialError}", "Check the serial adapter and driver, then check resources again.");
            return inventory.SerialPorts.Contains(settings.ComPort, StringComparer.OrdinalIgnoreCase)
                ? null : new(name, endpoint, "The selected serial port is not present on this PC.",
                    $"Connect the adapter or select the correct port. Available ports: {(inventory.SerialPorts.Count == 0 ? "none." : string.Join(", ", inventory.SerialPorts) + ".")}");
        }
        var address = IPAddress.Parse(settings.Address);
        if (inventory.NetworkError.Length > 0) return new(name, endpoint, $"Windows could not enumerate local network addresses: {inventory.NetworkError}", "Check the network adapter and retry.");
        // A wildcard address binds to every adapter, so it needs no matching local address, but it
        // still conflicts with any listener of the same family on the same port.
        bool wildcard = IsWildcard(address);
        if (!wildcard && !inventory.LocalAddresses.Contains(address))
            return new(name, endpoint, "The listening IP address is not assigned to an active network adapter on this PC.",
                "Choose this PC's address, not the controller's address. Available local addresses: " + (inventory.LocalAddresses.Count == 0 ? "none." : string.Join(", ", inventory.LocalAddresses) + "."));
        if (inventory.TcpListeners.Any(bound => Overlaps(address, settings.Port, bound.Address, bound.Port)))
            return new(name, endpoint, "The listening TCP port is already in use.",
                "Stop the application/channel using this endpoint, or configure a different port here and in the controller.");
        return null;
    }

    /// <summary>
    /// Any protocol other than ModbusTcp is formatted as serial: port, baud, 8 data bits, the first
    /// character of the parity name and the numeric stop-bits value, such as "COM3 · 9600/8/N/1".
    /// </summary>
    public static string Endpoint(ModularNativeChannelSettings settings)
        => settings.Protocol == ProtocolKind.ModbusTcp ? new IPEndPoint(IPAddress.Parse(settings.Address), settings.Port).ToString()
            : $"{settings.ComPort} · {settings.Baud}/8/{settings.Parity.ToString()[0]}/{(int)settings.StopBits}";

    public static bool Overlaps(IPAddress a, int portA, IPAddress b, int portB)
    {
        return portA == portB && a.AddressFamily == b.AddressFamily && (a.Equals(b) || IsWildcard(a) || IsWildcard(b));
    }

    private static bool IsWildcard(IPAddress address) => address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any);

    /// <summary>
    /// Used as the catch filter in Capture, so only these exception types become inventory errors;
    /// any other exception propagates to the caller.
    /// </summary>
    public static bool IsResourceError(Exception e) => e is IOException or SocketException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or Win32Exception or System.Security.SecurityException;

    /// <summary>
    /// An existing CommunicationResourceException is returned as is, so it never gets wrapped
    /// twice. Socket error codes get specific texts, UnauthorizedAccessException is explained as a
    /// port held by another application, and the original exception is passed along with the issue.
    /// </summary>
    public static CommunicationResourceException OpenFailure(string name, string endpoint, Exception error)
    {
        if (error is CommunicationResourceException existing) return existing;
        var message = error is SocketException socket ? socket.SocketErrorCode switch
        {
            SocketError.AddressAlreadyInUse => "The listening TCP port is already in use.",
            SocketError.AddressNotAvailable => "The listening IP address is no longer available on this PC.",
            SocketError.AccessDenied => "Windows denied access to this listening endpoint.",
            _ => $"Windows could not open the communication endpoint: {error.Message}"
        } : error is UnauthorizedAccessException ? "Access was denied. The serial port may already be open in another application."
            : $"The communication resource could not be opened: {error.Message}";
        return new([new CommunicationResourceIssue(name, endpoint, message, "Check the channel settings, adapter/driver and other applications using this resource, then retry.")], error);
    }

    /// <summary>
    /// Takes a fresh snapshot when none is given; passing one in lets several channels share a
    /// single enumeration. alreadyRunning is left at false here.
    /// </summary>
    public static void Require(string name, ModularNativeChannelSettings settings, CommunicationResourceInventory? inventory = null)
    {
        var issue = Check(name, settings, inventory ?? Capture());
        if (issue is not null) throw new CommunicationResourceException([issue]);
    }

    /// <summary>
    /// Checks a serial port by name only, without validating any settings. A blank name is shown as
    /// "(no COM port selected)" in the issue.
    /// </summary>
    public static void RequireSerial(string name, string port)
    {
        var inventory = Capture();
        if (inventory.SerialError.Length > 0 || !inventory.SerialPorts.Contains(port, StringComparer.OrdinalIgnoreCase))
            throw new CommunicationResourceException([new CommunicationResourceIssue(name, string.IsNullOrWhiteSpace(port) ? "(no COM port selected)" : port,
                inventory.SerialError.Length > 0 ? $"Windows could not enumerate serial ports: {inventory.SerialError}" : "The selected serial port is not present on this PC.",
                "Connect the adapter or select the correct port. Available ports: " + (inventory.SerialPorts.Count == 0 ? "none." : string.Join(", ", inventory.SerialPorts) + "."))]);
    }
}
