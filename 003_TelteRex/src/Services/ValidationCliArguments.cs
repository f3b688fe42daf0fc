using System.Net;
using System.Net.Sockets;

namespace TelteRex.Services;

/// <summary>
/// Option reading and loopback port lookup shared by the baseline and Phase 9 tools.
/// </summary>
internal static class ValidationCliArguments
{
    /// <summary>
    /// Returns null when the option is absent or is the last argument; option names ignore case.
    /// </summary>
    public static string? GetOptionValue(string[] args, string option)
    {
        int index = Array.FindIndex(args, item => string.Equals(item, option, StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    /// <summary>
    /// The port is released before returning, so another process may take it before the caller
    /// binds.
    /// </summary>
    public static int GetFreeTcpPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }
}
