/*
 * Lists the machine's serial ports from the SERIALCOMM registry map, whose value names are kernel
 * device names and whose values are port names. GetPorts runs two passes over that map: the first
 * indexes com0com devices by side and pair number, and the second labels each port and looks up
 * the opposite side of its pair. Results are sorted by COM number. GetPairs reduces the list so
 * that each com0com pair appears once.
 */
using Microsoft.Win32;

namespace SerialPorts;

/// <summary>One serial port as the OS sees it.</summary>
/// <param name="PairedWith">Port at the other end of a com0com pair, or <c>null</c> for a real port.</param>
public sealed record PortInfo(string PortName, string DeviceName, string Driver, string? PairedWith);

/// <summary>Enumerates the machine's serial ports from the registry.</summary>
public static partial class PortInventory
{
    /// <summary>
    /// Group 1 is the pair side and group 2 the pair number: \Device\com0com10 is side 1 of pair 0,
    /// and its partner is \Device\com0com20.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"^\\Device\\com0com([12])(\d+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex Com0comDevice();

    public static IReadOnlyList<PortInfo> GetPorts()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
        if (key is null)
        {
            // A machine without the SERIALCOMM key, for example one with no serial devices, yields
            // an empty list.
            return [];
        }

        var raw = key.GetValueNames()
            .Select(device => (Device: device, Port: key.GetValue(device) as string))
            .Where(p => !string.IsNullOrEmpty(p.Port))
            .ToList();

        var com0com = new Dictionary<(string Pair, string Number), string>();
        foreach ((string device, string? portName) in raw)
        {
            var m = Com0comDevice().Match(device);
            if (m.Success)
            {
                com0com[(m.Groups[1].Value, m.Groups[2].Value)] = portName!;
            }
        }

        return raw
            .Select(p =>
            {
                var m = Com0comDevice().Match(p.Device);
                if (!m.Success)
                {
                    return new PortInfo(p.Port!, p.Device, Classify(p.Device), null);
                }
                // PairedWith stays null if the opposite side of the pair is not in the registry
                // map.
                string other = m.Groups[1].Value == "1" ? "2" : "1";
                return new PortInfo(p.Port!, p.Device, "com0com",
                    com0com.GetValueOrDefault((other, m.Groups[2].Value)));
            })
            .OrderBy(p => PortNumber(p.PortName))
            .ToList();
    }

    /// <summary>Each com0com pair as (port A, port B), sorted by port number.</summary>
    public static IReadOnlyList<(string A, string B)> GetPairs() =>
        GetPorts()
            .Where(p => p.PairedWith is not null && PortNumber(p.PortName) < PortNumber(p.PairedWith))
            .Select(p => (p.PortName, p.PairedWith!))
            .ToList();

    private static string Classify(string device) => device switch
    {
        _ when device.StartsWith(@"\Device\Serial", StringComparison.OrdinalIgnoreCase) => "UART",
        _ when device.Contains("USB", StringComparison.OrdinalIgnoreCase)
            || device.Contains("VCP", StringComparison.OrdinalIgnoreCase) => "USB serial",
        _ => "other",
    };

    /// <summary>
    /// "COM7" gives 7; names without a COM prefix or digits get int.MaxValue, which sorts them
    /// last.
    /// </summary>
    private static int PortNumber(string port) =>
        port.StartsWith("COM", StringComparison.OrdinalIgnoreCase) && int.TryParse(port.AsSpan(3), out int n)
            ? n
            : int.MaxValue;
}
