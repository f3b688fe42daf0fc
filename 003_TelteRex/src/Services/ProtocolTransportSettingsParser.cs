/*
 * Turns one protocol channel definition into a ProtocolServerTransportOptions record, or an error
 * text, through TryParse. Setting keys are matched without regard to case. A missing key takes its
 * default, while a present key must parse and fall inside its range. Every failing path, and the
 * autoStart=false path, hands back a disabled record (AutoStart false, blank endpoint fields), so
 * the out value is never null. The helpers return short fragments such as "has invalid baudRate
 * 'x'.", and TryParse adds the channel id in front of most of them.
 */
using System.Globalization;
using System.IO.Ports;
using System.Net;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>Parses one Host-owned protocol channel into a validated immutable server plan.</summary>
internal static class ProtocolTransportSettingsParser
{
    public static bool TryParse(
        ProtocolChannelDefinition channel,
        out ProtocolServerTransportOptions options,
        out string? error)
    {
        ArgumentNullException.ThrowIfNull(channel);
        // A null TransportSettings is treated as an empty map, so every key takes its default;
        // autoStart, for example, becomes true.
        IReadOnlyDictionary<string, string> settings = channel.TransportSettings ?? new Dictionary<string, string>();
        // autoStart is read before the mode and protocol checks, so a channel switched off is
        // accepted whatever its mode or protocol.
        if (!TryBoolean(settings, "autoStart", defaultValue: true, out bool autoStart, out error))
        {
            options = Disabled(channel.Protocol);
            return false;
        }

        // Turning autoStart off is a valid setting, not an error, so this returns true with a
        // disabled plan and a null error.
        if (!autoStart)
        {
            options = Disabled(channel.Protocol);
            error = null;
            return true;
        }

        if (channel.Mode is not ProtocolChannelMode.Server)
        {
            options = Disabled(channel.Protocol);
            error = $"Protocol channel '{channel.Id}' must use Server mode for an application-owned endpoint.";
            return false;
        }

        switch (channel.Protocol)
        {
            case ProtocolKind.ModbusRtu:
                // A missing key becomes an empty string and is rejected by the whitespace check
                // below, the same as a blank value.
                string serialPort = Value(settings, "serialPort")?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(serialPort))
                {
                    options = Disabled(channel.Protocol);
                    error = $"Protocol channel '{channel.Id}' requires transportSettings.serialPort.";
                    return false;
                }

                // Defaults are 19200 baud and 8 data bits, with ranges 1..4000000 and 5..8. The ||
                // stops at the first failure, so error holds only that helper's fragment. A
                // dataBits of 9 ends up as "Protocol channel 'p1' requires dataBits in range
                // 5..8.".
                if (!TryInteger(settings, "baudRate", 19200, 1, 4000000, out int baudRate, out error)
                    || !TryInteger(settings, "dataBits", 8, 5, 8, out int dataBits, out error))
                {
                    options = Disabled(channel.Protocol);
                    error = $"Protocol channel '{channel.Id}' {error}";
                    return false;
                }

                // Enum.TryParse also accepts numeric text such as "7", which can yield a value
                // with no named member; IsDefined rejects those. A missing key means None.
                if (!Enum.TryParse(Value(settings, "parity") ?? "None", ignoreCase: true, out Parity parity)
                    || !Enum.IsDefined(parity))
                {
                    options = Disabled(channel.Protocol);
                    error = $"Protocol channel '{channel.Id}' has invalid parity.";
                    return false;
                }

                // StopBits.None is a defined member but is excluded here, leaving only the
                // remaining named values; a missing key means One.
                if (!Enum.TryParse(Value(settings, "stopBits") ?? "One", ignoreCase: true, out StopBits stopBits)
                    || !Enum.IsDefined(stopBits)
                    || stopBits == StopBits.None)
                {
                    options = Disabled(channel.Protocol);
                    error = $"Protocol channel '{channel.Id}' has invalid stopBits.";
                    return false;
                }

                // The listen address and TCP port stay null and 0, because BindingKey for RTU is
                // built from the serial port name alone.
                options = new ProtocolServerTransportOptions(
                    true,
                    channel.Protocol,
                    null,
                    0,
                    serialPort,
                    baudRate,
                    dataBits,
                    parity,
                    stopBits);
                error = null;
                return true;
            case ProtocolKind.ModbusTcp:
                if (!TryAddress(Value(settings, "listenAddress") ?? IPAddress.Loopback.ToString(), out IPAddress? address) || address is null)
                {
                    options = Disabled(channel.Protocol);
                    error = $"Protocol channel '{channel.Id}' has invalid TCP listenAddress. Use an IP address, localhost, loopback, any, or *.";
                    return false;
                }

                // The default of 0 lies outside 1..65535, so the port is in effect required. A
                // missing key fails with "requires port in range 1..65535.".
                if (!TryInteger(settings, "port", 0, 1, 65535, out int port, out error))
                {
                    options = Disabled(channel.Protocol);
                    error = $"Protocol channel '{channel.Id}' {error}";
                    return false;
                }

                options = new ProtocolServerTransportOptions(true, channel.Protocol, address, port, string.Empty, 0, 0, Parity.None, StopBits.One);
                error = null;
                return true;
            default:
                options = Disabled(channel.Protocol);
                error = $"Protocol channel '{channel.Id}' has unsupported protocol '{channel.Protocol}'.";
                return false;
        }
    }

    /// <summary>
    /// Disabled gives the placeholder plan used by every path that does not start a server, so
    /// callers can read Protocol without a null check.
    /// </summary>
    private static ProtocolServerTransportOptions Disabled(ProtocolKind protocol) =>
        new(false, protocol, null, 0, string.Empty, 0, 0, Parity.None, StopBits.One);

    /// <summary>
    /// The keywords are matched after trimming and lower-casing, so "ANY" and " * " both give
    /// IPAddress.Any. Any other text goes unchanged to IPAddress.TryParse.
    /// </summary>
    private static bool TryAddress(string value, out IPAddress? address)
    {
        switch (value.Trim().ToLowerInvariant())
        {
            case "localhost" or "loopback":
                address = IPAddress.Loopback;
                return true;
            case "any" or "*":
                address = IPAddress.Any;
                return true;
            case "ipv6any":
                address = IPAddress.IPv6Any;
                return true;
            default:
                return IPAddress.TryParse(value, out address);
        }
    }

    private static bool TryBoolean(
        IReadOnlyDictionary<string, string> settings,
        string key,
        bool defaultValue,
        out bool value,
        out string? error)
    {
        string? raw = Value(settings, key);
        if (raw is null)
        {
            value = defaultValue;
            error = null;
            return true;
        }

        // bool.TryParse accepts "true" and "false" in any letter case; other words such as "yes"
        // or "1" fail.
        if (bool.TryParse(raw, out value))
        {
            error = null;
            return true;
        }

        error = $"has invalid {key} '{raw}'.";
        return false;
    }

    private static bool TryInteger(
        IReadOnlyDictionary<string, string> settings,
        string key,
        int defaultValue,
        int minimum,
        int maximum,
        out int value,
        out string? error)
    {
        // Unlike TryBoolean, a default value still goes through the range check below, which is
        // what makes a missing port fail.
        string? raw = Value(settings, key);
        if (raw is null)
        {
            value = defaultValue;
        }
        else if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
        {
            error = $"has invalid {key} '{raw}'.";
            return false;
        }

        // With baudRate "0" the text parses but fails here, giving "requires baudRate in range
        // 1..4000000.".
        if (value < minimum || value > maximum)
        {
            error = $"requires {key} in range {minimum}..{maximum}.";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// A linear scan with a case-insensitive key match. If keys differ only in case, the first one
    /// enumerated wins. With no match, FirstOrDefault yields a default pair whose Value is null.
    /// </summary>
    private static string? Value(IReadOnlyDictionary<string, string> settings, string key) =>
        settings.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
}
