/*
 * Gathers choices and checks values for Modbus connection settings: local IPv4 addresses, IPv4
 * text parsing and serial port names. GetAssignedIPv4Addresses feeds
 * GetPreferredIPv4AddressString, and its result is also what IsAssignedIPv4 searches. Both lookups
 * catch any exception and return a fallback: loopback only for addresses, an empty list for ports.
 */
using System.IO.Ports;
using System.Net;

namespace TelteRex.Services;

public static class ModbusConnectionOptionsService
{
    /// <summary>
    /// Reads the IPv4 addresses assigned to operational local network interfaces,
    /// with loopback addresses listed last.
    /// </summary>
    public static IReadOnlyList<IPAddress> GetAssignedIPv4Addresses()
    {
        try
        {
            // Only interfaces that are up count. Duplicates are collapsed by their text form, and
            // the first occurrence is kept.
            var addresses = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                .Select(unicast => unicast.Address)
                .Where(address => address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                .GroupBy(address => address.ToString(), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();

            // Adding loopback when it is missing keeps the list non-empty even on a machine with
            // no active IPv4 interface.
            if (!addresses.Any(IPAddress.IsLoopback))
            {
                addresses.Add(IPAddress.Loopback);
            }

            return addresses
                .Where(address => !IPAddress.IsLoopback(address))
                .Concat(addresses.Where(IPAddress.IsLoopback))
                .ToList();
        }
        catch
        {
            return [IPAddress.Loopback];
        }
    }

    public static string GetPreferredIPv4AddressString()
    {
        return GetPreferredIPv4AddressString(GetAssignedIPv4Addresses());
    }

    public static string GetPreferredIPv4AddressString(IReadOnlyList<IPAddress> assignedAddresses)
    {
        return assignedAddresses.FirstOrDefault()?.ToString() ?? IPAddress.Loopback.ToString();
    }

    public static bool TryParseIPv4(string? value, out IPAddress address)
    {
        // Parsed IPv6 text is rejected, and null or unparsable text fails TryParse; either way the
        // out value is IPAddress.None.
        if (IPAddress.TryParse(value, out var parsedAddress) &&
            parsedAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            address = parsedAddress;
            return true;
        }

        address = IPAddress.None;
        return false;
    }

    public static bool IsAssignedIPv4(IPAddress address, IReadOnlyList<IPAddress> assignedAddresses)
    {
        // Equals compares address values, not references, so a freshly parsed address matches the
        // listed one.
        return assignedAddresses.Any(assigned => assigned.Equals(address));
    }

    public static IReadOnlyList<string> GetSerialPortNames()
    {
        try
        {
            // Ports sort by number, so COM2 comes before COM10. Names without a COM number go last
            // in case-insensitive alphabetical order.
            return SerialPort.GetPortNames()
                .Where(port => !string.IsNullOrWhiteSpace(port))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(GetComPortSortNumber)
                .ThenBy(port => port, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// "COM3" gives 3; "COMX" or a name without the COM prefix gives int.MaxValue.
    /// </summary>
    private static int GetComPortSortNumber(string portName)
    {
        if (portName.StartsWith("COM", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(portName[3..], out var number))
        {
            return number;
        }

        return int.MaxValue;
    }
}
